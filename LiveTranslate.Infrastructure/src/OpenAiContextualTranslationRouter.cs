/*
 * Routes each contextual translation either to the direct provider, using the user's own key, or
 * to the backend, deciding per request. A request goes direct only when it is not a prepared
 * script and the credential resolves a text entry for its target language. The credential delegate
 * is called on every decision, so a key change applies to the next request. Session close and
 * warmup touch only the direct provider, and latency diagnostics come only from the backend.
 */
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.Infrastructure;

/// <summary>Keeps backend-managed requests on the backend while using the user's key for BYOK text.</summary>
public sealed class OpenAiContextualTranslationRouter(
    BackendContextualTranslationProvider backend,
    OpenAiContextualTextProvider direct,
    Func<string?> credential
) : IContextualTranslationProvider, IContextualFirstTextTranslationProvider,
    IContextualReconnectTranslationProvider, IContextualTranslationAttemptPolicy,
    IContextualTranslationSessionLifecycle, IBackendTranslationLatencyDiagnostics,
    IContextualSessionWarmup
{
    public TimeSpan? SlowRequestHedgeDelay => backend.SlowRequestHedgeDelay;
    /// <summary>
    /// Direct requests get no hedge delay; backend requests use the backend's value.
    /// </summary>
    public TimeSpan? GetSlowRequestHedgeDelay(ContextualTranslationRequest request) =>
        UsesDirectText(request) ? null : backend.SlowRequestHedgeDelay;

    public Task<string> TranslateAsync(
        ContextualTranslationRequest request,
        CancellationToken token
    ) => TranslateWithFirstTextAsync(request, null, token);

    public Task<string> TranslateWithFirstTextAsync(
        ContextualTranslationRequest request,
        Action<long>? firstTextReceived,
        CancellationToken token
    ) => UsesDirectText(request)
        ? direct.TranslateWithFirstTextAsync(request, firstTextReceived, token)
        : backend.TranslateWithFirstTextAsync(request, firstTextReceived, token);

    public Task<string> TranslateWithReconnectProgressAsync(
        ContextualTranslationRequest request,
        Action<long>? firstTextReceived,
        Action<long>? connectionReady,
        CancellationToken token
    ) => UsesDirectText(request)
        ? direct.TranslateWithReconnectProgressAsync(request, firstTextReceived, connectionReady, token)
        : backend.TranslateWithFirstTextAsync(request, firstTextReceived, token);

    private bool UsesDirectText(ContextualTranslationRequest request) =>
        (request.Mode is not "script" || !request.PreparedScript)
        && ProviderCredentialBundle.TryResolve(credential(), "text:" + request.TargetLanguage, out _);

    public Task CloseSessionAsync() => direct.CloseSessionAsync();

    public Task WarmupAsync(IReadOnlyList<string> targetLanguages, CancellationToken token)
    {
        // Only targets with a resolvable text credential are warmed. If none resolve, an empty
        // array is passed to the direct provider.
        var bound = targetLanguages.Where(target =>
            ProviderCredentialBundle.TryResolve(credential(), "text:" + target, out _)).ToArray();
        return direct.WarmupAsync(bound, token);
    }

    public IReadOnlyList<BackendTranslationLatencyDistribution> SnapshotBackendTranslationLatency() =>
        backend.SnapshotBackendTranslationLatency();

    public void ResetBackendTranslationLatency() => backend.ResetBackendTranslationLatency();
}
