/*
 * Holds the observable state of the main view model for the recording list, its share panel, the
 * release highlights dialog, configuration loading, the audio input restore message and the script
 * configuration panel. The CommunityToolkit generators turn each private field into a public
 * property that raises change notifications. Where a field carries NotifyPropertyChangedFor,
 * setting it also re-raises notifications for the named computed properties, so bindings to those
 * values refresh along with the field.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Infrastructure;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty] private string recordingListDeleteButtonLabel = "ПОДТВЕРДИТЬ УДАЛЕНИЕ";
    [ObservableProperty] private bool isRecordingListShareOpen;
    [ObservableProperty] private bool isRecordingListShareLoading;
    [ObservableProperty] private string recordingListShareUrl = "Нет ссылки на проверку транскрипта";

    /// <summary>
    /// A change here re-notifies four derived share properties (action label, state word,
    /// explanation and copy color), so all of the share panel's texts update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingListShareActionLabel))]
    [NotifyPropertyChangedFor(nameof(RecordingListShareStateWord))]
    [NotifyPropertyChangedFor(nameof(RecordingListShareStateExplanation))]
    [NotifyPropertyChangedFor(nameof(RecordingListShareCopyColor))]
    private bool isRecordingListShareEnabled = true;

    /// <summary>
    /// The copy color depends on both this flag and the enabled flag, so both fields notify it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingListShareCopyIcon))]
    [NotifyPropertyChangedFor(nameof(RecordingListShareCopyColor))]
    private bool isRecordingListShareCopied;

    [ObservableProperty]
    private string recordingListSearch = "";

    /// <summary>
    /// "Tất cả" (the first choice of the filter buttons and the period picker) is the default for both.
    /// </summary>
    [ObservableProperty]
    private string recordingListFilter = "Tất cả";

    [ObservableProperty]
    private string recordingListPeriod = "Tất cả";

    [ObservableProperty]
    private int recordingListPage = 1;

    /// <summary>
    /// Default of 15 recordings per page (the smallest size the picker offers); paging starts from page 1.
    /// </summary>
    [ObservableProperty]
    private int recordingListPageSize = 15;

    [ObservableProperty]
    private bool isRecordingListCapture;

    [ObservableProperty]
    private bool isRecordingListCompact;

    [ObservableProperty]
    private bool isReleaseHighlightsOpen;

    [ObservableProperty]
    private bool doNotShowReleaseHighlightsAgain;

    /// <summary>
    /// The initial value is an empty string, and HasReleaseHighlightsError is re-notified on each
    /// change of the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReleaseHighlightsError))]
    private string releaseHighlightsError = "";

    /// <summary>
    /// This flag starts as true. Each change makes ConfirmStartCommand re-query its CanExecute and
    /// re-notifies three dependent properties, so start and audio controls react when loading ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    private bool isConfigurationLoading = true;

    /// <summary>
    /// Each change re-notifies HasAudioInputRestoreMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAudioInputRestoreMessage))]
    private string audioInputRestoreMessage = "";

    [ObservableProperty]
    private bool isScriptConfigurationOpen;

    [ObservableProperty]
    private bool isScriptContentPreviewOpen;

    [ObservableProperty]
    private string scriptContentPreviewTitle = "";

    [ObservableProperty]
    private string scriptContentPreviewText = "";

    [ObservableProperty]
    private string scriptFileSizeLabel = "Размер неизвестен";

    [ObservableProperty]
    private string scriptStructurePreview = "";

    [ObservableProperty]
    private bool hasScriptSourceFile;
    /// <summary>
    /// The value is an integer section index. Each change re-notifies all seven IsScript…Section
    /// flags, so the bindings for every section refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScriptGeneralSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptContentSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptPreparedSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptRecognitionSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptAudioSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptCorrectionsSection))]
    [NotifyPropertyChangedFor(nameof(IsScriptTermsSection))]
    private int selectedScriptSection;
}
