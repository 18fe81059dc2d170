using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using LiveTranslate.App.Controls;

#nullable disable
namespace LiveTranslate.App.Views {
    public partial class TranscriptModalView : UserControl {
        private partial class XamlClosure_26 {
            public static Object Build_4(global::System.IServiceProvider param) {
                XamlIlContext.Context<TranscriptModalView> context = CreateContext(param);
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    ColumnSpacing = 7,
                    Margin = new Thickness(4.2, 2.1, 4.2, 2.1)
                };

                TextBlock timeText = new TextBlock {
                    Foreground = new ImmutableSolidColorBrush(4278683135),
                    FontSize = 13
                };
                BindProperty(context, timeText, TextBlock.TextProperty, XamlIlHelpers.TimestampProperty());
                grid.Children.Add(timeText);

                SelectableTextBlock lineText = new SelectableTextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14
                };
                Grid.SetColumn(lineText, 1);

                Run prefixRun = new Run();
                BindProperty(context, prefixRun, Run.TextProperty, XamlIlHelpers.PrefixProperty());
                lineText.Inlines.Add(prefixRun);

                Run highlightRun = new Run {
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4278222079)
                };
                BindProperty(context, highlightRun, Run.TextProperty, XamlIlHelpers.HighlightProperty());
                lineText.Inlines.Add(highlightRun);

                Run remainderRun = new Run();
                BindProperty(context, remainderRun, Run.TextProperty, XamlIlHelpers.RemainderProperty());
                lineText.Inlines.Add(remainderRun);

                grid.Children.Add(lineText);
                return grid;
            }

            public static Object Build_5(global::System.IServiceProvider param) {
                XamlIlContext.Context<TranscriptModalView> context = CreateContext(param);
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                    },
                    ColumnSpacing = 5.6
                };

                LanguageFlag flag = new LanguageFlag {
                    Width = 18.2,
                    Height = 13.3
                };
                BindProperty(context, flag, LanguageFlag.LanguageProperty, XamlIlHelpers.LanguageProperty());
                grid.Children.Add(flag);

                TextBlock languageText = new TextBlock();
                Grid.SetColumn(languageText, 1);
                BindProperty(context, languageText, TextBlock.TextProperty, XamlIlHelpers.LanguageProperty());
                grid.Children.Add(languageText);

                TextBlock captionText = new TextBlock {
                    FontSize = 12
                };
                Grid.SetColumn(captionText, 2);
                BindProperty(context, captionText, TextBlock.TextProperty, XamlIlHelpers.CaptionProperty());
                captionText.Classes.Add("caption");
                grid.Children.Add(captionText);

                return grid;
            }

            public static Object Build_6(global::System.IServiceProvider param) {
                XamlIlContext.Context<TranscriptModalView> context = CreateContext(param);
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions {
                        new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    },
                    ColumnSpacing = 7,
                    Margin = new Thickness(4.2, 2.1, 4.2, 2.1)
                };

                TextBlock timeText = new TextBlock {
                    Foreground = new ImmutableSolidColorBrush(4278683135),
                    FontSize = 13
                };
                BindProperty(context, timeText, TextBlock.TextProperty, XamlIlHelpers.TimestampProperty());
                grid.Children.Add(timeText);

                SelectableTextBlock lineText = new SelectableTextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14
                };
                Grid.SetColumn(lineText, 1);

                Run prefixRun = new Run();
                BindProperty(context, prefixRun, Run.TextProperty, XamlIlHelpers.PrefixProperty());
                lineText.Inlines.Add(prefixRun);

                Run highlightRun = new Run {
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4278222079)
                };
                BindProperty(context, highlightRun, Run.TextProperty, XamlIlHelpers.HighlightProperty());
                lineText.Inlines.Add(highlightRun);

                Run remainderRun = new Run();
                BindProperty(context, remainderRun, Run.TextProperty, XamlIlHelpers.RemainderProperty());
                lineText.Inlines.Add(remainderRun);

                grid.Children.Add(lineText);
                return grid;
            }

            private static void BindProperty(XamlIlContext.Context<TranscriptModalView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source) {
                var path = new CompiledBindingPathBuilder()
                    .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                context.ProvideTargetProperty = property;
                var binding = new CompiledBindingExtension(path).ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }
        }
    }
}
