/*
 * Holds the bindable state for domain profiles: memory search and paging, the column mapping and
 * summary for file imports, the status of a file analysis, and the editable settings of the
 * selected profile. The CommunityToolkit source generator turns each [ObservableProperty] field
 * into a public property that raises change notifications, so the view can bind to every value
 * here. Fields marked NotifyPropertyChangedFor also re-notify the named computed properties
 * whenever they change.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;
using System.Net.Http;
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string domainMemorySearch = "";

    [ObservableProperty]
    private string domainMemoryLanguageFilter = "";

    [ObservableProperty]
    private int domainMemoryPage;

    [ObservableProperty]
    private string domainNewMemoryOrigin = "";

    /// <summary>
    /// Flipping this raises change notifications for four computed members as well, so bindings on
    /// the import title, glossary flags and confirm label refresh together; dropping an attribute
    /// would leave that binding stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DomainImportTitle))]
    [NotifyPropertyChangedFor(nameof(IsDomainGlossaryImport))]
    [NotifyPropertyChangedFor(nameof(IsDomainGlossaryImportReady))]
    [NotifyPropertyChangedFor(nameof(DomainImportConfirmLabel))]
    private bool isDomainMemoryImport;

    [ObservableProperty]
    private string domainImportLanguage = "";

    [ObservableProperty]
    private string domainImportFileName = "";

    /// <summary>
    /// Column indexes are zero-based: source defaults to the first column and target to the second.
    /// </summary>
    [ObservableProperty]
    private int domainImportSourceColumn = 0;

    [ObservableProperty]
    private int domainImportTargetColumn = 1;

    /// <summary>
    /// Starts at -1, which lies outside any zero-based column index, unlike the source and target
    /// defaults.
    /// </summary>
    [ObservableProperty]
    private int domainImportTypeColumn = -1;

    [ObservableProperty]
    private int domainImportNoteColumn = -1;

    [ObservableProperty]
    private int domainImportSourceLanguageColumn = -1;

    [ObservableProperty]
    private int domainImportTargetLanguageColumn = -1;

    [ObservableProperty]
    private string domainImportSummary = "";

    [ObservableProperty]
    private bool isDomainAnalysisOpen;

    [ObservableProperty]
    private bool isDomainAnalysisBusy;

    [ObservableProperty]
    private string domainAnalysisSummary = "";

    [ObservableProperty]
    private string domainAnalysisFileName = "";

    /// <summary>
    /// Each change also re-notifies HasDomainAnalysisError so bindings on it stay current.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDomainAnalysisError))]
    private string domainAnalysisError = "";

    [ObservableProperty]
    private bool isDomainAnalysisReady;

    [ObservableProperty]
    private bool hasDomainAnalysisCandidates;

    /// <summary>
    /// Nullable, so bindings must handle the case where no profile is selected.
    /// </summary>
    [ObservableProperty]
    private DomainTranslationProfile? selectedDomainProfile;

    [ObservableProperty]
    private string domainProfileName = "";

    [ObservableProperty]
    private string domainCategory = "";

    [ObservableProperty]
    private string domainTranslationStyle = "";

    [ObservableProperty]
    private string domainDescription = "";

    [ObservableProperty]
    private string domainDefaultTargetLanguage = "";

    [ObservableProperty]
    private bool domainUseRecentConversationContext;

    [ObservableProperty]
    private bool domainValidateTerminology;

    [ObservableProperty]
    private bool domainValidateNumbers;

    [ObservableProperty]
    private bool domainValidateDates;

    [ObservableProperty]
    private bool domainValidateCurrencies;
}
