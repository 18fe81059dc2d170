// Stand-in for the sign-in service: password sign-in (/v1/accounts:signInWithPassword) and token
// refresh (/v1/token), with the same path tails the App's sign-in client calls, so the App's
// settings can point both roots at this server. Tokens are random and opaque.
using System.Text.Json.Serialization;

namespace LiveTranslate.StandIn;

public static class SignInStandIn
{
    private sealed record PasswordSignIn(string? Email, string? Password, bool ReturnSecureToken);

    private sealed record SignedIn(string LocalId, string Email, string DisplayName, string IdToken,
        string RefreshToken, string ExpiresIn);

    private sealed record Refreshed(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("expires_in")] string ExpiresIn,
        [property: JsonPropertyName("token_type")] string TokenType,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("id_token")] string IdToken,
        [property: JsonPropertyName("user_id")] string UserId);

    private sealed record ServiceError(ServiceErrorBody Error);
    private sealed record ServiceErrorBody(int Code, string Message, ServiceErrorItem[] Errors);
    private sealed record ServiceErrorItem(string Message, string Domain, string Reason);

    public static void Map(WebApplication app, SignInAccounts accounts)
    {
        var lifetime = ((int)SignInAccounts.IdTokenLifetime.TotalSeconds).ToString();

        app.MapPost("/v1/accounts:signInWithPassword", (PasswordSignIn body) =>
        {
            // The service reports a wrong email and a wrong password the same way; the client
            // looks for this code in the error body.
            var account = body.Email is null ? null : accounts.Find(body.Email);
            if (account is null || body.Password != account.Password) return Error("INVALID_LOGIN_CREDENTIALS");
            var (idToken, refreshToken) = accounts.IssueTokens(account);
            return Results.Json(new SignedIn(account.UserId, account.Email, account.DisplayName,
                idToken, refreshToken, lifetime));
        });

        app.MapPost("/v1/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return Error("INVALID_GRANT_TYPE");
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "refresh_token") return Error("INVALID_GRANT_TYPE");
            var refreshToken = form["refresh_token"].ToString();
            if (accounts.FromRefreshToken(refreshToken) is not { } account) return Error("INVALID_REFRESH_TOKEN");
            var idToken = accounts.IssueIdToken(account);
            return Results.Json(new Refreshed(idToken, lifetime, "Bearer", refreshToken, idToken, account.UserId));
        });
    }

    private static IResult Error(string code) =>
        Results.Json(new ServiceError(new ServiceErrorBody(400, code, [new ServiceErrorItem(code, "global", "invalid")])), statusCode: 400);
}
