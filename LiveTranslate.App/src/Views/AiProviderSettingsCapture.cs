/*
 * Drives the live main window through a scripted UI capture run. It puts the view model into known
 * states, checks the rendered Avalonia controls against those states, saves PNG snapshots under an
 * "openai-settings" subfolder, and collects PASS lines that are written to checks.txt. The local
 * Shot helper checks the two server radios before every Settings snapshot: they must sit on one
 * row, their exclusive selection must match UseBackupServer, and their lock must follow
 * CanChangeAiProvider and the Chrome guide. The run then covers the Chrome sharing fixtures, the
 * shared guide, the source chooser for each input group, a disabled ComboBox group and the Home
 * restore warning. Any failed check throws and ends the run, so checks.txt is never written.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LiveTranslate.App.Views;

/// <summary>
/// Holds a single entry point, with no fields of its own; all state lives in the window, the view
/// model and the local list of check lines.
/// </summary>
internal static class AiProviderSettingsCapture
{
    /// <summary>
    /// Later steps depend on state left by earlier ones (Server 2 checked, the Chrome fixture
    /// cleared, the chooser fixture enabled), so the steps must run in this order against a window
    /// bound to this model.
    /// </summary>
    public static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        // The folder argument is replaced by its subfolder, so every PNG and checks.txt below
        // lands in that subfolder.
        folder = Path.Combine(folder, "openai-settings");
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        // Fixes the starting state: idle capture state, the Settings page shown in an open modal,
        // and the primary server, so the first shot expects Server 1 checked.
        model.SetCommercialUiCaptureState("idle");
        model.SettingsModalPage = "Cài đặt";
        model.IsSettingsModalOpen = true;
        model.UseBackupServer = false;
        // bottom asserts the shared Chrome guide layering, actionName checks that a Settings
        // button scrolls into view, and chromeStatus checks the wrapped Chrome status text; every
        // call also runs the radio checks and saves a PNG named after name.
        async Task Shot(string name, bool bottom = false, string? actionName = null, bool chromeStatus = false)
        {
            // A fixed wait lets bindings and layout catch up with the model changes made just
            // before each call.
            await Task.Delay(180);
            // Single throws unless exactly one radio with each name exists in the visual tree.
            var server1 = window.GetVisualDescendants().OfType<RadioButton>().Single(control => control.Name == "Server1RadioButton");
            var server2 = window.GetVisualDescendants().OfType<RadioButton>().Single(control => control.Name == "Server2RadioButton");
            // Server 1 must be checked exactly when UseBackupServer is false and Server 2 exactly
            // when it is true; both must share one enabled state, which is true only when the
            // provider can change and the Chrome guide is closed.
            if (!server1.IsEffectivelyVisible || !server2.IsEffectivelyVisible ||
                server1.IsChecked != !model.UseBackupServer || server2.IsChecked != model.UseBackupServer ||
                server1.IsEffectivelyEnabled != (model.CanChangeAiProvider && !model.IsChromeChooserGuideOpen) ||
                server2.IsEffectivelyEnabled != server1.IsEffectivelyEnabled)
            { throw new InvalidOperationException("Provider radio selection or lock is incorrect."); }
            // TranslatePoint returns null when the radio is not in the window's visual tree, and
            // that case fails the row check too.
            var first = server1.TranslatePoint(new(), window);
            var second = server2.TranslatePoint(new(), window);
            // Same row means the top edges differ by at most 1px and Server 2 starts at or after
            // Server 1's right edge; with Server 1 at X=20 and width 100, Server 2 must have X of
            // 120 or more.
            if (first is null || second is null || Math.Abs(first.Value.Y - second.Value.Y) > 1 || second.Value.X < first.Value.X + server1.Bounds.Width)
            { throw new InvalidOperationException("Provider radios are not on the same row."); }
            if (!window.GetVisualDescendants().OfType<TextBlock>().Any(control => control.IsEffectivelyVisible && control.Text == "Máy chủ"))
            { throw new InvalidOperationException("Provider group label is missing."); }
            // First over the ancestors is the nearest enclosing ScrollViewer, which is treated as
            // the Settings viewport for the rest of the helper.
            var outer = server2.GetVisualAncestors().OfType<ScrollViewer>().First();
            // Descendants exclude outer itself, so any visible inner ScrollViewer whose content
            // overflows by more than 1px counts as nested scrolling; an extent of 400 with a
            // viewport of 399.5 passes, while 400 with 398 fails.
            if (outer.GetVisualDescendants().OfType<ScrollViewer>().Any(inner => inner.IsEffectivelyVisible && inner.Extent.Height > inner.Viewport.Height + 1))
            { throw new InvalidOperationException("Nested provider settings scrolling."); }
            if (actionName is not null)
            {
                // Finds the action by its automation name, which must be unique inside the
                // Settings viewport.
                var action = outer.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == actionName);
                action.BringIntoView();
                await Task.Delay(120);
                // Takes the button's bottom-left corner in viewport coordinates; with a 32px
                // button and a 500px viewport, that Y must lie between 31 and 501 for the whole
                // button to be visible.
                var actionPoint = action.TranslatePoint(new(0, action.Bounds.Height), outer);
                if (actionPoint is null || actionPoint.Value.Y > outer.Viewport.Height + 1 || actionPoint.Value.Y < action.Bounds.Height - 1)
                { throw new InvalidOperationException("Settings action cannot be reached by scrolling."); }
            }
            if (bottom)
            {
                // The guide must be open and visible while the source chooser stays closed,
                // Settings stays open and the Settings modal's child is disabled underneath.
                var guide = window.FindControl<Border>("ChromeChooserGuideModal")!;
                if (!model.IsChromeChooserGuideOpen || !guide.IsEffectivelyVisible ||
                    model.IsAudioInputChooserOpen || !model.IsSettingsModalOpen ||
                    window.FindControl<Border>("SettingsModal")!.Child!.IsEnabled)
                { throw new InvalidOperationException("Shared Chrome guide did not open above disabled Settings."); }
                // Being inside the chooser modal would mean the chooser's copy of the guide opened
                // instead of the shared one.
                if (guide.GetVisualAncestors().OfType<Border>().Any(parent => parent.Name == "AudioInputChooserModal"))
                { throw new InvalidOperationException("Shared Chrome guide is still nested in source chooser."); }
                checks.Add("PASS Settings opens the shared Chrome guide without opening the source chooser; Settings remains disabled underneath.");
            }
            if (chromeStatus)
            {
                // The status must lie fully inside the viewport vertically, be no wider than it,
                // and match ChromeSharedTabLabel exactly, so stale or clipped text fails.
                var status = outer.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Name == "ChromeSharedTabStatusText");
                status.BringIntoView();
                await Task.Delay(120);
                var statusPoint = status.TranslatePoint(new(), outer);
                if (statusPoint is null || statusPoint.Value.Y < -1 || statusPoint.Value.Y + status.Bounds.Height > outer.Viewport.Height + 1 || status.Bounds.Width > outer.Viewport.Width + 1 || status.Text != model.ChromeSharedTabLabel)
                { throw new InvalidOperationException("Chrome sharing text is clipped or stale."); }
                checks.Add($"PASS {name}: complete wrapped state text reachable inside Settings viewport; synthetic only.");
            }
            // Renders the whole window content at 96 DPI; the bounds are truncated to whole
            // pixels, and the using declaration disposes the bitmap when Shot returns.
            var target = (Control)window.Content!;
            using var bitmap = new RenderTargetBitmap(new(
                (int)target.Bounds.Width,
                (int)target.Bounds.Height),
                new(96, 96));
            bitmap.Render(target);
            bitmap.Save(Path.Combine(folder, $"{name}.png"), PngBitmapEncoderOptions.Default);
            checks.Add($"PASS {name}: same-row radios, exclusive selection/binding/lock, one scroll viewport, {target.Bounds.Width}x{target.Bounds.Height}; simulated only.");
        }

        // The first shot uses the Server 1 state set before the helper.
        await Shot("01-google");
        // Checking the control must push the change into the model, which tests the
        // control-to-model direction; Shot tests the reverse.
        var server2Radio = window.GetVisualDescendants().OfType<RadioButton>().Single(control => control.Name == "Server2RadioButton");
        server2Radio.IsChecked = true;
        if (!model.UseBackupServer) { throw new InvalidOperationException("Server 2 radio did not update provider."); }
        await Shot("02-openai");
        (window.GetVisualDescendants().OfType<RadioButton>()
            .Single(control => control.Name == "Server1RadioButton")).IsChecked = true;
        if (model.UseBackupServer) { throw new InvalidOperationException("Server 1 radio did not update provider."); }
        await Shot("03-server1-radio");
        // Re-selects Server 2 and starts a session, so shot 04 records the radios in their
        // running-session lock state.
        server2Radio.IsChecked = true;
        model.IsRunning = true;
        await Shot("04-session-locked");
        // While running, turning UseBackupServer off must leave the provider on OpenAI, the
        // provider tied to Server 2 in this run.
        model.UseBackupServer = false;
        if (model.SelectedAiProvider != AiProvider.OpenAI) { throw new InvalidOperationException("Active session switched provider."); }
        // Ends the session before any later step changes Settings or audio inputs.
        model.IsRunning = false;
        // The flag must match exactly; this path stops after the provider steps, checks that no
        // bridge port or capture owner was opened, and writes the checks collected so far.
        if (Environment.GetCommandLineArgs().Contains("--capture-provider-labels-only", StringComparer.Ordinal))
        {
            if (model.ChromeBridgePort.HasValue || model.AudioInputsForTests.HasCaptureOwner)
            { throw new InvalidOperationException("Provider label capture opened audio/bridge resources."); }
            checks.Add("PASS provider radio scope: Server 1 and Server 2 on one row, both binding directions and active-session lock; no capture/cloud. Other Settings flows excluded.");
            File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks); return;
        }
        // Each of these shots only checks that the named Settings button can be scrolled into
        // view; none of their commands is invoked.
        await Shot("05-settings-logs", actionName: "Mở thư mục nhật ký");
        await Shot("06-chrome-settings", actionName: "Thử kết nối tiện ích Chrome");
        await Shot("06-chrome-unlink-action", actionName: "Hủy liên kết tiện ích Chrome");
        checks.Add("PASS Chrome unlink action reachable in Settings viewport; presentation only, command not invoked.");
        // A long synthetic tab title that forces the status text to wrap inside Settings.
        var historicalSource = "Dữ liệu kiểm thử Chrome · tên tab dài để kiểm tra trạng thái và cách xuống dòng trong Cài đặt";
        // Each tuple gives the file suffix, the source state, whether stopping was confirmed, the
        // expected label prefix and the expected version label; for "closed", the fixture reports
        // 1.2.3 from the source, yet the label must read 1.0.0.
        foreach (var (name, state, confirmedStopped, title, version) in new[] {
            ("sharing", AudioInputSourceState.Active, false, "Tab đang chia sẻ:", "1.2.3"),
            ("stopping", AudioInputSourceState.Stopping, false, $"Đang dừng chia sẻ tab:", "1.2.3"),
            ("closed", AudioInputSourceState.Ready, true, "Chưa chia sẻ tab", "1.0.0"),
            ("unconfirmed", AudioInputSourceState.Ready, false, "Chưa xác nhận trạng thái chia sẻ tab:", "1.2.3") })
        {
            // Only the "unconfirmed" case passes restart as true.
            model.SetChromeSharePresentationCaptureFixture(
                new(historicalSource, "1.2.3", state, confirmedStopped), "1.0.0",
                restart: name == "unconfirmed");
            if (!model.ChromeSharedTabLabel.StartsWith(title, StringComparison.Ordinal) ||
                model.ChromeExtensionVersionLabel != version) { throw new InvalidOperationException("Chrome sharing status/version presentation mismatch."); }
            // A confirmed-stopped source may still carry its old title, but the label must not
            // show it as if it were still shared.
            if (confirmedStopped && model.ChromeSharedTabLabel.Contains(historicalSource, StringComparison.Ordinal))
            { throw new InvalidOperationException("Closed source history was displayed as sharing."); }
            await Shot($"06-chrome-{name}-synthetic", chromeStatus: true);
            checks.Add($"PASS Chrome {name}: current sharing state and owner version; authored fixture, no capture.");
        }
        // Removes the Chrome fixture before the guide is opened, so later steps no longer see the
        // synthetic status.
        model.ClearChromeSharePresentationCaptureFixture();
        var chromeButton = window.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "SettingsChromeGuideButton");
        chromeButton.BringIntoView();
        await Task.Delay(120);
        // The button takes focus before its command runs, so the Escape check below can confirm
        // that focus comes back to it.
        chromeButton.Focus();
        chromeButton.Command!.Execute(null);
        await Shot("07-chrome-installation-guide", bottom: true);
        // Keeps this Border so the chooser step can prove it reopens the very same guide instance.
        var chromeChooserGuide = window.FindControl<Border>("ChromeChooserGuideModal")!;
        // Raises Escape on the guide itself, without delivering real keyboard input; the guide
        // must close, Settings must stay open and enabled, and focus must return to the guide
        // button.
        chromeChooserGuide.RaiseEvent(new KeyEventArgs
        { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        await Task.Delay(120);
        if (model.IsChromeChooserGuideOpen || !model.IsSettingsModalOpen || !chromeButton.IsEffectivelyEnabled || window.FocusManager?.GetFocusedElement() != chromeButton)
        { throw new InvalidOperationException("Escape did not close shared guide and restore Settings focus."); }
        checks.Add("PASS shared guide Escape returns to Settings and restores its guide button focus.");
        if (model.ChromeBridgePort.HasValue || model.AudioInputsForTests.HasCaptureOwner)
        { throw new InvalidOperationException("Settings presentation opened native resources."); }

        // Closes Settings and switches the chooser into its fixture mode for the per-group loop.
        model.IsSettingsModalOpen = false;
        model.SetAudioInputChooserCaptureFixture(true);
        foreach (var group in model.AudioInputGroups)
        {
            // Closing first resets the chooser, which clears the choices and draft left by the
            // previous group, as the cancel check below requires.
            model.CloseAudioInputChooserCommand.Execute(null);
            model.SelectedAudioInputGroup = group;
            model.IsAudioInputChooserOpen = true;
            // Maps the group type to a processing profile; every type other than the physical
            // device and the microphone uses the digital profile.
            var processing = group.Type switch
            {
                AudioInputSourceType.PhysicalInputDevice => AudioSourceProcessingProfile.LineInput,
                AudioInputSourceType.Microphone => AudioSourceProcessingProfile.Microphone,
                _ => AudioSourceProcessingProfile.Digital
            };
            // Adds one synthetic row per group; its second availability flag is false only for
            // Chrome tabs, and its playback activity is Unknown for physical inputs and
            // microphones and Playing for the rest.
            model.AudioInputChoices.Add(new(new(
                new(group.Type, "qa-source", processing),
                "Nguồn tổng hợp để kiểm tra bố cục",
                new(true, group.Type != AudioInputSourceType.ChromeTab, false, true),
                "qa-identity", null)
            {
                PlaybackActivity = group.Type is AudioInputSourceType.PhysicalInputDevice or AudioInputSourceType.Microphone
                    ? AudioInputPlaybackActivity.Unknown
                    : AudioInputPlaybackActivity.Playing
            }));
            AudioInputChoice? iconChoice = null;
            if (group.Type == AudioInputSourceType.ApplicationLoopback)
            {
                // Only the application loopback group gets a second row, which uses the running
                // executable's path as its icon source.
                iconChoice = new(new(new(AudioInputSourceType.ApplicationLoopback, "qa-icon",
                    AudioSourceProcessingProfile.Digital),
                    "DỮ LIỆU KIỂM THỬ · icon từ executable cục bộ",
                    new(true, true, false, true),
                    "qa-icon", Environment.ProcessPath));
                model.AudioInputChoices.Add(iconChoice);
                // That row must yield a 32x32 icon, while the first row, which has no path, must
                // show the metadata fallback.
                if (!iconChoice.HasApplicationIcon ||
                    iconChoice.ApplicationIcon!.PixelSize != new PixelSize(32, 32) ||
                    !model.AudioInputChoices[0].ShowApplicationFallback)
                { throw new InvalidOperationException("Application icon extraction or metadata fallback failed."); }
            }
            if (group.Type == AudioInputSourceType.ChromeTab)
            {
                // Adds a closed-tab row marked unavailable; with the first row drafted,
                // confirmation must be impossible, the first row must not be selectable, and the
                // closed row must not be available.
                model.AudioInputChoices.Add(new(new(
                    new(group.Type, "qa-closed", processing),
                    "Tab đã đóng — dữ liệu kiểm thử",
                    new(false, false, false, false, "Tab đã đóng."),
                    "qa-closed", null)));
                model.DraftAudioInputChoice = model.AudioInputChoices[0];
                if (model.CanConfirmAudioInputChoice || model.AudioInputChoices[0].CanSelect || model.AudioInputChoices[1].Available)
                { throw new InvalidOperationException("Chrome metadata selection/readiness presentation is incorrect."); }
            }
            model.AudioInputChooserMessage = "Chọn nguồn rồi nhấn Sử dụng nguồn.";
            // Every group ends with the first synthetic row as the draft.
            model.DraftAudioInputChoice = model.AudioInputChoices[0];
            await Task.Delay(180);
            if (group.Type == AudioInputSourceType.ChromeTab)
            {
                // Any open error alert is closed first, because the guide check fails if an alert
                // is still showing.
                if (model.IsErrorAlertOpen) { model.CloseErrorAlertCommand.Execute(null); }
                var guide = window.FindControl<Button>("ChromeUnpackedGuideButton")!;
                guide.Focus();
                guide.Command!.Execute(null);
                await Task.Delay(120);
                // The chooser's guide button must open the same Border kept from the Settings
                // step, above a disabled chooser area.
                if (!ReferenceEquals(chromeChooserGuide, window.FindControl<Border>("ChromeChooserGuideModal")) ||
                    !chromeChooserGuide.IsEffectivelyVisible || model.IsErrorAlertOpen ||
                    window.FindControl<Grid>("AudioInputChooserAvailableArea")!.IsEffectivelyEnabled)
                { throw new InvalidOperationException("Source chooser did not open the same shared guide above disabled chooser."); }
                var scroll = window.FindControl<ScrollViewer>("ChromeUnpackedGuideScroll")!;
                // Scrolls to the bottom; an extent of 900 with a viewport of 600 gives an offset
                // of 300, and content that already fits gives 0.
                scroll.Offset = new(0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height));
                await Task.Delay(120);
                var guideTarget = (Control)window.Content!;
                using var guideBitmap = new RenderTargetBitmap(new(
                    (int)guideTarget.Bounds.Width,
                    (int)guideTarget.Bounds.Height),
                    new(96, 96));
                guideBitmap.Render(guideTarget);
                guideBitmap.Save(Path.Combine(folder, "07-shared-guide-source-bottom.png"), PngBitmapEncoderOptions.Default);
                // Closing with the X command must leave the chooser open and put focus back on the
                // chooser's guide button.
                window.FindControl<Button>("CloseChromeChooserGuideButton")!.Command!.Execute(null);
                await Task.Delay(120);
                if (model.IsChromeChooserGuideOpen || !model.IsAudioInputChooserOpen || window.FocusManager?.GetFocusedElement() != guide)
                { throw new InvalidOperationException("Shared guide X did not return focus to source chooser."); }
                checks.Add("PASS source chooser reuses identical guide instance, scrolls, closes with X and restores source-chooser focus.");
            }
            var modal = window.FindControl<Border>("AudioInputChooserModal")!;
            var cancel = window.FindControl<Button>("CloseAudioInputChooserButton")!;
            // The chooser must have no separate Cancel button; its X close acts as cancel.
            if (window.FindControl<Button>("CancelAudioInputChooserButton") is not null)
            { throw new InvalidOperationException("Source chooser closes using X without a Cancel button."); }
            // The two actions are the X close and the confirm button, which is found by its text
            // content.
            var actions = new[] { cancel, modal.GetVisualDescendants().OfType<Button>().Single(button => button.Content?.ToString() == "Sử dụng nguồn") };
            var target = (Control)window.Content!;
            foreach (var action in actions)
            {
                var point = action.TranslatePoint(new(), target);
                // Each action must sit inside the window content; the right and bottom edges get
                // 1px of slack, while the left and top edges get none.
                if (point is null || point.Value.X < 0 || point.Value.Y < 0 ||
                    point.Value.X + action.Bounds.Width > target.Bounds.Width + 1 ||
                    point.Value.Y + action.Bounds.Height > target.Bounds.Height + 1)
                { throw new InvalidOperationException("Source chooser action overflowed the viewport."); }
            }
            // The Chrome group skips this check because focus was moved to the guide button above.
            if (group.Type != AudioInputSourceType.ChromeTab && !cancel.IsFocused)
            { throw new InvalidOperationException("Source chooser close did not receive focus."); }
            using var chooserBitmap = new RenderTargetBitmap(new(
                (int)target.Bounds.Width,
                (int)target.Bounds.Height),
                new(96, 96));
            chooserBitmap.Render(target);
            // Saves one screenshot per group, named after the group type.
            chooserBitmap.Save(Path.Combine(folder, $"08-source-{group.Type}.png"), PngBitmapEncoderOptions.Default);
            // Snapshots the source and provider so the test can prove that cancelling changes
            // neither.
            var selectedBeforeCancel = model.SelectedAudioInputSource;
            var providerBeforeCancel = model.SelectedAiProvider;
            // The X button must be visible, enabled and bound to the model's close command itself.
            if (!cancel.IsEffectivelyVisible || !cancel.IsEnabled || cancel.Command != model.CloseAudioInputChooserCommand) { throw new InvalidOperationException("Source chooser cancel is not bound and available."); }
            // Cancelling must close the chooser, drop the draft and every choice, and keep the
            // source and provider unchanged.
            cancel.Command.Execute(cancel.CommandParameter);
            if (model.IsAudioInputChooserOpen || model.DraftAudioInputChoice is not null ||
                model.AudioInputChoices.Count != 0 || model.SelectedAudioInputSource != selectedBeforeCancel ||
                model.SelectedAiProvider != providerBeforeCancel)
            { throw new InvalidOperationException("Cancel changed the source/provider or retained the draft."); }
            if (iconChoice is not null)
            {
                // Cancelling must also release the icon bitmap of the loopback row.
                if (iconChoice.ApplicationIcon is not null)
                { throw new InvalidOperationException("Cancel retained the application bitmap."); }
                checks.Add("PASS application icon: local executable 32px bitmap, metadata-only fallback, cancel releases bitmap; labeled fixture, no capture.");
            }
            // Reopens the chooser so Escape can be tested; the check runs straight after the event
            // with no delay.
            model.IsAudioInputChooserOpen = true;
            modal.RaiseEvent(new KeyEventArgs
            { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            if (model.IsAudioInputChooserOpen) { throw new InvalidOperationException("Escape did not close source chooser."); }
            checks.Add($"PASS source chooser {group.Type}: synthetic row, two actions in viewport, focus, bound close preserves source/provider and clears draft, Escape; no capture.");
        }
        // Single throws unless exactly one application loopback group exists.
        var unsupportedGroup = model.AudioInputGroups.Single(group => group.Type == AudioInputSourceType.ApplicationLoopback);
        // The finally block closes the chooser and makes the group available again, even when a
        // check throws.
        try
        {
            model.SelectedAudioInputGroup = unsupportedGroup;
            // Marks the group unavailable with a reason, and the chooser message shows that same
            // reason.
            unsupportedGroup.SetAvailability(new(
                false, "Tính năng này không được Windows hiện tại hỗ trợ."));
            model.IsAudioInputChooserOpen = true;
            model.AudioInputChooserMessage = unsupportedGroup.UnavailableReason;
            model.AudioInputChoices.Add(new(new(
                new(unsupportedGroup.Type, "qa-unsupported", AudioSourceProcessingProfile.Digital),
                "DỮ LIỆU KIỂM THỬ · Windows không hỗ trợ process loopback",
                new(false, false, false, false, unsupportedGroup.UnavailableReason),
                "qa-unsupported", null)));
            var combo = window.FindControl<ComboBox>("AudioInputGroupComboBox")!;
            combo.IsDropDownOpen = true;
            await Task.Delay(180);
            // Container index 2 is expected to hold this group; the DataContext check confirms it,
            // and the item must be disabled, carry the exact reason as its tooltip, and leave
            // confirmation off.
            var unsupportedItem = combo.ContainerFromIndex(2) as ComboBoxItem;
            if (unsupportedItem is null || unsupportedItem.IsEnabled ||
                unsupportedItem.DataContext != unsupportedGroup ||
                ToolTip.GetTip(unsupportedItem)?.ToString() != unsupportedGroup.UnavailableReason ||
                model.CanConfirmAudioInputChoice)
            { throw new InvalidOperationException("Unsupported source group is not disabled in the actual ComboBox item."); }
            // The first group must stay enabled, which shows the change touched only this group.
            if (combo.ContainerFromIndex(0)?.IsEnabled != true)
            { throw new InvalidOperationException("Unsupported application group disabled unrelated input groups."); }
            // The last visual ancestor is the root of the drop-down's visual tree, rendered
            // separately because it lies outside the window content.
            var unsupportedPopup = unsupportedItem.GetVisualAncestors().OfType<Control>().Last();
            using var unsupportedPopupBitmap = new RenderTargetBitmap(new(
                (int)unsupportedPopup.Bounds.Width,
                (int)unsupportedPopup.Bounds.Height),
                new(96, 96));
            unsupportedPopupBitmap.Render(unsupportedPopup);
            unsupportedPopupBitmap.Save(Path.Combine(folder, "08-source-unsupported-group-popup-synthetic.png"), PngBitmapEncoderOptions.Default);
            combo.IsDropDownOpen = false;
            await Task.Delay(120);
            // A second shot, taken after the drop-down closes, shows the chooser with the
            // unavailable group selected.
            var ownerTarget = (Control)window.Content!;
            using var unsupportedOwnerBitmap = new RenderTargetBitmap(new(
                (int)ownerTarget.Bounds.Width,
                (int)ownerTarget.Bounds.Height),
                new(96, 96));
            unsupportedOwnerBitmap.Render(ownerTarget);
            unsupportedOwnerBitmap.Save(Path.Combine(folder, "08-source-unsupported-application-synthetic.png"), PngBitmapEncoderOptions.Default);
            checks.Add("PASS unsupported application group: labeled synthetic OS state, actual disabled ComboBoxItem/exact reason, other inputs enabled/no confirmation/no capture.");
        }
        finally
        {
            model.CloseAudioInputChooserCommand.Execute(null);
            unsupportedGroup.SetAvailability(new(true, null));
        }
        // Turns the chooser fixture mode off before the Home checks.
        model.SetAudioInputChooserCaptureFixture(false);
        // Keeps the current restore message so the finally block can put it back.
        var requestedRestore = model.AudioInputRestoreMessage;
        try
        {
            model.AudioInputRestoreMessage = "DỮ LIỆU KIỂM THỬ · Nguồn âm thanh trước đó không còn khả dụng. Hãy chọn lại nguồn trong Nguồn âm thanh trên App.";
            await Task.Delay(180);
            // Exactly one HomeView must exist; the warning is found by name inside it.
            var home = window.GetVisualDescendants().OfType<HomeView>().Single();
            var warning = home.FindControl<TextBlock>("AudioInputRestoreWarning")!;
            warning.BringIntoView();
            await Task.Delay(120);
            // The warning must be visible, match the message, be no wider than its nearest
            // ScrollViewer, and lie fully inside that viewport after scrolling, within 1px.
            var scroll = warning.GetVisualAncestors().OfType<ScrollViewer>().First();
            var point = warning.TranslatePoint(new(0, 0), scroll);
            if (!warning.IsEffectivelyVisible || warning.Text != model.AudioInputRestoreMessage ||
                warning.Bounds.Width > scroll.Viewport.Width + 1 || point is null ||
                point.Value.Y < -1 || point.Value.Y + warning.Bounds.Height > scroll.Viewport.Height + 1)
            { throw new InvalidOperationException("Restored source warning does not wrap within the Home viewport."); }
            var target = (Control)window.Content!;
            using var restoreWarningBitmap = new RenderTargetBitmap(new(
                (int)target.Bounds.Width,
                (int)target.Bounds.Height),
                new(96, 96));
            restoreWarningBitmap.Render(target);
            restoreWarningBitmap.Save(Path.Combine(folder, "09-source-restore-unavailable-synthetic.png"), PngBitmapEncoderOptions.Default);
            checks.Add("PASS restored-source warning: labeled synthetic Home message wraps and is reachable by scrolling; no capture.");
            // Clearing the message must hide the warning and turn HasAudioInputRestoreMessage off.
            model.AudioInputRestoreMessage = "";
            await Task.Delay(120);
            if (warning.IsVisible || model.HasAudioInputRestoreMessage)
            { throw new InvalidOperationException("Cleared restored-source warning remains visible."); }
            // No bridge port or capture owner may be open after the Home rendering.
            if (model.ChromeBridgePort.HasValue || model.AudioInputsForTests.HasCaptureOwner)
            { throw new InvalidOperationException("Restored-source rendering opened capture/bridge resources."); }
            checks.Add("PASS cleared restored-source warning hidden; no capture/bridge owner.");
        }
        finally
        {
            // Restores the saved message, even when a check above threw.
            model.AudioInputRestoreMessage = requestedRestore;
        }
        // Reached only when every check has passed; writes all collected PASS lines.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
    }
}
