/*
 * Sends one contextual translation request to the backend translate endpoint with an ID token and
 * returns the translated text, logging request, first-text, completion and failure events along
 * the way. TranslateAsync and TranslateWithFirstTextAsync both go through TranslateCoreAsync,
 * which builds the JSON body, bounds the call with a deadline, and maps failing HTTP statuses or
 * stream error frames to typed exceptions. It then reads either a framed stream (OpenAI with the
 * stream media type) or a plain JSON body. The outer wrapper classifies failures for the log and
 * rethrows network, parse and cancellation errors with provider-named messages. For OpenAI, a
 * backend-reported first-text delta feeds per-session latency statistics that the diagnostics
 * methods snapshot or clear, while the hedge-delay members pick a backup delay from provider,
 * mode, quality and language pair.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>Routes server-owned translations through the Firebase-authenticated backend.</summary>
public sealed class BackendContextualTranslationProvider(
    HttpClient http,
    FirebaseClientOptions options,
    Func<CancellationToken, Task<string>> idToken,
    Func<string> sessionId,
    AiProvider provider = AiProvider.Google,
    IDiagnosticLog? log = null) : IContextualTranslationProvider,
    IBackendTranslationLatencyDiagnostics,
    IContextualFirstTextTranslationProvider,
    IContextualTranslationAttemptPolicy
{
    /// <summary>
    /// Every read and write of backendTimings takes this lock, since the dictionary itself has no
    /// synchronization.
    /// </summary>
    private readonly object timingGate = new();
    /// <summary>
    /// Keyed by session id with ordinal comparison, so ids differing only in case get separate
    /// buckets.
    /// </summary>
    private readonly Dictionary<string, ContextualLatencyStatistics> backendTimings = new(StringComparer.Ordinal);

    /// <summary>Arms OpenAI backup at +2s; Google model behavior is unchanged.</summary>
    public TimeSpan? SlowRequestHedgeDelay => provider == AiProvider.OpenAI ? TimeSpan.FromSeconds(2) : null;

    /// <summary>Select a provider/quality-specific delay without altering ordinary routing.</summary>
    public TimeSpan? GetSlowRequestHedgeDelay(ContextualTranslationRequest request) =>
        provider == AiProvider.Google && request.Mode == "script" ? TimeSpan.FromSeconds(1) :
        provider == AiProvider.Google && request.Mode == "domain" && request.Quality == DomainTranslationQuality.HighAccuracy &&
            request.SourceLanguage.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) &&
            request.TargetLanguage.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromSeconds(1) :
        provider == AiProvider.Google && request.Mode == "domain" &&
            request.SourceLanguage.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) &&
            request.TargetLanguage.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromMilliseconds(1500) :
        SlowRequestHedgeDelay;

    /// <summary>Clear the bounded per-owner latency observations.</summary>
    public void ResetBackendTranslationLatency()
    {
        // Dropping all buckets also frees the four-session cap, so new sessions can record timings
        // again.
        lock (timingGate) backendTimings.Clear();
    }

    /// <summary>Snapshot p50/p95/max backend first-text latency by owner.</summary>
    public IReadOnlyList<BackendTranslationLatencyDistribution> SnapshotBackendTranslationLatency()
    {
        // The snapshot is built under the lock and materialized with ToArray before release,
        // because the LINQ query is lazy and would otherwise enumerate the dictionary unlocked.
        lock (timingGate)
        {
            // One owner can contribute several distributions, one per entry returned by its
            // Snapshot, each tagged with the owner key.
            return backendTimings
                .SelectMany(pair => pair.Value.Snapshot().Select(distribution =>
                    new BackendTranslationLatencyDistribution(pair.Key, distribution)))
                .ToArray();
        }
    }

    /// <summary>
    /// Adds one elapsed-ms sample for the owner and returns the distribution that sample landed in,
    /// or null when no bucket could be created.
    /// </summary>
    private ContextualLatencyDistribution? ObserveBackendTiming(string owner, Guid requestId, ContextualTranslationRequest request, double elapsed)
    {
        // Never create an observation bucket from backend-controlled text or metadata.
        ContextualLatencyStatistics? distribution;
        // The lock covers only lookup and insertion; the Add call below runs after it is released.
        lock (timingGate)
        {
            if (!backendTimings.TryGetValue(owner, out distribution))
            {
                // At most four owners are tracked; with sessions A to D already present, a fifth
                // id E gets null, so its timing event is logged without percentiles.
                if (backendTimings.Count >= 4) return null;
                // The chained assignment both stores the new bucket and keeps it in the local for
                // the Add below.
                backendTimings[owner] = distribution = new ContextualLatencyStatistics();
            }
        }
        // The sample fills only the request id, target language, segment metadata (source
        // language, mode, quality) and elapsed time; SingleOrDefault turns an empty result into
        // null and throws if Add yields more than one distribution.
        return distribution.Add(new ContextualLatencySample(requestId,
                request.TargetLanguage, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                null, null, new ContextualSegmentMetadata(request.SourceLanguage, request.Mode, request.Quality), elapsed,
                null, null, null))
            .SingleOrDefault();
    }

    /// <summary>
    /// Plain translation with no first-text callback.
    /// </summary>
    public Task<string> TranslateAsync(ContextualTranslationRequest request, CancellationToken cancellationToken) =>
        TranslateWithFirstTextAsync(request, null, cancellationToken);

    /// <summary>
    /// firstTextReceived gets a raw Stopwatch timestamp when a first-text frame arrives, which
    /// happens only on the OpenAI streamed path.
    /// </summary>
    public async Task<string> TranslateWithFirstTextAsync(ContextualTranslationRequest request,
        Action<long>? firstTextReceived, CancellationToken cancellationToken)
    {
        // Rejects an undefined enum value before any event is logged or request sent.
        if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
        // The session id is read once so every event and the request body share it; the fresh
        // request id ties this call's events together.
        var owner = sessionId(); var requestId = Guid.NewGuid();
        // Events are Warning when a failure kind is given, otherwise Information;
        // configuredTextModel is derived locally, e.g. Google with mode "domain" and HighAccuracy
        // logs "general/translation-llm-adaptive".
        void Event(string name, string? failure = null, int? status = null) => (log ?? NullDiagnosticLog.Instance).Write(
            failure is null ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning, name, new Dictionary<string, object?> {
                ["provider"] = AiProviders.Id(provider), ["requestId"] = requestId, ["sessionId"] = owner, ["mode"] = request.Mode,
                ["quality"] = request.Quality.ToString(), ["configuredTextModel"] = provider == AiProvider.OpenAI
                    ? AiProviderModelMapping.OpenAI.Text : request.Mode == "script" ? "gemini-3.5-flash"
                    : request.Quality == DomainTranslationQuality.HighAccuracy ? "general/translation-llm-adaptive" : "general/translation-llm",
                ["sourceLanguage"] = request.SourceLanguage, ["targetLanguage"] = request.TargetLanguage,
                ["failureKind"] = failure, ["httpStatus"] = status });
        Event("contextual.translation_requested");
        try
        {
            // The callback logs the first-text event and then forwards the timestamp to the
            // caller's handler, if any.
            var translated = await TranslateCoreAsync(request, owner, requestId, cancellationToken, timestamp =>
            {
                Event("contextual.translation_first_text_received");
                firstTextReceived?.Invoke(timestamp);
            });
            Event("contextual.translation_completed");
            return translated;
        }
        catch (Exception exception)
        {
            // Order matters: a cancellation counts as "cancelled" only when the caller's token
            // fired, otherwise it came from the internal deadline and is "timeout";
            // TaskCanceledException from HttpClient derives from OperationCanceledException and
            // lands here too.
            var reason = exception is OperationCanceledException ? cancellationToken.IsCancellationRequested ? "cancelled" : "timeout" :
                exception is TransientTranslationException ? "temporary_service" :
                exception is HttpRequestException ? "network" :
                exception is AuthenticationException ? "authorization" :
                exception is JsonException or InvalidDataException ? "invalid_response" : "translation";
            // The logged status comes from the transient exception's code, 401 or 403 for the two
            // authentication codes, the HTTP exception's status when present, else null.
            Event("contextual.translation_failed", reason, exception switch { TransientTranslationException e => e.StatusCode,
                AuthenticationException { Code: "AUTH_EXPIRED" } => 401, AuthenticationException { Code: "TRANSLATION_FORBIDDEN" } => 403,
                HttpRequestException e when e.StatusCode is { } status => (int)status, _ => null });
            var providerName = provider == AiProvider.OpenAI ? "OpenAI" : "Google";
            // Rethrows with a provider-named message while keeping the status code; the original
            // exception is not attached as inner exception.
            if (exception is HttpRequestException network)
                throw new HttpRequestException($"Kết nối dịch {providerName} bị gián đoạn.", null, network.StatusCode);
            // Parse failures surface to callers as IOException with a provider-named message.
            if (exception is JsonException or InvalidDataException)
                throw new IOException($"{providerName} trả bản dịch không hợp lệ.");
            // The original token is carried over so callers can still tell whose cancellation it
            // was.
            if (exception is OperationCanceledException cancelled)
                throw new OperationCanceledException($"Yêu cầu dịch {providerName} đã hủy hoặc hết thời gian chờ.", cancelled.CancellationToken);
            // Transient, authentication, IOException and other exceptions propagate unchanged.
            throw;
        }
    }

    private async Task<string> TranslateCoreAsync(
        ContextualTranslationRequest request, string owner, Guid requestId,
        CancellationToken cancellationToken, Action<long> firstTextReceived)
    {
        var providerName = provider == AiProvider.OpenAI ? "OpenAI" : "Google";
        var client = options;
        // The token is fetched before the message is built, and the caller's cancellation applies
        // to this fetch.
        var token = await idToken(cancellationToken);
        using var message = BackendContextualRequest.Create(client, "/api/translation/contextual/translate", token);
        // Property names are already camelCase; proper names are projected to name/standardForm
        // pairs and quality is sent as the enum name string.
        message.Content = JsonContent.Create(new
        {
            sessionId = owner,
            mode = request.Mode,
            sourceText = request.SourceText,
            sourceLanguage = request.SourceLanguage,
            targetLanguage = request.TargetLanguage,
            domain = request.Domain,
            style = request.Style,
            terms = request.Terms,
            properNames = request.ProperNames.Select(name => new { name = name.Name, standardForm = name.StandardForm }),
            doNotTranslate = request.DoNotTranslate,
            examples = request.Examples,
            scriptContext = request.ScriptContext,
            quality = request.Quality.ToString(),
            translationMemory = request.TranslationMemory,
            useGlossary = request.UseGlossary,
            recentConversationContext = request.RecentConversationContext,
            recentExamples = request.RecentExamples,
            priorTranslation = request.PriorTranslation,
            validationFeedback = request.ValidationFeedback,
            profileId = request.ProfileId,
            domainDescription = request.DomainDescription,
            preparedScript = request.PreparedScript,
            correctionHints = request.CorrectionHints
        });
        // Only OpenAI requests advertise the stream media type; Google requests expect plain JSON.
        if (provider == AiProvider.OpenAI) message.Headers.Accept.Add(new("application/vnd.livetranslate.translation-stream.v1"));

        // Linked so that either caller cancellation or the per-request deadline stops both the
        // send and the body read.
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline reuses HttpClient.Timeout, falling back to 100 s when it is infinite; with
        // ResponseHeadersRead this token keeps bounding the streamed body read.
        requestCancellation.CancelAfter(http.Timeout == Timeout.InfiniteTimeSpan ? TimeSpan.FromSeconds(100) : http.Timeout);
        var requestToken = requestCancellation.Token;
        // Start point for the client-side first-text time measured in the stream loop.
        var requestTimestamp = Stopwatch.GetTimestamp();
        // Stays null unless a first-text frame arrives.
        double? clientFirstTextMs = null;
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, requestToken);
        if (!response.IsSuccessStatusCode)
        {
            // 429 and every status from 500 up are transient and carry their code; 401 and 403
            // become authentication errors; anything else, e.g. 400 or 404, becomes IOException.
            if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
                throw new TransientTranslationException($"{providerName} tạm thời không dịch được phát ngôn.", (int)response.StatusCode);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new AuthenticationException("AUTH_EXPIRED", $"Phiên xác thực dịch {providerName} đã hết hạn. Vui lòng đăng nhập lại.");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new AuthenticationException("TRANSLATION_FORBIDDEN", $"Tài khoản không có quyền dùng dịch vụ dịch {providerName}.");
            throw new IOException($"{providerName} không dịch được phát ngôn lúc này.");
        }
        TranslationResult? result;
        // The stream path needs both OpenAI and a matching content type; an OpenAI reply with
        // plain JSON falls through to the JSON read.
        if (provider == AiProvider.OpenAI && string.Equals(response.Content.Headers.ContentType?.MediaType, "application/vnd.livetranslate.translation-stream.v1", StringComparison.OrdinalIgnoreCase))
        {
            // Stays null if the stream ends without a complete frame, which the validity check
            // below rejects; a later complete frame overwrites an earlier one.
            result = null;
            await using var responseStream = await response.Content.ReadAsStreamAsync(requestToken);
            // Frames are handled in order, and an error frame throws at once and abandons the
            // stream.
            await foreach (var frame in ContextualTextStreamProtocol.ReadAsync(responseStream, requestToken))
                if (frame.Kind == ContextualTextFrameKind.FirstText)
                {
                    // The stream reader refuses a second first-text frame, so this runs once per
                    // request.
                    clientFirstTextMs = Stopwatch.GetElapsedTime(requestTimestamp).TotalMilliseconds;
                    // The callback receives a raw Stopwatch timestamp, not milliseconds.
                    firstTextReceived(Stopwatch.GetTimestamp());
                }
                else if (frame.Kind == ContextualTextFrameKind.Complete)
                    result = JsonSerializer.Deserialize<TranslationResult>(frame.Payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                else
                {
                    // The error payload must be a JSON object with an integer statusCode; anything
                    // else throws InvalidDataException, logged as invalid_response.
                    using var error = JsonDocument.Parse(frame.Payload);
                    if (error.RootElement is not { ValueKind: JsonValueKind.Object } root ||
                        !root.TryGetProperty("statusCode", out var code) || code.ValueKind != JsonValueKind.Number ||
                        !code.TryGetInt32(out var statusCode)) throw new InvalidDataException("Invalid translation stream error.");
                    // Same mapping as HTTP statuses, but the transient range stops at 599 here:
                    // 503 is transient, 600 falls to IOException.
                    if (statusCode == (int)HttpStatusCode.TooManyRequests || statusCode is >= 500 and <= 599)
                        throw new TransientTranslationException("OpenAI tạm thời không dịch được phát ngôn.", statusCode);
                    if (statusCode == (int)HttpStatusCode.Unauthorized)
                        throw new AuthenticationException("AUTH_EXPIRED", "Phiên xác thực dịch OpenAI đã hết hạn.");
                    if (statusCode == (int)HttpStatusCode.Forbidden)
                        throw new AuthenticationException("TRANSLATION_FORBIDDEN", "Tài khoản không có quyền dùng dịch vụ dịch OpenAI.");
                    // Any other frame status, e.g. 400, ends as IOException.
                    throw new IOException("OpenAI không dịch được phát ngôn lúc này.");
                }
        }
        else result = await response.Content.ReadFromJsonAsync<TranslationResult>(requestToken);
        // Rejects a missing result, empty or whitespace text, or text over 16,000 characters.
        if (string.IsNullOrWhiteSpace(result?.Text) || result.Text.Length > 16_000)
            throw new IOException($"{providerName} không trả bản dịch hợp lệ.");
        // The backend delta is used only for OpenAI and only when present, finite and between 0
        // and 600,000 ms.
        if (provider == AiProvider.OpenAI && result.BackendFirstTextDeltaMs is { } firstTextDelta &&
            double.IsFinite(firstTextDelta) && firstTextDelta is >= 0 and <= 600_000)
        {
            // Null when the owner cap is reached, which leaves the logged percentile fields null.
            var distribution = this.ObserveBackendTiming(owner, requestId, request, firstTextDelta);
            (log ?? NullDiagnosticLog.Instance).Write(DiagnosticLogLevel.Information, "contextual.backend_first_text_timing",
                    new Dictionary<string, object?>
                    {
                        ["provider"] = AiProviders.Id(provider),
                        ["model"] = AiProviderModelMapping.OpenAI.Text,
                        ["requestId"] = requestId,
                        ["sessionId"] = owner,
                        ["mode"] = request.Mode,
                        ["quality"] = request.Quality.ToString(),
                        ["sourceLanguage"] = request.SourceLanguage,
                        ["targetLanguage"] = request.TargetLanguage,
                        ["firstTextDeltaMs"] = firstTextDelta,
                        ["clientFirstTextMs"] = clientFirstTextMs,
                        // Separates queueing/network/auth/dispatch overhead from
                        // the provider/model's first nonempty text.
                        ["transportAndDispatchResidualMs"] = clientFirstTextMs is { } backendMetricsAvailableAt &&
                            backendMetricsAvailableAt >= firstTextDelta
                            ? backendMetricsAvailableAt - firstTextDelta : null,
                        ["residualScope"] = "client_send_to_notification_minus_backend_upstream_first_text_includes_network_auth_dispatch_forwarding",
                        ["requestObservations"] = distribution?.Observations,
                        ["p50Ms"] = distribution?.P50Ms,
                        ["p95Ms"] = distribution?.P95Ms,
                        ["maximumMs"] = distribution?.MaximumMs,
                        ["windowLimit"] = 128,
                        ["measurementScope"] = "backend_request_to_first_nonempty_text_delta"
                    });
        }
        // Only the text is returned; the timing field serves diagnostics alone.
        return result.Text;
    }

    /// <summary>
    /// Text is required by the checks above, while BackendFirstTextDeltaMs defaults to null when
    /// the response omits it.
    /// </summary>
    private sealed record TranslationResult(string Text, double? BackendFirstTextDeltaMs = null);
}
