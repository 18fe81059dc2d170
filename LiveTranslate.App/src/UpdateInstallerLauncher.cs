/*
 * Starts a hidden PowerShell process that waits for the app to exit, checks the installer's
 * SHA-256, runs the installer silently with elevation and then relaunches the app. The method
 * returns once the process has started and reports no outcome back.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LiveTranslate.App;

public static class UpdateInstallerLauncher
{
    public static void LaunchAfterExit(
        string installerPath, string expectedSha256, string applicationPath, int parentProcessId)
    {
        // The paths and the hash are passed as Base64 of UTF-8 and decoded inside the script, so
        // quotes or other special characters in them cannot break the script text.
        var encodedInstaller = Convert.ToBase64String(Encoding.UTF8.GetBytes(installerPath));
        var encodedApplication = Convert.ToBase64String(Encoding.UTF8.GetBytes(applicationPath));
        var encodedExpected = Convert.ToBase64String(Encoding.UTF8.GetBytes(expectedSha256 ?? string.Empty));
        // The script exits without installing when the lower-case hex digest differs from the
        // expected value; PowerShell's -ne compares strings case-insensitively. After the
        // installer exits with code zero, the script prefers the app's file name under the
        // registered install location and falls back to the original path.
        var script =
            $"$p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encodedInstaller}')); " +
            $"Wait-Process -Id {parentProcessId.ToString(CultureInfo.InvariantCulture)} -ErrorAction SilentlyContinue; " +
            "$sha=[Security.Cryptography.SHA256]::Create(); $stream=[IO.File]::OpenRead($p); try { $digest=-join ($sha.ComputeHash($stream) | ForEach-Object { $_.ToString('x2') }) } finally { $stream.Dispose(); $sha.Dispose() }; " +
            $"$expected=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encodedExpected}')); " +
            "if ($digest -ne $expected) { exit 1 }; " +
            $"$app=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{encodedApplication}')); " +
            "$setup=Start-Process -FilePath $p -ArgumentList '/SILENT','/NORESTART' -Verb RunAs -PassThru -Wait; " +
            "if ($setup.ExitCode -ne 0) { exit $setup.ExitCode }; " +
            "$installed=(Get-ItemProperty -LiteralPath 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{7F5FC524-449D-47DB-967D-29B02C37E777}_is1' -ErrorAction SilentlyContinue).InstallLocation; " +
            "if ($installed) { $candidate=Join-Path $installed ([IO.Path]::GetFileName($app)); if (Test-Path -LiteralPath $candidate) { $app=$candidate } }; " +
            "if (Test-Path -LiteralPath $app) { Start-Process -FilePath $app }";

        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        startInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        Process.Start(startInfo);
    }
}
