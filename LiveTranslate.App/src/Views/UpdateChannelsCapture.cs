/*
 * Checks the update-channel UI and takes screenshots, using two made-up releases and no real
 * download. It first requires that Settings has no DEV-updates checkbox and that the view model
 * has no such property. Next it adds a "prod" and a "dev" candidate, opens the update dialog and
 * switches the picker from prod to dev. It then fakes an in-progress download and checks that the
 * selection is locked. The local Render helper checks the dialog state, the picker binding and
 * where the install button sits before it calls Save. Save waits, then writes a PNG. Any failed
 * check throws, so "checks.txt" is written only after every step passes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

internal static class UpdateChannelsCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        folder = Path.Combine(folder, "update-channels");
        Directory.CreateDirectory(folder);
        model.SetCommercialUiCaptureState("idle");
        model.IsSettingsModalOpen = true;
        // Checks the view and, through reflection on the type, the view model, so the test fails
        // if either one still has a DEV preference.
        if (window.FindControl<CheckBox>("ReceiveDevUpdatesOption") is not null ||
            typeof(MainViewModel).GetProperty("ReceiveDevUpdates") is not null)
            throw new InvalidOperationException("Unrequested local DEV preference remains.");
        await Save("01-settings-no-dev-checkbox");

        // Two made-up candidates that differ in channel, version, installer file name, filler
        // string and their last argument.
        var prod = new AppRelease(2, "prod", "98.0.0", "LiveTranslate-Setup-98.0.0-win-x64.exe", 4, new string('a', 64), "Synthetic", null, 1);
        var dev = new AppRelease(2, "dev", "99.0.0-dev", "LiveTranslate-Setup-99.0.0-dev-win-x64.exe", 4, new string('b', 64), "Synthetic", null, 2);
        model.UpdateCandidates.Add(prod);
        model.UpdateCandidates.Add(dev);
        model.SelectedUpdateCandidate = prod;
        model.IsUpdateAvailable = true;
        // Render next requires the settings modal closed and the update modal open, so this
        // command must switch between them.
        model.OpenUpdateCommand.Execute(null);
        var picker = window.FindControl<ComboBox>("UpdateCandidatePicker");
        await Render("02-choose-prod", prod, true);
        // The selection is changed on the control, not the model. Render then checks that the
        // change reached SelectedUpdateCandidate through the binding.
        picker!.SelectedItem = dev;
        await Render("03-choose-dev", dev, true);
        if (!model.UpdateMessage.Contains("DEV", StringComparison.Ordinal))
            throw new InvalidOperationException("Missing channel change message.");
        // With both download flags set, Render expects the picker to be disabled.
        model.IsUpdateDownloading = true;
        model.IsUpdateDownloadStarted = true;
        await Render("04-selection-locked", dev, false);
        // This assignment must be ignored while a download is in progress, so the selection has to
        // stay on dev.
        model.SelectedUpdateCandidate = prod;
        if (model.SelectedUpdateCandidate != dev) throw new InvalidOperationException("In-flight selection changed.");
        // Clears the fake download state so later checks and the saved state do not see a download
        // in progress.
        model.IsUpdateDownloading = false;
        model.IsUpdateDownloadStarted = false;

        // Render fails if the picker's item and the model's selection disagree with the expected
        // release, or if the picker's enabled state differs from the expected value.
        async Task Render(string name, AppRelease selected, bool enabled)
        {
            await Task.Delay(140);
            if (model.IsSettingsModalOpen || !model.IsUpdateModalOpen || !picker!.IsEffectivelyVisible ||
                !Equals(picker.SelectedItem, selected) || model.SelectedUpdateCandidate != selected || picker.IsEnabled != enabled)
                throw new InvalidOperationException("Update picker binding/visibility failed.");
            var content = (Control)window.Content!;
            // Single throws unless exactly one button in the content has this accessible name.
            var install = content.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Tải xuống và cài đặt bản cập nhật");
            // The button's top must not be above the content, and its bottom must fit in the
            // content's height. For example, with a 720-high content, a 40-high button at Y 680
            // passes and a 41-high one fails.
            if (!install.IsEffectivelyVisible || install.TranslatePoint(default, content) is not { Y: >= 0 } point || point.Y + install.Bounds.Height > content.Bounds.Height)
                throw new InvalidOperationException("Install action clipped.");
            await Save(name);
        }
        // After all the rendering, no audio input may hold a capture owner and no bridge port may
        // be set.
        if (model.AudioInputsForTests.HasCaptureOwner || model.ChromeBridgePort.HasValue)
            throw new InvalidOperationException("Rendering opened source/bridge resources.");
        File.WriteAllText(Path.Combine(folder, "checks.txt"),
            "PASS no local DEV preference in Settings/ViewModel; channel picker binding/messages; in-flight selection locked; install action visible. Synthetic authorized choices only, no account/network/installer operations.");

        // The delay here adds to Render's own 140 ms wait, so each picker screenshot is taken at
        // least 280 ms after the change.
        async Task Save(string name)
        {
            await Task.Delay(140);
            var content = (Control)window.Content!;
            var bitmap = new RenderTargetBitmap(new PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height), new Vector(96, 96));
            try { bitmap.Render(content); bitmap.Save(Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default); }
            finally { bitmap.Dispose(); }
        }
    }
}
