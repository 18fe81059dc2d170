using System.Runtime.InteropServices;
using LiveTranslate.App;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Tests.ChromeBridge;

namespace LiveTranslate.Tests.App;

/// <summary>
/// A Chrome tab as the input of a paid session, through the App's view-model: the bridge opened by
/// the signed-in App for the native host's bootstrap pipe, the tab shared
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

    private static async Task RunAsync(DesktopSettings settings, LiveTranslateDataPaths paths, CancellationToken cancellationToken)
    {
        var model = StandInEnvironment.Open(settings, paths);
        await StandInEnvironment.SignInAsync(model, "alice");
        StandInEnvironment.RouteToFirstSpeaker(model);

        // Away from Windows the signed-in App opens the bridge for the native host by itself.
        await using var extension = await StandInEnvironment.ConnectExtensionAsync(model, cancellationToken);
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
        await StandInEnvironment.StartAsync(model);
        Assert.Equal("CONSUMER_STARTED", (await extension.ReceiveAsync()).GetProperty("type").GetString());
        while (model.MicrophoneLevel <= 0) await Task.Delay(50, cancellationToken);
        Assert.Equal("Lecture", model.SessionMicrophoneName);

        model.RequestStopCommand.Execute(null);
        var stopping = model.ConfirmStopCommand.ExecuteAsync(null);
        pumping.Cancel();
        await pump;
        Assert.Equal(streamId, await extension.ConfirmStopAsync());
        await stopping;
    }
}
