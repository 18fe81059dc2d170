/*
 * Builds, in code, the controls for two item templates, a status row and a plain name label, which
 * take all their values from each item's data context through bindings. The row is a bordered
 * three-column grid holding a selection checkbox, the display name and a coloured status badge.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window {
    private partial class ItemTemplates {
        public static object BuildStatusRow(IServiceProvider serviceProvider) {
            // Only the bottom edge has thickness, so stacked rows are split by single lines.
            var row = new Border {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDDE7F2),
                BorderThickness = new Thickness(0, 0, 0, 1),
                MinHeight = 41.4,
                Padding = new Thickness(7.2, 5.4, 7.2, 5.4)
            };
            // With Auto,*,Auto, the checkbox and badge columns size to their content and the name
            // column takes the remaining width.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10
            };
            row.Child = grid;

            var checkBox = new CheckBox {
                VerticalAlignment = VerticalAlignment.Center
            };
            // TwoWay mode makes ticking the box write back to the item's IsSelected instead of
            // only showing it.
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            grid.Children.Add(checkBox);

            var nameText = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            grid.Children.Add(nameText);

            var badge = new Border {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7.2, 3.6, 7.2, 3.6),
                MinWidth = 90,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 2);
            badge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
            grid.Children.Add(badge);

            var statusText = new TextBlock {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
            badge.Child = statusText;

            return row;
        }

        /// <summary>
        /// Binds the same DisplayName as the row, without a checkbox or badge.
        /// </summary>
        public static object BuildNameText(IServiceProvider serviceProvider) {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }
    }
}
