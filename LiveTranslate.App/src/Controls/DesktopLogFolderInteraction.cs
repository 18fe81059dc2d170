/*
 * Creates the folder if needed and opens it through the operating-system shell. It returns false
 * instead of throwing on IO, access-denied or Win32 launch errors; other exceptions still
 * propagate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace LiveTranslate.App.Controls;

public sealed class DesktopLogFolderInteraction : ILogFolderInteraction
{
    public bool Open(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return false;
        }
    }
}
