/*
 * Loads release notes once at construction and keeps them only if they match the running build's
 * channel, version and build number. It then records, per user id, the last build whose notes that
 * user dismissed, in a JSON state file. ShouldShow reads that file on every call. Dismiss rewrites
 * it through a temporary file that replaces the old one in a single move. If the notes are missing
 * or invalid, Document stays null, ShouldShow returns false and Dismiss does nothing.
 */
using System.Text.Json;

namespace LiveTranslate.App;

public sealed class ReleaseHighlightsService
{
    private sealed record DismissedRelease(string Version, long BuildNumber, string Channel);
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    private readonly string statePath;

    public ReleaseHighlightsDocument? Document { get; }

    public ReleaseHighlightsService(string notesPath, string statePath, string channel, string version, long buildNumber)
    {
        this.statePath = statePath;
        try
        {
            // Files over 32 KiB are ignored, as are missing ones; both leave Document null.
            if (!File.Exists(notesPath) || new FileInfo(notesPath).Length > 32 * 1024) return;
            var value = JsonSerializer.Deserialize<ReleaseHighlightsDocument>(File.ReadAllText(notesPath), Json);
            // Notes for another build are discarded even when they are valid, so stale files
            // shipped alongside a newer build never show.
            if (ReleaseHighlightsDocument.IsValid(value) && value!.Channel == channel && value.Version == version && value.BuildNumber == buildNumber) Document = value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
    }

    private Dictionary<string, DismissedRelease> ReadState()
    {
        try
        {
            // An oversized, unreadable or malformed state file is treated as empty, so every user
            // sees the notes again.
            if (File.Exists(statePath) && new FileInfo(statePath).Length <= 256 * 1024)
                return JsonSerializer.Deserialize<Dictionary<string, DismissedRelease>>(File.ReadAllText(statePath), Json) ?? new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return new(StringComparer.Ordinal);
    }

    public bool ShouldShow(string userId)
    {
        var document = Document;
        if (document is null || string.IsNullOrWhiteSpace(userId)) return false;
        // With no entry, a null entry or an unparseable stored version, the user is treated as
        // never having dismissed anything.
        if (!ReadState().TryGetValue(userId, out var dismissed) || dismissed is null || !Version.TryParse(dismissed.Version, out var seen)) return true;
        var comparison = Version.Parse(document.Version).CompareTo(seen);
        // For example, notes 1.4.0 build 12 against a dismissed 1.4.0 build 10 show, while against
        // a dismissed 1.5.0 they stay hidden. The stored channel plays no part here.
        return comparison > 0 || comparison == 0 && document.BuildNumber > dismissed.BuildNumber;
    }

    public void Dismiss(string userId)
    {
        var document = Document;
        // When the user has already dismissed this build, the method returns without rewriting the
        // file.
        if (document is null || !ShouldShow(userId)) return;
        var values = ReadState();
        values[userId] = new(document.Version, document.BuildNumber, document.Channel);
        var directory = Path.GetDirectoryName(Path.GetFullPath(statePath))!;
        Directory.CreateDirectory(directory);
        // The temporary file lives in the same directory, so the move stays on one volume. The
        // finally block removes it if the write or the move throws.
        var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(values, Json)); File.Move(temp, statePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
