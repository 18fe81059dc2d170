/*
 * Builds the main view-model and holds its fields. The constructor stores the injected services
 * and fills in defaults for a few missing ones. It then builds the Chrome bridge and the
 * audio-input router, connects the session and fills the fixed option lists. Last, it starts
 * LoadConfigurationAsync and keeps that task so later code can wait on it. LoadConfigurationAsync
 * reads the settings on the thread pool, applies them through ApplySavedConfiguration while
 * loadingSavedConfiguration is set, matches the home devices, and clears IsConfigurationLoading on
 * every path. DescribeNativeDisplay reports the main window's screen, and the trailing interface
 * and record describe how the packaged Chrome extension is looked up and downloaded.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.App.Controls;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// The view-model's state: the services it was built with (audio devices, settings, sign-in,
/// backend authorization and account services, recording, uploads, the translation workspace, the
/// Chrome bridge, the contextual providers, updates and release highlights, and the desktop
/// pickers and interactions), the signed-in account and its backend session, the running session
/// and its audio input reservation, the coalescing slots that carry session events to the UI
/// thread, and the version counters, cancellation sources, gates and pending tasks with which
/// every asynchronous operation checks on return that it is still current. The constructor
/// stores the services, builds the audio-input router and the Chrome bridge around this
/// instance, subscribes to device and log-health changes, reads the saved configuration and
/// connects the session coordinator; nothing in it opens audio or the network.
/// </summary>
public sealed partial class MainViewModel
{
    // Texts and limits the pieces share.
    private const string EmptyMicrophoneMessage = "Không tìm thấy microphone. Hãy cắm microphone rồi nhấn Làm mới.";
    private const string EmptyDesktopMessage = "Không tìm thấy thiết bị đầu vào. Hãy kết nối line-in, USB mixer hoặc thiết bị ảo rồi nhấn Làm mới.";
    private const string EmptyChromeConnectedMessage = "Chưa có tab Chrome nào chia sẻ âm thanh. Mở tab cần dịch rồi bấm biểu tượng tiện ích để chia sẻ.";
    private const string EmptyChromeDisconnectedMessage = "Tiện ích Chrome chưa kết nối. Mở Chrome, kiểm tra tiện ích đã được cài và bật rồi nhấn Làm mới.";
    private const string ChromeUnpackedGuide = "Giải nén ZIP tiện ích vào một thư mục cố định. Trong Chrome, bật Chế độ dành cho nhà phát triển, chọn Tải tiện ích đã giải nén rồi chọn thư mục đó.";
    private const string SystemExclusionFailureTitle = "Âm thanh hệ thống không an toàn";
    private const string SystemExclusionStoppingMessage = "Đang dừng nguồn âm thanh hệ thống vì không còn bảo đảm loại trừ âm thanh của ứng dụng.";
    private const string SystemExclusionStoppedMessage = "Đã dừng nguồn âm thanh hệ thống vì không bảo đảm loại trừ âm thanh của ứng dụng.";
    /// <summary>
    /// An input peak at or above this fraction of full scale counts as speech, the same level the
    /// session treats as voiced input awaiting a response.
    /// </summary>
    private const double SpeechPeakThreshold = 0.02;
    /// <summary>
    /// A Chrome clock estimate older than this is not shown, the same age limit the session's
    /// latency and clock-skew measurements use.
    /// </summary>
    private const double ChromeClockEstimateMaximumAgeMs = 10_000;

    // Services the view-model was built with; any of them may be missing in capture fixtures.
    private readonly IAudioDeviceService audio;
    private readonly ISettingsRepository? settings;
    private readonly IDiagnosticLog diagnosticLog;
    private readonly ISecretStore? secretStore;
    private readonly IProviderConnectionProbe? connectionProbe;
    private readonly IClipboardInteraction? transcriptClipboard;
    private readonly ITranscriptExportDestination? transcriptExportDestination;
    private readonly IRecordingFolderPicker? recordingFolderPicker;
    private readonly ILogFolderInteraction? logFolderInteraction;
    private readonly string? diagnosticLogFolder;
    private readonly IAuthenticationService authentication;
    private readonly ITranslationAuthorizationService? translationAuthorization;
    private readonly IAccountBootstrapService? accountBootstrap;
    private readonly IAccountSessionService? accountSessions;
    private readonly IChromeExtensionDownloadClient? chromeExtensionDownloadClient;
    private readonly ISessionRecordingController? recording;
    private readonly string automaticRecordingRootDirectory;
    private readonly string legacyRecordingRootDirectory;
    private readonly IWaveRecoveryInteraction? waveRecovery;
    private readonly RecordingUploadClient? recordingUploadClient;
    private readonly ITranslationWorkspaceRepository? translationWorkspace;
    private readonly ITranslationFilePicker? translationFilePicker;
    private readonly IScriptParser? scriptParser;
    private readonly BackendContextualProviderFactory? contextualProviders;
    private readonly SessionTranscriptStore transcriptStore;
    private readonly ChromeAudioInputService chromeInput;
    private readonly AudioInputRouter audioInputs;
    private readonly Func<ITranslationProvider, ITranslationProvider>? quickProviderDecorator;
    private readonly Func<IRealtimeTranscriptionProvider, IRealtimeTranscriptionProvider>? contextualTranscriptionDecorator;
    private readonly bool automaticChromeConnection;
    private readonly AppUpdateClient? appUpdateClient;
    private readonly ReleaseHighlightsService? releaseHighlights;
    private readonly RecordingArchiveIndex recordingArchiveIndex;
    /// <summary>
    /// Created here rather than passed in, so unlike most of the services above it is never null.
    /// </summary>
    private readonly PresentationPlaybackCursor presentationPlayback = new();

    // Session coordinator and the dispatcher its events are posted through (set by
    // InitializeSession).
    private ISessionCoordinator session = null!;
    /// <summary>
    /// Both fields are declared non-null with null! but hold null until the constructor's call to
    /// InitializeSession. Anything that reads them before that call gets null, which is why that
    /// call comes before the steps that pass dispatchSession on.
    /// </summary>
    private Action<Action> dispatchSession = null!;

    // Account and backend session.
    private AuthenticationSession? currentAuthentication;
    private TranslationAuthorizationSession? activeBackendSession;
    private TranslationAuthorizationSession? confirmedTestEnd;
    private AccountSession? activeAccountSession;
    private EntitlementSnapshot? entitlementSnapshot;
    private DateTimeOffset entitlementServerBaseline;
    /// <summary>
    /// Paired with the server baseline above it, as the AI pair below is. The long is a separate
    /// counter reading taken alongside the server time rather than a second DateTimeOffset, so it
    /// is not affected by changes to the wall clock.
    /// </summary>
    private long entitlementMonotonicBaseline;
    private DispatcherTimer? entitlementTimer;
    private DateTimeOffset aiServerBaseline;
    private long aiMonotonicBaseline;
    private DispatcherTimer? aiTimer;
    private bool aiTestEnding;
    private bool pendingAiTestStart;
    private bool paidSessionStartSucceeded;
    /// <summary>
    /// These three start null, unlike the Task fields initialised to Task.CompletedTask. Code that
    /// waits on them must test for null first.
    /// </summary>
    private Task? accountLogoutTask;
    private Task? accountExpiryTask;
    private Task? applicationShutdownTask;
    private int authenticationStartupAdmission;
    private bool credentialCleanupPending;
    private bool storedCredentialLoadAttempted;
    private bool sessionCleanupUnconfirmed;
    /// <summary>
    /// Each gate is created with a count of one and a maximum of one, so it admits a single holder
    /// at a time. A second caller waits until the first releases, and a release without a matching
    /// wait would exceed the maximum and throw.
    /// </summary>
    private readonly SemaphoreSlim accountTransitionGate = new(1, 1);
    private readonly SemaphoreSlim providerCredentialRefreshGate = new(1, 1);
    private readonly SemaphoreSlim paidBackendEndGate = new(1, 1);
    private readonly SemaphoreSlim testBackendEndGate = new(1, 1);
    private readonly SemaphoreSlim localSessionEndGate = new(1, 1);
    private string? quickGoogleRefreshOwner;
    private long quickGoogleRefreshFinishedAt;
    private long contextualRefreshFinishedAt;
    private string? contextualClaimOwner;
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, so two names that differ only in letter
    /// case are kept as separate entries.
    /// </summary>
    private readonly Dictionary<string, string> contextualClaimedSecrets = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the pair of session id and scope, so the same scope under two sessions holds two
    /// separate values.
    /// </summary>
    private readonly Dictionary<(string SessionId, string Scope), long> contextualHealthyPlayback = [];
    private readonly HashSet<string> contextualPreviewScopes = new(StringComparer.Ordinal);
    private readonly List<string?> usageHistoryPageCursors = [];
    private string accountDefaultTranslationMode = "quick";
    private bool applyingAccountTranslationMode;
    private (string OwnerUid, string MaxMode, bool Flexible)? pendingTranslationModePolicy;
    /// <summary>
    /// Pending-work tasks start as an already completed task, so awaiting one before any operation
    /// has begun finishes at once without a null check.
    /// </summary>
    private Task translationModePolicyRefreshCompletion = Task.CompletedTask;
    private Task translationModePolicyTask = Task.CompletedTask;
    private long modePreferenceVersion;
    private Task modePreferenceIoCompletion = Task.CompletedTask;
    private TranslationModelOption? lastAcceptedTranslationModel;
    private AiProvider acceptedAiProvider;
    private bool restoringAiProvider;
    private int providerRevision;
    private CancellationTokenSource? providerTestCancellation;
    private Task providerTestCompletion = Task.CompletedTask;
    /// <summary>
    /// User keys are compared ordinally, so identifiers that differ only in letter case count as
    /// different users.
    /// </summary>
    private readonly HashSet<string> releaseHighlightsPresentedUsers = new(StringComparer.Ordinal);

    // Running session.
    private long sessionGeneration;
    private bool acceptsInputLevel;
    private SessionStartRequest? resumeRequest;
    private bool resumeMarkerPending;
    private bool pendingMutedStart;
    private CancellationTokenSource? sessionStartCancellation;
    private Task sessionStartCompletion = Task.CompletedTask;
    private Task? localSessionStopTask;
    private bool localSessionCleanupUncertain;
    private long liveTranscriptMinimumGeneration;
    private bool exitApproved;
    private string? pendingPage;
    private DomainTranslationProfile? activeSessionDomainProfile;
    private ScriptTranslationProfile? activeSessionScriptProfile;
    private IReadOnlyList<DomainTranslationProfile> sessionDomainProfiles = [];
    private IReadOnlyList<ScriptTranslationProfile> sessionScripts = [];
    private ContextualProfileLibrary? sessionProfileLibrary;
    private SessionResourceOption? activeLiveResource;
    private bool suppressLiveResourceSwitch;
    private CancellationTokenSource? liveContextSwitchCancellation;
    private Task? liveContextSwitchCompletion = Task.CompletedTask;
    private long liveContextSwitchVersion;
    private Guid? audioRecoveryRoute;
    private Guid? pendingSwapRoute;
    private long systemExclusionStopGeneration;
    private Task systemExclusionStopCompletion = Task.CompletedTask;
    private int deviceLossPausePending;
    private bool speechActive;
    private long speechStartedAt;
    private long lastVoiceAt;
    private int speechSequence;
    /// <summary>
    /// Not readonly, unlike the other dictionaries, so a whole new baseline can replace the old one
    /// instead of being edited in place.
    /// </summary>
    private Dictionary<Guid, (string Language, bool Enabled)> languageBaseline = [];
    private string sourceBaseline = "";

    // Session events waiting for the UI thread.
    private SessionInputLevel? pendingInputLevel;
    private int inputLevelQueued;
    /// <summary>
    /// A concurrent dictionary, so entries can be written from threads other than the UI thread.
    /// Keys are compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionOutputLevel> pendingOutputLevels = new(StringComparer.Ordinal);
    private int outputLevelQueued;
    private SessionAudioHealthUpdate? pendingAudioHealth;
    private int audioHealthQueued;
    /// <summary>
    /// Holds at most one waiting update for each combination of stream, side and segment id.
    /// Segments of different streams, or the source and target sides of one stream, never share an
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid StreamId, bool IsSource, string SegmentId), SessionTranscriptUpdate> pendingTranscripts = new();
    private int transcriptQueued;
    private int applyingTranscriptBatch;
    /// <summary>
    /// A plain Dictionary is not safe for concurrent use, so code that reaches transcriptAssemblies
    /// from more than one thread must hold this lock.
    /// </summary>
    private readonly object transcriptAssemblyGate = new();
    private readonly Dictionary<(Guid StreamId, bool IsSource), TranscriptStreamAssembly> transcriptAssemblies = [];
    /// <summary>
    /// Not initialised here. The constructor copies the store's current snapshot into it as soon as
    /// the store has been chosen.
    /// </summary>
    private SessionTranscriptSnapshot transcriptSnapshot;
    private (string Provider, string Model)? transcriptProviderMetadata;

    // Latency and audio health.
    private readonly object responseLatencyGate = new();
    /// <summary>
    /// Target keys ignore letter case, so two language codes that differ only in case share one
    /// latency state.
    /// </summary>
    private readonly Dictionary<string, ResponseLatencyState> responseLatencyByTarget = new(StringComparer.OrdinalIgnoreCase);
    private long responseLatencyGeneration;
    private readonly object contextualResponseLatencyGate = new();
    /// <summary>
    /// Tuple keys use the default string comparison, which is case-sensitive. Unlike the dictionary
    /// above, a language code in another letter case here gives a separate window.
    /// </summary>
    private readonly Dictionary<(Guid RouteId, string TargetLanguage), ContextualResponseLatencyWindow> contextualResponseLatencyByRoute = [];
    private ContextualLatencyStatistics? contextualLatencyStatistics;
    private IBackendTranslationLatencyDiagnostics? contextualBackendLatencyDiagnostics;
    private SessionAudioHealthUpdate? audioHealthSnapshot;
    private long lastAudioHealthLogTimestamp;
    private long loggedAudioHealthGeneration;
    private long criticalAudioHealthAlertGeneration;
    /// <summary>
    /// The set answers whether an event key has been seen. The queue holds the same keys in
    /// first-in, first-out order, so the oldest entry is the one that comes off first.
    /// </summary>
    private readonly HashSet<(long Timestamp, string Code, string? DeviceId)> loggedAudioEvents = [];
    private readonly Queue<(long Timestamp, string Code, string? DeviceId)> audioEventLogOrder = new();
    private string audioEventFilter = "Tất cả";
    private bool internetWarningHeld;
    private long internetWarningHoldUntil;
    private DispatcherTimer? internetWarningHoldTimer;
    private DiagnosticLogHealth diagnosticHealth = new(false, false, 0);

    // Audio devices and inputs.
    private AudioEndpoint[] lastAudioDeviceSnapshot = [];
    private long homeDeviceScanVersion;
    private Task homeDeviceScanCompletion = Task.CompletedTask;
    private Task microphonePreviewCompletion = Task.CompletedTask;
    private AudioInputSelection? selectedAudioInputSelection;
    private SavedAudioInputSource? savedAudioInputSource;
    private string? rememberedSourceEndpointId;
    private bool applyingAudioInputSelection;
    private AudioInputRouter.Reservation? sessionInputReservation;
    private AudioInputSelectionSnapshot? preflightInputSource;
    private long preflightReadVersion;
    private long audioInputDiscoveryVersion;
    private bool audioInputDiscoveryFailed;
    private TaskCompletionSource? audioInputDiscoveryOwner;
    private Task audioInputDiscoveryCompletion = Task.CompletedTask;
    private Task audioInputActivityCompletion = Task.CompletedTask;
    private bool audioInputChooserCaptureFixture;
    private AudioInputSourceType? audioSourcePresentationCaptureType;
    private bool inputStartupFailurePresented;
    private bool inputStartupCleanupFailurePresented;
    private readonly Dictionary<string, SavedMicrophoneNoiseGate> microphoneNoiseGates = new(StringComparer.Ordinal);
    private bool loadingNoiseGateConfiguration;

    // Chrome bridge.
    private ChromeSharePermission chromeSharePermission = new(false, false);
    private ChromeCaptureIntent? chromeCaptureIntent;
    private AudioInputSelection? preparedChromeStartSource;
    private int refreshingChromePermission;
    /// <summary>
    /// Starts enabled. ApplySavedConfiguration overwrites it with the saved value once a
    /// configuration is read.
    /// </summary>
    private bool chromeAutomaticConnectionEnabled = true;
    private bool chromeClosureRequested;
    /// <summary>
    /// Starts as closed, so the bridge counts as closed until something opens it.
    /// </summary>
    private bool chromeBridgeClosed = true;
    private Task<bool>? chromeBridgeClosureTask;
    private Task chromeBridgeOperationCompletion = Task.CompletedTask;
    private CancellationTokenSource? chromeOperationCancellation;
    private Task chromeOriginalAudioOperation = Task.CompletedTask;
    private bool isChromeOriginalAudioUpdating;
    /// <summary>
    /// Defaults to true until ApplySavedConfiguration replaces it with the saved choice.
    /// </summary>
    private bool continueChromeOriginalAudio = true;
    private string? dismissedChromeChooserCaptureIdentity;
    private bool presentedChromeDisconnectWithoutClosure;
    private bool chromeSharePresentationCaptureEnabled;
    private bool chromeSharePresentationCaptureRestart;
    private ChromeSharePresentationSnapshot? chromeSharePresentationCapture;
    private string? chromePeerVersionCapture;
    private CancellationTokenSource? chromeExtensionDownloadCancellation;
    private Task chromeExtensionDownloadCompletion = Task.CompletedTask;

    // Configuration.
    private bool loadingSavedConfiguration;
    private Task configurationInitializationCompletion = Task.CompletedTask;
    private ConfigurationWrite? pendingConfigurationWrite;
    private long configurationWriteVersion;
    private long successfulConfigurationWriteVersion;
    private Task configurationWriteCompletion = Task.CompletedTask;
    private SavedPresentationPreferences? presentationPreferences;
    private string? rememberedRecordingReviewOutputEndpointId;

    // Updates.
    private AppRelease? availableRelease;
    private string? lastPromptedReleaseVersion;
    private DispatcherTimer? updateCheckTimer;
    private int updateCheckInProgress;
    private long updateCheckVersion;
    private CancellationTokenSource? updateCheckCancellation;
    private Task updateCheckCompletion = Task.CompletedTask;
    private long updateDownloadVersion;
    private CancellationTokenSource? updateDownloadCancellation;
    private Task updateDownloadCompletion = Task.CompletedTask;

    // Recording and recording lists.
    private CancellationTokenSource? recordingStartCancellation;
    private RecordingStartCancellationOwner? recordingStartCancellationOwner;
    private Task recordingStartTask = Task.CompletedTask;
    private Task recordingStopTask = Task.CompletedTask;
    private CancellationTokenSource? recordingMonitorCancellation;
    private bool recordingFinalized;
    private bool recordingFailureAlertShown;
    private long? recordingGeneration;
    private bool automaticRecording;
    private Guid automaticRecordingArchiveId;
    /// <summary>
    /// Starts true, so the first check finds the archive index out of date.
    /// </summary>
    private bool recordingArchiveIndexNeedsRefresh = true;
    /// <summary>
    /// The task and cancellation lists below are plain lists, which are not safe for concurrent
    /// use. Any access from more than one thread has to hold this lock.
    /// </summary>
    private readonly object recordingIoGate = new();
    private readonly List<Task> recordingIoTasks = [];
    private readonly List<Task> recordingIndexIoTasks = [];
    private readonly List<CancellationTokenSource> recordingActionCancellations = [];
    private readonly SemaphoreSlim recordingIndexReadGate = new(1, 1);
    private long recordingIndexReadVersion;
    private CancellationTokenSource? recordingIndexReadCancellation;
    private CancellationTokenSource? recordingsScanCancellation;
    private int recordingListLifecycle;
    private int recordingListShareGeneration;
    private int recordingListShareCopyGeneration;
    private Guid recordingListShareArchiveId;
    private CancellationTokenSource? recordingShareReadsCancellation;
    private readonly SemaphoreSlim recordingShareStatusGate = new(1, 1);
    private RecordingActionOwner? recordingShareRead;
    private RecordingActionOwner? recordingShareMutation;
    private RecordingActionOwner? recordingRenameMutation;
    private bool recordingCloudMutationActive;
    private bool localRecordingDeleteActive;
    /// <summary>
    /// Keys ignore letter case, so two paths that differ only in case map to one row state.
    /// </summary>
    private readonly Dictionary<string, RecordingRowUiState> recordingRowStates = new(StringComparer.OrdinalIgnoreCase);
    private RecordingArchiveItem[] pendingLocalDeletions = [];
    private RecordingArchiveItem? pendingLocalRecording;
    private CloudRecordingArchiveItem[] pendingCloudDeletions = [];
    private CloudRecordingArchiveItem? pendingCloudRecording;
    private int cloudLibraryGeneration;
    private CancellationTokenSource? cloudRecordingsCancellation;
    private CancellationTokenSource? cloudSummariesCancellation;
    /// <summary>
    /// The queue keeps the upload order. The set beside it holds the same recordings' paths,
    /// ignoring case, so a recording that is already waiting can be recognised without scanning the
    /// queue.
    /// </summary>
    private readonly Queue<RecordingArchiveItem> recordingsUploadQueue = new();
    private readonly HashSet<string> recordingsUploadQueuedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RecordingUploadProgress> recordingsUploadProgress = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? recordingsUploadCancellation;
    private CancellationTokenSource? activeRecordingUploadCancellation;
    private string? activeRecordingUploadPath;
    private RecordingArchiveReviewData? reviewData;
    private RecordingReviewPlayer? reviewPlayer;
    private DispatcherTimer? reviewTimer;
    private int recordingReviewLoadGeneration;
    private CancellationTokenSource? recordingReviewLoadCancellation;
    private CancellationTokenSource? recordingReviewPlaybackCancellation;
    private CloudPlaybackBuffer? recordingReviewCloudCache;
    private Task recordingReviewCloudCleanup = Task.CompletedTask;
    private CancellationTokenSource? waveRecoveryCancellation;
    private Task waveRecoveryTask = Task.CompletedTask;

    // Domain profiles.
    private DomainTranslationProfile? activeDomainProfile;
    private DomainTranslationProfile? pendingDomainProfile;
    private DomainTranslationProfile? pendingDomainDeleteProfile;
    private DomainTranslationMemoryEntry? pendingDomainMemoryDelete;
    private bool pendingNewDomainProfile;
    private bool creatingDomainProfile;
    private bool loadingDomainDraft;
    private string domainDraftBaseline = "";
    private long domainConfigurationVersion;
    private long domainRenameVersion;
    private CancellationTokenSource? domainImportCancellation;
    private CancellationTokenSource? domainAnalysisCancellation;
    private CancellationTokenSource? domainMemorySearchDelay;
    private string? pendingDomainImportCsv;
    private GlossaryCsvPreview? pendingDomainImportPreview;

    // Scripts.
    private PickedTranslationFile? pendingScriptFile;
    private ScriptSourceFile? scriptSourceFile;
    private IReadOnlyList<ScriptSegment> scriptSegments = [];
    private IReadOnlyList<DomainTranslationProfile> scriptSupportProfiles = [];
    private bool loadingScriptDraft;
    private bool creatingScriptProfile;
    private long scriptConfigurationVersion;
    private CancellationTokenSource? scriptImportCancellation;
    private CancellationTokenSource? scriptPreparationCancellation;
    private bool scriptPreparationCancelRequested;
    private bool scriptPreparationApproved;
    private long scriptPreparationViewVersion;
    private ScriptTranslationProfile? scriptTranslationEditorProfile;
    private long scriptTranslationEditorVersion;
    private bool editingPendingScriptTranslations;
    private bool returnToScriptPreparationAfterEditing;
    /// <summary>
    /// Keys ignore letter case, so language keys in different cases share one voice entry.
    /// </summary>
    private readonly Dictionary<string, string> pendingGoogleScriptVoices = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Task> cancelledScriptCacheChecks = [];
    private readonly SemaphoreSlim scriptAudioCacheReadGate = new(1, 1);

    // Workspace writes.
    private readonly object workspaceWriteGate = new();
    /// <summary>
    /// Pending workspace write tasks. They share one plain list, so they are reached under
    /// workspaceWriteGate.
    /// </summary>
    private readonly List<Task> workspaceWrites = [];

    // Update dialog.
    [ObservableProperty]
    private bool isUpdateModalOpen;

    /// <summary>
    /// Each [ObservableProperty] field in this group gets a generated public property with a
    /// capitalised name, such as IsCheckingForUpdates, that raises change notification. Code should
    /// set the property rather than the field, or bound views are not told about the change.
    /// </summary>
    [ObservableProperty]
    private bool isCheckingForUpdates;

    /// <summary>
    /// A change here also raises a change notification for IsUpdateCurrent, since that property is
    /// derived from this flag and from isUpdateAvailable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateCurrent))]
    private bool isUpdateCheckComplete;

    /// <summary>
    /// Like isUpdateCheckComplete, a change here re-announces IsUpdateCurrent.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateCurrent))]
    private bool isUpdateAvailable;

    [ObservableProperty]
    private bool isUpdateDownloading;

    [ObservableProperty]
    private bool isUpdateDownloadStarted;

    [ObservableProperty]
    private bool isUpdateFailed;

    /// <summary>
    /// Changing the progress also re-announces UpdateProgressLabel, so the label text refreshes
    /// together with the value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateProgressLabel))]
    private double updateProgress;

    [ObservableProperty]
    private string updateVersionLabel = "";

    [ObservableProperty]
    private string updateFileSizeLabel = "";

    [ObservableProperty]
    private string updateReleaseDateLabel = "";

    [ObservableProperty]
    private bool isUpdateReleaseDateVisible;

    /// <summary>
    /// Get-only and created empty. Views bind to this one instance, so it must be changed in place
    /// with Add, Remove or Clear rather than replaced.
    /// </summary>
    public ObservableCollection<CloudRecordingArchiveItem> CloudRecordingArchives { get; } = [];

    /// <summary>
    /// Most optional services stay null when not supplied. Defaults are substituted only for the
    /// diagnostic log, the transcript store, the recording folders, the Chrome bridge options and
    /// the device id.
    /// </summary>
    internal MainViewModel(
        IAudioDeviceService audio,
        ISettingsRepository? settings,
        ISessionCoordinator? coordinator,
        IDiagnosticLog? diagnosticLog,
        ISecretStore? secretStore,
        IProviderConnectionProbe? connectionProbe,
        IClipboardInteraction? transcriptClipboard,
        ITranscriptExportDestination? transcriptExportDestination,
        IRecordingFolderPicker? recordingFolderPicker,
        ILogFolderInteraction? logFolderInteraction,
        string? diagnosticLogFolder,
        Action<Action>? dispatch,
        IAuthenticationService authentication,
        ITranslationAuthorizationService? translationAuthorization,
        IAccountBootstrapService? accountBootstrap,
        IAccountSessionService? accountSessions,
        IChromeExtensionDownloadClient? chromeExtensionDownloadClient,
        string? deviceId,
        ISessionRecordingController? recording,
        string? automaticRecordingRootDirectory,
        string? legacyRecordingRootDirectory,
        IWaveRecoveryInteraction? waveRecovery,
        RecordingUploadClient? recordingUploadClient,
        ITranslationWorkspaceRepository? translationWorkspace,
        ITranslationFilePicker? translationFilePicker,
        IScriptParser? scriptParser,
        BackendContextualProviderFactory? contextualProviders,
        SessionTranscriptStore? transcriptStore,
        IAudioInputSourceCatalog? systemAudioInputs,
        Func<string, ISecretStore>? chromeSecrets,
        ChromeBridgeOptions? chromeBridgeOptions,
        Func<ITranslationProvider, ITranslationProvider>? quickProviderDecorator,
        Func<IRealtimeTranscriptionProvider, IRealtimeTranscriptionProvider>? contextualTranscriptionDecorator,
        bool automaticChromeConnection,
        AppUpdateClient? appUpdateClient,
        ReleaseHighlightsService? releaseHighlights)
    {
        this.audio = audio;
        this.settings = settings;
        // A missing log becomes the shared no-op log, so later code can write diagnostics without
        // a null check.
        this.diagnosticLog = diagnosticLog ?? NullDiagnosticLog.Instance;
        this.secretStore = secretStore;
        this.connectionProbe = connectionProbe;
        this.transcriptClipboard = transcriptClipboard;
        this.transcriptExportDestination = transcriptExportDestination;
        this.recordingFolderPicker = recordingFolderPicker;
        this.logFolderInteraction = logFolderInteraction;
        this.diagnosticLogFolder = diagnosticLogFolder;
        this.authentication = authentication;
        this.translationAuthorization = translationAuthorization;
        this.accountBootstrap = accountBootstrap;
        this.accountSessions = accountSessions;
        this.chromeExtensionDownloadClient = chromeExtensionDownloadClient;
        this.recording = recording;
        // Recordings default to a folder under the per-user data root; without a separate legacy
        // folder the same root is the only place recordings are looked for and deleted.
        this.automaticRecordingRootDirectory = automaticRecordingRootDirectory
            ?? Path.Combine(LiveTranslateDataPaths.ForCurrentUser().Root, "Recordings");
        this.legacyRecordingRootDirectory = legacyRecordingRootDirectory ?? this.automaticRecordingRootDirectory;
        this.waveRecovery = waveRecovery;
        this.recordingUploadClient = recordingUploadClient;
        this.translationWorkspace = translationWorkspace;
        this.translationFilePicker = translationFilePicker;
        this.scriptParser = scriptParser;
        this.contextualProviders = contextualProviders;
        // A fresh store is used when none is given. The snapshot field is then filled from
        // whichever store was kept, so the two agree from the start.
        this.transcriptStore = transcriptStore ?? new SessionTranscriptStore();
        transcriptSnapshot = this.transcriptStore.Snapshot;
        this.quickProviderDecorator = quickProviderDecorator;
        this.contextualTranscriptionDecorator = contextualTranscriptionDecorator;
        this.automaticChromeConnection = automaticChromeConnection;
        this.appUpdateClient = appUpdateClient;
        this.releaseHighlights = releaseHighlights;
        // The index receives the resolved automatic folder but the legacy argument exactly as
        // given, which may be null, rather than the field that falls back to the automatic folder.
        recordingArchiveIndex = new RecordingArchiveIndex(this.automaticRecordingRootDirectory, legacyRecordingRootDirectory);

        // The Chrome bridge asks this view-model whether a share may start and reserves the
        // producer through the router. The router serves microphones and line inputs from the
        // capture-device catalog (each source opens its own capture from
        // CreateSelectedInputCapture), application and system sound from the system catalog when
        // there is one, and Chrome tabs from the bridge's catalog.
        chromeInput = new ChromeAudioInputService(
            chromeSecrets, CanAcceptChromeShare, chromeBridgeOptions ?? new ChromeBridgeOptions(),
            selection => ReserveChromeProducer(selection)!);
        // Both branches build the same capture-device catalog first and put the bridge's catalog
        // last. The only difference is whether the system catalog sits between them when one was
        // supplied.
        IAudioInputSourceCatalog[] catalogs = systemAudioInputs is null
            ? [new CaptureDeviceAudioInputCatalog(audio, DesktopAudio.Capture(false, false, "Microphone"), CreateSelectedInputCapture), chromeInput.Catalog]
            : [new CaptureDeviceAudioInputCatalog(audio, DesktopAudio.Capture(false, false, "Microphone"), CreateSelectedInputCapture), systemAudioInputs, chromeInput.Catalog];
        audioInputs = new AudioInputRouter(catalogs);
        // Sets session and dispatchSession. It must stay before InitializeDiagnosticLogHealth
        // further down, which receives dispatchSession and would otherwise get null.
        InitializeSession(coordinator, dispatch);

        // These handlers are attached before the configuration is loaded. Routes that
        // ApplySavedConfiguration adds therefore raise UpdateRoutesCollection like any later
        // change.
        Routes.CollectionChanged += UpdateRoutesCollection;
        SessionResources.CollectionChanged += UpdateSessionResourcesCollection;
        UpdateCandidates.CollectionChanged += UpdateUpdatesCollection;
        ScriptPreparationTargets.CollectionChanged += UpdateScriptRowsCollection;

        // The four mode options are added before ApplyAccountTranslationMode runs below.
        TranslationModels.Add(new TranslationModelOption(TranslationModes.Quick, "Dịch trực tiếp"));
        TranslationModels.Add(new TranslationModelOption(TranslationModes.Domain, "Chuyên ngành"));
        TranslationModels.Add(new TranslationModelOption(TranslationModes.DomainHighAccuracy, "Chính xác cao"));
        TranslationModels.Add(new TranslationModelOption(TranslationModes.Script, "Kịch bản"));
        NoiseGateModes =
        [
            new(NoiseGateMode.Disabled, "Tắt", "Không lọc; mọi âm thanh từ microphone đều được gửi đi."),
            new(NoiseGateMode.Sensitive, "Nhạy", "Giữ cả giọng nói nhỏ; hợp với phòng yên tĩnh."),
            new(NoiseGateMode.Automatic, "Tự động", "Ngưỡng theo độ ồn nền đo được; hợp với đa số phòng."),
            new(NoiseGateMode.LowSensitivity, "Ít nhạy", "Bỏ qua tiếng ồn xung quanh lớn; cần nói gần microphone."),
            new(NoiseGateMode.Custom, "Tùy chỉnh", "Tự đặt ngưỡng từ -60 đến -20 dBFS.")
        ];
        AudioInputGroups =
        [
            new(AudioInputSourceType.Microphone, "Microphone"),
            new(AudioInputSourceType.PhysicalInputDevice, "Thiết bị đầu vào"),
            new(AudioInputSourceType.ApplicationLoopback, "Âm thanh ứng dụng"),
            new(AudioInputSourceType.SystemLoopback, "Âm thanh hệ thống"),
            new(AudioInputSourceType.ChromeTab, "Tab Chrome")
        ];
        DomainCategories = ["Chung", "Logistics / Xuất nhập khẩu", "Sản xuất", "Tài chính", "Y tế", "Tùy chỉnh"];
        DomainTranslationStyles = ["Tự nhiên", "Trang trọng", "Kỹ thuật", "Ngắn gọn"];
        // The list starts with the all-languages entry, followed by the display name of each
        // contextual language in catalog order.
        DomainGlossaryLanguageFilters = ["Tất cả ngôn ngữ", .. SupportedLanguageCatalog.Contextual.Select(language => language.DisplayName)];
        // Assigns the same list object, so the memory filter and the glossary filter share one
        // instance.
        DomainMemoryLanguageFilters = DomainGlossaryLanguageFilters;
        // Each editor gets the result of its own call rather than one shared list.
        DomainCorrectionOptions = CreateCorrectionOptions();
        ScriptCorrectionOptions = CreateCorrectionOptions();
        ScriptKindsForUi =
        [
            new(ScriptKinds.Fixed, "Kịch bản cố định"),
            new(ScriptKinds.Outline, "Dàn ý"),
            new(ScriptKinds.LiveOnly, "Chỉ dịch trực tiếp")
        ];
        OffScriptBehaviorsForUi =
        [
            new(OffScriptBehaviors.Translate, "Dịch bình thường", "Phần nói ngoài kịch bản được dịch trực tiếp như lời nói thường."),
            new(OffScriptBehaviors.TranslateAndWarn, "Dịch và cảnh báo", "Vẫn dịch phần ngoài kịch bản và báo cho người điều phối."),
            new(OffScriptBehaviors.WarnOnly, "Chỉ cảnh báo", "Không dịch phần ngoài kịch bản, chỉ báo cho người điều phối.")
        ];
        // The spread copies the standard sensitivities into a new collection, so changes to these
        // options leave the standard set untouched.
        ScriptSensitivityOptions = [.. StandardScriptSensitivities];
        // Starts with only the unlinked choice, whose id is null.
        ScriptDomainOptions = [new ScriptDomainOption(null, "Không liên kết hồ sơ")];
        TranscriptSearchScopes = ["Cả hai", "Văn bản gốc", "Bản dịch đang chọn"];
        TranscriptExportScopes = ["Tất cả", "Văn bản gốc", "Bản dịch đang chọn"];
        (NativeDisplayName, NativeDisplayMode, NativeDisplayFactors) = DescribeNativeDisplay();
        RecordingChoices = [];
        UsageHistory = [];
        RecordingArchives = [];
        RecordingReviewTracks = [];
        RecordingReviewTranscriptRows = [];
        AudioInputMetrics = [];
        AudioEchoMetrics = [];
        AudioTransportMetrics = [];
        AudioAdvancedMetrics = [];
        AudioHealthOutputs = [];
        AudioHealthWarnings = [];
        AudioHealthRecommendations = [];
        AudioRecentEvents = [];
        AudioAdvancedGroups = [];
        ScriptSessionLanguages = [];
        ScriptProfiles = [];
        ScriptAudioTargets = [];
        ScriptPreparedTargets = [];
        ScriptTranslationRows = [];
        TranscriptSourceSegments = [];
        TranscriptStreams = [];
        LiveSourceSegments = [];
        LiveTargetSegments = [];
        AudioInputChoices = [];
        // Texts with no value of their own start empty until a sign-in, a search, a script or a
        // session fills them.
        DeviceCode = LoginUsername = LoginPassword = LoginMessage = AccountDisplayName = AccountUsername = "";
        EntitlementRemainingLabel = EntitlementUsedLabel = "";
        ScriptLiveCurrentSegmentLabel = ScriptLiveCurrentSegmentText = ScriptPreparationHeader = "";
        SessionPreparationTitle = SessionPreparationSubtitle = SessionResourceSearch = "";
        LiveContextSuggestionText = LiveContextSuggestionDescription = TranscriptSearch = "";
        ScriptTranslationsSummary = ScriptLiveStatus = ScriptRenameText = "";
        // Both scopes start at the first entry of their lists.
        TranscriptSearchScope = TranscriptSearchScopes[0];
        TranscriptExportScope = TranscriptExportScopes[0];
        // The transcript follows new text until the reader turns that off.
        TranscriptAutoScroll = true;
        // The recording list is wired to this instance's own counting and directory-deletion
        // methods.
        CountPendingRecordingArchives = CountPendingOwnedArchives;
        DeleteLocalRecordingFiles = DeleteLocalRecordingDirectory;
        AppVersionLabel = AppBuildIdentity.VersionLabel;
        // A missing device id is shown as an empty string rather than null.
        DeviceId = deviceId ?? "";

        // The view-model starts in quick mode. The same mode is passed as both the mode to apply
        // and the last argument.
        ApplyAccountTranslationMode(TranslationModes.Quick, CanChangeTranslationModel, TranslationModes.Quick);
        ApplyNoiseGatePreference(null);
        ResetScriptProfileDraft();
        ResetDomainProfileDraft();

        InitializeAiProviderSettings();
        InitializeChromeNotifications();
        // Receives the dispatcher that InitializeSession stored earlier in this constructor.
        InitializeDiagnosticLogHealth(dispatchSession);
        // Only device services that also implement IAudioDeviceMonitor raise DevicesChanged. With
        // any other service, the device list changes only when it is scanned again.
        if (audio is IAudioDeviceMonitor monitor)
        {
            monitor.DevicesChanged += AudioDevicesChanged;
        }
        // Started but not awaited, and the task is kept. The method runs synchronously up to its
        // first await, so with no settings repository there is no Task.Run. In that case the whole
        // load, including the device scan and clearing IsConfigurationLoading, finishes inside
        // this constructor. Failures are caught inside the method, so the stored task does not
        // carry them.
        configurationInitializationCompletion = LoadConfigurationAsync();
    }

    /// <summary>
    /// Reads the saved configuration off the UI thread, applies it, then takes the first device
    /// snapshot so the remembered microphone, outputs and review device are matched against the
    /// devices present. Saving stays blocked until this has finished; a file that cannot be read
    /// leaves the defaults in place.
    /// </summary>
    private async Task LoadConfigurationAsync()
    {
        try
        {
            // Reading the file runs on the thread pool. The await then resumes on the calling
            // context, so the applying steps below run where the constructor was called.
            var loaded = settings is null ? null : await Task.Run(LoadStartupSettings);
            // The earlier flag value is saved and restored instead of being reset to false. A
            // loading window that was already open therefore stays open after this one ends.
            var previousLoading = loadingSavedConfiguration;
            // The flag is set while loaded values go through property setters such as
            // SourceLanguage and SelectedAiProvider, which marks those changes as coming from the
            // saved file.
            loadingSavedConfiguration = true;
            try
            {
                if (loaded?.Settings is not null)
                {
                    ApplySavedConfiguration(loaded.Settings);
                }
                // Runs even when nothing was read, so the device snapshot is always taken while
                // the loading flag is still set.
                LoadHomeDevicesSynchronously();
            }
            finally
            {
                loadingSavedConfiguration = previousLoading;
            }
            // Raised only after the loading flag is restored, so listeners see the final
            // selection.
            NotifyAudioInputSelection();
            // A configuration rebuilt from a backup is both logged and shown. The loader's own
            // message is used when there is one, otherwise a fixed text.
            if (loaded is { RecoveredFromBackup: true })
            {
                diagnosticLog.Write(DiagnosticLogLevel.Warning, "configuration.recovered_from_backup");
                ShowInformationAlert("Đã khôi phục cấu hình", loaded.Message ?? "Tệp cấu hình bị lỗi nên ứng dụng đã dùng bản sao lưu gần nhất.");
            }
            // fromDisk is true only when settings were actually read. With no repository, or a
            // result without settings, it logs false.
            diagnosticLog.Write(DiagnosticLogLevel.Information, "configuration.loaded", new Dictionary<string, object?>
            {
                ["outputCount"] = Routes.Count,
                ["microphonePreferenceCount"] = microphoneNoiseGates.Count,
                ["fromDisk"] = loaded?.Settings is not null
            });
        }
        catch (Exception error)
        {
            // Any exception from reading, applying or matching devices ends up here. Values that
            // ApplySavedConfiguration had already applied before the failure are not rolled back.
            diagnosticLog.Write(DiagnosticLogLevel.Error, "configuration.load_failed", exception: error);
            ShowErrorAlert("Không đọc được cấu hình", ["Ứng dụng dùng cấu hình mặc định. Kiểm tra quyền đọc và phiên bản tệp cấu hình."]);
        }
        finally
        {
            // Runs on every path, success or failure, so the loading state always ends.
            IsConfigurationLoading = false;
        }
    }

    /// <summary>
    /// The inverse of the snapshot SaveConfigurationCoreAsync writes. A saved source that stores
    /// no id (an application or a Chrome tab) cannot be rebuilt and is left for the user to pick
    /// again.
    /// </summary>
    private void ApplySavedConfiguration(ApplicationSettings saved)
    {
        // A blank or whitespace-only saved language keeps the current source language.
        if (!string.IsNullOrWhiteSpace(saved.SourceLanguage))
        {
            SourceLanguage = saved.SourceLanguage;
        }
        // Each saved output is appended to Routes without clearing it first. Its status starts at
        // "Unconfigured" until it is matched to a present device.
        foreach (var output in saved.Outputs)
        {
            Routes.Add(new OutputRouteViewModel(output.Alias, output.LanguageCode, output.Language,
                output.DeviceLabel, "Unconfigured", output.Volume, output.Id)
            {
                EndpointId = output.EndpointId,
                Enabled = output.Enabled,
                IsMuted = output.Muted
            });
        }
        // The noise-gate map is emptied before refilling. If two saved gates share an endpoint id,
        // the later one replaces the earlier, because the indexer overwrites.
        microphoneNoiseGates.Clear();
        // A missing noise-gate list is treated as empty.
        foreach (var gate in saved.MicrophoneNoiseGates ?? [])
        {
            microphoneNoiseGates[gate.EndpointId] = gate;
        }
        rememberedRecordingReviewOutputEndpointId = saved.RecordingReviewOutputEndpointId;
        presentationPreferences = saved.Presentation;
        SelectedAiProvider = saved.SelectedAiProvider;
        continueChromeOriginalAudio = saved.ContinueChromeOriginalAudio;
        chromeAutomaticConnectionEnabled = saved.ChromeAutomaticConnectionEnabled;
        savedAudioInputSource = saved.AudioInputSource;
        // Case order matters: a microphone is caught before the general case, so even with an id
        // it never becomes selectedAudioInputSelection and is only remembered by endpoint id. For
        // example, a saved application source with no StableSourceId falls through to the default
        // case and only sets the restore message.
        switch (saved.AudioInputSource)
        {
            case null:
                // When the configuration stores no AudioInputSource, the separate SourceEndpointId
                // is remembered instead.
                rememberedSourceEndpointId = saved.SourceEndpointId;
                break;
            // A microphone's StableSourceId is remembered as the endpoint id, even when that id is
            // null.
            case { Type: AudioInputSourceType.Microphone } microphone:
                rememberedSourceEndpointId = microphone.StableSourceId;
                break;
            // Any other type with a non-null id is rebuilt as a selection together with its saved
            // profile.
            case { StableSourceId: { } sourceId } source:
                selectedAudioInputSelection = new AudioInputSelection(source.Type, sourceId, source.Profile);
                break;
            default:
                AudioInputRestoreMessage = "Nguồn âm thanh đã lưu cần được chọn lại. Hãy chọn nguồn trong Nguồn âm thanh trên App.";
                break;
        }
    }

    /// <summary>
    /// Name, mode and scale of the screen the main window is on, for the help dialog; before the
    /// window exists the primary screen of the application is not known yet.
    /// </summary>
    private static (string Name, string Mode, string Factors) DescribeNativeDisplay()
    {
        // The main window exists only under the classic desktop lifetime, and only once it has
        // been created. In any other case this is null.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Falls back to the primary screen when no screen is found for the window.
        var screen = window is null ? null : window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        // Without a screen, all three texts become the same fallback.
        if (screen is null)
        {
            return ("Chưa xác định", "Chưa xác định", "Chưa xác định");
        }
        // A screen without a display name is named as the main or a secondary screen according to
        // IsPrimary. The bounds are in pixels. The scale is rounded to a whole percent, so a
        // scaling of 1.25 shows as "125%" and 1.333 as "133%".
        return (screen.DisplayName ?? (screen.IsPrimary ? "Màn hình chính" : "Màn hình phụ"),
            $"{screen.Bounds.Width} × {screen.Bounds.Height}",
            $"{screen.Scaling * 100:0}%");
    }
}

/// <summary>
/// Where the packaged Chrome extension is published: the newest release, and its ZIP downloaded
/// and checked into a local folder whose path is returned.
/// </summary>
internal interface IChromeExtensionDownloadClient
{
    /// <summary>
    /// The result is nullable, so a call can finish without a release.
    /// </summary>
    Task<ChromeExtensionRelease?> LatestAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The release to fetch is passed in, usually the one LatestAsync returned. The result is the
    /// path of the local folder.
    /// </summary>
    Task<string> DownloadAsync(ChromeExtensionRelease release, CancellationToken cancellationToken);
}

/// <summary>
/// A record with only a version string, so two releases with the same version compare equal.
/// </summary>
public sealed record ChromeExtensionRelease(string Version);
