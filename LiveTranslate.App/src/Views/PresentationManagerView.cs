/*
 * Runs the dialog that configures a subtitle presentation window: target screen, how many output
 * languages (1–4) and how their cards are arranged, which languages appear and in what order, the
 * theme and colours, the font scale, and the source, history and full-subtitle options. Initialize
 * stores the coordinator, builds the control tree once and reloads the saved preferences through
 * ResetForm. ResetForm runs with applyingPreferences set, so the change handlers it fires do not
 * queue a save. After that, each user edit calls RefreshPreview, which rebuilds the live preview
 * from the model's transcript snapshot, and QueueSavePreferences, which restarts preferencesTimer.
 * FlushPreferences writes the form to the model. RefreshLanguages rebuilds the language tiles from
 * enabled routes, and the tiles can be reordered by dragging or with Alt plus the arrow keys.
 * Apply checks the form and passes a PresentationConfiguration to the coordinator.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

sealed partial class PresentationManagerView : UserControl
{
    /// <summary>Stage of the --capture-ui run that shows this dialog.</summary>
    internal const string PreviewStage = "Trình chiếu";
    /// <summary>
    /// FocusClose moves focus to this button. Its click asks the coordinator to close the manager.
    /// </summary>
    readonly Button closeButton = new();
    /// <summary>
    /// The click handler is attached in Build and runs Apply.
    /// </summary>
    readonly Button applyButton = new() { Content = "Mở trình chiếu" };
    /// <summary>
    /// Mode buttons keyed by language count 1–4. BuildConfiguration adds them with Dictionary.Add,
    /// and RefreshLayoutAppearance restyles them whenever the selection or the number of available
    /// languages changes.
    /// </summary>
    readonly Dictionary<int, Button> layoutButtons = new();
    /// <summary>
    /// The arrangement chosen for each language count. A count with no entry, or with a stored
    /// value that Resolve rejects, falls back to whatever PresentationArrangements.Resolve returns.
    /// FlushPreferences saves a copy of this dictionary.
    /// </summary>
    readonly Dictionary<int, PresentationArrangement> arrangements = new();
    /// <summary>
    /// Holds the arrangement thumbnails for the current mode. RefreshArrangementChoices clears and
    /// refills it each time.
    /// </summary>
    readonly WrapPanel arrangementChoices = new()
    {
        Orientation = Orientation.Horizontal
    };
    /// <summary>
    /// Display order of language codes, compared without case. It keeps codes whose routes are
    /// currently disabled, so a language returns to its old position when re-enabled. MoveLanguage
    /// rewrites the list with visible codes first.
    /// </summary>
    readonly List<string> languageOrder = new();
    /// <summary>
    /// Codes of the checked language tiles, compared without case. SelectLayout and ResetForm
    /// replace the whole set; each tile's RefreshSelection adds or removes its own code.
    /// </summary>
    HashSet<string> selectedLanguages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// While true, a tile's check change only restyles the tile. It leaves selectedLanguages, the
    /// preview and the save timer alone, so bulk check updates are applied once afterwards.
    /// </summary>
    bool updatingLanguageChoices;
    /// <summary>
    /// Screen index loaded by ResetForm and held until the next RefreshScreens. That method
    /// replaces the screen list and then uses this value once instead of the combo box's current
    /// selection.
    /// </summary>
    int? restoringScreenIndex;
    PresentationCoordinator? coordinator;
    readonly TextBox nameBox;
    readonly ComboBox screenBox;
    readonly ComboBox sentenceBox;
    readonly Slider sizeSlider;
    readonly TextBlock sizeValue;
    readonly ComboBox themeBox;
    readonly ColorPicker backgroundPicker;
    readonly ColorPicker textPicker;
    readonly Grid customColors;
    readonly DispatcherTimer preferencesTimer;
    /// <summary>
    /// While true, QueueSavePreferences and FlushPreferences do nothing. It is set whenever
    /// controls are filled programmatically, so those changes are never written back as user edits.
    /// </summary>
    bool applyingPreferences;
    readonly CheckBox sourceBox;
    readonly CheckBox historyBox;
    readonly CheckBox fullSubtitlesBox;
    /// <summary>
    /// Used only in the one-language mode: it swaps which side of the card the history panel sits
    /// on.
    /// </summary>
    bool historyFirst;
    readonly WrapPanel languageOptions;
    readonly WrapPanel layoutChoices;
    readonly Grid previewCards;
    ScrollViewer? bodyScroller;
    TextBlock previewBrand;
    TextBlock previewStatus;
    LanguageFlag previewSourceFlag;
    readonly TextBlock previewSource;
    readonly TextBlock previewMode;
    Border previewSourceBorder;
    Border previewSurface;
    /// <summary>
    /// Number of languages shown. It is 1–4, or 0 when no output language is enabled, because
    /// RefreshLanguages clamps it to AvailableLayout.
    /// </summary>
    int selectedLayout;
    readonly StackPanel arrangementOptions;
    /// <summary>
    /// Pointer-drag state for reordering language tiles. It holds the tile being dragged, the tile
    /// under the pointer, the pointer that started the drag, and the start point in languageOptions
    /// coordinates. A drag counts as started only after the pointer moves 5 pixels.
    /// CancelLanguageDrag resets all of these together.
    /// </summary>
    ToggleButton? draggedLanguage;
    ToggleButton? dropLanguage;
    Avalonia.Input.IPointer? languagePointer;
    Point dragOrigin;
    bool languageDragStarted;

    /// <summary>
    /// The arrangement in effect for selectedLayout. Any stored choice is passed to
    /// PresentationArrangements.Resolve, which decides what applies when nothing is stored for the
    /// current count.
    /// </summary>
    PresentationArrangement CurrentArrangement =>
        PresentationArrangements.Resolve(
            selectedLayout,
            arrangements.TryGetValue(selectedLayout, out var stored) ? stored : null);

    /// <summary>
    /// Rebuilds the thumbnail buttons for every arrangement that PresentationArrangements.IsAllowed
    /// accepts for the current mode. In the one-language mode each allowed arrangement gets two
    /// buttons, one with the history panel second and one with it first, so two allowed
    /// arrangements give four buttons. Other modes get one button per arrangement.
    /// </summary>
    void RefreshArrangementChoices()
    {
        arrangementChoices.Children.Clear();
        // With no enabled output (mode 0) the whole arrangement section is hidden and stays empty.
        arrangementOptions.IsVisible = selectedLayout >= 1;
        if (selectedLayout < 1) return;

        foreach (var (arrangement, first) in Enum.GetValues<PresentationArrangement>()
            .Where(value => PresentationArrangements.IsAllowed(selectedLayout, value))
            .SelectMany(arrangement => selectedLayout == 1
                ? new[] { (arrangement, false), (arrangement, true) }
                : new[] { (arrangement, false) }))
        {
            // Outside the one-language mode `first` is always false, so only the arrangement has
            // to match. In mode 1 the button must also match the stored historyFirst flag, so only
            // one of the pair is highlighted.
            var selected = arrangement == CurrentArrangement &&
                           (selectedLayout != 1 || historyFirst == first);
            // In mode 1 the label names where history and subtitle go, split by whether the
            // arrangement is Vertical. Other modes use the shared card-arrangement label.
            var label = selectedLayout == 1
                ? arrangement == PresentationArrangement.Vertical
                    ? first ? "Lịch sử phía trên, phụ đề phía dưới" : "Phụ đề phía trên, lịch sử phía dưới"
                    : first ? "Lịch sử bên trái, phụ đề bên phải" : "Phụ đề bên trái, lịch sử bên phải"
                : PresentationCardArrangement.Label(arrangement);
            var choice = new Button
            {
                Content = selectedLayout == 1
                    ? SingleArrangementThumbnail(arrangement, first)
                    : ArrangementThumbnail(selectedLayout, arrangement),
                Width = 76,
                Height = 42,
                Margin = new(0, 0, 5, 3),
                Padding = new(5),
                Background = Brush.Parse(selected ? "#E3F2FF" : "#FFFFFF"),
                BorderBrush = Brush.Parse(selected ? "#0878F9" : "#C8D9EC"),
                BorderThickness = new(selected ? 2 : 1)
            };
            // The HistoryFirst suffix keeps the automation ids of the two mode-1 buttons for the
            // same arrangement distinct.
            AutomationProperties.SetAutomationId(choice,
                $"PresentationArrangement{arrangement}{(first ? "HistoryFirst" : "")}");
            AutomationProperties.SetName(choice, label);
            ToolTip.SetTip(choice, label);
            // A click records the arrangement for the mode that is current when it is clicked,
            // plus the history order in mode 1. It then redraws the buttons so the highlight
            // moves, refreshes the preview and queues a save.
            choice.Click += (_, _) =>
            {
                arrangements[selectedLayout] = arrangement;
                if (selectedLayout == 1)
                    historyFirst = first;
                RefreshArrangementChoices();
                RefreshPreview();
                QueueSavePreferences();
            };
            arrangementChoices.Children.Add(choice);
        }
    }

    /// <summary>
    /// Draws the 61×25 thumbnail for a one-language arrangement. Vertical splits the grid into rows
    /// and any other value splits it into columns. With first true the tracks are "*,2*" and the A
    /// block goes into track 1; otherwise they are "2*,*" and the A block goes into track 0. Either
    /// way the A block gets the double-width track and the clock block the single one, the same
    /// proportions RefreshPreview uses.
    /// </summary>
    internal static Control SingleArrangementThumbnail(
        PresentationArrangement arrangement,
        bool first)
    {
        var rows = arrangement == PresentationArrangement.Vertical;
        var surface = new Grid
        {
            Width = 61,
            Height = 25,
            ColumnSpacing = 3,
            RowSpacing = 3,
            ColumnDefinitions = new(
                rows ? "*" : first ? "*,2*" : "2*,*"),
            RowDefinitions = new(
                rows ? first ? "*,2*" : "2*,*" : "*")
        };
        var history = new Border
        {
            Background = Brush.Parse("#CDE7FF"),
            BorderBrush = Brush.Parse("#7CB8F7"),
            BorderThickness = new(1),
            CornerRadius = new(2),
            Child = new TextBlock
            {
                Text = "A",
                FontSize = rows ? 8 : 11,
                Foreground = Brush.Parse("#0878F9"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var subtitle = new Border
        {
            Background = Brush.Parse("#EDF0F5"),
            BorderBrush = Brush.Parse("#A5B3C5"),
            BorderThickness = new(1),
            CornerRadius = new(2),
            Child = new LineIcon
            {
                Kind = "clock",
                Width = rows ? 7 : 10,
                Height = rows ? 7 : 10,
                Stroke = Brush.Parse("#60708D"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        if (rows)
        {
            Grid.SetRow(history, first ? 1 : 0);
            Grid.SetRow(subtitle, first ? 0 : 1);
        }
        else
        {
            Grid.SetColumn(history, first ? 1 : 0);
            Grid.SetColumn(subtitle, first ? 0 : 1);
        }
        surface.Children.Add(history);
        surface.Children.Add(subtitle);
        return surface;
    }

    /// <summary>
    /// Draws a multi-language thumbnail from the plan returned by
    /// PresentationCardArrangement.Describe. The grid gets plan.Columns by plan.Rows equal star
    /// tracks, and PresentationCardArrangement.Place positions one plain block per plan cell.
    /// </summary>
    static Control ArrangementThumbnail(
        int count,
        PresentationArrangement arrangement)
    {
        var plan = PresentationCardArrangement.Describe(count, arrangement);
        var surface = new Grid
        {
            Width = 61,
            Height = 25,
            ColumnSpacing = 3,
            RowSpacing = 3,
            ColumnDefinitions = new(string.Join(',',
                Enumerable.Repeat("*", plan.Columns))),
            RowDefinitions = new(string.Join(',',
                Enumerable.Repeat("*", plan.Rows))),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        foreach (var cell in plan.Cells)
        {
            var block = new Border
            {
                Background = Brush.Parse("#CDE7FF"),
                CornerRadius = new(2),
                BorderBrush = Brush.Parse("#7CB8F7"),
                BorderThickness = new(1)
            };
            PresentationCardArrangement.Place(block, cell);
            surface.Children.Add(block);
        }

        return surface;
    }

    /// <summary>
    /// Build runs only while Content is still empty, so reopening the dialog reuses the same
    /// controls and handlers. ResetForm runs on every call and must come after Build, because it
    /// sets selections on combo boxes whose items Build supplies.
    /// </summary>
    internal void Initialize(PresentationCoordinator owner)
    {
        coordinator = owner;
        if (Content is null) Build();
        ResetForm();
    }

    internal void FocusClose() => closeButton.Focus();

    internal void ScrollToTop()
    {
        // Resets the body scroll to the top. It does nothing until Build has created the scroller.
        if (bodyScroller is not null) bodyScroller.Offset = new(0, 0);
    }

    /// <summary>
    /// Stopping the timer first means a save already queued cannot fire again after this direct
    /// write. A theme index below zero means the theme box has no items yet. Values are clamped as
    /// they are saved: the sentence count to 0–5 and the screen index to at least 0. VerticalLayout
    /// is also saved as a flag derived from the current arrangement; ResetForm reads it when no
    /// arrangement dictionary was saved. The arrangements are copied into a new dictionary, so
    /// later edits here do not change the saved record.
    /// </summary>
    internal void FlushPreferences()
    {
        preferencesTimer.Stop();
        if (applyingPreferences || coordinator is null || themeBox.SelectedIndex < 0) return;
        coordinator.Model.SavePresentationPreferences(new(
            Name: nameBox.Text?.Trim(),
            RecentSentenceCount: Math.Clamp(sentenceBox.SelectedIndex, 0, 5),
            FontScale: sizeSlider.Value,
            ShowSource: sourceBox.IsChecked ?? false,
            Theme: themeBox.SelectedIndex,
            BackgroundColor: OpaqueHex(backgroundPicker.Color),
            TextColor: OpaqueHex(textPicker.Color),
            VerticalLayout: CurrentArrangement == PresentationArrangement.Vertical,
            LanguageCount: selectedLayout,
            Arrangements: new Dictionary<int, PresentationArrangement>(arrangements),
            LanguageOrder: languageOrder.ToArray(),
            SelectedLanguages: selectedLanguages.ToArray(),
            ScreenIndex: Math.Max(0, screenBox.SelectedIndex),
            ShowHistory: historyBox.IsChecked ?? false,
            HistoryFirst: historyFirst,
            ShowFullSubtitles: fullSubtitlesBox.IsChecked ?? false));
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown, so a burst of edits keeps pushing back
    /// preferencesTimer rather than stacking runs. FlushPreferences stops the same timer when it
    /// saves directly.
    /// </summary>
    void QueueSavePreferences()
    {
        if (applyingPreferences || coordinator is null) return;
        preferencesTimer.Stop();
        preferencesTimer.Start();
    }

    /// <summary>
    /// Creates the whole dialog: a dimmed overlay, a rounded surface of at most 820×640, a header
    /// with the close button, a scrolling body and a footer with the apply button. It also wires
    /// every change handler. The two collections are cleared first because BuildConfiguration
    /// repopulates them, and Dictionary.Add would throw on a duplicate mode key.
    /// </summary>
    void Build()
    {
        layoutButtons.Clear();
        layoutChoices.Children.Clear();
        var overlay = new Grid { Background = Brush.Parse("#660B1830") };
        var surface = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#D9E5F2"),
            BorderThickness = new(1),
            CornerRadius = new(11),
            MaxWidth = 820,
            MaxHeight = 640,
            Margin = new(16.2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BoxShadow = new(new BoxShadow
            {
                Blur = 24,
                Color = Color.Parse("#280A284A")
            })
        };
        AutomationProperties.SetAutomationId(surface, "PresentationManagerSurface");
        var layout = new Grid
        {
            RowDefinitions = new("Auto,*,Auto"),
            RowSpacing = 0
        };
        surface.Child = layout;
        overlay.Children.Add(surface);
        Content = overlay;

        var header = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 9,
            Margin = new(16.2, 10.8, 13.5, 7.2)
        };
        header.Children.Add(new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new(17),
            Background = Brush.Parse("#E7F4FF"),
            Child = new LineIcon
            {
                Kind = "device",
                Stroke = Brush.Parse("#0878F9"),
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        var title = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = "Mở màn hình trình chiếu phụ đề",
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#142341")
        });
        title.Children.Add(new TextBlock
        {
            Text = "Chọn màn hình và ngôn ngữ từ phiên dịch hiện tại.",
            FontSize = 12,
            Foreground = Brush.Parse("#60708D")
        });
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        closeButton.Classes.Add("modalClose");
        closeButton.Content = new LineIcon { Kind = "close", Width = 18, Height = 18 };
        closeButton.Click += (_, _) => coordinator?.CloseManager();
        AutomationProperties.SetAutomationId(closeButton, "ClosePresentationManager");
        AutomationProperties.SetName(closeButton, "Đóng cài đặt trình chiếu");
        Grid.SetColumn(closeButton, 2);
        header.Children.Add(closeButton);
        layout.Children.Add(header);

        var body = new StackPanel
        {
            Spacing = 7.2,
            Margin = new(16.2, 0, 16.2, 0)
        };
        // Configuration takes the wider left column (1.18 to 0.82) and the live preview the right.
        var columns = new Grid { ColumnDefinitions = new("1.18*,0.82*"), ColumnSpacing = 9 };
        columns.Children.Add(BuildConfiguration());
        var preview = BuildPreview();
        Grid.SetColumn(preview, 1);
        columns.Children.Add(preview);
        body.Children.Add(columns);
        body.Children.Add(BuildTheme());
        body.Children.Add(BuildOptions());
        body.Children.Add(BuildSubtitleOptions());
        bodyScroller = new()
        {
            Content = body,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        AutomationProperties.SetAutomationId(bodyScroller, "PresentationManagerScroll");
        Grid.SetRow(bodyScroller, 1);
        layout.Children.Add(bodyScroller);

        var footer = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            Margin = new(18, 6, 18, 8)
        };
        applyButton.Classes.Add("primary");
        applyButton.Click += (_, _) => Apply();
        AutomationProperties.SetAutomationId(applyButton, "PresentationCreate");
        Grid.SetColumn(applyButton, 1);
        footer.Children.Add(applyButton);
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        // These selections are made before the SelectionChanged handlers below are attached, so
        // they do not trigger a preview or a save. ResetForm later replaces them with saved
        // values.
        sentenceBox.ItemsSource = PresentationContent.VisibleSentenceOptions;
        sentenceBox.SelectedIndex = 3;
        // Theme indexes are 0 dark, 1 light and 2 custom. Index 2 alone shows the colour pickers
        // and sends their colours to the preview and the configuration.
        themeBox.ItemsSource = new[] { "Tối", "Sáng", "Tùy chỉnh" };
        themeBox.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(sentenceBox, "PresentationSentenceCount");
        AutomationProperties.SetAutomationId(sizeSlider, "PresentationFontRange");
        AutomationProperties.SetName(sizeSlider, "Cỡ chữ phụ đề từ nhỏ đến rất lớn");
        AutomationProperties.SetAutomationId(sizeValue, "PresentationFontValue");
        AutomationProperties.SetAutomationId(themeBox, "PresentationTheme");
        AutomationProperties.SetAutomationId(backgroundPicker, "PresentationBackgroundColor");
        AutomationProperties.SetAutomationId(textPicker, "PresentationTextColor");
        AutomationProperties.SetName(backgroundPicker, "Màu nền");
        AutomationProperties.SetName(textPicker, "Màu chữ");
        ConfigureColorPicker(backgroundPicker, "PresentationBackgroundColorValue");
        ConfigureColorPicker(textPicker, "PresentationTextColorValue");
        AutomationProperties.SetAutomationId(sourceBox, "PresentationShowSource");
        AutomationProperties.SetAutomationId(historyBox, "PresentationShowHistory");
        AutomationProperties.SetAutomationId(fullSubtitlesBox, "PresentationShowFullSubtitles");
        ToolTip.SetTip(fullSubtitlesBox, "Giữ toàn bộ phụ đề và tự cuộn đến nội dung mới nhất.");
        // Each option handler follows the same pattern: redraw the preview, then queue a save. The
        // queue call is ignored while applyingPreferences is set.
        fullSubtitlesBox.IsCheckedChanged += (_, _) =>
        {
            RefreshPreview();
            QueueSavePreferences();
        };
        // Toggling history also rebuilds the arrangement thumbnails before the preview.
        historyBox.IsCheckedChanged += (_, _) =>
        {
            RefreshArrangementChoices();
            RefreshPreview();
            QueueSavePreferences();
        };
        AutomationProperties.SetAutomationId(nameBox, "PresentationName");
        nameBox.Classes.Add("outputAlias");
        nameBox.TextChanged += (_, _) =>
        {
            RefreshPreview();
            QueueSavePreferences();
        };
        sourceBox.IsCheckedChanged += (_, _) =>
        {
            RefreshPreview();
            QueueSavePreferences();
        };
        sentenceBox.SelectionChanged += (_, _) =>
        {
            RefreshPreview();
            QueueSavePreferences();
        };
        // The custom colour pickers are shown only for index 2. Scrolling to the background picker
        // is posted at Background priority, so it runs after the pending layout pass has given the
        // newly shown panel its bounds.
        themeBox.SelectionChanged += (_, _) =>
        {
            customColors.IsVisible = themeBox.SelectedIndex == 2;
            RefreshPreview();
            QueueSavePreferences();
            if (customColors.IsVisible)
                Dispatcher.UIThread.Post(() => backgroundPicker.BringIntoView(),
                    DispatcherPriority.Background);
        };
        // PropertyChanged fires for every property of the picker, so only changes to Color redraw
        // and save.
        backgroundPicker.PropertyChanged += (_, change) =>
        {
            if (change.Property.Name == "Color")
            {
                RefreshPreview();
                QueueSavePreferences();
            }
        };
        textPicker.PropertyChanged += (_, change) =>
        {
            if (change.Property.Name == "Color")
            {
                RefreshPreview();
                QueueSavePreferences();
            }
        };
        // Only changes to the slider's Value count. Changes such as SelectLayout moving Minimum
        // are ignored unless they also change Value.
        sizeSlider.PropertyChanged += (_, change) =>
        {
            if (change.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            RefreshPreview();
            QueueSavePreferences();
        };
    }

    /// <summary>
    /// Builds the left column as three cards: the target screen, the mode buttons 1–4 with the
    /// arrangement section, and the language tile list. A screen change only queues a save, because
    /// the preview does not depend on the screen.
    /// </summary>
    Control BuildConfiguration()
    {
        var panel = new StackPanel { Spacing = 6 };
        var screen = new StackPanel { Spacing = 5 };
        screen.Children.Add(new TextBlock { Text = "Màn hình đích", FontWeight = FontWeight.SemiBold });
        screenBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        screenBox.SelectionChanged += (_, _) => QueueSavePreferences();
        AutomationProperties.SetAutomationId(screenBox, "PresentationScreen");
        screen.Children.Add(screenBox);
        panel.Children.Add(Card(screen));

        var layoutPanel = new StackPanel { Spacing = 4 };
        layoutPanel.Children.Add(new TextBlock
        {
            Text = "Chế độ hiển thị",
            FontWeight = FontWeight.SemiBold
        });
        // Each mode button shows the default-arrangement thumbnail for its count. Its click goes
        // through TrySelectLayout, so modes that need more languages than are enabled raise an
        // alert rather than being disabled.
        foreach (var (layout, title, detail) in new[]
        {
            (1, "1 ngôn ngữ", "Một phụ đề lớn"),
            (2, "2 ngôn ngữ", "Hai phụ đề"),
            (3, "3 ngôn ngữ", "Ba phụ đề"),
            (4, "4 ngôn ngữ", "Bốn phụ đề")
        })
        {
            var button = new Button
            {
                MinWidth = 104,
                Padding = new(4, 3),
                Margin = new(0, 0, 5, 3),
                Content = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        ModeThumbnail(layout),
                        new TextBlock
                        {
                            Text = title,
                            FontWeight = FontWeight.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = detail,
                            FontSize = 10,
                            Foreground = Brush.Parse("#60708D"),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                }
            };
            button.Click += (_, _) => TrySelectLayout(layout);
            AutomationProperties.SetAutomationId(button, $"PresentationLayout{layout}");
            layoutButtons.Add(layout, button);
            layoutChoices.Children.Add(button);
        }
        layoutPanel.Children.Add(layoutChoices);

        arrangementOptions.Children.Add(new TextBlock
        {
            Text = "Sắp xếp trình chiếu",
            FontWeight = FontWeight.SemiBold
        });
        arrangementOptions.Children.Add(arrangementChoices);
        layoutPanel.Children.Add(arrangementOptions);
        // The preview card grid is given its automation id here, although BuildPreview places it
        // in the preview column.
        AutomationProperties.SetAutomationId(previewCards, "PresentationPreviewCards");
        panel.Children.Add(Card(layoutPanel));

        var languagePanel = new StackPanel { Spacing = 4 };
        languagePanel.Children.Add(new TextBlock
        {
            Text = "Ngôn ngữ hiển thị",
            FontWeight = FontWeight.SemiBold
        });
        languagePanel.Children.Add(new TextBlock
        {
            Text = "Kéo biểu tượng bên trái để đổi thứ tự hiển thị.",
            FontSize = 10,
            Foreground = Brush.Parse("#60708D"),
            TextWrapping = TextWrapping.Wrap
        });
        AutomationProperties.SetAutomationId(languageOptions, "PresentationLanguageList");
        languagePanel.Children.Add(languageOptions);
        panel.Children.Add(Card(languagePanel));
        return panel;
    }

    /// <summary>
    /// Thumbnail for a mode button, drawn with the default arrangement for that language count.
    /// </summary>
    static Control ModeThumbnail(int count) =>
        ArrangementThumbnail(count,
            PresentationArrangements.Default(count));

    /// <summary>
    /// Builds the right-hand preview card: a heading with the mode text, a framed mock presentation
    /// with brand and status, an optional source row, and the previewCards grid. This method
    /// creates previewBrand, previewStatus, previewSourceFlag, previewSourceBorder and
    /// previewSurface; RefreshPreview only restyles and refills them.
    /// </summary>
    Control BuildPreview()
    {
        var panel = new StackPanel { Spacing = 6 };
        var heading = new Grid { ColumnDefinitions = new("*,Auto") };
        heading.Children.Add(new TextBlock { Text = "Xem trước trực tiếp", FontWeight = FontWeight.SemiBold });
        Grid.SetColumn(previewMode, 1);
        heading.Children.Add(previewMode);
        panel.Children.Add(heading);

        var frame = new StackPanel { Spacing = 7 };
        var header = new Grid { ColumnDefinitions = new("*,Auto") };
        previewBrand = new()
        {
            Text = "GalrerelInterAI",
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            Foreground = Brush.Parse("#46D9EC")
        };
        var brandGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new Image
                {
                    // Loads the mark image from the application's embedded avares resources.
                    Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(
                        new Uri("avares://LiveTranslate.App/Assets/anvyinterai-mark.png"))),
                    Width = 32,
                    Height = 24,
                    Stretch = Stretch.Uniform
                },
                previewBrand
            }
        };
        header.Children.Add(brandGroup);
        previewStatus = new() { FontSize = 9, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(previewStatus, 1);
        header.Children.Add(previewStatus);
        frame.Children.Add(header);

        var sourceRow = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 6 };
        // This flag is only a starting value; RefreshPreview replaces it with the model's source
        // language.
        previewSourceFlag = new LanguageFlag
        {
            Language = "VI",
            Width = 22,
            Height = 17,
            VerticalAlignment = VerticalAlignment.Top
        };
        sourceRow.Children.Add(previewSourceFlag);
        Grid.SetColumn(previewSource, 1);
        sourceRow.Children.Add(previewSource);
        previewSourceBorder = new()
        {
            Child = sourceRow,
            Background = Brush.Parse("#102747"),
            BorderBrush = Brush.Parse("#28557F"),
            BorderThickness = new(1),
            CornerRadius = new(5),
            Padding = new(7)
        };
        frame.Children.Add(previewSourceBorder);
        frame.Children.Add(previewCards);

        previewSurface = new()
        {
            Child = frame,
            Background = Brush.Parse("#0B182D"),
            BorderBrush = Brush.Parse("#275D8D"),
            BorderThickness = new(1),
            CornerRadius = new(9),
            Padding = new(9),
            MinHeight = 200
        };
        panel.Children.Add(previewSurface);
        panel.Children.Add(new TextBlock
        {
            Text = "Phụ đề thật xuất hiện khi phiên dịch đang chạy.",
            FontSize = 11,
            Foreground = Brush.Parse("#60708D"),
            TextWrapping = TextWrapping.Wrap
        });
        return Card(panel);
    }

    /// <summary>
    /// Builds the theme card on a three-column grid: the theme picker in column 0, and the custom
    /// colour pair spanning columns 1–2. The custom pair stays hidden until the custom theme is
    /// chosen.
    /// </summary>
    Control BuildTheme()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = "Chủ đề trình chiếu", FontWeight = FontWeight.SemiBold });
        var colors = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = 7 };
        colors.Children.Add(Option("Chủ đề", themeBox));
        customColors.Children.Add(Option("Màu nền", backgroundPicker));
        var textOption = Option("Màu chữ", textPicker);
        Grid.SetColumn(textOption, 1);
        customColors.Children.Add(textOption);
        Grid.SetColumn(customColors, 1);
        Grid.SetColumnSpan(customColors, 2);
        colors.Children.Add(customColors);
        customColors.SizeChanged += (_, _) =>
        {
            // Gives each picker half of the pair's width after the spacing. For example, a width
            // of 307 with a spacing of 7 gives each picker 150. A zero or negative result, as
            // while the panel is collapsed, is skipped.
            var pickerWidth = (customColors.Bounds.Width - customColors.ColumnSpacing) / 2;
            if (pickerWidth <= 0) return;
            backgroundPicker.Width = pickerWidth;
            textPicker.Width = pickerWidth;
        };
        customColors.IsVisible = false;
        panel.Children.Add(colors);
        var card = Card(panel);
        AutomationProperties.SetAutomationId(card, "PresentationThemeCard");
        return card;
    }

    /// <summary>
    /// Builds the display-options card: the show-source check in the heading, then window name,
    /// sentence count and font size in three equal columns. The font size has its text value to the
    /// right of the slider.
    /// </summary>
    Control BuildOptions()
    {
        var panel = new StackPanel { Spacing = 5 };
        var visibility = new Grid { ColumnDefinitions = new("*,Auto") };
        visibility.Children.Add(new TextBlock
        {
            Text = "Tùy chọn hiển thị",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(sourceBox, 1);
        visibility.Children.Add(sourceBox);
        panel.Children.Add(visibility);

        var grid = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = 7 };
        nameBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(Option("Tên cửa sổ", nameBox));
        var sentence = Option("Số câu hiển thị", sentenceBox);
        Grid.SetColumn(sentence, 1);
        grid.Children.Add(sentence);
        var fontGrid = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            ColumnSpacing = 5
        };
        AutomationProperties.SetAutomationId(fontGrid, "PresentationFontControl");
        sizeSlider.HorizontalAlignment = HorizontalAlignment.Stretch;
        fontGrid.Children.Add(sizeSlider);
        Grid.SetColumn(sizeValue, 1);
        sizeValue.VerticalAlignment = VerticalAlignment.Center;
        fontGrid.Children.Add(sizeValue);
        var font = Option("Cỡ chữ", fontGrid);
        Grid.SetColumn(font, 2);
        grid.Children.Add(font);
        panel.Children.Add(grid);
        var card = Card(panel);
        AutomationProperties.SetAutomationId(card, "PresentationOptionsCard");
        return card;
    }

    /// <summary>
    /// Builds the subtitle-options card with the history check and the full-subtitle check, plus an
    /// info button whose tooltip explains full-subtitle behaviour.
    /// </summary>
    Control BuildSubtitleOptions()
    {
        var panel = new StackPanel { Spacing = 7 };
        panel.Children.Add(new TextBlock { Text = "Tùy chọn phụ đề", FontWeight = FontWeight.SemiBold });
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        historyBox.Margin = new(0, 0, 24, 0);
        row.Children.Add(historyBox);
        var detailToggle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        detailToggle.Children.Add(fullSubtitlesBox);
        var infoButton = new Button
        {
            Width = 24,
            Height = 24,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new(3),
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new LineIcon
            {
                Kind = "info",
                Width = 17,
                Height = 17,
                Stroke = Brush.Parse("#60708D")
            }
        };
        AutomationProperties.SetAutomationId(infoButton, "PresentationFullSubtitlesInfo");
        AutomationProperties.SetName(infoButton, "Thông tin hiển thị đầy đủ phụ đề");
        ToolTip.SetTip(infoButton, new TextBlock
        {
            Text = "Giữ phụ đề cũ và nối phụ đề mới vào phía sau. Khi nội dung dài, tự cuộn đến phụ đề mới nhất; bạn vẫn có thể cuộn lên đọc lại. Phần lịch sử không thay đổi.",
            MaxWidth = 310,
            TextWrapping = TextWrapping.Wrap
        });
        detailToggle.Children.Add(infoButton);
        row.Children.Add(detailToggle);
        panel.Children.Add(row);
        var card = Card(panel);
        AutomationProperties.SetAutomationId(card, "PresentationSubtitleOptionsCard");
        return card;
    }

    /// <summary>
    /// Replaces the picker's button content with a swatch and a hex label, and keeps both in step
    /// with Color. Width NaN lets the picker size itself until the SizeChanged handler in
    /// BuildTheme sets explicit widths. Refresh runs once immediately so the label is correct
    /// before the first change.
    /// </summary>
    static void ConfigureColorPicker(
        ColorPicker picker,
        string valueId)
    {
        picker.Classes.Add("presentationColor");
        picker.Width = double.NaN;
        picker.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var swatch = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new(4),
            BorderBrush = Brush.Parse("#C9D8EA"),
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        var hex = new TextBlock
        {
            FontSize = 12,
            Foreground = Brush.Parse("#142341"),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(hex, valueId);
        var content = new Grid
        {
            ColumnDefinitions = new("24,*"),
            ColumnSpacing = 9,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 150
        };
        content.Children.Add(swatch);
        Grid.SetColumn(hex, 1);
        content.Children.Add(hex);
        picker.Content = content;
        void Refresh()
        {
            swatch.Background = new SolidColorBrush(picker.Color);
            hex.Text = OpaqueHex(picker.Color);
        }

        picker.PropertyChanged += (_, change) =>
        {
            if (change.Property.Name == "Color") Refresh();
        };
        Refresh();
    }

    /// <summary>
    /// Stacks a small caption above an input and makes the input stretch to the column width.
    /// </summary>
    static StackPanel Option(string label, global::Avalonia.Controls.Control input)
    {
        input.HorizontalAlignment = HorizontalAlignment.Stretch;
        return new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = Brush.Parse("#60708D")
                },
                input
            }
        };
    }

    /// <summary>
    /// Shared rounded, lightly filled container used for each section of the dialog.
    /// </summary>
    static Border Card(global::Avalonia.Controls.Control content) =>
        new()
        {
            Child = content,
            Background = Brush.Parse("#F4F8FD"),
            BorderBrush = Brush.Parse("#DCE9F7"),
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(8)
        };

    /// <summary>
    /// Counts only the language tiles, so the placeholder text block shown when there are no routes
    /// is not counted. The result is capped at 4 because no mode has more cards. With 6 enabled
    /// languages it returns 4; with none it returns 0.
    /// </summary>
    int AvailableLayout =>
        Math.Min(4, languageOptions.Children.OfType<ToggleButton>().Count());

    /// <summary>
    /// Refuses a mode that needs more enabled languages than there are tiles and reports the
    /// uncapped tile count in an alert. For example, clicking mode 3 with 2 tiles shows that 3 are
    /// needed and 2 exist, and the current mode stays as it is.
    /// </summary>
    void TrySelectLayout(int layout)
    {
        if (layout > AvailableLayout)
        {
            var available = languageOptions.Children.OfType<ToggleButton>().Count();
            coordinator?.Model.ShowErrorAlert(
                "Không đủ ngôn ngữ đầu ra",
                $"Chế độ {layout} ngôn ngữ cần {layout} ngôn ngữ đầu ra đang bật. " +
                $"Hiện có {available}. Hãy bật thêm đầu ra trước khi chọn chế độ này.");
            return;
        }
        SelectLayout(layout);
    }

    /// <summary>
    /// Switches the mode and makes exactly `layout` tiles checked, keeping display order. Tiles
    /// that are already checked are kept first, up to the new count, and the gap is then filled
    /// with the earliest unchecked tiles. For example, with A and C checked among A, B, C, D, mode
    /// 3 checks A, B, C and mode 1 keeps only A. The font slider minimum depends on the mode, so it
    /// is updated first.
    /// </summary>
    void SelectLayout(int layout)
    {
        selectedLayout = layout;
        sizeSlider.Minimum = PresentationFontScale.MinimumFor(layout, layout > 1);
        RefreshLayoutAppearance();
        var checks = languageOptions.Children.OfType<ToggleButton>().ToArray();
        var checkedCount = checks.Count(check => check.IsChecked == true);
        if (checkedCount != layout)
        {
            // The flag stops each tile's check handler from editing selectedLanguages one at a
            // time. The set is rebuilt from the final checks instead, and finally clears the flag
            // even if something throws.
            updatingLanguageChoices = true;
            try
            {
                var keep = checks
                    .Where(check => check.IsChecked == true)
                    .Take(layout)
                    .ToHashSet();
                foreach (var check in checks.Where(check => !keep.Contains(check))
                    .Take(Math.Max(0, layout - keep.Count)))
                    keep.Add(check);
                foreach (var check in checks) check.IsChecked = keep.Contains(check);
                selectedLanguages = checks
                    .Where(check => check.IsChecked == true)
                    .Select(check => (string)check.Tag!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                updatingLanguageChoices = false;
            }
        }

        RefreshArrangementChoices();
        RefreshPreview();
        QueueSavePreferences();
    }

    /// <summary>
    /// Restyles the mode buttons. Modes above the available count are dimmed, greyed and given an
    /// explanatory tooltip but stay clickable, so TrySelectLayout can explain the refusal. Only an
    /// enabled mode can show the selected highlight.
    /// </summary>
    void RefreshLayoutAppearance()
    {
        var available = AvailableLayout;
        arrangementOptions.IsVisible = selectedLayout >= 1;
        foreach (var (layout, button) in layoutButtons)
        {
            var enabled = layout <= available;
            var selected = enabled && layout == selectedLayout;
            button.Opacity = enabled ? 1 : 0.45;
            button.Background = Brush.Parse(
                enabled ? (selected ? "#E3F2FF" : "#FFFFFF") : "#E8EDF3");
            button.BorderBrush = Brush.Parse(
                enabled ? (selected ? "#0878F9" : "#C8D9EC") : "#A9B5C4");
            button.BorderThickness = new(selected ? 2 : 1);
            ToolTip.SetTip(button,
                enabled ? null : $"Cần {layout} ngôn ngữ đầu ra đang bật để chọn chế độ này.");
        }
    }

    /// <summary>
    /// Refills the screen list from the platform screens as "Màn hình N · W × H", with N counted
    /// from 1 and the primary screen marked. A pending restored index takes priority over the
    /// current selection and is used only once. The index is then clamped to the list: a saved 3
    /// with two screens selects index 1, and a negative value selects 0.
    /// </summary>
    internal void RefreshScreens()
    {
        if (coordinator is null) return;
        var selected = restoringScreenIndex ?? screenBox.SelectedIndex;
        restoringScreenIndex = null;
        var screens = coordinator.Main.Screens.All;
        var previousApplying = applyingPreferences;
        // Replacing ItemsSource and SelectedIndex raises SelectionChanged, which would queue a
        // save. The flag is restored to its previous value rather than cleared, so a call made
        // while preferences are being applied leaves that suppression in place.
        applyingPreferences = true;
        try
        {
            screenBox.ItemsSource = screens.Select((screen, index) =>
                $"Màn hình {index + 1} · {screen.Bounds.Width} × {screen.Bounds.Height}" +
                (screen == coordinator.Main.Screens.Primary ? " (chính)" : "")).ToArray();
            screenBox.SelectedIndex = Math.Clamp(
                selected < 0 ? 0 : selected, 0, Math.Max(0, screens.Count - 1));
        }
        finally
        {
            applyingPreferences = previousApplying;
        }
    }

    /// <summary>
    /// Rebuilds the language tiles from the model's enabled routes and cancels any drag first,
    /// because the tiles it refers to are about to be removed. Routes are grouped by language code
    /// without case and the first of each group is kept. Codes not seen before are appended to
    /// languageOrder, and the routes are then sorted by their position in that list. The method
    /// ends by reselecting the mode, clamped to what is now available.
    /// </summary>
    internal void RefreshLanguages()
    {
        if (coordinator is null) return;
        CancelLanguageDrag();
        updatingLanguageChoices = true;
        languageOptions.Children.Clear();
        var routes = coordinator.Model.Routes
            .Where(route => route.Enabled)
            .GroupBy(route => route.LanguageCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToArray();
        foreach (var route in routes)
        {
            if (!languageOrder.Contains(route.LanguageCode, StringComparer.OrdinalIgnoreCase))
                languageOrder.Add(route.LanguageCode);
        }
        routes = routes.OrderBy(route => languageOrder.FindIndex(code =>
            code.Equals(route.LanguageCode, StringComparison.OrdinalIgnoreCase))).ToArray();
        foreach (var route in routes)
        {
            // Tile layout: column 0 takes the drag grip that AttachLanguageDrag adds, column 1 the
            // flag, column 2 the name over the status, and column 3 the check mark.
            var grip = new Grid
            {
                ColumnDefinitions = new("Auto,Auto,*,Auto"),
                ColumnSpacing = 4,
                RowDefinitions = new("Auto,Auto")
            };
            var flag = new LanguageFlag
            {
                Language = route.LanguageCode,
                Width = 23,
                Height = 18
            };
            Grid.SetColumn(flag, 1);
            Grid.SetRowSpan(flag, 2);
            grip.Children.Add(flag);
            var name = new TextBlock
            {
                Text = route.Language,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brush.Parse("#102345"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 2);
            grip.Children.Add(name);
            var status = new TextBlock
            {
                Text = route.StatusLabel,
                FontSize = 9,
                Foreground = Brush.Parse(route.StatusColor),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(status, 2);
            Grid.SetRow(status, 1);
            grip.Children.Add(status);
            var icon = new LineIcon
            {
                Kind = "check",
                Stroke = Brush.Parse("#0878F9"),
                Width = 13,
                Height = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 3);
            Grid.SetRowSpan(icon, 2);
            grip.Children.Add(icon);

            var tileSurface = new Border
            {
                Child = grip,
                CornerRadius = new(7),
                Padding = new(5, 4)
            };
            var check = new ToggleButton
            {
                Tag = route.LanguageCode,
                Content = tileSurface,
                Width = 131,
                Height = 43.2,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = new(0),
                BorderThickness = new(0),
                Background = Brushes.Transparent,
                Margin = new(0, 0, 4, 5)
            };
            AutomationProperties.SetAutomationId(check,
                $"PresentationLanguage{route.LanguageCode.ToUpperInvariant()}");
            AttachLanguageDrag(check, grip);
            // Styles the tile for its checked state. Outside a bulk update it also syncs
            // selectedLanguages, redraws the preview and queues a save.
            void RefreshSelection()
            {
                var selected = check.IsChecked == true;
                tileSurface.Background = Brush.Parse(selected ? "#E9F5FF" : "#FFFFFF");
                tileSurface.BorderBrush = Brush.Parse(selected ? "#0878F9" : "#C8D9EC");
                tileSurface.BorderThickness = new(selected ? 2 : 1);
                icon.IsVisible = selected;
                if (!updatingLanguageChoices)
                {
                    if (selected) selectedLanguages.Add(route.LanguageCode);
                    else selectedLanguages.Remove(route.LanguageCode);
                    RefreshPreview();
                    QueueSavePreferences();
                }
            }
            check.IsCheckedChanged += (_, _) => RefreshSelection();
            // Checks come from the remembered selection. Setting the current value raises no
            // change event, so RefreshSelection is also called directly to style every tile at
            // least once.
            check.IsChecked = selectedLanguages.Contains(route.LanguageCode);
            RefreshSelection();
            languageOptions.Children.Add(check);
        }
        // With no enabled routes a hint replaces the tiles. Because it is not a ToggleButton,
        // AvailableLayout stays 0.
        if (routes.Length == 0)
            languageOptions.Children.Add(new TextBlock
            {
                Text = "Chưa có ngôn ngữ đầu ra. Hãy cấu hình phiên dịch trước.",
                Foreground = Brush.Parse("#60708D"),
                TextWrapping = TextWrapping.Wrap
            });
        updatingLanguageChoices = false;
        // Clamps the mode into range. For example, a saved mode 3 with 2 enabled languages becomes
        // 2, and with no languages Min(1, 0) gives mode 0. SelectLayout then adjusts the checks to
        // match the mode.
        SelectLayout(Math.Min(Math.Max(1, selectedLayout), AvailableLayout));
    }

    /// <summary>
    /// Loads saved preferences into the controls with applyingPreferences set, so the handlers this
    /// triggers redraw but do not save. Built-in defaults are used when there is no coordinator or
    /// no saved record. The try/finally clears the flag even on failure.
    /// </summary>
    void ResetForm()
    {
        applyingPreferences = true;
        try
        {
            var saved = coordinator?.Model.PresentationPreferences ?? new(
                Name: null,
                RecentSentenceCount: 3,
                FontScale: 1,
                ShowSource: true,
                Theme: 0,
                BackgroundColor: "#08182D",
                TextColor: "#F1F7FF",
                VerticalLayout: false,
                LanguageCount: 1,
                Arrangements: null,
                LanguageOrder: null,
                SelectedLanguages: null,
                ScreenIndex: 0,
                ShowHistory: true,
                HistoryFirst: false,
                ShowFullSubtitles: false);
            // A blank saved name is replaced by a numbered default based on the coordinator's next
            // number.
            nameBox.Text = string.IsNullOrWhiteSpace(saved.Name)
                ? $"Trình chiếu {coordinator?.NextNumber ?? 1}"
                : saved.Name;
            sentenceBox.SelectedIndex = Math.Clamp(saved.RecentSentenceCount, 0, 5);
            selectedLayout = Math.Clamp(saved.LanguageCount, 1, 4);
            arrangements.Clear();
            if (saved.Arrangements is not null)
            {
                // Saved arrangements are kept only for pairs PresentationArrangements.IsAllowed
                // accepts. If no dictionary was saved, the older VerticalLayout flag is turned
                // into a Vertical choice for the two-language mode only.
                foreach (var pair in saved.Arrangements.Where(pair =>
                             PresentationArrangements.IsAllowed(pair.Key, pair.Value)))
                    arrangements[pair.Key] = pair.Value;
            }
            else if (saved.VerticalLayout)
            {
                arrangements[2] = PresentationArrangement.Vertical;
            }
            languageOrder.Clear();
            // Duplicates that differ only by case are dropped, so each code has one position in
            // the order list.
            languageOrder.AddRange((saved.LanguageOrder ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase));
            selectedLanguages = (saved.SelectedLanguages ?? Array.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The screen cannot be chosen yet because the screen list is filled by RefreshScreens.
            // The index is kept for that call.
            restoringScreenIndex = saved.ScreenIndex;
            // The minimum is set before the value, so the clamp uses this mode's range and a scale
            // below it is raised to the minimum.
            sizeSlider.Minimum = PresentationFontScale.MinimumFor(selectedLayout, selectedLayout > 1);
            sizeSlider.Value = Math.Clamp(saved.FontScale, sizeSlider.Minimum, sizeSlider.Maximum);
            sourceBox.IsChecked = saved.ShowSource;
            historyBox.IsChecked = saved.ShowHistory;
            fullSubtitlesBox.IsChecked = saved.ShowFullSubtitles;
            historyFirst = saved.HistoryFirst;
            backgroundPicker.Color = Color.Parse(saved.BackgroundColor);
            textPicker.Color = Color.Parse(saved.TextColor);
            themeBox.SelectedIndex = Math.Clamp(saved.Theme, 0, 2);
            RefreshArrangementChoices();
        }
        finally { applyingPreferences = false; }
    }

    /// <summary>
    /// Collects the checked tiles' codes in display order, so the configuration's languages follow
    /// the user's ordering. It stops with an alert in three cases, checked in this order: no mode
    /// (no enabled outputs), a checked count that differs from the mode, and no selected screen. On
    /// success it builds the configuration, saves preferences and asks the coordinator to create
    /// the presentation.
    /// </summary>
    void Apply()
    {
        if (coordinator is null) return;
        var languages = languageOptions.Children.OfType<ToggleButton>()
            .Where(check => check.IsChecked == true)
            .Select(check => check.Tag as string)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Cast<string>()
            .ToArray();
        if (selectedLayout == 0)
        {
            coordinator.Model.ShowErrorAlert(
                "Chưa có ngôn ngữ đầu ra",
                "Hãy bật ít nhất một ngôn ngữ đầu ra trong trang dịch trước khi mở trình chiếu.");
            return;
        }
        if (languages.Length != selectedLayout)
        {
            coordinator.Model.ShowErrorAlert(
                "Chưa đủ ngôn ngữ trình chiếu",
                $"Hãy chọn đúng {selectedLayout} ngôn ngữ đầu ra cho chế độ này.");
            return;
        }
        if (screenBox.SelectedIndex < 0)
        {
            coordinator.Model.ShowErrorAlert("Không tìm thấy màn hình",
                "Không tìm thấy màn hình để trình chiếu.");
            return;
        }
        var name = nameBox.Text?.Trim();
        // An empty or whitespace-only name falls back to a numbered default, as ResetForm does.
        if (string.IsNullOrEmpty(name)) name = "Trình chiếu " + coordinator.NextNumber;
        // The dark flag is true for index 0 and for the custom index 2. Custom colours are passed
        // only for the custom theme and are null otherwise. The font scale is passed through
        // PresentationFontScale.Normalize for the chosen mode.
        var config = new PresentationConfiguration(
            Name: name,
            ScreenIndex: screenBox.SelectedIndex,
            Layout: selectedLayout,
            LanguageCodes: languages,
            ShowSource: sourceBox.IsChecked ?? false,
            RecentSentenceCount: Math.Max(0, sentenceBox.SelectedIndex),
            FontScale: PresentationFontScale.Normalize(
                sizeSlider.Value, selectedLayout, selectedLayout > 1),
            DarkTheme: themeBox.SelectedIndex != 1,
            BackgroundColor: themeBox.SelectedIndex == 2
                ? OpaqueHex(backgroundPicker.Color) : null,
            TextColor: themeBox.SelectedIndex == 2
                ? OpaqueHex(textPicker.Color) : null,
            null,
            VerticalLayout: CurrentArrangement == PresentationArrangement.Vertical,
            Arrangement: CurrentArrangement,
            ShowHistory: historyBox.IsChecked ?? false,
            HistoryFirst: historyFirst,
            ShowFullSubtitles: fullSubtitlesBox.IsChecked ?? false);
        // Saving before creating writes the current form to the model right away, instead of
        // leaving a timer save pending while the presentation opens.
        FlushPreferences();
        coordinator.Create(config);
    }

    /// <summary>
    /// Redraws the preview from the current controls and the model's transcript snapshot. It
    /// restyles the mock frame for the theme and rebuilds every language card from scratch on each
    /// call. It returns early until Initialize has supplied a coordinator.
    /// </summary>
    internal void RefreshPreview()
    {
        if (coordinator is null) return;
        sizeValue.Text = selectedLayout == 0
            ? "—"
            : PresentationFontScale.Label(sizeSlider.Value, selectedLayout, selectedLayout > 1);
        var minimum = PresentationFontScale.MinimumFor(selectedLayout, selectedLayout > 1);
        // Maps the slider onto preview font sizes from 9 to 16 by its position between the mode's
        // minimum and PresentationFontScale.Maximum. For example, with a minimum of 0.8, a maximum
        // of 2 and a value of 1.4, the position is 0.5 and the size is 12.5. The clamp keeps the
        // size within 9–16.
        var fontSize = 9 + 7 * Math.Clamp(
            (sizeSlider.Value - minimum) / (PresentationFontScale.Maximum - minimum), 0d, 1d);
        var customTheme = themeBox.SelectedIndex == 2;
        // Custom counts as dark here. Where a colour has no custom branch, as with the idle status
        // colour below, the custom theme uses the dark-theme value.
        var dark = themeBox.SelectedIndex != 1;
        // The custom theme uses only the two picked colours: the background, and the text colour
        // for text, borders, brand and muted captions alike.
        var background = customTheme ? OpaqueHex(backgroundPicker.Color)
            : dark ? "#0B182D" : "#FFFFFF";
        var text = customTheme ? OpaqueHex(textPicker.Color)
            : dark ? "#F1F7FF" : "#102345";
        previewSurface.Background = Brush.Parse(background);
        previewSurface.BorderBrush = Brush.Parse(customTheme
            ? text : dark ? "#275D8D" : "#B8D8F6");
        previewBrand.Foreground = Brush.Parse(customTheme
            ? text : dark ? "#46D9EC" : "#0878F9");
        var primary = Brush.Parse(text);
        var muted = Brush.Parse(customTheme ? text : dark ? "#A8BEDA" : "#60708D");
        previewMode.Foreground = Brush.Parse(customTheme
            ? text : dark ? "#4DE5E6" : "#0878F9");
        var transcript = coordinator.Model.PresentationTranscriptSnapshot;
        // Mode 0 shows a no-output notice, modes 2–4 add the upper-cased arrangement label, and
        // every other value is treated as the single-language text.
        previewMode.Text = selectedLayout switch
        {
            0 => "CHƯA CÓ ĐẦU RA",
            >= 2 and <= 4 => $"{selectedLayout} NGÔN NGỮ · {PresentationCardArrangement.Label(CurrentArrangement).ToUpperInvariant()}",
            _ => "1 NGÔN NGỮ"
        };
        previewStatus.Text = transcript.State switch
        {
            SessionState.Running => "● TRỰC TIẾP",
            SessionState.Pausing or SessionState.Paused => "● TẠM DỪNG",
            SessionState.Reconnecting => "● MẤT KẾT NỐI",
            _ => "● CHỜ PHIÊN"
        };
        previewStatus.Foreground = Brush.Parse(transcript.State switch
        {
            SessionState.Running => "#16C892",
            SessionState.Reconnecting => "#E74B62",
            _ => dark ? "#A8BEDA" : "#60708D"
        });
        // Only the last returned sentence is shown in the source row. While nothing has been
        // returned, a waiting message is shown instead.
        var preparedSource = PresentationContent.RecentSentences(
            transcript, "", true, 1);
        previewSourceFlag.Language = coordinator.Model.SourceLanguage;
        previewSource.Foreground = primary;
        previewSourceBorder.IsVisible = sourceBox.IsChecked == true;
        previewSourceBorder.Background = Brush.Parse(customTheme
            ? background : dark ? "#102747" : "#F1F7FE");
        previewSourceBorder.BorderBrush = Brush.Parse(customTheme
            ? text : dark ? "#28557F" : "#C2DDF8");
        previewSource.Text = sourceBox.IsChecked == true
            ? "Nguồn: " + coordinator.Model.SourceLanguage + "\n" +
              (preparedSource.Count > 0 ? preparedSource[^1] : "Đang chờ văn bản nguồn…")
            : "";
        previewSource.FontSize = fontSize + 1;

        // The card grid is cleared and rebuilt on each refresh, with star columns and auto-height
        // rows taken from the plan for the current mode and arrangement.
        previewCards.Children.Clear();
        previewCards.ColumnDefinitions.Clear();
        previewCards.RowDefinitions.Clear();
        var plan = PresentationCardArrangement.Describe(selectedLayout, CurrentArrangement);
        for (var index = 0; index < plan.Columns; index++)
            previewCards.ColumnDefinitions.Add(new(GridLength.Star));
        for (var index = 0; index < plan.Rows; index++)
            previewCards.RowDefinitions.Add(new(GridLength.Auto));
        var cardIndex = 0;
        // Cards follow the display order of the checked tiles and stop at the mode's count.
        // cardIndex picks the matching plan cell for each card.
        foreach (var code in languageOptions.Children.OfType<ToggleButton>()
            .Where(check => check.IsChecked == true).Select(check => check.Tag as string)
            .Where(code => code is not null).Take(selectedLayout).Cast<string>())
        {
            var route = coordinator.Model.Routes.FirstOrDefault(item => item.LanguageCode == code);
            // Requests one more sentence than the sentence combo index. For example, index 3 asks
            // for up to 4 sentences.
            var preparedPreview = PresentationContent.RecentSentences(
                transcript, code, false, Math.Max(0, sentenceBox.SelectedIndex) + 1);
            var stack = new StackPanel { Spacing = 3 };
            var heading = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new LanguageFlag { Language = code, Width = 17, Height = 13 },
                    new TextBlock
                    {
                        Text = route?.Language ?? code,
                        FontSize = 9,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = primary,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                }
            };
            stack.Children.Add(heading);
            var fullSubtitles = fullSubtitlesBox.IsChecked == true;
            // With history on, every sentence except the newest goes to the history panel and the
            // newest becomes the caption. With one sentence or none, the history shows its empty
            // message. With history off, all sentences are joined into one caption.
            var previousSentences = historyBox.IsChecked == true
                ? preparedPreview.Count <= 1
                    ? "Chưa có câu nào."
                    : string.Join("\n", preparedPreview.Take(preparedPreview.Count - 1))
                : "";
            // Full-subtitle mode takes the caption from a new PresentationFullSubtitles built on
            // each refresh, rather than from the recent-sentence list.
            var captionText = fullSubtitles
                ? new PresentationFullSubtitles().Update(transcript, code, false)
                : historyBox.IsChecked == true && preparedPreview.Count > 0
                    ? preparedPreview[^1]
                    : preparedPreview.Count > 0
                        ? string.Join(" ", preparedPreview)
                        : "Đang chờ bản dịch…";
            var caption = new TextBlock
            {
                Text = captionText,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
                FontSize = fontSize
            };
            if (string.IsNullOrWhiteSpace(caption.Text)) caption.Text = "Đang chờ bản dịch…";
            AutomationProperties.SetAutomationId(caption, "PresentationPreviewCaption");
            Control captionView = caption;
            if (fullSubtitlesBox.IsChecked == true)
            {
                // Full subtitles are capped at 100 high inside a scroller. Scrolling to the end on
                // every size change keeps the newest text in view as the content grows.
                var scroll = new ScrollViewer
                {
                    Content = caption,
                    MaxHeight = 100,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility
                        .Disabled,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility
                        .Auto
                };
                scroll.SizeChanged += (_, _) => scroll.ScrollToEnd();
                captionView = scroll;
            }
            stack.Children.Add(captionView);
            var body = new Border
            {
                Child = stack,
                Background = Brush.Parse(customTheme
                    ? background : dark ? "#102747" : "#F1F7FE"),
                BorderBrush = Brush.Parse(customTheme
                    ? text : dark ? "#28557F" : "#C2DDF8"),
                BorderThickness = new(1),
                CornerRadius = new(5),
                Padding = new(5.4),
                MinHeight = selectedLayout == 4 ? 58.5 : 45
            };
            Control card = body;
            if (historyBox.IsChecked == true)
            {
                var history = new Border
                {
                    Background = body.Background,
                    BorderBrush = body.BorderBrush,
                    BorderThickness = new(1),
                    CornerRadius = new(5),
                    Padding = new(5),
                    Child = new TextBlock
                    {
                        Text = "Lịch sử\n" + previousSentences,
                        Foreground = muted,
                        FontSize = 9,
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                // This local shadows the field and is true only in the one-language mode, so in
                // modes 2–4 history always sits below the caption. Side by side also applies only
                // in mode 1 and only when the arrangement is not Vertical. For example, with mode
                // 1, a non-vertical arrangement and history first, the columns are "*,2*" with
                // history in column 0 and the caption in column 1.
                var historyFirst = selectedLayout == 1 && this.historyFirst;
                var sideBySide = selectedLayout == 1 &&
                    CurrentArrangement != PresentationArrangement.Vertical;
                var pair = new Grid
                {
                    ColumnSpacing = 5,
                    RowSpacing = 5,
                    ColumnDefinitions = new(
                        !sideBySide ? "*" : historyFirst ? "*,2*" : "2*,*"),
                    RowDefinitions = new(sideBySide ? "Auto" : "Auto,Auto")
                };
                Grid.SetRow(body, !sideBySide && historyFirst ? 1 : 0);
                Grid.SetColumn(body, sideBySide && historyFirst ? 1 : 0);
                if (sideBySide) Grid.SetColumn(history, historyFirst ? 0 : 1);
                else Grid.SetRow(history, historyFirst ? 0 : 1);
                pair.Children.Add(body);
                pair.Children.Add(history);
                PresentationCardArrangement.Place(pair, plan.Cells[cardIndex]);
                previewCards.Children.Add(pair);
            }
            else
            {
                PresentationCardArrangement.Place(body, plan.Cells[cardIndex]); previewCards.Children.Add(body);
            }
            cardIndex++;
        }
    }

    /// <summary>
    /// Formats the colour as #RRGGBB and drops alpha. For example, R 8, G 24, B 45 gives "#08182D",
    /// the format ResetForm's defaults use.
    /// </summary>
    static string OpaqueHex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Adds a focusable grip to column 0 of the tile and wires pointer and keyboard reordering to
    /// it. Pressing with the left button records the tile, pointer and start point and captures the
    /// pointer, so move and release events keep reaching the grip when the pointer leaves it.
    /// Handling the press also keeps it from reaching the ToggleButton, so grabbing the grip does
    /// not toggle the tile.
    /// </summary>
    void AttachLanguageDrag(ToggleButton tile, Grid content)
    {
        var grip = new Border
        {
            Child = new TextBlock
            {
                Text = "⠿", FontSize = 17, Foreground = Brush.Parse("#60708D")
            },
            Width = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new(Avalonia.Input.StandardCursorType.SizeAll),
            Focusable = true
        };
        Grid.SetRowSpan(grip, 2);
        content.Children.Add(grip);
        AutomationProperties.SetAutomationId(grip,
            "PresentationLanguageDrag" + tile.Tag);
        AutomationProperties.SetName(grip, "Kéo sắp xếp ngôn ngữ");
        ToolTip.SetTip(grip, "Kéo để đổi vị trí; Alt + phím mũi tên để di chuyển");
        grip.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            CancelLanguageDrag();
            draggedLanguage = tile;
            languagePointer = args.Pointer;
            dragOrigin = args.GetPosition(languageOptions);
            args.Pointer.Capture(grip);
            args.Handled = true;
        };
        grip.PointerMoved += (_, args) =>
        {
            if (draggedLanguage is null || languagePointer != args.Pointer) return;
            var point = args.GetPosition(languageOptions);
            var delta = point - dragOrigin;
            // Squared distance under 25 means the pointer has moved less than 5 pixels, so nothing
            // happens yet. For example, a move of (3, 4) is exactly 25 and starts the drag. Once
            // started, the dragged tile is faded and only the current drop candidate is
            // half-dimmed.
            if (!languageDragStarted && delta.X * delta.X + delta.Y * delta.Y < 25) return;
            languageDragStarted = true;
            draggedLanguage.Opacity = .55;
            if (dropLanguage is not null) dropLanguage.Opacity = 1;
            dropLanguage = HitLanguage(point);
            if (dropLanguage is not null && dropLanguage != draggedLanguage)
                dropLanguage.Opacity = .75;
            args.Handled = true;
        };
        grip.PointerReleased += (_, args) =>
        {
            if (languagePointer != args.Pointer) return;
            var source = draggedLanguage;
            // A drop target is looked up only if the drag had started, so a press and release
            // without movement never reorders. Cancel runs before the move to restore opacities
            // and release capture.
            var target = languageDragStarted
                ? HitLanguage(args.GetPosition(languageOptions)) : null;
            CancelLanguageDrag();
            if (source is not null && target is not null && source != target)
                MoveLanguage(source, target);
            args.Handled = true;
        };
        // Lost capture, for example from another control or a window change, abandons the drag.
        grip.PointerCaptureLost += (_, _) => CancelLanguageDrag();
        grip.KeyDown += (_, args) =>
        {
            if (args.Key == Avalonia.Input.Key.Escape)
            {
                CancelLanguageDrag();
                args.Handled = true;
                return;
            }
            // Alt with Left or Up moves the tile one place earlier, and Alt with Right or Down one
            // place later. A move past either end is ignored but the key is still marked handled.
            if (!args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt) ||
                args.Key is not (Avalonia.Input.Key.Left or Avalonia.Input.Key.Right
                    or Avalonia.Input.Key.Up or Avalonia.Input.Key.Down)) return;
            var visible = languageOptions.Children.OfType<ToggleButton>().ToArray();
            var index = Array.IndexOf(visible, tile);
            var target = index + (args.Key is Avalonia.Input.Key.Left
                or Avalonia.Input.Key.Up ? -1 : 1);
            if (target >= 0 && target < visible.Length) MoveLanguage(tile, visible[target]);
            args.Handled = true;
        };
    }

    /// <summary>
    /// Tile bounds are in the coordinates of their parent, languageOptions, which is the same space
    /// the drag handlers measure points in. The first tile that contains the point wins.
    /// </summary>
    ToggleButton? HitLanguage(Avalonia.Point point) =>
        languageOptions.Children.OfType<ToggleButton>()
            .FirstOrDefault(tile => tile.Bounds.Contains(point));

    /// <summary>
    /// State is cleared before capture is released, so the capture-lost event this raises calls
    /// back into an already cleared drag and has nothing left to undo.
    /// </summary>
    internal void CancelLanguageDrag()
    {
        if (draggedLanguage is not null) draggedLanguage.Opacity = 1;
        if (dropLanguage is not null) dropLanguage.Opacity = 1;
        var pointer = languagePointer;
        draggedLanguage = dropLanguage = null;
        languagePointer = null;
        languageDragStarted = false;
        pointer?.Capture(null);
    }

    /// <summary>
    /// Removes the source tile and reinserts it at the target's old index, so a tile moved forward
    /// lands after the target and one moved backward lands before it. For example, in A B C D,
    /// moving A onto C gives B C A D, and moving D onto B gives A D B C. The order list is then
    /// rebuilt with visible codes first and hidden codes after them in their previous order.
    /// Checked states do not change, but preview cards follow the new order.
    /// </summary>
    void MoveLanguage(ToggleButton source, ToggleButton target)
    {
        var from = languageOptions.Children.IndexOf(source);
        var to = languageOptions.Children.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        languageOptions.Children.RemoveAt(from);
        languageOptions.Children.Insert(to, source);
        var visible = languageOptions.Children.OfType<ToggleButton>()
            .Select(tile => (string)tile.Tag!).ToArray();
        var hidden = languageOrder.Where(code =>
            !visible.Contains(code, StringComparer.OrdinalIgnoreCase)).ToArray();
        languageOrder.Clear();
        languageOrder.AddRange(visible);
        languageOrder.AddRange(hidden);
        RefreshPreview();
        QueueSavePreferences();
    }
}
