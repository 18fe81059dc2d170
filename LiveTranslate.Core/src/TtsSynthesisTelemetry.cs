/*
 * Passes a TTS provider's PCM chunks through unchanged while measuring request timing, byte count
 * and quiet audio at each end, then reports one telemetry record through the request's callback
 * when the stream finishes, fails or is abandoned. Observe resolves the voice, pulls and validates
 * chunks, and labels any failure via Classify. The record's computed properties turn the raw
 * Stopwatch timestamps and byte count into milliseconds and seconds.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LiveTranslate.Core;

public sealed record TtsSynthesisTelemetry(
    Guid SegmentId,
    string TargetLanguage,
    string Provider,
    string Model,
    string VoiceId,
    string SpeechStyle,
    int TextLength,
    PcmFormat Format,
    long? RequestStart,
    long? FirstAudioChunk,
    long? LastAudioChunk,
    long RequestEnd,
    long AudioBytes,
    string? ErrorType,
    bool CacheHit = false,
    int? RetryCount = null,
    TtsProviderUsage? ProviderUsage = null,
    TtsBackendTiming? BackendTiming = null)
{
    /// <summary>
    /// Bytes divided by bytes per frame gives frames, then divided by sample rate gives seconds:
    /// 96000 bytes at BlockAlign 4 and 48000 Hz is 0.5 s.
    /// </summary>
    public double AudioDurationSeconds => (double)AudioBytes / Format.BlockAlign / Format.SampleRate;
    public double? TimeToFirstAudioMs => Duration(RequestStart, FirstAudioChunk);
    public double? TimeToLastAudioMs => Duration(RequestStart, LastAudioChunk);
    public double? NearSilentLeadingMs { get; init; }
    public double? NearSilentTrailingMs { get; init; }

    /// <summary>
    /// Yields null when either timestamp is missing or the end precedes the start, so a stream that
    /// produced no chunk reports no first or last audio time.
    /// </summary>
    private static double? Duration(long? start, long? end) =>
        start is { } s && end is { } e && e >= s ? Stopwatch.GetElapsedTime(s, e).TotalMilliseconds : null;

    public static async IAsyncEnumerable<ReadOnlyMemory<byte>> Observe(
        ITextToSpeechProvider provider,
        TtsSynthesisRequest request,
        IAsyncEnumerable<ReadOnlyMemory<byte>> source,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        // frame counts PCM frames across all chunks, but only while the output is 16-bit
        // little-endian.
        long started = Stopwatch.GetTimestamp(), total = 0, frame = 0;
        long? first = null, last = null, firstSound = null, lastSound = null;
        string resolvedVoice = request.VoiceId ?? "default";
        bool success = false;
        string? errorType = null;
        try
        {
            // A voice resolution failure is labelled and rethrown before any chunk is requested.
            try { resolvedVoice = provider.ResolveVoice(request.VoiceId); }
            catch (Exception ex) { errorType = Classify(ex, token); throw; }
            var e = source.GetAsyncEnumerator(token);
            try
            {
                while (true)
                {
                    bool hasNext;
                    // WaitAsync lets cancellation end the wait even if the source enumerator
                    // ignores the token.
                    try { hasNext = await e.MoveNextAsync().AsTask().WaitAsync(token).ConfigureAwait(false); }
                    catch (Exception ex) { errorType = Classify(ex, token); throw; }
                    if (!hasNext) { success = true; break; }
                    // Empty chunks, or chunks that split a frame, count as format errors; this
                    // also keeps the per-frame sample reads below inside the span.
                    if (e.Current.IsEmpty || e.Current.Length % provider.OutputFormat.BlockAlign != 0)
                    { errorType = "format"; throw new InvalidDataException("Invalid TTS PCM."); }
                    last = Stopwatch.GetTimestamp(); first ??= last; total += e.Current.Length;
                    var fmt = provider.OutputFormat;
                    if (fmt.Encoding == PcmEncoding.Signed16LittleEndian)
                    {
                        var span = e.Current.Span;
                        for (var offset = 0; offset < span.Length; offset += fmt.BlockAlign)
                        {
                            var audible = false;
                            // A frame is audible when the absolute sample on any channel exceeds
                            // 8.
                            for (var ch = 0; ch < fmt.Channels; ch++)
                                audible |= Math.Abs((int)System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
                                    span.Slice(offset + ch * 2))) > 8;
                            if (audible) { firstSound ??= frame; lastSound = frame; }
                            frame++;
                        }
                    }
                    // If the consumer stops enumerating here, both finally blocks still run with
                    // success false.
                    yield return e.Current;
                }
            }
            finally
            {
                // Disposal gets at most one second; its failures are ignored once the token is
                // cancelled, and otherwise mark the run failed and propagate.
                try { await e.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
                catch when (token.IsCancellationRequested) { }
                catch (Exception ex) { success = false; errorType ??= Classify(ex, token); throw; }
            }
        }
        finally
        {
            // A run that neither completed nor recorded an error is labelled by whether the token
            // fired.
            if (!success) errorType ??= token.IsCancellationRequested ? "cancelled" : "consumer_stopped";
            try
            {
                // Leading silence is frames before the first audible one, and trailing silence is
                // frames after the last: 48000 frames with the last audible at 47999 gives 0 ms.
                // Both stay null without an audible frame, and callback exceptions are swallowed.
                request.Telemetry?.Invoke(new TtsSynthesisTelemetry(request.SegmentId, request.TargetLanguage,
                    provider.CacheIdentity, provider.TtsModel, resolvedVoice, provider.SpeechStyle,
                    request.Text.Length, provider.OutputFormat, started, first, last, Stopwatch.GetTimestamp(), total, errorType)
                { NearSilentLeadingMs = firstSound is { } fs ? 1000.0 * fs / provider.OutputFormat.SampleRate : null,
                  NearSilentTrailingMs = lastSound is { } ls ? 1000.0 * (frame - ls - 1) / provider.OutputFormat.SampleRate : null });
            }
            catch { }
        }
    }

    /// <summary>
    /// A cancellation counts as cancelled only when the caller's token fired, otherwise as a
    /// timeout; rate limits map to rate_limit and other failure kinds to their lowercased enum
    /// name.
    /// </summary>
    private static string Classify(Exception error, CancellationToken token) => error switch
    {
        TtsSynthesisException synth => synth.Kind == TtsFailureKind.RateLimit ? "rate_limit" : synth.Kind.ToString().ToLowerInvariant(),
        TtsVoiceNotSupportedException => "voice",
        TtsLanguageNotSupportedException => "language",
        OperationCanceledException => token.IsCancellationRequested ? "cancelled" : "timeout",
        TimeoutException => "timeout",
        InvalidDataException or JsonException => "format",
        IOException or System.Net.Http.HttpRequestException => "network",
        _ => "provider",
    };
}
