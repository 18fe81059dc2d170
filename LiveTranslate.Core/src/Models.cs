using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>Terminal status for one lifecycle generation of a recorded track.</summary>
/// <param name="Reason">Terminal reason.</param>
/// <param name="FramesWritten">Number of PCM frames written to WAV.</param>
/// <param name="BytesWritten">Number of PCM payload bytes written to WAV.</param>
public sealed record RecordingResult(
    RecordingEndReason Reason,
    long FramesWritten,
    long BytesWritten);

/// <summary>
/// Stream metadata derived deterministically from a runtime model binding and
/// target language. Keys intentionally exclude engine/model priority and
/// cross revisions so an identical track can survive a valid binding rebuild.
/// Language and model identity remain in the manifest; filenames stay finite
/// and collision-resistant on every supported file system.
/// </summary>
/// <param name="StreamId">Stable SHA-256 identity for the logical track.</param>
/// <param name="Generation">Runtime generation owning this track.</param>
/// <param name="Format">Exact PCM format expected for the stream.</param>
/// <param name="IsSource">True for source transcriptions, false for translations.</param>
/// <param name="TargetLanguage">Translation target, or <c>source/{transcription-language}</c> for source tracks.</param>
/// <param name="Source">
/// Optional audio-source metadata used only for source tracks. It is passed to
/// the tap at stream start so the manifest exists before the worker can accept
/// a frame and close later under pressure.
/// </param>
public sealed record RecordingAudioStream(
    Guid StreamId,
    AudioGeneration Generation,
    PcmFormat Format,
    bool IsSource,
    string? TargetLanguage,
    RecordingAudioSourceMetadata? Source = null);

/// <summary>
/// Non-track metadata for one source capture. The id is a hash of the source
/// contract's private capture identity. It is deliberately not the endpoint or
/// device id, so a crafted disk resource can leak neither its full filesystem
/// path nor a stable capture API identifier.
/// </summary>
/// <param name="SourceType">Type-qualified source family.</param>
/// <param name="SourceDisplayName">Friendly user-facing name; no endpoint/device identifier.</param>
/// <param name="ProcessingProfile">Current microphone speech or digital processing class.</param>
/// <param name="CaptureIdentityHash">
/// Lowercase SHA-256 of UTF-8 capture identity. The hash is local-only
/// metadata; the original device/process id and display path are not stored.
/// </param>
public sealed record RecordingAudioSourceMetadata(
    AudioInputSourceType SourceType,
    string SourceDisplayName,
    AudioSourceProcessingProfile ProcessingProfile,
    string CaptureIdentityHash)
{
    /// <summary>
    /// Whether this record can be adopted as local evidence. Existing manifest
    /// v2 tracks have no source metadata; legacy/unclassified microphone
    /// devices may have no speech/digital observation yet and therefore remain
    /// ineligible. Microphone metadata is accepted only with a positive
    /// processing observation, while process loopback metadata is digital and
    /// never awaits a classification map.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Enum.IsDefined(SourceType) &&
        Enum.IsDefined(ProcessingProfile) &&
        SourceDisplayName is { Length: > 0 and <= 512 } displayName &&
        !string.IsNullOrWhiteSpace(displayName) &&
        !SourceDisplayName.Any(char.IsControl) &&
        CaptureIdentityHash is { Length: 64 } hash &&
        CaptureIdentityHash.All(Uri.IsHexDigit) &&
        SourceType switch
        {
            AudioInputSourceType.Microphone =>
                ProcessingProfile == AudioSourceProcessingProfile.Microphone,
            AudioInputSourceType.ApplicationLoopback or
            AudioInputSourceType.SystemLoopback or
            AudioInputSourceType.ChromeTab =>
                ProcessingProfile == AudioSourceProcessingProfile.Digital,
            _ => true,
        };

    /// <summary>
    /// Constructs validated metadata from a runtime source. Driver, device,
    /// and selected-process identities are represented only by the lowercase
    /// SHA-256 of capture identity; friendly display text is stripped of
    /// controls and bounded so a provider-supplied name cannot smuggle
    /// filesystem paths or a wildly attacker-chosen length into the manifest.
    /// The shared source descriptor remains the validation boundary for the
    /// identity itself.
    /// </summary>
    /// <param name="source">Validated source descriptor.</param>
    /// <returns>Local source metadata suitable for an opening manifest v3.</returns>
    public static RecordingAudioSourceMetadata FromSource(
        AudioInputSourceDescriptor source)
    {
        // Validation runs before any field is read, so an invalid descriptor throws here and no
        // metadata or hash is produced from it.
        source.Validate();
        // Control characters are removed before trimming and truncation, so the result already
        // satisfies the IsValid rule that rejects any control character in the display name.
        var cleanName = new string(source.DisplayName
            .Where(character => !char.IsControl(character))
            .ToArray())
            .Trim();
        // The 512-character cap matches the upper bound IsValid enforces; a name of 600 characters
        // keeps its first 512 UTF-16 code units.
        if (cleanName.Length > 512)
            cleanName = cleanName[..512];
        // Do not end the persisted display name with an unpaired UTF-16 high
        // surrogate. The 512-character bound must remain a Unicode-boundary
        // limit, not merely a UTF-16 array-index limit.
        if (cleanName.Length > 0 &&
            char.IsHighSurrogate(cleanName[^1]))
            cleanName = cleanName[..^1];
        // This check runs after stripping, trimming and surrogate removal, so a name made only of
        // controls or whitespace, or a single high surrogate, ends up empty and is rejected rather
        // than persisted as a blank name that IsValid would refuse.
        if (cleanName.Length == 0)
            throw new ArgumentException(
                "Nguồn âm thanh thiếu tên ghi âm.",
                nameof(source));
        // The identity hash is 32 SHA-256 bytes rendered as 64 hex characters, lowercased so it
        // satisfies the length-64 hex check in IsValid; only the hash of the UTF-8 capture
        // identity is stored, never the identity itself. Type and profile are copied as given, so
        // a descriptor whose selection pairs Microphone with a non-microphone profile still yields
        // metadata that IsValid reports as invalid.
        return new RecordingAudioSourceMetadata(
            source.Selection.Type,
            cleanName,
            source.Selection.Profile,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                source.CaptureIdentity))).ToLowerInvariant());
    }
}

