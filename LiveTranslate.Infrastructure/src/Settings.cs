/*
 * Stores ApplicationSettings as indented camel-case JSON at a fixed path, with a ".bak" sibling as
 * fallback. Load reads the main file and switches to the backup when the main file is missing or
 * fails parsing or validation. Save validates first, holds an exclusive ".lock" stream, writes a
 * flushed temporary file, and then swaps it into place. Read and Validate are shared by both
 * directions, so a file failing validation is handled like a corrupt one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>
/// This derives from IOException, not InvalidDataException, so neither Load's nor Save's catch
/// handles it. A newer-version file is neither replaced by the backup nor overwritten.
/// </summary>
public sealed class UnsupportedSettingsVersionException(int version)
    : IOException($"Phiên bản cấu hình {version} chưa được hỗ trợ. Tệp được giữ nguyên.");

public sealed class JsonSettingsRepository : ISettingsRepository
{
    private readonly string path;
    private readonly JsonSerializerOptions json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// The path is resolved once, so the ".bak", ".lock" and temporary names all land beside the
    /// same absolute file.
    /// </summary>
    public JsonSettingsRepository(string path) => this.path = Path.GetFullPath(path);

    public SettingsLoadResult Load()
    {
        // When neither file exists, the result carries null settings and no backup flag.
        if (!File.Exists(path) && !File.Exists(path + ".bak"))
            return new(null, false, null);
        // FileNotFoundException matters here when only the backup exists.
        try { return new(Read(path), false, null); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or FileNotFoundException)
        {
            if (!File.Exists(path + ".bak")) throw new InvalidDataException("Cấu hình bị hỏng và chưa có bản sao lưu. Tệp được giữ nguyên.", ex);
            // If the backup also fails to read, that exception propagates unhandled.
            return new(Read(path + ".bak"), true, "Cấu hình chính bị hỏng hoặc mất. Đã nạp bản sao lưu; tệp gốc được giữ lại.");
        }
    }

    public void Save(ApplicationSettings settings)
    {
        Validate(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a second concurrent Save fail with IOException while this stream is
        // open, instead of the two saves interleaving.
        using var guard = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        var valid = false; var invalid = false;
        // The probe picks the swap. A valid file is replaced and kept as ".bak", an invalid one is
        // moved aside first, and a missing one receives a plain move.
        if (File.Exists(path))
            try { Read(path); valid = true; } catch (Exception ex) when (ex is JsonException or InvalidDataException) { invalid = true; }
        // A fresh GUID suffix keeps CreateNew from colliding with leftover temporary files.
        var candidate = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, settings, json);
                // The data is flushed to disk before the swap, so the file moved into place
                // already holds the complete JSON.
                stream.Flush(flushToDisk: true);
            }
            // This must run before File.Move, because Move throws when the destination exists.
            if (invalid) File.Move(path, path + ".corrupt-" + Guid.NewGuid().ToString("N"));
            if (valid) File.Replace(candidate, path, path + ".bak");
            else File.Move(candidate, path);
        }
        finally { if (File.Exists(candidate)) File.Delete(candidate); }
    }

    private ApplicationSettings Read(string candidate)
    {
        using var stream = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // The size is checked before deserializing, so a file over 1,048,576 bytes is never
        // parsed.
        if (stream.Length > 1024 * 1024) throw new InvalidDataException("Tệp cấu hình vượt giới hạn 1 MiB.");
        // A file containing the JSON literal null deserializes to null and is rejected here.
        var value = JsonSerializer.Deserialize<ApplicationSettings>(stream, json) ?? throw new InvalidDataException("Cấu hình rỗng.");
        Validate(value); return value;
    }

    private static void Validate(ApplicationSettings settings)
    {
        settings.AudioInputSource?.Validate();
        if (!Enum.IsDefined(settings.SelectedAiProvider)) throw new InvalidDataException("Nhà cung cấp AI trong cấu hình không hợp lệ.");
        if (settings.SchemaVersion != 1) throw new UnsupportedSettingsVersionException(settings.SchemaVersion);
        if (string.IsNullOrWhiteSpace(settings.SourceLanguage) || settings.Outputs is null)
            throw new InvalidDataException("Cấu hình thiếu nguồn hoặc đầu ra.");
        if (settings.RecordingReviewOutputEndpointId?.Length > 512)
            throw new InvalidDataException("Cấu hình thiết bị phát bản ghi không hợp lệ.");
        var outputIds = new HashSet<Guid>();
        // A duplicate id is caught when HashSet.Add returns false. Volume must lie between 0 and
        // 100 inclusive.
        foreach (var output in settings.Outputs)
            if (output is null || output.Id == Guid.Empty || !outputIds.Add(output.Id) || string.IsNullOrWhiteSpace(output.Alias) ||
                output.Alias.Length > 80 ||
                string.IsNullOrWhiteSpace(output.Language) || string.IsNullOrWhiteSpace(output.LanguageCode) ||
                output.Volume is < 0 or > 100)
                throw new InvalidDataException("Cấu hình đầu ra không hợp lệ.");
        var endpoints = new HashSet<string>(StringComparer.Ordinal);
        // A null gate list counts as empty, and endpoint ids are compared case-sensitively.
        foreach (var gate in settings.MicrophoneNoiseGates ?? [])
        {
            if (gate is null || string.IsNullOrWhiteSpace(gate.EndpointId) || gate.EndpointId.Length > 512 || !endpoints.Add(gate.EndpointId))
                throw new InvalidDataException("Cấu hình độ nhạy microphone không hợp lệ.");
            new NoiseGateSettings(gate.Mode, gate.CustomThresholdDb).Validate();
        }
        var presentation = settings.Presentation;
        // A null Presentation passes. FontScale must be finite and in (0, 1.5], Theme 0 to 2, and
        // LanguageCount 0 to 4.
        if (presentation is not null && ((presentation.Name?.Length ?? 0) > 80 ||
            presentation.RecentSentenceCount is < 0 or > 5 || !double.IsFinite(presentation.FontScale) ||
            presentation.FontScale <= 0 || presentation.FontScale > 1.5 || presentation.Theme is < 0 or > 2 ||
            !ValidColor(presentation.BackgroundColor) || !ValidColor(presentation.TextColor) ||
            presentation.LanguageCount is < 0 or > 4 || presentation.ScreenIndex < 0 ||
            presentation.Arrangements is { Count: > 4 } || presentation.Arrangements?.Any(p => !PresentationArrangements.IsAllowed(p.Key, p.Value)) == true ||
            !ValidPresentationLanguages(presentation.LanguageOrder) || !ValidPresentationLanguages(presentation.SelectedLanguages)))
            throw new InvalidDataException("Cấu hình trình chiếu không hợp lệ.");
    }

    /// <summary>
    /// A null list is valid. Duplicates are compared ignoring case, so ["en", "EN"] fails.
    /// </summary>
    private static bool ValidPresentationLanguages(IReadOnlyList<string>? codes) => codes is null ||
        (codes.Count <= 128 && codes.All(code => !string.IsNullOrWhiteSpace(code) && code.Length <= 32) &&
        codes.Distinct(StringComparer.OrdinalIgnoreCase).Count() == codes.Count);
    /// <summary>
    /// "#1a2B3c" passes. "#12345" fails the length check, and "#12345G" fails on G.
    /// </summary>
    private static bool ValidColor(string? color) => color is not null && color.Length == 7 && color[0] == '#' &&
        color.AsSpan(1).IndexOfAnyExcept("0123456789ABCDEFabcdef") < 0;
}
