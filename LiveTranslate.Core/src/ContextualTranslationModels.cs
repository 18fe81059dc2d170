using System.Text.Json.Serialization;
using System.Linq;

namespace LiveTranslate.Core;

public interface IContextualTranslationAttemptPolicy
{
    TimeSpan? SlowRequestHedgeDelay { get; }

    /// <summary>
    /// The default ignores the request and returns the fixed delay; implementations may override it
    /// to vary the delay per request, and a null result means no hedge.
    /// </summary>
    TimeSpan? GetSlowRequestHedgeDelay(ContextualTranslationRequest request)
        => SlowRequestHedgeDelay;
}

public sealed record ContextualTranslationRequest(
    string Mode,
    string SourceText,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    string Style,
    IReadOnlyList<ContextualTerm> Terms,
    IReadOnlyList<DomainProperName> ProperNames,
    IReadOnlyList<string> DoNotTranslate,
    IReadOnlyList<ContextualExample> Examples,
    string ScriptContext = "",
    DomainTranslationQuality Quality = DomainTranslationQuality.Default,
    IReadOnlyList<ContextualExample>? TranslationMemory = null,
    bool UseGlossary = false,
    string RecentConversationContext = "",
    string PriorTranslation = "",
    string ValidationFeedback = "",
    IReadOnlyList<ContextualExample>? RecentExamples = null,
    Guid? ProfileId = null,
    string DomainDescription = "",
    bool PreparedScript = false,
    string CorrectionHints = "")
{
    public string SourceSubject => ContextualSourceGrounding.Subject(
        Mode, SourceLanguage, SourceText);

    /// <summary>
    /// Recomputed on every read, so each serialization reruns the continuity analysis; when it
    /// yields null the property is left out of the JSON instead of written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ContextualTaskFrame? TaskContinuation => ContextualTaskContinuity.From(
        Mode, SourceLanguage, TargetLanguage, SourceText, RecentConversationContext,
        (DoNotTranslate ?? Array.Empty<string>())
            .Concat(ProperNames?.SelectMany(name => new[] { name.Name, name.StandardForm })
                ?? Array.Empty<string>()),
        PreparedScript);

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ContextualSpeakerFrame? SpeakerContinuation => ContextualSpeakerContinuity.ForRequest(
        Mode, SourceLanguage, TargetLanguage, SourceText, RecentConversationContext,
        ProperNames?.SelectMany(name => new[] { name.Name, name.StandardForm }));
}

public sealed class TransientTranslationException : IOException
{
    /// <summary>
    /// StatusCode stays null when the failure did not come from a status-bearing response.
    /// </summary>
    public TransientTranslationException(string message, int? statusCode = null) : base(message)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}

/// <summary>Produces PCM synthesized speech for translated text.</summary>
public interface ITextToSpeechProvider
{
    PcmFormat OutputFormat { get; }
    IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(
        string text,
        string targetLanguage,
        string voiceId,
        CancellationToken cancellationToken);
    IReadOnlyList<SessionProviderReconnectSnapshot> ReconnectSnapshots =>
        Array.Empty<SessionProviderReconnectSnapshot>();

    /// <summary>Provider-resolved AUDIO-cache identity, including any internal
    /// quality/style choices and synthesizer/audio-encoding version.</summary>
    string CacheIdentity => GetType().AssemblyQualifiedName ?? GetType().FullName ?? "unknown-tts";
    /// <summary>The provider's documented default voice, resolved up front so the
    /// AUDIO cache's voice identity is independent of later synthesizer behavior.</summary>
    string ResolveVoice(string? voiceId) => voiceId ?? "default";
    /// <summary>Provider-resolved model identity. Voice selection does not imply model.</summary>
    string? TtsModel => null;
    /// <summary>Named delivery style, independent from the neural voice's identity and language.</summary>
    string? SpeechStyle => null;
    /// <summary>Provider-specific synthesis semantics/version for explicit cache invalidation.</summary>
    int TtsCacheVersion => 0;
    /// <summary>True when successful normal iteration reliably proves the complete
    /// synthesis request. Streaming safe-path Google synthesis does not.</summary>
    bool SignalsSegmentCompletion => false;
    /// <summary>Non-null only for an exact, versioned provider contract which
    /// may safely read LiveTranslate's already-durable PREPARED-TTS entries.</summary>
    string? RetainedPreparedCacheProvider => null;
    /// <summary>Conservative ceiling for provider synthesis after its own transport
    /// timeout. Null inherits the host's global default.</summary>
    TimeSpan? SynthesisTimeout => null;

    /// <summary>
    /// The default advertises no capabilities: all four flags are false and both optional values
    /// are null.
    /// </summary>
    TtsProviderCapabilities Capabilities => new(false, false, false, false, null, null);

    /// <summary>Return a read-only provider view for a preprocessed, already-contextual
    /// phrase. The view MUST NOT mutate the receiver's audio quality or profile state:
    /// live future segments share that instance and may run in parallel with this view.
    /// Providers whose output cannot change on this lane preserve their conservative
    /// current contract.</summary>
    ITextToSpeechProvider ForPreparedAudio(GoogleTtsQuality quality, TtsSpeechStyle style) => this;

    IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(
        TtsSynthesisRequest request,
        CancellationToken token)
        => request.Telemetry is { } telemetry
            ? TtsSynthesisTelemetry.Observe(this, request, SynthesizeAsync(request.Text, request.TargetLanguage, request.VoiceId, token), token)
            : SynthesizeAsync(request.Text, request.TargetLanguage, request.VoiceId, token);
}

/// <summary>One fully resolved translation target plus the immutable contextual
/// request that is eligible for live publication. No model transport has run.</summary>
public sealed record TranslationTargetPlan(
    string TargetLanguage,
    string? PreparedText,
    ContextualTranslationRequest? LiveRequest)
{
    /// <summary>A prepared target MAY deliberately publish an empty/unspeakable
    /// phrase; do not infer suppression from a null prepared string.</summary>
    public bool Suppressed => PreparedText is null && LiveRequest is null;
}
