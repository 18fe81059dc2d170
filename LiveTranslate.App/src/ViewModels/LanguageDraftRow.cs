/*
 * Editable language entry: its id, alias, display number and accent colour are fixed, while the
 * language and enabled flag raise change notifications when edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public partial class LanguageDraftRow : ObservableObject
{
    public LanguageDraftRow(Guid id, string alias, string language, bool enabled, int number, string accentColor)
    {
        Id = id;
        Alias = alias;
        DisplayNumber = number;
        AccentColor = accentColor;
        // Assigns the backing fields directly, so no change notifications fire during
        // construction.
        this.language = language;
        this.enabled = enabled;
    }

    public Guid Id { get; }
    public string Alias { get; }
    public int DisplayNumber { get; }
    public string AccentColor { get; }

    [ObservableProperty] private string language;
    [ObservableProperty] private bool enabled;
}
