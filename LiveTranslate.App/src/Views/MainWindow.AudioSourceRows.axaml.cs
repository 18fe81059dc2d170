/*
 * Builds, in code, the visual tree for one audio-source row: a radio-style selection mark, a flag
 * image or line icon, three lines of text, and a status area with a level meter and a
 * voice-provider badge. Every shown value comes from bindings by property name against the row's
 * data context, so the tree keeps no state of its own, and each optional part's visibility follows
 * a matching boolean property. Font sizes are static resources looked up through the passed
 * service provider by SetStaticResource while the tree is built. The returned Border is the row's
 * root.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The service provider is used here only to resolve the font-size resources.
        /// </summary>
        static object BuildSourceRow(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("sourceRow");
            row.Padding = new Thickness(14, 12, 14, 12);
            row.MinHeight = 70;

            var grid = new Grid();
            row.Child = grid;
            // Columns are a 20px selector, a 28px flag, a star text column taking the remaining
            // width, and an auto status column sized to its content; with 12px spacing and 14px
            // side padding, the fixed part is 20 + 28 + 3 × 12 + 28 = 112px plus the status width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(20, GridUnitType.Pixel),
                new ColumnDefinition(28, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto),
            };
            grid.ColumnSpacing = 12;

            var selector = new RadioButton();
            grid.Children.Add(selector);
            // The checked state mirrors IsSelected of the nearest ancestor ListBoxItem, one way,
            // so selection is driven by the list and not by the button.
            selector.Bind(
                ToggleButton.IsCheckedProperty,
                new Binding(nameof(ListBoxItem.IsSelected))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ListBoxItem)
                    },
                    Mode = BindingMode.OneWay
                });
            // With hit testing and focus turned off, clicks and keys reach the list item instead,
            // and the button only displays the selection.
            selector.IsHitTestVisible = false;
            selector.Focusable = false;
            selector.VerticalAlignment = VerticalAlignment.Center;
            selector.MinWidth = 20;
            selector.Padding = new Thickness(0, 0, 0, 0);
            // The radio button has no visible content, so its automation name is taken from
            // SourceName.
            selector.Bind(AutomationProperties.NameProperty, new Binding("SourceName"));

            // The image and the line icon share this one cell; HasFlagIcon and HasFlagIconKind
            // decide which one shows, and if both are true they draw on top of each other.
            var flagHost = new Grid();
            grid.Children.Add(flagHost);
            Grid.SetColumn(flagHost, 1);
            flagHost.Width = 28;
            flagHost.Height = 28;
            flagHost.VerticalAlignment = VerticalAlignment.Center;

            var flagImage = new Image();
            flagHost.Children.Add(flagImage);
            flagImage.Bind(Image.SourceProperty, new Binding("FlagIcon"));
            flagImage.Bind(Visual.IsVisibleProperty, new Binding("HasFlagIcon"));
            flagImage.Width = 28;
            flagImage.Height = 28;

            var flagIcon = new LineIcon();
            flagHost.Children.Add(flagIcon);
            flagIcon.Bind(LineIcon.KindProperty, new Binding("FlagIconKind"));
            flagIcon.Bind(Visual.IsVisibleProperty, new Binding("HasFlagIconKind"));
            flagIcon.Width = 28;
            flagIcon.Height = 28;

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 2);
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            textPanel.Spacing = 3;

            var nameText = new TextBlock();
            textPanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("SourceName"));
            SetStaticResource(nameText, TextBlock.FontSizeProperty, "UiCompactBodyFontSize", serviceProvider);
            nameText.FontWeight = FontWeight.SemiBold;
            // The name stays on one line with an ellipsis, and the tooltip shows the full text.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(ToolTip.TipProperty, new Binding("SourceName"));

            var identityText = new TextBlock();
            textPanel.Children.Add(identityText);
            identityText.Bind(TextBlock.TextProperty, new Binding("SourceIdentity"));
            identityText.Bind(Visual.IsVisibleProperty, new Binding("HasSourceIdentity"));
            identityText.Classes.Add("caption");
            SetStaticResource(identityText, TextBlock.FontSizeProperty, "UiDescriptionFontSize", serviceProvider);
            identityText.TextTrimming = TextTrimming.CharacterEllipsis;

            var detailText = new TextBlock();
            textPanel.Children.Add(detailText);
            detailText.Bind(TextBlock.TextProperty, new Binding("SourceDetail"));
            detailText.Bind(Visual.IsVisibleProperty, new Binding("HasSourceDetail"));
            detailText.Classes.Add("caption");
            SetStaticResource(detailText, TextBlock.FontSizeProperty, "UiDescriptionFontSize", serviceProvider);
            // The detail wraps instead of trimming, so a long detail makes the row taller than its
            // 70px minimum.
            detailText.TextWrapping = TextWrapping.Wrap;

            var statusPanel = new StackPanel();
            grid.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 3);
            statusPanel.Orientation = Orientation.Horizontal;
            statusPanel.Spacing = 10;
            statusPanel.VerticalAlignment = VerticalAlignment.Center;

            // ShowLevel hides the host as well as the meter, so the horizontal panel drops the
            // 48px slot instead of keeping an empty gap.
            var levelHost = new Grid();
            statusPanel.Children.Add(levelHost);
            levelHost.Width = 48;
            levelHost.Bind(Visual.IsVisibleProperty, new Binding("ShowLevel"));

            var levelMeter = new LevelMeter();
            levelHost.Children.Add(levelMeter);
            levelMeter.Bind(LevelMeter.LevelProperty, new Binding("SourceLevel"));
            levelMeter.Bind(Visual.IsVisibleProperty, new Binding("ShowLevel"));
            levelMeter.Width = 48;
            levelMeter.Height = 18;

            var voiceBadge = new Border();
            statusPanel.Children.Add(voiceBadge);
            voiceBadge.Bind(Visual.IsVisibleProperty, new Binding("HasVoice"));
            voiceBadge.Bind(Border.BackgroundProperty, new Binding("VoiceBackground"));
            voiceBadge.CornerRadius = new CornerRadius(10, 10, 10, 10);
            voiceBadge.Padding = new Thickness(6, 3, 6, 3);

            var voiceText = new TextBlock();
            voiceBadge.Child = voiceText;
            voiceText.Bind(TextBlock.TextProperty, new Binding("VoiceProviderName"));
            voiceText.Bind(TextBlock.ForegroundProperty, new Binding("VoiceForeground"));
            SetStaticResource(voiceText, TextBlock.FontSizeProperty, "UiCompactBodyFontSize", serviceProvider);
            // Capping the width at 126 makes long provider names wrap inside the badge, which
            // keeps the auto status column bounded.
            voiceText.MaxWidth = 126;
            voiceText.TextWrapping = TextWrapping.Wrap;
            voiceText.VerticalAlignment = VerticalAlignment.Center;

            return row;
        }

        /// <summary>
        /// Resolves the key through a StaticResourceExtension right away and stores what
        /// ProvideValue returns as a local value on the target property.
        /// </summary>
        static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, object key, IServiceProvider serviceProvider)
        {
            target.SetValue(property, new StaticResourceExtension(key).ProvideValue(serviceProvider));
        }
    }
}
