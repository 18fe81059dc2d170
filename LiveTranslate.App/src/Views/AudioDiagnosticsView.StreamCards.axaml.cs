/*
 * Builds the stream-status card used as a data template in the audio diagnostics view, in code
 * rather than markup. Each card is a bordered vertical stack: a header with the stream name,
 * detail text and a status pill, a two-column grid of timing and playback metrics, and a warning
 * strip. Nearly every value comes from a binding whose string path is resolved against the item's
 * DataContext, so renaming a view-model property is not caught by the compiler. The helpers below
 * place label/value TextBlocks into small three-row grids.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class AudioDiagnosticsView : UserControl
{
    /// <summary>
    /// Static immutable brushes, so one instance can serve every card the template creates.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF576D8D);
    private static readonly IBrush WarningBrush = new ImmutableSolidColorBrush(0xFFA56808);

    /// <summary>
    /// FuncDataTemplate&lt;object&gt; matches any item, and the lambda ignores both the item and
    /// the name scope, so each call builds a new, unshared control tree.
    /// </summary>
    internal static IDataTemplate StreamCardTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildStreamCard());

    private static Control BuildStreamCard()
    {
        // "*,Auto" lets the titles take the leftover width while the status pill in column 1 sizes
        // to its content.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };

        var titles = new StackPanel();
        titles.Children.Add(WithBinding(new TextBlock { FontWeight = FontWeight.Bold }, TextBlock.TextProperty, "DisplayName"));
        titles.Children.Add(WithBinding(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush }, TextBlock.TextProperty, "Detail"));
        header.Children.Add(titles);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var statusIcon = new LineIcon { Width = 13, Height = 13 };
        // The icon and the status text both bind StatusForeground, so they are always drawn in the
        // same colour.
        WithBinding(statusIcon, LineIcon.KindProperty, "StatusIcon");
        WithBinding(statusIcon, LineIcon.StrokeProperty, "StatusForeground");
        statusRow.Children.Add(statusIcon);
        var statusText = new TextBlock { FontWeight = FontWeight.SemiBold };
        WithBinding(statusText, TextBlock.TextProperty, "StatusText");
        WithBinding(statusText, TextBlock.ForegroundProperty, "StatusForeground");
        statusRow.Children.Add(statusText);

        var status = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 4),
            VerticalAlignment = VerticalAlignment.Top,
            Child = statusRow
        };
        // Column 1 puts the pill at the right edge of the header.
        Grid.SetColumn(status, 1);
        WithBinding(status, Border.BackgroundProperty, "StatusBackground");
        header.Children.Add(status);

        // Two equal star columns: timing metrics on the left, playback metrics on the right.
        var metrics = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };

        var timing = CreateMetricGrid();
        timing.Children.Add(Label("Hàng đợi", 0));
        timing.Children.Add(Value("QueueText", 0));
        var latencyLabel = Label("Độ trễ hệ thống ước tính", 1);
        latencyLabel.TextWrapping = TextWrapping.Wrap;
        timing.Children.Add(latencyLabel);
        timing.Children.Add(Value("EstimatedLatencyText", 1));
        var jitterLabel = Label("Biến thiên latency", 2);
        jitterLabel.TextWrapping = TextWrapping.Wrap;
        timing.Children.Add(jitterLabel);
        // The jitter value also binds a tooltip, so longer detail can sit there while the cell
        // shows only short text.
        var jitterValue = Value("LatencyJitterText", 2);
        WithBinding(jitterValue, ToolTip.TipProperty, "LatencyJitterTooltip");
        jitterValue.TextWrapping = TextWrapping.Wrap;
        // Wrapping plus MaxWidth 120 stops long text from widening the Auto value column and
        // squeezing the label column.
        jitterValue.MaxWidth = 120;
        timing.Children.Add(jitterValue);
        metrics.Children.Add(timing);

        var playback = CreateMetricGrid();
        Grid.SetColumn(playback, 1);
        playback.Children.Add(Label("Clock drift", 0));
        var driftValue = Value("ClockDriftText", 0);
        // A fixed tooltip string, not a binding; it is the same on every card.
        ToolTip.SetTip(driftValue, "Độ lệch tốc độ đồng hồ phát so với đồng hồ máy tính, tính bằng ppm. Đây là giá trị ước tính; lệch đều chưa có nghĩa loa phát không ổn định hoặc khử vọng bị lỗi.");
        playback.Children.Add(driftValue);
        var underrunLabel = Label("Underrun", 1);
        ToolTip.SetTip(underrunLabel, "Số lần chèn silence có thể bao gồm khoảng nghỉ giữa câu; không phải mọi lần đều là lỗi.");
        playback.Children.Add(underrunLabel);
        playback.Children.Add(Value("UnderrunText", 1));
        var referenceLabel = Label("Render reference", 2);
        referenceLabel.TextWrapping = TextWrapping.Wrap;
        playback.Children.Add(referenceLabel);
        var referenceValue = Value("RenderReferenceText", 2);
        referenceValue.TextWrapping = TextWrapping.Wrap;
        referenceValue.MaxWidth = 120;
        playback.Children.Add(referenceValue);
        metrics.Children.Add(playback);

        // The divider sits in column 0 by default and is right-aligned; the -8 right margin pushes
        // it 8 units into the 16-unit column spacing, which is halfway between the two metric
        // groups.
        metrics.Children.Add(new Border
        {
            Width = 1,
            Background = new ImmutableSolidColorBrush(0xFFE4EDFF),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, -8, 0)
        });

        var warningLayout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        warningLayout.Children.Add(new LineIcon { Kind = "warning", Width = 14, Height = 14, Stroke = WarningBrush });
        var warningText = new TextBlock { Foreground = WarningBrush, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(warningText, 1);
        WithBinding(warningText, TextBlock.TextProperty, "WarningText");
        warningLayout.Children.Add(warningText);

        var warning = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFF3DC),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 4),
            Child = warningLayout
        };
        // The whole strip, icon included, is hidden unless HasWarning is true.
        WithBinding(warning, Visual.IsVisibleProperty, "HasWarning");
        WithBinding(warning, ToolTip.TipProperty, "WarningTooltip");

        // The order of children sets the vertical order: header, then metrics, then warning.
        var content = new StackPanel { Spacing = 0 };
        content.Children.Add(header);
        content.Children.Add(metrics);
        content.Children.Add(warning);

        return new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFDDE8F3),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(5),
            Margin = new Thickness(0, 2),
            Child = content
        };
    }

    /// <summary>
    /// Label column "*" and value column Auto, with three Auto rows, one per metric; callers pass
    /// row indexes 0 to 2.
    /// </summary>
    private static Grid CreateMetricGrid() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        RowSpacing = 2,
        ColumnSpacing = 8
    };

    /// <summary>
    /// Only the row is set, so labels stay in the default column 0.
    /// </summary>
    private static TextBlock Label(string text, int row)
    {
        var label = new TextBlock { Text = text, Foreground = MutedBrush };
        Grid.SetRow(label, row);
        return label;
    }

    /// <summary>
    /// Places the value in column 1 of the given row and binds its Text to the given path.
    /// </summary>
    private static TextBlock Value(string path, int row)
    {
        var value = new TextBlock();
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        return WithBinding(value, TextBlock.TextProperty, path);
    }

    /// <summary>
    /// Returns the target so a call can sit inline inside Children.Add; the Binding carries only a
    /// path, so it resolves against the control's DataContext.
    /// </summary>
    private static T WithBinding<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject
    {
        target.Bind(property, new Binding(path));
        return target;
    }
}
