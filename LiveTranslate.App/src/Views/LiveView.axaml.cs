/*
 * Lays out the session summary grid side by side or stacked, depending on the view's width and the
 * ShowUsagePanel flag. The constructor, every size change and every change of that flag call
 * UpdateUsagePanel, which rebuilds the grid's rows and columns and moves the usage card, warning
 * banner and source card.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace LiveTranslate.App.Views;

public partial class LiveView : UserControl
{
    private static readonly FuncDataTemplate<object> CaptionItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("CaptionText")
    });

    private static readonly FuncTemplate<Panel?> CaptionItemsPanel = new(() => new UniformGrid
    {
        Columns = 1
    });

    public static readonly global::Avalonia.StyledProperty<bool> ShowUsagePanelProperty = global::Avalonia.AvaloniaProperty.Register<global::LiveTranslate.App.Views.LiveView, bool>("ShowUsagePanel",defaultValue:true);

    public bool ShowUsagePanel
    {
        get => GetValue(ShowUsagePanelProperty);
        set => SetValue(ShowUsagePanelProperty, value);
    }

    public LiveView()
    {
        InitializeComponent(true);
        SizeChanged += (_, _) => UpdateUsagePanel();
        UpdateUsagePanel();
    }

    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // The null check skips changes raised before the named grid exists.
        if (change.Property == ShowUsagePanelProperty && SessionSummaryGrid != null)
        {
            UpdateUsagePanel();
        }
    }

    private void UpdateUsagePanel()
    {
        UsageSummaryCard.IsVisible = ShowUsagePanel;
        // Stacks only when the panel shows and width is known but narrow: width 600 stacks, while
        // width 0, before layout, stays side by side.
        bool stacked = ShowUsagePanel && Bounds.Width > 0 && Bounds.Width < 756;
        // Side by side, a fixed 350 column holds the usage card.
        SessionSummaryGrid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions(ShowUsagePanel && !stacked ? "*,350" : "*");
        SessionSummaryGrid.RowDefinitions = new global::Avalonia.Controls.RowDefinitions(stacked ? "Auto,Auto,Auto" : "Auto,Auto");
        SessionSummaryGrid.ColumnSpacing = stacked ? 0 : 8.4;
        SessionSummaryGrid.RowSpacing = 0;
        UsageSummaryCard.Margin = new global::Avalonia.Thickness(0, stacked ? 8.4 : 0, 0, 0);
        Grid.SetColumn(UsageSummaryCard, stacked ? 0 : 1);
        // Stacked, the card drops to a third row under the other rows.
        Grid.SetRow(UsageSummaryCard, stacked ? 2 : 0);
        Grid.SetColumnSpan(QuickAudioWarningBanner, ShowUsagePanel && !stacked ? 2 : 1);
        // The source card shares the first row with the usage card only when they sit side by
        // side.
        Grid.SetColumnSpan(SourceSummaryCard, ShowUsagePanel && !stacked ? 1 : 2);
    }
}
