using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Avalonia.Headless;
using LiveTranslate.App;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.StandIn;
using LiveTranslate.Stubs.Desktop;
using LiveTranslate.Tests.ChromeBridge;

namespace LiveTranslate.Tests.App;

/// <summary>
/// A Chrome tab as the input of a paid session, through the App's view-model: the bridge opened and
/// paired from the App (pairing code; the bootstrap pipe is left to the bridge tests), the tab shared
/// by a tiny extension on loopback, chosen in the audio-source chooser, then heard by the session.
/// </summary>
[Collection("App service roots")]
public sealed class ChromeTabTests
{
    [Fact]
    public async Task SharedChromeTabIsChosenInTheChooserAndFeedsTheSessionLevel()
    {
        await StandInEnvironment.RunAsync("lt-chrome-", TimeSpan.FromSeconds(40),
            (settings, paths, token) => RunAsync(settings, paths, token));
    }

    private static async Task<bool> RunAsync(DesktopSettings settings, LiveTranslateDataPaths paths, CancellationToken cancellationToken)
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
            _ => Secret("chrome"), new ChromeBridgeOptions(Port: 0), null, null, false, null, null);
        model.LoginUsername = "alice";
        model.LoginPassword = "alice-password";
        await model.SubmitLoginCommand.ExecuteAsync(null);
        Assert.False(model.IsLoginVisible, model.LoginMessage);
        model.SelectSettingsTabCommand.Execute("Ngôn ngữ");
        model.AddLanguageOutputCommand.Execute(null);
        model.SaveLanguageSettingsCommand.Execute(null);
        model.EditRouteCommand.Execute(Assert.Single(model.Routes));
        model.DraftEndpoint = model.Speakers.First();
        model.SaveEditorCommand.Execute(null);
        model.CloseSettingsModalCommand.Execute(null);

        // Pairing: the App opens the bridge and shows a code; the extension pairs with it and shares a tab.
        await model.OpenChromeBridgeCommand.ExecuteAsync(null);
        await using var extension = await FakeExtension.ConnectAsync(model.ChromeBridgePort!.Value);
        Assert.Equal("PAIRED", (await extension.HandshakeAsync(model.ChromePairingCode)).GetProperty("type").GetString());
        Assert.Equal("AUTH_OK", (await extension.ReceiveAsync()).GetProperty("type").GetString());
        // "Chia sẻ âm thanh tab này" in the popup: a user-initiated share the App did not request.
        await extension.SendAsync(new
        {
            type = "START_STREAM", userInitiated = true, browserInstanceId = Guid.NewGuid(), windowId = 1, tabId = 7,
            tabNonce = Guid.NewGuid(), title = "Lecture", captureSessionId = Guid.NewGuid(),
        });
        var streamId = (await extension.ReceiveAsync()).GetProperty("streamId").GetGuid();
        await extension.SendAsync(new
        {
            type = "STREAM_CONFIG", streamId, trackLive = true, audioContextState = "running",
            format = new { encoding = 1, sampleRate = 48_000, channels = 1 },
        });
        Assert.Equal("STREAM_READY", (await extension.ReceiveAsync()).GetProperty("type").GetString());
        Assert.True(model.IsChromeExtensionPaired);

        // The tab in the chooser's Chrome group, chosen as the input.
        await model.OpenAudioInputChooserCommand.ExecuteAsync(null);
        model.SelectedAudioInputGroup = model.AudioInputGroups.Single(group => group.Type == AudioInputSourceType.ChromeTab);
        await model.AudioInputDiscoveryCompletion;
        model.DraftAudioInputChoice = Assert.Single(model.AudioInputChoices, choice => choice.Name == "Lecture");
        model.ConfirmAudioInputChoiceCommand.Execute(null);
        Assert.Equal(AudioInputSourceType.ChromeTab, model.SelectedAudioInputSource.Type);

        // Quarter-scale 20 ms packets, as the offscreen document sends them, while the session runs.
        using var pumping = new CancellationTokenSource();
        var pcm = MemoryMarshal.AsBytes(Enumerable.Repeat(0.25f, 960).ToArray().AsSpan()).ToArray();
        var pump = Task.Run(async () =>
        {
            for (long sequence = 0; !pumping.IsCancellationRequested; sequence++)
            {
                await extension.SendAudioAsync(streamId, 1, sequence, pcm, 960);
                await Task.Delay(20, CancellationToken.None);
            }
        }, CancellationToken.None);
        await model.StartCommand.ExecuteAsync(null);
        await (model.ConfirmStartCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.True(model.IsRunning, string.Join(" | ", model.PreflightIssues.Select(issue => issue.Message)));
        Assert.Equal("CONSUMER_STARTED", (await extension.ReceiveAsync()).GetProperty("type").GetString());
        while (model.MicrophoneLevel <= 0) await Task.Delay(50, cancellationToken);
        Assert.Equal("Lecture", model.SessionMicrophoneName);

        model.RequestStopCommand.Execute(null);
        var stopping = model.ConfirmStopCommand.ExecuteAsync(null);
        pumping.Cancel();
        await pump;
        Assert.Equal(streamId, await extension.ConfirmStopAsync());
        await stopping;
        await model.ShutdownApplicationAsync();
        return true;
    }
}
