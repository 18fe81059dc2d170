/*
 * Holds the observable state behind the domain editor: search and filter text, paging, which
 * dialogs are open, four busy flags and per-field validation messages. The CommunityToolkit source
 * generator turns each annotated field into a public property whose setter raises PropertyChanged
 * only when the value actually changes. Computed properties named in NotifyPropertyChangedFor, and
 * ConfirmStartCommand's CanExecute, are re-raised when their source field changes, so the view
 * refreshes them without extra code here.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string domainReviewSearch = string.Empty;

    [ObservableProperty]
    private bool isDomainReviewCompact;

    [ObservableProperty]
    private int? domainAnalysisPageCount;

    [ObservableProperty]
    private bool isDomainContextOpen;

    [ObservableProperty]
    private DomainCandidateReviewRow? domainContextRow;

    /// <summary>
    /// Starts at -1, a value outside any zero-based list position.
    /// </summary>
    [ObservableProperty]
    private int domainContextIndex = -1;

    [ObservableProperty]
    private bool isDomainConfigurationOpen;

    [ObservableProperty]
    private int selectedDomainSection;

    [ObservableProperty]
    private bool isDomainUnsavedConfirmationOpen;

    [ObservableProperty]
    private bool isDomainImportOpen;

    [ObservableProperty]
    private bool isDomainMemoryDeleteConfirmationOpen;

    /// <summary>
    /// Changing this flag also re-raises IsDomainGlossaryImportReady, so bindings re-read that
    /// computed value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDomainGlossaryImportReady))]
    private bool isDomainImportBusy;

    [ObservableProperty]
    private string domainGlossarySearch = string.Empty;

    [ObservableProperty]
    private string domainGlossaryLanguageFilter = string.Empty;

    [ObservableProperty]
    private int domainGlossaryPage;

    /// <summary>
    /// Each of the four busy flags below carries the same notification list, so any one of them
    /// starting or finishing re-evaluates IsDomainBusy, the busy caption, the edit, delete, AI-test
    /// and preflight gates, and ConfirmStartCommand's CanExecute; a new busy flag needs the same
    /// attribute list to keep those in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDomainBusy))]
    [NotifyPropertyChangedFor(nameof(DomainBusyCaption))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanDeleteDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isDomainSaveBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDomainBusy))]
    [NotifyPropertyChangedFor(nameof(DomainBusyCaption))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanDeleteDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isDomainLoadBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDomainBusy))]
    [NotifyPropertyChangedFor(nameof(DomainBusyCaption))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanDeleteDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isDomainDeleteCheckBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDomainBusy))]
    [NotifyPropertyChangedFor(nameof(DomainBusyCaption))]
    [NotifyPropertyChangedFor(nameof(CanEditSelectedDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanDeleteDomainProfile))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isDomainDeleteBusy;

    /// <summary>
    /// Each change re-raises HasDomainNameError; the two error fields below follow the same pattern
    /// for their own Has property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDomainNameError))]
    private string domainNameError = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDomainSourceLanguageError))]
    private string domainSourceLanguageError = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDomainDescriptionError))]
    private string domainDescriptionError = string.Empty;

    /// <summary>
    /// The generated setter ignores writes of the current value, so only writing a different number
    /// raises PropertyChanged for this field.
    /// </summary>
    [ObservableProperty]
    private int domainSaveValidationRequest;
}
