namespace LiveTranslate.Tests.App;

/// <summary>Audio devices that come while the App runs, through the App's view-model and the WAV stand-in.</summary>
[Collection("App service roots")]
public sealed class AudioDeviceMonitorTests
{
    [Fact]
    public Task WavAddedWhileRunningAppearsInTheOpenSourceChooser() =>
        StandInEnvironment.RunAsync("lt-devices-", TimeSpan.FromSeconds(30), async (settings, paths, token) =>
        {
            var model = StandInEnvironment.Open(settings, paths);
            await StandInEnvironment.SignInAsync(model, "alice");
            await model.OpenAudioInputChooserCommand.ExecuteAsync(null);
            Assert.Empty(model.AudioInputChoices);

            StandInEnvironment.WriteWav(Path.Combine(paths.Root, "audio-devices", "inputs", "Desk.wav"),
                TimeSpan.FromSeconds(1), _ => 0);
            // What the main window's timer does while the chooser is open.
            while (!model.AudioInputChoices.Any(choice => choice.Name == "Desk (WAV)"))
                await Task.WhenAll(model.RefreshAudioInputActivityAsync(), Task.Delay(100, token));
        });
}
