using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>Precise identity, finality, revision, and temporal metadata for one bilingual segment.</summary>
public sealed record TranscriptExportSegment(
    Guid StreamId,
    string TranslationTarget,
    bool IsSource,
    string ReportedLanguage,
    string SegmentId,
    long Revision,
    string State,
    string TimestampType,
    double TimestampSeconds,
    string Text,
    long? Generation = null);

/// <summary>Versioned user-generated transcript artifact shared by desktop and extension exports.</summary>
public sealed record TranscriptExportDocument(
    int SchemaVersion,
    DateTimeOffset ExportedAtUtc,
    string Provider,
    string Model,
    string Coverage,
    bool RetentionLimitReached,
    IReadOnlyList<TranscriptExportEntry> Entries,
    Guid? SessionId = null,
    string Scope = "all",
    IReadOnlyList<TranscriptExportSegment>? Segments = null)
{
    /// <summary>Responsible AI semantics derived in one place for every desktop and extension artifact.</summary>
    [JsonIgnore] public bool IsComplete => false;
    /// <summary>
    /// Finality is the constant "unverified" for every document, whatever its Entries or Segments
    /// contain. JsonIgnore keeps it out of the exported JSON, so a reader cannot take a finality
    /// value from a file and always gets this one.
    /// </summary>
    [JsonIgnore] public string Finality => "unverified";
    /// <summary>
    /// HasSpeechTimestamps is always false, even when Segments carry TimestampSeconds. Like the
    /// other derived flags, it is never serialized or read back from JSON.
    /// </summary>
    [JsonIgnore] public bool HasSpeechTimestamps => false;
}

/// <summary>Provider-bound account-session versioned translation authorization request.</summary>
public sealed record TranslationAuthorizationRequest(string DeviceId, string SourceLanguage,
    IReadOnlyList<string> TargetLanguages, int OutputCount, string? AccountSessionId = null,
    string TranslationMode = "quick", string AiProvider = "google");
