/*
 * Holds the bindable state for a live script segment, the script and session preparation dialogs,
 * choosing a session resource, live context suggestions, the transcript dialog with its search and
 * export, and the session microphone mute. The CommunityToolkit generator implements each partial
 * property and raises a change notification when its value changes. Some properties also notify
 * properties that are computed from them, or make commands check again whether they can run.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty]
    public partial string ScriptLiveCurrentSegmentLabel { get; set; }

    [ObservableProperty]
    public partial string ScriptLiveCurrentSegmentText { get; set; }

    [ObservableProperty]
    public partial bool IsScriptLiveCurrentSegmentVisible { get; set; }

    [ObservableProperty]
    public partial bool IsScriptSemanticNoticeVisible { get; set; }

    [ObservableProperty]
    public partial bool IsScriptDomainNoticeVisible { get; set; }

    [ObservableProperty]
    public partial bool IsSessionPreparationOpen { get; set; }

    [ObservableProperty]
    public partial bool IsScriptPreparationDashboardOpen { get; set; }

    /// <summary>
    /// A change here also notifies CanBeginScriptPreparation, so bindings read that computed value
    /// again when the busy state flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBeginScriptPreparation))]
    public partial bool IsScriptPreparationBusy { get; set; }

    [ObservableProperty]
    public partial string ScriptPreparationHeader { get; set; }

    /// <summary>
    /// This is nullable, so it can hold null as well as true and false, which matches the bool?
    /// type of Avalonia's CheckBox.IsChecked.
    /// </summary>
    [ObservableProperty]
    public partial bool? ScriptPreparationAudioAll { get; set; }

    [ObservableProperty]
    public partial string SessionPreparationTitle { get; set; }

    [ObservableProperty]
    public partial string SessionPreparationSubtitle { get; set; }

    [ObservableProperty]
    public partial string SessionResourceSearch { get; set; }

    /// <summary>
    /// The value is null when no starting resource is selected.
    /// </summary>
    [ObservableProperty]
    public partial SessionResourceOption? SelectedSessionStartResource { get; set; }

    [ObservableProperty]
    public partial bool SessionAutoSwitch { get; set; }

    [ObservableProperty]
    public partial bool SessionShowSuggestions { get; set; }

    [ObservableProperty]
    public partial SessionResourceOption? SelectedLiveResource { get; set; }

    [ObservableProperty]
    public partial SessionResourceOption? SuggestedLiveResource { get; set; }

    [ObservableProperty]
    public partial string LiveContextSuggestionText { get; set; }

    [ObservableProperty]
    public partial string LiveContextSuggestionDescription { get; set; }

    [ObservableProperty]
    public partial bool IsLiveContextSuggestionVisible { get; set; }

    /// <summary>
    /// A change tells both export commands to check again whether they can run, so the bound export
    /// buttons enable or disable without polling.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptTextCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptJsonCommand))]
    public partial bool HasExportableTranscript { get; set; }

    /// <summary>
    /// This flag raises the same two can-execute notifications, so a change in either export flag
    /// makes both commands check again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptTextCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptJsonCommand))]
    public partial bool IsTranscriptExportBusy { get; set; }

    [ObservableProperty]
    public partial bool IsTranscriptModalOpen { get; set; }

    [ObservableProperty]
    public partial string TranscriptSearch { get; set; }

    [ObservableProperty]
    public partial string TranscriptSearchScope { get; set; }

    [ObservableProperty]
    public partial string TranscriptExportScope { get; set; }

    [ObservableProperty]
    public partial bool TranscriptAutoScroll { get; set; }

    /// <summary>
    /// Muting or unmuting notifies every label, color and pulsing flag listed here that depends on
    /// it. A new property computed from this flag needs its own attribute here, or it will show a
    /// stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSourceMicrophonePulsing))]
    [NotifyPropertyChangedFor(nameof(MicrophoneActionLabel))]
    [NotifyPropertyChangedFor(nameof(LiveSourceStatusLabel))]
    [NotifyPropertyChangedFor(nameof(AiTestAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(AudioHealthMicrophoneLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusLabel))]
    [NotifyPropertyChangedFor(nameof(HomeAudioInputStatusColor))]
    public partial bool IsSessionMicrophoneMuted { get; set; }
}
