/*
 * Drives the main window's settings modal to check that the chosen AI provider survives a process
 * restart. Two command-line flags set the expected provider and whether this run writes the choice
 * (select the radio, wait for the write, save, confirm the settings file) or only reads it back.
 * The model and the rendered Server2 radio are then checked against that provider across every
 * translation mode, and a PASS or FAIL JSON record is written under the data root. The stage
 * variable follows progress so a failure record names where it stopped.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class AiProviderPreferenceRestartCheck
{
    public static async Task RunAsync(MainWindow window, MainViewModel model, string dataRoot)
    {
        // With this flag OpenAI is expected and Server2 must be checked; without it Google is
        // expected and Server2 must be unchecked.
        var backup = Environment.GetCommandLineArgs().Contains("--restart-provider-openai");
        // A writer-owned child selects the provider radio, waits for the configuration
        // write and saves, then lets the rendered restart prove durable persistence
        // rather than UI selection state.
        var writeOnly = Environment.GetCommandLineArgs().Contains("--restart-settings-write");
        var stage = "settings_modal";
        RadioButton? server2 = null;
        Directory.CreateDirectory(dataRoot);

        try
        {
            model.SettingsModalPage = "Cài đặt";
            model.IsSettingsModalOpen = true;
            // The pause lets the opened modal render before its visual tree is searched.
            await Task.Delay(180);

            // Single throws when no visible radio, or more than one, has this name, which sends
            // the run to the FAIL record.
            server2 = window.GetVisualDescendants().OfType<RadioButton>()
                .Single(control => control.IsEffectivelyVisible && control.Name == "Server2RadioButton");
            if (!model.CanChangeAiProvider || !server2.IsEnabled) throw new InvalidDataException();

            if (writeOnly)
            {
                stage = "radio_write";
                window.GetVisualDescendants().OfType<RadioButton>().Single(control => control.IsEffectivelyVisible && control.Name == (backup ? "Server2RadioButton" : "Server1RadioButton"))
                    .SetCurrentValue(ToggleButton.IsCheckedProperty, true);
                // Saving only after the pending configuration write finishes keeps the saved file
                // from missing the new selection.
                await model.ConfigurationWriteCompletion;
                await model.SaveConfigurationCommand.ExecuteAsync(null);
                if (!File.Exists(AppRuntime.Paths.SettingsFile)) throw new InvalidDataException();
            }

            var expected = backup ? AiProvider.OpenAI : AiProvider.Google;
            stage = "provider_snapshot";
            // Besides the provider, the check also requires that no run, provider test or start
            // request is in progress.
            if (model.SelectedAiProvider != expected || model.UseBackupServer != backup || server2.IsChecked != backup || model.IsRunning || model.IsProviderTestRunning || model.IsStartRequestBusy)
                throw new InvalidDataException();

            // Exercise every real MODE binding after the provider row readback.
            foreach (var mode in model.TranslationModels.ToArray())
            {
                stage = $"mode_binding_{mode.Id}";
                model.SelectedTranslationModel = mode;
                await Task.Delay(180);

                // The radio is looked up again so the check reads the control rendered for the
                // newly selected mode.
                server2 = window.GetVisualDescendants().OfType<RadioButton>()
                    .Single(control => control.IsEffectivelyVisible && control.Name == "Server2RadioButton");
                if (model.SelectedAiProvider != expected || server2.IsChecked != backup || !server2.IsEnabled || model.IsRunning || model.IsProviderTestRunning || model.IsStartRequestBusy)
                    throw new InvalidDataException();
            }
            // The fixed count of 4 matches the modeBindingsVerified value written to the PASS
            // record.
            if (model.TranslationModels.Count != 4) throw new InvalidDataException();

            await File.WriteAllTextAsync(Path.Combine(dataRoot, "qa-provider-result.json"), JsonSerializer.Serialize(new
            {
                result = "PASS", phase = writeOnly ? "write" : "read", provider = backup ? "openai" : "google", writerCompleted = true, modeBindingsVerified = 4,
                secretWrittenByQa = false, evidence = "Native Avalonia settings binding and actual JSON persistence across process startup; offline QA, no cloud/audio or authenticated workspace acceptance"
            }));
        }
        catch (Exception exception)
        {
            // A nonzero exit code marks the failure for the caller; server2 fields stay null if
            // the failure came before the radio was found.
            Environment.ExitCode = 1;
            await File.WriteAllTextAsync(Path.Combine(dataRoot, "qa-provider-result.json"), JsonSerializer.Serialize(new
            {
                result = "FAIL", phase = stage, reason = exception.GetType().Name, provider = model.SelectedAiProvider.ToString(),
                canChange = model.CanChangeAiProvider, server2Checked = server2?.IsChecked, server2Enabled = server2?.IsEnabled,
                runBusy = model.IsRunning, verificationBusy = model.IsProviderTestRunning, startBusy = model.IsStartRequestBusy,
                scriptBusy = model.IsScriptBusy, domainBusy = model.IsDomainBusy, configurationLoading = model.IsConfigurationLoading
            }));
        }
    }
}
