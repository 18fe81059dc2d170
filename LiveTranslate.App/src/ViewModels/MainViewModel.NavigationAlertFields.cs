/*
 * Holds the navigation, modal, alert and session-state fields of the main view model as
 * CommunityToolkit observable fields. The source generator turns each one into a public property
 * that raises change notifications. Many fields name dependent computed properties through
 * NotifyPropertyChangedFor, so one assignment also refreshes bindings such as IsModalEditorOpen,
 * the alert colors and the microphone status labels defined elsewhere in the class.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Controls;
using LiveTranslate.App.Views;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty] private string outputSearch = "";

    [ObservableProperty] private string currentPage = "Cấu hình phiên";

    /// <summary>
    /// The editor flag, the settings-modal flag and the settings page each re-raise
    /// IsModalEditorOpen, so that derived value is re-read whenever any of the three changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private bool isEditorOpen;

    [ObservableProperty] private bool isHelpOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private bool isSettingsModalOpen;
    /// <summary>
    /// Changing the page string re-raises all four per-page flags, so views bound to them
    /// re-evaluate together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSettingsLanguages)),
     NotifyPropertyChangedFor(nameof(IsSettingsDevices)), NotifyPropertyChangedFor(nameof(IsSettingsOutputs)),
     NotifyPropertyChangedFor(nameof(IsSettingsProvider)), NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private string settingsModalPage = "Ngôn ngữ";
    /// <summary>
    /// These are get-only, so they can only be set during construction and never raise change
    /// notifications.
    /// </summary>
    public string NativeDisplayMode { get; }
    public string NativeDisplayName { get; }
    public string NativeDisplayFactors { get; }
    public string NativeRenderingMode { get; } = "GPU-accelerated native UI (Avalonia Direct2D)";
    [ObservableProperty] private bool isOutputLimitAlertOpen;
    [ObservableProperty] private bool isStartErrorAlertOpen;
    [ObservableProperty] private bool isErrorAlertOpen;
    /// <summary>
    /// Flipping this flag re-raises AlertBorderColor, AlertBackgroundColor and AlertIconColor, so
    /// an open alert restyles without separate color assignments.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AlertBorderColor)),
     NotifyPropertyChangedFor(nameof(AlertBackgroundColor)), NotifyPropertyChangedFor(nameof(AlertIconColor))]
    private bool isInformationAlert;

    [ObservableProperty] private string errorAlertTitle = "Không thể hoàn tất thao tác";
    /// <summary>
    /// This is a plain field rather than an observable one, so setting it raises no notification
    /// and bindings cannot see it.
    /// </summary>
    private bool suppressOutputHeardControl;
    /// <summary>
    /// Both this flag and isMicTestActive notify CanChangeAudioInputSource, so that value is
    /// recomputed when either one changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing)),
     NotifyPropertyChangedFor(nameof(IsQuickAudioHealthVisible)), NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    private bool isRunning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MicTestActionLabel)),
     NotifyPropertyChangedFor(nameof(MicTestActionIcon)), NotifyPropertyChangedFor(nameof(MicTestActionColor)),
     NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel)), NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor)),
     NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    private bool isMicTestActive;
    [ObservableProperty] private string statusMessage = "Sẵn sàng";

    /// <summary>
    /// Field initializers run during construction, so the catalog needs at least two entries and
    /// DefaultAliases at least one; otherwise creating the view model throws.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LiveAudioInputHeading))]
    private string sourceLanguage = SupportedLanguageCatalog.All[0].DisplayName;
    /// <summary>
    /// NormalizeEditableAlias is called from a field initializer, so it must be static.
    /// </summary>
    [ObservableProperty] private string draftAlias = NormalizeEditableAlias(DefaultAliases.DisplayNames[0]);
    /// <summary>
    /// The draft target defaults to the second catalog language (English) while the source defaults
    /// to the first (Vietnamese), so the two differ initially.
    /// </summary>
    [ObservableProperty] private string draftLanguage = SupportedLanguageCatalog.All[1].DisplayName;
    [ObservableProperty] private int draftVolume;
    [ObservableProperty] private bool isDeviceReassignmentConfirmationOpen;
    [ObservableProperty] private bool isSwapConfirmationOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing)),
     NotifyPropertyChangedFor(nameof(IsSourceMicrophoneLoading)), NotifyPropertyChangedFor(nameof(AiTestAudioInputStatusLabel))]
    private bool isSwapTransition;

    [ObservableProperty] private string swapConfirmationMessage = string.Empty;
    [ObservableProperty] private OutputRouteViewModel editingRoute;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanManageOutputSlots)),
     NotifyPropertyChangedFor(nameof(ServerOutputConfigurationLabel))]
    private int serverOutputLanguageCount;

    /// <summary>
    /// This starts as true and also raises CanExecuteChanged on ConfirmStartCommand, so the command
    /// re-checks whether it can run once loading ends.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditTranslationModel)),
     NotifyPropertyChangedFor(nameof(CanRequestAiTest)), NotifyPropertyChangedFor(nameof(IsPreflightReady)),
     NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isTranslationModeLoading = true;
}
