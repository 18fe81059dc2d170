using System.Reflection;

namespace LiveTranslate.App;

/// <summary>
/// Canal y número de build que identifican a ESTE ejecutable, leídos del
/// AssemblyMetadata que el paso de build embebe.
/// </summary>
public static class AppBuildIdentity
{
    /// <summary>
    /// Returns the first attribute with this key, or null when the build embedded none.
    /// </summary>
    private static string? Metadata(string key) =>
        typeof(AppBuildIdentity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    public static string Channel
    {
        get
        {
            var value = Metadata("ReleaseChannel");
            // Anything other than exactly "dev", including missing metadata, counts as "prod".
            return value == "dev" ? "dev" : "prod";
        }
    }

    /// <summary>0 en un build local sin embeber.</summary>
    public static long BuildNumber =>
        long.TryParse(Metadata("ReleaseBuild"), out var n) ? n : 0L;

    public static string VersionLabel =>
        "v" + typeof(AppBuildIdentity).Assembly.GetName().Version!.ToString(3) +
        (Channel == "dev" ? "-dev" : "");
}
