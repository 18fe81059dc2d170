/*
 * Builds, in code rather than markup, the two kinds of card the main window shows: a segment card
 * setting source text beside an editable translation, and a pink warning card with an info icon
 * next to wrapped text. Both methods are static and return a new Border on each call, so no
 * controls are shared between cards. Their text comes from compiled bindings that resolve against
 * whatever DataContext the caller gives the card, since neither method sets one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The grid splits into two equal star columns. The left stack holds a heading formatted as
    /// "Đoạn #{0}", the body text, and a muted line whose visibility has its own binding. The right
    /// stack holds a header row and a TwoWay TextBox, so edits flow back to the bound value.
    /// </summary>
    private static Border BuildSegmentCard(ScriptTranslationRow segment)
    {
        // Only the bottom edge of the border is drawn, so cards stacked in a list read as rows
        // split by thin lines.
        var card = new Border
        {
            BorderBrush = Brush.Parse("#FFDDE7F2"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2.7, 7.2, 2.7, 7.2),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1*,1*"),
                ColumnSpacing = 10,
                Children =
                {
                    new StackPanel { Spacing = 4, Children = { new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension { StringFormat = "Đoạn #{0}" }, FontWeight = FontWeight.SemiBold }, new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), TextWrapping = Avalonia.Media.TextWrapping.Wrap }, new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension { StringFormat = "Giá trị cần kiểm tra: {0}" }, [!Visual.IsVisibleProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), Foreground = Brush.Parse("#FF576D8D"), TextWrapping = Avalonia.Media.TextWrapping.Wrap } } },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 4,
                        Children =
                        {
                            new Grid
                            {
                                // The Auto column keeps the muted right-hand label at its natural
                                // width, and the first label takes the rest.
                                ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                Children =
                                {
                                    new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), FontWeight = FontWeight.SemiBold },
                                    new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), Foreground = Brush.Parse("#FF576D8D") }
                                }
                            },
                            new TextBox { [!TextBox.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension { Mode = Avalonia.Data.BindingMode.TwoWay }, AcceptsReturn = true, MinHeight = 54, TextWrapping = Avalonia.Media.TextWrapping.Wrap, PlaceholderText = "Chưa có bản dịch" }
                        }
                    }
                }
            }
        };
        return card;
    }

    /// <summary>
    /// Takes no data, so the card's DataContext must supply the message text for the right-hand
    /// TextBlock.
    /// </summary>
    private static Border BuildWarningCard()
    {
        // The fixed 16.8 column fits the 15.4-wide icon with a little room, and the star column
        // lets the message wrap across the rest. The bottom margin spaces stacked warnings apart.
        return new Border
        {
            Background = Brush.Parse("#FFFFF1F3"),
            CornerRadius = new Avalonia.CornerRadius(5.6),
            Padding = new Thickness(8.82),
            Margin = new Thickness(0, 0, 0, 5.6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("16.8,*"),
                ColumnSpacing = 7,
                Children =
                {
                    new LineIcon { Kind = "info", Width = 15.4, Height = 15.4, Stroke = Brush.Parse("#FFD92344") },
                    new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 }
                }
            }
        };
    }
}
