using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

/// <summary>
/// A projection window that shows the live captions of its configured languages, one card per
/// language, with an optional source panel and history panel. The option bar at the top changes the
/// history placement and the subtitle options of this window; every change is handed to the save
/// callback so the manager keeps the same preferences.
/// </summary>
internal sealed class PresentationWindow : Window
{
    /// <summary>
    /// Width of the band along each edge where a press starts a resize drag.
    /// </summary>
    private const double ResizeBorder = 6;

    private readonly Action<PresentationWindow> closed;
    private readonly Action<PresentationConfiguration> savePreferences;
    /// <summary>
    /// Keyed case-insensitively by language code. Build never clears this map, so a card's caption
    /// flow carries on across rebuilds and arrangement changes.
    /// </summary>
    private readonly Dictionary<string, PresentationCaptionFlow> flows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (TextBlock Previous, TextBlock Current, StackPanel History)> cards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Build never clears this map, so a card keeps its chosen alignment when the cards are
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<string, TextAlignment> alignments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Grid languageCards = new() { ColumnSpacing = 12, RowSpacing = 12 };
    private readonly Grid historyPanel = new() { RowSpacing = 8 };
    private readonly Grid contentHost = new();
    private readonly CheckBox historyToggle = new() { Content = "Hiện lịch sử" };
    private readonly CheckBox fullSubtitlesToggle = new() { Content = "Hiển thị đầy đủ phụ đề" };
    private readonly Slider fontSlider = new() { Width = 120, Maximum = PresentationFontScale.Maximum, SmallChange = 0.05, LargeChange = 0.1 };
    private readonly TextBlock fontValue = new() { FontSize = 12, MinWidth = 42, VerticalAlignment = VerticalAlignment.Center };
    private readonly LevelMeter inputLevel = new() { Width = 64, Height = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock sourceLabel = new() { FontSize = 14 };
    // The source caption keeps two lines of height however long the text grows; the newest words
    // stay in view.
    private readonly TextBlock sourceText = new() { TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
    /// <summary>
    /// 40 is two lines of the 20-unit line height; change both together.
    /// </summary>
    private readonly ScrollViewer sourceScroll = new() { Height = 40, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden };
    private readonly Border sourcePanel = new() { Padding = new Thickness(12), CornerRadius = new CornerRadius(8) };
    /// <summary>
    /// Null while no card has a timed refresh due.
    /// </summary>
    private DateTimeOffset? nextRefreshAt;
    /// <summary>
    /// The last data is kept so ApplyConfiguration can redraw new cards at once instead of leaving
    /// them empty until the next snapshot.
    /// </summary>
    private SessionTranscriptSnapshot? lastSnapshot;
    private MainViewModel? lastModel;
    /// <summary>
    /// Set while Build writes the toggles and slider. Without it, their change events would call
    /// ApplyConfiguration, which rebuilds and saves again.
    /// </summary>
    private bool applying;

    internal PresentationWindow(
        PresentationConfiguration configuration,
        Action<PresentationWindow> closed,
        Action<PresentationConfiguration> savePreferences,
        SavedPresentationPreferences preferences)
    {
        this.closed = closed;
        this.savePreferences = savePreferences;
        Configuration = configuration;
        Title = configuration.Name;
        Width = 1280;
        Height = 720;
        WindowDecorations = WindowDecorations.BorderOnly;
        ExtendClientAreaToDecorationsHint = true;
        // The saved font scale is the starting point when the configuration brings none.
        if (configuration.FontScale <= 0)
            Configuration = configuration with { FontScale = preferences.FontScale };

        AutomationProperties.SetAutomationId(languageCards, "PresentationLanguageCards");
        AutomationProperties.SetAutomationId(historyPanel, "PresentationHistoryPanel");
        AutomationProperties.SetAutomationId(historyToggle, "PresentationToggleHistory");
        AutomationProperties.SetAutomationId(fullSubtitlesToggle, "PresentationToggleFullSubtitles");
        historyToggle.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate (null) check state counts as off.
            if (!applying) ApplyConfiguration(Configuration with { ShowHistory = historyToggle.IsChecked == true });
        };
        fullSubtitlesToggle.IsCheckedChanged += (_, _) =>
        {
            if (!applying) ApplyConfiguration(Configuration with { ShowFullSubtitles = fullSubtitlesToggle.IsChecked == true });
        };
        AutomationProperties.SetAutomationId(fontSlider, "PresentationFontRange");
        AutomationProperties.SetName(fontSlider, "Cỡ chữ phụ đề từ nhỏ đến rất lớn");
        AutomationProperties.SetAutomationId(fontValue, "PresentationFontValue");
        fontSlider.ValueChanged += (_, _) =>
        {
            // Runs even while applying, so the label follows values set by Build too.
            ShowFontValue();
            if (!applying) ApplyConfiguration(Configuration with { FontScale = fontSlider.Value });
        };
        // The label's compact form depends on the window width.
        SizeChanged += (_, _) => ShowFontValue();
        sourceScroll.Content = sourceText;
        // The source caption has the same three alignment actions as each language card.
        var sourceAlign = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (icon, value) in new[] { ("alignLeft", TextAlignment.Left), ("alignCenter", TextAlignment.Center), ("alignRight", TextAlignment.Right) })
        {
            var button = new Button { Content = new LineIcon { Kind = icon, Width = 14, Height = 14 } };
            AutomationProperties.SetAutomationId(button, "PresentationSource" + icon);
            button.Click += (_, _) => sourceText.TextAlignment = value;
            sourceAlign.Children.Add(button);
        }
        var sourceHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { sourceLabel } };
        Grid.SetColumn(sourceAlign, 1);
        sourceHeader.Children.Add(sourceAlign);
        sourcePanel.Child = new StackPanel { Spacing = 4, Children = { sourceHeader, sourceScroll } };
        contentHost.Children.Add(languageCards);
        contentHost.Children.Add(historyPanel);

