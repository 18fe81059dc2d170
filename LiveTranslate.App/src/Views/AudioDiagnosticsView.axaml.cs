using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class AudioDiagnosticsView : UserControl
{
    public AudioDiagnosticsView()
    {
        InitializeComponent();
    }

    // Row layout for health metrics: label and value in two equal columns.
    internal static readonly FuncDataTemplate<AudioHealthMetricRow> MetricRowTemplate =
        BuildMetricRowTemplate("*,*", new Thickness(0, 2, 0, 2));

    // Compact row layout for health metrics: narrower label column, no vertical margin.
    internal static readonly FuncDataTemplate<AudioHealthMetricRow> CompactMetricRowTemplate =
        BuildMetricRowTemplate("0.8*,1.2*", new Thickness(0));

    /// <summary>
    /// Shared by both row templates so they differ only in column proportions and margin. The
    /// column string uses Grid's star syntax, e.g. "0.8*,1.2*" gives the label 40% and the value
    /// 60% of the width left after spacing.
    /// </summary>
    private static FuncDataTemplate<AudioHealthMetricRow> BuildMetricRowTemplate(string columns, Thickness margin) =>
        new((row, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(columns),
                ColumnSpacing = 12,
                Margin = margin
            };

            var label = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF576D8D),
                TextWrapping = TextWrapping.Wrap
            };
            // Bindings are by path name, resolved against the row's data context, so renaming
            // these properties on AudioHealthMetricRow silently breaks them.
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The detail is bound on both label and value so hovering either column shows it.
            label.Bind(ToolTip.TipProperty, new Binding("Detail"));
            grid.Children.Add(label);

            var value = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            // Without this the value would stack over the label in column 0.
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(ToolTip.TipProperty, new Binding("Detail"));
            grid.Children.Add(value);

            return grid;
        });
}
