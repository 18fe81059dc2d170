/*
 * Holds the observable state behind the script translation profile editor: busy flags, dialog and
 * panel toggles, profile text fields, analysis counts and option selections. The CommunityToolkit
 * source generator turns each private field into a public property that raises change
 * notifications. The attributes pass those notifications on to dependent computed properties and
 * re-query ConfirmStartCommand, so readiness bindings refresh whenever a busy or open flag
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Any new property computed from this flag needs its own NotifyPropertyChangedFor here, or
    /// bindings to it will not refresh when the flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScriptBusy))]
    [NotifyPropertyChangedFor(nameof(CanBeginScriptPreparation))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isScriptImportBusy;

    /// <summary>
    /// Unlike the import flag, this one also refreshes CanDeleteScriptProfile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScriptBusy))]
    [NotifyPropertyChangedFor(nameof(CanDeleteScriptProfile))]
    [NotifyPropertyChangedFor(nameof(CanBeginScriptPreparation))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isScriptWorkspaceBusy;

    [ObservableProperty]
    private bool hasPendingScriptFile;

    /// <summary>
    /// Opening the translations panel also re-evaluates start readiness and the AI test
    /// availability.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBeginScriptPreparation))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isScriptTranslationsOpen;

    [ObservableProperty]
    private string scriptTranslationsSummary;

    [ObservableProperty]
    private string scriptName;

    [ObservableProperty]
    private string scriptDescription;

    /// <summary>
    /// Changing the domain text refreshes EffectiveScriptCorrectionDomain.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveScriptCorrectionDomain))]
    private string scriptDomain;

    [ObservableProperty]
    private string scriptKeywords;

    [ObservableProperty]
    private string scriptFileCaption;

    /// <summary>
    /// Only the segment count refreshes IsScriptAnalysisComplete; the dynamic value and word counts
    /// below refresh just the caption.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScriptAnalysisCaption))]
    [NotifyPropertyChangedFor(nameof(IsScriptAnalysisComplete))]
    private int scriptSegmentCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScriptAnalysisCaption))]
    private int scriptDynamicValueCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScriptAnalysisCaption))]
    private int scriptWordCount;

    [ObservableProperty]
    private ScriptKindOption selectedScriptKind;

    [ObservableProperty]
    private OffScriptBehaviorOption selectedOffScriptBehavior;

    /// <summary>
    /// Nullable, so no sensitivity option need be selected.
    /// </summary>
    [ObservableProperty]
    private ScriptSensitivityOption? selectedScriptSensitivity;

    [ObservableProperty]
    private ScriptDomainOption? selectedLinkedDomainProfile;

    [ObservableProperty]
    private bool scriptAutomaticRecovery;

    [ObservableProperty]
    private bool scriptPreGenerateAudio;

    [ObservableProperty]
    private bool scriptShowPosition;

    [ObservableProperty]
    private bool scriptCheckDynamicValues;

    [ObservableProperty]
    private ScriptTranslationProfile? selectedScriptProfile;

    [ObservableProperty]
    private bool isScriptDeleteConfirmationOpen;

    [ObservableProperty]
    private bool isScriptRenameOpen;

    [ObservableProperty]
    private string scriptRenameText;

    [ObservableProperty]
    private string scriptLiveStatus;

    [ObservableProperty]
    private bool isScriptLiveStatusVisible;
}
