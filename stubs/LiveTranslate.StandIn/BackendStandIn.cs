// Stand-in for the product's backend, its sign-in service and its file storage/update feed, for
// local runs and tests. Map wires every route; the state lives in memory (sessions, tokens) and
// under the data folder (recordings, update files). Tests reach the paid switch through Accounts.
namespace LiveTranslate.StandIn;

public static class BackendStandIn
{
    /// <summary>The accounts from accounts.json; tests call Accounts.SetPaid to grant paid time.</summary>
    public static SignInAccounts Accounts { get; } = SignInAccounts.Load(Path.Combine(AppContext.BaseDirectory, "accounts.json"));

    /// <summary>Every provider credential value issued for a translation session, until it expires
    /// or its session ends; the realtime stand-in accepts exactly these.</summary>
    public static BackendIssuedCredentials IssuedProviderCredentials { get; } = new();

    internal static BackendSessions Sessions { get; } = new(Accounts, IssuedProviderCredentials);

    internal sealed record ApiError(string Code, string Message);
    private sealed record Health(string Status);

    public static void Map(WebApplication app, string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        app.MapGet("/health", () => Results.Json(new Health("ok")));
        SignInStandIn.Map(app, Accounts);
        Sessions.Map(app);
        BackendContextual.Map(app);
        BackendRecordings.Map(app, Path.Combine(dataFolder, "recordings"));
        BackendUpdates.Map(app, Path.Combine(dataFolder, "updates"));
        BackendChromeExtension.Map(app, Path.Combine(dataFolder, "chrome-extension"));
    }

    /// <summary>The account behind the request's "Authorization: Bearer" id token, or null.</summary>
    internal static SignInAccount? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Accounts.FromIdToken(header["Bearer ".Length..].Trim()) : null;
    }

    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: status);

    internal static IResult Unauthorized() =>
        Error(StatusCodes.Status401Unauthorized, "AUTH_EXPIRED", "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.");

    /// <summary>The address the caller reached this server at, for links handed back to it.</summary>
    internal static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
