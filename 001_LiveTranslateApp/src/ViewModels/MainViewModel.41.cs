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
using LiveTranslate.App.Branding;
using LiveTranslate.App.Controls;
using LiveTranslate.App.Views;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core.Models;
using LiveTranslate.Infrastructure.Recovery;
using LiveTranslate.Infrastructure.Security;
using LiveTranslate.Infrastructure.Packaging;
using LiveTranslate.ChromeBridge.Launching;
using LiveTranslate.ChromeBridge.Bootstrap;
using LiveTranslate.Core.Logging;
using LiveTranslate.Core.Translation;
using ManagedWindowPath = System.IO.Path;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty] private string outputSearch = "";

    partial void OnOutputSearchChanged(string value)
    {
        // Refilters every existing output whenever the search text changes, so all outputs always
        // reflect the current query; an empty string is passed through to ApplyFilter as it
        // stands.
        foreach (var output in Outputs) output.ApplyFilter(value);
    }

    [ObservableProperty] private string currentPage = AppTextCatalog.PageRoutes[0];

    partial void OnCurrentPageChanged(string value)
    {
        // Changing page closes help, the editor and the settings modal, so no overlay from the
        // previous page stays open over the new one.
        IsHelpOpen = false;
        IsEditorOpen = false;
        // Only the four settings routes carry over as the modal page; any other page resets it to
        // languages, so reopening settings after navigating elsewhere starts on the languages tab.
        SettingsModalPage = value switch
        {
            AppTextCatalog.LanguagesRoute or AppTextCatalog.DevicesRoute or AppTextCatalog.OutputsRoute
                or AppTextCatalog.ProviderRoute => value,
            _ => AppTextCatalog.LanguagesRoute
        };
        IsSettingsModalOpen = false;
        PrepareEditingSnapshot();
        // Fire-and-forget: the page change does not wait for the heard state to be marked, and any
        // failure is not observed here.
        _ = MarkSelectedOutputHeardAsync();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private bool isEditorOpen;
    /// <summary>
    /// True while either overlay is open; both backing fields and the settings page notify this
    /// property so bindings stay current.
    /// </summary>
    public bool IsModalEditorOpen => IsEditorOpen || IsSettingsModalOpen;

    partial void OnIsEditorOpenChanged(bool value)
    {
        // Opening the editor always starts it on the languages tab, whatever tab the settings
        // modal last showed.
        if (value) SettingsModalPage = AppTextCatalog.LanguagesRoute;
    }

    [ObservableProperty] private bool isHelpOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private bool isSettingsModalOpen;
    public bool IsSettingsLanguages => SettingsModalPage == AppTextCatalog.LanguagesRoute;
    public bool IsSettingsDevices => SettingsModalPage == AppTextCatalog.DevicesRoute;
    public bool IsSettingsOutputs => SettingsModalPage == AppTextCatalog.OutputsRoute;

    public bool IsSettingsProvider => SettingsModalPage == AppTextCatalog.ProviderRoute;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSettingsLanguages)),
     NotifyPropertyChangedFor(nameof(IsSettingsDevices)), NotifyPropertyChangedFor(nameof(IsSettingsOutputs)),
     NotifyPropertyChangedFor(nameof(IsSettingsProvider)), NotifyPropertyChangedFor(nameof(IsModalEditorOpen))]
    private string settingsModalPage = AppTextCatalog.LanguagesRoute;
    public AppPreferencesViewModel Preferences { get; } = new(AppDataPaths.Current.PreferencesDailyLogPath);
    public string NativeDisplayMode { get; }
    public string NativeDisplayName { get; }
    public string NativeDisplayFactors { get; }
    public string NativeRenderingMode { get; } = "GPU-accelerated native UI (Avalonia Direct2D)";
    [ObservableProperty] private bool isOutputLimitAlertOpen;
    [ObservableProperty] private bool isStartErrorAlertOpen;
    [ObservableProperty] private bool isErrorAlertOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AlertBorderColor)),
     NotifyPropertyChangedFor(nameof(AlertBackgroundColor)), NotifyPropertyChangedFor(nameof(AlertIconColor))]
    private bool isInformationAlert;

    /// <summary>
    /// Information alerts use the warning palette; every other alert uses the error border with the
    /// heard background and the route-remove icon colour.
    /// </summary>
    public IBrush AlertBorderColor => IsInformationAlert
        ? AppTheme.WarningBorderBrush
        : AppTheme.ErrorBorderBrush;

    public IBrush AlertBackgroundColor => IsInformationAlert
        ? AppTheme.WarningBackgroundBrush
        : AppTheme.HeardBackgroundBrush;

    public IBrush AlertIconColor => IsInformationAlert
        ? AppTheme.WarningTextBrush
        : AppTheme.RouteRemoveBrush;

    [ObservableProperty] private string errorAlertTitle = AppTextCatalog.ErrorTitle;
    private bool suppressOutputHeardControl;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing)),
     NotifyPropertyChangedFor(nameof(IsQuickAudioHealthVisible)), NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    private bool isRunning;

    partial void OnIsRunningChanged(bool value)
    {
        // When a run stops, a pending AI test request is cleared and an active microphone test is
        // stopped without awaiting, so neither outlives the session.
        if (!value)
        {
            IsAiTestRequested = false;
            if (IsMicTestActive) _ = StopMicTestAsync();
        }
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MicTestActionLabel)),
     NotifyPropertyChangedFor(nameof(MicTestActionIcon)), NotifyPropertyChangedFor(nameof(MicTestActionColor)),
     NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel)), NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor)),
     NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    private bool isMicTestActive;
    [ObservableProperty] private string statusMessage = AppTextCatalog.Status.Ready;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LiveAudioInputHeading))]
    private string sourceLanguage = AppTextCatalog.LanguageCodes[0].Code;
    /// <summary>
    /// The default alias is normalised in the same way as user edits, so the draft starts in an
    /// editable form.
    /// </summary>
    [ObservableProperty] private string draftAlias = NormalizeEditableAlias(DefaultAliases.DisplayNames[0]);
    /// <summary>
    /// The draft target defaults to the second language code while the source defaults to the
    /// first, so the two differ initially; this needs at least two entries in the catalog.
    /// </summary>
    [ObservableProperty] private string draftLanguage = AppTextCatalog.LanguageCodes[1].Code;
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

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditTranslationModel)),
     NotifyPropertyChangedFor(nameof(CanRequestAiTest)), NotifyPropertyChangedFor(nameof(IsPreflightReady)),
     NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    private bool isTranslationModeLoading = true;
}
