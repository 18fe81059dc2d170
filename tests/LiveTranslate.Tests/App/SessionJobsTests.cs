using System.Buffers.Binary;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.Tests.App;

/// <summary>
/// A domain (contextual) session and the recordings archive, through the App's view-model built as
/// the start's method builds it, against the in-process stand-in.
/// </summary>
[Collection("App service roots")]
public sealed class SessionJobsTests
{
    [Theory]
    [InlineData(AiProvider.Google)]
    [InlineData(AiProvider.OpenAI)]
    public Task DomainSessionSpeaksTheContextualTranslationIntoTheWavOutput(AiProvider provider) => RunAsync(async (model, store, paths, token) =>
    {
        model.SelectedAiProvider = provider;
        // Domain profile setup goes in this order: pick the Domain model, open its configuration,
        // create a profile, accept the rename, set vi to en, save.
        model.SelectedTranslationModel = model.TranslationModels.Single(option => option.Id == TranslationModes.Domain);
        await model.OpenTranslationModelConfigurationCommand.ExecuteAsync(null);
        model.NewDomainProfileCommand.Execute(null);
        await model.ConfirmRenameDomainProfileCommand.ExecuteAsync(null);
        model.DomainSourceLanguage = "vi";
        model.DomainNewTargetLanguage = "en";
        await model.SaveDomainProfileCommand.ExecuteAsync(null);
        // Saving closes the configuration. If it stays open, the alert title explains why.
        Assert.False(model.IsDomainConfigurationOpen, model.ErrorAlertTitle);
        await RunSessionAsync(model, token);

        // The stand-in's contextual translation names the target language; its speech is tones.
        Assert.Contains(store.Snapshot.Translations, stream => stream.Segments.Any(segment => segment.Text.StartsWith("[en] ")));
        var output = Directory.GetFiles(Path.Combine(paths.Root, "audio-devices", "outputs"), "*.wav", SearchOption.AllDirectories);
        var bytes = File.ReadAllBytes(Assert.Single(output));
        // The search skips the 44-byte header. A sample above 1000 in magnitude shows the speech
        // was written as audible sound, not silence.
        Assert.Contains(Enumerable.Range(0, (bytes.Length - 44) / 2), i => Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(44 + i * 2))) > 1000);
    });

    [Fact]
    public Task RecordingIsListedRenamedAndDeletedFromTheArchivePage() => RunAsync(async (model, _, _, token) =>
    {
        await RunSessionAsync(model, token);
        await model.OpenRecordingsCommand.ExecuteAsync(null);
        var item = Assert.Single(model.RecordingArchives);
        // Each archive item points at a folder on disk, which deleting must remove.
        Assert.True(Directory.Exists(item.DirectoryPath));

        model.RenameLocalRecordingCommand.Execute(item);
        model.RecordingListRenameText = "Hội thảo sáng";
        await model.ConfirmRecordingListRenameCommand.ExecuteAsync(null);
        // The new name must reach the item's displayed name, not just the rename field.
        Assert.Equal("Hội thảo sáng", item.Ui.DisplayName);

        model.RequestDeleteLocalRecordingCommand.Execute(item);
        await model.ConfirmRecordingListDeleteCommand.ExecuteAsync(null);
        Assert.Empty(model.RecordingArchives);
        Assert.False(Directory.Exists(item.DirectoryPath));
    });

    [Fact]
    public Task ReviewPlaysTheRecordingIntoTheChosenOutput() => RunAsync(async (model, _, paths, token) =>
    {
        await RunSessionAsync(model, token);
        var outputs = Path.Combine(paths.Root, "audio-devices", "outputs");
        // Output files are listed before playback so that Except below finds only the file the
        // review wrote.
        var before = Directory.GetFiles(outputs, "*.wav", SearchOption.AllDirectories);
        await model.OpenRecordingsCommand.ExecuteAsync(null);
        await model.OpenRecordingReviewCommand.ExecuteAsync(Assert.Single(model.RecordingArchives));
        model.RecordingReviewOutputDevice = model.Speakers.First();
        // Only the source track plays, so the output carries exactly the recorded input.
        foreach (var track in model.RecordingReviewTracks) track.IsEnabled = track.IsSource;
        // The source track must hold exactly one clip; its file is the reference for the played
        // sound.
        var clip = Assert.Single(model.RecordingReviewTracks.Single(track => track.IsSource).Clips);
        await model.PlayPauseRecordingReviewCommand.ExecuteAsync(null);
        Assert.True(model.IsReviewPlaying, model.ErrorAlertTitle);
        var moved = 0d;
        // Polls every 50 ms and keeps the furthest position seen, because the position may reset
        // once playback ends.
        while (model.IsReviewPlaying) { moved = Math.Max(moved, model.RecordingReviewPositionSeconds); await Task.Delay(50, token); }
        Assert.Equal("Đã phát xong bản ghi.", model.RecordingReviewMessage);
        Assert.True(moved > 0.2, $"position reached {moved} s");

        // The clip is resampled to the output's 48 kHz, so its sound is compared: where it is
        // audible (first to last sample above 0.01), its peak and its RMS.
        static (double Seconds, double Peak, double Rms) Sound(string path)
        {
            // AudioFileReader yields 4-byte float samples, so Length / 4 is the sample count
            // across all channels.
            using var reader = new NAudio.Wave.AudioFileReader(path);
            var channels = reader.WaveFormat.Channels;
            var samples = new float[reader.Length / 4];
            // Keeping every channels-th sample leaves the first channel only, so mono and stereo
            // files compare alike.
            var left = samples.Take(reader.Read(samples, 0, samples.Length)).Where((_, i) => i % channels == 0).ToArray();
            var first = Array.FindIndex(left, value => Math.Abs(value) > 0.01f);
            // If no sample exceeds 0.01, first is -1 and building the range throws, which fails
            // the test. For the 24,000-sample burst at 48 kHz, Seconds comes to about 0.5.
            var audible = left[first..(Array.FindLastIndex(left, value => Math.Abs(value) > 0.01f) + 1)];
            return ((double)audible.Length / reader.WaveFormat.SampleRate, audible.Max(Math.Abs),
                Math.Sqrt(audible.Average(value => (double)value * value)));
        }
        var played = Sound(Assert.Single(Directory.GetFiles(outputs, "*.wav", SearchOption.AllDirectories).Except(before)));
        var recorded = Sound(clip.Path);
        Assert.True(recorded.Seconds > 0.2, $"recorded {recorded}");
        // Duration must agree within 20 ms, and peak and RMS within 5 % of the recording.
        Assert.True(Math.Abs(played.Seconds - recorded.Seconds) < 0.02 && Math.Abs(played.Peak / recorded.Peak - 1) < 0.05
            && Math.Abs(played.Rms / recorded.Rms - 1) < 0.05, $"played {played}, recorded {recorded}");
    });

    /// <summary>One output routed to the first speaker, start, half a second of the WAV input, stop (which drains the speech).</summary>
    private static async Task RunSessionAsync(MainViewModel model, CancellationToken token)
    {
        model.SelectedMicrophone = Assert.Single(model.Microphones);
        StandInEnvironment.RouteToFirstSpeaker(model);
        await StandInEnvironment.StartAsync(model);
        // Half a second covers the 24,000-sample burst at 48 kHz, one spoken turn. Stopping then
        // drains the speech.
        await Task.Delay(TimeSpan.FromSeconds(0.5), token);
        model.RequestStopCommand.Execute(null);
        await model.ConfirmStopCommand.ExecuteAsync(null);
    }

    private static async Task RunAsync(Func<MainViewModel, SessionTranscriptStore, LiveTranslateDataPaths, CancellationToken, Task> body)
    {
        await StandInEnvironment.RunAsync("lt-session-", TimeSpan.FromSeconds(40), async (settings, paths, token) =>
        {
            var store = new SessionTranscriptStore();
            // The test keeps its own store so assertions can read the transcript the session
            // wrote.
            var model = StandInEnvironment.Open(settings, paths, store: store);
            while (model.IsConfigurationLoading) await Task.Delay(10);
            await StandInEnvironment.SignInAsync(model, "alice");
            await body(model, store, paths, token);
        }, (paths, _) => StandInEnvironment.WriteWav(Path.Combine(paths.Root, "audio-devices", "inputs", "Presenter.wav"),
            // One half-second burst of a 500 Hz tone (one spoken turn), then silence.
            TimeSpan.FromSeconds(8), i => i < 24_000 ? 12_000 * Math.Sin(2 * Math.PI * 500 * i / 48_000) : 0));
    }
}
