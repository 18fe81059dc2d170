/*
 * Checks release metadata for consistency and decides whether an offered release is newer than the
 * running app. Both checks compare versions through NumericVersion, which drops the dev suffix
 * before parsing.
 */
using System.Text.RegularExpressions;
namespace LiveTranslate.Core;
public static class AppReleasePolicy
{
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the positive-build requirement applies only to
    /// schema 2, while schema 1 needs channel stable. Dev versions must end in -dev (for example
    /// 1.4.2-dev), and the hash must be 64 hex characters.
    /// </summary>
    public static bool IsValid(int schema, string? channel, string? version, string? fileName, long size, string? hash, long build)
        => (schema == 1 && channel == "stable" || (schema == 2 && channel is "dev" or "prod") && build > 0)
        && Regex.IsMatch(version ?? "", channel == "dev" ? @"^\d+\.\d+\.\d+-dev$" : @"^\d+\.\d+\.\d+$")
        && NumericVersion(version) is not null
        && (fileName == "GalrerelInterAI-Setup-" + version + "-win-x64.exe" || fileName == "LiveTranslate-Setup-" + version + "-win-x64.exe")
        && size > 0 && size < 2_000_000_000 && Regex.IsMatch(hash ?? "", "^[0-9A-Fa-f]{64}$");
    /// <summary>
    /// 1.4.2-dev parses as 1.4.2; null or unparsable input returns null.
    /// </summary>
    public static Version? NumericVersion(string? value)
        => Version.TryParse(value?.Replace("-dev", ""), out var v) ? v : null;
    /// <summary>
    /// Only the numeric versions decide: 1.5.0 beats 1.4.9 on either channel. Stable counts as
    /// prod, and any other channel on either side returns false.
    /// </summary>
    public static bool IsNewer(string? channel, string? version, long build, string currentChannel, Version current, long currentBuild)
    {
        var available = NumericVersion(version); var currentNumeric = NumericVersion(current.ToString(3));
        if (available is null || currentNumeric is null)
            return false;
        var normalized = channel == "stable" ? "prod" : channel; return currentChannel is "prod" or "dev" && normalized is "prod" or "dev" && available > currentNumeric;
    }
}
