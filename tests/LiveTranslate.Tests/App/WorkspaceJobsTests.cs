/*
 * Drives the App's MainViewModel through the same commands the window binds, with each test
 * getting its own AppHarness from StandInEnvironment.RunAsync. OpenAsync builds a view-model over
 * the harness's settings and data paths and waits until its saved configuration has loaded.
 * OpenDomainAsync also signs in, switches to the domain mode, creates a new profile and sets a
 * vi→en pair. Persistence is checked in one of two ways: shut down and open a second view-model
 * over the same paths, or reopen the configuration panel and read the values back. The transcript
 * tests write to a SessionTranscriptStore directly and poll until the changes appear on the
 * view-model.
 */
using System.Text;
using LiveTranslate.App;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.App.Views;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.Tests.App;

/// <summary>
/// Languages, domain profiles (glossary import, custom corrections) and transcript export through
/// the App's view-model commands, built by the start's method against
/// the in-process stand-in, with the window's pickers replaced by fakes.
/// </summary>
[Collection("App service roots")]
public sealed class WorkspaceJobsTests
{
    [Fact]
    public Task SavedLanguageOutputShowsARouteThatANewModelReadsBack() => RunAsync(async app =>
    {
        var model = await app.OpenAsync();
        // The tab is selected by its displayed title. AddLanguageOutputCommand must leave exactly
        // one draft, because Single below throws on any other count.
        model.SelectSettingsTabCommand.Execute("Ngôn ngữ");
        model.AddLanguageOutputCommand.Execute(null);
        // The language has to be among the offered targets before it can be set on the draft.
        Assert.Contains("Tiếng Nhật", model.TargetLanguages);
        model.LanguageDrafts.Single().Language = "Tiếng Nhật";
        // Saving turns the draft into a route at once, but the configuration file is written
        // separately.
        model.SaveLanguageSettingsCommand.Execute(null);
        Assert.Equal("Tiếng Nhật", Assert.Single(model.Routes).Language);
        // Awaiting the write before shutdown makes sure the second view-model reads the saved file
        // and not the state from before the write.
        await model.ConfigurationWriteCompletion;
        await model.ShutdownApplicationAsync();

        // This model shares the harness's settings and paths with the first, so its route can only
        // have come from the saved configuration.
        var reopened = await app.OpenAsync();
        Assert.Equal("Tiếng Nhật", Assert.Single(reopened.Routes).Language);
    });

    [Fact]
    public Task GlossaryCsvImportedIntoADomainIsSavedToTheWorkspace() => RunAsync(async app =>
    {
        // The CSV has a header and two data rows. GlossaryPicker returns it when the import
        // command asks for a glossary, and both rows must validate.
        var model = await app.OpenDomainAsync("source,target\nvận đơn,bill of lading\nhải quan,customs\n");
        await model.PickDomainGlossaryImportCommand.ExecuteAsync(null);
        Assert.Equal(2, model.DomainImportValidRows.Count);
        // Confirming moves the valid rows into the profile. A successful save closes the domain
        // panel; ErrorAlertTitle is the assert message, so a failed save shows its reason.
        model.ConfirmDomainGlossaryImportCommand.Execute(null);
        await model.SaveDomainProfileCommand.ExecuteAsync(null);
        Assert.False(model.IsDomainConfigurationOpen, model.ErrorAlertTitle);

        // Reopening the panel reloads the saved profile. The entries must come back in the order
        // the CSV listed them.
        await model.OpenTranslationModelConfigurationCommand.ExecuteAsync(null);
        Assert.Equal([("vận đơn", "bill of lading"), ("hải quan", "customs")],
            model.DomainGlossaryEntries.Select(entry => (entry.Source, entry.Target)));
    });

