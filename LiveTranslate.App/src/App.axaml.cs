using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.App.Views;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Security.Windows;
using LiveTranslate.Stubs.Desktop;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace LiveTranslate.App;

public class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML resources, so brushes, converters and templates become available only
        // after this call.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Creates the real services, the view-model and the window. Away from Windows, the audio
    /// devices and the secret store are the stand-ins from stubs/ (WAV files and plain files).
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var paths = LiveTranslateDataPaths.ForCurrentUser();
            var log = new PersistentDiagnosticLog(paths.Logs);
            System.Diagnostics.Trace.Listeners.Add(new DiagnosticTraceListener(log));
            var settings = DesktopSettings.Load(Path.Combine(AppContext.BaseDirectory, "livetranslate.settings.json"));
            var window = new MainWindow();
            var model = CreateMainViewModel(paths, log, settings, window);
            window.DataContext = model;
            desktop.MainWindow = window;
            _ = model.RestoreLoginAsync();
            _ = model.LoadStoredApiKeyAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The real services and the view-model for one data folder and its settings, as the start joins
    /// them; the window gives the clipboard and the file dialogs. The App tests call this too, handing
    /// in the file dialogs and the transcript store that a headless window cannot give them.
    /// </summary>
    internal static MainViewModel CreateMainViewModel(LiveTranslateDataPaths paths, IDiagnosticLog log,
        DesktopSettings settings, Window window, ITranscriptExportDestination? transcriptExport = null,
        ITranslationFilePicker? translationFiles = null, SessionTranscriptStore? transcriptStore = null)
    {
        AppRuntime.Initialize(paths, log);
        settings.ApplyServiceRoots();
        var firebase = settings.Firebase;
        var windows = OperatingSystem.IsWindows();
        // The extension reaches the App through the native-messaging host (LiveTranslate.ChromeNativeHost) and the
        // bootstrap pipe. On Windows Chrome finds the host only once it is registered; away from
        // Windows the extension stand-in starts the host itself. Otherwise the extension pairs by code.
        // UI capture mode keeps it off, as Initialize leaves it.
        AppRuntime.AutomaticChromeConnection = !Environment.GetCommandLineArgs().Contains("--capture-ui") &&
            (!windows || RegisterChromeNativeHost(paths, log));
        ISecretStore Secret(string name, string scope) => windows
            ? new DpapiSecretStore(Path.Combine(paths.Secrets, name + ".dpapi"), scope)
            : new FileSecretStore(Path.Combine(paths.Secrets, name + ".txt"));
        IAudioDeviceService devices = windows
            ? new WindowsAudioDeviceService()
            : new WavAudioDeviceService(paths.Root, new WindowsAudioConverterFactory(), log);
        if (!windows)
        {
            DesktopAudio.Capture = (_, _, _) => new WavAudioCaptureService(paths.Root);
            DesktopAudio.Playback = (_, _, _) => new WavAudioPlaybackService(paths.Root);
        }
        var backendHttp = CreateHttpClient(TimeSpan.FromSeconds(30));
        var backend = new LiveTranslateBackendClient(backendHttp, firebase);
        var authentication = new FirebaseAuthenticationService(backendHttp, firebase, Secret("sign-in", "auth.refresh.v1"));
        Func<CancellationToken, Task<string?>> idToken = async token => (await authentication.GetValidSessionAsync(token))?.IdToken;
        return new MainViewModel(
            devices, new JsonSettingsRepository(paths.SettingsFile), null, log,
            Secret("api-key", "provider.api-key.v1"), new GeminiConnectionProbe(),
            new DesktopClipboard(() => window.Clipboard),
            transcriptExport ?? new DesktopTranscriptExporter(() => window.StorageProvider),
            new DesktopRecordingFolderPicker(() => window.StorageProvider),
            new DesktopLogFolderInteraction(), paths.Logs, null,
            authentication,
            backend, backend, backend, new ChromeExtensionDownloadClient(backendHttp, Path.Combine(paths.Root, "ChromeExtension"), idToken),
            DeviceId(paths),
            new SessionRecordingController(), Path.Combine(paths.Root, "Recordings"), null,
            new DesktopWaveRecovery(() => window.StorageProvider),
            new RecordingUploadClient(backendHttp, CreateHttpClient(TimeSpan.FromMinutes(10)), firebase),
            new JsonTranslationWorkspaceRepository(paths.Root),
            translationFiles ?? new DesktopTranslationFilePicker(() => window.StorageProvider), new LocalScriptParser(),
            new BackendContextualProviderFactory(backendHttp, firebase), transcriptStore,
            windows ? new WindowsProcessLoopbackCatalog() : null,
            windows ? ChromeAudioInputService.CreateSecretStore
                : owner => new FileSecretStore(Path.Combine(paths.Secrets,
                    "chrome-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))) + ".txt")),
            null, null, null, AppRuntime.AutomaticChromeConnection,
            new AppUpdateClient(CreateHttpClient(TimeSpan.FromMinutes(10)), paths.Root, firebase.BackendUrl, idToken),
            new ReleaseHighlightsService(Path.Combine(AppContext.BaseDirectory, "release-highlights.json"),
                Path.Combine(paths.Root, "release-highlights-state.json"), AppBuildIdentity.Channel,
                typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0", AppBuildIdentity.BuildNumber));
    }

    /// <summary>
    /// Registers the native-messaging host installed next to the App; false when it is missing or
    /// cannot be registered.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool RegisterChromeNativeHost(LiveTranslateDataPaths paths, IDiagnosticLog log)
    {
        try
        {
            LiveTranslate.ChromeBridge.ChromeNativeHostRegistration.RegisterForCurrentUser(
                Path.Combine(AppContext.BaseDirectory, "LiveTranslate.ChromeNativeHost.exe"), Path.Combine(paths.Root, "chrome"));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or
                                           System.Security.SecurityException)
        {
            log.Write(DiagnosticLogLevel.Warning, "chrome.native_host_registration_failed",
                new Dictionary<string, object?> { ["errorType"] = error.GetType().Name });
            return false;
        }
    }

    /// <summary>The device id is made once per data folder and kept in device.id.</summary>
    private static string DeviceId(LiveTranslateDataPaths paths)
    {
        if (File.Exists(paths.DeviceIdentityFile)) return File.ReadAllText(paths.DeviceIdentityFile).Trim();
        Directory.CreateDirectory(paths.Root);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(paths.DeviceIdentityFile, id);
        return id;
    }

    /// <summary>
    /// Requests go through DiagnosticHttpHandler into AppRuntime.Log as read now; before Initialize
    /// that is the null log.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout) =>
        new(new DiagnosticHttpHandler(AppRuntime.Log) { InnerHandler = new SocketsHttpHandler() }) { Timeout = timeout };
}
