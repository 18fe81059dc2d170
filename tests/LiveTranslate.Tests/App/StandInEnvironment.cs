using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using LiveTranslate.App;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.StandIn;
using LiveTranslate.Tests.ChromeBridge;

namespace LiveTranslate.Tests.App;

/// <summary>
/// The stand-in server on a free loopback port with alice paid, settings whose service roots point
/// at it, a temp data folder, and a headless UI thread that runs the body; the view-models come from
/// the start's own method (App.CreateMainViewModel), and everything process-wide is put back afterwards.
/// </summary>
static class StandInEnvironment
{
    private static readonly List<MainViewModel> Opened = [];

    /// <summary>prepare gets the data folder and the stand-in's folder before the server starts.</summary>
    public static async Task RunAsync(string prefix, TimeSpan timeout,
        Func<DesktopSettings, LiveTranslateDataPaths, CancellationToken, Task> body,
        Action<LiveTranslateDataPaths, string>? prepare = null)
    {
        var root = Directory.CreateTempSubdirectory(prefix).FullName;
        var paths = new LiveTranslateDataPaths(Path.Combine(root, "data"));
        prepare?.Invoke(paths, Path.Combine(root, "standin"));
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
        try
        {
            using var ui = HeadlessUnitTestSession.StartNew(typeof(LiveTranslate.App.App));
            using var cancellation = new CancellationTokenSource(timeout);
            await ui.Dispatch(async () =>
            {
                try { await body(settings, paths, cancellation.Token); }
                // As at the program's exit: sessions, the Chrome bridge and the account session end.
                finally { foreach (var model in Opened) await model.ShutdownApplicationAsync(); }
                return true;
            }, cancellation.Token);
        }
        finally
        {
            Opened.Clear();
            new DesktopSettings("", "", "", "", roots[0], roots[1], roots[2], roots[3], roots[4]).ApplyServiceRoots();
            (DesktopAudio.Capture, DesktopAudio.Playback) = (capture, playback);
            BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.Zero);
        }
        Directory.Delete(root, true);
    }

    /// <summary>The view-model as the start builds it, with the dialogs a headless window can't give.</summary>
    public static MainViewModel Open(DesktopSettings settings, LiveTranslateDataPaths paths,
        ITranscriptExportDestination? export = null, ITranslationFilePicker? picker = null, SessionTranscriptStore? store = null)
    {
        var model = LiveTranslate.App.App.CreateMainViewModel(paths, new PersistentDiagnosticLog(paths.Logs), settings,
            new Window(), export, picker, store);
        Opened.Add(model);
        return model;
    }

    /// <summary>Signs in with the stand-in account's password (user-password).</summary>
    public static async Task SignInAsync(MainViewModel model, string user)
    {
        model.LoginUsername = user;
        model.LoginPassword = user + "-password";
        await model.SubmitLoginCommand.ExecuteAsync(null);
        Assert.False(model.IsLoginVisible, model.LoginMessage);
    }

    /// <summary>One language output (a new one when there is none) routed to the first speaker.</summary>
    public static void RouteToFirstSpeaker(MainViewModel model)
    {
        model.SelectSettingsTabCommand.Execute("Ngôn ngữ");
        if (model.Routes.Count == 0) model.AddLanguageOutputCommand.Execute(null);
        model.SaveLanguageSettingsCommand.Execute(null);
        model.EditRouteCommand.Execute(Assert.Single(model.Routes));
        model.DraftEndpoint = model.Speakers.First();
        model.SaveEditorCommand.Execute(null);
        model.CloseSettingsModalCommand.Execute(null);
    }

    /// <summary>Start and its checks, which hand over to ConfirmStart; it runs on without being awaited.</summary>
    public static async Task StartAsync(MainViewModel model)
    {
        await model.StartCommand.ExecuteAsync(null);
        await (model.ConfirmStartCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.True(model.IsRunning, string.Join(" | ", model.PreflightIssues.Select(issue => issue.Message).Append(model.StatusMessage)));
    }

    /// <summary>
    /// An extension connected as the native host connects it: once the signed-in App has opened the
    /// bridge, CONNECT on the bootstrap pipe answers the port and a token the extension authenticates with.
    /// </summary>
    public static async Task<FakeExtension> ConnectExtensionAsync(MainViewModel model, CancellationToken token)
    {
        while (model.ChromeBridgePort is null) await Task.Delay(20, token);
        await using var pipe = new NamedPipeClientStream(".", ChromeNativeMessaging.PipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(token);
        await ChromeNativeMessaging.WriteMessageAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(
            new { type = "CONNECT", protocolVersion = 1, extensionVersion = "1.0.30" }), token);
        var reply = JsonDocument.Parse((await ChromeNativeMessaging.ReadMessageAsync(pipe, token))!).RootElement;
        var extension = await FakeExtension.ConnectAsync(reply.GetProperty("port").GetInt32(), ChromeNativeMessaging.ExtensionOrigin);
        Assert.Equal("AUTH_OK", (await extension.HandshakeAsync(null, reply.GetProperty("token").GetString())).GetProperty("type").GetString());
        return extension;
    }

    /// <summary>A 48 kHz mono 16-bit WAV of the given length, each sample from its index.</summary>
    public static void WriteWav(string path, TimeSpan length, Func<int, double> sample)
    {
        const int rate = 48_000;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var wav = new byte[44 + (int)(rate * length.TotalSeconds) * 2];
        for (var i = 0; i < (wav.Length - 44) / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 2), (short)sample(i));
        "RIFF"u8.CopyTo(wav);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        "data"u8.CopyTo(wav.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), wav.Length - 44);
        File.WriteAllBytes(path, wav);
    }
}
