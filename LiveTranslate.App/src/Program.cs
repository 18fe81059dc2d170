using Avalonia;

namespace LiveTranslate.App;

internal static class Program
{
    /// <summary>
    /// One instance per machine: a second start shows the running-instance notice (Windows) and
    /// exits without opening a window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        using var guard = SingleInstanceGuard.TryAcquire();
        if (guard is null)
        {
            if (OperatingSystem.IsWindows()) SingleInstanceGuard.ShowAlreadyRunningMessage();
            return 1;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
