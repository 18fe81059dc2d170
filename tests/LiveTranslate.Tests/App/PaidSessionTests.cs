using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless;
using LiveTranslate.App;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.StandIn;
using LiveTranslate.Stubs.Desktop;

namespace LiveTranslate.Tests.App;

/// <summary>
/// ServiceEndpoints, DesktopAudio and the stand-in's accounts are process-wide: tests that set them
/// run in this collection, alone, and put them back.
/// </summary>
[CollectionDefinition("App service roots", DisableParallelization = true)]
public sealed class AppServiceRootsCollection;

/// <summary>
/// A paid quick session from the App's view-model through ModeSessionCoordinator and
/// SessionCoordinator to the realtime stand-in, and back into a WAV output.
/// </summary>
[Collection("App service roots")]
public sealed class PaidSessionTests
{
    private const int ToneHz = 500;

    [Theory]
    [InlineData(AiProvider.OpenAI)]
    [InlineData(AiProvider.Google)]
    public async Task PaidQuickSessionTranslatesTheWavInputIntoTheWavOutput(AiProvider provider)
    {
        var root = Directory.CreateTempSubdirectory("lt-paid-").FullName;
        var port = FreePort();
        await using var server = StandInServer.Build(port, Path.Combine(root, "standin"));
        await server.StartAsync();
        string[] roots = [ServiceEndpoints.SignIn, ServiceEndpoints.TokenRefresh, ServiceEndpoints.Storage,
            ServiceEndpoints.OpenAiRealtime, ServiceEndpoints.GeminiLive];
        var (capture, playback) = (DesktopAudio.Capture, DesktopAudio.Playback);
        BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.FromHours(1));
        string http = $"http://127.0.0.1:{port}", ws = $"ws://127.0.0.1:{port}";
        var settings = new DesktopSettings("standin", "standin-key", "standin.test", http, http, http, http, ws, ws);
        var paths = new LiveTranslateDataPaths(Path.Combine(root, "data"));
        WriteInput(Path.Combine(paths.Root, "audio-devices", "inputs", "Presenter.wav"));
        try
        {
            settings.ApplyServiceRoots();
            DesktopAudio.Capture = (_, _, _) => new WavAudioCaptureService(paths.Root);
            DesktopAudio.Playback = (_, _, _) => new WavAudioPlaybackService(paths.Root);
            using var ui = HeadlessUnitTestSession.StartNew(typeof(LiveTranslate.App.App));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await ui.Dispatch(() => RunSessionAsync(settings, paths, provider, timeout.Token), timeout.Token);
        }
        finally
        {
            new DesktopSettings("", "", "", "", roots[0], roots[1], roots[2], roots[3], roots[4]).ApplyServiceRoots();
            (DesktopAudio.Capture, DesktopAudio.Playback) = (capture, playback);
            BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.Zero);
        }

        var output = Directory.GetFiles(Path.Combine(paths.Root, "audio-devices", "outputs"), "*.wav", SearchOption.AllDirectories);
        var samples = ReadSamples(Assert.Single(output));
        // The stand-in's "translation" is the received audio resampled; the tone must come back.
        Assert.True(Power(samples, ToneHz) > 10 * Power(samples, 2 * ToneHz + 130), "no tone in the output");
        Directory.Delete(root, true);
    }

    /// <summary>
    /// On the UI thread: the view-model built as App.OnFrameworkInitializationCompleted builds it
    /// (minus the window's pickers), then sign-in, one output, a few seconds of session, stop, close.
    /// </summary>
    private static async Task<bool> RunSessionAsync(DesktopSettings settings, LiveTranslateDataPaths paths,
        AiProvider provider, CancellationToken cancellationToken)
    {
        var log = new PersistentDiagnosticLog(paths.Logs);
        var backendHttp = new HttpClient(new DiagnosticHttpHandler(log) { InnerHandler = new SocketsHttpHandler() });
        var backend = new LiveTranslateBackendClient(backendHttp, settings.Firebase);
        ISecretStore Secret(string name) => new FileSecretStore(Path.Combine(paths.Secrets, name + ".txt"));
        var model = new MainViewModel(
            new WavAudioDeviceService(paths.Root, new WindowsAudioConverterFactory(), log),
            new JsonSettingsRepository(paths.SettingsFile), null, log, Secret("api-key"), new GeminiConnectionProbe(),
            null, null, null, null, paths.Logs, null,
            new FirebaseAuthenticationService(backendHttp, settings.Firebase, Secret("sign-in")),
            backend, backend, backend, null, "test-device", new SessionRecordingController(),
            Path.Combine(paths.Root, "Recordings"), null, null, null,
            new JsonTranslationWorkspaceRepository(paths.Root), null, new LocalScriptParser(),
            new BackendContextualProviderFactory(backendHttp, settings.Firebase), null, null,
            _ => Secret("chrome"), null, null, null, false, null, null);
        model.LoginUsername = "alice";
        model.LoginPassword = "alice-password";
        await model.SubmitLoginCommand.ExecuteAsync(null);
        Assert.False(model.IsLoginVisible, model.LoginMessage);
        model.SelectedAiProvider = provider;
        model.SelectedMicrophone = Assert.Single(model.Microphones);
        model.SelectSettingsTabCommand.Execute("Ngôn ngữ");
        model.AddLanguageOutputCommand.Execute(null);
        model.SaveLanguageSettingsCommand.Execute(null);
        var route = Assert.Single(model.Routes);
        model.EditRouteCommand.Execute(route);
        model.DraftEndpoint = model.Speakers.First();
        model.SaveEditorCommand.Execute(null);
        model.CloseSettingsModalCommand.Execute(null);
        // The start checks hand over to ConfirmStart, which runs on without being awaited.
        await model.StartCommand.ExecuteAsync(null);
        await (model.ConfirmStartCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.True(model.IsRunning, string.Join(" | ", model.PreflightIssues.Select(issue => issue.Message)));
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
        model.RequestStopCommand.Execute(null);
        await model.ConfirmStopCommand.ExecuteAsync(null);
        await model.ShutdownApplicationAsync();
        return true;
    }

    /// <summary>Half-second bursts of a 500 Hz tone between quarter-second pauses, 48 kHz mono.</summary>
    private static void WriteInput(string path)
    {
        const int rate = 48_000;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pcm = new byte[rate * 8 * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            if (i % (rate * 3 / 4) < rate / 2)
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(12_000 * Math.Sin(2 * Math.PI * ToneHz * i / rate)));
        using var file = File.Create(path);
        Span<byte> header = stackalloc byte[44];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], pcm.Length);
        file.Write(header);
        file.Write(pcm);
    }

    private static (short[] Samples, int Rate) ReadSamples(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var samples = new short[(bytes.Length - 44) / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(44 + i * 2));
        return (samples, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24)));
    }

    /// <summary>Goertzel power of one frequency over the whole signal.</summary>
    private static double Power((short[] Samples, int Rate) audio, double frequency)
    {
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / audio.Rate);
        double previous = 0, before = 0;
        foreach (var sample in audio.Samples)
            (previous, before) = (sample + coefficient * previous - before, previous);
        return previous * previous + before * before - coefficient * previous * before;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
