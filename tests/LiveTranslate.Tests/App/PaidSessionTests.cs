using System.Buffers.Binary;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.StandIn;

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
            await StartAsync(model, provider);
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            model.RequestStopCommand.Execute(null);
            await model.ConfirmStopCommand.ExecuteAsync(null);
            await model.ShutdownApplicationAsync();
            var samples = ReadSamples(Assert.Single(Directory.GetFiles(outputs, "*.wav", SearchOption.AllDirectories)));
            // The stand-in's "translation" is the received audio resampled; the tone must come back.
            Assert.True(Power(samples, ToneHz) > 10 * Power(samples, 2 * ToneHz + 130), "no tone in the output");
        }, WriteTone);
    }

    [Fact]
    public Task PaidTimeRunningOutEndsTheSessionByItself() =>
        StandInEnvironment.RunAsync("lt-expiry-", TimeSpan.FromSeconds(30), async (settings, paths, token) =>
        {
            BackendStandIn.Accounts.SetPaid("alice@standin.test", TimeSpan.FromSeconds(3));
            var model = StandInEnvironment.Open(settings, paths);
            await StandInEnvironment.SignInAsync(model, "alice");
            await StartAsync(model, AiProvider.OpenAI);
            // The expiry step tells the user once the session has stopped and the entitlement is read again.
            while (!model.IsErrorAlertOpen) await Task.Delay(100, token);
            Assert.Equal((false, "Đã hết thời gian dịch", "Đã hết hạn", "00:00:00"),
                (model.IsRunning, model.ErrorAlertTitle, model.EntitlementStatusLabel, model.EntitlementRemainingLabel));
        }, WriteTone);

    /// <summary>Half-second bursts of the tone between quarter-second pauses, 8 s.</summary>
    private static void WriteTone(LiveTranslateDataPaths paths, string _) =>
        StandInEnvironment.WriteWav(Path.Combine(paths.Root, "audio-devices", "inputs", "Presenter.wav"),
            TimeSpan.FromSeconds(8), i => i % 36_000 < 24_000 ? 12_000 * Math.Sin(2 * Math.PI * ToneHz * i / 48_000) : 0);

    /// <summary>One output on the first speaker, then the start and its checks.</summary>
    private static async Task StartAsync(MainViewModel model, AiProvider provider)
    {
        model.SelectedAiProvider = provider;
        model.SelectedMicrophone = Assert.Single(model.Microphones);
        StandInEnvironment.RouteToFirstSpeaker(model);
        await StandInEnvironment.StartAsync(model);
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
