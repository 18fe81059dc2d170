// Stand-in for the backend's account and entitlement side: account status, entitlement, device
// login sessions, paid and test translation sessions with their provider credentials, and the
// usage history. Everything is held in memory; paid time comes only from SignInAccounts.SetPaid.
using System.Security.Cryptography;
using System.Text;

namespace LiveTranslate.StandIn;

internal sealed class BackendSessions(SignInAccounts accounts, BackendIssuedCredentials credentials)
{
    private static readonly TimeSpan TestDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TestCooldown = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CredentialLifetime = TimeSpan.FromMinutes(10);
    private const int LoginSessionLimit = 1;
    private const int OutputLanguageCount = 4;

    private readonly object gate = new();
    private readonly List<LoginSession> logins = [];
    private readonly List<TranslationSession> translations = [];

    private sealed class LoginSession
    {
        public required string Id, UserId, DeviceId, DeviceCode;
        public string? EndReason;
    }

    private sealed class TranslationSession
    {
        public required string Id, UserId, Purpose, DeviceId, SourceLanguage, AiProvider;
        public required string[] TargetLanguages;
        public required int OutputCount;
        public required DateTimeOffset StartedAt, ExpiresAt;
        public DateTimeOffset? EndedAt;
        public string? EndReason;
        public List<string> Credentials { get; } = [];

        public string Status(DateTimeOffset now) => EndedAt is not null ? "ended" : now >= ExpiresAt ? "expired" : "active";
        public bool Active(DateTimeOffset now) => Status(now) == "active";
        public DateTimeOffset StoppedAt(DateTimeOffset now) => (EndedAt ?? now) < ExpiresAt ? EndedAt ?? now : ExpiresAt;
    }

    private sealed record AccountStatus(string Status, string Username, string DisplayName, string Email);

    private sealed record Entitlement(string PlanName, string Status, string Mode, long DurationSeconds,
        DateTimeOffset? ActivatedAt, DateTimeOffset? ExpiresAt, DateTimeOffset ServerNow, DateTimeOffset? NextTestAllowedAt,
        bool TestEnabled, int TestDurationSeconds, int TestCooldownSeconds, int OutputLanguageCount,
        int MaxConcurrentLoginSessions, int MaxConcurrentTranslationSessions, long RemainingSeconds, bool PaidSessionActive,
        string ActiveSessionId, string ActiveSessionDeviceId, bool RecordingEnabled, string TranslationMode,
        bool CanChangeTranslationMode);

    private sealed record AccountSessionStart(string? DeviceId, string? ClientInstanceId, string? AppVersion,
        string? DeviceName, string? OperatingSystem, string? Architecture);

    private sealed record AccountSessionBody(string SessionId, DateTimeOffset ServerNow, int MaxConcurrentSessions,
        string DeviceId, string DeviceCode);

    private sealed record SessionReference(string? SessionId, string? Reason);

    private sealed record TranslationStart(string? DeviceId, string? SourceLanguage, string[]? TargetLanguages,
        int OutputCount, string? AccountSessionId, string? TranslationMode, string? AiProvider);

    private sealed record TranslationSessionBody(string SessionId, string Purpose, DateTimeOffset ServerNow,
        DateTimeOffset StartsAt, DateTimeOffset ExpiresAt, DateTimeOffset? NextTestAllowedAt, string Status,
        bool ProviderCredentialIssued, IReadOnlyDictionary<string, string>? ProviderCredentials,
        DateTimeOffset? ProviderCredentialExpiresAt, long? RemainingSeconds, string AiProvider);

    private sealed record CredentialRefresh(string SessionId, string AiProvider,
        IReadOnlyDictionary<string, string> ProviderCredentials, DateTimeOffset ProviderCredentialExpiresAt,
        DateTimeOffset ServerNow);

    private sealed record HistoryItem(string SessionId, string Purpose, string Status, DateTimeOffset StartedAt,
        DateTimeOffset? EndedAt, DateTimeOffset ExpiresAt, string SourceLanguage, string[] TargetLanguages,
        int TranslationStreamCount, int OutputCount, string? EndReason);

    private sealed record HistoryPage(HistoryItem[] Sessions, string NextCursor);

