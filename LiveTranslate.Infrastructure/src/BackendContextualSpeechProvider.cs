/*
 * Sends text to a backend contextual speech endpoint with a bearer token from the idToken
 * callback, then turns the returned WAV body into raw 24 kHz mono 16-bit PCM. The PCM has trailing
 * padding trimmed according to the speaking rate and is streamed in fixed-size chunks. The rate is
 * validated once at construction, and WithSpeakingRate builds a new instance that shares the same
 * client, options, callbacks, mode and maximum rate.
 */
using System.IO;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class BackendContextualSpeechProvider(
    HttpClient http,
    FirebaseClientOptions options,
    Func<CancellationToken, Task<string>> idToken,
    Func<string> sessionId,
    string mode,
    double speakingRate = 1,
    double maximumSpeakingRate = ContextualSpeechPacing.MaximumRate)
    : ITextToSpeechProvider, IContextualSpeechPacingProvider
{
    /// <summary>
    /// An invalid rate throws here, so every instance holds a rate that ContextualSpeechPacing
    /// accepted against this maximum.
    /// </summary>
    private readonly double rate = ContextualSpeechPacing.IsValid(speakingRate, maximumSpeakingRate)
        ? speakingRate
        : throw new ArgumentOutOfRangeException(nameof(speakingRate));

    public double MaximumSpeakingRate => maximumSpeakingRate;

    public PcmFormat OutputFormat { get; } = new(24_000, 1, PcmEncoding.Signed16LittleEndian);

    /// <summary>
    /// The rate is formatted with two decimals in the invariant culture, so 1.25 yields the suffix
    /// pace-1.25, while 1.254 maps to the same identity.
    /// </summary>
    public string CacheIdentity => rate == 1
        ? "google-cloud-tts-v1"
        : $"google-cloud-tts-v1/pace-{rate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// In "script" mode this is the maximum. Otherwise a maximum of 2 gives 1.65, and a maximum of
    /// 1.4 stays 1.4.
    /// </summary>
    public double MinimumContinuousSpeakingRate => mode == "script"
        ? MaximumSpeakingRate
        : Math.Min(MaximumSpeakingRate, MaximumSpeakingRate > 1.5 ? 1.65 : 1.5);

    public int MinimumContinuousSourceFinals => MaximumSpeakingRate > ContextualSpeechPacing.MaximumRate ? 2 : 3;

    public ITextToSpeechProvider WithSpeakingRate(double value) =>
        new BackendContextualSpeechProvider(http, options, idToken, sessionId, mode, value, MaximumSpeakingRate);

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(
        string text,
        string targetLanguage,
        string voiceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A fresh token is awaited on each call, before the request is built.
        var token = await idToken(cancellationToken);
        var firebase = options;
        using var request = BackendContextualRequest.Create(
            firebase,
            "/api/translation/contextual/speech",
            token);
        request.Content = JsonContent.Create(new
        {
            sessionId = sessionId(),
            mode,
            targetLanguage,
            text,
            voiceId,
            speakingRate = rate
        });
        using var response = await http.SendAsync(request, cancellationToken);
        // A failed status throws before any chunk is yielded.
        if (!response.IsSuccessStatusCode)
            throw new IOException("Backend không tạo được âm thanh bản dịch.");
        var wav = WavePcm24k.Extract(await response.Content.ReadAsByteArrayAsync(cancellationToken));
        var pcm = ContextualSpeechPadding.TrimTrailing(wav, rate);
        // 4800 bytes is 2400 16-bit samples, which is 100 ms at 24 kHz mono.
        const int chunkBytes = 4800;
        for (var offset = 0; offset < pcm.Length; offset += chunkBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each chunk is a slice of the same array, and the final one may be shorter.
            yield return pcm.AsMemory(offset, Math.Min(chunkBytes, pcm.Length - offset));
        }
    }
}

internal static class BackendContextualRequest
{
    /// <summary>
    /// The base gets exactly one trailing slash and the path loses its leading one, so a base
    /// ending in /app resolves to /app/api/... instead of replacing app.
    /// </summary>
    public static HttpRequestMessage Create(
        FirebaseClientOptions options,
        string path,
        string token) => new(HttpMethod.Post, new Uri(new Uri(options.BackendUrl.TrimEnd('/') + "/"), path.TrimStart('/')))
    {
        Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) }
    };
}
