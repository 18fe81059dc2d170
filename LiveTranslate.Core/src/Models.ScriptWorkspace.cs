/*
 * Describes a script translation profile and a per-user repository contract for translation
 * workspace data. The profile record turns its domain settings into the text used for translation.
 * When Domain holds the LinkedDomainSelection marker, that text comes from a linked
 * DomainTranslationProfile. The repository loads, saves and deletes selected modes, domain
 * profiles, scripts and script source streams, keyed by user id. Its default unlink-and-delete
 * method composes LoadScripts, SaveScript and DeleteDomainProfile.
 */
namespace LiveTranslate.Core;

public sealed record ScriptTranslationProfile(
    Guid Id, string Name, string Description, string Kind, string SourceLanguage,
    IReadOnlyList<string> TargetLanguages, IReadOnlyList<ScriptSourceFile> SourceFiles,
    IReadOnlyList<ScriptSegment> Segments, Guid? LinkedDomainProfileId,
    ScriptMatchingSettings Matching, string OffScriptBehavior, bool AutomaticRecovery,
    bool CheckDynamicValues, bool PreGenerateAudio, bool ShowScriptPosition,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt,
    string? PreparedContextVersion = null, IReadOnlyList<string>? AudioTargetLanguages = null,
    IReadOnlyList<string>? AudioRegenerationTargetLanguages = null,
    string Domain = "", string Keywords = "", IReadOnlyDictionary<string, string>? AudioVoiceIds = null,
    [property: System.Text.Json.Serialization.JsonIgnore] string? WorkspaceRevision = null,
    GoogleTtsQuality PreparedAudioTtsQuality = GoogleTtsQuality.Realtime,
    TtsSpeechStyle AudioSpeechStyle = TtsSpeechStyle.Professional,
    IReadOnlyList<TranslationCorrectionPreference>? CorrectionPreferences = null)
{
    /// <summary>
    /// Marker value for Domain: when the trimmed Domain equals it, TranslationDomain and
    /// TranslationDetails read domain data from the linked profile.
    /// </summary>
    public const string LinkedDomainSelection = "Theo hồ sơ liên kết";

    /// <summary>
    /// Takes the first entry whose key matches the target ignoring case, so "EN" serves "en". A
    /// null map, no match (the default pair has a null Value) or an empty voice id all give null.
    /// </summary>
    public string? VoiceForTarget(string target)
        => AudioVoiceIds?.FirstOrDefault(item => item.Key.Equals(target, StringComparison.OrdinalIgnoreCase)).Value is { Length: > 0 } voice
            ? voice : null;

    public string TranslationDomain(DomainTranslationProfile? linked)
    {
        // With the marker set, a null linked profile, or a linked profile whose Domain is null,
        // throws InvalidOperationException instead of falling back.
        if (Domain.Trim() == LinkedDomainSelection)
            return linked?.Domain ?? throw new InvalidOperationException(
                "Hãy chọn hồ sơ chuyên ngành để kế thừa lĩnh vực.");
        // A blank Domain yields the fixed fallback "Chung"; any other value is returned trimmed.
        return string.IsNullOrWhiteSpace(Domain) ? "Chung" : Domain.Trim();
    }

    public string TranslationDetails(DomainTranslationProfile? linked)
    {
        // Joins up to three parts with newlines and drops null or blank ones. The linked
        // description is included only under the marker.
        string details = string.Join("\n", new[]
        {
            Domain.Trim() == LinkedDomainSelection ? linked?.DomainDescription : null,
            Description,
            string.IsNullOrWhiteSpace(Keywords) ? null : $"Keywords: {Keywords}"
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Caps the result at 4000 characters: a 4500-character join keeps its first 4000, and
        // shorter text is returned whole.
        return details[..Math.Min(details.Length, 4000)];
    }
}

public interface ITranslationWorkspaceRepository
{
    string? LoadSelectedMode(string userId);
    void SaveSelectedMode(string userId, string mode);
    IReadOnlyList<DomainTranslationProfile> LoadDomainProfiles(
        string userId, DomainTranslationQuality quality = DomainTranslationQuality.Default);
    DomainTranslationProfile SaveDomainProfile(string userId, DomainTranslationProfile profile);
    void DeleteDomainProfileSnapshot(string userId, DomainTranslationProfile profile);
    void DeleteDomainProfile(string userId, Guid profileId, DomainTranslationQuality quality = DomainTranslationQuality.Default);
    IReadOnlyList<ScriptTranslationProfile> LoadScripts(string userId);
    Task<ScriptSourceFile> SaveScriptSourceAsync(
        string userId, Guid scriptId, Stream input, ScriptSourceFile sourceFile,
        CancellationToken cancellationToken = default);
    Stream OpenScriptSource(string userId, Guid scriptId, ScriptSourceFile sourceFile);
    ScriptTranslationProfile SaveScript(string userId, ScriptTranslationProfile script);
    void DeleteScriptSnapshot(string userId, ScriptTranslationProfile script);
    void DeleteScript(string userId, Guid scriptId);

    /// <summary>
    /// Unlinks every script that uses the domain profile, marks its prepared
    /// context as outdated, then deletes the profile.
    /// </summary>
    void DeleteDomainProfileAndUnlinkScripts(
        string userId, Guid profileId, DomainTranslationQuality quality = DomainTranslationQuality.Default)
    {
        // Each linked script is saved before the profile is deleted. Its PreparedContextVersion
        // becomes "unlinked:" plus the id as 32 hex digits without hyphens.
        foreach (ScriptTranslationProfile script in LoadScripts(userId)
            .Where(item => item.LinkedDomainProfileId == profileId))
            SaveScript(userId, script with
            {
                LinkedDomainProfileId = null,
                PreparedContextVersion = "unlinked:" + profileId.ToString("N"),
                UpdatedAt = DateTimeOffset.UtcNow
            });
        DeleteDomainProfile(userId, profileId, quality);
    }

    /// <summary>
    /// The default reports no issues; implementations may override it.
    /// </summary>
    IReadOnlyList<WorkspaceLoadIssue> TakeLoadIssues(string userId) => [];
}
