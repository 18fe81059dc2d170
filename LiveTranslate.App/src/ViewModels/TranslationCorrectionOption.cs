/*
 * Edits one translation correction rule. It starts from the rule's definition, with any stored
 * title and guidance from the preference taking precedence. ToPreference turns the edited state
 * back into a preference. Rules whose Id begins with custom- are custom and store all their
 * fields; built-in rules store only guidance that differs from the definition.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class TranslationCorrectionOption : ObservableObject
{
    public TranslationCorrectionOption(
        TranslationCorrectionDefinition definition,
        TranslationCorrectionPreference preference)
    {
        Definition = definition;
        isEnabled = preference.Enabled;
        guidance = preference.Guidance ?? definition.Guidance;
        title = preference.Title ?? definition.Title;
    }

    private TranslationCorrectionDefinition Definition { get; }
    public string Id => Definition.Id;
    public bool IsCustom => Id.StartsWith("custom-", StringComparison.Ordinal);
    public bool IsCustomEditorOpen => IsCustom && IsEditorOpen;
    public string SourceLanguage => Definition.SourceLanguage;
    public string TargetLanguage => Definition.TargetLanguage;
    public string Domain => Definition.Domain;
    public string Example => Definition.Example;
    public string CheckAutomationId => "CorrectionRule_" + Id;
    public string GuidanceAutomationId => "CorrectionGuidance_" + Id;
    public string EditAutomationId => "CorrectionEdit_" + Id;
    public string EditorActionLabel => IsEditorOpen ? "Đóng" : "Sửa";

    /// <summary>
    /// For a built-in rule, guidance is stored trimmed only when it differs, before trimming, from
    /// the definition's text, and is null otherwise. Title, languages and domain are null for a
    /// built-in rule, while a custom rule stores every field.
    /// </summary>
    public TranslationCorrectionPreference ToPreference() => new(
        Id,
        IsEnabled,
        IsCustom || Guidance != Definition.Guidance ? Guidance.Trim() : null,
        IsCustom ? Title.Trim() : null,
        IsCustom ? SourceLanguage : null,
        IsCustom ? TargetLanguage : null,
        IsCustom ? Domain : null);

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private string guidance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorActionLabel), nameof(IsCustomEditorOpen))]
    private bool isEditorOpen;
}
