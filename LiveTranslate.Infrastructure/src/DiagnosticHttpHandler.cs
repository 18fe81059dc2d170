using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>
/// Installed below an <c>IHttpClientFactory</c> handler chain. It records request metadata
/// and timing only: never headers, API keys, OIDC tokens, REST payloads, or request bodies.
/// Destination paths are reduced to a route category plus a stable hash.
/// </summary>
public sealed class DiagnosticHttpHandler(IDiagnosticLog log) : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var properties = Describe(request);
        log.Write(DiagnosticLogLevel.Debug, "http.request_started", properties);
        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Copies the request properties so the started entry's dictionary is never mutated
            // after it was logged.
            var completed = new Dictionary<string, object>(properties)
            {
                ["statusCode"] = (int)response.StatusCode,
                ["elapsedMs"] = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds
            };
            // Non-2xx responses are returned normally but logged at Warning.
            log.Write(response.IsSuccessStatusCode ? DiagnosticLogLevel.Debug : DiagnosticLogLevel.Warning,
                "http.request_completed",
                completed);
            return response;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            var p = new Dictionary<string, object>(properties)
            {
                ["elapsedMs"] = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                ["timeout"] = true
            };
            log.Write(DiagnosticLogLevel.Warning, "http.request_cancelled", p, ex);
            throw;
        }
        catch (Exception ex)
        {
            var p = new Dictionary<string, object>(properties)
            {
                ["elapsedMs"] = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds
            };
            log.Write(DiagnosticLogLevel.Error, "http.request_failed", p, ex);
            throw;
        }
    }

    private static Dictionary<string, object> Describe(HttpRequestMessage request)
    {
        var uri = request.RequestUri;
        return new Dictionary<string, object>
        {
            ["method"] = request.Method.Method,
            ["host"] = uri?.Host ?? "unknown",
            ["pathCategory"] = CategorizePath(uri),
            // Hash only the destination path; keep query/fragment/credentials out of the log entirely.
            ["pathHash"] = uri is null ? "unknown" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsolutePath))).Substring(0, 12)
        };
    }

    /// <summary>Preserve only stable API route families; deeper segments are dropped.</summary>
    private static string CategorizePath(Uri? uri)
    {
        if (uri is null) return "unknown";
        var c = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (c.Length == 0) return "/";
        // "/api/users/42" logs as "/api/users". A bare "/api" falls through to "/api".
        if (c[0].Equals("api", StringComparison.OrdinalIgnoreCase) && c.Length > 1) return "/api/" + c[1];
        return "/" + c[0];
    }
}
