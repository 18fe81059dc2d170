/*
 * Drives the main window through synthetic view-model fixtures and checks the result of each one.
 * Each fixture is followed by a short wait, then assertions on visible controls, their bounds and
 * their bound labels, then a PNG of the window content. RunAsync refuses to run without the
 * --capture-ui argument. A few further arguments each select one focused scenario, which writes
 * its own checks and returns early. Without them it runs the source presentation sweep, then the
 * session failure sweep, then the Home footer sweep. CaptureContext holds the shared output
 * folder, root control, model and pass log. Because a failed check throws, checks.txt is written
 * only when every check in that run passed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Globalization;

namespace LiveTranslate.App.Views;

/// <summary>
/// Holds no state of its own. Everything a run shares lives in the CaptureContext created inside
/// RunAsync, so each call starts with an empty pass log.
/// </summary>
internal static class AudioSourcePresentationCapture
{
    /// <summary>
    /// The window must already display the given model, because checks read both the model and the
    /// rendered controls. The focused-scenario arguments are tested in a fixed order, so if several
    /// are present only the first matching one runs before returning.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // The context is built before the argument guard, but nothing is written to disk until the
        // guard passes.
        var context = new CaptureContext
        {
            model = model
        };
        // Without --capture-ui the method throws before creating any folder or calling any fixture
        // setter.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
        {
            throw new InvalidOperationException("Synthetic capture only.");
        }

        // Every screenshot and checks.txt go into a source-presentation subfolder of root.
        // CreateDirectory does nothing when the folder already exists.
        context.folder = Path.Combine(root, "source-presentation");
        Directory.CreateDirectory(context.folder);
        // The window content is the coordinate reference for every window-level bounds check and
        // the render target for Capture. It must be a Control, or the cast throws.
        context.content = (Control)window.Content!;
        context.checks = new List<string>();

        if (Environment.GetCommandLineArgs().Contains("--capture-system-exclusion-alert"))
        {
            // Two passes render the same alert in the stopping state (false) and then the stopped
            // state (true). The flag also picks the screenshot name at the end of the pass.
            foreach (bool stopped in new[] { false, true })
            {
                context.model.SetSystemExclusionAlertCaptureFixture(stopped);
                // A fixed delay gives bindings and layout time to update before bounds are read.
                // Nothing here waits for layout explicitly, so checks depend on this pause.
                await Task.Delay(100);
                var alert = window.FindControl<Border>("ErrorAlert")!;
                // The alert's child is cast directly to Border. If the template puts anything else
                // there, the cast throws and the run stops.
                var panel = (Border)alert.Child!;
                context.Check(alert.IsEffectivelyVisible, $"System exclusion alert visible {stopped}");
                // TranslatePoint yields null when the two controls share no visual root. The
                // null-forgiving Value access then throws instead of reporting a failed check.
                var panelPosition = panel.TranslatePoint(new Point(0, 0), context.content)!.Value;
                // This is strict containment in window coordinates with no tolerance, so a panel
                // overhanging the content by even a fraction of a pixel fails.
                context.Check(panelPosition.X >= 0 && panelPosition.Y >= 0
                    && panelPosition.X + panel.Bounds.Width <= context.content.Bounds.Width
                    && panelPosition.Y + panel.Bounds.Height <= context.content.Bounds.Height,
                    $"Alert fits window {stopped}");
                // Only effectively visible text blocks are collected, so hidden template parts or
                // collapsed rows cannot satisfy or break the lookups below.
                var visibleTexts = panel.GetVisualDescendants().OfType<TextBlock>()
                    .Where(text => text.IsEffectivelyVisible).ToArray();
                // Single requires exactly one visible text block with this exact title. A missing
                // or duplicated title throws here rather than producing a PASS line.
                var title = visibleTexts.Single(text => text.Text == "Không thể loại trừ âm thanh");
                // Measures the title as a single unwrapped line using the control's own font
                // settings. If the rendered text block is narrower than this width, the title was
                // wrapped or trimmed. For example, a measured width of 300.2 against bounds of
                // 300.0 fails, because the tolerance is only 0.01.
                var titleLayout = new FormattedText(title.Text!,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(title.FontFamily, title.FontStyle,
                        title.FontWeight, title.FontStretch),
                    title.FontSize,
                    title.Foreground);
                context.Check(titleLayout.WidthIncludingTrailingWhitespace
                        <= title.Bounds.Width + 0.01,
                    $"Complete title fits available width {stopped}");
                // The body is the one visible block whose text contains the product name, matched
                // ordinally. For null Text the Contains call yields null, and the == true
                // comparison filters it out.
                var bodyText = visibleTexts.Single(text => text.Text?.Contains(
                    "LiveTranslate", StringComparison.Ordinal) == true);
                foreach (var item in new[] { title, bodyText })
                {
                    // These positions are relative to the alert panel rather than the window, so
                    // the check proves each text lies inside the modal itself.
                    var position = item.TranslatePoint(new Point(0, 0), panel)!.Value;
                    context.Check(position.X >= 0 && position.Y >= 0
                        && position.X + item.Bounds.Width <= panel.Bounds.Width
                        && position.Y + item.Bounds.Height <= panel.Bounds.Height,
                        $"Alert text inside modal {stopped}/{(ReferenceEquals(item, title) ? "title" : "body")}");
                }
                // The screenshot is taken only after all checks for this state pass. A failing
                // check throws first, so no image of that state is saved.
                context.Capture(stopped ? "system-exclusion-stopped" : "system-exclusion-stopping");
            }
            // The pass log is written once both alert states have been checked, and the method
            // returns without running any other scenario.
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        if (Environment.GetCommandLineArgs().Contains("--capture-microphone-aec-off-technical"))
        {
            // The diagnostics modal is looked up once and reused for both source types. Each
            // iteration opens and closes it through the model commands.
            var modal = window.FindControl<AudioDiagnosticsView>(
                "AudioDiagnosticsModal")!;
            foreach (var type in new[]
                     {
                         AudioInputSourceType.Microphone,
                         AudioInputSourceType.PhysicalInputDevice
                     })
            {
                // The fixture is applied before the open command so the dialog opens on the
                // AEC-off microphone state. ShowTab(3) then selects the tab whose rows are
                // inspected.
                context.model.SetMicrophoneAecOffHealthCaptureFixture(type);
                context.model.OpenAudioDiagnosticsCommand.Execute(null);
                modal.ShowTab(3);

                await Task.Delay(120);
                // The echo label must equal the expected not-applicable label. The capture section
                // title must stay on the microphone profile's title for both microphone-like
                // source types.
                context.Check(context.model.AudioEchoStateLabel == "Không áp dụng",
                    $"AEC off is not an echo fault for {type}");
                context.Check(
                    context.model.AudioCaptureSectionTitle == "Chất lượng capture",
                    $"Microphone profile retains capture card for {type}");
                var visibleTexts = modal.GetVisualDescendants()
                    .OfType<TextBlock>().Where(text => text.IsEffectivelyVisible)
                    .ToArray();
                // The expected values are built with interpolation under the current culture, so
                // the decimal separator follows that culture. For example, 0.8 with format 0.00
                // gives 0.80 where the separator is a dot.
                foreach (var pair in new[]
                         {
                             (Metric: "Xử lý front-end gần nhất",
                              Value: $"{0.25:0.0} ms"),
                             (Metric: "Xử lý front-end P50/P95",
                              Value: $"{0.25:0.00}/{0.8:0.00} ms")
                         })
                {
                    // The metric and value only need to appear somewhere among the visible texts.
                    // The check does not require them to sit in the same row.
                    context.Check(visibleTexts.Any(text => text.Text == pair.Metric)
                            && visibleTexts.Any(text => text.Text == pair.Value),
                        $"AEC-off front-end metric and value rendered for {type}/{pair.Metric}");
                    // The model's processing row with this name must hold the same formatted
                    // value. Single throws if the row is missing or duplicated.
                    context.Check(context.model.AudioTechnicalProcessing.Single(
                            row => row.Name == pair.Metric).Value == pair.Value,
                        $"AEC-off front-end value retained for {type}/{pair.Metric}");
                }
                // Rejects the digital source-processing label on this tab, so an AEC-off
                // microphone is not shown with the digital conversion rows.
                context.Check(!visibleTexts.Any(text => text.Text == "Source processor P50/P95"),
                    $"AEC-off microphone is not presented as digital processing for {type}");

                // BringIntoView is asked first. The offset is then set explicitly so the title
                // ends up vertically centred where the scroll range allows it.
                var processingTitle = visibleTexts.Single(text => text.Text == "Xử lý front-end P50/P95");
                processingTitle.BringIntoView();
                await Task.Delay(40);
                var scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                var processingOrigin =
                    processingTitle.TranslatePoint(new Point(0, 0), scroll)!.Value;
                // The new vertical offset is the current offset plus the title's offset inside the
                // viewport, minus half the free viewport height, clamped to the scrollable range.
                // For example, offset 100, title at 500, viewport 400 and title height 20 give 100
                // + 500 − 190 = 410. With an extent of 700 the maximum is 300, so the offset
                // becomes 300.
                scroll.Offset = new Vector(
                    scroll.Offset.X,
                    Math.Clamp(scroll.Offset.Y + processingOrigin.Y
                        - (scroll.Viewport.Height - processingTitle.Bounds.Height) / 2,
                        0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height)));
                await Task.Delay(40);
                // The title's position is read again after the offset change and the short delay,
                // because the earlier point is stale once content has scrolled.
                processingOrigin = processingTitle.TranslatePoint(new Point(0, 0), scroll)!.Value;
                // A 1e-7 tolerance on each edge absorbs floating-point rounding in the layout
                // maths without letting a real overflow pass.
                var fitsViewport = processingOrigin.X >= -0.0000001
                    && processingOrigin.Y >= -0.0000001
                    && processingOrigin.X + processingTitle.Bounds.Width
                    <= scroll.Viewport.Width + 0.0000001
                    && processingOrigin.Y + processingTitle.Bounds.Height
                    <= scroll.Viewport.Height + 0.0000001;
                // When the title does not fit, an extra screenshot is saved before the following
                // check throws, so the failing layout is still recorded on disk.
                if (!fitsViewport)
                {
                    context.Capture($"microphone-aec-off-technical-before-bounds-{type}");
                }
                // The failure message includes the measured point, title size and viewport, so the
                // exception text explains which edge overflowed.
                context.Check(fitsViewport,
                    "AEC-off front-end timing reachable in viewport for "
                    + $"{type}: point={processingOrigin}, "
                    + $"size={processingTitle.Bounds.Size}, "
                    + $"viewport={scroll.Viewport}");
                context.Capture($"microphone-aec-off-technical-{type}");
                // The dialog is closed before the next source type, so the next open command
                // reflects that type's fixture.
                context.model.CloseAudioDiagnosticsCommand.Execute(null);
            }
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        if (Environment.GetCommandLineArgs().Contains("--capture-source-processing"))
        {
            var modal = window.FindControl<AudioDiagnosticsView>(
                "AudioDiagnosticsModal")!;
            foreach (var type in new[]
                     {
                         AudioInputSourceType.Microphone,
                         AudioInputSourceType.PhysicalInputDevice,
                         AudioInputSourceType.ApplicationLoopback,
                         AudioInputSourceType.SystemLoopback,
                         AudioInputSourceType.ChromeTab
                     })
            {
                // ProcessingScene bundles the context and current source type so RevealAsync can
                // label its checks and screenshots. Its scroll field is filled later, once the
                // modal is open.
                var processing = new ProcessingScene
                {
                    context = context,
                    type = type
                };
                processing.context.model.SetAudioSourcePresentationCaptureFixture(processing.type,
                    false);
                // Only the microphone gets the general health fixture. Every digital or physical
                // source gets the digital health fixture with both optional arguments null.
                if (processing.type == AudioInputSourceType.Microphone)
                {
                    processing.context.model.SetAudioHealthCaptureFixture(AudioHealthState.Good,
                        false, true, false);
                }
                else
                {
                    processing.context.model.SetDigitalAudioHealthCaptureFixture(processing.type, null, null);
                }
                processing.context.model.OpenAudioDiagnosticsCommand.Execute(null);
                modal.ShowTab(1);

                await Task.Delay(120);
                var visibleTexts = modal.GetVisualDescendants().OfType<TextBlock>()
                    .Where(text => text.IsEffectivelyVisible).ToArray();
                // The heading is found by the model's current section title. The next check then
                // compares that same text with the title expected for the profile, so both the
                // binding and the profile choice are verified.
                var heading = visibleTexts.Single(
                    t => t.Text == processing.context.model.AudioCaptureSectionTitle);
                processing.context.Check(heading.Text == (processing.type == AudioInputSourceType.Microphone
                        ? "Chất lượng capture" : "Thu và xử lý nguồn"),
                    $"Processing heading follows source profile for {processing.type}");
                if (processing.type == AudioInputSourceType.Microphone)
                {
                    // A microphone must render none of the three digital conversion rows, not even
                    // one of them.
                    processing.context.Check(!visibleTexts.Any(text => text.Text is "Downmix"
                        or "Resample" or "Xử lý nguồn P50/P95"),
                        "Microphone retains original capture card without digital conversion rows");
                }
                else
                {
                    // Each non-microphone source must render all three conversion rows with these
                    // exact values. The values must also be present in the model's capture
                    // presentation collection, not only on screen.
                    foreach (var pair in new[]
                             {
                                 (Metric: "Downmix", Value: "Stereo → Mono"),
                                 (Metric: "Resample", Value: "48 kHz → 24 kHz"),
                                 (Metric: "Xử lý nguồn P50/P95", Value: $"{0.25:0.00}/{0.8:0.00} ms")
                             })
                    {
                        processing.context.Check(visibleTexts.Any(text => text.Text == pair.Metric)
                                && visibleTexts.Any(text => text.Text == pair.Value),
                            $"Rendered source processing row {pair.Metric} for {processing.type}");
                        processing.context.Check(processing.context.model.AudioCapturePresentation
                                .Single(row => row.Name == pair.Metric).Value == pair.Value,
                            $"Source processing value is capture-owned for {processing.type}/{pair.Metric}");
                    }
                }
                // The scroll viewer must be assigned before RevealAsync is called, because
                // RevealAsync reads it for every position check.
                processing.scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                // The heading is revealed and captured for every source. The timing row is
                // revealed only for non-microphone sources, which are the only ones that render
                // it.
                await processing.RevealAsync(heading, "heading");
                if (processing.type != AudioInputSourceType.Microphone)
                {
                    await processing.RevealAsync(visibleTexts.Single(text => text.Text == "Xử lý nguồn P50/P95"),
                        "timing");
                }
                // Closing the dialog here ensures the next source type's fixture is shown by a
                // fresh open command.
                processing.context.model.CloseAudioDiagnosticsCommand.Execute(null);
            }
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        if (Environment.GetCommandLineArgs().Contains("--capture-diagnostics-pending"))
        {
            var modal = window.FindControl<AudioDiagnosticsView>("AudioDiagnosticsModal")!;
            // The scenarios pair each source type with a processing profile. PhysicalInputDevice
            // appears twice, once with the Microphone profile and once with LineInput, so the AEC
            // label is checked for both profiles on the same source.
            foreach (var scenario in new[]
                     {
                         (AudioInputSourceType.Microphone, AudioSourceProcessingProfile.Microphone),
                         (AudioInputSourceType.PhysicalInputDevice, AudioSourceProcessingProfile.Microphone),
                         (AudioInputSourceType.PhysicalInputDevice, AudioSourceProcessingProfile.LineInput),
                         (AudioInputSourceType.ApplicationLoopback, AudioSourceProcessingProfile.Digital),
                         (AudioInputSourceType.SystemLoopback, AudioSourceProcessingProfile.Digital),
                         (AudioInputSourceType.ChromeTab, AudioSourceProcessingProfile.Digital)
                     })
            {
                var (type, profile) = scenario;
                context.model.SetPendingDiagnosticsCaptureFixture(type, profile);
                context.model.OpenAudioDiagnosticsCommand.Execute(null);
                // Any profile other than Microphone expects the not-applicable label. The
                // Microphone profile expects the waiting-for-data label, because no measurement
                // exists yet in this fixture.
                var aecApplies = profile != AudioSourceProcessingProfile.Microphone;
                context.Check(context.model.AudioEchoStateLabel
                    == (aecApplies ? "Không áp dụng" : "Đang chờ dữ liệu"),
                    $"Pending {type}/{profile} AEC state follows profile without a measurement");
                // Tabs 0 and 1 each render the AEC section, so both are checked and captured
                // separately for each scenario.
                foreach (var index in new[] { 0, 1 })
                {
                    modal.ShowTab(index);
                    await Task.Delay(120);
                    // Exactly one visible AEC title must exist on the active tab. Single throws on
                    // none or on duplicates.
                    var aecTitle = modal.GetVisualDescendants().OfType<TextBlock>()
                        .Single(text => text.IsEffectivelyVisible
                            && text.Text == "Khử tiếng vọng (AEC)");
                    var diagnosticScroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                    var titleOrigin = aecTitle.TranslatePoint(new Point(0, 0), diagnosticScroll)!.Value;
                    // Scrolls so the AEC title sits 16 pixels below the top of the viewport,
                    // resets the horizontal offset to zero, and clamps the vertical offset at
                    // zero. For example, offset 50 with the title at 300 gives 334.
                    diagnosticScroll.Offset = new Vector(
                        0, Math.Max(0, diagnosticScroll.Offset.Y + titleOrigin.Y - 16));
                    await Task.Delay(40);
                    context.Check(aecTitle.IsEffectivelyVisible,
                        $"Pending AEC section visible for {type}/{profile}/{index}");
                    var visibleText = modal.GetVisualDescendants().OfType<TextBlock>()
                        .Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToArray();
                    // The label the model reports must appear among the visible texts, which
                    // proves the badge is bound to the model rather than fixed text.
                    context.Check(visibleText.Contains(context.model.AudioEchoStateLabel),
                        $"Pending AEC badge bound for {type}/{profile}/{index}");
                    // In the pending state a SystemLoopback source shows the exclusion row with a
                    // waiting-for-session value, not a configured value.
                    if (type == AudioInputSourceType.SystemLoopback)
                    {
                        context.Check(visibleText.Contains("Loại âm thanh ZenleLor")
                                && visibleText.Contains("Đang chờ dữ liệu phiên"),
                            "Pending System exclusion row binds without claiming a configuration");
                    }
                    if (aecApplies)
                    {
                        // Every echo row across the overview, left and right collections must hold
                        // the not-applicable value, so no invented measurement appears while data
                        // is pending.
                        context.Check(context.model.AudioOverviewEcho.Concat(
                                context.model.AudioEchoLeft).Concat(
                                context.model.AudioEchoRight).All(row => row.Value == "Không áp dụng"),
                            $"Pending AEC metrics not invented for {type}/{index}");
                        // The nearest Border ancestor of the AEC title is treated as its card. At
                        // least 5 not-applicable values must be visible in it on tab 0, and at
                        // least 11 on tab 1. The undetermined label must not appear at all.
                        var cue = aecTitle.GetVisualAncestors()
                            .OfType<Border>().First().GetVisualDescendants().OfType<TextBlock>()
                            .Where(text => text.IsEffectivelyVisible)
                            .Select(text => text.Text).ToArray();
                        context.Check(!cue.Contains("Chưa xác định")
                                && cue.Count(text => text == "Không áp dụng") >= (index == 0 ? 5 : 11),
                            $"Pending AEC rendered metrics bind for {type}/{index}");
                    }
                    // The screenshot name joins type, profile and tab index, so each pending
                    // combination gets its own file.
                    context.Capture($"pending-{type}-{profile}-{index}");
                }
                context.model.CloseAudioDiagnosticsCommand.Execute(null);
            }
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        if (Environment.GetCommandLineArgs().Contains("--capture-diagnostic-source-identity"))
        {
            var modal = window.FindControl<AudioDiagnosticsView>("AudioDiagnosticsModal")!;
            // Each tuple gives the source type, the heading text expected on the diagnostics tab,
            // and the LineIcon kind expected for both the source icon and the tab icon.
            foreach (var scenario in new[]
                     {
                         (AudioInputSourceType.Microphone, "Microphone", "microphone"),
                         (AudioInputSourceType.PhysicalInputDevice, "Thiết bị đầu vào", "adjustments"),
                         (AudioInputSourceType.ApplicationLoopback, "Ứng dụng Windows", "device"),
                         (AudioInputSourceType.SystemLoopback, "Âm thanh hệ thống", "speaker"),
                         (AudioInputSourceType.ChromeTab, "Tab Chrome", "globe")
                     })
            {
                var (type, heading, icon) = scenario;
                context.model.SetAudioSourcePresentationCaptureFixture(type, false);
                if (type == AudioInputSourceType.Microphone)
                {
                    context.model.SetAudioHealthCaptureFixture(AudioHealthState.Good,
                        false, true, false);
                }
                else
                {
                    context.model.SetDigitalAudioHealthCaptureFixture(type, null, null);
                }
                context.model.OpenAudioDiagnosticsCommand.Execute(null);
                foreach (var index in new[] { 0, 1 })
                {
                    modal.ShowTab(index);
                    await Task.Delay(120);
                    // Tab 0 and tab 1 use different name prefixes for the same pair of controls,
                    // so the Type and Icon suffixes are appended to the prefix of the active tab.
                    var idPrefix = index == 0 ? "DiagnosticsOverviewSource" : "DiagnosticsInputSource";
                    var sourceTitle = modal.FindControl<TextBlock>($"{idPrefix}Type")!;
                    var sourceIcon = modal.FindControl<Controls.LineIcon>($"{idPrefix}Icon")!;
                    // The tab icon sits outside either tab's content and is checked on both tabs.
                    // It must always match the selected source's glyph.
                    var tabIcon = modal.FindControl<Controls.LineIcon>(
                        "DiagnosticsInputTabSourceIcon")!;
                    context.Check(sourceTitle.IsEffectivelyVisible && sourceTitle.Text == heading,
                        $"Diagnostic heading matches {type}");
                    context.Check(sourceIcon.IsEffectivelyVisible && sourceIcon.Kind == icon
                            && tabIcon.Kind == icon,
                        $"Diagnostic source and tab glyphs match {type}");
                    if (type != AudioInputSourceType.Microphone)
                    {
                        var visibleText = modal.GetVisualDescendants().OfType<TextBlock>()
                            .Where(text => text.IsEffectivelyVisible).Select(text => text.Text)
                            .ToArray();
                        // The source format value comes from the overview collection on tab 0 and
                        // from the microphone presentation collection on tab 1. It must be
                        // rendered and must mention kHz.
                        var now = (index == 0
                                ? context.model.AudioOverviewMicrophone
                                : context.model.AudioMicrophonePresentation)
                            .Single(row => row.Name == "Định dạng nguồn").Value;
                        context.Check(visibleText.Contains("Định dạng nguồn") && visibleText.Contains(now)
                                && now.Contains("kHz"),
                            $"Opened source capture format binds for {type}/{index}");
                    }
                    if (type == AudioInputSourceType.SystemLoopback)
                    {
                        var visibleText = modal.GetVisualDescendants().OfType<TextBlock>()
                            .Where(text => text.IsEffectivelyVisible).Select(text => text.Text)
                            .ToArray();
                        // Unlike the pending scenario, the opened SystemLoopback snapshot must
                        // show the exclusion row as configured.
                        context.Check(visibleText.Contains("Loại âm thanh ZenleLor")
                                && visibleText.Contains("Đã cấu hình loại trừ"),
                            "Opened System exclusion row binds to snapshot configuration");
                    }
                    // After bringing the source title into view it must lie within the scroll
                    // viewport, with the same 1e-7 tolerance used by the other viewport checks.
                    sourceTitle.BringIntoView();
                    await Task.Delay(40);
                    var log = modal.FindControl<ScrollViewer>(
                        "AudioDiagnosticsScroll")!;
                    var origin = sourceTitle
                        .TranslatePoint(new Point(0, 0), log)!.Value;
                    context.Check(origin.X >= -0.0000001 && origin.Y >= -0.0000001
                        && origin.X + sourceTitle.Bounds.Width
                        <= log.Viewport.Width + 0.0000001
                        && origin.Y + sourceTitle.Bounds.Height
                        <= log.Viewport.Height + 0.0000001,
                        $"Diagnostic source label fits the viewport for {type}");
                    context.Capture($"diagnostic-{type}-{index}");
                }
                // The dialog is closed after both tabs, before the next source's fixture is
                // applied.
                context.model.CloseAudioDiagnosticsCommand.Execute(null);
            }
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        if (Environment.GetCommandLineArgs().Contains("--capture-input-startup-errors"))
        {
            // The scenarios are every source with no flag, then four ApplicationLoopback and SystemLoopback
            // combinations of cleanup failure and unsupported source, then every source with a
            // rejected format, and finally a microphone with both cleanup failure and a rejected
            // format. Tuple order is type, cleanupFailed, unsupported, formatRejected.
            var startupScenarios = Enum.GetValues<AudioInputSourceType>()
                .Select(type => (type, false, false))
                .Concat(new[]
                {
                    (AudioInputSourceType.ApplicationLoopback, true, false),
                    (AudioInputSourceType.ApplicationLoopback, false, true),
                    (AudioInputSourceType.SystemLoopback, false, true),
                    (AudioInputSourceType.ApplicationLoopback, true, true)
                })
                .Select(scene => (scene.Item1, scene.Item2, scene.Item3, false))
                .Concat(Enum.GetValues<AudioInputSourceType>()
                    .Select(type => (type, false, false, true)))
                .Append((AudioInputSourceType.Microphone, true, false, true));
            foreach (var (type, cleanupFailed, unsupported, formatRejected) in startupScenarios)
            {
                // Each startup fixture raises the start-error overlay directly, without opening a
                // real capture or bridge. This is verified once the loop finishes.
                context.model.SetInputStartupFailureCaptureFixture(
                    type, cleanupFailed, unsupported, formatRejected);
                await Task.Delay(120);
                var alert = window.FindControl<Border>("StartErrorAlert")!;
                context.Check(alert.IsEffectivelyVisible,
                    "Source startup error uses the actual start-error overlay");
                // StartErrorMessages must hold exactly one message, and exactly one visible text
                // block in the overlay must show it. Either Single call throws otherwise.
                var title = alert.GetVisualDescendants().OfType<TextBlock>().Single(
                    text => text.IsEffectivelyVisible
                        && text.Text == context.model.StartErrorMessages.Single());
                var titlePosition = title.TranslatePoint(new Point(0, 0), context.content)!.Value;
                context.Check(titlePosition.X >= 0 && titlePosition.Y >= 0
                    && titlePosition.X + title.Bounds.Width <= context.content.Bounds.Width
                    && titlePosition.Y + title.Bounds.Height <= context.content.Bounds.Height,
                    "Source startup message fits the viewport");
                // The message text must not contain the PRIVATE marker or either provider name.
                // Together these prove that driver details and provider blame stay out of the
                // user-facing title.
                context.Check(!title.Text!.Contains("PRIVATE")
                        && !title.Text.Contains("OpenAI")
                        && !title.Text.Contains("Google"),
                    "Source startup message hides driver details and does not blame the provider");
                // The acknowledgement button is checked only vertically against the window.
                // Horizontal placement is not asserted for this overlay.
                var acknowledge = window.FindControl<Button>("CloseStartErrorAlertButton")!;
                var position = acknowledge.TranslatePoint(new Point(0, 0), context.content)!.Value;
                context.Check(acknowledge.IsEffectivelyVisible && acknowledge.IsEnabled
                    && position.Y >= 0
                    && position.Y + acknowledge.Bounds.Height <= context.content.Bounds.Height,
                    "Source startup acknowledgement is visible and enabled");
                if (unsupported)
                {
                    // When cleanup failed, the restart advice takes priority over the
                    // unsupported-source advice. Otherwise ApplicationLoopback gets the more specific
                    // support wording.
                    context.Check(context.model.StartErrorMessages.Single().Contains(cleanupFailed
                        ? "khởi động lại" : type == AudioInputSourceType.ApplicationLoopback
                            ? "Windows hiện tại hỗ trợ" : "Windows hiện tại"),
                        "Unsupported source advice retains cleanup priority");
                }
                // For a rejected format the title must carry the restart advice when cleanup also
                // failed, and the format explanation otherwise.
                if (formatRejected)
                {
                    context.Check(title.Text.Contains(cleanupFailed ? "khởi động lại" : "Định dạng âm thanh"),
                        "Format rejection explains the format while retaining cleanup priority");
                }
                // The screenshot suffix is chosen by format rejection first, then unsupported
                // source, then cleanup failure. For example, ApplicationLoopback with cleanup
                // failed and unsupported set gives
                // ApplicationLoopback-startup-unsupported-cleanup. A scenario with no flags ends
                // in io.
                context.Capture($"{type}-startup-{(formatRejected
                    ? cleanupFailed ? "format-cleanup" : "format"
                    : unsupported
                        ? cleanupFailed ? "unsupported-cleanup" : "unsupported"
                        : cleanupFailed ? "cleanup" : "io")}");
                // Dismissing the overlay before the next scenario prevents two start errors from
                // being shown at once.
                context.model.CloseStartErrorAlertCommand.Execute(null);
            }
            // After every scenario has run, no bridge port may be assigned and the audio inputs
            // must have no capture owner. This confirms that rendering these errors started
            // nothing real.
            context.Check(context.model.ChromeBridgePort is null
                    && !context.model.AudioInputsForTests.HasCaptureOwner,
                "Synthetic startup-error rendering opens no bridge or capture");
            File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
            return;
        }

        // The main sweep visits every source type. Each type gets six common scenes, and only
        // Microphone and PhysicalInputDevice get the extra input-loss scene.
        foreach (var type in Enum.GetValues<AudioInputSourceType>())
        {
            foreach (var scene in new[] { "home", "live", "muted", "disconnected",
                "pause", "ai-test" }.Concat(type is AudioInputSourceType.Microphone
                    or AudioInputSourceType.PhysicalInputDevice ? new[] { "input-loss" } : Array.Empty<string>()))
            {
                // Input loss uses its own fixture. Every other scene uses the presentation
                // fixture, with the AI test flag set only for the ai-test scene.
                if (scene == "input-loss")
                {
                    context.model.SetPhysicalInputLossCaptureFixture(type);
                }
                else
                {
                    context.model.SetAudioSourcePresentationCaptureFixture(
                        type, scene == "ai-test");
                }
                // The level is fixed at 3 so the meter and numeric level label have a value to
                // render in every scene.
                context.model.MicrophoneLevel = 3;
                // Only the home scene sets the page. IsRunning is true for every scene except
                // home, so the Live layout is shown in all other scenes.
                if (scene == "home") context.model.CurrentPage = "Cấu hình phiên";
                context.model.IsRunning = scene != "home";
                context.model.IsSessionMicrophoneMuted = scene == "muted";
                // Both the disconnected and input-loss scenes mark the session input as
                // disconnected. Only input-loss also uses the physical loss fixture.
                context.model.IsSessionMicrophoneDisconnected =
                    scene is "disconnected" or "input-loss";
                context.model.IsPauseConfirmationOpen = scene == "pause";
                if (scene == "disconnected")
                {
                    // These labels are model properties, so they are checked before the layout
                    // delay. Both the Live status and the Device Test status must equal the
                    // disconnected label.
                    context.Check(context.model.LiveSourceStatusLabel
                            == context.model.SessionAudioInputDisconnectedLabel
                            && context.model.AiTestAudioInputStatusLabel
                            == context.model.SessionAudioInputDisconnectedLabel,
                        "Disconnected source cannot report active input on Live or Device Test");
                }
                await Task.Delay(120);
                var microphone = type == AudioInputSourceType.Microphone;
                context.Check(context.model.SessionAudioInputIcon == context.model.SelectedAudioInputIcon,
                    "Session and selected icon agree in source fixture");
                context.Check(microphone || context.model.MicrophoneActionLabel.Contains("đầu vào"),
                    "Digital source mute is source-neutral");
                // visibleText is a lazy query over the visual tree. texts materialises it once,
                // replacing null Text with an empty string so the StartsWith and Contains calls
                // below are safe.
                var visibleText = context.content.GetVisualDescendants()
                    .OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);
                var texts = visibleText.Select(t => t.Text ?? "").ToArray();
                if (scene == "home")
                {
                    // HomeLayout is a struct passed by ref, so CheckHome and FitsViewport read the
                    // same home view and scroll viewport found here.
                    var layout = new HomeLayout();
                    layout.home = context.content.GetVisualDescendants().OfType<HomeView>().Single();
                    // The viewport is the single ScrollViewer inside Home whose content is the
                    // Grid named SourceOutputGrid. Single throws if there is none or more than
                    // one.
                    layout.viewport = layout.home.GetVisualDescendants().OfType<ScrollViewer>().Single(
                        viewer => viewer.Content is Grid { Name: "SourceOutputGrid" });
                    // The screenshot is saved before CheckHome, so a Home layout that fails its
                    // checks is still captured.
                    context.Capture($"{type}-{scene}");
                    context.CheckHome(ref layout);
                    if (Environment.GetCommandLineArgs().Contains("--capture-home-source-resize"))
                    {
                        // The recorded size is the last entry in the list below, so later scenes
                        // run at the window content size they started with.
                        var originalWindowSize = (context.content.Width, context.content.Height);
                        var selectedDuringResize = context.model.SelectedAudioInputLabel;
                        var resizeIndex = 0;
                        // The first two sizes are short windows at full width, and the third is a
                        // narrow window. Each is captured with an index from 0 to 3 and rechecked
                        // with the same Home layout rules.
                        foreach (var size in new[]
                        {
                            (Width: 1280d, Height: 490d),
                            (Width: 1280d, Height: 650d),
                            (Width: 716.8d, Height: 720d),
                            originalWindowSize
                        })
                        {
                            context.content.Width = size.Width;
                            context.content.Height = size.Height;
                            await Task.Delay(120);
                            context.Capture($"{type}-home-resize-{resizeIndex++}");
                            context.CheckHome(ref layout);
                            // Resizing must not change which source is selected. The label read
                            // before the loop is compared after every size.
                            context.Check(context.model.SelectedAudioInputLabel
                                    == selectedDuringResize,
                                "Resizing Home preserves the selected source identity");
                        }
                    }
                }
                // On every non-home scene a digital or physical source must not use the heading
                // that names the user as the speaker.
                if (!microphone && scene != "home")
                {
                    context.Check(!texts.Any(t => t.StartsWith("Bạn nói")),
                        "Digital Live heading does not identify the user as speaker");
                }
                if (scene != "home")
                {
                    // SingleOrDefault returns null when no visible sourceIdentity WrapPanel
                    // exists, and the next check reports that. More than one such panel throws
                    // instead.
                    var identity = context.content.GetVisualDescendants().OfType<WrapPanel>()
                        .SingleOrDefault(panel => panel.IsEffectivelyVisible
                            && panel.Classes.Contains("sourceIdentity"));
                    context.Check(identity is not null, "Live source identity supports wrapping");
                    // Child bounds are relative to the panel, so each child must lie between 0 and
                    // the panel width, with 1 pixel of slack on both sides.
                    context.Check(identity!.Children.All(child => child.Bounds.Left >= -1
                            && child.Bounds.Right <= identity.Bounds.Width + 1),
                        "Source identity stays inside its column at the current viewport");
                    // Every child in the identity panel needs a right margin of at least 5, which
                    // keeps labels and icons visibly apart when they wrap.
                    context.Check(identity.Children.All(child => child.Margin.Right >= 5),
                        "Source labels and icons retain a visible gap");
                }
                if (scene == "pause")
                {
                    context.Check(texts.Any(t => t.StartsWith("Nguồn âm thanh và kết nối dịch")),
                        "Pause explains source closure");
                }
                if (scene == "input-loss")
                {
                    var alert = window.FindControl<Border>("ErrorAlert")!;
                    context.Check(alert.IsEffectivelyVisible && context.model.IsErrorAlertOpen,
                        "Input loss alert is actually visible");
                    // The alert must show exactly one message, and exactly one text block must
                    // render it. That block is then checked for placement and wording.
                    var message = alert.GetVisualDescendants().OfType<TextBlock>()
                        .Single(text => text.Text == context.model.ErrorAlertMessages.Single());
                    var messagePosition = message.TranslatePoint(new Point(0, 0), context.content)!.Value;
                    context.Check(messagePosition.X >= 0 && messagePosition.Y >= 0
                        && messagePosition.X + message.Bounds.Width <= context.content.Bounds.Width
                        && messagePosition.Y + message.Bounds.Height <= context.content.Bounds.Height,
                        "Input loss message stays inside the viewport");
                    // Only the Microphone source may mention the word microphone, compared
                    // case-insensitively. PhysicalInputDevice input loss must not use it.
                    context.Check(microphone || !message.Text!.Contains("microphone", StringComparison.OrdinalIgnoreCase),
                        "Physical input loss alert does not identify the source as microphone");
                    context.Check(message.Text!.Contains("dừng phiên trước khi chọn nguồn khác"),
                        "Active input loss guidance respects the retained source reservation");
                    var acknowledge = window.FindControl<Button>("CloseErrorAlertButton")!;
                    var position = acknowledge.TranslatePoint(new Point(0, 0), context.content)!.Value;
                    context.Check(acknowledge.IsEffectivelyVisible
                        && position.Y + acknowledge.Bounds.Height <= context.content.Bounds.Height,
                        "Input loss acknowledgement remains visible");
                }
                // Every scene is captured after its checks. For home this uses the same file name
                // as the earlier capture taken before CheckHome.
                context.Capture($"{type}-{scene}");
                if (scene == "ai-test")
                {
                    // The ai-test scene must be in the active test state, show the test end
                    // control and hide the paid session controls.
                    context.Check(context.model.IsAiTestActive && context.model.ShowAiTestEndControl
                            && !context.model.ShowPaidSessionControls,
                        "Source Test exposes Test actions rather than paid actions");
                    context.Check(texts.Contains(context.model.SessionMicrophoneName),
                        "Source Test shows its fixture source identity");
                    context.Check(texts.Contains("Kết thúc test"),
                        "Source Test has a visible end control");
                    context.Check(texts.Contains(context.model.AiTestAudioInputDescription)
                            && (microphone || !texts.Any(text => text.Contains(
                                "microphone", StringComparison.OrdinalIgnoreCase))),
                        "Source Test description identifies the actual source type");
                    var deviceTestView = context.content.GetVisualDescendants()
                        .OfType<LiveView>().Single();
                    var inputSummary = deviceTestView
                        .FindControl<StackPanel>("DeviceTestInputSummary")!;
                    var recheck = deviceTestView
                        .FindControl<Button>("DeviceTestInputRecheck")!;
                    context.Check(inputSummary.IsEffectivelyVisible && recheck.IsEffectivelyVisible
                        && recheck.IsEnabled,
                        "Source Test directly exposes enabled source recheck");
                    // The recheck button must be bound to the same command instance as the model's
                    // health recheck command, compared by reference. The type and status labels
                    // must also appear as rendered text.
                    context.Check(ReferenceEquals(recheck.Command,
                            context.model.RecheckAudioHealthCommand)
                        && texts.Contains(context.model.AiTestAudioInputTypeLabel)
                        && texts.Contains(context.model.AiTestAudioInputStatusLabel),
                        "Source Test displays source type/status and binds the original health reset");
                    // Every descendant of the input summary may be at most 1 pixel wider than the
                    // summary itself.
                    context.Check(inputSummary.GetVisualDescendants().OfType<Control>().All(
                            child => child.Bounds.Width <= inputSummary.Bounds.Width + 1),
                        "Source Test details fit their source column");
                    var usageCard = deviceTestView
                        .FindControl<Border>("UsageSummaryCard")!;
                    // The usage card is scrolled 8 pixels below the top of its nearest
                    // ScrollViewer ancestor, clamped at zero. The check then requires its full
                    // height within the viewport, with 1 pixel of slack.
                    var usageScroll = usageCard.GetVisualAncestors()
                        .OfType<ScrollViewer>().First();
                    var usagePosition = usageCard
                        .TranslatePoint(new Point(0, 0), usageScroll)!.Value;
                    usageScroll.Offset = new Vector(0,
                        Math.Max(0, usageScroll.Offset.Y + usagePosition.Y - 8));
                    await Task.Delay(60);
                    usagePosition = usageCard
                        .TranslatePoint(new Point(0, 0), usageScroll)!.Value;
                    context.Check(usagePosition.Y >= -1
                        && usagePosition.Y + usageCard.Bounds.Height
                        <= usageScroll.Viewport.Height + 1,
                        "Source Test summary and countdown fit the visible viewport");
                    context.Capture($"{type}-{scene}-summary");
                    // The offset is reset to zero after the summary capture, so the next scene
                    // starts from the top of the view.
                    usageScroll.Offset = new Vector();
                }
            }
        }

        // Every source type is combined with both failure origins, an audio input failure and a
        // cleanup failure.
        foreach (var type in Enum.GetValues<AudioInputSourceType>())
        {
            foreach (var origin in new[] { SessionFailureOrigin.AudioInput,
                SessionFailureOrigin.Cleanup })
            {
                // FailureScene carries the origin so IsFailureTitle can choose the expected title
                // while it is used as a predicate.
                var scenario = new FailureScene
                {
                    context = context,
                    origin = origin
                };
                scenario.context.model.SetSessionFailureCaptureFixture(type, scenario.origin);
                await Task.Delay(120);
                // The failure fixture must leave neither a running session nor an active test,
                // matching the terminal state after a real failure.
                scenario.context.Check(!scenario.context.model.IsRunning
                    && !scenario.context.model.IsAiTestActive,
                    "Fault fixture uses actual terminal presentation");
                var alert = window.FindControl<Border>("ErrorAlert")!;
                scenario.context.Check(alert.IsEffectivelyVisible
                    && scenario.context.model.IsErrorAlertOpen,
                    "Known local failure alert is actually visible");
                var visibleTexts = alert.GetVisualDescendants().OfType<TextBlock>()
                    .Where(text => text.IsEffectivelyVisible).ToArray();
                // The method group IsFailureTitle is the predicate, so at least one visible text
                // must equal the origin-specific title.
                scenario.context.Check(visibleTexts.Any(scenario.IsFailureTitle),
                    "Known local failure title is source or cleanup specific");
                // The alert must show exactly one message, and exactly one visible text block must
                // render it. That block is then checked for placement and provider names.
                var title = visibleTexts
                    .Single(text => text.Text == scenario.context.model.ErrorAlertMessages.Single());
                var titlePosition = title.TranslatePoint(new Point(0, 0),
                    scenario.context.content)!.Value;
                scenario.context.Check(titlePosition.X >= 0 && titlePosition.Y >= 0
                    && titlePosition.X + title.Bounds.Width <= scenario.context.content.Bounds.Width
                    && titlePosition.Y + title.Bounds.Height <= scenario.context.content.Bounds.Height,
                    "Known local failure message fits the viewport");
                scenario.context.Check(!title.Text!.Contains("OpenAI")
                        && !title.Text.Contains("Google")
                        && !title.Text.Contains("Gemini"),
                    "Known local failure does not blame the selected provider");
                // Only a ChromeTab audio-input failure counts as a Chrome source fault. In that case
                // the two Chrome actions replace the generic close button.
                var chromeSourceFault = type == AudioInputSourceType.ChromeTab
                    && scenario.origin == SessionFailureOrigin.AudioInput;
                // The model's ChromeTab-source flag must be true exactly when this is a ChromeTab
                // audio input failure, and false for every other combination.
                scenario.context.Check(scenario.context.model.IsChromeSourceFailureAlert == chromeSourceFault,
                    "Chrome actions belong only to the source-fault alert");
                // For a ChromeTab source fault both source action buttons are checked for
                // placement. Every other fault checks only the generic close button.
                foreach (var controlName in chromeSourceFault
                             ? new[] { "StopChromeFailureSessionButton",
                                 "ChooseChromeFailureSourceButton" }
                             : new[] { "CloseErrorAlertButton" })
                {
                    var control = window.FindControl<Button>(controlName)!;
                    var position = control.TranslatePoint(new Point(0, 0),
                        scenario.context.content)!.Value;
                    scenario.context.Check(control.IsEffectivelyVisible && position.X >= 0 && position.Y >= 0
                        && position.X + control.Bounds.Width <= scenario.context.content.Bounds.Width
                        && position.Y + control.Bounds.Height <= scenario.context.content.Bounds.Height,
                        $"Known local failure action remains visible: {controlName}");
                }
                if (chromeSourceFault)
                {
                    scenario.context.Check(
                        window.FindControl<Button>("ChooseChromeFailureSourceButton")!.IsEnabled,
                        "Independent closed-source mock permits explicit source choice after closure");
                    // For a ChromeTab source fault the generic close button must be hidden, and
                    // the title must equal the closed-tab message exactly.
                    scenario.context.Check(!window.FindControl<Button>("CloseErrorAlertButton")!
                            .IsEffectivelyVisible,
                        "Chrome source fault replaces generic acknowledgement with both source actions");
                    scenario.context.Check(title.Text == "Tab Chrome đang sử dụng đã đóng.",
                        "Closed-tab message renders exactly");
                }
                // The screenshot name joins source type and origin, giving one image per
                // combination.
                scenario.context.Capture($"{type}-{scenario.origin}-fault");
            }
        }

        // Four page modes × long or normal footer × connected or offline gives 16 footer fixtures.
        // Each is captured and checked.
        foreach (var page in new[] { "quick", "domain", "domain-high-accuracy", "script" })
        {
            foreach (var longFooter in new[] { false, true })
            {
                foreach (var connected in new[] { false, true })
                {
                    // Every footer fixture uses the Microphone source with a null final argument,
                    // so only page, footer length and connection state vary.
                    context.model.SetHomeFooterCaptureFixture(
                        page, longFooter, connected,
                        AudioInputSourceType.Microphone, null);
                    await Task.Delay(120);
                    context.Capture($"footer-{page}-{(longFooter ? "long" : "normal")}-{(connected ? "connected" : "offline")}");

                    var deviceFooter = window.FindControl<Control>("HomeAccountDeviceFooter")!;
                    var connectionFooter = window.FindControl<Control>("HomeConnectionFooter")!;
                    context.Check(context.model.IsHome && deviceFooter.IsEffectivelyVisible
                            && connectionFooter.IsEffectivelyVisible,
                        "Home footer fixture has both visible information and connection groups");
                    var deviceFooterPosition = deviceFooter.TranslatePoint(new Point(0, 0), context.content)!.Value;
                    var connectionFooterPosition = connectionFooter
                        .TranslatePoint(new Point(0, 0), context.content)!.Value;
                    // A strict less-than means the information column must end before the
                    // connection column begins. Touching edges fail.
                    context.Check(deviceFooterPosition.X + deviceFooter.Bounds.Width < connectionFooterPosition.X,
                        "Home footer allocates a separate column for connection status");
                    foreach (var labelName in new[]
                             {
                                 "HomeAccountFooterText",
                                 "HomeDeviceFooterText",
                                 "HomeModelFooterText"
                             })
                    {
                        // Each footer label must have non-zero width and lie horizontally within
                        // the information column, with 0.5 pixels of slack on the right.
                        // Vertically it only has to stay inside the window.
                        var label = window.FindControl<TextBlock>(labelName)!;
                        var position = label.TranslatePoint(new Point(0, 0), context.content)!.Value;
                        context.Check(label.IsEffectivelyVisible && label.Bounds.Width > 0
                                && position.X >= deviceFooterPosition.X
                                && position.X + label.Bounds.Width
                                    <= deviceFooterPosition.X + deviceFooter.Bounds.Width + 0.5
                                && position.Y >= 0
                                && position.Y + label.Bounds.Height <= context.content.Bounds.Height,
                            $"Home footer label stays inside its information column: {labelName}");
                    }
                    context.Check(connectionFooterPosition.X + connectionFooter.Bounds.Width
                                <= context.content.Bounds.Width
                            && connectionFooterPosition.Y + connectionFooter.Bounds.Height
                                <= context.content.Bounds.Height,
                        "Home footer connection status stays inside the viewport");
                    // The rendered account and model texts must equal the full model labels. Any
                    // shortening therefore has to come from trimming in layout, not from a changed
                    // string.
                    context.Check(window.FindControl<TextBlock>("HomeModelFooterText")!.Text
                                == context.model.ModelFooterLabel
                            && window.FindControl<TextBlock>("HomeAccountFooterText")!.Text
                                == context.model.AccountFooterLabel,
                        "Home footer retains the full bound account and four-mode labels");
                    // The device display identity is checked to be exactly six characters long.
                    context.Check(context.model.DeviceDisplayId.Length == 6,
                        "Home footer retains the six-character device display identity");
                    // Each tooltip must equal its full label, so the complete text stays available
                    // when the visible label wraps or is trimmed.
                    context.Check(Equals(ToolTip.GetTip(window.FindControl<TextBlock>("HomeAccountFooterText")!),
                                context.model.AccountFooterLabel)
                            && Equals(ToolTip.GetTip(window.FindControl<TextBlock>("HomeModelFooterText")!),
                                context.model.ModelFooterLabel),
                        "Home footer tooltips retain complete account and mode text after wrapping or trimming");
                    context.Check(window.FindControl<TextBlock>("HomeConnectionFooterText")!.Text
                            == context.model.AccountConnectionLabel,
                        "Home footer renders the current connected or disconnected state");
                }
            }
        }

        // Leaves the pause confirmation closed once all sweeps finish, and then writes the pass
        // log for the whole run.
        context.model.IsPauseConfirmationOpen = false;
        File.WriteAllLines(Path.Combine(context.folder, "checks.txt"), context.checks);
    }

    /// <summary>
    /// The state every scenario shares. The fields are set in RunAsync after the argument guard,
    /// before any Check or Capture call uses them.
    /// </summary>
    private sealed class CaptureContext
    {
        public List<string> checks = null!;
        public Control content = null!;
        public string folder = null!;
        public MainViewModel model = null!;

        /// <summary>
        /// Throws on the first failing condition, so a run stops at that check. The log records
        /// only passing checks, each prefixed with PASS.
        /// </summary>
        internal void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
            checks.Add("PASS " + message);
        }

        /// <summary>
        /// Renders the window content at 96 DPI, so one layout unit becomes one pixel. The pixel
        /// size rounds the bounds up, so a width of 1280.4 gives a 1281-pixel-wide image. The
        /// bitmap is disposed after saving.
        /// </summary>
        internal void Capture(string name)
        {
            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(content.Bounds.Width),
                    (int)Math.Ceiling(content.Bounds.Height)),
                new Vector(96, 96));
            bitmap.Render(content);
            bitmap.Save(Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default);
        }

        /// <summary>
        /// Compares the control and the Home scroll viewport in window coordinates. The control
        /// must be visible, have non-zero width and height, and fit inside the viewport with 1
        /// pixel of slack on each edge.
        /// </summary>
        internal bool FitsViewport(Control control, ref HomeLayout layout)
        {
            var viewportOrigin = layout.viewport.TranslatePoint(new Point(0, 0), content)!.Value;
            var position = control.TranslatePoint(new Point(0, 0), content)!.Value;
            return control.IsEffectivelyVisible
                && control.Bounds.Width > 0
                && control.Bounds.Height > 0
                && position.X >= viewportOrigin.X - 1
                && position.Y >= viewportOrigin.Y - 1
                && position.X + control.Bounds.Width
                    <= viewportOrigin.X + layout.viewport.Bounds.Width + 1
                && position.Y + control.Bounds.Height
                    <= viewportOrigin.Y + layout.viewport.Bounds.Height + 1;
        }

        /// <summary>
        /// Checks the Home source area without scrolling: the status text is bound and visible, the
        /// caption ends before the status badge starts (with 1 pixel of slack), and the chooser
        /// button, level meter and numeric level label all fit the viewport.
        /// </summary>
        internal void CheckHome(ref HomeLayout layout)
        {
            var status = layout.home.FindControl<TextBlock>("HomeAudioInputStatus")!;
            var caption = layout.home.FindControl<TextBlock>("AudioInputSourceCaption")!;
            var badge = layout.home.FindControl<StackPanel>("AudioInputStatusBadge")!;
            Check(FitsViewport(status, ref layout) && status.Text == model.HomeAudioInputStatusLabel,
                "Home source status is visible and bound to the current source state");
            var captionPosition = caption.TranslatePoint(new Point(0, 0), layout.home)!.Value;
            var badgePosition = badge.TranslatePoint(new Point(0, 0), layout.home)!.Value;
            Check(captionPosition.X + caption.Bounds.Width <= badgePosition.X + 1,
                "Home source status does not overlap its caption");
            Check(FitsViewport(layout.home.FindControl<Button>("AudioInputChooserButton")!, ref layout),
                "Home source chooser is fully visible without scrolling");
            Check(FitsViewport(layout.home.GetVisualDescendants().OfType<Controls.LevelMeter>().Single(),
                    ref layout),
                "Home source meter is fully visible without scrolling");
            // The numeric level is found by matching the model's level label. Exactly one visible
            // text block must carry it, or Single throws.
            Check(FitsViewport(layout.home.GetVisualDescendants().OfType<TextBlock>()
                    .Single(text => text.Text == model.MicrophoneLevelLabel), ref layout),
                "Home source numeric level is fully visible without scrolling");
        }
    }

    /// <summary>
    /// Per-iteration state for the source processing scenario. The scroll field must be assigned
    /// before RevealAsync runs.
    /// </summary>
    private sealed class ProcessingScene
    {
        public AudioInputSourceType type;
        public ScrollViewer scroll = null!;
        public CaptureContext context = null!;

        /// <summary>
        /// Brings the target into view, waits, then requires its whole box within the scroll
        /// viewport using the 1e-7 tolerance. The scene name is used in both the check message and
        /// the screenshot name.
        /// </summary>
        internal async Task RevealAsync(Control target, string scene)
        {
            target.BringIntoView();
            await Task.Delay(40);
            var origin = target.TranslatePoint(default, scroll)!.Value;
            context.Check(origin.X >= -0.0000001 && origin.Y >= -0.0000001
                && origin.X + target.Bounds.Width <= scroll.Viewport.Width + 0.0000001
                && origin.Y + target.Bounds.Height <= scroll.Viewport.Height + 0.0000001,
                "Processing row reachable in viewport for " + type + "/" + scene);
            context.Capture($"processing-{type}-{scene}");
        }
    }

    /// <summary>
    /// Per-iteration state for the failure sweep. IsFailureTitle reads the context's model at call
    /// time, so it reflects whichever fixture was applied last.
    /// </summary>
    private sealed class FailureScene
    {
        public SessionFailureOrigin origin;
        public CaptureContext context = null!;

        /// <summary>
        /// Audio-input failures expect the view model's source failure title. Local cleanup failures
        /// expect a fixed message that the session close was not confirmed.
        /// </summary>
        internal bool IsFailureTitle(TextBlock text)
        {
            return text.Text == (origin == SessionFailureOrigin.AudioInput
                ? context.model.AudioInputFailureTitle
                : "Chưa xác nhận đóng phiên");
        }
    }

    /// <summary>
    /// Groups the Home view and its source scroll viewport so CheckHome and FitsViewport can share
    /// them by reference.
    /// </summary>
    private struct HomeLayout
    {
        public ScrollViewer viewport;
        public HomeView home;
    }
}
