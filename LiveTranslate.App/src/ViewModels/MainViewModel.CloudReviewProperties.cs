/*
 * Holds the bindable state for the recording review player, the cloud recordings list, and the
 * list's info, rename and delete dialogs, declared as source-generated observable properties.
 * Properties that other values depend on carry NotifyPropertyChangedFor attributes, so bindings to
 * those dependent values refresh when an input changes. The computed ShowCloud* properties combine
 * the open, loading and archive flags, and none of them is true while loading is in progress.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The initial text is two zero times separated by a slash.
    /// </summary>
    [ObservableProperty] public partial string RecordingReviewDurationLabel { get; set; } = "0:00 / 0:00";
    [ObservableProperty] public partial string RecordingReviewDateLabel { get; set; } = string.Empty;
    [ObservableProperty] public partial string RecordingReviewLanguageLabel { get; set; } = string.Empty;
    [ObservableProperty] public partial string RecordingReviewTab { get; set; } = "Translation";

    /// <summary>
    /// Each position change also raises RecordingReviewProgress, so anything bound to progress
    /// updates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingReviewProgress))]
    public partial double RecordingReviewPositionSeconds { get; set; }

    /// <summary>
    /// The duration feeds the progress value and the quarter, half and three-quarter labels, so all
    /// four are re-notified whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingReviewProgress))]
    [NotifyPropertyChangedFor(nameof(RecordingReviewQuarterLabel))]
    [NotifyPropertyChangedFor(nameof(RecordingReviewHalfLabel))]
    [NotifyPropertyChangedFor(nameof(RecordingReviewThreeQuarterLabel))]
    public partial double RecordingReviewDurationSeconds { get; set; }

    /// <summary>
    /// Volume starts at 100 and speed, below, starts at 1.
    /// </summary>
    [ObservableProperty] public partial double RecordingReviewMasterVolume { get; set; } = 100;

    [ObservableProperty] public partial double RecordingReviewSpeed { get; set; } = 1;

    /// <summary>
    /// Changing the output device re-notifies both playback-readiness properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPlayRecordingReview))]
    [NotifyPropertyChangedFor(nameof(RecordingReviewNeedsOutputDevice))]
    public partial AudioEndpoint? RecordingReviewOutputDevice { get; set; }

    [ObservableProperty] public partial string RecordingReviewSearch { get; set; } = string.Empty;

    /// <summary>
    /// Changing the audio flag re-notifies the same two properties as the output device.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPlayRecordingReview))]
    [NotifyPropertyChangedFor(nameof(RecordingReviewNeedsOutputDevice))]
    public partial bool RecordingReviewHasAudio { get; set; }

    [ObservableProperty] public partial bool RecordingReviewHasTranscript { get; set; }

    /// <summary>
    /// ShowCloudRecordingsMessage requires the list to be open, so it is re-notified on open and
    /// close.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCloudRecordingsMessage))]
    public partial bool IsCloudRecordingsOpen { get; set; }

    /// <summary>
    /// The loading flag is an input to four visibility properties, and each is re-notified so the
    /// view swaps between the loading state and the list, empty state or message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCloudEmptyState))]
    [NotifyPropertyChangedFor(nameof(ShowCloudList))]
    [NotifyPropertyChangedFor(nameof(ShowCloudRecordingsMessage))]
    [NotifyPropertyChangedFor(nameof(ShowCloudRecordingListEmptyState))]
    public partial bool IsCloudRecordingsLoading { get; set; }

    [ObservableProperty] public partial bool IsCloudRecordingDownloading { get; set; }

    /// <summary>
    /// With loading false and archives true, ShowCloudList is true and ShowCloudEmptyState is
    /// false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCloudEmptyState))]
    [NotifyPropertyChangedFor(nameof(ShowCloudList))]
    public partial bool HasCloudRecordingArchives { get; set; }

    [ObservableProperty] public partial string CloudRecordingsMessage { get; set; } = string.Empty;

    /// <summary>The cloud list and its empty state show only once loading has finished.</summary>
    public bool ShowCloudList => !IsCloudRecordingsLoading && HasCloudRecordingArchives;

    /// <summary>
    /// With loading false, exactly one of this and ShowCloudList is true. While loading, both are
    /// false.
    /// </summary>
    public bool ShowCloudEmptyState => !IsCloudRecordingsLoading && !HasCloudRecordingArchives;

    /// <summary>The status message of the open cloud list; hidden while the full loading state shows.</summary>
    public bool ShowCloudRecordingsMessage => IsCloudRecordingsOpen && !IsCloudRecordingsLoading;

    /// <summary>
    /// Changing this flag re-notifies RecordingListSummary.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordingListSummary))]
    public partial bool IsCloudRecordingCacheUnverified { get; set; }

    [ObservableProperty] public partial bool IsCloudRecordingsRefreshing { get; set; }

    [ObservableProperty] public partial bool IsRecordingListInfoOpen { get; set; }

    [ObservableProperty] public partial string RecordingListInfoTitle { get; set; } = string.Empty;

    [ObservableProperty] public partial string RecordingListInfoText { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsRecordingListRenameOpen { get; set; }

    [ObservableProperty] public partial string RecordingListRenameText { get; set; } = string.Empty;

    /// <summary>
    /// The delete dialog's open flag, message and title are separate properties, each set on its
    /// own.
    /// </summary>
    [ObservableProperty] public partial bool IsRecordingListDeleteOpen { get; set; }

    [ObservableProperty] public partial string RecordingListDeleteMessage { get; set; } = string.Empty;

    [ObservableProperty] public partial string RecordingListDeleteTitle { get; set; } = string.Empty;
}
