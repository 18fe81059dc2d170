using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

/// <summary>
/// --capture-ui FOLDER: after the presentation stages, runs every capture and verification script
/// against the window and its view-model, one after another, writing into FOLDER. A script passes
/// when it returns and fails when it throws; the run goes on after a failure. Each result goes to
/// the diagnostic log and to summary.txt in FOLDER, then the App shuts down (exit code 1 when a
/// script failed). Without a folder after --capture-ui only the stages run.
/// </summary>
internal static class UiCaptureRunner
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model)
    {
        var arguments = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(arguments, "--capture-ui");
        if (index < 0 || index + 1 >= arguments.Length || arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return;
        }
        var folder = Path.GetFullPath(arguments[index + 1]);
        Directory.CreateDirectory(folder);
        // The two verifications that take a list write their passes into it; TranscriptUiCapture
        // writes under the working directory, which is the folder while it runs.
        var checks = new List<string>();
        (string Name, Func<Task> Run)[] scripts =
        [
            (nameof(AiProviderSettingsCapture), () => AiProviderSettingsCapture.RunAsync(window, model, folder)),
            (nameof(AudioDiagnosticsResizeCapture), () => AudioDiagnosticsResizeCapture.RunAsync(window, model, folder)),
            (nameof(AudioHealthCapture), () => AudioHealthCapture.RunAsync(window, model, folder)),
            (nameof(AudioSourcePresentationCapture), () => AudioSourcePresentationCapture.RunAsync(window, model, folder)),
            (nameof(AudioSourceSelectionCapture), () => AudioSourceSelectionCapture.RunAsync(window, model, folder)),
            (nameof(ChromeAudioHealthCapture), () => ChromeAudioHealthCapture.RunAsync(window, model, folder)),
            (nameof(ChromeOriginalAudioCapture), () => ChromeOriginalAudioCapture.RunAsync(window, model, folder)),
            (nameof(HeaderDragVerification), () => HeaderDragVerification.RunAsync(window, model, folder)),
            (nameof(HomeLayoutCapture), () => HomeLayoutCapture.RunAsync(window, model, folder)),
            (nameof(LanguagePickerVerification), () => LanguagePickerVerification.RunAsync(window, model, checks)),
            (nameof(LiveLayoutCapture), () => LiveLayoutCapture.RunAsync(window, model, folder)),
            (nameof(LiveSourceHeaderCapture), () => LiveSourceHeaderCapture.RunAsync(window, model, folder)),
            (nameof(ModalScrollCapture), () => ModalScrollCapture.RunAsync(window, model, folder)),
            (nameof(OutputDragVerification), () => OutputDragVerification.RunAsync(window, model, checks)),
            (nameof(PresentationLayoutCapture), () => PresentationLayoutCapture.RunAsync(model, folder)),
            (nameof(RecordingSourceCapture), () => RecordingSourceCapture.RunAsync(window, model, folder)),
            (nameof(ReleaseHighlightsCapture), () => ReleaseHighlightsCapture.RunAsync(window, model, folder)),
            (nameof(TranscriptUiCapture), async () =>
            {
                var directory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = folder;
                try { await TranscriptUiCapture.RunAsync(window, model); }
                finally { Environment.CurrentDirectory = directory; }
            }),
            (nameof(TranslationCorrectionsCapture), () => TranslationCorrectionsCapture.RunAsync(window, model, folder)),
            (nameof(UnsavedBackdropCapture), () => UnsavedBackdropCapture.RunAsync(window, model, folder)),
            (nameof(UpdateChannelsCapture), () => UpdateChannelsCapture.RunAsync(window, model, folder)),
        ];
        var summary = new List<string>();
        var failed = 0;
        var start = (window.Width, window.Height, window.WindowState);
        // Closing the release highlights starts the automatic update check, whose prompt closes
        // any other dialog; it runs to its end here (10 s at most), and StartFromHome closes it.
        StartFromHome(window, model, start);
        for (var i = 0; i < 200 && model.IsCheckingForUpdates; i++) await Task.Delay(50);
        foreach (var (name, run) in scripts)
        {
            string result;
            Exception? failure = null;
            try
            {
                StartFromHome(window, model, start);
                await run();
                result = "PASS";
            }
            catch (Exception error)
            {
                failure = error;
                failed++;
                result = $"FAIL {error.GetType().Name}: {error.Message}";
            }
            AppRuntime.Log.Write(failure is null ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Error,
                "ui_capture.script_completed",
                new Dictionary<string, object?> { ["script"] = name, ["passed"] = failure is null }, failure);
            summary.Add($"{name}: {result}");
            // Written after every script, so a run that hangs or crashes still leaves the results
            // so far.
            await File.WriteAllLinesAsync(Path.Combine(folder, "summary.txt"), summary);
        }
        if (checks.Count > 0)
        {
            await File.WriteAllLinesAsync(Path.Combine(folder, "verification-checks.txt"), checks);
        }
        summary.Add($"{scripts.Length - failed} of {scripts.Length} passed");
        try
        {
            await model.ShutdownApplicationAsync();
        }
        catch (Exception error)
        {
            failed++;
            summary.Add($"{nameof(model.ShutdownApplicationAsync)}: FAIL {error.GetType().Name}: {error.Message}");
        }
        await File.WriteAllLinesAsync(Path.Combine(folder, "summary.txt"), summary);
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Shutdown(failed == 0 ? 0 : 1);
    }

    /// <summary>
    /// Each script starts on the session page with no dialog open, no fixture session running and
    /// the window content at the window's size, the window at its size when the run began, on the
    /// default provider (Gemini) in quick mode, without the restart state of a cleanup failure
    /// fixture, whatever the script before it left behind (a failed script does not restore its
    /// fixtures).
    /// </summary>
    private static void StartFromHome(MainWindow window, MainViewModel model,
        (double Width, double Height, WindowState State) start)
    {
        (window.WindowState, window.Width, window.Height) = (start.State, start.Width, start.Height);
        if (window.Content is Control content)
        {
            content.ClearValue(Layoutable.WidthProperty);
            content.ClearValue(Layoutable.HeightProperty);
        }
        model.IsRunning = false;
        model.ClearSessionFailureCaptureFixture();
        // DismissOverlay closes the topmost dialog per call and does nothing once none is open.
        for (var i = 0; i < 32; i++)
        {
            model.DismissOverlayCommand.Execute(null);
        }
        model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == "quick");
        model.SelectedAiProvider = AiProvider.Google;
        model.CurrentPage = "Cấu hình phiên";
    }
}
