using System.Text.Json;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App;

/// <summary>
/// The settings file that ships beside the program (livetranslate.settings.json): the sign-in and
/// backend options, and the roots of the outside services. A root left out keeps the real host.
/// </summary>
internal sealed record DesktopSettings(
    string ProjectId,
    string ApiKey,
    string InternalAuthDomain,
    string BackendUrl,
    string? SignInRoot = null,
    string? TokenRefreshRoot = null,
    string? StorageRoot = null,
    string? OpenAiRealtimeRoot = null,
    string? GeminiLiveRoot = null)
{
    internal FirebaseClientOptions Firebase => new(ProjectId, ApiKey, InternalAuthDomain, BackendUrl);

    internal static DesktopSettings Load(string path) =>
        JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Tệp cấu hình ứng dụng không hợp lệ.");

    internal void ApplyServiceRoots()
    {
        ServiceEndpoints.SignIn = SignInRoot ?? ServiceEndpoints.SignIn;
        ServiceEndpoints.TokenRefresh = TokenRefreshRoot ?? ServiceEndpoints.TokenRefresh;
        ServiceEndpoints.Storage = StorageRoot ?? ServiceEndpoints.Storage;
        ServiceEndpoints.OpenAiRealtime = OpenAiRealtimeRoot ?? ServiceEndpoints.OpenAiRealtime;
        ServiceEndpoints.GeminiLive = GeminiLiveRoot ?? ServiceEndpoints.GeminiLive;
    }
}
