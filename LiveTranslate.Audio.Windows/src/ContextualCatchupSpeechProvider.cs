/*
 * Wraps another text-to-speech provider and passes its members through, adding time-stretching of
 * the synthesized PCM when the speaking rate is at least 1.5 and the inner output is 24 kHz mono
 * 16-bit little-endian. SynthesizeAsync streams the inner chunks through a new
 * ContextualSpeechTimeStretch for each call and flushes it when the inner stream ends. It can also
 * regroup the stretched output into fixed-size frames with ContextualSpeechPcmPackets. When a
 * stretched call ends, complete or not, the input and output byte counts go to the diagnostic log.
 * WithSpeakingRate and ForPreparedAudio wrap the inner provider's derived instance with the same
 * settings.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

public sealed class ContextualCatchupSpeechProvider : ITextToSpeechProvider, IContextualSpeechPacingProvider,
    ISpeechSessionLifecycle, IContextualSessionWarmup, IAsyncDisposable {
    private ITextToSpeechProvider inner;
    private IDiagnosticLog? diagnostics;
    private double speakingRate;
    private bool useStandardPackets;
    private bool historicalMaximum;
    private bool activeSourceMaximum;
    private readonly double factor;

    public ContextualCatchupSpeechProvider(ITextToSpeechProvider inner, IDiagnosticLog? diagnostics = null,
        double speakingRate = 1, bool useStandardPcmPackets = false, double catchupFactor = 1.10,
        bool preferMaximumContinuousRate = false, bool paceForActiveSource = false) {
        this.inner = inner;
        this.diagnostics = diagnostics;
        this.speakingRate = speakingRate;
        this.useStandardPackets = useStandardPcmPackets;
        historicalMaximum = preferMaximumContinuousRate;
        activeSourceMaximum = paceForActiveSource;
        // Only factors from 1.10 to 1.25 inclusive are accepted; NaN and infinities fail the
        // IsFinite check before the range tests.
        if (!double.IsFinite(catchupFactor) || catchupFactor < 1.10 || catchupFactor > 1.25)
            throw new ArgumentOutOfRangeException(nameof(catchupFactor));
        factor = catchupFactor;
    }

    /// <summary>
    /// Decides per call whether stretching runs. For example, a rate of 1.5 with 24000 Hz mono
    /// 16-bit output stretches, while a rate of 1.4 or any other format passes audio through
    /// unchanged.
    /// </summary>
    private bool Stretch => speakingRate >= 1.5 && inner.OutputFormat == new PcmFormat(24000, 1, PcmEncoding.Signed16LittleEndian);
    public PcmFormat OutputFormat => inner.OutputFormat;
    public IReadOnlyList<SessionProviderReconnectSnapshot> ReconnectSnapshots => inner.ReconnectSnapshots;
    /// <summary>
    /// The suffix appears only while stretching applies, so stretched and unstretched audio get
    /// different identities. The invariant culture and round-trip "R" format keep the factor text
    /// the same on every machine.
    /// </summary>
    public string CacheIdentity => inner.CacheIdentity +
        (Stretch ? $"/wsola-{factor.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}-v1" : "");
    public string ResolveVoice(string voiceId) => inner.ResolveVoice(voiceId);
    public string TtsModel => inner.TtsModel;
    public string SpeechStyle => inner.SpeechStyle;
    public int TtsCacheVersion => inner.TtsCacheVersion;
    public bool SignalsSegmentCompletion => inner.SignalsSegmentCompletion;
    public string? RetainedPreparedCacheProvider => inner.RetainedPreparedCacheProvider;
    public TimeSpan? SynthesisTimeout => inner.SynthesisTimeout;
    public TtsProviderCapabilities Capabilities => inner.Capabilities;
    /// <summary>
    /// These casts throw InvalidCastException unless the inner provider also implements
    /// IContextualSpeechPacingProvider.
    /// </summary>
    public double MaximumSpeakingRate =>
        ((IContextualSpeechPacingProvider)inner).MaximumSpeakingRate;

    public double MinimumContinuousSpeakingRate => historicalMaximum ? MaximumSpeakingRate :
        ((IContextualSpeechPacingProvider)inner).MinimumContinuousSpeakingRate;

    /// <summary>
    /// The result is the maximum rate if historicalMaximum is set. Otherwise it is the inner
    /// minimum continuous rate if activeSourceMaximum is set, and 1 in every other case.
    /// </summary>
    public double MinimumActiveSourceSpeakingRate => historicalMaximum ? MaximumSpeakingRate :
        activeSourceMaximum ? MinimumContinuousSpeakingRate : 1;

    public int MinimumContinuousSourceFinals =>
        ((IContextualSpeechPacingProvider)inner).MinimumContinuousSourceFinals;

    /// <summary>
    /// The new wrapper stores the new rate, so Stretch is evaluated again. Moving from 1.0 to 1.5
    /// on 24 kHz mono output turns stretching on.
    /// </summary>
    public ITextToSpeechProvider WithSpeakingRate(double rate) =>
        new ContextualCatchupSpeechProvider(((IContextualSpeechPacingProvider)inner).WithSpeakingRate(rate),
            diagnostics, rate, useStandardPackets, factor, historicalMaximum, activeSourceMaximum);
    public ITextToSpeechProvider ForPreparedAudio(GoogleTtsQuality quality, TtsSpeechStyle style) =>
        new ContextualCatchupSpeechProvider(inner.ForPreparedAudio(quality, style),
            diagnostics, speakingRate, useStandardPackets, factor, historicalMaximum, activeSourceMaximum);
    public Task CloseSessionAsync() => inner is ISpeechSessionLifecycle sessions
        ? sessions.CloseSessionAsync()
        : Task.CompletedTask;
    public Task WarmupAsync(IReadOnlyList<string> targets, CancellationToken token) =>
        inner is IContextualSessionWarmup warmup ? warmup.WarmupAsync(targets, token) : Task.CompletedTask;

    public ValueTask DisposeAsync() =>
        inner is IAsyncDisposable disposable ? disposable.DisposeAsync() : ValueTask.CompletedTask;

    /// <summary>
    /// Input counts the bytes received from the inner provider and output counts the bytes yielded.
    /// The two differ only when stretching runs.
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(
        string text, string targetLanguage, string? voiceId,
        [EnumeratorCancellation] CancellationToken token) {
        long input = 0, output = 0;
        bool completed = false;
        // A new stretcher per call keeps state from leaking between utterances.
        var stretch = Stretch ? new ContextualSpeechTimeStretch((float)factor) : null;
        // Packetizing is used only with stretching, so unstretched chunks keep their inner sizes.
        var packets = stretch is not null && useStandardPackets ? new ContextualSpeechPcmPackets() : null;
        try {
            await foreach (var chunk in inner.SynthesizeAsync(text, targetLanguage, voiceId, token).ConfigureAwait(false)) {
                input += chunk.Length;
                if (stretch is null) {
                    output += chunk.Length;
                    yield return chunk;
                    continue;
                }
                foreach (var packet in stretch.Feed(chunk)) {
                    // Without a packetizer, each stretched packet is wrapped as a single item so
                    // both paths share one loop.
                    foreach (var speechPacket in packets is null
                                 ? new OneItemEnumerable<ReadOnlyMemory<byte>>(packet) : packets.Feed(packet)) {
                        // Cancellation is checked before each stretched yield, because the
                        // stretcher can emit audio without awaiting the token-aware inner stream.
                        token.ThrowIfCancellationRequested();
                        output += speechPacket.Length;
                        yield return speechPacket;
                    }
                }
            }
            if (stretch is not null) {
                // Finish flushes the audio the stretcher still holds after the last inner chunk.
                foreach (var packet in stretch.Finish()) {
                    foreach (var speechPacket in packets is null
                                 ? new OneItemEnumerable<ReadOnlyMemory<byte>>(packet) : packets.Feed(packet)) {
                        token.ThrowIfCancellationRequested();
                        output += speechPacket.Length;
                        yield return speechPacket;
                    }
                }
            }
            // Any partial frame left in the packetizer is emitted last, after the stretcher flush
            // has fed it.
            if (packets?.Finish() is { } final) {
                token.ThrowIfCancellationRequested();
                output += final.Length;
                yield return final;
            }
            // This is reached only when every packet was yielded. Cancellation, an inner failure
            // or the consumer stopping early leaves it false in the log entry.
            completed = true;
        } finally {
            if (stretch is not null) {
                // A failure while writing the log is swallowed, so it cannot replace an exception
                // already leaving the enumerator.
                try {
                    diagnostics?.Write(DiagnosticLogLevel.Information, "contextual.speech_catchup", new Dictionary<string, object?> {
                        ["targetLanguage"] = targetLanguage, ["inputAudioBytes"] = input,
                        ["outputAudioBytes"] = output, ["catchupFactor"] = factor,
                        ["completed"] = completed, ["algorithm"] = "SoundFlow.WSOLA/1.4.0"
                    }, null);
                } catch { }
            }
        }
    }

}

/// <summary>
/// Cuts a PCM stream into frames of equal size, apart from the first input and a final remainder.
/// </summary>
internal sealed class ContextualSpeechPcmPackets {
    /// <summary>
    /// At 24000 Hz mono 16-bit, 4800 bytes hold 2400 samples, which is 100 ms of audio.
    /// </summary>
    private const int PcmFrame = 4800;
    private byte[] pending = new byte[PcmFrame];
    private int count;
    private bool first = true;
    public IEnumerable<ReadOnlyMemory<byte>> Feed(ReadOnlyMemory<byte> pcm) {
        // The first packet passes through unchanged; later output is regrouped into equal frames.
        if (first) { first = false; yield return pcm; yield break; }
        int offset = 0;
        while (offset < pcm.Length) {
            // Copies as much as fits. For example, with 4000 bytes pending and a 1000-byte input,
            // 800 bytes complete a frame and the other 200 start the next one.
            int bytes = Math.Min(pending.Length - count, pcm.Length - offset);
            pcm.Slice(offset, bytes).CopyTo(pending.AsMemory(count));
            offset += bytes; count += bytes;
            if (count == pending.Length) {
                yield return pending;
                // Each yielded frame keeps its own array, so a new buffer is needed to avoid
                // overwriting audio the consumer already holds.
                pending = new byte[PcmFrame];
                count = 0;
            }
        }
    }
    /// <summary>
    /// Returns the unfilled tail as a shorter final packet, or null when nothing is pending.
    /// </summary>
    public ReadOnlyMemory<byte>? Finish() => count == 0 ? null : new ReadOnlyMemory<byte>(pending, 0, count);
}