    public void Map(WebApplication app)
    {
        app.MapGet("/api/account/status", (HttpRequest request) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized()
                : Results.Json(new AccountStatus("active", account.Username, account.DisplayName, account.Email)));

        app.MapGet("/api/entitlement", (HttpRequest request) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : Results.Json(EntitlementOf(account)));

        app.MapPost("/api/account/session/start", (HttpRequest request, AccountSessionStart body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : StartLogin(account, body));
        app.MapPost("/api/account/session/heartbeat", (HttpRequest request, SessionReference body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : Heartbeat(account, body));
        app.MapPost("/api/account/session/end", (HttpRequest request, SessionReference body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : EndLogin(account, body));

        app.MapPost("/api/translation/session/start", (HttpRequest request, TranslationStart body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : StartTranslation(account, body, "paid"));
        app.MapPost("/api/translation/test/start", (HttpRequest request, TranslationStart body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : StartTranslation(account, body, "test"));
        app.MapPost("/api/translation/session/end", (HttpRequest request, SessionReference body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : EndTranslation(account, body, "paid"));
        app.MapPost("/api/translation/test/end", (HttpRequest request, SessionReference body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : EndTranslation(account, body, "test"));
        app.MapPost("/api/translation/session/credentials/refresh", (HttpRequest request, SessionReference body) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : RefreshCredentials(account, body));
        app.MapGet("/api/translation/session/history", (HttpRequest request, int? limit, string? after) =>
            BackendStandIn.Caller(request) is not { } account ? BackendStandIn.Unauthorized() : History(account, limit ?? 50, after));
    }

    /// <summary>True while the account holds an unexpired paid or test session (contextual calls need one).</summary>
    public bool HasActiveTranslation(string userId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (gate) return translations.Any(session => session.UserId == userId && session.Active(now));
    }

    private Entitlement EntitlementOf(SignInAccount account)
    {
        var now = DateTimeOffset.UtcNow;
        var grant = accounts.Grant(account.UserId);
        lock (gate)
        {
            var remaining = Remaining(account.UserId, grant, now);
            var paid = grant is not null;
            var active = translations.FirstOrDefault(session => session.UserId == account.UserId && session.Purpose == "paid" && session.Active(now));
            return new Entitlement(paid ? "Gói dịch (stand-in)" : "Chưa kích hoạt (stand-in)",
                !paid ? "not_activated" : remaining > TimeSpan.Zero ? "active" : "expired", "activation_duration",
                (long)(grant?.Balance.TotalSeconds ?? 0), grant?.GrantedAt, active is null ? null : now + remaining, now,
                NextTestAllowedAt(account.UserId, now), paid && remaining > TimeSpan.Zero, (int)TestDuration.TotalSeconds,
                (int)TestCooldown.TotalSeconds, OutputLanguageCount, LoginSessionLimit, 1, (long)remaining.TotalSeconds,
                active is not null, active?.Id ?? "", active?.DeviceId ?? "", paid, "quick", paid);
        }
    }

    /// <summary>Paid time left: the granted balance less what paid sessions started since the grant used.</summary>
    private TimeSpan Remaining(string userId, PaidGrant? grant, DateTimeOffset now)
    {
        if (grant is null) return TimeSpan.Zero;
        var used = translations.Where(session => session.UserId == userId && session.Purpose == "paid" && session.StartedAt >= grant.GrantedAt)
            .Aggregate(TimeSpan.Zero, (total, session) => total + (session.StoppedAt(now) - session.StartedAt));
        return used >= grant.Balance ? TimeSpan.Zero : grant.Balance - used;
    }

    private DateTimeOffset? NextTestAllowedAt(string userId, DateTimeOffset now)
    {
        var last = translations.LastOrDefault(session => session.UserId == userId && session.Purpose == "test");
        if (last is null) return null;
        var next = last.StoppedAt(now) + TestCooldown;
        return last.Active(now) || next > now ? next : null;
    }

    private IResult StartLogin(SignInAccount account, AccountSessionStart body)
    {
        if (string.IsNullOrWhiteSpace(body.DeviceId)) return BackendStandIn.Error(400, "INVALID_REQUEST", "Thiếu mã thiết bị.");
        var session = new LoginSession
        {
            Id = SignInAccounts.NewToken(), UserId = account.UserId, DeviceId = body.DeviceId,
            // The device code is derived from the device id, so one machine always shows the same code.
            DeviceCode = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body.DeviceId)))[..6]
        };
        lock (gate)
        {
            // One login per account: an older login is ended, and its next heartbeat is refused.
            var open = logins.Where(login => login.UserId == account.UserId && login.EndReason is null).ToList();
            foreach (var older in open.Take(Math.Max(0, open.Count - LoginSessionLimit + 1))) older.EndReason = "replaced";
            logins.Add(session);
        }
        return Results.Json(LoginBody(session));
    }

    private IResult Heartbeat(SignInAccount account, SessionReference body)
    {
        lock (gate)
        {
            var session = logins.FirstOrDefault(login => login.Id == body.SessionId && login.UserId == account.UserId);
            if (session is null) return BackendStandIn.Error(404, "ACCOUNT_SESSION_NOT_FOUND", "Phiên đăng nhập không tồn tại.");
            if (session.EndReason is "replaced")
                return BackendStandIn.Error(409, "ACCOUNT_SESSION_REPLACED", "Tài khoản đã đăng nhập trên thiết bị khác.");
            if (session.EndReason is not null) return BackendStandIn.Error(409, "ACCOUNT_SESSION_ENDED", "Phiên đăng nhập đã kết thúc.");
            return Results.Json(LoginBody(session));
        }
    }

    private IResult EndLogin(SignInAccount account, SessionReference body)
    {
        lock (gate)
        {
            var session = logins.FirstOrDefault(login => login.Id == body.SessionId && login.UserId == account.UserId);
            if (session is null) return BackendStandIn.Error(404, "ACCOUNT_SESSION_NOT_FOUND", "Phiên đăng nhập không tồn tại.");
            session.EndReason ??= string.IsNullOrWhiteSpace(body.Reason) ? "ended" : body.Reason;
            return Results.NoContent();
        }
    }

    private static AccountSessionBody LoginBody(LoginSession session) =>
        new(session.Id, DateTimeOffset.UtcNow, LoginSessionLimit, session.DeviceId, session.DeviceCode);

    private IResult StartTranslation(SignInAccount account, TranslationStart body, string purpose)
    {
        var provider = body.AiProvider ?? "google";
        var targets = body.TargetLanguages?.Where(target => !string.IsNullOrWhiteSpace(target)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
        if (string.IsNullOrWhiteSpace(body.DeviceId) || string.IsNullOrWhiteSpace(body.SourceLanguage) || targets.Length is 0 or > OutputLanguageCount ||
            body.OutputCount < 1 || provider is not ("google" or "openai"))
            return BackendStandIn.Error(400, "INVALID_REQUEST", "Yêu cầu phiên dịch không hợp lệ.");
        var now = DateTimeOffset.UtcNow;
        var grant = accounts.Grant(account.UserId);
        lock (gate)
        {
            var remaining = Remaining(account.UserId, grant, now);
            // Unpaid accounts are refused both paid use and the device test.
            if (grant is null || remaining <= TimeSpan.Zero)
                return purpose == "paid"
                    ? BackendStandIn.Error(403, grant is null ? "ENTITLEMENT_INACTIVE" : "ENTITLEMENT_EXPIRED",
                        grant is null ? "Tài khoản chưa được kích hoạt gói dịch." : "Gói dịch đã hết thời gian sử dụng.")
                    : BackendStandIn.Error(403, "TEST_NOT_ALLOWED", "Tài khoản chưa được phép Test thiết bị.");
            if (translations.Any(session => session.UserId == account.UserId && session.Active(now)))
                return BackendStandIn.Error(409, "TRANSLATION_SESSION_ACTIVE", "Tài khoản đang có một phiên dịch khác.");
            if (purpose == "test" && NextTestAllowedAt(account.UserId, now) is { } next)
                return BackendStandIn.Error(429, "TEST_COOLDOWN", $"Hãy chờ đến {next:HH:mm:ss} UTC để Test lại.");
            var session = new TranslationSession
            {
                Id = SignInAccounts.NewToken(), UserId = account.UserId, Purpose = purpose, DeviceId = body.DeviceId,
                SourceLanguage = body.SourceLanguage, AiProvider = provider, TargetLanguages = targets, OutputCount = body.OutputCount,
                StartedAt = now, ExpiresAt = now + (purpose == "paid" ? remaining : TestDuration)
            };
            translations.Add(session);
            var (issued, expiresAt) = IssueCredentials(session, now);
            return Results.Json(new TranslationSessionBody(session.Id, purpose, now, now, session.ExpiresAt, null, "active",
                true, issued, expiresAt, purpose == "paid" ? (long)remaining.TotalSeconds : null, provider));
        }
    }

    /// <summary>
    /// Random credential values, keyed the way the App looks them up: per target language, and for
    /// OpenAI also "text:{target}" and "speech:{target}"; both providers get "stt" for transcription.
    /// </summary>
    private (Dictionary<string, string> Issued, DateTimeOffset ExpiresAt) IssueCredentials(TranslationSession session, DateTimeOffset now)
    {
        var expiresAt = now + CredentialLifetime < session.ExpiresAt ? now + CredentialLifetime : session.ExpiresAt;
        var keys = session.AiProvider == "openai"
            ? session.TargetLanguages.SelectMany(target => new[] { target, "text:" + target, "speech:" + target }).Append("stt")
            : session.TargetLanguages.Append("stt");
        var issued = keys.ToDictionary(key => key, _ => SignInAccounts.NewToken(), StringComparer.Ordinal);
        foreach (var value in issued.Values)
        {
            credentials.Add(value, expiresAt);
            session.Credentials.Add(value);
        }
        return (issued, expiresAt);
    }

    private IResult EndTranslation(SignInAccount account, SessionReference body, string purpose)
    {
        var now = DateTimeOffset.UtcNow;
        var grant = accounts.Grant(account.UserId);
        lock (gate)
        {
            var session = translations.FirstOrDefault(item => item.Id == body.SessionId && item.UserId == account.UserId && item.Purpose == purpose);
            if (session is null) return BackendStandIn.Error(404, "TRANSLATION_SESSION_NOT_FOUND", "Phiên dịch không tồn tại.");
            if (session.EndedAt is null)
            {
                session.EndedAt = session.StoppedAt(now);
                session.EndReason = string.IsNullOrWhiteSpace(body.Reason) ? "ended" : body.Reason;
                foreach (var value in session.Credentials) credentials.Remove(value);
            }
            return Results.Json(new TranslationSessionBody(session.Id, purpose, now, session.StartedAt, session.ExpiresAt,
                purpose == "test" ? NextTestAllowedAt(account.UserId, now) : null, session.Status(now), false, null, null,
                purpose == "paid" ? (long)Remaining(account.UserId, grant, now).TotalSeconds : null, session.AiProvider));
        }
    }

    private IResult RefreshCredentials(SignInAccount account, SessionReference body)
    {
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            var session = translations.FirstOrDefault(item => item.Id == body.SessionId && item.UserId == account.UserId);
            if (session is null) return BackendStandIn.Error(404, "TRANSLATION_SESSION_NOT_FOUND", "Phiên dịch không tồn tại.");
            if (!session.Active(now)) return BackendStandIn.Error(409, "TRANSLATION_SESSION_ENDED", "Phiên dịch đã kết thúc.");
            var (issued, expiresAt) = IssueCredentials(session, now);
            return Results.Json(new CredentialRefresh(session.Id, session.AiProvider, issued, expiresAt, now));
        }
    }

    private IResult History(SignInAccount account, int limit, string? after)
    {
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            var all = translations.Where(session => session.UserId == account.UserId).Reverse().ToList();
            var start = 0;
            if (!string.IsNullOrEmpty(after))
            {
                start = all.FindIndex(session => session.Id == after) + 1;
                if (start == 0) return BackendStandIn.Error(400, "HISTORY_CURSOR_INVALID", "Trang lịch sử không còn hợp lệ.");
            }
            var page = all.Skip(start).Take(Math.Clamp(limit, 1, 100)).ToArray();
            var more = start + page.Length < all.Count && page.Length > 0;
            return Results.Json(new HistoryPage(page.Select(session => new HistoryItem(session.Id, session.Purpose, session.Status(now),
                session.StartedAt, session.EndedAt, session.ExpiresAt, session.SourceLanguage, session.TargetLanguages,
                session.TargetLanguages.Length, session.OutputCount, session.EndReason)).ToArray(), more ? page[^1].Id : ""));
        }
    }
}
