/*
 * Builds, in code, the control tree for one table row and the items of its voice picker. The row
 * is a styled Border around a six-column Grid holding the language flag and name, a short code,
 * two status badges, a voice ComboBox and an action button. Every value comes from a binding by
 * property name against the row's DataContext. The only exception is the button's command, which
 * is taken from the enclosing UserControl's DataContext and receives the row item itself as its
 * parameter.
 */
namespace LiveTranslate.App.Views {
    using Avalonia.Automation;
    using Avalonia.Input;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using LiveTranslate.App.Controls;
    using LiveTranslate.Core;
    
    
    public partial class ScriptConfigurationView : UserControl {
        
        private static Control BuildScriptRow() {
            var row = new Border();
            row.Classes.Add("dataTableRow");

            // Star columns split the width left after the two fixed columns (48 and 110) and five
            // 7-pixel gaps (35). Their weights 1.1, 1, 1.1 and 1.7 sum to 4.9, so 490 spare pixels
            // become 110, 100, 110 and 170.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("1.1*,48,*,1.1*,1.7*,110"),
                ColumnSpacing = 7
            };
            row.Child = grid;

            // No Grid.SetColumn call is made, so this panel lands in column 0 by default.
            var languagePanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            var languageFlag = new LanguageFlag { Width = 25, Height = 18 };
            languageFlag.Bind(LanguageFlag.LanguageProperty, new Binding("LanguageCode"));
            languagePanel.Children.Add(languageFlag);
            var languageName = new TextBlock {
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            languageName.Bind(TextBlock.TextProperty, new Binding("LanguageName"));
            languagePanel.Children.Add(languageName);
            grid.Children.Add(languagePanel);

            // Column 1 is a fixed 48 pixels and NoWrap keeps the code on one line, so longer text
            // is clipped instead of making the row taller.
            var shortCode = new TextBlock {
                Foreground = new ImmutableSolidColorBrush(0xFF576D8D),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            Grid.SetColumn(shortCode, 1);
            shortCode.Bind(TextBlock.TextProperty, new Binding("ShortCode"));
            grid.Children.Add(shortCode);

            // Both badges share the scriptBadge class for their shape, while their background,
            // text and text colour are bound to the item, so status colours change with row state
            // without any code here.
            var scriptBadge = new Border();
            Grid.SetColumn(scriptBadge, 2);
            scriptBadge.Classes.Add("scriptBadge");
            scriptBadge.Bind(Border.BackgroundProperty, new Binding("ScriptStatusBackground"));
            var scriptStatus = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            scriptStatus.Bind(TextBlock.TextProperty, new Binding("ScriptStatusText"));
            scriptStatus.Bind(TextBlock.ForegroundProperty, new Binding("ScriptStatusForeground"));
            scriptBadge.Child = scriptStatus;
            grid.Children.Add(scriptBadge);

            var audioBadge = new Border();
            Grid.SetColumn(audioBadge, 3);
            audioBadge.Classes.Add("scriptBadge");
            audioBadge.Bind(Border.BackgroundProperty, new Binding("AudioStatusBackground"));
            var audioStatus = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            audioStatus.Bind(TextBlock.TextProperty, new Binding("AudioStatusText"));
            audioStatus.Bind(TextBlock.ForegroundProperty, new Binding("AudioStatusForeground"));
            audioBadge.Child = audioStatus;
            grid.Children.Add(audioBadge);

            var voiceSelector = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(voiceSelector, 4);
            voiceSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("VoiceOptions"));
            // TwoWay writes the user's pick back into SelectedVoice, and IsEnabled follows
            // CanChangeVoice so the choice can be locked per row.
            voiceSelector.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedVoice") { Mode = BindingMode.TwoWay });
            voiceSelector.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeVoice"));
            AutomationProperties.SetName(voiceSelector, "Giọng đọc audio chuẩn bị");
            // Both template arguments are ignored because the label's binding resolves against the
            // DataContext that the ComboBox gives each generated item.
            voiceSelector.ItemTemplate = new FuncDataTemplate<ScriptVoiceOption>((_, _) => BuildVoiceOptionItem());
            grid.Children.Add(voiceSelector);

            var actionButton = new Button();
            Grid.SetColumn(actionButton, 5);
            actionButton.Classes.Add("outline");
            // The row's DataContext is the row item, so the command is looked up on the nearest
            // UserControl ancestor's DataContext. A UserControl nested between the row and this
            // view would be found first.
            actionButton.Bind(Button.CommandProperty, new Binding("DataContext.RunRowActionCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty binding passes the whole row item, letting one shared command tell which
            // row was clicked.
            actionButton.Bind(Button.CommandParameterProperty, new Binding());
            actionButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRunAction"));
            var actionContent = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            var actionIcon = new LineIcon {
                Width = 14,
                Height = 14,
                Stroke = new ImmutableSolidColorBrush(0xFF0878F9)
            };
            // Icon and caption are both bound, so the button's look follows the row's current
            // action.
            actionIcon.Bind(LineIcon.KindProperty, new Binding("ActionIcon"));
            actionContent.Children.Add(actionIcon);
            var actionText = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            actionText.Bind(TextBlock.TextProperty, new Binding("ActionText"));
            actionContent.Children.Add(actionText);
            actionButton.Content = actionContent;
            grid.Children.Add(actionButton);

            // The outer Border is returned, not the Grid, so the dataTableRow class styles the
            // whole row.
            return row;
        }

        /// <summary>
        /// One entry of the voice picker: the voice's label, bound to the ScriptVoiceOption in its
        /// DataContext.
        /// </summary>
        private static Control BuildVoiceOptionItem() {
            // Long voice labels are cut with an ellipsis to fit the picker's width rather than
            // widening it.
            var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            return label;
        }
    }
}