        Content = new DockPanel
        {
            Margin = new Thickness(16),
            LastChildFill = true,
            Children = { BuildOptionBar(), BuildSubtitleOptions(), sourcePanel, contentHost }
        };
        Closed += (_, _) => closed(this);
        KeyDown += (_, args) =>
        {
            // Escape only leaves full screen. It is marked handled so nothing else reacts to it.
            if (args.Key == Key.Escape && WindowState == WindowState.FullScreen)
            {
                WindowState = WindowState.Normal;
                args.Handled = true;
            }
        };
        PointerPressed += (_, args) =>
        {
            if (ResizeEdgeAt(args.GetPosition(this)) is { } edge)
                BeginResizeDrag(edge, args);
        };
        // Build must come after Content is set, because its icon colouring walks the logical tree.
        Build();
    }

    internal PresentationConfiguration Configuration { get; private set; }

    private Control BuildOptionBar()
    {
        var arrangement = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var (vertical, historyFirst, tip) in new[]
        {
            (false, false, "Lịch sử bên phải phụ đề"),
            (false, true, "Lịch sử bên trái phụ đề"),
            (true, false, "Lịch sử bên dưới phụ đề"),
            (true, true, "Lịch sử phía trên phụ đề")
        })
        {
            var button = new Button { Content = new LineIcon { Kind = vertical ? "outline" : "alignLeft", Width = 16, Height = 16 } };
            AutomationProperties.SetAutomationId(button, "ProjectionArrangement" + (vertical ? "Vertical" : "Horizontal") + (historyFirst ? "HistoryFirst" : ""));
            ToolTip.SetTip(button, tip);
            // The chosen history placement also resets Arrangement to null.
            button.Click += (_, _) => ApplyConfiguration(Configuration with { VerticalLayout = vertical, HistoryFirst = historyFirst, Arrangement = null });
            arrangement.Children.Add(button);
        }
        var exit = new Button { Content = new LineIcon { Kind = "close", Width = 16, Height = 16 } };
        AutomationProperties.SetAutomationId(exit, "PresentationExit");
        AutomationProperties.SetName(exit, "Đóng trình chiếu");
        exit.Click += (_, _) => Close();
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 12,
            Children = { new TextBlock { Text = Configuration.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center } }
        };
        Grid.SetColumn(inputLevel, 1);
        Grid.SetColumn(arrangement, 2);
        Grid.SetColumn(exit, 3);
        bar.Children.Add(inputLevel);
        bar.Children.Add(arrangement);
        bar.Children.Add(exit);
        var card = new Border { Child = bar, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetAutomationId(card, "ProjectionOptionsCard");
        DockPanel.SetDock(card, Dock.Top);
        return card;
    }

    private Control BuildSubtitleOptions()
    {
        var info = new Button { Content = new LineIcon { Kind = "info", Width = 14, Height = 14 } };
        AutomationProperties.SetAutomationId(info, "ProjectionFullSubtitlesInfo");
        ToolTip.SetTip(info, "Giữ toàn bộ câu đã dịch trong khung phụ đề thay vì chỉ câu đang nói.");
        // The caption size: the slider with its pixel value, as in the manager.
        var font = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), ColumnSpacing = 5, Children = { fontSlider, fontValue } };
        Grid.SetColumn(fontValue, 1);
        var fontControl = new Border { Child = font, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(fontControl, "PresentationFontControl");
        var card = new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new WrapPanel { ItemSpacing = 12, Children = { historyToggle, fullSubtitlesToggle, info, fontControl } }
        };
        AutomationProperties.SetAutomationId(card, "ProjectionSubtitleOptionsCard");
        DockPanel.SetDock(card, Dock.Top);
        return card;
    }

    /// <summary>Adopts a new configuration, rebuilds the cards and saves it as the preference.</summary>
    internal void ApplyConfiguration(PresentationConfiguration configuration)
    {
        Configuration = configuration;
        // Order matters: rebuild, redraw with the last data, then save. Every option change is
        // saved, including the toggles and the slider.
        Build();
        if (lastSnapshot is not null && lastModel is not null) Refresh(lastSnapshot, lastModel);
        savePreferences(configuration);
    }

    internal void OpenFullScreen() => WindowState = WindowState.FullScreen;

    internal void PlaceOnScreen(Screen screen)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        var area = screen.WorkingArea;
        // Width and Height are scaled to pixels before centring. For example, a 2560 px area with
        // a 1280-wide window at scaling 1 gives an offset of 640. Max(0, …) pins a window larger
        // than the area to the area's left or top edge.
        Position = new PixelPoint(
            area.X + Math.Max(0, (area.Width - (int)(Width * screen.Scaling)) / 2),
            area.Y + Math.Max(0, (area.Height - (int)(Height * screen.Scaling)) / 2));
    }

    /// <summary>True once a caption page has a timed refresh due.</summary>
    internal bool NeedsCaptionRefresh(DateTimeOffset now) => nextRefreshAt is { } due && due <= now;

    internal void RefreshInputStatus(MainViewModel model) => inputLevel.Level = model.MicrophoneLevel;

    internal void Refresh(SessionTranscriptSnapshot snapshot, MainViewModel model)
    {
        lastSnapshot = snapshot;
        lastModel = model;
        var routes = model.Routes.Select(route => (route.Id, route.LanguageCode, route.Enabled)).ToArray();
        // The languages follow the routes this window is bound to, e.g. when an output's language changes.
        var codes = PresentationRouteBinding.Resolve(Configuration, routes);
        // The cards are rebuilt only when the code list really changes. The comparison ignores
        // case, as the card maps do.
        if (!codes.SequenceEqual(Configuration.LanguageCodes, StringComparer.OrdinalIgnoreCase))
        {
            Configuration = Configuration with { LanguageCodes = codes };
            Build();
        }
        sourceLabel.Text = "Nguồn: " + model.SourceLanguage;
        // Empty when there is no source or it has no segments.
        sourceText.Text = snapshot.Source?.Segments.LastOrDefault()?.Text ?? "";
        sourceScroll.ScrollToEnd();
        RefreshInputStatus(model);
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset? next = null;
        // Domain and script captions follow the route's playback: what it has read aloud is final,
        // shown after the already-read text in one caption, with no separate previous slot.
        var contextual = model.TranslationMode != "quick";
        foreach (var (code, index) in Configuration.LanguageCodes.Select((code, index) => (code, index)))
        {
            if (!cards.TryGetValue(code, out var card)) continue;
            // A flow is created on first use and then kept.
            if (!flows.TryGetValue(code, out var flow)) flows[code] = flow = new PresentationCaptionFlow();
            var routed = PresentationRouteBinding.ForRoute(snapshot, Configuration, code, routes);
            if (contextual)
            {
                // Route ids line up with LanguageCodes by position. A missing id, or no list at
                // all, passes null.
                var played = model.PresentationAtPlayback(routed, Configuration.RouteIds?.ElementAtOrDefault(index));
                // Every played segment is marked Final, so the flow treats it as settled text.
                routed = played with { Translations = [.. played.Translations.Select(timeline => timeline with
                    { Segments = [.. timeline.Segments.Select(segment => segment with { State = TranscriptSegmentState.Final })] })] };
            }
            // Contextual captions always behave as full subtitles.
            var frame = flow.Update(routed, code, now, contextual || Configuration.ShowFullSubtitles);
            card.Current.Inlines?.Clear();
            // The two-run form is used only when the text brush is a solid colour. Its completed
            // prefix takes alpha 0xA0 (160 of 255, about 63 %) over the same RGB.
            if (contextual && frame.CompletedPrefix.Length > 0 && Foreground is ISolidColorBrush text)
                card.Current.Inlines = new InlineCollection
                {
                    new Run(frame.CompletedPrefix + " ") { Foreground = new SolidColorBrush(Color.FromArgb(0xA0, text.Color.R, text.Color.G, text.Color.B)) },
                    new Run(frame.Current) { Foreground = text }
                };
            else card.Current.Text = frame.CompletedPrefix + frame.Current;
            var previous = frame.History.LastOrDefault();
            card.Previous.Text = previous?.Text ?? "";
            // The previous slot shows only in quick mode, without full subtitles, and only when
            // there is a history entry.
            card.Previous.IsVisible = !contextual && !Configuration.ShowFullSubtitles && previous is not null;
            card.History.Children.Clear();
            // History is listed newest first. At least one entry shows even when
            // RecentSentenceCount is zero or negative.
            foreach (var entry in frame.History.Reverse().Take(Math.Max(1, Configuration.RecentSentenceCount)))
                card.History.Children.Add(new TextBlock { Text = entry.Text, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
            // Keeps the earliest due time across all cards.
            if (frame.NextRefreshAtUtc is { } due && (next is null || due < next)) next = due;
        }
        // With no due time, NeedsCaptionRefresh stays false.
        nextRefreshAt = next;
    }

    private void Build()
    {
        applying = true;
        historyToggle.IsChecked = Configuration.ShowHistory;
        fullSubtitlesToggle.IsChecked = Configuration.ShowFullSubtitles;
        // Zero languages are treated as one. Minimum is set before Value so the value is coerced
        // against the range for the current language count.
        fontSlider.Minimum = PresentationFontScale.MinimumFor(Math.Max(1, Configuration.LanguageCodes.Count), Configuration.LanguageCodes.Count > 1);
        fontSlider.Value = Configuration.FontScale;
        applying = false;
        // This call is needed because ValueChanged does not fire when the value stays the same.
        ShowFontValue();
        Title = Configuration.Name;
        // HasCustomTheme is taken to mean both colour strings are present.
        var (background, foreground) = Configuration.HasCustomTheme
            ? (Brush.Parse(Configuration.BackgroundColor!), Brush.Parse(Configuration.TextColor!))
            : Configuration.DarkTheme
                ? (Brush.Parse("#08182D"), Brush.Parse("#F1F7FF"))
                : (Brush.Parse("#FFFFFF"), Brush.Parse("#10233F"));
        Background = background;
        Foreground = historyToggle.Foreground = fullSubtitlesToggle.Foreground = fontValue.Foreground = foreground;
        sourcePanel.IsVisible = Configuration.ShowSource;

        // Only cards and layout are rebuilt. The flows and alignments stay.
        cards.Clear();
        languageCards.Children.Clear();
        historyPanel.Children.Clear();
        historyPanel.RowDefinitions.Clear();
        var codes = Configuration.LanguageCodes;
        // The cards follow the chosen arrangement: one row, one column, 2+1, 1+2 or a 2×2 grid.
        var plan = PresentationCardArrangement.Describe(codes.Count, Configuration.EffectiveArrangement);
        // Builds equal star sizes, e.g. 3 columns gives "*,*,*".
        languageCards.ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", plan.Columns)));
        languageCards.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("*", plan.Rows)));
        var compact = codes.Count > 1;
        // Captions use the compact size whenever more than one language is shown.
        var fontSize = PresentationFontScale.CaptionSize(Configuration.FontScale, Math.Max(1, codes.Count), compact);
        for (var index = 0; index < codes.Count; index++)
        {
            var code = codes[index];
            // The previous line is 70 % of the caption size, e.g. 40 gives 28.
            var previous = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.6, FontSize = fontSize * 0.7 };
            AutomationProperties.SetAutomationId(previous, "PresentationPrevious" + code);
            var current = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = fontSize, FontWeight = FontWeight.SemiBold };
            AutomationProperties.SetAutomationId(current, "PresentationCurrent" + code);
            // Restores an alignment chosen before the rebuild.
            if (alignments.TryGetValue(code, out var alignment)) current.TextAlignment = previous.TextAlignment = alignment;
            var align = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (icon, value) in new[] { ("alignLeft", TextAlignment.Left), ("alignCenter", TextAlignment.Center), ("alignRight", TextAlignment.Right) })
            {
                var button = new Button { Content = new LineIcon { Kind = icon, Width = 14, Height = 14 } };
                AutomationProperties.SetAutomationId(button, "Presentation" + code + icon);
                button.Click += (_, _) =>
                {
                    // Recorded in the map so later rebuilds keep it.
                    alignments[code] = value;
                    current.TextAlignment = previous.TextAlignment = value;
                };
                align.Children.Add(button);
            }
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(new TextBlock { Text = SupportedLanguageCatalog.ByCode(code)?.DisplayName ?? code, Opacity = 0.8 });
            Grid.SetColumn(align, 1);
            header.Children.Add(align);
            var body = new ScrollViewer { Content = new StackPanel { Spacing = 6, Children = { previous, current } } };
            var card = new DockPanel { Children = { header, body } };
            DockPanel.SetDock(header, Dock.Top);
            // When the plan has fewer cells than codes, the extra cards all land in the last cell.
            var cell = plan.Cells[Math.Min(index, plan.Cells.Count - 1)];
            Grid.SetColumn(card, cell.Column);
            Grid.SetRow(card, cell.Row);
            Grid.SetColumnSpan(card, cell.ColumnSpan);
            languageCards.Children.Add(card);

            var history = new StackPanel { Spacing = 4 };
            // One equal-height history row per language; the row index matches the card index.
            historyPanel.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            var historyCard = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = "Lịch sử · " + code, Opacity = 0.7 }, history } };
            Grid.SetRow(historyCard, index);
            historyPanel.Children.Add(historyCard);
            cards[code] = (previous, current, history);
        }
        // Every icon button of the window draws in the window's text colour, as the toggles do.
        foreach (var icon in this.GetLogicalDescendants().OfType<LineIcon>())
            icon.Foreground = foreground;

        // History beside the cards (horizontal) or above/below them (vertical); a hidden history
        // leaves the whole content area to the cards.
        historyPanel.IsVisible = Configuration.ShowHistory;
        contentHost.ColumnDefinitions.Clear();
        contentHost.RowDefinitions.Clear();
        // Both panels go back to cell 0 first, so a hidden history leaves the cards a single full
        // cell.
        Grid.SetRow(languageCards, 0); Grid.SetColumn(languageCards, 0);
        Grid.SetRow(historyPanel, 0); Grid.SetColumn(historyPanel, 0);
        if (Configuration.ShowHistory)
        {
            var first = Configuration.HistoryFirst;
            if (Configuration.VerticalLayout)
            {
                // The history row is sized to its content, and the cards take the rest.
                contentHost.RowDefinitions = new RowDefinitions(first ? "Auto,*" : "*,Auto");
                Grid.SetRow(historyPanel, first ? 0 : 1);
                Grid.SetRow(languageCards, first ? 1 : 0);
            }
            else
            {
                // History gets a fixed 300-unit column beside the cards.
                contentHost.ColumnDefinitions = new ColumnDefinitions(first ? "300,*" : "*,300");
                Grid.SetColumn(historyPanel, first ? 0 : 1);
                Grid.SetColumn(languageCards, first ? 1 : 0);
            }
        }
    }

    /// <summary>The caption size in pixels; the compact form below 900 px of width.</summary>
    private void ShowFontValue() =>
        fontValue.Text = PresentationFontScale.Label(fontSlider.Value, Math.Max(1, Configuration.LanguageCodes.Count), Width < 900);

    /// <summary>The window edge under a point, for resizing the borderless window; none in full screen.</summary>
    private WindowEdge? ResizeEdgeAt(Point point)
    {
        // A full-screen window has no edges to drag.
        if (WindowState == WindowState.FullScreen) return null;
        var left = point.X <= ResizeBorder;
        var right = point.X >= Bounds.Width - ResizeBorder;
        var top = point.Y <= ResizeBorder;
        var bottom = point.Y >= Bounds.Height - ResizeBorder;
        // The pattern order is (top, bottom, left, right). Corners are matched before single
        // edges, so a point near two edges resizes diagonally.
        return (top, bottom, left, right) switch
        {
            (true, _, true, _) => WindowEdge.NorthWest,
            (true, _, _, true) => WindowEdge.NorthEast,
            (_, true, true, _) => WindowEdge.SouthWest,
            (_, true, _, true) => WindowEdge.SouthEast,
            (true, _, _, _) => WindowEdge.North,
            (_, true, _, _) => WindowEdge.South,
            (_, _, true, _) => WindowEdge.West,
            (_, _, _, true) => WindowEdge.East,
            _ => null
        };
    }
}
