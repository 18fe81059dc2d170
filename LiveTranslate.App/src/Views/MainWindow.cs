/*
 * Part of the main window that drives the domain configuration tabs and builds a few small bound
 * controls. The two tab helpers share one lookup: find a button by name inside
 * DomainConfigurationModal, and use the "Compact"-prefixed twin when the first one is not
 * effectively visible. One helper sends a simulated mouse press and release, the other keyboard
 * focus plus Space. Both then wait and throw InvalidOperationException unless the view model's
 * SelectedDomainSection and the button's "active" class match. The static builders return layouts
 * whose text and icon kind come from bindings on the data context.
 */
#pragma warning disable 1591

namespace LiveTranslate.App.Views
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.VisualTree;
    using LiveTranslate.App.Controls;
    using LiveTranslate.App.ViewModels;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clicks a domain tab with a simulated mouse press and release and checks the resulting state.
        /// </summary>
        private async Task ClickDomainTabAsync(MainViewModel vm, string buttonName, int section)
        {
            var buttons = DomainConfigurationModal.GetVisualDescendants().OfType<Button>();
            // Single throws when zero or several descendants carry the name, so each name must be
            // unique in the modal.
            var button = buttons.Single(item => item.Name == buttonName);
            if (!button.IsEffectivelyVisible)
            {
                button = buttons.Single(item => item.Name == "Compact" + buttonName);
            }

            // The button's center in its own coordinates, e.g. a 120×32 button gives (60, 16).
            var center = new Point(button.Bounds.Width / 2d, button.Bounds.Height / 2d);
            var hitVisual = button.InputHitTest(center) as Visual;
            var hitElement = hitVisual as InputElement;
            // Because && binds tighter than ||, this fails when nothing input-capable is hit, or
            // when the hit visual is neither the button nor inside it, e.g. an overlay covering
            // it.
            if (hitElement == null || !ReferenceEquals(hitVisual, button) && !hitVisual.GetVisualAncestors().Contains(button))
            {
                throw new InvalidOperationException("Tab " + buttonName + " không nhận hit test ở giữa nút.");
            }

            // The window-relative point goes into the event args; .Value throws if the button
            // cannot be mapped to this window.
            var windowPoint = button.TranslatePoint(center, this).Value;
            // One pointer instance is shared by press and release so they form a single gesture;
            // it is disposed when the method ends.
            using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);

            // Raising on the hit element, not on the button, lets the events bubble up to the
            // button the way real input would. Timestamps 1 and 2 keep the press before the
            // release.
            hitElement.RaiseEvent(new PointerPressedEventArgs(
                hitVisual,
                pointer,
                this,
                windowPoint,
                1ul,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
                KeyModifiers.None,
                1));
            hitElement.RaiseEvent(new PointerReleasedEventArgs(
                hitVisual,
                pointer,
                this,
                windowPoint,
                2ul,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
                KeyModifiers.None,
                MouseButton.Left));

            // A fixed 100 ms wait comes before the checks; any update that takes longer would make
            // them fail.
            await Task.Delay(100);

            if (vm.SelectedDomainSection != section || !button.Classes.Contains("active"))
            {
                throw new InvalidOperationException("Tab " + buttonName + " không đổi nội dung khi nhấn chuột mô phỏng.");
            }

            var content = DomainConfigurationModal.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .Single(item => item.Name == "DomainSectionContent");
            // Allows up to 1 pixel of leftover vertical scroll. More means the content kept the
            // previous tab's offset.
            if (content.Offset.Y > 1d)
            {
                throw new InvalidOperationException("Tab " + buttonName + " giữ vị trí cuộn từ tab trước.");
            }
        }

        /// <summary>
        /// Focuses a domain tab, presses the space key on it and checks the resulting state.
        /// </summary>
        private async Task PressDomainTabAsync(MainViewModel vm, string buttonName, int section)
        {
            var buttons = DomainConfigurationModal.GetVisualDescendants().OfType<Button>();
            var button = buttons.Single(item => item.Name == buttonName);
            if (!button.IsEffectivelyVisible)
            {
                button = buttons.Single(item => item.Name == "Compact" + buttonName);
            }

            // Focus comes first so the key events target a focused button; both KeyDown and KeyUp
            // are raised for Space.
            button.Focus();
            button.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space });
            button.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Space });

            await Task.Delay(100);

            // Unlike the click helper, this path does not check the scroll offset.
            if (vm.SelectedDomainSection != section || !button.Classes.Contains("active"))
            {
                throw new InvalidOperationException("Tab " + buttonName + " chưa chọn nội dung và trạng thái active.");
            }
        }

        /// <summary>
        /// Item layout for an information notice.
        /// </summary>
        private static Control BuildInfoNoticeItem()
        {
            // The fixed 16.8 first column is slightly wider than the 15.4 icon. The star column
            // takes the rest, so long text wraps beside the icon.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16.8,*"),
                ColumnSpacing = 7d
            };

            var icon = new LineIcon
            {
                Kind = "info",
                Width = 15.4,
                Height = 15.4,
                Stroke = new ImmutableSolidColorBrush(0xFFAA6500u)
            };
            grid.Children.Add(icon);

            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14d
            };
            Grid.SetColumn(text, 1);
            // Binding "." shows the item's data context itself, so each notice item is its own
            // text.
            text.Bind(TextBlock.TextProperty, new Binding("."));
            grid.Children.Add(text);

            // The border's bottom margin of 5.6 spaces stacked notices apart.
            return new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFFF5E7u),
                CornerRadius = new CornerRadius(5.6, 5.6, 5.6, 5.6),
                Padding = new Thickness(7.56, 7.56, 7.56, 7.56),
                Margin = new Thickness(0d, 0d, 0d, 5.6),
                Child = grid
            };
        }

        /// <summary>
        /// Layout for the compact section header with icon, title and summary.
        /// </summary>
        private static Control BuildCompactSectionHeader()
        {
            // The Auto first column sizes to the 18-pixel icon; the 12-pixel spacing separates it
            // from the text panel.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12d,
                Margin = new Thickness(0d, 0d, 0d, 18d)
            };

            var icon = new LineIcon
            {
                Width = 18d,
                Height = 18d,
                Stroke = new ImmutableSolidColorBrush(0xFF0878F9u),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 3d, 0d, 0d)
            };
            // The icon kind is bound rather than fixed as in the info notice, so the header icon
            // follows CompactKind.
            icon.Bind(LineIcon.KindProperty, new Binding("CompactKind"));
            grid.Children.Add(icon);

            var panel = new StackPanel
            {
                Spacing = 5d
            };
            Grid.SetColumn(panel, 1);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("CompactSectionTitle"));
            panel.Children.Add(title);

            var summary = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF62738Au),
                FontSize = 13d,
                TextWrapping = TextWrapping.Wrap
            };
            // The summary shares the panel with the title, 5 pixels below it, and wraps within the
            // star column.
            summary.Bind(TextBlock.TextProperty, new Binding("CompactSectionSummary"));
            panel.Children.Add(summary);

            grid.Children.Add(panel);
            return grid;
        }

        /// <summary>
        /// Layout for the native shortcut display text.
        /// </summary>
        private static Control BuildNativeShortcutText()
        {
            var text = new TextBlock();
            // The text follows NativeShortcutDisplay on whatever data context the returned block
            // receives.
            text.Bind(TextBlock.TextProperty, new Binding("NativeShortcutDisplay"));
            return text;
        }
    }
}
