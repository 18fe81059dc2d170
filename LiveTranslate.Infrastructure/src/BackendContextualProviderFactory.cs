/*
 * Builds the translation, speech and embedding providers that talk to the backend, and prepares
 * domain glossaries there before a session uses them. The factory holds one shared HttpClient and
 * the backend options, and passes both into every backend provider it creates. For OpenAI it pairs
 * OpenAI text and speech providers with a backend translator; for other providers it returns
 * backend providers only. Tokens and session ids are passed as delegates, so each provider reads
 * current values at call time. BackendScriptEmbeddingProvider posts texts for embedding, retries
 * once after an unauthenticated reply, and rejects malformed vector sets.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.Infrastructure;

public sealed class BackendContextualProviderFactory
{
    private readonly HttpClient _http;
    private readonly FirebaseClientOptions _options;

    public BackendContextualProviderFactory(
        HttpClient http,
        FirebaseClientOptions options,
        GoogleTtsOptions speechOptions = null)
    {
        _http = http;
        _options = options;
        // With no speech options given, the environment-based Google TTS configuration is used, so
        // SpeechOptions is non-null whenever FromEnvironment returns a value.
        SpeechOptions = speechOptions ?? GoogleTtsOptions.FromEnvironment();
    }

        public GoogleTtsOptions SpeechOptions { get; }

        public IContextualTranslationProvider CreatePreviewTranslationProvider(
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        AiProvider provider,
        Func<string> credential,
        Func<CancellationToken, Task<string>> freshCredential,
        IDiagnosticLog log = null,
        Func<OpenAiDiagnosticContext> diagnosticContext = null,
        Func<string, CancellationToken, Task<string>> claimCredential = null)
    {
        // Casting an undefined number to AiProvider would otherwise fall into the switch default
        // and quietly build a backend provider.
        if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
        // OpenAI gets a direct text provider built from the credential delegates, with
        // freshCredential passed in two positions; every other defined provider goes through the
        // backend.
        IContextualTranslationProvider translationProvider = provider switch
        {
            AiProvider.OpenAI => new OpenAiContextualTextProvider(
                credential,
                log,
                null,
                freshCredential,
                diagnosticContext,
                freshCredential,
                claimCredential,
                true),
            _ => new BackendContextualTranslationProvider(
                _http,
                _options,
                idToken,
                sessionId,
                provider,
                log)
        };
        return translationProvider;
    }

    public async Task PrepareDomainGlossariesAsync(
        DomainTranslationProfile profile,
        IReadOnlyList<string> targetLanguages,
        string sessionId,
        string idToken,
        CancellationToken cancellationToken = default)
    {
        // A separate client with a 120-second timeout is used here instead of the shared _http,
        // and it is disposed when the method returns.
        using var preparationHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        // Targets are deduplicated case-insensitively, so "EN" and "en" send a single request.
        foreach (var target in targetLanguages.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only glossary items whose target language matches this target, ignoring case, are
            // sent, reduced to source, target and type.
            var entries = profile.Glossary
                .Where(item => string.Equals(
                    item.TargetLanguage,
                    target,
                    StringComparison.OrdinalIgnoreCase))
                .Select(item => new { Source = item.Source, Target = item.Target, Type = item.Type })
                .ToArray();
            // A target is skipped only when it has no matching glossary entries and the profile
            // has no proper names and no do-not-translate terms. Proper names and do-not-translate
            // terms are not filtered by target, so they are sent for every target.
            if (entries.Length == 0 && profile.ProperNames.Count == 0 && profile.DoNotTranslate.Count == 0)
            {
                continue;
            }
            using var message = BackendContextualRequest.Create(
                _options,
                "/api/translation/contextual/glossary/prepare",
                idToken);
            message.Content = JsonContent.Create(new
            {
                sessionId,
                profileId = profile.Id,
                sourceLanguage = profile.SourceLanguage,
                targetLanguage = target,
                entries,
                properNames = profile.ProperNames.Select(name => new
                {
                    name = name.Name,
                    standardForm = name.StandardForm
                }),
                doNotTranslate = profile.DoNotTranslate
            });
            // The same idToken string is reused for every target and is never refreshed in this
            // loop.
            using var response = await preparationHttp.SendAsync(message, cancellationToken);
            // The first failed target throws, and any later targets are not prepared.
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException("Không chuẩn bị được thuật ngữ Chuyên ngành trên dịch vụ Google.");
            }
        }
    }

    public (IContextualTranslationProvider Translation, ITextToSpeechProvider Speech) Create(
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        string mode,
        AiProvider provider = AiProvider.Google,
        Func<string> providerCredential = null,
        IDiagnosticLog log = null,
        Func<CancellationToken, Task<string>> refreshCredential = null,
        Func<OpenAiDiagnosticContext> diagnosticContext = null,
        double? googleSpeechMaximumRate = null,
        Func<CancellationToken, Task<string>> reconnectCredential = null,
        Func<string, CancellationToken, Task<string>> claimCredential = null)
    {
        if (!Enum.IsDefined(provider)) throw new ArgumentOutOfRangeException(nameof(provider));
        // The backend translator is built for every provider, because the OpenAI path below wraps
        // it as well.
        var backendTranslation = new BackendContextualTranslationProvider(
            _http,
            _options,
            idToken,
            sessionId,
            provider,
            log);
        // The credential null check runs only on the OpenAI branch, so other providers may pass
        // null.
        IContextualTranslationProvider translation = provider == AiProvider.OpenAI
            ? new OpenAiContextualTranslationRouter(
                backendTranslation,
                new OpenAiContextualTextProvider(
                    providerCredential ?? throw new ArgumentException("Thiếu credential phiên OpenAI."),
                    log,
                    null,
                    refreshCredential,
                    diagnosticContext,
                    reconnectCredential,
                    claimCredential),
                providerCredential)
            : backendTranslation;
        // For OpenAI, the same-channel pre-audio retry is turned on only for the "domain",
        // "domain-high-accuracy" and "script" modes. For example, mode "live" gives false. Every
        // other provider gets the Google speech provider with the optional rate cap.
        ITextToSpeechProvider speech = provider == AiProvider.OpenAI
            ? new OpenAiSpeechProvider(
                providerCredential ?? throw new ArgumentException("Thiếu credential phiên OpenAI."),
                log,
                null,
                refreshCredential,
                diagnosticContext,
                null,
                reconnectCredential,
                claimCredential,
                sameChannelPreAudioRetry:
                    mode is "domain" or "domain-high-accuracy" or "script")
            : CreateSpeechProvider(idToken, sessionId, mode, maximumRate: googleSpeechMaximumRate);
        return (translation, speech);
    }

    public ITextToSpeechProvider CreateSpeechProvider(
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        string mode,
        GoogleTtsOptions configuration = null,
        double? maximumRate = null)
    {
        // An explicit configuration overrides the factory-wide SpeechOptions for this one
        // provider.
        var effectiveConfiguration = configuration ?? SpeechOptions;
        // The Gemini path does not take maximumRate, so any rate cap is ignored there.
        if (effectiveConfiguration.Version == GoogleTtsProviderVersion.Gemini38)
        {
            return new BackendGeminiSpeechProvider(
                _http,
                _options,
                idToken,
                sessionId,
                mode,
                effectiveConfiguration);
        }
        // A requested rate is kept only if ContextualSpeechPacing.IsValid accepts it against
        // MaximumSupportedRate. Otherwise, including when no rate is given, the default
        // MaximumRate is used.
        return new BackendContextualSpeechProvider(
            _http,
            _options,
            idToken,
            sessionId,
            mode,
            maximumSpeakingRate: maximumRate.HasValue && ContextualSpeechPacing.IsValid(maximumRate.Value, ContextualSpeechPacing.MaximumSupportedRate)
                ? maximumRate.Value
                : ContextualSpeechPacing.MaximumRate);
    }

    public IScriptEmbeddingProvider CreateScriptEmbeddings(
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        string targetLanguage)
    {
        return new BackendScriptEmbeddingProvider(_http, _options, idToken, sessionId, targetLanguage);
    }

    public IScriptEmbeddingProvider CreateDomainEmbeddings(
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        string targetLanguage)
    {
        // This differs from CreateScriptEmbeddings only in sending mode "domain" instead of the
        // default "script".
        return new BackendScriptEmbeddingProvider(
            _http,
            _options,
            idToken,
            sessionId,
            targetLanguage,
            mode: "domain");
    }
}

/// <summary>
/// Requests text embeddings from the backend embeddings endpoint.
/// </summary>
public sealed class BackendScriptEmbeddingProvider : IScriptEmbeddingProvider
{
    private readonly HttpClient _http;
    private readonly FirebaseClientOptions _options;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly Func<string> _sessionId;
    private readonly string _targetLanguage;
    private readonly string _mode;

    public BackendScriptEmbeddingProvider(
        HttpClient http,
        FirebaseClientOptions options,
        Func<CancellationToken, Task<string>> idToken,
        Func<string> sessionId,
        string targetLanguage,
        string mode = "script")
    {
        _http = http;
        _options = options;
        _idToken = idToken;
        _sessionId = sessionId;
        _targetLanguage = targetLanguage;
        _mode = mode;
    }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken)
    {
        // The session id and a copied array of texts are captured once, so a retry sends the same
        // owner and payload even if the delegate or the caller's list changes.
        var token = await _idToken(cancellationToken);
        var owner = _sessionId();
        var requestedTexts = texts.ToArray();
        try
        {
            return await SendAsync(token, owner, requestedTexts, cancellationToken);
        }
        catch (AuthenticationException exception) when (exception.Code == "SEMANTIC_UNAUTHENTICATED")
        {
            // The token delegate is called again in the hope of getting a newer token; the method
            // does not check whether the value actually changed.
            var refreshed = await _idToken(cancellationToken);
            return await SendAsync(refreshed, owner, requestedTexts, cancellationToken);
        }
    }

    private async Task<IReadOnlyList<float[]>> SendAsync(
        string token,
        string owner,
        string[] texts,
        CancellationToken cancellationToken)
    {
        using var message = BackendContextualRequest.Create(
            _options,
            "/api/translation/contextual/script/embeddings",
            token);
        message.Content = JsonContent.Create(new
        {
            sessionId = owner,
            targetLanguage = _targetLanguage,
            texts,
            mode = _mode
        });
        using var response = await _http.SendAsync(message, cancellationToken);
        // 401 and 403 both map to an authentication error with their own code, separate from other
        // HTTP failures; only the 401 code is retried with a fresh token.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new AuthenticationException(
                response.StatusCode == HttpStatusCode.Unauthorized ? "SEMANTIC_UNAUTHENTICATED" : "SEMANTIC_FORBIDDEN",
                "Không có quyền phân tích ngữ nghĩa kịch bản.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new IOException("Backend không phân tích được ngữ nghĩa kịch bản.");
        }
        // A null or empty JSON body gives a null result and is rejected by the check below.
        var result = await response.Content.ReadFromJsonAsync<EmbeddingResult>(cancellationToken);
        // The reply must hold exactly one vector per text. Each vector must be non-empty, all
        // finite, not all zeros, and the same length as the first vector. For two texts,
        // [[0.1,0.2],[0.3]] fails on length and [[0,0],[1,1]] fails on the all-zero vector. An
        // empty text list passes with an empty vector array.
        if (result?.Vectors == null ||
            result.Vectors.Length != texts.Length ||
            result.Vectors.Any(vector => vector is not { Length: > 0 } ||
                vector.Any(value => !float.IsFinite(value)) ||
                vector.All(value => value == 0) ||
                vector.Length != result.Vectors[0].Length))
        {
            throw new IOException("Backend trả vector kịch bản không hợp lệ.");
        }
        return result.Vectors;
    }

    /// <summary>
    /// ReadFromJsonAsync without options uses web defaults, so a lowercase "vectors" property in
    /// the reply binds to this record.
    /// </summary>
    private sealed record EmbeddingResult(float[][] Vectors);
}
