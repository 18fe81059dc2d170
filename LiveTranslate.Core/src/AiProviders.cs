/*
 * Extension helpers that turn an AiProvider into a display label or a lowercase id, and parse that
 * id back, so Id and Parse round-trip for both providers.
 */
namespace LiveTranslate.Core;

public static class AiProviders
{
    public static string DisplayName(this AiProvider provider) => provider switch
    {
        AiProvider.Google => "Server 1",
        AiProvider.OpenAI => "Server 2",
        _ => throw new ArgumentOutOfRangeException(nameof(provider)),
    };

    public static string Id(this AiProvider provider) => provider switch
    {
        AiProvider.Google => "google",
        AiProvider.OpenAI => "openai",
        _ => throw new ArgumentOutOfRangeException(nameof(provider)),
    };

    /// <summary>
    /// A null id yields Google; any other unknown string throws ArgumentException. DisplayName and
    /// Id throw only for enum values outside the two known members.
    /// </summary>
    public static AiProvider Parse(string? id) => id switch
    {
        "google" or null => AiProvider.Google,
        "openai" => AiProvider.OpenAI,
        _ => throw new ArgumentException("Nhà cung cấp AI không hợp lệ.", nameof(id)),
    };
}
