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
        model.SelectedTranslationModel = model.TranslationModels.Single(option => option.Id == TranslationModes.Domain);
        await model.OpenTranslationModelConfigurationCommand.ExecuteAsync(null);
        model.NewDomainProfileCommand.Execute(null);
        await model.ConfirmRenameDomainProfileCommand.ExecuteAsync(null);
        model.DomainSourceLanguage = "vi";
        model.DomainNewTargetLanguage = "en";
        await model.SaveDomainProfileCommand.ExecuteAsync(null);
        Assert.False(model.IsDomainConfigurationOpen, model.ErrorAlertTitle);
        await RunSessionAsync(model, token);

        // The stand-in's contextual translation names the target language; its speech is tones.
        Assert.Contains(store.Snapshot.Translations, stream => stream.Segments.Any(segment => segment.Text.StartsWith("[en] ")));
        var output = Directory.GetFiles(Path.Combine(paths.Root, "audio-devices", "outputs"), "*.wav", SearchOption.AllDirectories);
        var bytes = File.ReadAllBytes(Assert.Single(output));
        Assert.Contains(Enumerable.Range(0, (bytes.Length - 44) / 2), i => Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(44 + i * 2))) > 1000);
    });

    [Fact]
    public Task RecordingIsListedRenamedAndDeletedFromTheArchivePage() => RunAsync(async (model, _, _, token) =>
    {
        await RunSessionAsync(model, token);
        await model.OpenRecordingsCommand.ExecuteAsync(null);
        var item = Assert.Single(model.RecordingArchives);
        Assert.True(Directory.Exists(item.DirectoryPath));

        model.RenameLocalRecordingCommand.Execute(item);
        model.RecordingListRenameText = "Hội thảo sáng";
        await model.ConfirmRecordingListRenameCommand.ExecuteAsync(null);
        Assert.Equal("Hội thảo sáng", item.Ui.DisplayName);

        model.RequestDeleteLocalRecordingCommand.Execute(item);
        await model.ConfirmRecordingListDeleteCommand.ExecuteAsync(null);
        Assert.Empty(model.RecordingArchives);
        Assert.False(Directory.Exists(item.DirectoryPath));
    });

    /// <summary>One output routed to the first speaker, start, half a second of the WAV input, stop (which drains the speech).</summary>
    private static async Task RunSessionAsync(MainViewModel model, CancellationToken token)
    {
        model.SelectedMicrophone = Assert.Single(model.Microphones);
        model.SelectSettingsTabCommand.Execute("Ngôn ngữ");
        if (model.Routes.Count == 0) model.AddLanguageOutputCommand.Execute(null);
        model.SaveLanguageSettingsCommand.Execute(null);
        model.EditRouteCommand.Execute(Assert.Single(model.Routes));
        model.DraftEndpoint = model.Speakers.First();
        model.SaveEditorCommand.Execute(null);
        model.CloseSettingsModalCommand.Execute(null);
        await model.StartCommand.ExecuteAsync(null);
        await (model.ConfirmStartCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.True(model.IsRunning, string.Join(" | ", model.PreflightIssues.Select(issue => issue.Message).Append(model.StatusMessage)));
        await Task.Delay(TimeSpan.FromSeconds(0.5), token);
        model.RequestStopCommand.Execute(null);
        await model.ConfirmStopCommand.ExecuteAsync(null);
    }

    private static async Task RunAsync(Func<MainViewModel, SessionTranscriptStore, LiveTranslateDataPaths, CancellationToken, Task> body)
    {
        await StandInEnvironment.RunAsync("lt-session-", TimeSpan.FromSeconds(40), async (settings, paths, token) =>
        {
            var store = new SessionTranscriptStore();
            var model = StandInEnvironment.Open(settings, paths, store: store);
            while (model.IsConfigurationLoading) await Task.Delay(10);
            await StandInEnvironment.SignInAsync(model, "alice");
            await body(model, store, paths, token);
        }, (paths, _) => StandInEnvironment.WriteWav(Path.Combine(paths.Root, "audio-devices", "inputs", "Presenter.wav"),
            // One half-second burst of a 500 Hz tone (one spoken turn), then silence.
            TimeSpan.FromSeconds(8), i => i < 24_000 ? 12_000 * Math.Sin(2 * Math.PI * 500 * i / 48_000) : 0));
    }
}
