/*
 * Holds the observable state behind the main view model's dialogs: the start preflight check, the
 * D-ID provider key and its connection test, the translation model and noise gate choices, the
 * recordings modal and the recording review player. The CommunityToolkit source generator turns
 * each field into a public property that raises PropertyChanged on assignment.
 * NotifyPropertyChangedFor also raises change for computed properties that read the field.
 * NotifyCanExecuteChangedFor makes the named commands re-query CanExecute, so buttons enable or
 * disable as this state changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Opening or closing the dialog re-queries ConfirmStartCommand, so its enablement follows the
    /// dialog state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isPreflightOpen;

    [ObservableProperty]
    private string preflightSummary = "Checking setup readiness…";

    [ObservableProperty]
    private bool isPresentationManagerOpen;

    /// <summary>
    /// Starts empty, and every edit re-queries both the test and save commands, so their
    /// availability can depend on the typed key.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestProviderConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCredentialPreferenceCommand))]
    private string apiKeyInput = string.Empty;

    [ObservableProperty]
    private string connectionTestLanguage = "English";

    [ObservableProperty]
    private string providerMessage = "Save a D-ID Streaming API key, then use Test connection to validate it.";

    [ObservableProperty]
    private bool providerConnectionValidated;

    /// <summary>
    /// Re-queries the test command when a test starts or ends, which lets it be blocked while one
    /// runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestProviderConnectionCommand))]
    private bool isProviderTestRunning;

    /// <summary>
    /// One assignment refreshes all nine dependent properties listed here; a new property computed
    /// from the model must be added to this list, or the view keeps its stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranslationMode))]
    [NotifyPropertyChangedFor(nameof(ProviderModelDisplayName))]
    [NotifyPropertyChangedFor(nameof(ModelFooterLabel))]
    [NotifyPropertyChangedFor(nameof(HasTranslationModelConfiguration))]
    [NotifyPropertyChangedFor(nameof(DomainConfigurationTitle))]
    [NotifyPropertyChangedFor(nameof(DomainConfigurationSubtitle))]
    [NotifyPropertyChangedFor(nameof(IsHighAccuracyDomain))]
    [NotifyPropertyChangedFor(nameof(IsContextualLiveTimelineVisible))]
    [NotifyPropertyChangedFor(nameof(LiveResponseLatencyDescription))]
    private TranslationModelOption selectedTranslationModel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditTranslationModel))]
    private bool canChangeTranslationModel = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomNoiseGate))]
    private NoiseGateModeOption selectedNoiseGateMode;

    /// <summary>
    /// Starts at -46; each change also refreshes CustomNoiseGateThresholdLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomNoiseGateThresholdLabel))]
    private double customNoiseGateThresholdDb = -46;

    [ObservableProperty]
    private bool isRecordingsModalOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLocalRecordingListEmptyState))]
    private bool isRecordingsLoading;

    [ObservableProperty]
    private string recordingsMessage = "Deepgram session audio is disabled.";

    [ObservableProperty]
    private bool hasRecordingArchives;

    [ObservableProperty]
    private bool isRecordingsUploading;

    [ObservableProperty]
    private bool isRecordingUploadCloseConfirmationOpen;

    /// <summary>
    /// The count and the known flag below notify the same two properties, so the label and color
    /// refresh when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PendingRecordingLabel))]
    [NotifyPropertyChangedFor(nameof(PendingRecordingColor))]
    private int pendingRecordingCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PendingRecordingLabel))]
    [NotifyPropertyChangedFor(nameof(PendingRecordingColor))]
    private bool isPendingRecordingCountKnown;

    /// <summary>
    /// Backing state for the local recording review modal and its embedded player.
    /// </summary>
    [ObservableProperty]
    private bool isRecordingReviewOpen;

    [ObservableProperty]
    private bool isRecordingReviewLoading;

    /// <summary>
    /// Toggling playback refreshes both the play/pause label and icon together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReviewPlayPauseLabel))]
    [NotifyPropertyChangedFor(nameof(ReviewPlayPauseIcon))]
    private bool isReviewPlaying;

    [ObservableProperty]
    private string recordingReviewTitle = "Recording";

    [ObservableProperty]
    private string recordingReviewMessage = "Select Play to review the original captured audio.";

    [ObservableProperty]
    private string recordingReviewPosition = "0:00 / 0:00";
}
