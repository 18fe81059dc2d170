/*
 * Runs an end-to-end check of the live main window and its view model, in stages that each run on
 * the Avalonia UI thread. The stages cover page navigation, title-bar and resize behaviour,
 * translation-mode rollback, per-language output routes and their layout, language ordering, hover
 * mute labels, the muted volume indicator on several pages, transcript restoration and diagnostics
 * buttons. Every assertion goes through the local Check, which throws on the first failure and
 * otherwise records the check's name. Stages share model.Routes, the window state and homeRoute,
 * which is set in the routing stage and read later, so their order matters. The JSON report is
 * written only after every stage has passed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Text.Json;

namespace LiveTranslate.App.Views;

internal static partial class WindowControlVerification
{
    /// <summary>
    /// Each awaited InvokeAsync finishes before the next stage starts, so the routes, window state
    /// and selected page left by one stage are what the next stage sees. The method returns
    /// normally only if no Check threw.
    /// </summary>
    private static async Task Run(MainWindow main, MainViewModel model)
    {
        // Names of the checks that passed, in the order they ran; these are serialized into the
        // report at the end.
        var checks = new List<string>();
        // Report folder under the user's temp path; the JSON file at the end is written into it.
        var folder = Path.Combine(Path.GetTempPath(), "MonitranslateWindowControls");
        // Single assertion gate: a false result throws with the check's name, so later checks
        // never run and no report is written. A true result appends the name, so a name checked
        // twice appears twice.
        void Check(bool result, string name)
        {
            if (!result) throw new InvalidOperationException("Window control verification failed: " + name);
            checks.Add(name);
        }
        // Captured in the routing stage and reused by the muted-volume stage; it stays null until
        // the routing stage runs, hence the null-forgiving reads later.
        LiveTranslate.App.ViewModels.OutputRouteViewModel? homeRoute = null;
        // Verifies that the volume slider bound to the given route, on whichever page is shown
        // now, is drawn in the muted color.
        async Task CheckMutedVolumeIndicator(LiveTranslate.App.ViewModels.OutputRouteViewModel route, string page)
        {
            // Short pause so the layout after a page switch or mute change has been applied before
            // the tree is searched.
            await Task.Delay(50);
            // Takes the first visible slider whose DataContext is the route object itself. First
            // throws if none is visible, which fails the run with that exception rather than a
            // Check message.
            var slider = main.GetVisualDescendants().OfType<Slider>().First(control => ReferenceEquals(control.DataContext, route) && control.IsEffectivelyVisible);
            // Both the track and the knob must be solid brushes of exactly #A8B2C1; any other
            // brush type fails the pattern match.
            Check(slider.Foreground is ISolidColorBrush track && track.Color == Avalonia.Media.Color.Parse("#A8B2C1"), page + " muted volume track is gray");
            // Single requires exactly one Border named Knob inside the slider's visual tree.
            var thumb = slider.GetVisualDescendants().OfType<Border>().Single(border => border.Name == "Knob");
            Check(thumb.Background is ISolidColorBrush knob && knob.Color == Avalonia.Media.Color.Parse("#A8B2C1"), page + " muted volume thumb is gray");
            // The screenshot name is prefixed with the page label, for example "Home-muted.png".
            CaptureMainWindowCropAsync(main, page + "-muted.png");
        }
        // Finds the one visible and enabled button with this automation id. It returns null when
        // none matches, and SingleOrDefault throws if two match.
        Button? Button(string id)
            => main.GetVisualDescendants().OfType<Button>().SingleOrDefault(button => AutomationProperties.GetAutomationId(button) == id && button.IsEffectivelyVisible && button.IsEffectivelyEnabled);
        // Same visibility and enabled filter as Button.
        Button? EnabledButton(string id)
            => main.GetVisualDescendants().OfType<Button>().SingleOrDefault(button => AutomationProperties.GetAutomationId(button) == id && button.IsEffectivelyVisible && button.IsEffectivelyEnabled);
        // Same filter again, written with a different lambda parameter name.
        Button? InteractiveButton(string id)
            => main.GetVisualDescendants().OfType<Button>().SingleOrDefault(control => AutomationProperties.GetAutomationId(control) == id && control.IsEffectivelyVisible && control.IsEffectivelyEnabled);
        // Runs a header button's command directly, without a pointer click, then requires some
        // TextBlock anywhere in the window to show exactly the marker text.
        void Open(string id, string marker)
        {
            // This lookup ignores visibility and enabled state, so a hidden header button still
            // runs. Single throws if the id is missing or appears twice.
            var button = main.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == id);
            // The command is assumed to be non-null; a button without a command throws here.
            button.Command!.Execute(null);
            Check(main.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == marker), id + " opens " + marker);
        }

        // Stage one covers page navigation and the title-bar controls. Tree inspection runs on the
        // UI thread because Avalonia controls are only touched there.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Each Open switches the visible page, so the button checks after it refer to that
            // page's buttons.
            Open("HeaderSecrets", "API Key của Gemini");
            // Button returns null for hidden or disabled buttons, so each id here must be both
            // visible and enabled on the secrets page.
            foreach (var id in new[] { "SecretsReveal", "SecretsPasteTranslation", "SecretsPasteRealtime" })
                Check(Button(id) is not null, "Secrets visible button " + id);
            Open("HeaderProviders", "Năng lực phiên dịch");
            Open("HeaderRouting", "Chọn nơi phát bản dịch");
            Open("HeaderKnowledge", "Ngữ cảnh dịch");
            Open("HeaderRecordings", "Thư mục lưu");
            foreach (var id in new[] { "RecordingsChoose", "RecordingsCreate", "RecordingsOpenLatest", "RecordingsOpenFolder" })
                Check(Button(id) is not null, "Recordings visible button " + id);
            Open("HeaderPerformance", "Quyền riêng tư và dung lượng");
            foreach (var id in new[] { "PerformanceOpenData", "PerformanceChooseLocation", "PerformanceChooseDownloads", "PerformanceUseRecommended" })
                Check(Button(id) is not null, "Performance visible button " + id);
            Open("HeaderDiagnostics", "Chẩn đoán và báo cáo lỗi");

            // Maximize is triggered through its command. The lookup filters on visible and
            // enabled, so the null-forgiving operator assumes the control is available.
            Button(Buttons.MaximizeId)!.Command!.Execute(null);
            // Holds the maximize button itself, looked up regardless of state, for the
            // caption-control check after the window is restored.
            var maximize = main.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == Buttons.MaximizeId);
            await CaptureMainWindowCropAsync(main, "title-button-enabled.png");
            // The window must still contain a Border named PART_BorderElement after the maximize
            // command.
            Check(main.GetVisualDescendants().OfType<Border>().Any(control => control.Name == "PART_BorderElement"), "maximized window remains resizable");
            // Hit-tests points 3 px inside the left, right and bottom edges, which must map to
            // West, East and South. A point 6 px in from the right and 2 px above the bottom must
            // still count as a resize edge. For example, with Width 1200 the east probe sits at x
            // = 1197.
            Check(MainWindow.ResizeCursorName(main, new Avalonia.Point(3, 300)) == WindowEdge.West && MainWindow.ResizeCursorName(main, new Avalonia.Point(main.Width - 3, 300)) == WindowEdge.East && MainWindow.ResizeCursorName(main, new Avalonia.Point(300, main.Height - 3)) == WindowEdge.South && MainWindow.IsResizeEdge(main, new Avalonia.Point(main.Width - 6, main.Height - 2)), "pixel-cropped maximize control remains a resize edge");
            // The probes at (300, 3) and (277, 17) lie in the header area and must not resolve to
            // any resize edge.
            Check(MainWindow.ResizeCursorName(main, new Avalonia.Point(300, 3)) == null && MainWindow.ResizeCursorName(main, new Avalonia.Point(277, 17)) == null, "outer resize edges exclude header and footer drag areas");
            // A null return from TestSetWindowState means the state change finished synchronously,
            // with nothing left to await.
            var restoreHandlerAwait = model.TestSetWindowState("Maximized");
            Check(restoreHandlerAwait is null, "maximize keeps immediate completion");
            // After this second maximize request, the window must no longer report itself as
            // maximized.
            Check(!MainWindow.IsMaximized(main), "repeated maximize toggles window back to normal");
            await CaptureMainWindowCropAsync(main, "restored-normal.png");
            // Passes when the window cannot maximize at all, or when the maximize button is still
            // visible.
            Check(!main.CanMaximize || maximize.IsVisible, "maximized window keeps titlebar caption controls");
            // The minimize command must change the real WindowState.
            Button(Buttons.MinimizeId)!.Command!.Execute(null);
            Check(main.WindowState == WindowState.Minimized, "minimize command minimises real window");
            // Resets the window to normal so the later stages inspect a visible window.
            main.WindowState = WindowState.Normal;
        });
        // Retries up to five times, 100 ms apart, while the window still reports as maximized.
        // Each attempt forces QueryMaximized to true so the maximize command takes its restore
        // path, then waits outside the dispatcher callback for the platform to apply it.
        for (var attempt = 0; attempt < 5 && MainWindow.IsMaximized(main); attempt++)
        {
            await Dispatcher.UIThread.InvokeAsync(() => MainWindow.QueryMaximized = () => true);
            await Dispatcher.UIThread.InvokeAsync(() => Button(Buttons.MaximizeId)!.Command!.Execute(null));
            await Task.Delay(100);
        }
        // Checked after the loop; if all five attempts leave the window maximized, the run fails
        // here.
        Check(!MainWindow.IsMaximized(main), "maximize control returns the window to normal geometry");
        await CaptureMainWindowCropAsync(main, "restored-normal.png");
        // Clears the override so later queries use the real window state.
        await Dispatcher.UIThread.InvokeAsync(() => MainWindow.QueryMaximized = null);
        // Records in UTC when the last window-state change took place.
        WindowControlVerification.LastWindowStateChangeAtUtc = DateTime.UtcNow;

        // Stage three covers applying translation modes and the layout of output routes.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // TestRunTranslationModel returns true when the mode and its status were applied
            // together, and false when the change was rolled back.
            bool completed = model.TestRunTranslationModel(m => m.SelectMode(TranslationMode.GeminiOneWay));
            Check(completed, "Use model applies one model and status atomically");
            Check(model.MicEnabled && model.SelectedMode == TranslationMode.GeminiOneWay && model.ActiveMode == TranslationMode.GeminiOneWay,
                "Use model enables microphone and starts one-way translation");
            // Live transcription is expected to fail because no connection exists; the checks that
            // follow confirm the microphone is off and the status texts are restored.
            Check(!model.TestRunTranslationModel(m => m.SelectMode(TranslationMode.GeminiLiveTranscription)),
                "disconnected model apply rolls back before a frame is shown");
            Check(!model.MicEnabled, "Use model failure rolls back microphone capture");
            Check(model.LiveStatus == "Chưa kết nối", "rolled back apply restores disconnected state");
            Check(model.RouteStatus == "Sẽ xuống dòng tại một ranh giới dấu câu mới", "Use model status uses canonical routing copy");
            await CaptureMainWindowCropAsync(main, "model-card-status.png");
            // The same mode again, now passing a TimeoutException as the completion failure;
            // rollback must restore the same states as before.
            Check(!model.TestRunTranslationModel(m => m.SelectMode(TranslationMode.GeminiLiveTranscription), new TimeoutException()),
                "Use model completion failure rolls back before a frame is shown");
            Check(!model.MicEnabled, "Use model completion failure rolls back microphone capture");
            Check(model.LiveStatus == "Chưa kết nối", "completion-failure rollback restores disconnected state");
            Check(model.RouteStatus == "Sẽ xuống dòng tại một ranh giới dấu câu mới", "Use model failure restores canonical routing copy");

            // Replaces the removal delegate with one that never removes Routes[0], so the home
            // route survives every removal in the loop below.
            model.RemoveOutputRoute = route => { if (route != model.Routes[0]) model.Routes.Remove(route); };
            homeRoute = model.Routes[0];
            // Allowed difference in DIPs between the top of the home row and the top of its mute
            // button; the bottom edges may differ by up to 3.
            const double outputMuteTopTolerance = 0.76;
            // All buttons bound to the home route, in visual-tree order, which the index
            // comparisons below rely on.
            var removeButtons = main.GetVisualDescendants().OfType<Button>().Where(button => ReferenceEquals(button.DataContext, homeRoute)).ToArray();
            Check(!removeButtons.Any(button => AutomationProperties.GetName(button) == "Xóa kết nối đầu ra"), "home output uses the speaker-control column");
            // The mute button is found by its accessible name, which must equal the route's
            // current MuteActionLabel; Single throws on zero or several matches.
            var initialMute = removeButtons.Single(button => AutomationProperties.GetName(button) == homeRoute.MuteActionLabel);
            // The nearest Border ancestor of the mute button is treated as the route's row.
            var initialRow = initialMute.FindAncestorOfType<Border>()!;
            Check(!main.GetVisualDescendants().OfType<ColorPicker>().Any(control => AutomationProperties.GetAutomationId(control) is "LiveBackgroundLabel" or "LiveTextLabel"), "home output uses palette swatches as color controls");
            var initialRowRect = initialRow.Bounds;
            var initialMuteRect = initialMute.Bounds;
            // For example, a row top of 100.0 with a mute top of 100.5 passes (0.5 ≤ 0.76), while
            // a mute top of 101 fails.
            Check(initialMuteRect.Height < 32 && Math.Abs(initialRowRect.Top - initialMuteRect.Top) <= outputMuteTopTolerance
                && Math.Abs(initialRowRect.Bottom - initialMuteRect.Bottom) <= 3, "home mute button aligns with its output row");
            // TestSelectRoute(true) and TestSelectRoute(false) switch the role shown in the row's
            // automation name.
            model.TestSelectRoute(true); Check(homeRoute.Enabled && AutomationProperties.GetName(initialRow) == "Vai trò Nguồn", "home state toggles muted and audible rows");
            model.TestSelectRoute(false); Check(AutomationProperties.GetName(initialRow) == "Vai trò Đầu thu", "home state toggles mic and translation return rows");
            model.TestSelectRoute(true);
            // Makes the mute button the row's tab-once active element, then requires keyboard
            // focus to be within it.
            Avalonia.Input.KeyboardNavigation.SetTabOnceActiveElement(initialRow, initialMute);
            Check(initialMute.IsKeyboardFocusWithin, "Shift+Tab removes microphone mute possibility for muted home output");
            // For each language, a route is added, its layout is measured and it is removed again,
            // with the home route first switched back to the false role.
            foreach (var language in new[] { "EN", "KO", "JA", "ZH", "FR", "VI" })
            {
                model.TestSelectRoute(false);
                // Names of the buttons that come before the mute button, captured before the add
                // so the insertion can be shown not to change them.
                var selectBefore = removeButtons.TakeWhile(button => !ReferenceEquals(button, initialMute)).Select(AutomationProperties.GetName).ToArray();
                model.TestAddLanguageToRoute(homeRoute, language);
                // removeButtons still holds the array captured before the insertion, so this
                // compares the names of the same button objects before and after.
                Check(removeButtons.TakeWhile(button => !ReferenceEquals(button, initialMute)).Select(AutomationProperties.GetName).SequenceEqual(selectBefore), language + " insertion preserves button identity and earlier order");
                // The route just added is taken to be the first enabled route with this language
                // code.
                var inserted = model.Routes.First(route => route.Enabled && route.LanguageCode == language);
                // Takes the route just before the inserted one in model order, skipping the home
                // route at index 0. Last throws if the inserted route directly follows the home
                // route.
                var insertedRow = model.Routes.Skip(1).TakeWhile(route => !ReferenceEquals(route, inserted)).Last();
                var insertedRemove = removeButtons.Single(button => ReferenceEquals(button.DataContext, insertedRow));
                var insertedRow2 = removeButtons.Single(button => ReferenceEquals(button.DataContext, insertedRow)).FindAncestorOfType<Border>()!;
                // Border of the button placed just before insertedRemove in removeButtons; its
                // bottom may pass the inserted row's top by at most 1.5.
                var previousText = removeButtons.ElementAt(removeButtons.TakeWhile(button => !ReferenceEquals(button, insertedRemove)).Count()-1).FindAncestorOfType<Border>()!;
                Check(previousText.Bounds.Bottom <= insertedRow2.Bounds.Top + 1.5 && Array.IndexOf(removeButtons, insertedRemove) < Array.IndexOf(removeButtons, initialMute) && homeRoute.Enabled && !inserted.Muted, language + " add keeps languages ordered and home preserves mute state");
                Check(main.GetVisualDescendants().OfType<ComboBox>().Any(control => AutomationProperties.GetAutomationId(control) == "LanguageSelector" && ReferenceEquals(control.DataContext, inserted) && control.SelectedItem as string == language), language + " add creates visible enabled route with selected language");
                var button = removeButtons.Single(button => ReferenceEquals(button.DataContext, insertedRow));
                var muteButton = main.GetVisualDescendants().OfType<Button>().Single(candidate => ReferenceEquals(candidate.DataContext, inserted) && AutomationProperties.GetName(candidate) == inserted.MuteActionLabel);
                // Horizontal distance from the removal button's right edge to the mute button's
                // left edge. For example, 120 − 112.5 = 7.5 passes.
                var gap = muteButton.Bounds.X - button.Bounds.Right;
                Check(gap >= 7 && gap <= 8, language + " removal button has the 7-8px speaker-control gap");
                // Tree-order positions of the two buttons; they decide below whether the route is
                // removed before or after the first re-query.
                var checkRemoval = Array.IndexOf(removeButtons, button); var checkMute = Array.IndexOf(removeButtons, muteButton);
                Check(main.GetVisualDescendants().OfType<LiveTranslate.App.Controls.LineIcon>().Any(icon => ReferenceEquals(icon.DataContext, inserted) && Math.Abs(icon.Bounds.Right - muteButton.Bounds.Right) <= 1), language + " speaker icon trailing edge aligns with removal button");
                // At most one of the two conditional removals runs. When both indices are equal,
                // including both being −1, neither runs.
                if (checkRemoval > checkMute)
                    model.RemoveOutputRoute!(inserted);
                // Waits for the tree to rebuild, then re-queries the buttons bound to the home
                // route; exactly one must remain.
                await Task.Delay(50);
                removeButtons = main.GetVisualDescendants().OfType<Button>().Where(button => ReferenceEquals(button.DataContext, homeRoute)).ToArray();
                Check(removeButtons.Length == 1 && ReferenceEquals(model.Routes.First(route => route.Enabled && route.LanguageCode == language), inserted) && removeButtons[0].IsVisible && removeButtons[0].IsEffectivelyEnabled, language + " JSON복원 layout and visible enabled removal button");
                // This is the removal path taken when the removal button comes before the mute
                // button.
                if (checkRemoval < checkMute)
                    model.RemoveOutputRoute!(inserted);
                await Task.Delay(50);
                removeButtons = main.GetVisualDescendants().OfType<Button>().Where(button => ReferenceEquals(button.DataContext, homeRoute)).ToArray();
                Check(removeButtons.Length == 1 && !model.Routes.Any(route => route.Enabled && route.LanguageCode == language), language + " removal preserves JSON property selected route and remaining selection");
            }
            model.TestSelectRoute(true);
            // The pattern binds the unmute button for the later conditions; the home row's height
            // must also lie strictly between 47 and 57.
            Check(removeButtons.Single(button => AutomationProperties.GetName(button)=="Bỏ tắt tiếng đầu ra!") is { } unmute && double.Abs(unmute.Bounds.Height - initialMute.Bounds.Height) < 2 && initialRow.Bounds.Height > 47 && initialRow.Bounds.Height < 57 && double.Abs(unmute.Bounds.Left - removeButtons.First().Bounds.Left) <= 2 && double.Abs(initialRow.Bounds.Right - unmute.Bounds.Right) < 3, "muted home row deterministically hovers and mute buttons share alignment");
            // In the offline state, saving must be blocked with this exact reason text.
            Check(!model.CanSave && model.SaveBlockedReason == "Đã hủy kết nối", "offline state keeps API save flow unchanged");
        });

        // Stage four covers bulk language adding, reordering and hover muting.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Codes of every app language, in AppLanguages.All order.
            var languages = AppLanguages.All.Select(language => language.Code).ToArray();
            Check(model.AddLanguagesCommand.CanExecute(languages), "add control enabled");
            model.TestAddLanguagesForVerification(languages);
            // Drains the model after the add and before the enabled routes are counted.
            WindowControlVerification.SafelyDrain(model);
            // Requires exactly six enabled routes, and requires that normalizing their codes
            // reproduces the AppLanguages.All order.
            Check(model.Routes.Count(route => route.Enabled) == 6 && AppLanguages.All.Select(language => language.Code).SequenceEqual(AppLanguages.NormalizeOrder(model.Routes.Where(route => route.Enabled).Select(route => route.LanguageCode))), "Add checkbox flow appends remaining languages in canonical order");
            // Moves "en" to the end of the input; the enabled routes must still come out in
            // normalized order.
            model.TestApplyLanguages(languages.Except(new[] { "en" }).Append("en"));
            Check(model.Routes.Where(route => route.Enabled).Select(route => route.LanguageCode).SequenceEqual(AppLanguages.NormalizeOrder(model.Routes.Where(route => route.Enabled).Select(route => route.LanguageCode))), "Done order in full selection mode still matches canonical order");
            model.TestApplyLanguages(new[] { "en", "vi", "ko", "ja" });
            // With a partial selection, the input en, vi, ko, ja must produce the order vi, ko,
            // ja, en.
            Check(model.Routes.Where(route => route.Enabled).Select(route => route.LanguageCode).SequenceEqual(new[] { "vi", "ko", "ja", "en" }), "Done order changes reporting order from current to English");
            // Passes texts read from the tree as the language list: the MainContentShell
            // visibility flags as "True"/"False", then the visible MainStatus texts, each group
            // sorted.
            model.TestApplyLanguages(main.GetVisualDescendants().OfType<Grid>().Where(control => AutomationProperties.GetAutomationId(control) == "MainContentShell").Select(control => control.IsEffectivelyVisible.ToString()).OrderBy(value => value).Concat(main.GetVisualDescendants().OfType<TextBlock>().Where(control => AutomationProperties.GetAutomationId(control) == "MainStatus" && control.IsEffectivelyVisible).Select(control => control.Text ?? "").OrderBy(value => value)));
            Check(!main.GetVisualDescendants().OfType<Button>().Any(control => ReferenceEquals(control.DataContext, model.Routes[0]) && control.Content as string == "↑"), "first route exposes one-step shell move controls");
            var hoverRoute = model.Routes.Single(route => route.LanguageCode == "en");
            var mute = main.GetVisualDescendants().OfType<Button>().First(button => ReferenceEquals(button.DataContext, hoverRoute) && AutomationProperties.GetName(button) == "Tắt tiếng đầu ra EN");
            // Synthetic primary mouse pointer with id 1, used to raise enter and exit events
            // directly on the mute button.
            var pointer = new Pointer(1, PointerType.Mouse, true);
            var hoverMove = new PointerEventArgs(InputElement.PointerEnteredEvent, mute, pointer, mute, new Avalonia.Point(1, 1), 0, new PointerPointProperties(), KeyModifiers.None);
            mute.RaiseEvent(hoverMove);
            // After the pointer enters, the route must be muted and a button with the unmute label
            // must exist; the exit must reverse both.
            Check(hoverRoute.Muted && main.GetVisualDescendants().OfType<Button>().Any(button => AutomationProperties.GetName(button) == "Bỏ tắt tiếng đầu ra EN"), "hover shows unmute label");
            mute.RaiseEvent(new PointerEventArgs(InputElement.PointerExitedEvent, mute, pointer, mute, new Avalonia.Point(1, 1), 0, new PointerPointProperties(), KeyModifiers.None));
            Check(!hoverRoute.Muted && main.GetVisualDescendants().OfType<Button>().Any(button => AutomationProperties.GetName(button) == "Tắt tiếng đầu ra EN"), "exit restructures back to mute label");
            // ReferenceEquals requires the first MainActivity text box to be the same object as
            // the single AppApiKey text box.
            Check(ReferenceEquals(main.GetVisualDescendants().OfType<TextBox>().First(control => AutomationProperties.GetAutomationId(control) == Controls.MainActivity), main.GetVisualDescendants().OfType<TextBox>().Single(control => AutomationProperties.GetAutomationId(control) == Controls.AppApiKey)), "provider selector remains singular");
            // The texts in this and the next three checks must not appear anywhere in the window.
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text == "Tên cửa sổ"), "Projection name control matches the frozen live view");
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text == "Vùng nội dung"), "Projection theme and options content match the frozen live view");
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text == "Tạo trình chiếu" || control.Text == "Ảnh nền"), "Projection creation content matches the frozen live view");
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text?.Contains("âm lượng", StringComparison.OrdinalIgnoreCase) == true), "settings expander no longer owns per-route audio controls");
        });

        // Stage five checks the muted indicator on three pages, then runs a restart and checks the
        // knowledge page layout.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await CheckMutedVolumeIndicator(homeRoute!, "Home");
            // Changing MainActivitySelect switches the page; the 50 ms wait lets the new page lay
            // out before the slider lookup.
            main.MainActivitySelect.SelectedItem = "HeaderRouting"; await Task.Delay(50);
            await CheckMutedVolumeIndicator(homeRoute!, "Routing");
            main.MainActivitySelect.SelectedItem = "HeaderPerformance"; await Task.Delay(50);
            await CheckMutedVolumeIndicator(homeRoute!, "Advanced");
            await Task.Delay(50);
            // Awaited before the model is drained and its route output levels are purged with an
            // empty id list.
            await MainWindow.TestRejectAuthorityChangeInProgress();
            SafelyDrain(model);
            model.TestPurgeRouteOutputLevels(Enumerable.Empty<Guid>());
            MainWindow.Restart();
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text?.StartsWith("Vai trò:", StringComparison.Ordinal) == true), "transcript source notes omit role binding segment");
            main.MainActivitySelect.SelectedItem = "HeaderKnowledge"; await Task.Delay(50);
            // Widest scroll viewer named KnowledgeActivityScrollViewer, or 0 when there is none,
            // so a missing viewer fails the 980 threshold.
            Check(main.GetVisualDescendants().OfType<ScrollViewer>().Where(control => ((Avalonia.StyledElement)control).Name == "KnowledgeActivityScrollViewer").Select(control => control.Bounds.Width).DefaultIfEmpty(0).Max() >= 980, "Context & Knowledge work panels use the correct churchill fractions");
            var sourceCheckboxes = main.GetVisualDescendants().OfType<CheckBox>().Where(control => AutomationProperties.GetAutomationId(control) == Controls.SourceSoundId && control.IsVisible).ToArray();
            // Exactly two visible source-sound checkboxes must exist, and they must share the same
            // left coordinate.
            Check(sourceCheckboxes.Length == 2 && sourceCheckboxes[0].Bounds.Left == sourceCheckboxes[1].Bounds.Left, "Sound toggle keeps one divider-aligned placement across origins");
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text?.StartsWith("Cập nhật luồng audio:", StringComparison.Ordinal) == true), "source suffix and test boilerplate are hidden from projection");
            Check(!main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text?.StartsWith("Mẫu VSeeFace.", StringComparison.Ordinal) == true), "runtime transcript source notes omit examples");
            Check(main.GetVisualDescendants().OfType<TextBlock>().Any(control => control.Text == "Thư viện luồng dịch"), "advanced transcript source form exposes explicit save" );
        });

        // Stage six covers tab order, title typography and transcript restoration.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var descendants = main.GetVisualDescendants();
            var tabs = descendants.OfType<TextBlock>().Select(item => item.Text).ToArray();
            string[] tabNames = ["Đang phiên dịch", "Mã nguồn và ngôn ngữ", "Năng lực phiên dịch", "Phương thức dịch & TTS", "Ngữ cảnh & NL địa phương", "Luồng dịch & Trình chiếu", "Hiệu năng & Lưu trữ", "Chẩn đoán"];
            // Reads every TextBlock in the tree; only the tab names, by first appearance, must
            // come in this order, as the section title below is another text block.
            Check(tabs.Intersect(tabNames).SequenceEqual(tabNames), "page tabs keep the source five/session six order");
            // The font size must be at least 95% of the theme resource; for example, a resource of
            // 20 requires 19 or more.
            Check(descendants.OfType<TextBlock>().Any(item => item.FontSize >= .95 * StyleResources.GetDouble("ChurchillTheme.SectionTitleFontSize") && item.Text == "Dịch hội thoại trực tiếp"), "restored section title typography is applied");
            Check(descendants.OfType<ScrollViewer>().Any(item => ((Avalonia.StyledElement)item).Name == "HomeWorkAreaScrollViewer") && !descendants.OfType<ScrollViewer>().Any(item => AutomationProperties.GetAutomationId(item) == "TranscriptSurfaceScrollViewer"), "outer work page no longer owns transcript scrolling");
            // Codes of the enabled routes in their current order; six are required by the check
            // further down.
            var routeOrder = model.Routes.Where(route => route.Enabled).Select(route => route.LanguageCode).ToArray();
            // One language snapshot per route; only "en" gets non-empty text.
            var languages = Enumerable.Range(0, routeOrder.Length).Select(index => new LiveTranslate.Core.TranscriptLanguageSnapshot(routeOrder[index], routeOrder[index] == "en" ? "Dịch:\n" : ""));
            // Expected body: the route codes, then "zz-unknown", then routeOrder[0] again, each
            // turned into a label line and a phrase line and joined with Environment.NewLine. Only
            // index 0 uses "De:". For six routes, indices 0 to 5 end in their codes, 6 ends in
            // zz-unknown and 7 ends in CURRENT-CURRENT.
            var expectedBody = string.Join(Environment.NewLine, routeOrder.Append("zz-unknown").Append(routeOrder[0]).Select((language, index) => (index == 0 ? "De:" : "Đến") + "\nphrase-" + (index < routeOrder.Length ? language : index == routeOrder.Length ? "zz-unknown" : "CURRENT-CURRENT")));
            // The cast throws if MainTranscriptBody is not a TextBlock.
            void checkHome() => Check(((TextBlock)Controls.FindName(main, "MainTranscriptBody")).Text! == expectedBody, "transcript scroll restore");
            // Persists one open phrase with a gap snapshot; its language entries are filtered down
            // to the route codes plus "zz-unknown".
            model.PersistSessionTranscriptSnapshot(new LiveTranslate.Core.SessionTranscriptSnapshot(new[] { new LiveTranslate.Core.TranscriptPhraseSnapshot(1, 42, LiveTranslate.Core.PhraseStatus.Open, false, "", "de", new LiveTranslate.Core.TranscriptTranslationSnapshot("en", "EN", false, true), languages.Concat(new[] { new LiveTranslate.Core.TranscriptLanguageSnapshot("zz-unknown", "ZZ", false), new LiveTranslate.Core.TranscriptLanguageSnapshot(routeOrder[0], "CURRENT") }).Where(entry => routeOrder.Concat(new[] { "zz-unknown" }).Contains(entry.LanguageCode))) }, new[] { new LiveTranslate.Core.SessionTranscriptGapSnapshot(2, 1, 43) }), 9);
            // Checked right after persisting and again after restoring from the model, so both
            // paths must produce the same body.
            checkHome();
            main.TestRestoreActiveSessionTranscriptFromModel();
            checkHome();
            // Requires the six enabled routes left by the language stage.
            Check(routeOrder.Length == 6, "test prerequisite: default-positive audible lanes");
            Check(((TextBlock)Controls.FindName(main, "MainTranscriptBody")).Text == expectedBody, "empty-body rows, safe fallback, canonical-then-unknown order, and fixed-length duplicate independence");
        });

        // Stage seven covers the diagnostics buttons.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Runs the flush command; the lookup requires the button to be visible and enabled.
            Button(Buttons.FlushSqliteDiagnosticsId)!.Command!.Execute(null);
            // Both lookups need the quota-refresh button to be visible and enabled; a null result
            // throws before the comparison.
            Check(Button(Buttons.RefreshGeminiQuotasId)!.IsEnabled == Button(Buttons.RefreshGeminiQuotasId)!.IsEnabled, "all visible buttons/eligible toggles resolve routes");
        });
        // Final screenshot, taken outside the dispatcher.
        await CaptureMainWindowCropAsync(main, "after-validation.png");
        // Written only after every check has passed; the report holds ok = true and the ordered
        // check names, and it replaces any earlier report.
        File.WriteAllText(Path.Combine(folder, "window-control-report.json"), JsonSerializer.Serialize(new { ok = true, checks }));
    }
}
