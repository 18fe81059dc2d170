/*
 * Drives the audio input chooser through a series of fixture-driven UI states. After each state it
 * asserts model and layout rules, and it writes PNG screenshots at three scales plus a checks.txt
 * list of passed labels into a source-selection folder under root. It refuses to run unless the
 * process was started with --capture-ui. With --capture-unshared-tab-alert it runs only the
 * unshared-tab alert scenario and returns early. Each scenario replaces AudioInputChoices and the
 * share snapshot through the view model's capture fixture hooks, waits a fixed delay for bindings
 * and layout to settle, then reads model properties and named window controls. The first failed
 * check throws, so checks.txt is written only when every check of that run passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class AudioSourceSelectionCapture
{
    /// <summary>
    /// Order matters here: capture fixture mode is enabled, the chooser is opened, and the
    /// ChromeTab group is selected before any fixture rows are installed. After each group change
    /// the method awaits AudioInputDiscoveryCompletion before clearing and refilling the choices.
    /// The window content must be a Control, or the cast on the next lines throws.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // Throws without a message when the flag is absent, so a normal launch cannot reach this
        // fixture path.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui")) throw new InvalidOperationException();
        // All screenshots and checks.txt go into this one folder, and existing files with the same
        // names are overwritten.
        var folder = Path.Combine(root, "source-selection"); Directory.CreateDirectory(folder);
        // checks collects one PASS line per passed assertion, in the order the assertions ran.
        var content = (Control)window.Content!; var checks = new List<string>();
        // Check aborts the whole run on the first false value, throwing InvalidOperationException
        // with the label as its message. Labels of passed checks are only recorded.
        void Check(bool value, string label) { if (!value) throw new InvalidOperationException(label); checks.Add("PASS " + label); }
        // Shot renders the target, or the whole window content by default, once per scale. For
        // example, an 800x600 control at 1.25 becomes a 1000x750 bitmap at 120 DPI saved as
        // name-dpi125.png. The 1.0 pass is saved as plain name.png.
        void Shot(string name, Control? target = null)
        {
            target ??= content;
            foreach (var dpi in new[] { 1.0, 1.25, 1.5 })
            {
                // The pixel size is rounded up so fractional bounds are not cropped. The DPI
                // vector keeps the target laid out in the same device-independent units at every
                // scale.
                using var bitmap = new RenderTargetBitmap(
                    new PixelSize((int)Math.Ceiling(target.Bounds.Width * dpi), (int)Math.Ceiling(target.Bounds.Height * dpi)),
                    new Vector(96 * dpi, 96 * dpi));
                bitmap.Render(target);
                bitmap.Save(Path.Combine(folder, name + (dpi == 1 ? "" : "-dpi" + (int)(dpi * 100)) + ".png"), PngBitmapEncoderOptions.Default);
            }
        }
        model.SetAudioInputChooserCaptureFixture(true);
        await model.OpenAudioInputChooserCommand.ExecuteAsync(null);
        // Single throws if no group, or more than one group, has the ChromeTab type.
        model.SelectedAudioInputGroup = model.AudioInputGroups.Single(g => g.Type == AudioInputSourceType.ChromeTab);
        await model.AudioInputDiscoveryCompletion;
        // This selection backs the main shared row in the alert and state scenarios. Its SourceId
        // is also copied into the snapshot so the snapshot refers to that same row.
        var fixtureSelection = new AudioInputSelection(
            AudioInputSourceType.ChromeTab,
            "chrome:synthetic",
            AudioSourceProcessingProfile.Digital);
        if (Environment.GetCommandLineArgs().Contains("--capture-unshared-tab-alert"))
        {
            // Rows are disposed before the collection is cleared, a pattern repeated before every
            // refill below.
            foreach (var stale in model.AudioInputChoices) stale.Dispose();
            model.AudioInputChoices.Clear();
            // A null snapshot with a peer version means no tab is being shared.
            model.SetChromeSharePresentationCaptureFixture(null, peerVersion: "1.0.47");
            // This row's second capability flag is false, unlike the shared row built further down
            // with true.
            var choice = new AudioInputChoice(new AudioInputSourceDescriptor(
                fixtureSelection,
                "Tab chưa chia sẻ — kiểm tra hướng dẫn",
                new AudioInputSourceCapabilities(true, false, false, false),
                "directory"));
            model.AudioInputChoices.Add(choice);
            model.RefreshChromeExtensionPresentation();
            // A fixed delay lets bindings and layout catch up. Every check after it depends on
            // this timing.
            await Task.Delay(150);
            var list = window.FindControl<ListBox>("AudioInputSourceListBox")!;
            var unshared = list.ContainerFromIndex(0) as ListBoxItem;
            Check(unshared?.IsEffectivelyEnabled == true, "Unshared row accepts interaction for guidance");
            // Selecting through the ListBox rather than the model exercises the real binding path.
            list.SelectedItem = choice;
            await Task.Delay(150);
            Check(model.IsErrorAlertOpen && model.IsInformationAlert, "Information alert opens from real list binding");
            // A rejected pick must leave no draft and must also clear the list's own selection.
            Check(model.DraftAudioInputChoice == null &&
                  list.SelectedItem == null &&
                  !model.CanConfirmAudioInputChoice,
                "Unshared row is not retained as a valid selection");
            Check(model.IsAudioInputChooserOpen && !model.IsRunning && !model.IsAiTestActive, "Chooser retained without session");
            var alert = window.FindControl<Border>("ErrorAlert");
            Check(alert!.IsEffectivelyVisible &&
                  alert.ZIndex > window.FindControl<Border>("AudioInputChooserModal")!.ZIndex,
                "Alert visible above chooser");
            Shot("UnsharedTabAlert");
            model.CloseErrorAlertCommand.Execute(null);
            await Task.Delay(100);
            Check(!model.IsErrorAlertOpen && model.IsAudioInputChooserOpen, "Dismiss returns to chooser");
            // Picking the same row again must reopen the alert. This only works because the
            // earlier rejection reset SelectedItem, so the change is seen again.
            list.SelectedItem = choice;
            await Task.Delay(100);
            Check(model.IsErrorAlertOpen && model.DraftAudioInputChoice == null, "Repeated attempt explains again");
            model.CloseErrorAlertCommand.Execute(null);

            var sharedChoice = new AudioInputChoice(new AudioInputSourceDescriptor(
                new AudioInputSelection(
                    AudioInputSourceType.ChromeTab,
                    "shared",
                    AudioSourceProcessingProfile.Digital),
                "Tab đã chia sẻ nhưng im lặng",
                new AudioInputSourceCapabilities(true, true, false, false),
                "shared-capture"));
            model.AudioInputChoices.Add(sharedChoice);
            model.RefreshChromeExtensionPresentation();
            list.SelectedItem = sharedChoice;
            await Task.Delay(100);
            Check(model.DraftAudioInputChoice == sharedChoice && !model.IsErrorAlertOpen && model.CanConfirmAudioInputChoice,
                "Shared tab without audio remains selectable");

            // An unshared pick made while a valid draft exists opens the alert. Both the draft and
            // the list selection then revert to sharedChoice instead of becoming null.
            list.SelectedItem = choice;
            await Task.Delay(100);
            Check(model.IsErrorAlertOpen &&
                  model.DraftAudioInputChoice == sharedChoice &&
                  list.SelectedItem == sharedChoice,
                "Rejected attempt retains previous shared draft in actual list");
            // The early path writes its checks and tears down the same way as the end of the full
            // run, then returns.
            File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
            model.CloseErrorAlertCommand.Execute(null);
            model.CloseAudioInputChooserCommand.Execute(null);
            model.ClearChromeSharePresentationCaptureFixture();
            return;
        }

        // Exercise the actual state endpoints with representative rows.
        var chooserStates = Enum.GetValues<ChromeChooserState>();
        // Walks every ChromeChooserState. Rows and the snapshot are built so the model should
        // derive exactly that state: no row for Disconnected and ConnectedNoSharedTab, audio frames
        // only for Ready and Silent, and a non-zero level only for Ready.
        foreach (var state in chooserStates)
        {
            // Each state starts from an empty list so rows from the previous state cannot affect
            // the derived state.
            foreach (var choice in model.AudioInputChoices) choice.Dispose();
            model.AudioInputChoices.Clear();
            var shared = state is not (ChromeChooserState.Disconnected or ChromeChooserState.ConnectedNoSharedTab);
            // Only CaptureError gets a Faulted source, and its row also has the second capability
            // flag set to false.
            var source = state == ChromeChooserState.CaptureError
                ? AudioInputSourceState.Faulted
                : AudioInputSourceState.Active;
            if (shared)
            {
                model.AudioInputChoices.Add(new AudioInputChoice(new AudioInputSourceDescriptor(
                    fixtureSelection,
                    "Giải pháp dịch hội thoại realtime",
                    new AudioInputSourceCapabilities(true, state != ChromeChooserState.CaptureError, false, false),
                    "qa-capture")
                { SiteLabel = "youtube.com" }));
            }
            // Worked cases: Silent gets a shared row with HasAudioFrames true, Level 0 and
            // LastAudibleAgeMs null. Ready gets Level .05 and LastAudibleAgeMs 0. Disconnected
            // gets no snapshot and a null peer version; null! only silences the nullable warning.
            model.SetChromeSharePresentationCaptureFixture(
                shared
                    ? new ChromeSharePresentationSnapshot("Giải pháp dịch hội thoại realtime", "1.0.27", source, false)
                    {
                        SourceId = fixtureSelection.SourceId,
                        HasAudioFrames = state is ChromeChooserState.Ready or ChromeChooserState.Silent,
                        FramesFresh = true,
                        AudioObservationAgeMs = 2_000,
                        Level = state == ChromeChooserState.Ready ? .05 : 0,
                        LastAudibleAgeMs = state == ChromeChooserState.Ready ? 0 : default(double?)
                    }
                    : null,
                peerVersion: state == ChromeChooserState.Disconnected ? null! : "1.0.27");
            // PendingMediaClock and Silent also get two rows whose second capability flag is
            // false, so those screenshots show a mixed list.
            if (state is ChromeChooserState.PendingMediaClock or ChromeChooserState.Silent)
            {
                model.AudioInputChoices.Add(new AudioInputChoice(new AudioInputSourceDescriptor(
                    new AudioInputSelection(AudioInputSourceType.ChromeTab, "qa-meet", AudioSourceProcessingProfile.Digital),
                    "Cuộc họp nhóm - Kế hoạch 2026",
                    new AudioInputSourceCapabilities(true, false, false, false),
                    "qa-meet")
                { SiteLabel = "meet.google.com" }));
                model.AudioInputChoices.Add(new AudioInputChoice(new AudioInputSourceDescriptor(
                    new AudioInputSelection(AudioInputSourceType.ChromeTab, "qa-notion", AudioSourceProcessingProfile.Digital),
                    "Tài liệu dự án - Notion",
                    new AudioInputSourceCapabilities(true, false, false, false),
                    "qa-notion")
                { SiteLabel = "notion.so" }));
            }
            // The draft is the first row with CanSelect. It is null when no such row exists, as in
            // Disconnected with its empty list.
            model.DraftAudioInputChoice = model.AudioInputChoices.FirstOrDefault(choice => choice.CanSelect);
            // Clearing the message keeps text from an earlier scenario out of this state's
            // screenshot.
            model.AudioInputChooserMessage = "";
            await Task.Delay(150);
            Check(model.ChromeSourceChooserState == state, $"Exact state {state}");
            // Confirm must be allowed only for shared states other than CaptureError. For example,
            // Silent expects true and CaptureError expects false.
            Check(model.CanConfirmAudioInputChoice == (shared && state != ChromeChooserState.CaptureError), $"Use admission {state}");
            var surface = window.FindControl<Border>("AudioInputChooserSurface")!;
            // TranslatePoint returns a nullable Point. The property pattern fails when it is null,
            // and the +1 allows for sub-pixel rounding at the right and bottom edges.
            var surfaceOrigin = surface.TranslatePoint(new Point(), content);
            Check(surfaceOrigin is { X: >= 0, Y: >= 0 } &&
                  surfaceOrigin.Value.X + surface.Bounds.Width <= content.Bounds.Width + 1 &&
                  surfaceOrigin.Value.Y + surface.Bounds.Height <= content.Bounds.Height + 1,
                $"Surface inside viewport {state}");
            // All three footer actions must stay visible with their bottom edge inside the window
            // content in every state.
            foreach (var name in new[] { "CloseAudioInputChooserButton", "ConfirmAudioInputChooserButton", "RefreshAudioInputChooserButton" })
            {
                var button = window.FindControl<Button>(name)!;
                var origin = button.TranslatePoint(new Point(), content);
                Check(button.IsEffectivelyVisible && origin is { Y: >= 0 } && origin.Value.Y + button.Bounds.Height <= content.Bounds.Height + 1,
                    $"Action visible {state} {name}");
            }
            if (state == ChromeChooserState.ConnectedNoSharedTab)
            {
                var empty = window.FindControl<Border>("ChromeChooserEmpty")!;
                // Every text block of the empty-state card must fit vertically inside the card.
                foreach (var text in empty.GetVisualDescendants().OfType<TextBlock>())
                {
                    var origin = text.TranslatePoint(new Point(), empty);
                    Check(origin is { Y: >= 0 } && origin.Value.Y + text.Bounds.Height <= empty.Bounds.Height + 1,
                        "Empty guidance inside card");
                }
            }
            Check(!model.IsRunning && !model.IsAiTestActive, $"No session {state}");
            Shot(state.ToString());
        }

        // Two passes run: the first with closurePending false, the second with true, passed as the
        // fixture's third argument.
        bool[] cleanupClosures = [false, true];
        foreach (var closurePending in cleanupClosures)
        {
            foreach (var choice in model.AudioInputChoices) choice.Dispose();
            model.AudioInputChoices.Clear();
            model.DraftAudioInputChoice = null;
            // A disconnected snapshot with RecoveryPending set must show the error card and block
            // confirmation in both passes.
            model.SetChromeSharePresentationCaptureFixture(new ChromeSharePresentationSnapshot(
                "Giải pháp dịch hội thoại realtime", "1.0.43", AudioInputSourceState.Disconnected, false)
            {
                SourceId = fixtureSelection.SourceId,
                RecoveryPending = true
            }, "1.0.43", closurePending);
            await Task.Delay(150);
            Check(model.ShowChromeChooserError && !model.CanConfirmAudioInputChoice,
                $"Recovery guidance retains selection lock {closurePending}");
            // The detail text must contain a phrase that differs between the two passes.
            Check(model.ChromeChooserErrorDetail.Contains(closurePending ? "khởi động lại" : "Đang chờ"),
                $"Recovery guidance matches closure state {closurePending}");
            var guidance = window.FindControl<Border>("ChromeChooserError")!;
            // Each text block of the error card must be visible and fit vertically inside the
            // card.
            foreach (var text in guidance.GetVisualDescendants().OfType<TextBlock>())
            {
                var origin = text.TranslatePoint(new Point(), guidance);
                Check(text.IsEffectivelyVisible && origin is { Y: >= 0 } &&
                      origin.Value.Y + text.Bounds.Height <= guidance.Bounds.Height + 1,
                    $"Recovery text inside card {closurePending}");
            }
            foreach (var name in new[] { "CloseAudioInputChooserButton", "ConfirmAudioInputChooserButton", "RefreshAudioInputChooserButton" })
            {
                var button = window.FindControl<Button>(name)!;
                var origin = button.TranslatePoint(new Point(), content);
                Check(button.IsEffectivelyVisible && origin is { Y: >= 0 } &&
                      origin.Value.Y + button.Bounds.Height <= content.Bounds.Height + 1,
                    $"Recovery action visible {closurePending} {name}");
            }
            Shot(closurePending ? "CaptureCleanupRequiresRestart" : "CaptureRecoveryPending");
        }
        model.AudioInputChoices.Clear();
        // Resets to a connected peer with no shared tab before building the directory rows.
        model.SetChromeSharePresentationCaptureFixture(null, peerVersion: "1.0.27");

        // Adds one unshared row for each of the three playback activities. Each row's activity is
        // also embedded in its id and label.
        foreach (var activity in new[] {
            AudioInputPlaybackActivity.Unknown,
            AudioInputPlaybackActivity.Muted,
            AudioInputPlaybackActivity.Silent
        })
        {
            model.AudioInputChoices.Add(new AudioInputChoice(new AudioInputSourceDescriptor(
                new AudioInputSelection(AudioInputSourceType.ChromeTab, $"unshared-{activity}", AudioSourceProcessingProfile.Digital),
                $"Tab chưa chia sẻ — {activity}",
                new AudioInputSourceCapabilities(true, false, false, false),
                $"unshared-{activity}")
            { PlaybackActivity = activity }));
        }
        model.DraftAudioInputChoice = null;
        model.RefreshChromeExtensionPresentation();
        await Task.Delay(150);
        // The list must be shown rather than the empty card even though none of its rows can be
        // selected.
        Check(model.ShowAudioInputSourceList && !model.ShowChromeChooserEmpty, "Unshared Chrome directory visible");
        Check(!model.CanConfirmAudioInputChoice && model.AudioInputChoices.All(choice => !choice.CanSelect),
            "Directory metadata cannot capture");
        // FindControl returning null means the window has no control with that name.
        Check(window.FindControl<Button>("CancelAudioInputChooserButton") == null,
            "No Cancel button");
        Shot("UnsharedDirectory");

        // Every source type is combined with 0, 1, 10 and 100 rows to check that the footer stays
        // in place as the list grows.
        foreach (var type in Enum.GetValues<AudioInputSourceType>())
        foreach (var count in new[] { 0, 1, 10, 100 })
        {
            // Switching the group and awaiting discovery comes before the list is replaced, so the
            // fixture rows are installed last.
            model.SelectedAudioInputGroup = model.AudioInputGroups.Single(g => g.Type == type);
            await model.AudioInputDiscoveryCompletion;
            foreach (var choice in model.AudioInputChoices) choice.Dispose();
            model.AudioInputChoices.Clear();
            model.SetChromeSharePresentationCaptureFixture(null, peerVersion: "1.0.27");
            for (var index = 0; index < count; index++)
            {
                // Microphone rows use the Microphone profile, and every other type uses Digital.
                // The very long label checks that text width cannot push the actions off screen.
                model.AudioInputChoices.Add(new AudioInputChoice(new AudioInputSourceDescriptor(
                    new AudioInputSelection(type, $"fixture-{index}",
                        type == AudioInputSourceType.Microphone ? AudioSourceProcessingProfile.Microphone :
                        type == AudioInputSourceType.SystemLoopback ? AudioSourceProcessingProfile.Digital :
                        AudioSourceProcessingProfile.Digital),
                    $"Nguồn kiểm thử có tên rất dài — bảo đảm không đẩy nút thao tác ra khỏi cửa sổ — {index}",
                    new AudioInputSourceCapabilities(true, true, false, true),
                    $"fixture-{index}")));
            }
            // With zero rows FirstOrDefault gives null, so no draft is set.
            model.DraftAudioInputChoice = model.AudioInputChoices.FirstOrDefault();
            model.RefreshChromeExtensionPresentation();
            // The empty-list message is set only when count is 0.
            model.AudioInputChooserMessage = count == 0 ? "Không có nguồn âm thanh khả dụng." : "";
            await Task.Delay(100);
            // The ListBox item count must match the rows just added, for example 10 rows shown for
            // count 10.
            Check(window.FindControl<ListBox>("AudioInputSourceListBox")!.Items.Count == count, $"List count {type} {count}");

            var confirmButton = window.FindControl<Button>("ConfirmAudioInputChooserButton")!;
            var confirmOrigin = confirmButton.TranslatePoint(new Point(), content);
            // The confirm button's bottom edge must stay within the window content even with 100
            // rows.
            Check(confirmOrigin!.Value.Y + confirmButton.Bounds.Height <= content.Bounds.Height + 1,
                $"Fixed footer {type} {count}");
            // Screenshots are saved only for counts 1 and 100, named after the type and count, for
            // example Microphone-100.png.
            if (count is 1 or 100) Shot($"{type}-{count}");
        }
        // The ChromeTab group is selected again before the dropdown is checked.
        model.SelectedAudioInputGroup = model.AudioInputGroups.Single(g => g.Type == AudioInputSourceType.ChromeTab);
        await model.AudioInputDiscoveryCompletion;
        var combo = window.FindControl<ComboBox>("AudioInputGroupComboBox")!;
        combo.IsDropDownOpen = true;
        await Task.Delay(180);
        // The opened group dropdown must list exactly five options.
        Check(combo.IsDropDownOpen && combo.Items.Count == 5, "Five source options open");
        Shot("Dropdown");
        // The popup's own screenshot is skipped when its content is not found or has zero width.
        if (combo.GetVisualDescendants().OfType<Popup>().FirstOrDefault()?.Child is Control popupContent && popupContent.Bounds.Width > 0)
            Shot("Dropdown-options", popupContent);
        combo.IsDropDownOpen = false;
        // Reached only after every check passed, so the file lists the complete run.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
        // Closes the chooser and drops the share snapshot fixture, the same teardown as the early
        // path.
        model.CloseAudioInputChooserCommand.Execute(null);
        model.ClearChromeSharePresentationCaptureFixture();
    }
}
