/*
 * Builds, in code, the visual tree of one card for a live translation route, and returns its root
 * so it can serve as an item template. Each control reads its content from the card's own
 * DataContext (the route item) through name-based reflection bindings. Commands and some
 * window-level text are instead resolved through WindowBinding, which climbs to the hosting Window
 * and reads from that window's DataContext. The route item itself is passed as the parameter for
 * each command. The card is laid out in three rows: a header, a body with the output audio level
 * and translated text, and a footer with the output device and gain controls.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views
{
    public partial class LiveView : UserControl
    {
        private partial class ItemTemplates
        {
            /// <summary>
            /// Each call creates a fresh, independent tree with its own name scope, so many cards
            /// can exist side by side without clashing names. The serviceProvider argument is not
            /// read. The result is typed as object, and its root is the outer Border.
            /// </summary>
            public static object BuildRouteCard(IServiceProvider serviceProvider)
            {
                // This scope is attached to the card root further down. The two names registered
                // in it, the preview label and the mute button, can then be found from inside this
                // card. The same names in other cards live in their own scopes.
                var nameScope = new NameScope();

                var card = new Border
                {
                    Margin = new Thickness(0, 0, 7, 7),
                };
                card.Classes.Add("surface");
                NameScope.SetNameScope(card, nameScope);
                // Padding comes from a resource observable rather than a one-time lookup, so it
                // follows later changes to the UiDenseCardPadding resource.
                card.Bind(Decorator.PaddingProperty, card.GetResourceObservable("UiDenseCardPadding"));

                // Row 0 (Auto) holds the header and row 2 (Auto) holds the footer. Row 1 (*) holds
                // the body and takes any height left over, which is what the window-supplied
                // MinHeight creates.
                var layout = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    RowSpacing = 5.6,
                };
                // The minimum height is read from the window's DataContext, not from the route
                // item, so every card under the same window shares one value.
                layout.Bind(Layoutable.MinHeightProperty, WindowBinding("LiveRouteCardHeight"));
                card.Child = layout;

                // Header: badge, flag, language pair, rate pill, latency and actions.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("28,29.4,*,Auto,Auto,Auto,Auto,Auto"),
                    ColumnSpacing = 8.4,
                };
                // The header columns are indexed in order: badge 0, flag 1, language pair 2, rate
                // pill 3, latency 4, transcript button 5, swap 6, retry 7. Only column 2 is
                // star-sized, so the pair text absorbs width changes and is trimmed with an
                // ellipsis when space runs short.
                layout.Children.Add(header);

                var badge = new Border
                {
                    Width = 25.2,
                    Height = 25.2,
                    CornerRadius = new CornerRadius(12.6, 12.6, 12.6, 12.6),
                };
                // The accent brush goes through the BadgeGradient converter from application
                // resources. If there is no current Application, the key is missing, or the
                // resource is not an IValueConverter, the converter is null and AccentBrush is
                // used as the background directly.
                badge.Bind(Border.BackgroundProperty, new ReflectionBinding("AccentBrush")
                {
                    Converter = Application.Current?.FindResource("BadgeGradient") as IValueConverter,
                });
                var badgeText = new TextBlock
                {
                    Foreground = new ImmutableSolidColorBrush(4294967295),
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                badgeText.Bind(TextBlock.TextProperty, new ReflectionBinding("RateBadgeText"));
                badge.Child = badgeText;
                header.Children.Add(badge);

                var flag = new LanguageFlag
                {
                    Width = 26.6,
                    Height = 19.6,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The badge never calls Grid.SetColumn, so it stays in the default column 0. The
                // flag must be placed explicitly in column 1.
                Grid.SetColumn(flag, 1);
                flag.Bind(LanguageFlag.LanguageProperty, new ReflectionBinding("Flag"));
                header.Children.Add(flag);

                var pair = new TextBlock
                {
                    FontSize = 12.96,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(pair, 2);
                pair.Bind(TextBlock.TextProperty, new ReflectionBinding("PairText"));
                header.Children.Add(pair);

                var ratePill = new Border
                {
                    CornerRadius = new CornerRadius(12.6, 12.6, 12.6, 12.6),
                    Padding = new Thickness(7, 4.2, 0, 4.2),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(ratePill, 3);
                // Inside the pill, both the dot fill and the rate text foreground bind to
                // RateBrush, so they always share a colour. The pill background comes separately
                // from RateBackground.
                ratePill.Bind(Border.BackgroundProperty, new ReflectionBinding("RateBackground"));
                var rateContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4.9,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var rateDot = new Ellipse
                {
                    Width = 5.6,
                    Height = 5.6,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                rateDot.Bind(Shape.FillProperty, new ReflectionBinding("RateBrush"));
                rateContent.Children.Add(rateDot);
                var rateText = new TextBlock
                {
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                rateText.Bind(TextBlock.TextProperty, new ReflectionBinding("RateText"));
                rateText.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("RateBrush"));
                rateContent.Children.Add(rateText);
                ratePill.Child = rateContent;
                header.Children.Add(ratePill);

                var latency = new TextBlock
                {
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(latency, 4);
                latency.Classes.Add("caption");
                latency.Bind(TextBlock.TextProperty, new ReflectionBinding("ResponseLatencyText"));
                // The latency value comes from the route item, but its tooltip text comes from the
                // window's DataContext, so the description is the same on every card.
                latency.Bind(ToolTip.TipProperty, WindowBinding("LiveResponseLatencyDescription"));
                header.Children.Add(latency);

                var openTranscript = new Button
                {
                    Background = new ImmutableSolidColorBrush(16777215u),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(1.89, 1.89, 1.89, 1.89),
                    Content = new LineIcon
                    {
                        Kind = "eye",
                        Width = 16.8,
                        Height = 16.8,
                    },
                };
                Grid.SetColumn(openTranscript, 5);
                openTranscript.Bind(Button.CommandProperty, WindowBinding("OpenTranscriptCommand"));
                // A ReflectionBinding with no path binds to the DataContext itself. The
                // window-level command therefore receives the route item this card shows, and can
                // tell which route was clicked.
                openTranscript.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                ToolTip.SetTip(openTranscript, "Xem đầy đủ bản dịch");
                AutomationProperties.SetName(openTranscript, "Xem đầy đủ bản dịch");
                header.Children.Add(openTranscript);

                var swap = new Button
                {
                    Background = new ImmutableSolidColorBrush(16777215u),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(1.89, 1.89, 1.89, 1.89),
                    Content = new LineIcon
                    {
                        Kind = "swap",
                        Width = 18.2,
                        Height = 18.2,
                        Stroke = new ImmutableSolidColorBrush(4278745337u),
                    },
                };
                Grid.SetColumn(swap, 6);
                // The swap button is disabled, not hidden, when CanSwap is false. The retry button
                // below does the opposite: it is hidden through IsVisible when CanRetry is false.
                swap.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("CanSwap"));
                swap.Bind(Button.CommandProperty, WindowBinding("SwapRouteLanguageCommand"));
                swap.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                ToolTip.SetTip(swap, "Hoán đổi với ngôn ngữ nguồn");
                // The accessible name is formatted from the item's Language while the tooltip
                // stays a fixed literal. For example, Language "English" yields "Hoán đổi ngôn ngữ
                // nguồn với English".
                swap.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Language")
                {
                    StringFormat = "Hoán đổi ngôn ngữ nguồn với {0}",
                });
                header.Children.Add(swap);

                var retry = new Button
                {
                    Content = "Thử lại",
                    Padding = new Thickness(7, 3, 7, 3),
                };
                Grid.SetColumn(retry, 7);
                retry.Bind(Visual.IsVisibleProperty, new ReflectionBinding("CanRetry"));
                retry.Bind(Button.CommandProperty, WindowBinding("RetryLiveRouteCommand"));
                retry.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                header.Children.Add(retry);

                // Body: output icon, audio level and translated text.
                var body = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("42,*"),
                    ColumnSpacing = 8.4,
                };
                Grid.SetRow(body, 1);
                layout.Children.Add(body);

                // The 40.6-unit circle sits in the fixed 42-unit body column. It aligns to the
                // top, so it stays at the first line while the transcript beside it grows.
                var outputCircle = new Border
                {
                    Width = 40.6,
                    Height = 40.6,
                    CornerRadius = new CornerRadius(20.3, 20.3, 20.3, 20.3),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                outputCircle.Bind(Border.BackgroundProperty, new ReflectionBinding("OutputBrush"));
                var outputIcon = new LineIcon
                {
                    Width = 21,
                    Height = 21,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                outputIcon.Bind(LineIcon.KindProperty, new ReflectionBinding("OutputIcon"));
                outputIcon.Bind(LineIcon.StrokeProperty, new ReflectionBinding("AccentBrush"));
                outputCircle.Child = outputIcon;
                body.Children.Add(outputCircle);

                var output = new StackPanel
                {
                    Spacing = 2.1,
                };
                Grid.SetColumn(output, 1);
                body.Children.Add(output);

                var envelope = new AudioEnvelope
                {
                    Height = 21,
                };
                // The envelope plots the OutputMeter values and draws its stroke with the same
                // AccentBrush used by the output icon and the badge converter input.
                envelope.Bind(AudioEnvelope.ValuesProperty, new ReflectionBinding("OutputMeter"));
                envelope.Bind(AudioEnvelope.StrokeProperty, new ReflectionBinding("AccentBrush"));
                ToolTip.SetTip(envelope, "Mức đỉnh âm thanh dịch nhận từ AI, trước âm lượng loa; không đo độ trễ phát");
                output.Children.Add(envelope);

                var previewLabel = new TextBlock
                {
                    Name = "ContextualTranslationPreviewLabel",
                    Text = "Bản dịch tạm · đang cập nhật",
                    FontSize = 12,
                    Foreground = new ImmutableSolidColorBrush(4284840604u),
                };
                // Setting Name alone does not make the label findable in this code-built tree.
                // Registering it in the card's scope is what lets lookups by this name succeed.
                nameScope.Register("ContextualTranslationPreviewLabel", previewLabel);
                previewLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ContextualPreviewVisible"));
                output.Children.Add(previewLabel);

                // The transcript is capped at 119 units of height, so long OutputText cannot
                // stretch the card beyond that body height.
                var transcript = new TranscriptView
                {
                    MaxHeight = 119,
                    FontSize = 14,
                };
                transcript.Bind(TranscriptView.TextProperty, new ReflectionBinding("OutputText"));
                output.Children.Add(transcript);

                // Footer: output device, mute and volume.
                var footer = new Border
                {
                    BorderBrush = new ImmutableSolidColorBrush(4292929778u),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 7, 0, 0),
                };
                Grid.SetRow(footer, 2);
                layout.Children.Add(footer);

                // The footer columns are: speaker icon 0 (fixed 21), output label 1 (star,
                // trimmed), mute button 2 (fixed 21), gain slider 3 (fixed 119) and percentage
                // text 4 (fixed 28).
                var controls = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("21,*,21,119,28"),
                    ColumnSpacing = 8.4,
                };
                footer.Child = controls;

                controls.Children.Add(new LineIcon
                {
                    Kind = "speaker",
                    Width = 21,
                    Height = 21,
                    VerticalAlignment = VerticalAlignment.Center,
                });

                var outputLabel = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(outputLabel, 1);
                outputLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("OutputLabel"));
                controls.Children.Add(outputLabel);

                var muteIcon = new LineIcon
                {
                    Width = 19.6,
                    Height = 19.6,
                };
                // The mute button's icon binds to OutputIcon, the same property the body's output
                // circle uses, so both always show the same icon kind.
                muteIcon.Bind(LineIcon.KindProperty, new ReflectionBinding("OutputIcon"));
                var mute = new Button
                {
                    Name = "LiveRouteMute",
                    Background = new ImmutableSolidColorBrush(16777215u),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0.9, 0.9, 0.9, 0.9),
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = muteIcon,
                };
                // The mute button is registered in the card's scope for the same reason as the
                // preview label: a Name without registration is not reachable by lookup.
                nameScope.Register("LiveRouteMute", mute);
                Grid.SetColumn(mute, 2);
                mute.Bind(Button.CommandProperty, WindowBinding("ToggleMuteCommand"));
                mute.Bind(Button.CommandParameterProperty, new ReflectionBinding());
                // The tooltip and the accessible name share the ToggleMuteTooltip value, so screen
                // readers hear the same text that sighted users see.
                mute.Bind(ToolTip.TipProperty, new ReflectionBinding("ToggleMuteTooltip"));
                mute.Bind(AutomationProperties.NameProperty, new ReflectionBinding("ToggleMuteTooltip"));
                controls.Children.Add(mute);

                // The slider works on a 0 to 100 scale, matching the percentage shown in the text
                // beside it.
                var gain = new Slider
                {
                    Minimum = 0,
                    Maximum = 100,
                };
                Grid.SetColumn(gain, 3);
                gain.Bind(Slider.ValueProperty, new ReflectionBinding("OutputGainPercent"));
                // The "muted" style class is present only while CanAdjustOutputGain evaluates
                // false.
                gain.BindClass("muted", new ReflectionBinding("CanAdjustOutputGain")
                {
                    Converter = BoolConverters.Not,
                }, null);
                // Only a style class changes with CanAdjustOutputGain. IsEnabled is never set
                // here, so the slider itself is not disabled by this binding.
                controls.Children.Add(gain);

                var gainText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(gainText, 4);
                gainText.Classes.Add("caption");
                // The value is formatted as the number followed by a percent sign. For example,
                // OutputGainPercent 75 is shown as "75%".
                gainText.Bind(TextBlock.TextProperty, new ReflectionBinding("OutputGainPercent")
                {
                    StringFormat = "{0}%",
                });
                controls.Children.Add(gainText);

                return card;
            }

            /// <summary>
            /// Prefixes the path with DataContext and resolves it on the nearest ancestor Window.
            /// For example, "ToggleMuteCommand" becomes "DataContext.ToggleMuteCommand" on that
            /// window. Until the card is placed under a Window, these bindings have no source to
            /// read from.
            /// </summary>
            private static ReflectionBinding WindowBinding(string path) =>
                new ReflectionBinding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window),
                    },
                };
        }
    }
}
