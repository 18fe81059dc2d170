/*
 * Wraps a LanguagePicker that shows display names and exposes the matching language code as a
 * two-way bindable SelectedCode. Changes flow both ways through SupportedLanguageCatalog lookups.
 * The synchronizing flag stops each direction from re-triggering the other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using LiveTranslate.Core;

namespace LiveTranslate.App.Controls;

public sealed class LanguageCodePicker : UserControl
{
    public static readonly StyledProperty<string?> SelectedCodeProperty = AvaloniaProperty.Register<LanguageCodePicker, string?>(
        nameof(SelectedCode), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public string? SelectedCode
    {
        get => GetValue(SelectedCodeProperty);
        set => SetValue(SelectedCodeProperty, value);
    }

    /// <summary>
    /// Only languages in the Contextual catalog are offered, so a code outside it cannot be shown
    /// as selected.
    /// </summary>
    private readonly LanguagePicker picker = new()
    {
        Languages = SupportedLanguageCatalog.Contextual.Select(language => language.DisplayName).ToArray(),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private bool synchronizing;

    public LanguageCodePicker()
    {
        Content = picker;
        picker.PropertyChanged += (_, change) =>
        {
            if (change.Property != LanguagePicker.SelectedLanguageProperty || synchronizing)
                return;
            // A display name with no catalog entry leaves SelectedCode unchanged instead of
            // clearing it.
            var code = SupportedLanguageCatalog.ByDisplayName(picker.SelectedLanguage)?.Code;
            if (code is not null)
                SetCurrentValue(SelectedCodeProperty, code);
        };
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property != SelectedCodeProperty || synchronizing || picker is null)
            return;
        synchronizing = true;
        // An unknown or null code clears the picker's selection. The flag keeps the picker's
        // change handler from writing the value back.
        picker.SelectedLanguage = SupportedLanguageCatalog.ByCode(SelectedCode)?.DisplayName;
        synchronizing = false;
    }
}
