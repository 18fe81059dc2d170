/*
 * Wraps the backend HTTP API behind four service interfaces. It covers a health probe, account and
 * entitlement loading, start, heartbeat, refresh and end calls for login and translation sessions,
 * and usage-history paging. Every authenticated call goes through GetAsync, PostAsync or
 * PostWithoutResponseAsync. Each one builds the URL from options.BackendUrl and sends the ID token
 * as a Bearer header. A non-success status becomes an AuthenticationException with the server's
 * code and message, or BACKEND_ERROR defaults when those are absent. GET replies come back as
 * cloned JsonElements, read by helpers that fall back to defaults on missing or mistyped fields,
 * while POST replies deserialize straight into typed records.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class LiveTranslateBackendClient(HttpClient http, FirebaseClientOptions options) :
    IAccountBootstrapService, ITranslationAuthorizationService, IAccountSessionService, IBackendConnectivityService
{
    /// <summary>
    /// Sends an unauthenticated GET and treats any success status as available; transport failures
    /// are not caught here, so they surface as exceptions rather than as false.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Trimming and then re-adding a single trailing slash makes the base act as a directory,
        // so a base ending in /v1 or /v1/ both resolve "health" to /v1/health instead of replacing
        // the last segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(options.BackendUrl.TrimEnd('/') + "/"), "health"));
        using var response = await http.SendAsync(request, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<AccountBootstrap> LoadAsync(string idToken, CancellationToken cancellationToken = default)
    {
        // The two GETs run one after the other, and a failure in either throws before any field is
        // read.
        var account = await GetAsync("/api/account/status", idToken, cancellationToken);
        var entitlement = await GetAsync("/api/entitlement", idToken, cancellationToken);
        // A missing or non-string status reads as disabled, so anything other than a
        // case-insensitive "active" rejects the account.
        var accountStatus = Text(account, "status", "disabled");
        if (!string.Equals(accountStatus, "active", StringComparison.OrdinalIgnoreCase))
            throw new AuthenticationException("ACCOUNT_DISABLED", "Tài khoản đã bị tạm khóa hoặc vô hiệu hóa.");
        var username = Text(account, "username", "");
        // The display name falls back to the username, and then to an empty string.
        var display = Text(account, "displayName", Text(account, "username", ""));
        var planName = Text(entitlement, "planName", "Gói dịch");
        var status = Text(entitlement, "status", "disabled");
        var mode = Text(entitlement, "mode", "activation_duration");
        var duration = Number(entitlement, "durationSeconds", 0);
        var validFrom = Time(entitlement, "validFrom");
        var validUntil = Time(entitlement, "validUntil");
        var activatedAt = Time(entitlement, "activatedAt");
        var expiresAt = Time(entitlement, "expiresAt");
        // Without a parseable server timestamp, the local UTC clock stands in for server time.
        var serverNow = Time(entitlement, "serverNow") ?? DateTimeOffset.UtcNow;
        var nextTestAllowedAt = Time(entitlement, "nextTestAllowedAt");
        var testEnabled = Flag(entitlement, "testEnabled");
        var testDurationSeconds = (int)Number(entitlement, "testDurationSeconds", 300);
        var testCooldownSeconds = (int)Number(entitlement, "testCooldownSeconds", 30);
        // Clamped to 1..16 with a default of 2, so 0 becomes 1 and 40 becomes 16.
        var outputLanguageCount = (int)Math.Clamp(Number(entitlement, "outputLanguageCount", 2), 1, 16);
        // Prefers maxConcurrentLoginSessions, then maxConcurrentSessions, then 1; the chosen value
        // is clamped to 1..20.
        var loginSessionLimit = (int)Math.Clamp(Number(entitlement, "maxConcurrentLoginSessions", Number(entitlement, "maxConcurrentSessions", 1)), 1, 20);
        var translationSessionLimit = (int)Math.Clamp(Number(entitlement, "maxConcurrentTranslationSessions", 1), 1, 20);
        // Stays null rather than defaulting when the field is absent or not an integer, so callers
        // can tell unknown apart from zero.
        var remainingSeconds = OptionalNumber(entitlement, "remainingSeconds");
        var paidSessionActive = Flag(entitlement, "paidSessionActive");
        var allowedModel = Text(entitlement, "providerModel", "gemini-3.5-live-translate-preview");
        var activeSessionId = Text(entitlement, "activeSessionId", "");
        var activeSessionDeviceId = Text(entitlement, "activeSessionDeviceId", "");
        var recordingEnabled = Flag(entitlement, "recordingEnabled");
        var translationMode = Text(entitlement, "translationMode", "quick");
        var canChangeTranslationMode = Flag(entitlement, "canChangeTranslationMode");
        return new AccountBootstrap(username, display, accountStatus,
            new EntitlementSnapshot(planName, status, mode, duration, validFrom, validUntil, activatedAt, expiresAt, serverNow,
                nextTestAllowedAt, testEnabled, testDurationSeconds, testCooldownSeconds, outputLanguageCount, loginSessionLimit,
                translationSessionLimit, remainingSeconds, paidSessionActive, allowedModel, activeSessionId, activeSessionDeviceId,
                recordingEnabled, translationMode, canChangeTranslationMode));
    }

    /// <summary>
    /// Posts the request record as JSON and deserializes the reply into an AccountSession; a
    /// failure status or an empty reply throws AuthenticationException inside PostAsync.
    /// </summary>
    public Task<AccountSession> StartAsync(string idToken, AccountSessionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<AccountSession>("/api/account/session/start", idToken, request, cancellationToken);

    public Task<AccountSession> HeartbeatAsync(string idToken, string sessionId, CancellationToken cancellationToken = default) =>
        PostAsync<AccountSession>("/api/account/session/heartbeat", idToken, new { sessionId }, cancellationToken);

    /// <summary>
    /// Uses the no-response path, so only the status code is checked and the reply body is ignored.
    /// </summary>
    public async Task EndAsync(string idToken, string sessionId, string reason, CancellationToken cancellationToken = default) =>
        await PostWithoutResponseAsync("/api/account/session/end", idToken, new { sessionId, reason }, cancellationToken);

    public Task<TranslationAuthorizationSession> StartPaidAsync(string idToken, TranslationAuthorizationRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<TranslationAuthorizationSession>("/api/translation/session/start", idToken, request, cancellationToken);

    public Task<ProviderCredentialRefresh> RefreshProviderCredentialsAsync(string idToken, string sessionId, CancellationToken cancellationToken = default) =>
        PostAsync<ProviderCredentialRefresh>("/api/translation/session/credentials/refresh", idToken, new { sessionId }, cancellationToken);

    public Task<TranslationAuthorizationSession> StartTestAsync(string idToken, TranslationAuthorizationRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<TranslationAuthorizationSession>("/api/translation/test/start", idToken, request, cancellationToken);

    /// <summary>
    /// Unlike EndAsync, ending a translation session reads back the updated session record.
    /// </summary>
    public Task<TranslationAuthorizationSession> EndPaidAsync(string idToken, string sessionId, string reason, CancellationToken cancellationToken = default) =>
        PostAsync<TranslationAuthorizationSession>("/api/translation/session/end", idToken, new { sessionId, reason }, cancellationToken);

    public Task<TranslationAuthorizationSession> EndTestAsync(string idToken, string sessionId, string reason, CancellationToken cancellationToken = default) =>
        PostAsync<TranslationAuthorizationSession>("/api/translation/test/end", idToken, new { sessionId, reason }, cancellationToken);

    /// <summary>
    /// The limit is clamped to 1..100 before it goes into the query, and a reply without a sessions
    /// array yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<UsageSessionHistoryItem>> GetHistoryAsync(string idToken, int limit = 50, CancellationToken cancellationToken = default) =>
        ParseHistoryItems(await GetAsync($"/api/translation/session/history?limit={Math.Clamp(limit, 1, 100)}", idToken, cancellationToken));

    /// <summary>
    /// Requests one page from the server using a cursor. If the reply has no nextCursor property,
    /// the server is treated as non-paging and the page is cut locally from the first 100 items.
    /// </summary>
    public async Task<UsageSessionHistoryPage> GetHistoryPageAsync(
        string idToken,
        string? after = null,
        int limit = 10,
        CancellationToken cancellationToken = default)
    {
        var pageSize = Math.Clamp(limit, 1, 100);
        var path = $"/api/translation/session/history?limit={pageSize}";
        if (!string.IsNullOrWhiteSpace(after))
        {
            // Escaping keeps any characters in the cursor intact as a single query value.
            path += "&after=" + Uri.EscapeDataString(after);
        }

        var root = await GetAsync(path, idToken, cancellationToken);
        // The mere presence of nextCursor, even when it is null or empty, selects server-side
        // paging.
        if (!root.TryGetProperty("nextCursor", out _))
        {
            // Refetches up to 100 items and discards the first reply.
            var items = await GetHistoryAsync(idToken, 100, cancellationToken);
            var start = 0;
            if (!string.IsNullOrWhiteSpace(after))
            {
                // The cursor is the last session ID of the previous page, so the page starts just
                // after it; when FindIndex finds nothing it returns -1, which makes start 0.
                start = Array.FindIndex(items.ToArray(), item => item.SessionId == after) + 1;
                // A cursor that is not among the fetched items means the list has changed, so this
                // throws instead of silently restarting from the top.
                if (start == 0)
                {
                    throw new InvalidOperationException("Trang lịch sử không còn hợp lệ. Hãy mở lại lịch sử.");
                }
            }
            var page = items.Skip(start).Take(pageSize).ToArray();
            // A cursor is returned only when items remain after this page. With 25 items and a
            // page size of 10: start 10 gives a 10-item page and 20 < 25, so the cursor is the
            // 20th ID; start 20 gives 5 items and 25 < 25 is false, so the cursor is null.
            return new UsageSessionHistoryPage(page, start + page.Length < items.Count && page.Length > 0 ? page[^1].SessionId : null);
        }

        var pageItems = ParseHistoryItems(root);
        // A non-string or empty nextCursor both become null, which ends the paging.
        var nextCursor = Text(root, "nextCursor", "");
        return new UsageSessionHistoryPage(pageItems, nextCursor is { Length: > 0 } ? nextCursor : null);
    }

    /// <summary>
    /// Maps each sessions entry with defaults. A missing startedAt or expiresAt becomes
    /// DateTimeOffset.MinValue, a missing endedAt stays null, and missing counts become 0.
    /// </summary>
    private static IReadOnlyList<UsageSessionHistoryItem> ParseHistoryItems(JsonElement root)
    {
        if (!root.TryGetProperty("sessions", out var sessions) || sessions.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return sessions.EnumerateArray().Select(item =>
        {
            var id = Text(item, "sessionId", "");
            var purpose = Text(item, "purpose", "");
            var status = Text(item, "status", "");
            var started = Time(item, "startedAt") ?? DateTimeOffset.MinValue;
            var ended = Time(item, "endedAt");
            var expires = Time(item, "expiresAt") ?? DateTimeOffset.MinValue;
            var sourceLanguage = Text(item, "sourceLanguage", "");
            var targetLanguages = Strings(item, "targetLanguages");
            var streams = (int)Number(item, "translationStreamCount", 0);
            var outputs = (int)Number(item, "outputCount", 0);
            var reason = Text(item, "endReason", "");
            return new UsageSessionHistoryItem(id, purpose, status, started, ended, expires, sourceLanguage, targetLanguages, streams, outputs, reason);
        }).ToArray();
    }

    /// <summary>
    /// Sends a JSON POST with the Bearer token. On a failure status it reads an ApiErrorPayload and
    /// throws, and a success reply that deserializes to null also throws, so callers either get a
    /// non-null T or an exception.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The HTTP response stream is consumed before disposal.")]
    private async Task<T> PostAsync<T>(string path, string idToken, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.BackendUrl.TrimEnd('/') + "/"), path.TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // An error body that is not valid JSON makes this read throw its own exception instead
            // of the AuthenticationException below.
            var error = await response.Content.ReadFromJsonAsync<ApiErrorPayload>(cancellationToken);
            throw new AuthenticationException(error?.Code ?? "BACKEND_ERROR", error?.Message ?? "Backend từ chối yêu cầu.");
        }
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken) ?? throw new AuthenticationException("BACKEND_ERROR", "Backend không trả về dữ liệu phiên.");
    }

    /// <summary>
    /// Request building and error handling match PostAsync, but the success body is never read.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The HTTP response stream is consumed before disposal.")]
    private async Task PostWithoutResponseAsync(string path, string idToken, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.BackendUrl.TrimEnd('/') + "/"), path.TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorPayload>(cancellationToken);
            throw new AuthenticationException(error?.Code ?? "BACKEND_ERROR", error?.Message ?? "Backend từ chối yêu cầu.");
        }
    }

    /// <summary>
    /// Parses the whole body into a JsonDocument and returns a clone of its root, because the
    /// document is disposed when the method returns and uncloned elements would become unusable.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The HTTP response stream is consumed while its JSON document is alive.")]
    private async Task<JsonElement> GetAsync(string path, string idToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(options.BackendUrl.TrimEnd('/') + "/"), path.TrimStart('/')));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorPayload>(cancellationToken);
            throw new AuthenticationException(error?.Code ?? "BACKEND_ERROR", error?.Message ?? "Backend từ chối yêu cầu.");
        }
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return json.RootElement.Clone();
    }

    /// <summary>
    /// Returns the fallback when the property is missing or is not a JSON string, for example a
    /// number or null.
    /// </summary>
    private static string Text(JsonElement element, string name, string fallback) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// Accepts only integral JSON numbers that fit in a long; a value such as 2.5 gives the
    /// fallback.
    /// </summary>
    private static long Number(JsonElement element, string name, long fallback) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : fallback;

    /// <summary>
    /// Performs the same test as Number but returns null instead of a fallback.
    /// </summary>
    private static long? OptionalNumber(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : null;

    /// <summary>
    /// Only JSON true or false count, so a string such as "true" gives the fallback.
    /// </summary>
    private static bool Flag(JsonElement element, string name, bool fallback = false) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : fallback;

    /// <summary>
    /// Parses with DateTimeOffset.TryParse under the current culture; a non-string or unparseable
    /// value gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), out var time) ? time : null;

    /// <summary>
    /// Non-string array entries are dropped rather than causing a failure.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : [];

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so camelCase code and message fields bind to these
    /// properties case-insensitively.
    /// </summary>
    private sealed record ApiErrorPayload(string Code, string Message);
}