    [Fact]
    public Task CustomCorrectionStaysInTheSavedDomainPreferences() => RunAsync(async app =>
    {
        var model = await app.OpenDomainAsync(null);
        // The corrections panel adds to the view-model's option list, as the add dialog does.
        var panel = new TranslationCorrectionsView { Options = model.DomainCorrectionOptions };
        // TryAddCorrection reports failure through its out message, which becomes the assert text.
        Assert.True(panel.TryAddCorrection("Tiền tệ", "Giữ nguyên ký hiệu VND.", out var error), error);
        await model.SaveDomainProfileCommand.ExecuteAsync(null);
        Assert.False(model.IsDomainConfigurationOpen, model.ErrorAlertTitle);

        await model.OpenTranslationModelConfigurationCommand.ExecuteAsync(null);
        // After the reload exactly one option is custom, and it keeps its title and guidance and
        // stays enabled.
        var custom = Assert.Single(model.DomainCorrectionOptions, option => option.IsCustom);
        Assert.Equal(("Tiền tệ", "Giữ nguyên ký hiệu VND.", true), (custom.Title, custom.Guidance, custom.IsEnabled));
    });

    [Fact]
    public Task TranscriptExportWritesTheStoredTextThroughTheDestination() => RunAsync(async app =>
    {
        var store = new SessionTranscriptStore();
        // The export file sits under the harness's data root, so the test can read back what was
        // written.
        var destination = new FileExportDestination(Path.Combine(app.Paths.Root, "export.txt"));
        var model = await app.OpenAsync(store, destination);
        // Session 1 is begun before any events are applied to it. Two final replacements follow:
        // one with source-side text at 1 s and one with English text at 2 s.
        store.Begin(1, DateTimeOffset.UtcNow);
        store.Apply(new SessionTranscriptEvent(1, Guid.NewGuid(), "source", true, "Xin chào quý vị.", "vi", "s-1",
            1, TranscriptMutation.Replace, TranscriptSegmentState.Final, TimeSpan.FromSeconds(1)));
        store.Apply(new SessionTranscriptEvent(1, Guid.NewGuid(), "en", false, "Hello everyone.", "en", "t-1",
            1, TranscriptMutation.Replace, TranscriptSegmentState.Final, TimeSpan.FromSeconds(2)));
        // Store changes reach the view-model through the UI dispatcher.
        while (!model.ExportTranscriptTextCommand.CanExecute(null)) await Task.Delay(10);
        // The command writes through FileExportDestination and then sets the status message
        // checked below.
        await model.ExportTranscriptTextCommand.ExecuteAsync(null);

        var text = await File.ReadAllTextAsync(destination.Path);
        Assert.Contains("Xin chào quý vị.", text);
        Assert.Contains("Hello everyone.", text);
        Assert.Equal("Đã xuất văn bản của phiên dịch hiện tại.", model.StatusMessage);
    });

    [Fact]
    public Task TranscriptSearchCountsAndHighlightsAMatchWrittenInAnotherComposition() => RunAsync(async app =>
    {
        var store = new SessionTranscriptStore();
        var model = await app.OpenAsync(store);
        store.Begin(1, DateTimeOffset.UtcNow);
        store.Apply(new SessionTranscriptEvent(1, Guid.NewGuid(), "source", true, "Một ly café", "vi", "s-1",
            1, TranscriptMutation.Replace, TranscriptSegmentState.Final, TimeSpan.FromSeconds(1)));
        while (model.TranscriptSourceSegments.Count == 0) await Task.Delay(10);

        // The query spells é as e and a combining acute accent, one character longer than the match.
        model.TranscriptSearch = "cafe\u0301";

        // The query is NFD but the stored text is NFC, and the match still succeeds. The segment
        // is split around the stored spelling ("café", four characters), not around the
        // five-character query, and the search counts one result.
        var segment = Assert.Single(model.TranscriptSourceSegments);
        Assert.Equal(("Một ly ", "café", ""), (segment.BeforeMatch, segment.MatchText, segment.AfterMatch));
        Assert.Equal(1, model.TranscriptSearchResultCount);
    });

