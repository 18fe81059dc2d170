/*
 * Holds the main view model's observable state for the live session, dialogs, language drafts and
 * audio devices as private fields. The CommunityToolkit source generator turns each field into a
 * public property whose setter raises PropertyChanged only when the new value differs from the old
 * one. NotifyPropertyChangedFor attributes make that change also announce the computed properties
 * they name, so bindings to labels, colours and flags derived elsewhere in the class refresh
 * together. NotifyCanExecuteChangedFor attributes instead make the named commands re-query whether
 * they can run.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [ObservableProperty] private string domainRenameText = "";
    [ObservableProperty] private bool isExitConfirmationOpen;
    [ObservableProperty] private string draftSourceLanguage = "";
    [ObservableProperty] private bool hasLanguageChanges;
    [ObservableProperty] private string languageMessage = "Select source and target languages.";
    [ObservableProperty] private bool isUnsavedDialogOpen;

    /// <summary>
    /// Pausing or resuming raises change notices for eleven derived properties at once. These cover
    /// the home, live, AI-test and audio-health displays, plus the pause/resume button's label and
    /// icon.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor))]
    [NotifyPropertyChangedFor(nameof(PauseResumeLabel))]
    [NotifyPropertyChangedFor(nameof(PauseResumeIcon))]
    [NotifyPropertyChangedFor(nameof(LiveSourceStatusLabel))]
    [NotifyPropertyChangedFor(nameof(AiTestAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(LiveTargetStatusLabel))]
    [NotifyPropertyChangedFor(nameof(CanSwitchLiveContext))]
    [NotifyPropertyChangedFor(nameof(AudioHealthStateLabel))]
    [NotifyPropertyChangedFor(nameof(AudioHealthMicrophoneLabel))]
    [NotifyPropertyChangedFor(nameof(AudioHealthOutputLabel))]
    [ObservableProperty] private bool isPaused;

    /// <summary>
    /// Changes here make PauseResumeCommand re-check CanExecute, so the button's enabled state
    /// tracks this flag as well as the live-context switch flag.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanSwitchLiveContext))]
    [NotifyCanExecuteChangedFor(nameof(PauseResumeCommand))]
    [ObservableProperty] private bool isPauseTransition;

    [ObservableProperty] private bool isPauseConfirmationOpen;
    [ObservableProperty] private bool isStopConfirmationOpen;

    [NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing))]
    [NotifyPropertyChangedFor(nameof(IsSourceMicrophoneLoading))]
    [NotifyPropertyChangedFor(nameof(AiTestAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor))]
    [ObservableProperty] private bool isSessionConnecting;

    /// <summary>
    /// The default "Idle" is what shows before a session runs, and each new label also refreshes
    /// the status colour and the badge background.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(SessionStatusColor))]
    [NotifyPropertyChangedFor(nameof(SessionBadgeBackground))]
    [ObservableProperty] private string sessionStateLabel = "Idle";

    [ObservableProperty] private string sourceTranscript = "Live source transcript will appear here.";

    [NotifyPropertyChangedFor(nameof(SessionHeaderTimeLabel))]
    [ObservableProperty] private string sessionElapsedLabel = "00:00";

    /// <summary>
    /// Starts as 24 zeros. The generated setter compares by reference, so a change notice fires
    /// only when a new array is assigned; writing into the existing elements updates no binding.
    /// </summary>
    [ObservableProperty] private double[] inputEnvelope = new double[24];

    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    [ObservableProperty] private bool audioConsent;

    /// <summary>
    /// Both this flag and audioConsent feed ConfirmStartCommand's CanExecute, so the start
    /// confirmation is re-evaluated whenever either one changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanRequestAiTest))]
    [NotifyPropertyChangedFor(nameof(IsPreflightReady))]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioInputSource))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmStartCommand))]
    [ObservableProperty] private bool isAudioDevicesLoading;

    [ObservableProperty] private AudioEndpoint? selectedMicrophone;
    [ObservableProperty] private string sessionMicrophoneName = "";

    [NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing))]
    [NotifyPropertyChangedFor(nameof(SessionMicrophoneStatusColor))]
    [NotifyPropertyChangedFor(nameof(AiTestAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(LiveSourceStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor))]
    [ObservableProperty] private bool isSessionMicrophoneDisconnected;

    [ObservableProperty] private AudioEndpoint? draftEndpoint;

    [NotifyPropertyChangedFor(nameof(MicrophoneLevelLabel))]
    [ObservableProperty] private double microphoneLevel;

    [ObservableProperty] private bool isSpeakerTestActive;
}
