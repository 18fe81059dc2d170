/*
 * Walks the main window through a fixed series of audio-health and diagnostic-log fixtures and
 * checks the bound view-model state and the rendered layout after each one. It writes PNG
 * snapshots and a checks.txt list of passes into an "audio-health" folder under the given root.
 * Each step sets a fixture on the model, waits a fixed delay so bindings and layout can settle,
 * and then queries named controls through the visual tree. The local Expect throws on the first
 * false condition, which ends the run before checks.txt is written. The phases run in order: four
 * health states with the full diagnostics modal, a clock-offset scene, a populated scene, log
 * banners, non-microphone inputs, per-model views, and the timed Internet banner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

/// <summary>
/// Keeps no state between runs. Everything lives in locals of RunAsync, and surfaceWidth only reads
/// the current layout.
/// </summary>
internal static class AudioHealthCapture
{
    /// <summary>
    /// The window must already contain the named controls. The null-forgiving operators turn a
    /// missing control into a NullReferenceException at its first use instead of a failed check.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        string folder = Path.Combine(root, "audio-health");
        // CreateDirectory does nothing when the folder already exists, so a second run writes to
        // the same fixed snapshot names and checks.txt path.
        Directory.CreateDirectory(folder);
        // Snapshots and every viewport-fit check use the window's root content bounds, not the
        // window frame.
        Control content = (Control)window.Content!;
        AudioDiagnosticsView modal = window.FindControl<AudioDiagnosticsView>("AudioDiagnosticsModal")!;
        Grid mainContent = window.FindControl<Grid>("MainContent")!;

        var checks = new List<string>();
        // Only passes are recorded. A failure throws immediately, so the list never holds a
        // failing entry and no new checks.txt is written for that run.
        void Expect(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            checks.Add("PASS " + message);
        }
        // Multiplying both the pixel size and the DPI by scale keeps the logical layout the same
        // while adding pixels. For example, 1000×700 bounds at 1.25 give a 1250×875 bitmap at 120
        // DPI. Ceiling keeps a fractional edge such as 1000.4 from being cut, giving 1001.
        void Save(string name, double scale = 1)
        {
            using var bitmap = new RenderTargetBitmap(
                new PixelSize(
                    (int)Math.Ceiling(content.Bounds.Width * scale),
                    (int)Math.Ceiling(content.Bounds.Height * scale)),
                new Vector(96 * scale, 96 * scale));
            bitmap.Render(content);
            bitmap.Save(Path.Combine(folder, name + ".png"));
        }

        // The two states expected to be free of recommendations run first, then Warning and
        // Critical.
        AudioHealthState[] states = [
            AudioHealthState.Good,
            AudioHealthState.Unknown,
            AudioHealthState.Warning,
            AudioHealthState.Critical];
        foreach (AudioHealthState state in states)
        {
            // The fixture is set while the modal is closed. Each earlier iteration ends by closing
            // it with Escape.
            model.SetAudioHealthCaptureFixture(state, true, false, false);
            // This is a fixed wait, not an awaited signal. Bindings and layout must finish within
            // it for the later bounds and visibility reads to reflect this state.
            await Task.Delay(120);
            Expect(model.IsQuickAudioHealthVisible, $"{state} health icon visible in Test");
            Expect(!model.IsAudioDiagnosticsOpen, $"{state} does not auto-open diagnostics");
            // Good and Unknown need an empty recommendation list. Warning and Critical need at
            // least one entry, and every entry must have non-blank Advice.
            Expect(state is AudioHealthState.Good or AudioHealthState.Unknown
                ? model.AudioHealthRecommendations.Count == 0
                : model.AudioHealthRecommendations.Count > 0 && model.AudioHealthRecommendations.All(row => !string.IsNullOrWhiteSpace(row.Advice)), $"{state} advice follows active causes without inventing a warning");
            // Critical captures the alert and then closes it through its command. Its "-live"
            // snapshot below therefore shows the screen without the alert, like the other states.
            if (state == AudioHealthState.Critical)
            {
                Expect(model.IsErrorAlertOpen, "Mandatory failure opens strong alert");
                Save("critical-alert");
                model.CloseErrorAlertCommand.Execute(null);
                Expect(!model.CanStartAfterAudioTest, "Mandatory failure blocks beginning translation");
            }
            else Expect(model.CanStartAfterAudioTest, $"{state} allows beginning translation");
            Save(state.ToString().ToLowerInvariant() + "-live");

            // The query is lazy and is enumerated by Single. Single throws if no button, or more
            // than one button, has that name.
            IEnumerable<Button> controls = window.GetVisualDescendants().OfType<Button>();
            Button quickHealth = controls.Single(control => control.Name == "AudioHealthStatusButton");
            // Requires an effectively visible button at least 30×30 so it has a usable click area.
            Expect(quickHealth.IsEffectivelyVisible && quickHealth.Bounds.Width >= 30 && quickHealth.Bounds.Height >= 30,
                "Health icon is visible with a clickable target");
            // A new Cursor is a different instance, so the check compares string forms instead of
            // references.
            Expect(quickHealth.Cursor?.ToString() == new Cursor(StandardCursorType.Hand).ToString(),
                "Health icon uses hand cursor");
            // The tooltip must equal the model text exactly. It must also contain both the fixed
            // click hint and the current state label, so a stale tooltip from an earlier state
            // fails.
            Expect(Avalonia.Controls.ToolTip.GetTip(quickHealth)?.ToString() == model.AudioHealthStatusTooltip
                && model.AudioHealthStatusTooltip.Contains("Bấm để mở", StringComparison.Ordinal)
                && model.AudioHealthStatusTooltip.Contains(model.AudioHealthStateLabel, StringComparison.Ordinal),
                "Tooltip explains current health and click action");
            // Passes when no Border with that name exists anywhere in the visual tree.
            Expect(!window.GetVisualDescendants().OfType<Border>().Any(control =>
                    control.Name == "QuickAudioHealthCard"),
                "Duplicate health summary section is removed");
            // Single requires the banner to be in the visual tree in every state, including Good,
            // where it must merely be hidden.
            Border banner = window.GetVisualDescendants().OfType<Border>().Single(control =>
                control.Name == "QuickAudioWarningBanner");
            // This chains two equalities: the banner's visibility matches the model flag, and the
            // flag is true exactly for Warning and Critical.
            Expect(banner.IsEffectivelyVisible == model.IsQuickAudioWarningVisible
                && model.IsQuickAudioWarningVisible == (state is AudioHealthState.Warning or AudioHealthState.Critical),
                "Warning/error banner remains visible only for active issues");
            // The text match is checked even in states where the banner is hidden.
            Expect(banner.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == model.LiveAudioHealthWarningText),
                "Warning banner retains detailed cause text");
            // Single requires exactly one button inside the banner, and it must be bound to the
            // same command instance as the health icon.
            Expect(banner.GetVisualDescendants().OfType<Button>().Single().Command
                == model.OpenAudioDiagnosticsCommand,
                "Warning banner keeps the details action");

            // Focus is placed on the icon before the modal opens, so the check after Escape can
            // confirm that focus returns to it.
            Expect(quickHealth.Focus(), "Details accepts focus before opening diagnostics");
            Expect(quickHealth.Command == model.OpenAudioDiagnosticsCommand
                && quickHealth.Command.CanExecute(quickHealth.CommandParameter),
                "Health icon binds the available diagnostics command");
            // Runs the bound command directly with its parameter instead of simulating a pointer
            // click.
            quickHealth.Command.Execute(quickHealth.CommandParameter);
            await Task.Delay(120);
            Expect(model.IsAudioDiagnosticsOpen, "Health icon click opens diagnostics");
            Expect(!mainContent.IsHitTestVisible, "Diagnostics blocks underlying content");
            Expect(!modal.GetVisualDescendants().OfType<Expander>().Any(), "Modal has no expanders outside the mockup");
            Border modalSurface = modal.FindControl<Border>("AudioDiagnosticsSurface")!;
            // The comparison is against the shared resources, not fixed numbers, so theme values
            // can change as long as the surface keeps using them.
            Expect(modalSurface.Classes.Contains("configurationModalSurface")
                && modalSurface.Padding == (Thickness)modal.FindResource("UiModalPadding")!
                && modalSurface.Margin == (Thickness)modal.FindResource("UiModalMargin")!,
                "Diagnostics uses shared modal surface and spacing");
            Expect(modal.FindControl<TextBlock>("DiagnosticsTitle")!.FontSize
                == (double)modal.FindResource("UiTitleFontSize")!
                && modal.FindControl<TextBlock>("DiagnosticsState")!.FontSize
                == (double)modal.FindResource("UiBodyFontSize")!,
                "Diagnostics title and state use shared font resources");
            // Every TextBlock in the modal, on any page, must be no larger than the title resource
            // size.
            Expect(modal.GetVisualDescendants().OfType<TextBlock>().All(text =>
                    text.FontSize <= (double)modal.FindResource("UiTitleFontSize")!),
                "All diagnostics text stays within shared body/title scale");
            // Single requires the tab button to contain exactly one TextBlock.
            Expect(modal.FindControl<Button>("DiagnosticsTab2")!.GetVisualDescendants().OfType<TextBlock>()
                .Single().Text == "Đầu ra",
                "Output tab label is Đầu ra");
            // Leaves at least 20 px of total slack in each direction. A 1280×800 content area
            // allows a surface up to 1260 wide and 780 tall.
            Expect(surfaceWidth(modal) <= content.Bounds.Width - 20
                && modalSurface.Bounds.Height <= content.Bounds.Height - 20,
                $"Diagnostics fits viewport {content.Bounds.Size}");
            Button modalClose = modal.FindControl<Button>("CloseAudioDiagnosticsButton")!;
            Expect(modalClose.IsEffectivelyVisible && modalClose.IsEffectivelyEnabled, "Close remains available");
            // The pattern matches only string Content. A button whose content is a control is not
            // compared.
            Expect(!modal.GetVisualDescendants().OfType<Button>().Any(button =>
                    button.Content is "Bắt đầu dịch" or "Vẫn bắt đầu" or "Đóng"),
                "Diagnostics has no begin-translation or close footer buttons");
            Expect(modal.GetVisualDescendants().OfType<Button>().Any(button =>
                    button.Name == "DiagnosticsCopyButton" && button.IsEffectivelyVisible),
                "Copy diagnostics is available in footer");
            // A button counts as approved if its name is listed or its Tag is one of the tab
            // indices or event-filter keys.
            string[] approvedNames = [
                "CloseAudioDiagnosticsButton", "DiagnosticsHelpButton", "DiagnosticsRecheckButton",
                "DiagnosticsCopyButton", "ToggleTechnicalButton"];
            string[] approvedTags = ["0", "1", "2", "3", "all", "warning", "device", "transport"];
            // The exact-type filter leaves out types derived from Button, so only plain buttons
            // count toward the thirteen.
            Button[] buttons = modal.GetVisualDescendants().OfType<Button>().Where(button => button.GetType() == typeof(Button)).ToArray();
            Expect(buttons.Length == 13 && buttons.All(button =>
                    approvedNames.Contains(button.Name) ||
                    approvedTags.Contains(button.Tag?.ToString())),
                "Only the thirteen mockup controls remain, excluding user-removed footer close");
            // The readiness and action-status comparisons apply only when those model strings are
            // non-blank. Otherwise every empty TextBlock would match.
            Expect(!modal.GetVisualDescendants().OfType<TextBlock>().Any(text =>
                    text.Text?.StartsWith("Độ phủ chỉ cho biết") == true ||
                    text.Text?.StartsWith("Tối đa 10 sự kiện") == true ||
                    (!string.IsNullOrWhiteSpace(model.AudioHealthTestReadiness) && text.Text == model.AudioHealthTestReadiness) ||
                    (!string.IsNullOrWhiteSpace(model.AudioDiagnosticsActionStatus) && text.Text == model.AudioDiagnosticsActionStatus)),
                "No extra explanatory, event-count or test-readiness text in modal");
            // For Warning and Critical the condition is the constant true. Only Good and Unknown are
            // actually checked against the "Tốt" label.
            Expect(state is AudioHealthState.Good or AudioHealthState.Unknown
                ? model.AudioHealthStateLabel != "Tốt"
                : true, "Unqualified echo is never labelled Good");
            // Needs at least three groups of advanced metrics.
            Expect(model.AudioAdvancedGroups.Count >= 3, "Advanced metrics are grouped by scope");

            // The previous state's pass ended on tab 3, so this check shows that reopening resets
            // the modal to the first tab.
            Expect(modal.SelectedDiagnosticsTab == 0, "Diagnostics reopens on overview tab");
            Save(state.ToString().ToLowerInvariant() + "-overview");
            // On opening, focus must land on the modal's close button, not stay on the health
            // icon.
            Expect(window.FocusManager?.GetFocusedElement() == modalClose, "Focus enters diagnostics");
            Button help = modal.FindControl<Button>("DiagnosticsHelpButton")!;
            // Raising ClickEvent directly runs the routed Click handlers only, not a Command on
            // the button. This tests the view's own help toggle.
            help.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            // The second clause makes sure the scroll region keeps at least 75 px of height while
            // the help tooltip is open.
            Expect(ToolTip.GetIsOpen(help) && modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!.Bounds.Height >= 75,
                "Help opens on demand without inserting additional modal text");
            // The second click must close the tooltip right away, because there is no delay before
            // the check.
            help.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Expect(!ToolTip.GetIsOpen(help), "Help can close");

            // Tab n maps to the button DiagnosticsTab{n} and the page DiagnosticsPage{n}, for n
            // from 0 to 3.
            for (int tab = 0; tab < 4; tab++)
            {
                modal.FindControl<Button>("DiagnosticsTab" + tab)!.RaiseEvent(
                    new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(100);
                // Exactly one of the four pages may be visible: the one for the clicked tab.
                Expect(Enumerable.Range(0, 4).All(i => modal.FindControl<StackPanel>("DiagnosticsPage" + i)!.IsVisible == (i == tab)),
                    $"{state} tab {tab} displays only its own content");
                Expect(Enumerable.Range(0, 4).All(i =>
                    modal.FindControl<Button>("DiagnosticsTab" + i)!.Classes.Contains("active") == (i == tab)),
                    $"{state} tab {tab} active indicator follows content");
                // The offset is read after every switch, including the first click, which lands on
                // the tab already open.
                Expect(modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!.Offset.Y == 0,
                    "Changing tab resets scroll");
                Grid cards = modal.FindControl<Grid>("OverviewTop")!;
                // Below an 850 px surface width, the second card must sit in column 0, stacked
                // under the first. At 850 px or more it must sit in column 1. For example, 800
                // gives column 0 and 900 gives column 1.
                Expect(Grid.GetColumn(cards.Children[1]) == (surfaceWidth(modal) < 850 ? 0 : 1), "Cards switch columns at narrow viewport");
                Button tabButton = modal.FindControl<Button>("DiagnosticsTab" + tab)!;
                // Translating the origin gives the tab's top-left corner in content coordinates.
                // .Value throws if the two visuals share no root.
                Point tabPosition = tabButton.TranslatePoint(default, content)!.Value;
                Expect(tabPosition.X >= 0 && tabPosition.Y >= 0
                    && tabPosition.X + tabButton.Bounds.Width <= content.Bounds.Width
                    && tabPosition.Y + tabButton.Bounds.Height <= content.Bounds.Height,
                    "Tab button fits viewport");
                Expect(modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!.Bounds.Height >= 75,
                    "Scrollable content retains usable height");
                // The footer buttons are checked again on every tab, because each page's content
                // lays out differently.
                foreach (Button b in modal.GetVisualDescendants().OfType<Button>().Where(b =>
                             b.Name == "DiagnosticsRecheckButton" || b.Name == "DiagnosticsCopyButton"))
                {
                    Point p = b.TranslatePoint(default, content)!.Value;
                    Expect(b.IsEffectivelyVisible && p.X >= 0 && p.Y >= 0 && p.X + b.Bounds.Width <= content.Bounds.Width && p.Y + b.Bounds.Height <= content.Bounds.Height,
                        "Footer action remains inside viewport: " + b.Content);
                }
                Save($"{state.ToString().ToLowerInvariant()}-tab-{tab}");
            }

            // All returns true on an empty list, so these filter checks constrain only the rows
            // that are present.
            model.SetAudioEventFilter("warning");
            Expect(model.AudioFilteredEvents.All(row => row.Severity is "Cần kiểm tra" or "Có vấn đề"),
                "Warning filter excludes other event severities");
            model.SetAudioEventFilter("transport");
            Expect(model.AudioFilteredEvents.All(row => row.Category == "Gửi âm thanh"),
                "Transport filter excludes device events");
            model.SetAudioEventFilter("all");
            // The filtered enumerable is counted by enumeration and compared with the full recent
            // list's Count.
            Expect(model.AudioFilteredEvents.Count() == model.AudioRecentEvents.Count,
                "All filter restores full recent event list");

            // ShowTab switches pages directly, without raising a button Click.
            modal.ShowTab(2);
            await Task.Delay(100);
            Expect(!modal.GetVisualDescendants().OfType<Button>().Any(button =>
                    button.Content is "Phát thử" or "Dừng âm thử" or "Khởi tạo lại đầu ra"),
                "Output has no actions absent from mockup");
            modal.ShowTab(3);
            await Task.Delay(80);
            // Single throws if the metric row is missing or duplicated, which ends the run like a
            // failed check.
            string nativeStats = model.AudioAdvancedMetrics.Single(row => row.Name == "Thống kê APM native").Value;
            // Critical expects the fixed no-data text. The other states expect a substring: the
            // warming text for Warning and the unqualified text for Good and Unknown.
            Expect(state == AudioHealthState.Critical ? nativeStats == "Chưa có dữ liệu" :
                nativeStats.Contains(state == AudioHealthState.Warning ? "Đang tích lũy" : "chưa nghiệm thu"),
                "Native statistics distinguish unavailable, warming and unqualified estimates");
            // The same fixed text is required in all four states.
            Expect(model.AudioEchoMetrics.Single(row => row.Name == "Tiếng vọng còn lại").Value
                == "Chưa có phép đo đủ tin cậy",
                "Raw native estimates do not certify acoustic echo health");
            string vadState = model.AudioAdvancedMetrics.Single(row => row.Name == "VAD WebRTC riêng").Value;
            Expect(state == AudioHealthState.Critical ? vadState == "Chưa có dữ liệu" :
                vadState.Contains(state == AudioHealthState.Warning ? "Đang tích lũy" : "chưa nghiệm thu"),
                "Separate VAD keeps unavailable, warming and unqualified states");
            Expect(model.AudioAdvancedMetrics.Single(row => row.Name == "Phạm vi VAD").Value
                .Contains("chưa dùng để cảnh báo", StringComparison.Ordinal),
                "Native VAD scope does not claim speech or noise warning confidence");
            // Exactly one per-output silence row has a known value, and at least one other still
            // shows the Unknown label, so two or more outputs must be listed.
            Expect(model.AudioAdvancedMetrics.Count(row =>
                    row.Name.EndsWith("Silence bù đang phát") && row.Value != "Chưa xác định") == 1
                && model.AudioAdvancedMetrics.Any(row => row.Name.EndsWith("Silence bù đang phát")
                    && row.Value == "Chưa xác định"),
                "Per-output silence accounting keeps unobserved endpoint Unknown");
            // Requires one capture scheduling row plus exactly two render rows, one for each
            // output.
            Expect(model.AudioAdvancedMetrics.Any(row => row.Name == "Scheduling capture"
                    && row.Value.Contains("MMCSS Audio", StringComparison.Ordinal))
                && model.AudioAdvancedMetrics.Count(row => row.Name.EndsWith("Scheduling render")
                    && row.Value.Contains("MMCSS Audio", StringComparison.Ordinal)) == 2,
                "Capture and each output expose their own scheduling state");
            Expect(model.AudioAdvancedMetrics.Any(row => row.Name == "Gián đoạn vị trí capture"
                    && row.Value.Contains("0 khoảng trống", StringComparison.Ordinal)),
                "Capture position gaps are displayed separately from driver discontinuity flags");
            Expect(model.AudioAdvancedMetrics.Any(row => row.Name == "Capture → xử lý P50/P95"
                    && !row.Value.StartsWith("Chưa"))
                && model.AudioAdvancedMetrics.Any(row => row.Name == "Xử lý front-end P50/P95"
                    && !row.Value.StartsWith("Chưa")),
                "Separate qualified capture and front-end work quantiles are displayed");
            ScrollViewer scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
            // An offset beyond the scrollable range is clamped, so setting it to the full extent
            // scrolls to the bottom before the snapshot.
            scroll.Offset = new Vector(0, scroll.Extent.Height);
            await Task.Delay(80);
            Save($"{state.ToString().ToLowerInvariant()}-advanced");
            Expect(model.AudioAdvancedMetrics.Any(row => row.Name.EndsWith("Xử lý → bắt đầu gửi P50/P95")
                    && !row.Value.StartsWith("Chưa"))
                && model.AudioAdvancedMetrics.Any(row => row.Name.EndsWith("Xử lý → gửi xong P50/P95")
                    && !row.Value.StartsWith("Chưa"))
                && model.AudioAdvancedMetrics.Any(row => row.Name.EndsWith("Lời gọi gửi P50/P95")
                    && !row.Value.StartsWith("Chưa")),
                "Send waiting and call quantiles keep separate scopes");
            // The receive window is read here but checked further down, alongside the
            // state-dependent expectation.
            string receiveWindow = model.AudioAdvancedMetrics.Single(row => row.Name == "EN · Khoảng nhận audio P50/P95").Value;
            Expect(model.AudioAdvancedMetrics.Count(row => row.Name.EndsWith("Chờ buffer trước lượt đọc đầu")
                        && row.Value.StartsWith("Lần cuối")) == 1
                && model.AudioAdvancedMetrics.Count(row => row.Name.EndsWith("Chờ buffer trước lượt đọc đầu")
                    && row.Value == "Chưa xác định") == 1,
                "Per-route first-read queue timing distinguishes known and Unknown");
            // Each Contains runs on the result of a separate call to BuildAudioDiagnosticsText.
            Expect(model.BuildAudioDiagnosticsText().Contains("Phạm vi thống kê APM", StringComparison.Ordinal)
                && model.BuildAudioDiagnosticsText().Contains("Phạm vi VAD", StringComparison.Ordinal)
                && model.BuildAudioDiagnosticsText().Contains("Recommendations", StringComparison.Ordinal),
                "Copy retains full diagnostic scopes and recommendations after removing extra UI");
            Expect(state == AudioHealthState.Critical ? receiveWindow == "Chưa xác định" : !receiveWindow.StartsWith("Chưa"),
                "Receive intervals display qualified window or Unknown");
            // Only the Warning state adds high-resolution snapshots, at 1.25 and 1.5 times the
            // base scale.
            if (state == AudioHealthState.Warning)
            {
                Save("warning-diagnostics-125", 1.25);
                Save("warning-diagnostics-150", 1.5);
            }

            // A routed KeyDown for Escape is raised on the modal itself. A handler on that route
            // must mark it Handled for the check below to pass.
            var escape = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape };
            modal.RaiseEvent(escape);
            await Task.Delay(80);
            // Closing must also make MainContent hit-testable again, which undoes the block
            // checked after opening.
            Expect(escape.Handled && !model.IsAudioDiagnosticsOpen && mainContent.IsHitTestVisible,
                "Routed Escape closes diagnostics and restores content");
            Expect(window.FocusManager?.GetFocusedElement() == quickHealth,
                "Closing diagnostics restores Details focus");
        }

        // After the loop the modal is closed. Only the last flag is set here, with the state Good.
        model.SetAudioHealthCaptureFixture(AudioHealthState.Good, false, false, true);
        Expect(model.AudioHealthRecommendations.Count == 0 && !model.IsErrorAlertOpen,
            "Estimated clock offset alone has no warning recommendation or critical alert");
        // Every output must show 1100 in its drift text and carry no warning. All returns true if
        // there are no outputs.
        Expect(model.AudioHealthOutputs.All(output => output.Drift.Contains("1100", StringComparison.Ordinal) && !output.HasWarning),
            "Clock offset remains visible without marking the output faulty");
        Expect(model.BuildAudioDiagnosticsText().Contains("output.clock_offset", StringComparison.Ordinal)
            && model.BuildAudioDiagnosticsText().Contains("not measured playback instability", StringComparison.Ordinal),
            "Copied clock diagnostics preserve the estimate and its limitations");
        await Task.Delay(80);
        Save("clock-offset-live");
        // The modal is opened by command here, not through the icon, so focus restoration is not
        // checked in this phase.
        model.OpenAudioDiagnosticsCommand.Execute(null);
        modal.ShowTab(2);
        await Task.Delay(80);
        Save("clock-offset-diagnostics");
        model.CloseAudioDiagnosticsCommand.Execute(null);
        // The modal is closed before the fixture changes, then reopened with only the middle flag
        // set.
        model.SetAudioHealthCaptureFixture(AudioHealthState.Good, false, true, false);
        model.OpenAudioDiagnosticsCommand.Execute(null);
        await Task.Delay(100);
        // Three outputs with one warning match the "2/3" stability summary checked next.
        Expect(model.AudioHealthOutputs.Count == 3 && model.AudioHealthOutputs.Count(row => row.HasWarning) == 1,
            "Populated mockup scene has three outputs and one endpoint warning");
        Expect(model.AudioOutputStabilitySummary.StartsWith("2/3"),
            "Stability summary counts qualified healthy devices");
        Expect(model.AudioRecentEvents.Count == 5, "Populated mockup scene exercises warning, device and transport rows");
        // The first and last event messages pin the order of the five rows.
        Expect(model.AudioRecentEvents.First().Message.Contains("gián đoạn", StringComparison.Ordinal)
            && model.AudioRecentEvents.Last().Message.StartsWith("AEC"),
            "Mockup events appear in chronological order");
        Expect(model.AudioOverviewGemini.First().Value == "PCM16 · Mono · 16 kHz",
            "Presentation preserves full Gemini format");
        Expect(model.AudioEchoLeft.Count() == 5 && model.AudioEchoRight.Count() == 5, "AEC exposes two ordered five-metric columns");
        // SequenceEqual requires the seven work rows followed by the three source rows, in exactly
        // this order and with nothing extra.
        string[] mockupAdapterRows = ["Capture format", "Server 1 input", "Capture → xử lý",
            "Capture → xử lý P50/P95", "Xử lý front-end gần nhất", "Xử lý front-end P50/P95",
            "Scheduling capture"];
        string[] sourceNames = ["Loại nguồn", "Source ID", "Capture method"];
        Expect(model.AudioTechnicalProcessing.Select(row => row.Name).SequenceEqual(
                mockupAdapterRows.Concat(sourceNames))
            && model.AudioTechnicalProcessing.Where(row => sourceNames.Contains(row.Name)).All(row => row.Value == "Chưa xác định")
            && model.AudioTechnicalStability.Count() == 4 && model.AudioTechnicalApm.Count() == 3,
            "Technical essentials retain seven work metrics and three explicit unknown source rows in all three mockup groups");
        // Each tab is shown through ShowTab and checked at its top, then again after scrolling to
        // the end.
        for (int tab = 0; tab < 4; tab++)
        {
            modal.ShowTab(tab);
            await Task.Delay(100);
            // Only effectively visible TextBlocks count, so hidden pages may still contain the
            // word.
            Expect(!modal.GetVisualDescendants().OfType<TextBlock>().Any(text =>
                    text.IsEffectivelyVisible && (text.Text?.Contains("Gemini", StringComparison.Ordinal) ?? false)),
                $"Tab {tab} uses Server in visible diagnostic labels");
            Save($"mockup-live-tab-{tab}");
            if (tab == 0)
            {
                // Equal card height is required only at 850 px or wider, the same breakpoint at
                // which the cards sit side by side.
                foreach (string cardsName in new[] { "OverviewTop", "OverviewBottom" })
                {
                    Grid cards = modal.FindControl<Grid>(cardsName)!;
                    if (surfaceWidth(modal) >= 850)
                        Expect(Math.Abs(cards.Children[0].Bounds.Height - cards.Children[1].Bounds.Height) < 1,
                            $"{cardsName} cards have equal height");
                }
            }
            ScrollViewer scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
            // Content must fit without scrolling only when the surface is at least 850 wide and
            // 690 tall. A 1 px tolerance allows for rounding.
            if (surfaceWidth(modal) >= 850
                && modal.FindControl<Border>("AudioDiagnosticsSurface")!.Bounds.Height >= 690)
                Expect(scroll.Extent.Height <= scroll.Viewport.Height + 1,
                    $"Tab {tab} shows the full mockup layout without scrolling at standard modal size");
            scroll.Offset = new Vector(0, scroll.Extent.Height);
            await Task.Delay(80);
            Save($"mockup-live-tab-{tab}-bottom");
            // After scrolling to the end, the viewport's bottom edge must reach the extent within
            // 1 px.
            Expect(scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1,
                $"Tab {tab} can reach all content within shared modal height");
        }

        // Clicking twice collapses and then restores the technical columns. With no delay between
        // clicks, each visibility change must happen synchronously.
        Button technicalToggle = modal.FindControl<Button>("ToggleTechnicalButton")!;
        technicalToggle.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Expect(!modal.FindControl<Grid>("TechnicalColumns")!.IsVisible, "Technical header collapses mockup technical groups");
        technicalToggle.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Expect(modal.FindControl<Grid>("TechnicalColumns")!.IsVisible, "Technical header restores details");
        model.CloseAudioDiagnosticsCommand.Execute(null);

        // The Save names below read these as WriterFailed and DroppedEntries. (true, false, 0)
        // gives "log-writer-failed", (false, false, 8) gives "log-records-dropped", and (false,
        // true, 0) falls through to "log-maintenance-failed".
        DiagnosticLogHealth[] logStates = [
            new DiagnosticLogHealth(true, false, 0),
            new DiagnosticLogHealth(false, false, 8),
            new DiagnosticLogHealth(false, true, 0)];
        foreach (DiagnosticLogHealth logState in logStates)
        {
            model.SetDiagnosticLogCaptureFixture(logState);
            await Task.Delay(120);
            Border logBanner = window.FindControl<Border>("DiagnosticLogProblemBanner")!;
            Expect(logBanner.IsEffectivelyVisible && logBanner.GetVisualDescendants()
                        .OfType<TextBlock>().Any(text => text.Text == model.DiagnosticLogProblemMessage),
                "Log writer/drop/maintenance failure has a visible explanation");
            Button logButton = logBanner.GetVisualDescendants().OfType<Button>().Single();
            Point p = logButton.TranslatePoint(default, content)!.Value;
            // Only the horizontal position is checked for the log folder button.
            Expect(logButton.Command == model.OpenDiagnosticLogsCommand
                && p.X >= 0
                && p.X + logButton.Bounds.Width <= content.Bounds.Width,
                "Log folder action remains inside viewport");
            Save(logState.WriterFailed ? "log-writer-failed" :
                logState.DroppedEntries > 0 ? "log-records-dropped" : "log-maintenance-failed");
        }

        // With all flags false and no dropped entries, the banner must be hidden.
        model.SetDiagnosticLogCaptureFixture(new DiagnosticLogHealth(false, false, 0));
        await Task.Delay(80);
        Expect(!window.FindControl<Border>("DiagnosticLogProblemBanner")!.IsEffectivelyVisible,
            "Healthy logging adds no banner");

        AudioInputSourceType[] nonMicrophoneInputs = [
            AudioInputSourceType.SystemLoopback, AudioInputSourceType.ApplicationLoopback,
            AudioInputSourceType.PhysicalInputDevice, AudioInputSourceType.ChromeTab];
        foreach (AudioInputSourceType inputType in nonMicrophoneInputs)
        {
            // Each input type is set up while the modal is closed, then the modal is opened and
            // closed again at the end of the iteration.
            model.SetDigitalAudioHealthCaptureFixture(inputType);
            model.OpenAudioDiagnosticsCommand.Execute(null);
            await Task.Delay(100);
            Expect(model.AudioEchoStateLabel == "Không áp dụng"
                && model.AudioEchoMetrics.All(row => row.Value == "Không áp dụng"),
                $"{inputType} does not display microphone echo measurements");
            Expect(model.AudioTechnicalProcessing.Any(row => row.Name == "Source processor P50/P95"),
                $"{inputType} displays canonical processor measurement scope");
            // Only tabs 1 and 3 are checked for the source-neutral heading and for reaching the
            // end of the scroll region.
            foreach (int digitalTab in new[] { 1, 3 })
            {
                modal.ShowTab(digitalTab);
                await Task.Delay(100);
                Expect(!modal.GetVisualDescendants().OfType<TextBlock>().Any(text =>
                        text.IsEffectivelyVisible && text.Text == "Microphone"),
                    $"{inputType} tab {digitalTab} uses source-neutral input heading");
                Save($"digital-{inputType}-tab-{digitalTab}");
                ScrollViewer digitalScroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                digitalScroll.Offset = new Vector(0, digitalScroll.Extent.Height);
                await Task.Delay(80);
                Expect(digitalScroll.Offset.Y + digitalScroll.Viewport.Height >= digitalScroll.Extent.Height - 1,
                    $"{inputType} tab {digitalTab} can reach the last metric in the shared scroll region");
                Save($"digital-{inputType}-tab-{digitalTab}-bottom");
            }
            model.CloseAudioDiagnosticsCommand.Execute(null);
        }

        foreach (string modelId in new[] { "domain", "domain-high-accuracy", "script" })
        {
            // Every model id runs with the SystemLoopback source, so only the selected model
            // varies across iterations.
            model.SetDigitalAudioHealthCaptureFixture(AudioInputSourceType.SystemLoopback, modelId);
            model.OpenAudioDiagnosticsCommand.Execute(null);
            await Task.Delay(100);
            Expect(model.SelectedTranslationModel.Id == modelId && model.IsQuickAudioHealthVisible,
                $"{modelId} publishes visible contextual health");
            // An STT connection row must contain the Unknown label, and no row name may mention
            // Packet.
            Expect(model.AudioGeminiPresentation.Any(row => row.Name == "Kết nối STT" && row.Value.Contains("Chưa xác định", StringComparison.Ordinal))
                && !model.AudioGeminiPresentation.Any(row => row.Name.Contains("Packet", StringComparison.Ordinal)),
                $"{modelId} displays measured STT calls without inventing STS packets/socket readiness");
            foreach (int contextTab in new[] { 0, 2, 3 })
            {
                modal.ShowTab(contextTab);
                await Task.Delay(100);
                ScrollViewer contextScroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                // Resetting to the top makes the first snapshot independent of any offset left
                // from the previous tab.
                contextScroll.Offset = new Vector(0, 0);
                await Task.Delay(80);
                Save($"contextual-{modelId}-tab-{contextTab}");
                contextScroll.Offset = new Vector(0, contextScroll.Extent.Height);
                await Task.Delay(80);
                Expect(contextScroll.Offset.Y + contextScroll.Viewport.Height >= contextScroll.Extent.Height - 1,
                    $"{modelId} tab {contextTab} reaches the last contextual metric");
                Save($"contextual-{modelId}-tab-{contextTab}-bottom");
            }
            model.CloseAudioDiagnosticsCommand.Execute(null);
        }

        // The state returns to Good with every flag cleared, so only the Internet warning can show
        // the shared banner.
        model.SetAudioHealthCaptureFixture(AudioHealthState.Good, false, false, false);
        // This is a 100 ms warning pulse. About 4.1 s after it starts, the model flag must already
        // be clear while the banner is still visible.
        model.SetInternetWarningCaptureFixture(true);
        await Task.Delay(100);
        model.SetInternetWarningCaptureFixture(false);
        await Task.Delay(4000);
        IEnumerable<Border> borders = window.GetVisualDescendants().OfType<Border>();
        // The same banner control used for audio warnings also carries the Internet warning.
        Border internetBanner = borders.Single(control => control.Name == "QuickAudioWarningBanner");
        Expect(!model.HasInternetConnectionWarning && internetBanner.IsEffectivelyVisible,
            "Healthy diagnostics clear immediately while the Internet banner remains readable");
        Save("internet-warning-held");

        // The second pulse restarts the hold. The check 4.3 s later falls about 8.4 s after the
        // first pulse, yet the banner must still show the recent-warning text.
        model.SetInternetWarningCaptureFixture(true);
        model.SetInternetWarningCaptureFixture(false);
        await Task.Delay(4300);
        Expect(internetBanner.IsEffectivelyVisible && internetBanner.GetVisualDescendants().OfType<TextBlock>()
                    .Any(text => text.Text == model.LiveAudioHealthWarningText
                        && text.Text.Contains("Vừa ghi nhận", StringComparison.Ordinal)),
                "A repeated Internet warning extends the live hold beyond the first eight seconds");
        Save("internet-warning-extended");
        // A further 4.3 s puts the check about 8.6 s after the second pulse, and by then the
        // banner must be hidden.
        await Task.Delay(4300);
        Expect(!internetBanner.IsEffectivelyVisible,
            "The native dispatcher expires the banner after eight seconds without another warning");
        Save("internet-warning-cleared");

        // This line is reached only if every Expect passed. The file lists one PASS line per
        // check, in the order the checks ran.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
    }

    /// <summary>
    /// Reads the surface's current laid-out width on each call, so each 850 px breakpoint check
    /// uses the layout at the moment it runs.
    /// </summary>
    private static double surfaceWidth(AudioDiagnosticsView modal) =>
        modal.FindControl<Border>("AudioDiagnosticsSurface")!.Bounds.Width;
}
