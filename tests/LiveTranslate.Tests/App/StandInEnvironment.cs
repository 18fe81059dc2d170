using System.Net;
using System.Net.Sockets;
using Avalonia.Headless;
using LiveTranslate.App;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.StandIn;
using LiveTranslate.Stubs.Desktop;

namespace LiveTranslate.Tests.App;

/// <summary>
/// The stand-in server on a free loopback port with alice paid, the App's service roots and session
/// audio pointed at it and at WAV devices in a temp data folder, and a headless UI thread that runs
/// the body; everything process-wide is put back afterwards.
/// </summary>
static class StandInEnvironment
{
    public static async Task RunAsync(string prefix, TimeSpan timeout,
        Func<DesktopSettings, LiveTranslateDataPaths, CancellationToken, Task> body,
        Action<LiveTranslateDataPaths>? prepare = null)
    {
        var root = Directory.CreateTempSubdirectory(prefix).FullName;
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0)) { listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; }
        await using var server = StandInServer.Build(port, Path.Combine(root, "standin"));
        await server.StartAsync();
        string[] roots = [ServiceEndpoints.SignIn, ServiceEndpoints.TokenRefresh, ServiceEndpoints.Storage,
            ServiceEndpoints.OpenAiRealtime, ServiceEndpoints.GeminiLive];
        var (capture, playback) = (DesktopAudio.Capture, DesktopAudio.Playback);
        BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.FromHours(1));
        string http = $"http://127.0.0.1:{port}", ws = $"ws://127.0.0.1:{port}";
        var settings = new DesktopSettings("standin", "standin-key", "standin.test", http, http, http, http, ws, ws);
        var paths = new LiveTranslateDataPaths(Path.Combine(root, "data"));
        prepare?.Invoke(paths);
        try
        {
            settings.ApplyServiceRoots();
            DesktopAudio.Capture = (_, _, _) => new WavAudioCaptureService(paths.Root);
            DesktopAudio.Playback = (_, _, _) => new WavAudioPlaybackService(paths.Root);
            using var ui = HeadlessUnitTestSession.StartNew(typeof(LiveTranslate.App.App));
            using var cancellation = new CancellationTokenSource(timeout);
            await ui.Dispatch(async () => { await body(settings, paths, cancellation.Token); return true; }, cancellation.Token);
        }
        finally
        {
            new DesktopSettings("", "", "", "", roots[0], roots[1], roots[2], roots[3], roots[4]).ApplyServiceRoots();
            (DesktopAudio.Capture, DesktopAudio.Playback) = (capture, playback);
            BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.Zero);
        }
        Directory.Delete(root, true);
    }
}