/// <summary>
/// Allocation-free fanout from the audio thread to a recording coordinator.
/// Implementations must not block, invoke callbacks, perform I/O, or
/// retain frame/buffer references after <see cref="TryEnqueue"/> returns.
/// Rejection is ownership-preserving and means bounded disk backpressure.
/// </summary>
public interface IAudioRecordingTap
{
    /// <summary>Attempts a bounded, non-blocking enqueue of the frame.</summary>
    /// <param name="stream">Recording-stream identity of the frame.</param>
    /// <param name="frame">Read-only PCM frame borrowed for this call.</param>
    /// <returns><c>true</c> when the coordinator accepted a copy of the frame.</returns>
    bool TryEnqueue(RecordingAudioStream stream, AudioFrame frame);

    /// <summary>
    /// Admission preflight. It must not enqueue, allocate, present UI, or call
    /// streaming code. False means "definitely not writable"; true still leaves
    /// actual writability to TryEnqueue.
    /// </summary>
    /// <param name="stream">Candidate recording-stream identity.</param>
    /// <returns><c>true</c> when recording or shutdown quiescence is still pending.</returns>
    bool HasActiveConsumer(RecordingAudioStream stream) => false;
}

/// <summary>
/// UI/coordinator projection of one track. The Core type exposes a stable
/// directory path rather than a filesystem abstraction so WPF and Win32 shells
/// can both use the same contract.
/// </summary>
/// <param name="Stream">Stream identity and format.</param>
/// <param name="DirectoryPath">Coordinator-owned generation directory.</param>
/// <param name="Accepting">Whether tap frames are still eligible for this directory.</param>
/// <param name="Result">Terminal result, or <c>null</c> while still open.</param>
public sealed record RecordingTrackStatus(
    RecordingAudioStream Stream,
    string DirectoryPath,
    bool Accepting,
    RecordingResult? Result);

/// <summary>
/// Immutable status for the coordinator's current recording job. An empty
/// tracks collection is valid immediately after Start and while
/// <see cref="Preparing"/> is still true. A not-yet-stopped job has no terminal
/// result; after a coordinator-detected failure <see cref="StartFailed"/> is
/// true and the failed job remains queryable until a later Start replaces it.
/// </summary>
/// <param name="DirectoryPath">Complete session directory.</param>
/// <param name="StartedAtUtc">UTC job start time; <c>null</c> until writer setup completes.</param>
/// <param name="Preparing">True while optional asynchronous setup has not yet made tracks visible.</param>
/// <param name="Stopping">True once stop/failure has closed admission.</param>
/// <param name="StartFailed">True when setup detected its failure after StartAsync returned.</param>
/// <param name="Tracks">Known stream tracks and their terminal results.</param>
public sealed record RecordingJobStatus(
    string DirectoryPath,
    DateTimeOffset? StartedAtUtc,
    bool Preparing,
    bool Stopping,
    bool StartFailed,
    IReadOnlyList<RecordingTrackStatus> Tracks)
{
    /// <summary>True while any known track can still accept new frames.</summary>
    public bool IsRecording => Tracks.Any(track => track.Accepting);

    /// <summary>True while any known track has not yet reached a terminal result.</summary>
    public bool HasPendingWrites => Tracks.Any(track => track.Result is null);
}