    [Fact]
    public Task DomainMemorySearchKeepsWorkingAfterTheMemoryShrinksBelowTheDelayedSize() => RunAsync(async app =>
    {
        var model = await app.OpenDomainAsync(null);
        // 500 entries are added. RemoveAt below brings the count to 499, and searches set both
        // before and after the removal must still update VisibleDomainMemory.
        for (var index = 0; index < 500; index++)
            model.DomainMemory.Add(new DomainTranslationMemoryEntry(Guid.NewGuid(), $"nguồn {index}", $"target {index}", "en"));
        // The filter is set to every language so the "en" entries are not hidden.
        model.DomainMemoryLanguageFilter = "Tất cả ngôn ngữ";
        model.DomainMemorySearch = "nguồn";
        model.DomainMemory.RemoveAt(0);

        // Two searches in a row: only the last must take effect. "nguồn 12" also matches entries
        // 120 to 129, but entry 12 was added first, so it leads the visible list.
        model.DomainMemorySearch = "nguồn 1";
        model.DomainMemorySearch = "nguồn 12";
        Assert.Equal("nguồn 12", model.VisibleDomainMemory.First().Source);
    });

    /// <summary>
    /// FileExportDestination writes the document to its fixed path through TranscriptExportFile and
    /// reports that the save succeeded.
    /// </summary>
    private sealed class FileExportDestination(string path) : ITranscriptExportDestination
    {
        public string Path => path;

        public async Task<bool> SaveAsync(TranscriptExportDocument document, TranscriptExportFormat format, CancellationToken cancellationToken)
        {
            await TranscriptExportFile.WriteAsync(path, document, format);
            return true;
        }
    }

    /// <summary>
    /// GlossaryPicker returns null for a script request. For a glossary request it returns the CSV
    /// as UTF-8 bytes named glossary.csv, or null when it was built without a CSV.
    /// </summary>
    private sealed class GlossaryPicker(string? csv) : ITranslationFilePicker
    {
        public Task<PickedTranslationFile?> PickScriptAsync(CancellationToken cancellationToken = default) => Task.FromResult<PickedTranslationFile?>(null);

        public Task<PickedTranslationFile?> PickGlossaryAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(csv is null ? null : new PickedTranslationFile("glossary.csv", Encoding.UTF8.GetBytes(csv)));
    }

    private sealed class AppHarness(DesktopSettings settings, LiveTranslateDataPaths paths)
    {
        public LiveTranslateDataPaths Paths => paths;

        /// <summary>The view-model as the App builds it, once its saved configuration has loaded.</summary>
        public async Task<MainViewModel> OpenAsync(SessionTranscriptStore? store = null,
            ITranscriptExportDestination? export = null, ITranslationFilePicker? picker = null)
        {
            // StandInEnvironment.Open passes the optional fakes through to the view-model.
            // Configuration loads asynchronously, so the harness polls every 10 ms until
            // IsConfigurationLoading clears.
            var model = StandInEnvironment.Open(settings, paths, export, picker, store);
            while (model.IsConfigurationLoading) await Task.Delay(10);
            return model;
        }

        /// <summary>Alice (paid, so she may change mode) signed in, on a new vi→en domain profile.</summary>
        public async Task<MainViewModel> OpenDomainAsync(string? glossaryCsv)
        {
            var model = await OpenAsync(picker: new GlossaryPicker(glossaryCsv));
            // The mode change below comes after sign-in.
            await StandInEnvironment.SignInAsync(model, "alice");
            // Single throws unless the domain mode is offered exactly once.
            model.SelectedTranslationModel = model.TranslationModels.Single(option => option.Id == TranslationModes.Domain);
            await model.OpenTranslationModelConfigurationCommand.ExecuteAsync(null);
            Assert.True(model.IsDomainConfigurationOpen);
            // A new profile is created and its rename confirmed with the name it was given, before
            // the language pair is set on it.
            model.NewDomainProfileCommand.Execute(null);
            await model.ConfirmRenameDomainProfileCommand.ExecuteAsync(null);
            model.DomainSourceLanguage = "vi";
            model.DomainNewTargetLanguage = "en";
            return model;
        }
    }

    private static async Task RunAsync(Func<AppHarness, Task> body)
    {
        // Each test runs with the "lt-workspace-" prefix and a 30-second span. The callback's
        // third argument is unused, and every run wraps its settings and paths in a new
        // AppHarness.
        await StandInEnvironment.RunAsync("lt-workspace-", TimeSpan.FromSeconds(30),
            (settings, paths, _) => body(new AppHarness(settings, paths)));
    }
}
