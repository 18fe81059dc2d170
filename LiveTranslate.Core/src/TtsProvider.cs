using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>
/// Every flag defaults to false and each list to null, so a provider declares only the abilities it
/// has.
/// </summary>
public sealed record TtsProviderCapabilities(
    bool SupportsVoiceSelection = false,
    bool SupportsCustomVoice = false,
    bool SupportsStreaming = false,
    bool SupportsStyleMetadata = false,
    IReadOnlyList<string>? SupportedVoices = null,
    IReadOnlyList<string>? SupportedLanguages = null);

/// <summary>
/// Derives from ArgumentException, so existing catch blocks for bad arguments also catch an
/// unsupported voice.
/// </summary>
public sealed class TtsVoiceNotSupportedException : ArgumentException
{
    public TtsVoiceNotSupportedException(string message) : base(message) { }
}

/// <summary>
/// Derives from NotSupportedException, unlike the voice error, so callers can tell an unsupported
/// language apart from a bad argument.
/// </summary>
public sealed class TtsLanguageNotSupportedException : NotSupportedException
{
    public TtsLanguageNotSupportedException(string message) : base(message) { }
}

/// <summary>OpenAI-compatible token usage reported by DashScope for one synthesis.
/// TotalTokens need not equal Prompt+Output. Absent fields decode as null — never guess.</summary>
public sealed record TtsProviderUsage(int? PromptTokens = null, int? OutputTokens = null, int? TotalTokens = null)
{
    /// <summary>
    /// Valid when any single count is present, since the three counts are not required to agree
    /// with each other.
    /// </summary>
    public bool IsValid => PromptTokens.HasValue || OutputTokens.HasValue || TotalTokens.HasValue;
}

/// <summary>Per-attempt stage timings (ms) so a client can attribute backend time vs local
/// decode/playback. FirstPcmMs is optional; when present it must not precede ResponseHeadersMs.
/// Every value must be finite and within one hour.</summary>
public sealed record TtsBackendTiming(
    [property: JsonRequired] double ResponseHeadersMs,
    [property: JsonRequired] double? FirstPcmMs,
    [property: JsonRequired] double ReaderActiveMs,
    [property: JsonRequired] double ConsumerPausedMs)
{
    /// <summary>
    /// Excluded from JSON so the computed check never appears as a field in serialized timings.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Valid(ResponseHeadersMs) && Valid(ReaderActiveMs) && Valid(ConsumerPausedMs) &&
        (FirstPcmMs is not { } first || (Valid(first) && first >= ResponseHeadersMs));

    /// <summary>
    /// Bounds each timing to 0 through 3,600,000 ms, which is one hour; NaN and infinities are
    /// rejected, so 3,600,000.5 or -1 fails.
    /// </summary>
    private static bool Valid(double value) => double.IsFinite(value) && value is >= 0 and <= 3_600_000;
}

/// <summary>OpenAI-compatible SSE usage (DashScope include_usage) plus backend timings.
/// Usage and timings are optional metadata; omitted fields decode as missing.</summary>
public sealed record TtsStreamStatistics(
    [property: JsonRequired] int RetryCount,
    TtsProviderUsage? Usage = null,
    TtsBackendTiming? BackendTiming = null);

/// <summary>Protocol v2 start frame: carries the TTS_STREAM sample rate/channels rather than relying
/// on the 24k default, so an independent TTS rate doesn't mis-tag frames downstream. Accepts v1 start
/// frames (which lack these fields) by defaulting.</summary>
public sealed record TtsStreamStart(
    int Version,
    string Model,
    string VoiceId,
    int SampleRate = 24000,
    int Channels = 1,
    string Encoding = "PCM16LE");

public sealed record TtsStreamFrame(TtsStreamFrameKind Kind, byte[]? Payload);
