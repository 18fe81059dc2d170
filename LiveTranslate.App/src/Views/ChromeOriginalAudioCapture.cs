/*
 * Drives the main window through a fixed sequence of view-model states and checks how the home
 * view's original-audio checkbox and audio-source chooser button respond, saving PNG renders along
 * the way. RunAsync finds the checkbox, the chooser and the content root, then works through
 * phases in order: source selection, the original-audio preference, the running lock, the
 * translation modes and the busy flags. Each step sets model properties, waits 120 ms and asserts
 * visibility, enabled state or tooltip text through the local Check helper. The first failed
 * condition throws, so the checks file is written only when every assertion has passed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.IO;

namespace LiveTranslate.App.Views;

internal static class ChromeOriginalAudioCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // Refuses to run unless the process was started with the exact argument --capture-ui.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
        {
            throw new InvalidOperationException("Synthetic capture only.");
        }

        var directory = Path.Combine(root, "chrome-original-audio");
        Directory.CreateDirectory(directory);
        var content = (Control)window.Content!;
        // Single throws if the visual tree holds no HomeView or more than one.
        var homeView = content.GetVisualDescendants().OfType<HomeView>().Single();
        var checkbox = homeView.FindControl<CheckBox>("ContinueChromeOriginalAudioCheckBox")!;
        var checks = new List<string>();
        // Records a PASS line per condition; a false value throws with the label, stopping the
        // whole run.
        void Check(bool value, string label)
        {
            if (!value)
            {
                throw new InvalidOperationException(label);
            }

            checks.Add("PASS " + label);
        }

        // Visits every enum value, expecting the checkbox to be visible only for ChromeTab; the
        // page is reset and IsRunning cleared each time so visibility depends on the source alone.
        foreach (var source in Enum.GetValues<AudioInputSourceType>())
        {
            model.SetAudioSourcePresentationCaptureFixture(source, false);
            model.CurrentPage = "Cấu hình phiên";
            model.IsRunning = false;
            // Each 120 ms pause gives the UI time to apply the changed bound state before controls
            // are read.
            await Task.Delay(120);
            Check(checkbox.IsEffectivelyVisible ==
                  (source == AudioInputSourceType.ChromeTab),
                  $"Original audio option follows selected source: {source}");
        }

        // Runs once with the preference on and once off, producing one render per value.
        foreach (var enabled in new[] { true, false })
        {
            model.ContinueChromeOriginalAudio = enabled;
            await Task.Delay(120);
            Check(checkbox.IsEffectivelyVisible && checkbox.IsEnabled,
                  "Chrome original option available before capture");
            Check(checkbox.IsChecked == enabled, "Checkbox reflects original audio preference");

            // Single throws unless exactly one TextBlock inside the checkbox carries this exact
            // text.
            var label = checkbox.GetVisualDescendants().OfType<TextBlock>().Single(t =>
                t.Text == "Tiếp tục phát âm thanh gốc trên máy");
            Check(label.Bounds.Width > 0 && label.Bounds.Width <= checkbox.Bounds.Width,
                  "Original audio label wraps inside its control");
            checkbox.BringIntoView();
            await Task.Delay(120);
            // TranslatePoint gives null when no transform to the content exists, and then .Value
            // throws; the resulting point must place the checkbox's whole box inside the content
            // bounds.
            var controlOrigin = checkbox.TranslatePoint(new Point(), content);
            var point = controlOrigin!.Value;
            Check(point.X >= 0 && point.X + checkbox.Bounds.Width <= content.Bounds.Width
                  && point.Y >= 0 && point.Y + checkbox.Bounds.Height <= content.Bounds.Height,
                  "Original audio control fits the visible viewport");

            // The pixel size rounds the content bounds up, so a width of 1280.4 becomes 1281
            // pixels at 96 DPI.
            var bitmap = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(content.Bounds.Width),
                              (int)Math.Ceiling(content.Bounds.Height)),
                new Vector(96, 96));
            using (bitmap)
            {
                bitmap.Render(content);
                bitmap.Save(Path.Combine(directory, enabled ? "on-synthetic.png" : "off-synthetic.png"),
                    PngBitmapEncoderOptions.Default);
            }
        }

        // A running session must disable the checkbox; IsRunning is cleared afterwards so the
        // chooser phase starts idle.
        model.IsRunning = true;
        await Task.Delay(120);
        Check(!checkbox.IsEnabled, "Original audio preference is locked during the admitted session");
        model.IsRunning = false;
        var chooser = homeView.FindControl<Button>("AudioInputChooserButton")!;

        // Each mode is set with SystemLoopback as the source, and the selected model's Id must
        // match the mode string.
        foreach (var mode in new[]
                 {
                     "quick", "domain", "domain-high-accuracy", "script"
                 })
        {
            model.SetHomeFooterCaptureFixture(mode, false, true,
                AudioInputSourceType.SystemLoopback);
            await Task.Delay(120);
            Check(model.SelectedTranslationModel.Id == mode,
                  $"Source lock checks the selected mode: {mode}");
            Check(chooser.IsEffectivelyEnabled && chooser.Command!.CanExecute(null),
                  $"Idle source chooser enabled: {mode}");
            Check(Equals(ToolTip.GetTip(chooser), "Chọn nguồn âm thanh"),
                  $"Idle source tooltip: {mode}");
            // The disabled-state tooltip must stay enabled so the reason text can still be shown
            // while the chooser is locked.
            Check(ToolTip.GetShowOnDisabled(chooser),
                  $"Source tooltip enabled on disabled control: {mode}");

            // While running, both model flags and the command must refuse the change, and the
            // tooltip must switch to its running text.
            model.IsRunning = true;
            await Task.Delay(120);
            Check(!model.CanChangeAudioInputSource && !model.CanOpenAudioInputChooser &&
                  !chooser.Command!.CanExecute(null),
                  $"Active source command locked: {mode}");
            Check(!chooser.IsEffectivelyEnabled, $"Active source chooser disabled: {mode}");
            Check(Equals(ToolTip.GetTip(chooser), "Dừng phiên dịch để thay đổi nguồn âm thanh."),
                  $"Active source tooltip explains Stop: {mode}");
            var lockedBitmap = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(content.Bounds.Width),
                              (int)Math.Ceiling(content.Bounds.Height)),
                new Vector(96, 96));
            using (lockedBitmap)
            {
                lockedBitmap.Render(content);
                lockedBitmap.Save(Path.Combine(
                    directory, mode + "-source-locked-synthetic.png"),
                    PngBitmapEncoderOptions.Default);
            }
            // Stopping must re-enable the chooser and restore the idle tooltip before the next
            // mode.
            model.IsRunning = false;
            await Task.Delay(120);
            Check(chooser.IsEffectivelyEnabled && chooser.Command!.CanExecute(null),
                  $"Stopped source chooser enabled: {mode}");
            Check(Equals(ToolTip.GetTip(chooser), "Chọn nguồn âm thanh"),
                  $"Stopped source tooltip resets: {mode}");
        }

        (string State, Action<bool> Assign, string DisabledReason)[] busyStates =
        [
            ("discovery", value => model.IsAudioInputDiscoveryBusy = value,
             "Đang tải danh sách nguồn âm thanh. Vui lòng chờ."),
            ("devices", value => model.IsAudioDevicesLoading = value,
             "Đang tải danh sách nguồn âm thanh. Vui lòng chờ."),
            ("configuration", value => model.IsConfigurationLoading = value,
             "Đang tải cấu hình nguồn âm thanh. Vui lòng chờ."),
            ("bridge", value => model.IsChromeBridgeBusy = value,
             "Đang kết nối tiện ích Chrome. Vui lòng chờ."),
            ("preview", value => model.IsMicTestActive = value,
             "Dừng kiểm tra âm thanh để thay đổi nguồn."),
            ("starting", value => model.IsPaidStartBusy = value,
             "Đang bắt đầu phiên. Vui lòng chờ trước khi đổi nguồn âm thanh.")
        ];
        // Each busy flag is raised alone and must lock the chooser with its own tooltip text; two
        // flags share the same text.
        foreach (var (stateName, assignState, reason) in busyStates)
        {
            assignState(true);
            try
            {
                await Task.Delay(120);
                Check(!chooser.IsEffectivelyEnabled && !chooser.Command!.CanExecute(null),
                      $"Busy source chooser locked: {stateName}");
                Check(Equals(ToolTip.GetTip(chooser), reason),
                      $"Busy source tooltip names the operation: {stateName}");
                Check(ToolTip.GetShowOnDisabled(chooser),
                      $"Busy source tooltip remains available: {stateName}");
            }
            finally
            {
                // The finally block lowers the flag even when a check throws, so the model is not
                // left busy.
                assignState(false);
            }
            // After the flag is lowered, the chooser must be enabled again and show the idle
            // tooltip.
            await Task.Delay(120);
            Check(chooser.IsEffectivelyEnabled &&
                  Equals(ToolTip.GetTip(chooser), "Chọn nguồn âm thanh"),
                  $"Busy source binding resets: {stateName}");
        }

        // Reached only when every check passed, so the file lists PASS lines only, in execution
        // order.
        File.WriteAllLines(Path.Combine(directory, "checks.txt"), checks);
    }
}
