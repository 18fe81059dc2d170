using System.Net;
using System.Net.Sockets;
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
/// First start, sign-in, the unpaid entitlement, the usage history and sign-out through the App's
/// view-model against the in-process stand-in. Bob stays unpaid (other App tests make alice paid).
/// </summary>
[Collection("App service roots")]
public sealed class SignInTests
{
    [Fact]
    public async Task FirstStartSignsInUnpaidAccountListsHistoryAndSignsOut()
    {
        var root = Directory.CreateTempSubdirectory("lt-signin-").FullName;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var server = StandInServer.Build(port, Path.Combine(root, "standin"));
        await server.StartAsync();
        var http = $"http://127.0.0.1:{port}";
        var settings = new DesktopSettings("standin", "standin-key", "standin.test", http, http, http, http);
        settings.ApplyServiceRoots();
        var paths = new LiveTranslateDataPaths(Path.Combine(root, "data"));
        DesktopAudio.Capture = (_, _, _) => new WavAudioCaptureService(paths.Root);
        DesktopAudio.Playback = (_, _, _) => new WavAudioPlaybackService(paths.Root);

        using var ui = HeadlessUnitTestSession.StartNew(typeof(LiveTranslate.App.App));
        await ui.Dispatch(async () =>
        {
            // Built as App.OnFrameworkInitializationCompleted builds it, minus the window's pickers.
            var backendHttp = new HttpClient(new DiagnosticHttpHandler(NullDiagnosticLog.Instance) { InnerHandler = new SocketsHttpHandler() });
            var backend = new LiveTranslateBackendClient(backendHttp, settings.Firebase);
            ISecretStore Secret(string name) => new FileSecretStore(Path.Combine(paths.Secrets, name + ".txt"));
            var model = new MainViewModel(
                new WavAudioDeviceService(paths.Root, new WindowsAudioConverterFactory()),
                new JsonSettingsRepository(paths.SettingsFile), null, null, Secret("api-key"), null,
                null, null, null, null, paths.Logs, null,
                new FirebaseAuthenticationService(backendHttp, settings.Firebase, Secret("sign-in")),
                backend, backend, backend, null, "test-device", null, Path.Combine(paths.Root, "Recordings"), null, null, null,
                null, null, null, null, null, null, null, null, null, null, false, null, null);
            // No settings file yet: the first start keeps the defaults without an alert.
            await model.RestoreLoginAsync();
            Assert.False(model.IsErrorAlertOpen, model.ErrorAlertTitle);

            model.LoginUsername = "bob";
            model.LoginPassword = "wrong";
            await model.SubmitLoginCommand.ExecuteAsync(null);
            Assert.Equal((true, true, "Tên đăng nhập hoặc mật khẩu không đúng."), (model.IsLoginVisible, model.IsLoginError, model.LoginMessage));

            model.LoginPassword = "bob-password";
            await model.SubmitLoginCommand.ExecuteAsync(null);
            Assert.False(model.IsLoginVisible, model.LoginMessage);
            Assert.Equal(("Không hoạt động", "00:00:00", false), (model.EntitlementStatusLabel, model.EntitlementRemainingLabel, model.CanStartPaidTranslation));
            await model.ShowUsageHistoryCommand.ExecuteAsync(null);
            Assert.Equal(("Chưa có phiên sử dụng nào.", 0), (model.UsageHistoryMessage, model.UsageHistory.Count));

            model.RequestLogoutCommand.Execute(null);
            await model.ConfirmLogoutCommand.ExecuteAsync(null);
            Assert.True(model.IsLoginVisible);
        }, CancellationToken.None);
    }
}
