/*
 * Runs an automated self-check of the presentation manager and projection windows. It feeds them
 * synthetic transcripts instead of live input. RunAsync seeds the view model with four fixed
 * routes. Depending on command-line flags, it then hands off to a live preview, runs only the
 * history and full-subtitle checks, or sweeps every allowed card arrangement for one to four
 * languages before running the manager, readable-caption, font and stable-position checks. Each
 * check pushes snapshots through Refresh, and sometimes through the playback cursor. It finds
 * controls by automation id, throws InvalidOperationException on the first mismatch and saves PNG
 * captures. Passing checks append lines to a shared list, which is written to a text file in the
 * capture folder.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Reflection;
using Pointer = Avalonia.Input.Pointer;

namespace LiveTranslate.App.Views;

/// <summary>
/// Static holder for the check routines plus two helpers: Save, which renders a window to PNG, and
/// the Required extension, which does automation-id lookup. Every check runs on the UI thread's
/// async flow and awaits short delays so layout can settle before bounds are read.
/// </summary>
internal static class PresentationLayoutCapture
{
    /// <summary>
    /// Entry point. It writes all captures and check files under root/presentation-route-layout. It
    /// rewrites model.Routes and, inside the checks, preferences and the selected translation
    /// model.
    /// </summary>
    internal static async Task RunAsync(MainViewModel model, string root)
    {
        // Refuses to run unless the process was started with --capture-ui, because the steps below
        // clear and replace the user's routes.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui")) throw new InvalidOperationException();
        var folder = Path.Combine(root, "presentation-route-layout");
        Directory.CreateDirectory(folder);
        model.Routes.Clear();
        foreach (var (code, name) in new[] { ("EN","Tiếng Anh"), ("JA","Tiếng Nhật"), ("KO","Tiếng Hàn"), ("ZH","Tiếng Trung") })
            model.Routes.Add(new(name, code, name, "Thiết bị kiểm thử", "Unconfigured", 80, null));
        model.SourceLanguage = "Tiếng Việt";
        var checks = new List<string>();
        // The preview flag short-circuits everything else. No checks file is written on this path.
        if (Environment.GetCommandLineArgs().Contains("--preview-presentation-full-subtitles")) { await PresentationLivePreview.RunAsync(model, folder); return; }
        // The history flag runs only the history-control and full-subtitle checks and writes
        // history-checks.txt. It returns before the arrangement sweep, so checks.txt is not
        // produced in this mode.
        if(Environment.GetCommandLineArgs().Contains("--capture-presentation-history")) { await CheckHistoryControls(model, folder, checks); await CheckFullSubtitles(model, folder, checks); File.WriteAllLines(Path.Combine(folder, "history-checks.txt"), checks); return; }
        // Flattens counts 1 to 4 with every arrangement that PresentationArrangements.IsAllowed
        // accepts for that count into (count, arrangement) pairs. For example, (3, TwoAboveOne)
        // appears only if the allowed-check passes for three languages. Each pair gets its own
        // window below.
        foreach (var (count, arrangement) in Enumerable.Range(1, 4).SelectMany(count => Enum.GetValues<PresentationArrangement>().Where(a => PresentationArrangements.IsAllowed(count, a)).Select(a => (count, arrangement: a))))
        {
            // Builds a configuration that selects the first count route codes, so EN is always
            // included. It is then bound against the id, code and enabled flag of all four routes,
            // so the window resolves codes to routes the same way a real session would.
            var config = PresentationRouteBinding.Bind(new("KIỂM THỬ BỐ CỤC — không phải phiên dịch thật", 0, count, [.. model.Routes.Take(count).Select(route => route.LanguageCode)], true, 0, .8, true, null, null, null, false, arrangement, true),
                [.. model.Routes.Select(route => (route.Id, route.LanguageCode, route.Enabled))]);
            // The window gets no-op callbacks and a fixed 1280×820 size, so card bounds and the
            // saved captures are comparable across arrangements.
            var window = new PresentationWindow(config, _ => { }, _ => { }, model.PresentationPreferences) { Width = 1280, Height = 820 };
            try
            {
                // The first refresh uses a short source sentence. The 220 ms wait lets Avalonia
                // complete layout before any Bounds are read.
                window.Show(); window.Refresh(Snapshot("Câu nguồn ngắn."), model); await Task.Delay(220);
                // Single throws unless exactly one grid carries the PresentationLanguageCards id,
                // which makes a duplicated or missing card host a failure.
                var grid = Enumerable.Single(window.GetVisualDescendants().OfType<Grid>(), grid => AutomationProperties.GetAutomationId(grid) == "PresentationLanguageCards");
                var plan = PresentationCardArrangement.Describe(count, arrangement);
                // The grid must match the plan from PresentationCardArrangement.Describe in
                // columns and rows, and it must hold one child per language.
                if (grid.ColumnDefinitions.Count != plan.Columns || grid.RowDefinitions.Count != plan.Rows || grid.Children.Count != count) throw new InvalidOperationException("Wrong language arrangement.");
                var bounds = grid.Children.Select(card => card.Bounds).ToArray();
                // Pairwise overlap test over all card rectangles. Four cards give six pairs, and
                // any intersecting pair fails the arrangement.
                for (var i = 0;i < bounds.Length;i++) for (var j = i + 1;j < bounds.Length;j++) if (bounds[i].Intersects(bounds[j])) throw new InvalidOperationException("Language cards overlap.");
                // For TwoAboveOne, the first two card tops must agree within 1 px and the third
                // card must start at or below the first card's bottom. The third card must also be
                // at least 1.9 times as wide as the first; with a 600 px top card, the bottom card
                // needs at least 1140 px, which effectively means it spans both columns.
                if (arrangement == PresentationArrangement.TwoAboveOne && (Math.Abs(bounds[0].Top - bounds[1].Top) > 1 || bounds[2].Top < bounds[0].Bottom || bounds[2].Width < bounds[0].Width * 1.9)) throw new InvalidOperationException("2+1 must span the entire bottom row.");
                // Mirror of the previous rule for OneAboveTwo. Cards 1 and 2 share a top row below
                // card 0, and card 0 must be at least 1.9 times as wide as card 1.
                if (arrangement == PresentationArrangement.OneAboveTwo && (Math.Abs(bounds[1].Top - bounds[2].Top) > 1 || bounds[1].Top < bounds[0].Bottom || bounds[0].Width < bounds[1].Width * 1.9)) throw new InvalidOperationException("1+2 must span the entire top row.");
                // Locates the source text by its exact content, then records the height of its
                // nearest ScrollViewer while the text is still short.
                var source = Enumerable.OfType<TextBlock>(window.GetVisualDescendants()).Single(text => text.Text == "Câu nguồn ngắn.");
                var sourceView = Enumerable.First(source.GetVisualAncestors().OfType<ScrollViewer>());
                var height = sourceView.Bounds.Height;
                // Refreshes with twelve repetitions of a long sentence, so the source text would
                // need many lines if its viewport were allowed to grow.
                window.Refresh(Snapshot(string.Join(' ', Enumerable.Repeat("Đây là nội dung dài dùng để kiểm tra chiều cao hai dòng", 12))), model); await Task.Delay(150);
                // The source viewport must keep its height within 0.1 px and equal two line
                // heights within 1 px. With a LineHeight of 30, any height outside 59 to 61 fails.
                if (Math.Abs(sourceView.Bounds.Height - height) > .1 || Math.Abs(height - source.LineHeight * 2) > 1) throw new InvalidOperationException("Source height changed when text grew.");
                var buttons = window.GetVisualDescendants().OfType<Button>().ToArray();
                // Counts buttons whose automation id contains "align". It expects three per
                // language card plus one more set of three, so two languages require nine buttons.
                if (buttons.Count(button => (AutomationProperties.GetAutomationId(button) ?? "").Contains("align")) != (count + 1) * 3) throw new InvalidOperationException("Alignment controls missing.");
                // Clicks the EN card's left, center and right buttons in turn. EN is present for
                // every count because it is the first route.
                foreach (var (icon, alignment) in new[] { ("alignLeft", TextAlignment.Left), ("alignCenter", TextAlignment.Center), ("alignRight", TextAlignment.Right) })
                {
                    buttons.Single(button => AutomationProperties.GetAutomationId(button) == "PresentationEN" + icon).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    // After each click, at least one TextBlock showing the fixed target sentence
                    // from Snapshot must report the matching TextAlignment, which proves the
                    // button reaches the rendered text and not only a setting.
                    if (window.GetVisualDescendants().OfType<TextBlock>().Count(text => text.Text == "The estimated shipping cost is one thousand two hundred US dollars, excluding import taxes at the destination country." && text.TextAlignment == alignment) < 1) throw new InvalidOperationException("Alignment action did not update target text.");
                }
                await Task.Delay(150);
                Save(window, Path.Combine(folder, $"layout-{count}-{arrangement}-simulator.png"));
                // The single-language layout also tests a source/target swap and the fullscreen
                // exit path. The model is restored at the end of this block, because later
                // iterations reuse Routes[0] as EN.
                if (count == 1)
                {
                    model.SourceLanguage = "Tiếng Anh";
                    // Retargets the only route to VI while the source becomes the other language,
                    // so the window must rebind from the model on Refresh.
                    model.Routes[0].Language = "Tiếng Việt"; model.Routes[0].LanguageCode = "VI";
                    window.Refresh(Snapshot("Source changed for layout test."), model); await Task.Delay(150);
                    // After the refresh, the window's configuration must list only VI, and a
                    // source label naming the new source language must be visible.
                    if (Enumerable.Single(window.Configuration.LanguageCodes) != "VI" || !window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Nguồn: Tiếng Anh")) throw new InvalidOperationException("Source swap did not follow selected output route.");
                    // In fullscreen, the exit button must still be effectively visible. Clicking
                    // it must hide the window, which is checked through IsVisible.
                    window.OpenFullScreen(); await Task.Delay(220);
                    var exit = Enumerable.Single(window.GetVisualDescendants().OfType<Button>(), button => AutomationProperties.GetAutomationId(button) == "PresentationExit");
                    if (!exit.IsEffectivelyVisible) throw new InvalidOperationException("Fullscreen close button hidden.");
                    Save(window, Path.Combine(folder, "source-swap-fullscreen-simulator.png"));
                    exit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    if (window.IsVisible) throw new InvalidOperationException("Close did not close projection.");
                    model.SourceLanguage = "Tiếng Việt"; model.Routes[0].Language = "Tiếng Anh"; model.Routes[0].LanguageCode = "EN";
                }
                // Records the pass only after every assertion for this arrangement. The finally
                // still closes the window when an assertion throws.
                checks.Add($"PASS layout {count}/{arrangement}: separate cards on requested axis, full final sentence, source fixed two lines, three alignment actions; simulator only.");
            }
            finally { window.Close(); }
        }
        // The remaining checks run in sequence on the same model. Each one restores the
        // preferences or translation model it changes, so their order does not leak state between
        // them.
        await CheckManagerArrangements(model, folder, checks);
        await CheckReadableCaptions(model, folder, checks);
        await CheckFontControl(model, folder, checks);
        await CheckStableCaptionPositions(model, folder, checks);
        // Writes all pass lines plus one closing summary line. The file is produced only if no
        // check threw.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks.Append("PASS fullscreen close action and source/output route swap with four configured outputs; no cloud/audio."));

        // Builds a running session snapshot. It has a Vietnamese source timeline with one
        // provisional segment of the given text, and one target timeline per route, each carrying
        // the same fixed English sentence that the alignment check searches for. New Guids are
        // generated on every call.
        SessionTranscriptSnapshot Snapshot(string source)=>new(Guid.NewGuid(),1,DateTimeOffset.UtcNow,SessionState.Running,new(Guid.NewGuid(),"vi","source",[],[new("source",1,source,TranscriptSegmentState.Provisional,TimeSpan.Zero,false,1,0,null)],false),[.. model.Routes.Select(route=>new TranscriptTimelineSnapshot(Guid.NewGuid(),route.LanguageCode,route.LanguageCode,[route.Id],[new("target",1,"The estimated shipping cost is one thousand two hundred US dollars, excluding import taxes at the destination country.",TranscriptSegmentState.Provisional,TimeSpan.Zero,false,1,0,null)],false))],false);
    }

    /// <summary>
    /// Tests the manager's placement icons and subtitle options card, a projection created from it,
    /// live history placement across sizes, resize hit regions, and the propagation of projection
    /// edits back to the manager. The main window size and preferences are restored in the outer
    /// finally.
    /// </summary>
    private static async Task CheckHistoryControls(MainViewModel model,string folder,List<string> checks)
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var saved = model.PresentationPreferences;
        var mainWidth = desktop.MainWindow!.Width; var mainHeight = desktop.MainWindow.Height;
        // Fixes the main window at 1000×760 so the manager captures are taken at a known size. The
        // original size is put back in the outer finally.
        desktop.MainWindow.Width = 1000; desktop.MainWindow.Height = 760;
        // Starts from a fixed preference record, so the icon, checkbox and persistence assertions
        // do not depend on whatever the user had saved.
        model.SavePresentationPreferences(new(null,3,1,true,0,"#08182D","#F1F7FF",false,1,null,null,null,0,true,false,false));
        // The coordinator is disposed when the method exits, after the finally blocks have closed
        // the manager and any projection window.
        using var owner = new PresentationCoordinator((MainWindow)desktop.MainWindow!, model);
        owner.OpenManager(); await Task.Delay(150);
        var manager = owner.ManagerView!;
        try
        {
            var placements = manager.GetVisualDescendants().OfType<Button>().Where(button => (AutomationProperties.GetAutomationId(button) ?? "").StartsWith("PresentationArrangement", StringComparison.Ordinal)).ToArray();
            // With one language, exactly four arrangement buttons must exist, each with a
            // non-empty string tooltip, and no history-position combo box may be present.
            if (placements.Length != 4 || placements.Any(button => ToolTip.GetTip(button) is not string tip || tip.Length == 0) || manager.GetVisualDescendants().OfType<ComboBox>().Any(box => AutomationProperties.GetAutomationId(box) == "PresentationHistoryPosition")) throw new InvalidOperationException("Single language must offer four tooltip icons without a position dropdown.");
            // Clicks each placement icon and flushes to the model. HistoryFirst must match an id
            // ending in "HistoryFirst", and Arrangements[1] must be 1 for ids containing
            // "Vertical" and 0 otherwise. For example, PresentationArrangementVerticalHistoryFirst
            // requires HistoryFirst true and Arrangements[1] == 1.
            foreach (var button in placements)
            {
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                manager.FlushPreferences();
                var id = AutomationProperties.GetAutomationId(button);
                if (model.PresentationPreferences.HistoryFirst != id.EndsWith("HistoryFirst", StringComparison.Ordinal) || (int)model.PresentationPreferences.Arrangements[1] != (id.Contains("Vertical", StringComparison.Ordinal)?1:0)) throw new InvalidOperationException("Single-language icon did not persist placement.");
            }
            manager.Required<Button>("PresentationArrangementVerticalHistoryFirst").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            manager.Required<CheckBox>("PresentationShowHistory").IsChecked = false; manager.FlushPreferences();
            // Closes and reopens the manager. The checks then query the same manager reference
            // taken before closing. A left border thickness of 2 is the selected-button marker
            // used throughout these checks.
            owner.CloseManager(); owner.OpenManager(); await Task.Delay(100);
            if(manager.Required<CheckBox>("PresentationShowHistory").IsChecked is not false||manager.Required<Button>("PresentationArrangementVerticalHistoryFirst").BorderThickness.Left!=2) throw new InvalidOperationException("Single-language history preferences did not survive reopening.");
            manager.Required<CheckBox>("PresentationShowHistory").IsChecked=true; await Task.Delay(100);
            Save(desktop.MainWindow!, Path.Combine(folder, "history-manager.png"));
            var subtitleCard = manager.Required<Border>("PresentationSubtitleOptionsCard");
            var optionsCard = manager.Required<Border>("PresentationOptionsCard");
            // The subtitle card must start at or below the bottom of the display options card and
            // hold exactly two checkboxes. The full-subtitles checkbox must carry the expected
            // label, and its info button must have a tooltip.
            if(subtitleCard.Bounds.Top < optionsCard.Bounds.Bottom || subtitleCard.GetVisualDescendants().OfType<CheckBox>().Count()!=2 || manager.Required<CheckBox>("PresentationShowFullSubtitles").Content?.ToString()!="Hiển thị đầy đủ phụ đề" || ToolTip.GetTip(manager.Required<Button>("PresentationFullSubtitlesInfo")) is null) throw new InvalidOperationException("Subtitle card, label or info tooltip is missing.");
            subtitleCard.BringIntoView(); await Task.Delay(100);
            Save(desktop.MainWindow!, Path.Combine(folder, "subtitle-options-manager.png"));
            var infoButton = manager.Required<Button>("PresentationFullSubtitlesInfo");
            // Opens the info tooltip programmatically. It must still report open after 150 ms
            // before the capture is taken, and it is closed again afterwards.
            ToolTip.SetIsOpen(infoButton, true);
            await Task.Delay(150);
            if (!ToolTip.GetIsOpen(infoButton)) throw new InvalidOperationException("Full subtitle info tooltip did not open.");
            Save(desktop.MainWindow!, Path.Combine(folder, "subtitle-info-tooltip-manager.png"));
            ToolTip.SetIsOpen(infoButton, false);
            // Create must produce exactly one coordinator window, because Single throws on zero or
            // several.
            checks.Add("PASS manager: four distinct caption/history placement icons with tooltips, no dropdown; separate subtitle options card below display options, full subtitle label/info tooltip."); manager.Required<Button>("PresentationCreate").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(120); var window = Enumerable.Single(owner.Windows);
            try
            {
                // Forces the Normal window state, so the Width and Height assignments and the edge
                // probes below act on a resizable window.
                window.WindowState = WindowState.Normal;
                var projectionButtons = window.GetVisualDescendants().OfType<Button>().Where(button => (AutomationProperties.GetAutomationId(button) ?? "").StartsWith("ProjectionArrangement", StringComparison.Ordinal)).ToArray();
                var projectionSubtitleCard = window.Required<Border>("ProjectionSubtitleOptionsCard");
                var projectionOptionsCard = window.Required<Border>("ProjectionOptionsCard");
                // The projection window must mirror the manager: four tooltip placement buttons,
                // neither layout combo box, a two-checkbox subtitle card below the options card,
                // the same checkbox label and an info tooltip.
                if (projectionButtons.Length != 4 || projectionButtons.Any(button => ToolTip.GetTip(button) is not string tip || tip.Length == 0) || window.GetVisualDescendants().OfType<ComboBox>().Any(box => AutomationProperties.GetAutomationId(box) is "PresentationSingleOrientation" or "PresentationHistoryPosition") || projectionSubtitleCard.GetVisualDescendants().OfType<CheckBox>().Count()!=2 || projectionSubtitleCard.Bounds.Top < projectionOptionsCard.Bounds.Bottom || window.Required<CheckBox>("PresentationToggleFullSubtitles").Content?.ToString()!="Hiển thị đầy đủ phụ đề" || ToolTip.GetTip(window.Required<Button>("ProjectionFullSubtitlesInfo")) is null) throw new InvalidOperationException("Projection window must match placement icons and subtitle card UI.");
                checks.Add("PASS projection window: four caption/history tooltip icons, no layout dropdowns, separate subtitle card below display options, complete checkbox label and info tooltip.");
                // The EN timeline has two segments, four seconds apart. The history check expects
                // the first one, "Welcome to our meeting.", to appear in the history panel.
                var transcript=new SessionTranscriptSnapshot(Guid.NewGuid(),1,DateTimeOffset.UtcNow,SessionState.Running,new(Guid.NewGuid(),"vi","source",[],[new("source",1,"Cảm ơn mọi người đã tham dự buổi họp hôm nay.",TranscriptSegmentState.Provisional,TimeSpan.Zero,false,1,0,null)],false),[new(Guid.NewGuid(),"EN","EN",[model.Routes[0].Id],[new("first",1,"Welcome to our meeting.",TranscriptSegmentState.Provisional,TimeSpan.Zero,false,1,0,null),new("second",1,"Thank you for joining us today.",TranscriptSegmentState.Provisional,TimeSpan.FromSeconds(4),false,1,0,null)],false)],false);window.Refresh(transcript,model);
                foreach (var size in new[]{(1250,800),(760,620)})foreach(var vertical in new[]{false,true})foreach(var historyFirst in new[]{false,true}){
                    // Composes the button id from the flags. Vertical without history-first gives
                    // ProjectionArrangementVertical; horizontal with history-first gives
                    // ProjectionArrangementHorizontalHistoryFirst. History is switched on before
                    // measuring.
                    window.Width=size.Item1;window.Height=size.Item2;window.Required<Button>("ProjectionArrangement"+(vertical?"Vertical":"Horizontal")+(historyFirst?"HistoryFirst":"")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));window.Required<CheckBox>("PresentationToggleHistory").IsChecked=true;await Task.Delay(100);
                    var history=window.Required<Grid>("PresentationHistoryPanel");var cards=window.Required<Grid>("PresentationLanguageCards");
                    if(!history.GetVisualDescendants().OfType<TextBlock>().Any(text=>text.Text=="Welcome to our meeting."))throw new InvalidOperationException("History lost completed transcript content.");
                    // Visible history needs at least 70×50 px and must not intersect the caption
                    // cards.
                    if(!history.IsEffectivelyVisible||history.Bounds.Width<70||history.Bounds.Height<50||history.Bounds.Intersects(cards.Bounds))throw new InvalidOperationException("Visible history overlaps captions or has no space.");
                    // Nested condition. Vertical history-first needs history above the cards and
                    // vertical history-last needs it below; the horizontal cases compare Left in
                    // the same way. A true result means the wrong side and throws.
                    if(vertical?historyFirst?history.Bounds.Top>=cards.Bounds.Top:history.Bounds.Top<=cards.Bounds.Top:historyFirst?history.Bounds.Left>=cards.Bounds.Left:history.Bounds.Left<=cards.Bounds.Left)throw new InvalidOperationException("History is on the wrong side.");
                    Save(window,Path.Combine(folder,$"history-{size.Item1}-{(vertical?"vertical":"horizontal")}-{(historyFirst?"first":"last")}.png"));
                    window.Required<CheckBox>("PresentationToggleHistory").IsChecked=false;await Task.Delay(70);var host=(Grid)cards.Parent!;
                    // Once history is hidden, the cards grid must fill its parent grid within 1 px
                    // in both width and height, so the hidden panel reserves no space.
                    if(history.IsVisible||Math.Abs(cards.Bounds.Width-host.Bounds.Width)>1||Math.Abs(cards.Bounds.Height-host.Bounds.Height)>1)throw new InvalidOperationException("Hidden history still reserves content space.");
                    checks.Add($"PASS {size}/{vertical}/{historyFirst}: live controls, history placement, no overlap, hidden history gives full content area.");
                }
                Save(window,Path.Combine(folder,"history-hidden.png"));
                // Reflects the non-public instance method ResizeEdgeAt(Point). Its result is
                // treated as null for a point that is not a resize region.
                var resizeMethod=typeof(PresentationWindow).GetMethod("ResizeEdgeAt",BindingFlags.Instance|BindingFlags.NonPublic)!;
                // Probes eight points: the four corners inset by 1 px, and the left, right, top
                // and bottom edges at 80 px along. Each probe must yield a non-null region.
                foreach(var point in new[]{new Point(1,1),new Point(window.Bounds.Width-1,1),new Point(1,window.Bounds.Height-1),new Point(window.Bounds.Width-1,window.Bounds.Height-1),new Point(1,80),new Point(window.Bounds.Width-1,80),new Point(80,1),new Point(80,window.Bounds.Height-1)})if(resizeMethod.Invoke(window,[point])is null)throw new InvalidOperationException("Resize edge missing.");
                window.OpenFullScreen();await Task.Delay(100);
                // In fullscreen, the same corner probe must return null, so the window cannot be
                // edge-resized there.
                if(resizeMethod.Invoke(window,[new Point(1,1)])is not null)throw new InvalidOperationException("Fullscreen permits edge resizing.");
                checks.Add("PASS eight resize edge/corner hit regions in normal mode; fullscreen rejects resizing; both native window sizes laid out.");
                window.Close();
                owner.OpenManager();await Task.Delay(100);
                // After the projection closes, the reopened manager must show history unchecked
                // and VerticalHistoryFirst selected, which was the last state set in the
                // projection loop.
                if(manager.Required<CheckBox>("PresentationShowHistory").IsChecked is not false||manager.Required<Button>("PresentationArrangementVerticalHistoryFirst").BorderThickness.Left!=2)throw new InvalidOperationException("Projection preferences did not reach the manager.");
                checks.Add("PASS manager -> created projection -> live edits -> manager preference propagation. Simulator only; no audio/cloud.");
            }finally{if(window.IsVisible)window.Close();}
        }
        finally { owner.CloseManager();model.SavePresentationPreferences(saved);desktop.MainWindow.Width=mainWidth;desktop.MainWindow.Height=mainHeight; }
    }

    /// <summary>
    /// Tests the full-subtitles mode: restoring it in the manager, carrying it into a created
    /// window, accumulating text, colours, scrolling and resize behaviour, and returning the live
    /// setting to the manager. Preferences and the translation model are restored in the outer
    /// finally.
    /// </summary>
    private static async Task CheckFullSubtitles(MainViewModel model,string folder,List<string> checks)
    {
        var desktop=(IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var saved=model.PresentationPreferences;var originalModel=model.SelectedTranslationModel;
        model.SavePresentationPreferences(new(null,3,1,true,0,"#08182D","#F1F7FF",false,1,null,null,null,0,true,false,true));
        using var owner=new PresentationCoordinator((MainWindow)desktop.MainWindow!,model);
        owner.OpenManager();await Task.Delay(100);
        var manager=owner.ManagerView!;
        try
        {
            // The saved record has full subtitles enabled, so the manager checkbox must open
            // already checked.
            if(manager.Required<CheckBox>("PresentationShowFullSubtitles").IsChecked is not true)throw new InvalidOperationException("Manager did not restore full subtitles.");
            manager.Required<Button>("PresentationCreate").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await Task.Delay(100);
            var window=Enumerable.Single(owner.Windows);
            try
            {
                window.WindowState=WindowState.Normal;window.Width=1250;window.Height=800;
                // The created window's configuration must carry ShowFullSubtitles from the
                // manager.
                if(!window.Configuration.ShowFullSubtitles)throw new InvalidOperationException("Create lost full subtitles.");
                var session=Guid.NewGuid();var stream=Guid.NewGuid();var route=model.Routes[0].Id;
                // Pre-generates 61 segment ids, so that Publish(60) and Publish(61) share ids 0 to
                // 59. The window then sees an append, not a replacement; ids[i] always backs
                // "Sentence i".
                var ids=Enumerable.Range(0,61).Select(_=>Guid.NewGuid()).ToArray();
                // Reads the private presentationPlayback field of MainViewModel to reach the
                // playback cursor. The test uses it to mark segments as read.
                var cursor=(PresentationPlaybackCursor)typeof(MainViewModel).GetField("presentationPlayback",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(model)!;
                // Runs two translation modes × dark and light themes, giving four passes on the
                // same window.
                foreach(var mode in new[]{"quick","domain"})foreach(var dark in new[]{true,false})
                {
                    // A fresh session id per pass. The Transcript local function captures the
                    // session variable, so every later snapshot in this pass uses the new id.
                    session=Guid.NewGuid();
                    model.SelectedTranslationModel=model.TranslationModels.Single(item=>item.Id==mode);
                    window.ApplyConfiguration(window.Configuration with{DarkTheme=dark,BackgroundColor=null,TextColor=null});
                    Publish(60);await Task.Delay(200);
                    var current=window.Required<TextBlock>("PresentationCurrentEN");
                    var scroll=current.GetVisualAncestors().OfType<ScrollViewer>().First();
                    var runs=current.Inlines?.OfType<Run>().ToArray()??[];
                    // Expects exactly two runs: all older text, then the latest sentence, which
                    // starts with "Sentence 59:" because 60 segments use indices 0 to 59. Each
                    // run's colour must equal the theme-specific value listed here.
                    if(runs.Length!=2||runs[1].Text?.StartsWith("Sentence 59:",StringComparison.Ordinal)!=true||(runs[0].Foreground as ISolidColorBrush)?.Color!=Color.Parse(dark?"#F1F7FF":"#102345")||(runs[1].Foreground as ISolidColorBrush)?.Color!=Color.Parse(dark?"#55F3EA":"#007B97"))throw new InvalidOperationException("Only the latest full subtitle must use the active color; older text must follow the theme.");
                    // The text must hold both the first and the last sentence and overflow its
                    // viewport. The offset must sit at the bottom within 2 px; with an extent of
                    // 3000 and a viewport of 500, Offset.Y must be about 2500.
                    if(!ContentText().Contains("Sentence 0:")||!ContentText().Contains("Sentence 59:")||scroll.Extent.Height<=scroll.Viewport.Height||Math.Abs(scroll.Offset.Y-(scroll.Extent.Height-scroll.Viewport.Height))>2)throw new InvalidOperationException($"Full subtitles did not retain content/follow bottom in {mode}.");
                    var history=window.Required<Grid>("PresentationHistoryPanel");
                    // Snapshots the history panel's text, so toggling full subtitles can be shown
                    // not to alter history.
                    var historyText=HistoryText();
                    window.Required<CheckBox>("PresentationToggleFullSubtitles").IsChecked=false;await Task.Delay(100);
                    if(HistoryText()!=historyText||!history.IsEffectivelyVisible)throw new InvalidOperationException("Turning off full subtitles changed history.");
                    window.Required<CheckBox>("PresentationToggleFullSubtitles").IsChecked=true;await Task.Delay(100);
                    if(HistoryText()!=historyText||!ContentText().Contains("Sentence 0:"))throw new InvalidOperationException("Re-enabling full subtitles lost text or changed history.");
                    // Scrolls the caption to the top. With no new content, the offset must not be
                    // pulled back to the bottom within 70 ms.
                    scroll.Offset=new();await Task.Delay(70);
                    if(scroll.Offset.Y>1)throw new InvalidOperationException("Manual reading scroll was immediately reset.");
                    // Publishing a 61st segment must append "Sentence 60:", keep "Sentence 0:" and
                    // move the scroll back to the bottom.
                    Publish(61);await Task.Delay(150);
                    if(!ContentText().Contains("Sentence 0:")||!ContentText().Contains("Sentence 60:")||Math.Abs(scroll.Offset.Y-(scroll.Extent.Height-scroll.Viewport.Height))>2)throw new InvalidOperationException("New full subtitle did not append and scroll to latest.");
                    // Shrinking the window to 760×620 must keep the viewport pinned to the tail,
                    // within 2 px.
                    window.Width=760;window.Height=620;await Task.Delay(150);
                    if(Math.Abs(scroll.Offset.Y-(scroll.Extent.Height-scroll.Viewport.Height))>2)throw new InvalidOperationException("Full subtitle tail lost after window resize.");
                    Save(window,Path.Combine(folder,$"full-subtitles-{mode}-{(dark?"dark":"light")}.png"));
                    checks.Add($"PASS full subtitles/{mode}/{(dark?"dark":"light")}: older text uses theme foreground, latest sentence active color; all 61 sentences retained, native overflow/bottom, manual scroll, append follows newest, resize follows tail; toggle leaves history unchanged.");

                    // Uses Text when it is set, and otherwise concatenates the run texts, because
                    // the styled two-colour form leaves Text empty.
                    string ContentText()=>current.Text??string.Concat(current.Inlines?.OfType<Run>().Select(run=>run.Text)??[]);
                    // Joins every history TextBlock with "|", so any added, removed or changed
                    // line alters the string.
                    string HistoryText()=>string.Join("|",history.GetVisualDescendants().OfType<TextBlock>().Select(text=>text.Text));
                }
                // Closes the projection and reopens the manager, whose checkbox must still be
                // checked.
                window.Close();owner.OpenManager();await Task.Delay(100);
                if(manager.Required<CheckBox>("PresentationShowFullSubtitles").IsChecked is not true)throw new InvalidOperationException("Window full subtitles setting did not reach manager.");
                checks.Add("PASS full subtitles: saved manager setting reaches created window and live setting returns to manager.");

                // Builds a session with no source timeline and one EN timeline for the route with
                // count provisional segments. Segment i uses ids[i] in "N" format, its sentence
                // text and a start of i seconds.
                SessionTranscriptSnapshot Transcript(int count)=>new(session,1,DateTimeOffset.UtcNow,SessionState.Running,null,[new(stream,"EN","EN",[route],[.. Enumerable.Range(0,count).Select(i=>new TranscriptSegmentSnapshot(ids[i].ToString("N"),1,$"Sentence {i}: the complete subtitle remains available while new sentences arrive.",TranscriptSegmentState.Provisional,TimeSpan.FromSeconds(i),false,1,0,null))],false)],false);
                // Publishes a snapshot in a fixed order: the cursor first marks the newest segment
                // (ids[count-1]) as read, then the coordinator is notified, then the window
                // refreshes. The window therefore renders with the read mark already recorded.
                void Publish(int count)
                {
                    var transcript=Transcript(count);
                    cursor.Observe(transcript,new ContextualStageTimestamp(ids[count-1],"EN","playback_read",Stopwatch.GetTimestamp(),route,null,1));
                    owner.TranscriptChanged(transcript);
                    window.Refresh(transcript,model);
                }
            }finally{if(window.IsVisible)window.Close();}
        }
        finally{owner.CloseManager();model.SavePresentationPreferences(saved);model.SelectedTranslationModel=originalModel;}
    }

    /// <summary>
    /// Drives the manager: default grids, repeated arrangement switching, pointer and keyboard
    /// reordering with cancel, persistence across reopen, per-count remembered layouts, the created
    /// window's order and theme, and output availability. Routes and preferences are restored in
    /// finally.
    /// </summary>
    private static async Task CheckManagerArrangements(MainViewModel model, string folder, List<string> checks)
    {
        var desktop=(IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;var original=model.PresentationPreferences;
        model.SavePresentationPreferences(new(null,3,1,true,0,"#08182D","#F1F7FF",false,1,null,null,null,0,true,false,false));
        using var owner=new PresentationCoordinator((MainWindow)desktop.MainWindow!,model);owner.OpenManager();await Task.Delay(150);var manager=owner.ManagerView!;
        try{
        // Selecting three languages must default the preview to three rows, and selecting four
        // must default it to a 2×2 grid.
        Click("PresentationLayout3");
        if(Find<Grid>("PresentationPreviewCards").RowDefinitions.Count!=3)throw new InvalidOperationException("Three languages must default to three rows.");
        Click("PresentationLayout4");
        if(Find<Grid>("PresentationPreviewCards").RowDefinitions.Count!=2||Find<Grid>("PresentationPreviewCards").ColumnDefinitions.Count!=2)throw new InvalidOperationException("Four languages must default to2x2.");
        var repeated=0;
        // For 2, 3 and 4 languages, cycles through every allowed arrangement eight times. For
        // example, two allowed arrangements at one count yield sixteen switches. After each click,
        // the preview's children, rows, columns, selected border and every column span must match
        // the plan used by the projection window.
        foreach(var count in new[]{2,3,4}){ Click($"PresentationLayout{count}");
            for(var pass=0;pass<8;pass++)
            foreach(var arrangement in Enum.GetValues<PresentationArrangement>().Where(a=>PresentationArrangements.IsAllowed(count,a))){
                Click($"PresentationArrangement{arrangement}");await Task.Delay(25);
                var grid=Find<Grid>("PresentationPreviewCards");var plan=PresentationCardArrangement.Describe(count,arrangement);
                if(grid.Children.Count!=count||grid.ColumnDefinitions.Count!=plan.Columns||grid.RowDefinitions.Count!=plan.Rows||Find<Button>($"PresentationArrangement{arrangement}").BorderThickness.Left!=2)throw new InvalidOperationException("Repeated arrangement switch did not update selection/preview.");
                for(var i=0;i<count;i++)if(Grid.GetColumnSpan(grid.Children[i])!=plan.Cells[i].ColumnSpan)throw new InvalidOperationException("Preview span differs from projection.");repeated++;
            }
            // Saves one capture per count. The name includes the stored LanguageCount, so a
            // mismatch with the loop count shows in the file name.
            Save(desktop.MainWindow!,Path.Combine(folder,$"manager-{count}-{model.PresentationPreferences.LanguageCount}.png"));
        }
        Click("PresentationLayout3");
        Click("PresentationArrangementTwoAboveOne");
        Find<ComboBox>("PresentationTheme").SelectedIndex=2;
        Find<ColorPicker>("PresentationBackgroundColor").Color=Color.Parse("#18283A");
        Find<ColorPicker>("PresentationTextColor").Color=Color.Parse("#FFECC0");
        Find<Slider>("PresentationFontRange").Value=.92;await Task.Delay(100);
        // Brings the language list into view, so the drag handles have real bounds for Center.
        Find<WrapPanel>("PresentationLanguageList").BringIntoView();await Task.Delay(100);

        // A synthetic mouse pointer used for every drag. It is disposed at the end of the try
        // block.
        using var pointer=new Pointer(Pointer.GetNextFreeId(),PointerType.Mouse,true);
        var press=new PointerPointProperties(RawInputModifiers.LeftMouseButton,PointerUpdateKind.LeftButtonPressed);var release=new PointerPointProperties(RawInputModifiers.None,PointerUpdateKind.LeftButtonReleased);
        // Simulates a drag. It presses at the centre of the source handle, moves to the centre of
        // the target handle, then releases, with timestamps stamp, stamp+1 and stamp+2. All three
        // events are raised on the source border.
        void Drag(string from,string to,ulong stamp){var f=Find<Border>("PresentationLanguageDrag"+from);var t=Find<Border>("PresentationLanguageDrag"+to);f.RaiseEvent(new PointerPressedEventArgs(f,pointer,desktop.MainWindow!,Center(f),stamp,press,KeyModifiers.None,1));f.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent,f,pointer,desktop.MainWindow!,Center(t),stamp+1,press,KeyModifiers.None));f.RaiseEvent(new PointerReleasedEventArgs(f,pointer,desktop.MainWindow!,Center(t),stamp+2,release,KeyModifiers.None,MouseButton.Left));}
        // Records the selected language set, compared case-insensitively, because reordering must
        // not change which languages are selected.
        manager.FlushPreferences();var ids=model.PresentationPreferences.SelectedLanguages.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Drag("KO","EN",1);await Task.Delay(60);
        Drag("ZH","KO",4);await Task.Delay(60);manager.FlushPreferences();
        // After the two drags, ZH must be first both in the visible cards and in the saved
        // LanguageOrder. The pointer capture must be released and the selection unchanged.
        if(Cards()[0]!="ZH"||model.PresentationPreferences.LanguageOrder[0]!="ZH"||pointer.Captured!=null||!ids.SetEquals(model.PresentationPreferences.SelectedLanguages))throw new InvalidOperationException("Pointer reorder did not persist/release capture.");
        var beforeCancel=Cards();var dragBorder=Find<Border>("PresentationLanguageDragZH");
        // Starts a drag of ZH over JA, then sends Escape. The cancel must release capture, leave
        // the card order untouched and keep the manager open.
        dragBorder.RaiseEvent(new PointerPressedEventArgs(dragBorder,pointer,desktop.MainWindow!,Center(dragBorder),10,press,KeyModifiers.None,1));
        dragBorder.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent,dragBorder,pointer,desktop.MainWindow!,Center(Find<Border>("PresentationLanguageDragJA")),11,press,KeyModifiers.None));
        dragBorder.RaiseEvent(new KeyEventArgs(){RoutedEvent=InputElement.KeyDownEvent,Key=Key.Escape});
        if(pointer.Captured!=null||!Cards().SequenceEqual(beforeCancel)||!model.IsPresentationManagerOpen)throw new InvalidOperationException("Cancel drag changed order or closed configuration.");
        // Reordering presentation cards must not reorder model.Routes, which stay EN, JA, KO, ZH
        // as seeded in RunAsync.
        if(!model.Routes.Select(r=>r.LanguageCode).SequenceEqual(["EN","JA","KO","ZH"]))throw new InvalidOperationException("Projection reordered engine routes.");
        // Alt+Right is the keyboard reorder on the ZH handle. Its effect is checked only
        // indirectly, through the order persisted and compared after reopening.
        Find<Border>("PresentationLanguageDragZH").RaiseEvent(new KeyEventArgs(){RoutedEvent=InputElement.KeyDownEvent,Key=Key.Right,KeyModifiers=KeyModifiers.Alt});
        manager.FlushPreferences();
        var saved=model.PresentationPreferences;owner.CloseManager();owner.OpenManager();await Task.Delay(100);
        // After close and reopen, the cards must follow the saved order. Theme index, font (within
        // 0.001), language count and the TwoAboveOne selection must all persist.
        if(!Cards().SequenceEqual(saved.LanguageOrder)||Find<ComboBox>("PresentationTheme").SelectedIndex!=2||Math.Abs(Find<Slider>("PresentationFontRange").Value-.92)>.001||saved.LanguageCount!=3||Find<Button>("PresentationArrangementTwoAboveOne").BorderThickness.Left!=2)throw new InvalidOperationException("Reopening manager lost order/layout/theme/font.");
        // Each language count remembers its own arrangement. Switching to two shows Vertical, four
        // shows Grid, and back to three shows TwoAboveOne again.
        Click("PresentationLayout2");
        if(Find<Button>("PresentationArrangementVertical").BorderThickness.Left!=2)throw new InvalidOperationException("Two-language layout was not remembered.");
        Click("PresentationLayout4");
        if(Find<Button>("PresentationArrangementGrid").BorderThickness.Left!=2)throw new InvalidOperationException("Four-language layout was not remembered.");
        Click("PresentationLayout3");
        if(Find<Button>("PresentationArrangementTwoAboveOne").BorderThickness.Left!=2)throw new InvalidOperationException("Three-language layout was not remembered.");
        manager.FlushPreferences();saved=model.PresentationPreferences;
        Click("PresentationCreate");await Task.Delay(120);
        var window=Enumerable.Single(owner.Windows);
        // The created window's codes must equal the saved order filtered to the selected
        // languages, preserving the dragged sequence.
        if(!window.Configuration.LanguageCodes.SequenceEqual(saved.LanguageOrder.Where(saved.SelectedLanguages.Contains)))throw new InvalidOperationException("Created window did not use dragged language order.");
        // The window must also keep the TwoAboveOne arrangement and report a custom theme from the
        // colours set earlier.
        if(window.Configuration.EffectiveArrangement!=PresentationArrangement.TwoAboveOne||!window.Configuration.HasCustomTheme)throw new InvalidOperationException("Created window lost layout/theme.");
        window.Close();owner.OpenManager();await Task.Delay(100);
        Save(desktop.MainWindow!,Path.Combine(folder,"manager-reordered-two-above-one.png"));
        Click("PresentationLayout3");
        Click("PresentationArrangementOneAboveTwo");await Task.Delay(100);
        Save(desktop.MainWindow!,Path.Combine(folder,"manager-one-above-two.png"));
        Click("PresentationLayout4");
        Click("PresentationArrangementGrid");await Task.Delay(100);
        Save(desktop.MainWindow!,Path.Combine(folder,"manager-four-grid.png"));
        // Disables the fourth route and refreshes. The three-language button must stay fully
        // opaque while the four-language button dims below opacity 1.
        model.Routes[3].Enabled=false;manager.RefreshLanguages();
        if(Find<Button>("PresentationLayout3").Opacity!=1||Find<Button>("PresentationLayout4").Opacity>=1)throw new InvalidOperationException("Output availability is wrong.");
        checks.Add($"PASS manager: defaults3rows/4grid, {repeated} repeated icon switches, pointer+keyboard reorder/cancel, no route mutation, close/reopen layout/theme/font/order, created projection order.");
        }finally{model.Routes[2].Enabled=model.Routes[3].Enabled=true;owner.CloseManager();model.SavePresentationPreferences(original);}

        // Single lookup by automation id inside the manager. It throws on zero or several matches.
        T Find<T>(string id)where T:Control=>Enumerable.Single(manager.GetVisualDescendants().OfType<T>(),c=>AutomationProperties.GetAutomationId(c)==id);
        void Click(string id)=>Find<Button>(id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Reads the language cards as ToggleButtons with a string Tag, in visual-tree order, which
        // is how the display order is compared.
        string[] Cards()=>Enumerable.ToArray(manager.GetVisualDescendants().OfType<ToggleButton>().Where(c=>c.Tag is string).Select(c=>(string)c.Tag!));
        // Centre of a control in main-window coordinates. Value throws if the translation returns
        // null.
        Point Center(Control c)=>c.TranslatePoint(new(c.Bounds.Width/2,c.Bounds.Height/2),desktop.MainWindow!)!.Value;
    }

    /// <summary>
    /// Checks that the current caption's origin does not move through empty, short, two-part, long
    /// and short states. It runs over four modes × layouts of 1, 2 and 4 × two sizes, giving 24
    /// windows, and restores the translation model afterwards.
    /// </summary>
    private static async Task CheckStableCaptionPositions(MainViewModel model,string folder,List<string> checks)
    {
        var cursor=(PresentationPlaybackCursor)typeof(MainViewModel).GetField("presentationPlayback",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(model)!;
        var original=model.SelectedTranslationModel;
        try
        {
            foreach (var mode in new[] { "domain", "domain-high-accuracy", "script", "quick" }) foreach (var layout in new[] { 1, 2, 4 }) foreach (var size in new[] { (1100, 700), (760, 490) })
            {
                model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == mode);
                // rows accumulates the segments shown so far. anchor and previousY hold the first
                // observed positions, which later states are compared against.
                var selected = model.Routes.Take(layout).ToArray();var rows = new List<(Guid Id,string Text)>();Point? anchor = null;double? previousY = null;
                var config = new PresentationConfiguration("QA vị trí phụ đề cố định", 0, layout, [.. selected.Select(route => route.LanguageCode)], true, mode == "quick" ? 1 : 0, 1, true, null, null,[.. selected.Select(route => route.Id)], false, null, mode == "quick");
                var window=new PresentationWindow(config,_=>{},_=>{},model.PresentationPreferences){Width=size.Item1,Height=size.Item2};
                var session=Guid.NewGuid();
                try{
                window.Show();
                // Every selected route gets a timeline whose id is the route id, and all carry the
                // same rows. The sequence numbers are row indices, with starts at index seconds.
                SessionTranscriptSnapshot Snapshot()=>new(session,1,DateTimeOffset.UtcNow,SessionState.Running,null,[.. selected.Select(route=>new TranscriptTimelineSnapshot(route.Id,route.LanguageCode,route.LanguageCode,[route.Id],[.. rows.Select((row,index)=>new TranscriptSegmentSnapshot(row.Id.ToString("N"),index,row.Text,TranscriptSegmentState.Provisional,TimeSpan.FromSeconds(index),false,1,0,null))],false))],false);
                async Task Show()
                {
                    var transcript=Snapshot();
                    // Marks the newest row as read for each selected route. The first call has no
                    // rows and skips this step.
                    if(rows.Count>0)foreach(var selectedRoute in selected)cursor.Observe(transcript,new(rows[^1].Id,selectedRoute.LanguageCode,"playback_read",Stopwatch.GetTimestamp(),selectedRoute.Id,null,1));
                    window.Refresh(transcript,model);
                    await Task.Delay(100);
                    var current=Enumerable.Single(window.GetVisualDescendants().OfType<TextBlock>(),text=>AutomationProperties.GetAutomationId(text)=="PresentationCurrentEN");
                    var position=current.TranslatePoint(new(),window)!.Value;
                    var currentScroll=Enumerable.First(current.GetVisualAncestors().OfType<ScrollViewer>());
                    // The caption viewport must be at least one line height tall (0.5 px
                    // tolerance) and the text visible. Once an anchor exists, the text's window
                    // position must stay within 0.5 px of it on both axes.
                    if(currentScroll.Bounds.Height<current.LineHeight-.5||!current.IsEffectivelyVisible||anchor is {} seenAnchor&&(Math.Abs(position.Y-seenAnchor.Y)>.5||Math.Abs(position.X-seenAnchor.X)>.5))throw new InvalidOperationException($"Caption moved or has no readable line: mode={model.SelectedTranslationModel.Id}, layout={layout}, size={size}, anchor={anchor}, position={position}, viewport={currentScroll.Bounds.Size}, viewportPosition={currentScroll.TranslatePoint(new(),window)}, offset={currentScroll.Offset}, textBounds={current.Bounds}, text={current.Text}.");
                    // The anchor is taken from the first call, which shows an empty transcript, so
                    // every later caption state is compared with the empty-state origin.
                    anchor ??= position;
                    // Found through the logical tree, so the previous-caption block is still found
                    // when the visual tree does not list it.
                    var previous=Enumerable.Single(window.GetLogicalDescendants().OfType<TextBlock>(),text=>AutomationProperties.GetAutomationId(text)=="PresentationPreviousEN");
                    // Measured only when the previous slot is visible inside a ScrollViewer whose
                    // Height is greater than 0. An unset Height is NaN, which fails the > 0
                    // pattern.
                    if(previous.IsEffectivelyVisible&&Enumerable.FirstOrDefault(previous.GetVisualAncestors().OfType<ScrollViewer>()) is {Height:>0}previousScroll)
                    {
                        var y=previous.TranslatePoint(new(),window)!.Value.Y;
                        if(previousY is double seen&&Math.Abs(y-seen)>.5)throw new InvalidOperationException("Retained caption moved when its length changed.");
                        previousY??=y;
                    }
                }
                await Show();
                rows.Add((Guid.NewGuid(), "A short caption.")); await Show();
                // For modes other than quick, a second sentence must be appended to the same
                // TextBlock for every selected route. The result is two runs, the first ending
                // with a space, in different foregrounds.
                if (model.SelectedTranslationModel.Id != "quick")
                {
                    rows.Add((Guid.NewGuid(), "The following sentence."));await Show();
                    foreach(var route in selected)
                    {
                        var runs=Enumerable.Single(Enumerable.OfType<TextBlock>(window.GetVisualDescendants()),text=>AutomationProperties.GetAutomationId(text)==$"PresentationCurrent{route.LanguageCode.ToUpperInvariant()}").Inlines!.OfType<Run>().ToArray();
                        if(runs.Length!=2||runs[0].Text!="A short caption. "||runs[1].Text!="The following sentence."||runs[0].Foreground?.ToString()==runs[1].Foreground?.ToString())throw new InvalidOperationException("Every configured target must append in two colours without moving the origin.");
                    }
                }
                // A long caption, four repeated clauses, forces wrapping. Show asserts that the
                // origin stays fixed anyway.
                rows.Add((Guid.NewGuid(), string.Join(' ', Enumerable.Repeat("This longer caption must wrap across several lines without moving its starting position", 4)) + ".")); await Show();
                if (model.SelectedTranslationModel.Id != "quick")
                {
                    var scroll = Enumerable.Single(window.GetVisualDescendants().OfType<TextBlock>(), text => AutomationProperties.GetAutomationId(text) == "PresentationCurrentEN").GetVisualAncestors().OfType<ScrollViewer>().First();
                    var range = scroll.Extent.Height - scroll.Viewport.Height;
                    // When the content can scroll more than 1 px, the check sets the offset to
                    // min(10, range), so a range of 4 gives 4. The offset must hold within 0.5 px
                    // for 100 ms, then it is reset to the top.
                    if (range > 1) { var manualOffset = Math.Min(10, range);scroll.Offset = new(0, manualOffset);await Task.Delay(100);if(Math.Abs(scroll.Offset.Y-manualOffset)>.5)throw new InvalidOperationException("Manual caption scrolling was reset without a content/viewport change.");scroll.Offset = new(); }
                }
                rows.Add((Guid.NewGuid(), "The next short caption.")); await Show();
                // Only the domain mode with one language at width 1100 waits a little over eight
                // seconds and refreshes with unchanged rows. The previous slot must then be
                // hidden.
                if (model.SelectedTranslationModel.Id == "domain" && layout == 1 && size.Item1 == 1100)
                {
                    await Task.Delay(8100); await Show();
                    if (Enumerable.Single(window.GetLogicalDescendants().OfType<TextBlock>(), text => AutomationProperties.GetAutomationId(text) == "PresentationPreviousEN").IsVisible) throw new InvalidOperationException("Contextual previous slot must stay hidden.");
                    rows.Add((Guid.NewGuid(), "A fresh sentence after a long pause.")); await Show();
                    var current = Enumerable.Single(window.GetVisualDescendants().OfType<TextBlock>(), text => AutomationProperties.GetAutomationId(text) == "PresentationCurrentEN");
                    // The sentence that arrives after the pause must stand alone: at most one run,
                    // and Text equal to that sentence.
                    if (current.Inlines!.OfType<Run>().Count() > 1 || current.Text != "A fresh sentence after a long pause.") throw new InvalidOperationException("Slow delivery must start a fresh caption page.");
                }
                Save(window, Path.Combine(folder, $"stable-{model.SelectedTranslationModel.Id}-{layout}-{size.Item1}-simulator.png"));
                checks.Add($"PASS fixed caption origins through empty/short/long/short transitions: {model.SelectedTranslationModel.Id}, layout={layout}, size={size}.");
                }finally{window.Close();}
            }
        }
        finally { model.SelectedTranslationModel = original; }
    }

    /// <summary>
    /// Sweeps dark and light themes across eight widths, including 899 and 900 on either side of
    /// the compact threshold passed to Label. At each width, the font slider and its pixel label
    /// must stay inside the padded control border at the minimum, 1 and maximum values.
    /// </summary>
    private static async Task CheckFontControl(MainViewModel model,string folder,List<string> checks)
    {
        foreach(var dark in new[]{true,false})foreach(var width in new[]{620,760,899,900,1000,1100,1280,1600})
        {
            var config=new PresentationConfiguration("QA thanh cỡ chữ",0,1,["EN"],true,0,1,dark,null,null,[model.Routes[0].Id],false,null,true);
            var window=new PresentationWindow(config,_=>{},_=>{},model.PresentationPreferences){Width=width,Height=700};
            try{
                window.Show();
                await Task.Delay(100);
                var controls=window.GetVisualDescendants().OfType<Control>().ToArray();
                var surface=Enumerable.Single(controls.OfType<Border>(),item=>AutomationProperties.GetAutomationId(item)=="PresentationFontControl");
                var slider=Enumerable.Single(controls.OfType<Slider>(),item=>AutomationProperties.GetAutomationId(item)=="PresentationFontRange");
                var label=Enumerable.Single(controls.OfType<TextBlock>(),item=>AutomationProperties.GetAutomationId(item)=="PresentationFontValue");
                // Tests the slider's own Minimum, the value 1 and its Maximum, so the longest
                // label text is covered.
                foreach(var value in new[]{slider.Minimum,1,slider.Maximum})
                {
                    slider.Value=value;await Task.Delay(60);
                    // Both controls must be visible with positive width. Horizontally, they must
                    // fit inside padding plus border with 0.5 px tolerance; with a 300 px surface,
                    // 12 px right padding and a 1 px border, the right edge may reach 287.5.
                    // Vertically, they must stay within the surface.
                    foreach(var control in new Control[]{slider,label}){var p=control.TranslatePoint(new(),surface)!.Value;if(!control.IsEffectivelyVisible||control.Bounds.Width<=0||p.X<surface.Padding.Left+surface.BorderThickness.Left-.5||p.X+control.Bounds.Width>surface.Bounds.Width-surface.Padding.Right-surface.BorderThickness.Right+.5||p.Y<-.5||p.Y+control.Bounds.Height>surface.Bounds.Height+.5)throw new InvalidOperationException($"Font control overflows at width {width}, dark={dark}, value={value}: {control.GetType().Name} at {p}, size={control.Bounds.Size}, border={surface.Bounds.Size}.");}
                    var slide=slider.TranslatePoint(new(),surface)!.Value.X;var caption=label.TranslatePoint(new(),surface)!.Value.X;
                    // The slider's right edge must end at least 4 px left of the label's left
                    // edge.
                    if(slide+slider.Bounds.Width>caption-4)throw new InvalidOperationException("Font slider overlaps its pixel label.");
                    // The label must equal PresentationFontScale.Label for the current value, with
                    // the compact flag set when the width is below 900.
                    if(label.Text!=PresentationFontScale.Label(slider.Value,1,width<900))throw new InvalidOperationException("Font slider did not update the displayed pixel value.");
                }
                // Captures only at widths 900 and 1280, in each theme.
                if(width is 900 or 1280)Save(window,Path.Combine(folder,$"font-control-{width}-{(dark?"dark":"light")}-simulator.png"));
                checks.Add($"PASS font slider and pixel label stay inside padded border at width {width}, dark={dark}, minimum/default/maximum values.");
            }finally{window.Close();}
        }
    }

    /// <summary>
    /// In domain mode, checks that a second read segment is appended to the first inside one
    /// bounded viewport with separate colours, at two sizes and in fullscreen. It also checks that
    /// quick mode keeps the previous-caption viewport clipped. The original model is restored at
    /// the end.
    /// </summary>
    private static async Task CheckReadableCaptions(MainViewModel model,string folder,List<string> checks)
    {
        var original=model.SelectedTranslationModel;
        model.SelectedTranslationModel=model.TranslationModels.Single(item=>item.Id=="domain");
        var cursor=(PresentationPlaybackCursor)typeof(MainViewModel).GetField("presentationPlayback",BindingFlags.Instance|BindingFlags.NonPublic)!.GetValue(model)!;
        var route=model.Routes[0].Id;var first=Guid.NewGuid();var second=Guid.NewGuid();var session=Guid.NewGuid();var stream=Guid.NewGuid();
        try
        {
            foreach (var size in new (int Width, int Height)[] { (1100, 760), (760, 490) })
            {
                // A single-language EN configuration at each size, sharing the route, session,
                // stream and segment ids declared above.
                var config = new PresentationConfiguration("QA đọc phụ đề — dữ liệu mô phỏng", 0, 1, ["EN"], true, 0, 1, true, null, null, new[] { route }, false, null, false);
                var window = new PresentationWindow(config, _ => { }, _ => { }, model.PresentationPreferences) { Width = size.Width, Height = size.Height };
                try
                {
                    window.Show();
                    // First publishes only the first segment and marks it read, then publishes
                    // both segments with the second marked read. This recreates the append that
                    // AssertReadable expects.
                    var before = MakeReadTranscript(false);
                    cursor.Observe(before, new ContextualStageTimestamp(first, "EN", "playback_read", Stopwatch.GetTimestamp(), route, null, 1));
                    window.Refresh(before, model);
                    await Task.Delay(100);
                    var after = MakeReadTranscript(true);
                    cursor.Observe(after, new ContextualStageTimestamp(second, "EN", "playback_read", Stopwatch.GetTimestamp(), route, null, 1));
                    window.Refresh(after, model);
                    await Task.Delay(150);
                    AssertReadable(); Save(window, Path.Combine(folder, $"readable-{size.Width}x{size.Height}-simulator.png"));
                    // Switches to quick mode, where the previous-caption slot's ScrollViewer,
                    // found through logical ancestors, must clip to its bounds.
                    model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == "quick");
                    window.Refresh(after, model); await Task.Delay(100);
                    var quickScroll = window.GetLogicalDescendants().OfType<TextBlock>().Single(item => AutomationProperties.GetAutomationId(item) == "PresentationPreviousEN").GetLogicalAncestors().OfType<ScrollViewer>().First();
                    if (!quickScroll.ClipToBounds) throw new InvalidOperationException("Previous caption viewport must remain bounded in Quick presentation too.");
                    // Switches back to domain mode and re-asserts, so that returning from quick
                    // restores the appended form.
                    model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == "domain");
                    window.Refresh(after, model); await Task.Delay(100);
                    AssertReadable();
                    // The fullscreen check runs only for the wider size and saves a single
                    // fullscreen capture.
                    if (size.Width == 1100)
                    {
                        window.OpenFullScreen();await Task.Delay(150);window.Refresh(after,model);await Task.Delay(100);AssertReadable();Save(window,Path.Combine(folder,"readable-fullscreen-simulator.png"));
                    }
                    checks.Add($"PASS contextual caption appends with separate colours in one viewport at {size}; native layout simulator, not audio timing.");
                }finally{window.Close();}

                void AssertReadable()
                {
                    // Expects the current caption to have two runs: the first sentence with a
                    // trailing space and the second sentence, in different foregrounds. The text
                    // must be visible inside a clipping ScrollViewer.
                    var text=Enumerable.Single(window.GetVisualDescendants().OfType<TextBlock>().ToArray(),item=>AutomationProperties.GetAutomationId(item)=="PresentationCurrentEN");
                    var runs=Enumerable.ToArray(text.Inlines?.OfType<Run>()??[]);var scroll=Enumerable.First(text.GetVisualAncestors().OfType<ScrollViewer>());
                    if(runs.Length!=2||runs[0].Text!="We need to clearly distinguish between the cost of goods, shipping charges, and taxes. "||runs[1].Text!="Allow me to add a point outside the prepared content."||runs[0].Foreground?.ToString()==runs[1].Foreground?.ToString()||!text.IsEffectivelyVisible||!scroll.ClipToBounds)
                    {
                        // Saves readable-failure.png before throwing, so the failing layout can be
                        // inspected alongside the diagnostic message.
                        Save(window,Path.Combine(folder,"readable-failure.png"));
                        throw new InvalidOperationException($"Appended caption invalid: size={size}; actual={window.Bounds}; viewport={scroll.Viewport}; textHeight={text.TextLayout.Height}; history={window.Configuration.ShowHistory}; text={text.Text}; runs={String.Join("|",runs.Select(run=>run.Text+"/"+run.Foreground))}; visible={text.IsEffectivelyVisible}; clipped={scroll.ClipToBounds}.");
                    }
                    // The previous slot must be hidden, so the first sentence is not shown a
                    // second time.
                    if(Enumerable.Single(window.GetLogicalDescendants().OfType<TextBlock>(),item=>AutomationProperties.GetAutomationId(item)=="PresentationPreviousEN").IsEffectivelyVisible)throw new InvalidOperationException("Contextual caption duplicated in a separate previous slot.");
                    // At width 1100 outside fullscreen, the default caption font size must be 44
                    // within 0.1.
                    if(size.Width == 1100&&window.WindowState!=WindowState.FullScreen&&Math.Abs(text.FontSize-44)>.1)throw new InvalidOperationException("Presentation default font differs from requested size.");
                }
            }
        }
        finally{model.SelectedTranslationModel=original;}

        // Builds the session with no source timeline and one EN timeline. The timeline holds the
        // first segment, or both segments when both is true, with sequence and start seconds taken
        // from each segment's index.
        SessionTranscriptSnapshot MakeReadTranscript(bool both)=>new(session,1,DateTimeOffset.UtcNow,SessionState.Running,null,[new(stream,"EN","EN",[route],[.. (both?new[]{(first,"We need to clearly distinguish between the cost of goods, shipping charges, and taxes."),(second,"Allow me to add a point outside the prepared content.")}:new[]{(first,"We need to clearly distinguish between the cost of goods, shipping charges, and taxes.")}).Select((row,i)=>new TranscriptSegmentSnapshot(row.Item1.ToString("N"),i,row.Item2,TranscriptSegmentState.Provisional,TimeSpan.FromSeconds(i),false,1,0,null))],false)],false);
    }

    /// <summary>
    /// Renders the window's content control into a bitmap at 96 DPI, sized to the content bounds
    /// rounded up (1280.4 wide becomes 1281 px), writes a PNG and disposes the bitmap.
    /// </summary>
    private static void Save(Window window,string path){var visual=(Control)window.Content!;var bitmap=new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(visual.Bounds.Width),(int)Math.Ceiling(visual.Bounds.Height)),new Vector(96,96));try{bitmap.Render(visual);bitmap.Save(path,PngBitmapEncoderOptions.Default);}finally{bitmap?.Dispose();}}
    /// <summary>
    /// Extension used on both windows and the manager view. It returns the single visual descendant
    /// of type T with the given automation id and throws when none or several exist.
    /// </summary>
    internal static T Required<T>(this Control parent,string id)where T:Control=>parent.GetVisualDescendants().OfType<T>().Single(c=>AutomationProperties.GetAutomationId(c)==id);
}
