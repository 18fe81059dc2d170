/*
 * Holds the observable UI state for update checks, the audio diagnostics panel, the audio input
 * chooser, recording, and Chrome extension pairing and download. Each field gets a generated
 * public property from the CommunityToolkit source generator, and bindings observe those
 * properties. Some fields also raise change notifications for dependent computed properties or
 * re-query a command's can-execute state. That keeps derived labels, colours and button enablement
 * current whenever the field changes. The fields hold state only; the logic that sets them lives
 * elsewhere in the class.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Setting UpdateMessage also raises a change notification for HasUpdateMessage, so anything
    /// bound to that flag refreshes together with the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateMessage))]
    private string updateMessage = "Updates have not been checked in this session.";

    [ObservableProperty]
    private bool isAudioDiagnosticsOpen;

    [ObservableProperty]
    private bool isAudioDiagnosticsAdvancedOpen;

    [ObservableProperty]
    private string audioDiagnosticsActionStatus = "Choose a summary, copy the local report, or export it after redaction review.";

    [ObservableProperty]
    private bool isAudioRecoveryConfirmationVisible;

    [ObservableProperty]
    private double audioDiagnosticsTechnicalColumnWidth = 430;

    [ObservableProperty]
    private AudioInputGroupOption? selectedAudioInputGroup;

    [ObservableProperty]
    private AudioInputChoice? draftAudioInputChoice;

    [ObservableProperty]
    private bool isAudioInputChooserOpen;

    /// <summary>
    /// While discovery runs, this flag notifies three dependent readiness properties and re-queries
    /// ConfirmStartCommand. Without that re-query, the start command would keep whatever enabled
    /// state it had before discovery began or ended.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isAudioInputDiscoveryBusy;

    [ObservableProperty]
    private string audioInputChooserMessage = "Choose the input that receives the audio you want captioned.";

    [ObservableProperty]
    private bool isRecordingActive;

    [ObservableProperty]
    private bool isRecordingBusy;

    [ObservableProperty]
    private bool hasRecordingWork;

    [ObservableProperty]
    private string recordingMessage = "Start translation before recording can capture verified translated output.";

    /// <summary>
    /// Besides its own notification, each change re-raises the recording action label and the three
    /// recording status colour properties, so the button text and status styling follow the
    /// permission together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingActionLabel))]
    [NotifyPropertyChangedFor(nameof(RecordingStatusColor))]
    [NotifyPropertyChangedFor(nameof(RecordingStatusBackground))]
    [NotifyPropertyChangedFor(nameof(RecordingStatusBorderColor))]
    private bool isRecordingAllowed;

    /// <summary>
    /// This flag notifies the same dependents and the same command as the discovery busy flag, so
    /// either kind of work refreshes the readiness state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isChromeBridgeBusy;

    /// <summary>
    /// The code shows "--" until a real pairing code is assigned; the expiry beside it starts as
    /// null.
    /// </summary>
    [ObservableProperty]
    private string chromePairingCode = "--";

    [ObservableProperty]
    private DateTimeOffset? chromePairingExpiresAt;

    /// <summary>
    /// Toggling the download flag re-queries DownloadChromeExtensionCommand, so its can-execute
    /// state is recomputed when a download starts and when it ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadChromeExtensionCommand))]
    private bool isChromeExtensionDownloading;

    [ObservableProperty]
    private bool isChromeChooserGuideOpen;

    [ObservableProperty]
    private string chromeExtensionDownloadStatus = "Preparing the built-in extension files.";

    /// <summary>
    /// The status starts as an empty string, and each change also notifies
    /// HasChromeExtensionsCopyStatus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChromeExtensionsCopyStatus))]
    private string chromeExtensionsCopyStatus = "";

    [ObservableProperty]
    private string chromeExtensionStatusLabel = "Not connected";

    [ObservableProperty]
    private string chromeExtensionVersionLabel = "--";

    [ObservableProperty]
    private string chromeSharedTabLabel = "No tab selected";

    [ObservableProperty]
    private string chromeConnectionPortLabel = "--";

    [ObservableProperty]
    private string chromePairingInstructions = "Waiting for first-run preparation.";
}
