using System.Buffers.Binary;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.App;

/// <summary>
/// ServiceEndpoints, DesktopAudio, AppRuntime, the Chrome bootstrap pipe and the stand-in's
/// accounts are process-wide: tests that use them run in this collection, alone, and put them back.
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
        await StandInEnvironment.RunAsync("lt-paid-", TimeSpan.FromSeconds(30), async (settings, paths, token) =>
        {
            var outputs = Path.Combine(paths.Root, "audio-devices", "outputs");
            var model = StandInEnvironment.Open(settings, paths);
            await StandInEnvironment.SignInAsync(model, "alice");
            await RunSessionAsync(model, provider, token);
            var samples = ReadSamples(Assert.Single(Directory.GetFiles(outputs, "*.wav", SearchOption.AllDirectories)));
            // The stand-in's "translation" is the received audio resampled; the tone must come back.
            Assert.True(Power(samples, ToneHz) > 10 * Power(samples, 2 * ToneHz + 130), "no tone in the output");
        }, (paths, _) => StandInEnvironment.WriteWav(Path.Combine(paths.Root, "audio-devices", "inputs", "Presenter.wav"),
            // Half-second bursts of the tone between quarter-second pauses.
            TimeSpan.FromSeconds(8), i => i % 36_000 < 24_000 ? 12_000 * Math.Sin(2 * Math.PI * ToneHz * i / 48_000) : 0));
    }

    /// <summary>One output, a few seconds of session, stop, close.</summary>
    private static async Task RunSessionAsync(MainViewModel model, AiProvider provider, CancellationToken cancellationToken)
    {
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
}
