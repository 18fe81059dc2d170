/*
 * Builds the route card for one item entirely in code: a bordered surface holding a header row, a
 * language row, a device caption, a device row and a volume row, stacked top to bottom. Every
 * plain binding path resolves against the card's inherited DataContext, the route item. Each
 * button instead takes its command from the nearest ancestor Window's DataContext and passes the
 * route item as the parameter, through BindWindowCommand. Sizes and paddings come from resource
 * observables, and the badge background uses a converter that is looked up only once the badge
 * joins the logical tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Immutable brushes are kept in static fields, so every card built here shares the same two
    /// instances.
    /// </summary>
    private static readonly IBrush CardButtonBorder = new ImmutableSolidColorBrush(0xFFD2DCE9);
    private static readonly IBrush SwapIconStroke = new ImmutableSolidColorBrush(0xFF0878F9);

    /// <summary>
    /// The rows are added in display order. The card sets no DataContext itself, so each relative
    /// binding below depends on the card being placed where the route item is inherited.
    /// </summary>
    private static Control BuildRouteCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 7, 9.8),
            MinHeight = 158.76
        };
        card.Classes.Add("surface");
        // Binding to the resource observable, rather than reading the value once, keeps the
        // padding in step if the resource changes later.
        BindResource(card, Decorator.PaddingProperty, "UiDenseCardPadding");
        card.Bind(Visual.OpacityProperty, new Binding("CardOpacity"));

        var content = new StackPanel { Spacing = 7 };
        card.Child = content;

        content.Children.Add(BuildHeaderRow());
        content.Children.Add(BuildLanguageRow());

        // The negative bottom margin cancels most of the panel's 7 spacing, so the caption sits 7
        // - 4.2 = 2.8 above the device row.
        var deviceCaption = new TextBlock
        {
            Text = "Thiết bị phát",
            Margin = new Thickness(0, 1.4, 0, -4.2)
        };
        deviceCaption.Classes.Add("caption");
        content.Children.Add(deviceCaption);

        content.Children.Add(BuildDeviceRow());
        content.Children.Add(BuildVolumeRow());
        return card;
    }

    private static Control BuildHeaderRow()
    {
        // The columns hold the fixed-size badge, the title taking the remaining width, the status
        // and the toggle.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 7
        };

        // A corner radius of half the 26.6 side (13.3) turns the square border into a circle.
        var badge = new Border
        {
            Width = 26.6,
            Height = 26.6,
            CornerRadius = new CornerRadius(13.3)
        };
        // The background comes from BadgeKey passed through the converter resource, which can only
        // be found once the badge is in the tree.
        BindWithResourceConverter(badge, Border.BackgroundProperty, "BadgeKey", "BadgeGradient");
        var badgeText = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badge.Child = badgeText;
        row.Children.Add(badge);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("LanguageName"));
        row.Children.Add(title);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.9,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 2);
        // The status text is cut off at 78.4 wide, so the tooltip carries the full StatusText.
        status.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        var statusDot = new Ellipse { Width = 7, Height = 7 };
        statusDot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        status.Children.Add(statusDot);
        var statusText = new TextBlock
        {
            FontSize = 13,
            MaxWidth = 78.4,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The dot fill and the text colour share StatusBrush, so they always change colour
        // together.
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        status.Children.Add(statusText);
        row.Children.Add(status);

        var toggle = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2.52)
        };
        Grid.SetColumn(toggle, 3);
        toggle.Bind(ToolTip.TipProperty, new Binding("ToggleLabel"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("ToggleLabel"));
        // The command runs on the window's view model, with the route item as its parameter.
        BindWindowCommand(toggle, "ToggleRouteEnabledCommand");
        var toggleIcon = new LineIcon { Width = 16.8, Height = 16.8 };
        toggleIcon.Bind(LineIcon.KindProperty, new Binding("ToggleIconKind"));
        toggle.Content = toggleIcon;
        row.Children.Add(toggle);

        return row;
    }

    private static Control BuildLanguageRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 5.6
        };

        var configure = CreateConfigureButton();
        // The first column matches the flag's 30.8 width. The 16.8 column leaves room around the
        // 14-wide chevron.
        var configureContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30.8,*,16.8"),
            ColumnSpacing = 12.6
        };
        var flag = new LanguageFlag { Width = 30.8, Height = 23.8 };
        flag.Bind(LanguageFlag.LanguageProperty, new Binding("LanguageCode"));
        configureContent.Children.Add(flag);
        var languageLabel = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(languageLabel, 1);
        languageLabel.Bind(TextBlock.TextProperty, new Binding("LanguageLabel"));
        BindResource(languageLabel, TextBlock.FontSizeProperty, "UiButtonFontSize");
        configureContent.Children.Add(languageLabel);
        var chevron = new LineIcon { Kind = "chevron", Width = 14, Height = 14 };
        Grid.SetColumn(chevron, 2);
        configureContent.Children.Add(chevron);
        configure.Content = configureContent;
        row.Children.Add(configure);

        var swap = new Button
        {
            Width = 34,
            Padding = new Thickness(6)
        };
        swap.Classes.Add("outline");
        swap.Classes.Add("inlineAudioAction");
        Grid.SetColumn(swap, 1);
        BindResource(swap, Layoutable.HeightProperty, "UiControlHeight");
        ToolTip.SetTip(swap, "Hoán đổi ngôn ngữ này với ngôn ngữ nguồn");
        // The accessible name is formatted from LanguageName, so it names the language in this
        // row, unlike the fixed tooltip set just above.
        swap.Bind(AutomationProperties.NameProperty, new Binding("LanguageName") { StringFormat = "Hoán đổi ngôn ngữ nguồn với {0}" });
        BindWindowCommand(swap, "SwapRouteLanguageCommand");
        swap.Content = new LineIcon
        {
            Kind = "swap",
            Width = 18,
            Height = 18,
            Stroke = SwapIconStroke
        };
        row.Children.Add(swap);

        return row;
    }

    private static Control BuildDeviceRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 7
        };

        // It uses the same configure button as the language row, so both fire EditRouteCommand for
        // the route.
        var configure = CreateConfigureButton();
        var configureContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("22.4,*,14"),
            ColumnSpacing = 9.8
        };
        configureContent.Children.Add(new LineIcon { Kind = "speaker", Width = 22.4, Height = 22.4 });
        var deviceName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(deviceName, 1);
        deviceName.Bind(TextBlock.TextProperty, new Binding("OutputDeviceName"));
        configureContent.Children.Add(deviceName);
        var chevron = new LineIcon { Kind = "chevron", Width = 12.6, Height = 12.6 };
        Grid.SetColumn(chevron, 2);
        configureContent.Children.Add(chevron);
        configure.Content = configureContent;
        row.Children.Add(configure);

        // MinWidth keeps the button at least 82 wide whatever the bound label text is.
        var test = new Button { MinWidth = 82 };
        test.Classes.Add("outline");
        test.Classes.Add("inlineAudioAction");
        Grid.SetColumn(test, 1);
        BindResource(test, Layoutable.MinHeightProperty, "UiControlHeight");
        BindResource(test, Button.PaddingProperty, "UiButtonPadding");
        BindWindowCommand(test, "ToggleSpeakerTestCommand");
        test.Bind(AutomationProperties.NameProperty, new Binding("SpeakerTestLabel"));
        var testContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.2
        };
        var testIcon = new LineIcon { Width = 15.4, Height = 15.4 };
        // The icon kind, stroke, text and foreground all follow item properties, so the button's
        // look changes with the test state.
        testIcon.Bind(LineIcon.KindProperty, new Binding("SpeakerTestIconKind"));
        testIcon.Bind(LineIcon.StrokeProperty, new Binding("SpeakerTestBrush"));
        testContent.Children.Add(testIcon);
        var testText = new TextBlock { FontWeight = FontWeight.SemiBold };
        testText.Bind(TextBlock.TextProperty, new Binding("SpeakerTestLabel"));
        testText.Bind(TextBlock.ForegroundProperty, new Binding("SpeakerTestBrush"));
        testContent.Children.Add(testText);
        test.Content = testContent;
        row.Children.Add(test);

        return row;
    }

    private static Control BuildVolumeRow()
    {
        // Fixed outer columns for the mute icon and the percentage leave the slider all the width
        // that remains.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("25.2,*,29.4"),
            ColumnSpacing = 8.4
        };

        var mute = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(1.26),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindWindowCommand(mute, "ToggleMuteCommand");
        mute.Bind(ToolTip.TipProperty, new Binding("MuteLabel"));
        mute.Bind(AutomationProperties.NameProperty, new Binding("MuteLabel"));
        var muteIcon = new LineIcon { Width = 22.4, Height = 22.4 };
        muteIcon.Bind(LineIcon.KindProperty, new Binding("MuteIconKind"));
        mute.Content = muteIcon;
        row.Children.Add(mute);

        // The 0 to 100 range matches the percentage caption. Slider.Value binds TwoWay by default,
        // so dragging writes back to Volume.
        var volume = new Slider
        {
            Minimum = 0,
            Maximum = 100
        };
        volume.Bind(AutomationProperties.NameProperty, new Binding("LanguageName") { StringFormat = "Âm lượng {0}" });
        Grid.SetColumn(volume, 1);
        volume.Bind(Slider.ValueProperty, new Binding("Volume"));
        // The "muted" style class is added while IsMuted is true and removed when it is false,
        // letting styles restyle the slider.
        volume.BindClass("muted", new Binding("IsMuted"), null);
        row.Children.Add(volume);

        var volumeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(volumeText, 2);
        // A Volume of 65 shows as "65%".
        volumeText.Bind(TextBlock.TextProperty, new Binding("Volume") { StringFormat = "{0}%" });
        volumeText.Classes.Add("caption");
        row.Children.Add(volumeText);

        return row;
    }

    /// <summary>
    /// The language and device rows both use this builder. It produces a full-width white button
    /// whose content stretches, so their label columns can fill and trim.
    /// </summary>
    private static Button CreateConfigureButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.White,
            BorderBrush = CardButtonBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5.6)
        };
        // The accessible name is "Cấu hình" followed by the item's LanguageName, the same for both
        // rows that use this button.
        button.Bind(AutomationProperties.NameProperty, new Binding("LanguageName") { StringFormat = "Cấu hình {0}" });
        BindResource(button, Layoutable.MinHeightProperty, "UiControlHeight");
        BindResource(button, Button.PaddingProperty, "UiButtonPadding");
        BindWindowCommand(button, "EditRouteCommand");
        return button;
    }

    /// <summary>
    /// The card's DataContext is the route item, but the commands live higher up. The command
    /// binding climbs to the nearest Window and reads DataContext plus the command name. If there
    /// is no Window ancestor or no such property, Command stays unset.
    /// </summary>
    private static void BindWindowCommand(Button button, string commandName)
    {
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty Binding binds to the button's own DataContext, so the command receives the
        // route item the card shows.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

    /// <summary>
    /// The resource observable gives the current value under the key and emits again whenever the
    /// resource changes or the control moves to a new scope.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// The resource lookup depends on the control's place in the logical tree, so the converter is
    /// resolved in the attach handler. If the key is missing or the value is not an
    /// IValueConverter, the path binds without a converter. The handler runs on each attach.
    /// </summary>
    private static void BindWithResourceConverter(Control control, AvaloniaProperty property, string path, string converterKey)
    {
        control.AttachedToLogicalTree += (_, _) =>
        {
            var converter = control.TryFindResource(converterKey, out var value) ? value as IValueConverter : null;
            control.Bind(property, new Binding(path) { Converter = converter });
        };
    }
}
