/*
 * Defines the enums and string-constant classes shared across the core for providers, audio
 * capture, playback and health, routes, sessions, transcripts and script settings. They carry no
 * behavior themselves. Enums without explicit values take their integer from position, so
 * inserting or reordering members renumbers every later member.
 */
namespace LiveTranslate.Core;

public enum AiProvider { Google, OpenAI }

public enum GoogleTtsProviderVersion
{
    Legacy,
    Gemini38
}

public enum AudioQueueOverflowPolicy { CloseOnOverflow, DropOldest }
public enum AudioQueueState { Active, Backlogged, Closed, Draining }
public enum AudioInputPlaybackActivity { Unknown, Silent, Playing, Muted }
public enum AudioTimestampSource { Callback, DeviceQpc, ProcessLoopbackQpc }
public enum AudioDiagnosticCategory { Capture, AEC, Output, Transport, Device, Timing }
public enum AudioHealthCategory { Input, Echo, Output, Transport }
/// <summary>
/// The causes have no explicit values, so each cause's integer is its position in this list, and
/// inserting one in the middle shifts the number of every cause after it.
/// </summary>
public enum AudioHealthCause
{
    MicrophoneDisconnected,
    InputTooLow,
    InputClipping,
    InputNoise,
    InvalidCapturePcm,
    CaptureDroppedFrames,
    CaptureDiscontinuity,
    AecUnavailable,
    MissingRenderReference,
    ResidualEcho,
    OutputDisconnected,
    OutputQueue,
    OutputUnderrun,
    OutputClockDrift,
    GeminiDisconnected,
    GeminiSendQueue,
    GeminiPacketJitter,
    GeminiDroppedPackets,
    CaptureStopped,
    AudioPipelineFailed,
    InvalidCaptureFormat,
    GeminiSendStalled,
    SystemAecOverlap,
    OutputLatencyUnstable,
    OutputQueueGrowing,
    InvalidGeminiPacket,
    SourceDisconnected,
    SystemSelfOutputNotExcluded,
    ContextualTranslationFailed,
    ContextualSpeechFailed,
    ContextualOutputFailed,
    ChromeCaptureNotRunning,
    ChromeProducerDroppedFrames,
    ChromeBridgeMissingFrames,
    ChromeBridgeReorderedFrames,
    ChromeBridgeBackpressure,
    ChromeBridgeJitter,
    ProviderReceiveBurst,
    ProviderResponseDelayed
}
public enum AudioHealthState { Good, Warning, Critical, Unknown, NotApplicable }
public enum AudioInputSourceState { Unavailable, Ready, Starting, Active, Stopping, Disconnected, Faulted }
public enum AudioInputSourceType { Microphone, PhysicalInputDevice, ApplicationLoopback, SystemLoopback, ChromeTab }
public enum AudioSourceProcessingProfile { Microphone, Digital, LineInput }
public enum ContextualAudioFailureStage { Translation, Speech, Output }
/// <summary>
/// Backed by a byte with explicit values starting at one, so a zero byte matches no named member
/// and these numbers stay fixed if the members are reordered.
/// </summary>
public enum ContextualTextFrameKind : byte { FirstText = 1, Complete = 2, Error = 3 }
public enum DiagnosticLogLevel { Debug, Information, Warning, Error, Fatal }
public enum NoiseGateMode { Sensitive, Automatic, LowSensitivity, Custom, Disabled }
public enum PcmEncoding { Signed16LittleEndian, Float32LittleEndian }
public enum PlaybackBufferState { Buffering, Playing, Draining, Backlogged, Stopped }
/// <summary>
/// Names each outcome of an enqueue attempt, and only Accepted stands for success.
/// </summary>
public enum PlaybackEnqueueResult { Accepted, Stale, WrongFormat, OutOfOrder, Backlogged, Closed }
public enum PresentationArrangement { Horizontal, Vertical, TwoAboveOne, OneAboveTwo, Grid }
public enum QuickNoiseSuppressionLevel { Moderate, High }
public enum RecordingEndReason { Completed, Aborted, Overflow, WriteFailed, CleanupFailed }
public enum RenderReferenceResult { Accepted, Stale, InvalidTiming, CapacityExceeded, Reconverging }
public enum RouteState
{
    Unconfigured,
    Ready,
    Connecting,
    Playing,
    Listening,
    Muted,
    Suspended,
    DeviceMissing,
    Backlogged,
    Error,
    Recovering,
    RecoveryFailed
}
public enum SessionFailureOrigin { Unspecified, AudioInput, Cleanup }
public enum SessionState
{
    Idle,
    Validating,
    Connecting,
    Running,
    PartiallyRunning,
    Pausing,
    Paused,
    Reconnecting,
    Stopping,
    Stopped,
    Faulted
}
public enum TranscriptMutation { Append, Replace }
public enum TranscriptSegmentState { Unverified, Provisional, Final, Interrupted }
/// <summary>
/// These classes hold only const string fields, so the compiler copies the values into the code
/// that uses them, and callers compare plain strings instead of enum members.
/// </summary>
public static class PreparedTranslationSources { public const string Ai = "ai"; public const string Manual = "manual"; }
public static class ScriptKinds { public const string Outline = "outline"; public const string Fixed = "fixed"; public const string LiveOnly = "live-only"; }
/// <summary>
/// The three behaviors are written as lowercase strings, and two of them contain hyphens.
/// </summary>
public static class OffScriptBehaviors { public const string Translate = "translate"; public const string TranslateAndWarn = "translate-and-warn"; public const string WarnOnly = "warn-only"; }
