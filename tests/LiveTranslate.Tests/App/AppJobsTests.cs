using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Headless;
using LiveTranslate.App;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.StandIn;
using LiveTranslate.Stubs.Desktop;

namespace LiveTranslate.Tests.App;

/// <summary>
/// The update check and download, the release highlights, the stored API key and the refused
/// device test, each through the App's view-model against the in-process stand-in (bob, unpaid).
/// </summary>
[Collection("App service roots")]
public sealed class AppJobsTests
{
    [Fact]
    public Task ManualUpdateCheckFindsTheNewerBuildAndTheDownloadIsVerified() => RunAsync(async (host, standin) =>
    {
        var installer = Path.Combine(standin, "updates", "dev", "LiveTranslate-Setup-9.9.9-dev-win-x64.exe");
        var updates = Path.Combine(host.Paths.Root, "Updates");
        var model = await host.SignedInAsync(new AppUpdateClient(new HttpClient(), updates, host.Settings.BackendUrl,
            async token => (await host.Authentication.GetValidSessionAsync(token))?.IdToken), null);

        await model.CheckForUpdatesManuallyCommand.ExecuteAsync(null);
        Assert.True(model.IsUpdateModalOpen, model.ErrorAlertTitle + " " + string.Join(" ", model.ErrorAlertMessages));
        Assert.Equal("9.9.9-dev", model.SelectedUpdateCandidate?.Version);

        await model.DownloadAndInstallUpdateCommand.ExecuteAsync(null);
        Assert.True(model.InstallUpdateOnExit, model.UpdateMessage);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(model.UpdateInstallerPath!));
    }, standin =>
    {
        var folder = Directory.CreateDirectory(Path.Combine(standin, "updates", "dev")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "LiveTranslate-Setup-9.9.9-dev-win-x64.exe"), RandomNumberGenerator.GetBytes(300_000));
    });

    [Fact]
    public Task ReleaseHighlightsOpenOnceAndDoNotShowAgainKeepsThemClosed() => RunAsync(async (host, _) =>
    {
        var version = typeof(LiveTranslate.App.App).Assembly.GetName().Version!.ToString(3);
        var notes = Path.Combine(host.Paths.Root, "release-highlights.json");
        File.WriteAllText(notes, JsonSerializer.Serialize(new ReleaseHighlightsDocument(1, AppBuildIdentity.Channel, version, 12,
            "v1.0.0", new string('a', 40), new string('b', 40), [new ReleaseHighlight("captions", "Phụ đề", "Phụ đề theo sát giọng đọc.")])));
        ReleaseHighlightsService Highlights() => new(notes, Path.Combine(host.Paths.Root, "release-highlights-state.json"),
            AppBuildIdentity.Channel, version, 12);

        var first = await host.SignedInAsync(null, Highlights());
        first.NotifyHomePresented();
        Assert.True(first.IsReleaseHighlightsOpen);
        first.DoNotShowReleaseHighlightsAgain = true;
        first.CloseReleaseHighlightsCommand.Execute(null);
        Assert.False(first.IsReleaseHighlightsOpen, first.ReleaseHighlightsError);

        var next = await host.SignedInAsync(null, Highlights());
        next.NotifyHomePresented();
        Assert.False(next.IsReleaseHighlightsOpen);
    });

    [Fact]
    public Task SavingTheApiKeyStoresItAndClearingDeletesIt() => RunAsync(async (host, _) =>
    {
        var model = await host.SignedInAsync(null, null);
        var store = host.Secret("api-key");
        model.ApiKeyInput = "sk-test-key";
        model.RememberApiKey = true;
        await model.SaveCredentialPreferenceCommand.ExecuteAsync(null);
        Assert.Equal(("sk-test-key", true), (await store.ReadAsync(), model.HasStoredApiKey));

        await model.DeleteStoredApiKeyCommand.ExecuteAsync(null);
        Assert.Equal((null, false), (await store.ReadAsync(), model.HasStoredApiKey));
    });

    [Fact]
    public Task DeviceTestIsRefusedForAnUnpaidAccount() => RunAsync(async (host, _) =>
    {
        var model = await host.SignedInAsync(null, null);
        await model.RequestAiTestCommand.ExecuteAsync(null);
        Assert.True(model.IsErrorAlertOpen);
        Assert.Equal(("Không thể Test thiết bị", "Test thiết bị đang bị tắt cho tài khoản này."),
            (model.ErrorAlertTitle, Assert.Single(model.ErrorAlertMessages)));
        Assert.False(model.IsAiTestActive);
    });

    private sealed record Host(DesktopSettings Settings, LiveTranslateDataPaths Paths, HttpClient BackendHttp)
    {
        public ISecretStore Secret(string name) => new FileSecretStore(Path.Combine(Paths.Secrets, name + ".txt"));

        public FirebaseAuthenticationService Authentication { get; } =
            new(BackendHttp, Settings.Firebase, new FileSecretStore(Path.Combine(Paths.Secrets, "sign-in.txt")));

        /// <summary>The view-model built as App.OnFrameworkInitializationCompleted builds it (minus the window's pickers), bob signed in.</summary>
        public async Task<MainViewModel> SignedInAsync(AppUpdateClient? updates, ReleaseHighlightsService? highlights)
        {
            var backend = new LiveTranslateBackendClient(BackendHttp, Settings.Firebase);
            var model = new MainViewModel(
                new WavAudioDeviceService(Paths.Root, new WindowsAudioConverterFactory()),
                new JsonSettingsRepository(Paths.SettingsFile), null, null, Secret("api-key"), null,
                null, null, null, null, Paths.Logs, null, Authentication,
                backend, backend, backend, null, "test-device", null, Path.Combine(Paths.Root, "Recordings"), null, null, null,
                null, null, null, null, null, null, null, null, null, null, false, updates, highlights);
            await model.RestoreLoginAsync();
            model.LoginUsername = "bob";
            model.LoginPassword = "bob-password";
            await model.SubmitLoginCommand.ExecuteAsync(null);
            Assert.False(model.IsLoginVisible, model.LoginMessage);
            return model;
        }
    }

    private static async Task RunAsync(Func<Host, string, Task> body, Action<string>? prepareStandIn = null)
    {
        var root = Directory.CreateTempSubdirectory("lt-jobs-").FullName;
        var standin = Path.Combine(root, "standin");
        prepareStandIn?.Invoke(standin);
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        await using var server = StandInServer.Build(port, standin);
        await server.StartAsync();
        string[] roots = [ServiceEndpoints.SignIn, ServiceEndpoints.TokenRefresh, ServiceEndpoints.Storage];
        var http = $"http://127.0.0.1:{port}";
        var settings = new DesktopSettings("standin", "standin-key", "standin.test", http, http, http, http);
        var paths = new LiveTranslateDataPaths(Path.Combine(root, "data"));
        var (capture, playback) = (DesktopAudio.Capture, DesktopAudio.Playback);
        try
        {
            settings.ApplyServiceRoots();
            DesktopAudio.Capture = (_, _, _) => new WavAudioCaptureService(paths.Root);
            DesktopAudio.Playback = (_, _, _) => new WavAudioPlaybackService(paths.Root);
            var host = new Host(settings, paths,
                new HttpClient(new DiagnosticHttpHandler(NullDiagnosticLog.Instance) { InnerHandler = new SocketsHttpHandler() }));
            using var ui = HeadlessUnitTestSession.StartNew(typeof(LiveTranslate.App.App));
            await ui.Dispatch(() => body(host, standin), CancellationToken.None);
        }
        finally
        {
            new DesktopSettings("", "", "", "", roots[0], roots[1], roots[2]).ApplyServiceRoots();
            (DesktopAudio.Capture, DesktopAudio.Playback) = (capture, playback);
        }
        Directory.Delete(root, true);
    }
}
