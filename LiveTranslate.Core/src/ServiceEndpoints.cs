namespace LiveTranslate.Core;

/// <summary>
/// Roots of the outside services the parts reach. The App's settings file may point each at
/// another host (a stand-in on this machine); the defaults are the real services.
/// </summary>
public static class ServiceEndpoints
{
    public static string OpenAiRealtime { get; set; } = "wss://api.openai.com";
    public static string GeminiLive { get; set; } = "wss://generativelanguage.googleapis.com";
    public static string SignIn { get; set; } = "https://identitytoolkit.googleapis.com";
    public static string TokenRefresh { get; set; } = "https://securetoken.googleapis.com";
    public static string Storage { get; set; } = "https://storage.googleapis.com";
}
