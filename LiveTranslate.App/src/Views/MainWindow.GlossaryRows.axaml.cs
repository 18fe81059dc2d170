/*
 * Code-built item templates for the main window: one makes a row for the glossary table and one
 * makes an info notice. Each factory returns a new Border holding a Grid. Bindings with no source
 * resolve against the item's own DataContext. Bindings that use FindAncestor with Window resolve
 * against the window's DataContext, so commands and shared colours come from there and not from
 * the item.
 */
#pragma warning disable 1591

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views
{
    public partial class MainWindow : Window
    {
        private partial class ItemTemplates
        {
            /// <summary>
            /// Builds one glossary row. The flag, the language label, the source and target text,
            /// and the domain pill and its colours all bind to properties of the row's item. The
            /// button's command is looked up as DataContext.ViewEditCommand on the ancestor Window,
            /// because the row's own DataContext is the item. The empty Binding on CommandParameter
            /// passes that item itself, so the command knows which entry was clicked.
            /// </summary>
            public static object BuildGlossaryRow(System.IServiceProvider provider)
            {
                // The fixed columns take 75 and 140 px, and the four gaps take 40 px at spacing
                // 10. The rest is split 1.4 : 1.3 : 1.2 among the star columns. For a 900 px row,
                // 900 − 215 − 40 = 645, and 645 / 3.9 ≈ 165.4 per star unit. That gives column 0
                // about 231.5 px, column 1 about 215 px and column 3 about 198.5 px. MinHeight
                // keeps short rows at 63 px even when nothing wraps.
                return new Border()
                {
                    Classes = { "dataTableRow" },
                    MinHeight = 63,
                    Child = new Grid()
                    {
                        ColumnDefinitions = new ColumnDefinitions("1.4*,1.3*,75,1.2*,140"),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new StackPanel()
                            {
                                // This panel sets no Grid.Column, so it sits in column 0 and puts
                                // the flag beside the bold language label.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new LanguageFlag()
                                    {
                                        // The flag's language comes from the item's
                                        // GlossaryPanel_SourceAlpha2 property. Its size is fixed
                                        // at 30 by 22, so every row lines up whatever that value
                                        // is.
                                        [!LanguageFlag.LanguageProperty] = new Binding("GlossaryPanel_SourceAlpha2"),
                                        Width = 30,
                                        Height = 22,
                                    },
                                    new TextBlock()
                                    {
                                        [!TextBlock.TextProperty] = new Binding("GlossaryPanel_LanguagesLabel"),
                                        FontWeight = FontWeight.SemiBold,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                },
                            },
                            new TextBlock()
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("GlossaryPanel_SourceNative"),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new TextBlock()
                            {
                                [Grid.ColumnProperty] = 2,
                                [!TextBlock.TextProperty] = new Binding("GlossaryPanel_TargetText"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Border()
                            {
                                [Grid.ColumnProperty] = 3,
                                [!Border.BackgroundProperty] = new Binding("GlossaryPanel_BackgroundBrush"),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(7.2, 4.5),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Center,
                                Child = new TextBlock()
                                {
                                    [!TextBlock.TextProperty] = new Binding("GlossaryPanel_DomainText"),
                                    [!TextBlock.ForegroundProperty] = new Binding("GlossaryPanel_DomainForeground"),
                                },
                            },
                            new Button()
                            {
                                [Grid.ColumnProperty] = 4,
                                Classes = { "outline" },
                                Content = "Xem / chỉnh sửa",
                                [!Button.CommandProperty] = new Binding("DataContext.ViewEditCommand")
                                {
                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                                },
                                [!Button.CommandParameterProperty] = new Binding(),
                            },
                        },
                    },
                };
            }

            /// <summary>
            /// Builds a notice line for a list whose items are shown as text. The empty Binding on
            /// the TextBlock uses the whole item as its text, and wrapping keeps long messages
            /// inside the available width.
            /// </summary>
            public static object BuildInfoNotice(System.IServiceProvider provider)
            {
                // Background and icon stroke both bind to the window's DataContext through
                // FindAncestor. Every notice therefore shares the same colours, and none depend on
                // the item. The bottom margin of 5.6 spaces consecutive notices apart.
                return new Border()
                {
                    [!Border.BackgroundProperty] = new Binding("DataContext.LogInfoBackground")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                    },
                    CornerRadius = new CornerRadius(5.6),
                    Padding = new Thickness(8.82),
                    Margin = new Thickness(0, 0, 0, 5.6),
                    Child = new Grid()
                    {
                        ColumnDefinitions = new ColumnDefinitions("16.8,*"),
                        ColumnSpacing = 7,
                        Children =
                        {
                            new LineIcon()
                            {
                                // The icon is chosen by the string Kind. It sits in the fixed 16.8
                                // px first column, which is slightly wider than its 15.4 px size.
                                Kind = "info",
                                Width = 15.4,
                                Height = 15.4,
                                [!LineIcon.StrokeProperty] = new Binding("DataContext.LogInfoForeground")
                                {
                                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                                },
                            },
                            new TextBlock()
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding(),
                                TextWrapping = TextWrapping.Wrap,
                                FontSize = 13,
                            },
                        },
                    },
                };
            }
        }
    }
}
