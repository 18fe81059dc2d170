/*
 * Holds the bindable state for the domain settings: input text for new glossary, proper-name,
 * do-not-translate, vocabulary and translation-memory entries, option toggles, a selection and
 * editor-open flag per list, and delete and rename dialog flags. Each field carries
 * [ObservableProperty], so the CommunityToolkit source generator emits a public PascalCase
 * property that raises change notifications; bindings should target those properties, not the
 * fields.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    bool domainValidateProperNames;

    [ObservableProperty]
    bool domainValidateProductCodes;

    /// <summary>
    /// Text inputs start as empty strings rather than null, so the generated string properties are
    /// non-null from the start.
    /// </summary>
    [ObservableProperty]
    string domainNewSourceTerm = "";

    [ObservableProperty]
    string domainNewTargetTerm = "";

    [ObservableProperty]
    string domainNewGlossaryNote = "";

    /// <summary>
    /// New glossary entries default to "ja" as the target language, and the memory language below
    /// uses the same default.
    /// </summary>
    [ObservableProperty]
    string domainNewTargetLanguage = "ja";

    [ObservableProperty]
    string domainNewProperName = "";

    [ObservableProperty]
    string domainNewProperStandard = "";

    [ObservableProperty]
    string domainNewProperNote = "";

    [ObservableProperty]
    string domainNewDoNotTranslate = "";

    [ObservableProperty]
    string domainNewVocabulary = "";

    [ObservableProperty]
    string domainNewMemorySource = "";

    [ObservableProperty]
    string domainNewMemoryTarget = "";

    [ObservableProperty]
    string domainNewMemoryNote = "";

    [ObservableProperty]
    string domainNewMemoryLanguage = "ja";

    /// <summary>
    /// These four toggles start enabled, while the two validation flags above default to false.
    /// </summary>
    [ObservableProperty]
    bool domainPreferTerminology = true;

    [ObservableProperty]
    bool domainExpandAbbreviations = true;

    [ObservableProperty]
    bool domainWarnUnknownTerms = true;

    [ObservableProperty]
    bool domainAllowOutsideGlossary = true;

    /// <summary>
    /// BCP-47 code for the user's source language, or "auto" to let the model detect it.
    /// </summary>
    [ObservableProperty]
    string domainSourceLanguage = "en";

    /// <summary>
    /// Selections are nullable, and null means nothing is selected; the do-not-translate and
    /// vocabulary selections are plain strings rather than entry objects.
    /// </summary>
    [ObservableProperty]
    DomainGlossaryEntry? selectedDomainGlossaryEntry;

    [ObservableProperty]
    bool isDomainGlossaryEditorOpen;

    [ObservableProperty]
    DomainProperName? selectedDomainProperName;

    [ObservableProperty]
    bool isDomainProperNameEditorOpen;

    [ObservableProperty]
    string? selectedDomainDoNotTranslate;

    [ObservableProperty]
    bool isDomainDoNotTranslateEditorOpen;

    [ObservableProperty]
    string? selectedDomainVocabulary;

    [ObservableProperty]
    bool isDomainVocabularyEditorOpen;

    [ObservableProperty]
    DomainTranslationMemoryEntry? selectedDomainMemory;

    [ObservableProperty]
    bool isDomainMemoryEditorOpen;

    [ObservableProperty]
    bool isDomainDeleteConfirmationOpen;

    /// <summary>
    /// Message text for the delete confirmation, paired with the open flag above.
    /// </summary>
    [ObservableProperty]
    string domainDeleteWarning = "";

    [ObservableProperty]
    bool isDomainRenameOpen;
}
