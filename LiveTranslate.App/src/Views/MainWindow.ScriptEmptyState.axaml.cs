/*
 * Builds, in code rather than markup, the controls MainWindow shows for an empty script list: a
 * title and description bound to the item's own data, plus an optional Chrome extensions help
 * block. Item-level values come from the data context the built control inherits. The copy command
 * and tutorial text come from the enclosing Window's DataContext instead, so the help block only
 * gets those values once it sits in a visual tree under a Window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static because it reads no window state; it returns a fresh panel on each call, so one
    /// instance is never shared between hosts.
    /// </summary>
    private static Control BuildItemsPanel()
    {
        // The 16-unit spacing is wider than the 4 used inside the empty-state panel.
        return new StackPanel { Spacing = 16 };
    }

    /// <summary>
    /// Each FindResource call runs once while the tree is built, so later changes to those
    /// resources do not reach these controls. Each key must resolve to a boxed double; otherwise
    /// the cast throws at construction.
    /// </summary>
    private Control BuildScriptEmptyState()
    {
        // Each call creates a new control tree, so several hosts can each hold their own copy.
        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    // Paths with no RelativeSource, such as Title, Description and
                    // IsChromeExtensionHelpVisible, resolve against the inherited data context.
                    // The whole help panel hides when IsChromeExtensionHelpVisible is false.
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
                    FontWeight = FontWeight.Bold,
                    FontSize = (double)this.FindResource("UiBodyFontSize")!,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Description"),
                    FontSize = (double)this.FindResource("UiBodyFontSize")!,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                },
                new StackPanel
                {
                    Spacing = 4,
                    [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsChromeExtensionHelpVisible"),
                    Children =
                    {
                        new Button
                        {
                            // The command binding climbs to the nearest Window ancestor and reads
                            // CopyChromeExtensionsAddressCommand from its DataContext, so the
                            // command is shared by the window rather than owned by the item. The
                            // automation name and tooltip are fixed Vietnamese strings.
                            Name = "CopyChromeExtensionsAddressButton",
                            Classes = { "outline" },
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Padding = new Avalonia.Thickness(10, 6),
                            [!Button.CommandProperty] = new Avalonia.Data.Binding(
                                "DataContext.CopyChromeExtensionsAddressCommand")
                            {
                                RelativeSource = new Avalonia.Data.RelativeSource(
                                    Avalonia.Data.RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Window)
                                }
                            },
                            [Avalonia.Automation.AutomationProperties.NameProperty] = "Sao chép chrome://extensions",
                            [ToolTip.TipProperty] = "Sao chép địa chỉ để dán vào thanh địa chỉ Chrome",
                            Content = new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The visible label is a fixed literal with no binding, so
                                        // it does not change with view-model state. The tutorial
                                        // text below follows the same Window-ancestor pattern for
                                        // both its text and its visibility.
                                        Text = "chrome://extensions",
                                        FontSize = (double)this.FindResource("UiBodyFontSize")!
                                    },
                                    new LineIcon { Kind = "copy", Width = 16, Height = 16 }
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Avalonia.Data.Binding(
                                "DataContext.CopyChromeExtensionsTutorialText")
                            {
                                RelativeSource = new Avalonia.Data.RelativeSource(
                                    Avalonia.Data.RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Window)
                                }
                            },
                            [!Avalonia.Visual.IsVisibleProperty] = new Avalonia.Data.Binding(
                                "DataContext.IsChromeExtensionTutorialVisible")
                            {
                                RelativeSource = new Avalonia.Data.RelativeSource(
                                    Avalonia.Data.RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Window)
                                }
                            },
                            FontSize = (double)this.FindResource("UiDescriptionFontSize")!,
                            Foreground = new SolidColorBrush(Color.Parse("#526783")),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                }
            }
        };
    }
}
