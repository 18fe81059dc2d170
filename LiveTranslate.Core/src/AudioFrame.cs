/*
 * Immutable records carry audio input metadata, batches of canonical frames and an authentication
 * session, and an exception carries an error code alongside its message.
 */
namespace LiveTranslate.Core;
public sealed record AudioInputObservation(
    long Timestamp, TimeSpan Duration, PcmFormat NativeFormat, AudioSignalMetrics Signal,
    AudioCaptureObservation CaptureTiming, bool Discontinuity, long DroppedOrReorderedFrames,
    long NativeSampleIndex, int NativeSamples,
    Guid StreamId = default, AudioGeneration Generation = default, long Sequence = 0)
{
    /// <summary>
    /// These read-only aliases each return the matching positional property under another name.
    /// </summary>
    public long MonotonicTimestamp => Timestamp;
    public PcmFormat Format => NativeFormat;
    public AudioCaptureObservation CaptureObservation => CaptureTiming;
    public int SampleCount => NativeSamples;
}

/// <summary>
/// IsFinal is not a positional parameter, so it stays false unless it is set with an initializer or
/// a with-expression.
/// </summary>
public sealed record CanonicalAudioBatch(
    IReadOnlyList<AudioFrame> Frames, IReadOnlyList<AudioFrame> SourceRecordingFrames,
    AudioInputObservation Observation)
{ public bool IsFinal { get; init; } }

public sealed record AuthenticationSession(
    string UserId, string IdToken, DateTimeOffset ExpiresAt, string Username);
public sealed class AuthenticationException : Exception
{
    public AuthenticationException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}
