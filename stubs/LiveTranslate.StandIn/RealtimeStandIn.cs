// Stand-in for the OpenAI realtime and Gemini Live WebSocket services, served on their own paths
// so the App's endpoint roots can point at ws://127.0.0.1:PORT. Only credentials the backend
// stand-in issued are accepted: OpenAI refuses others with HTTP 401 before the upgrade, Gemini
// with an error message and a policy-violation close after the setup.
using System.Net.WebSockets;

namespace LiveTranslate.StandIn;

public static class RealtimeStandIn
{
    private const string GeminiPath = "/ws/google.ai.generativelanguage.v1beta.GenerativeService.";

    /// <summary>How long a Gemini connection may stay open; goAway is sent before it ends.</summary>
    public static TimeSpan GeminiConnectionLimit { get; set; } = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app)
    {
        app.Map("/v1/realtime/translations", context => OpenAiAsync(context, translations: true));
        app.Map("/v1/realtime", context => OpenAiAsync(context, translations: false));
        app.Map(GeminiPath + "BidiGenerateContent", context => GeminiAsync(context, "key"));
        app.Map(GeminiPath + "BidiGenerateContentConstrained", context => GeminiAsync(context, "access_token"));
    }

    private static async Task OpenAiAsync(HttpContext context, bool translations)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var header = context.Request.Headers.Authorization.ToString();
        var secret = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
        if (!IsIssued(secret))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = new { type = "invalid_request_error", code = "invalid_api_key", message = "The bearer credential was not issued by this server." } });
            return;
        }
        var model = context.Request.Query["model"].FirstOrDefault();
        using var accepted = await context.WebSockets.AcceptWebSocketAsync();
        var socket = new RealtimeSocket(accepted);
        await RunUntilGoneAsync(token => translations
            ? new RealtimeOpenAiTranslation(socket, model).RunAsync(token)
            : new RealtimeOpenAiConversation(socket, model).RunAsync(token), context.RequestAborted);
    }

    private static async Task GeminiAsync(HttpContext context, string credentialParameter)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var authorized = IsIssued(context.Request.Query[credentialParameter].FirstOrDefault());
        using var accepted = await context.WebSockets.AcceptWebSocketAsync();
        var socket = new RealtimeSocket(accepted);
        await RunUntilGoneAsync(token => new RealtimeGemini(socket).RunAsync(authorized, GeminiConnectionLimit, token), context.RequestAborted);
    }

    /// <summary>A client that drops the connection simply ends its session.</summary>
    private static async Task RunUntilGoneAsync(Func<CancellationToken, Task> session, CancellationToken token)
    {
        try { await session(token); }
        catch (WebSocketException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private static bool IsIssued(string? credential) =>
        !string.IsNullOrEmpty(credential) && BackendStandIn.IssuedProviderCredentials.Contains(credential);
}
