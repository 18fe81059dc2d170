using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public partial class OutputRouteViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccentColor), nameof(AccentBackground))]
    private int _displayNumber;

    [ObservableProperty]
    private string _alias;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _languageCode;

    [ObservableProperty]
    private string _language;

    [ObservableProperty]
    private string _deviceName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTranscript))]
    private string _transcript = "Chưa có nội dung dịch.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTranscript), nameof(HasTranslationPreview))]
    private string _translationPreview = "";

    /// <summary>
    /// Both counters start at -1, so the first preview with generation 0 or higher is accepted
    /// whatever its revision.
    /// </summary>
    private long _previewGeneration = -1;
    private long _previewRevision = -1;

    public string TranslationPreviewSegmentId { get; private set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusColor), nameof(StatusBackground), nameof(CanSwapLive), nameof(CanRetryRecovery))]
    private string _status;

    [ObservableProperty]
    private int _volume;

    [ObservableProperty]
    private double[] _envelope = Array.Empty<double>();

    /// <summary>
    /// Cycles five colors by DisplayNumber. For example, 1 gives (0 % 5) = 0, the default blue, 2
    /// gives "#F54F7D", and 6 wraps back to blue. A DisplayNumber of 0 gives -1 % 5 = -1 in C#,
    /// which also falls to the default.
    /// </summary>
    public string AccentColor => ((DisplayNumber - 1) % 5) switch
    {
        1 => "#F54F7D", 2 => "#19BE76", 3 => "#A34DF3", 4 => "#FFA724", _ => "#239DFF"
    };
    /// <summary>
    /// Drops the leading '#' and prefixes "#16". For example, "#239DFF" becomes "#16239DFF".
    /// </summary>
    public string AccentBackground => "#16" + AccentColor[1..];
    public Guid Id { get; }
    public string EndpointId { get; set; }

    public LiveTranslate.Core.OutputRoute ToDomain()
    {
        // The language code is lower-cased, so "EN" becomes "en". The other descriptor values are
        // fixed. A null LanguageCode throws here.
        return new(Id, Alias, new("simulator", "local", "fixture-v1", LanguageCode.ToLowerInvariant(), ""), EndpointId, Enabled, Volume, IsMuted);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeakerTestActionLabel), nameof(SpeakerTestActionIcon), nameof(SpeakerTestActionColor))]
    private bool _isSpeakerTesting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeakerIcon), nameof(MuteActionLabel))]
    private bool _isMuted;

    [ObservableProperty]
    private string _responseLatencyLabel = "Đang đo…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusColor), nameof(StatusBackground), nameof(VisibilityIcon), nameof(EnableActionLabel), nameof(ContentOpacity), nameof(CanSwapLive), nameof(CanRetryRecovery))]
    private bool _enabled = true;

    public bool HasTranslationPreview => TranslationPreview.Length > 0;
    public string DisplayTranscript => HasTranslationPreview ? TranslationPreview : Transcript;
    public long TranslationPreviewRevision => _previewRevision;

    internal void ApplyTranslationPreview(long generation, long revision, string text, string? segmentId = null)
    {
        // A preview is ignored if its generation is older, or if it is the same generation without
        // a higher revision. For example, at (3,5) the updates (3,5) and (3,4) are ignored, while
        // (3,6) and (4,0) are applied.
        if (generation < _previewGeneration
            || (generation == _previewGeneration && revision <= _previewRevision))
            return;
        _previewGeneration = generation;
        _previewRevision = revision;
        // An empty preview clears the segment id, and a null segmentId is stored as "".
        TranslationPreviewSegmentId = text.Length == 0 ? "" : segmentId ?? "";
        // Assigned last so that DisplayTranscript and HasTranslationPreview notices fire after the
        // counters and segment id already hold their new values.
        TranslationPreview = text;
    }

    /// <summary>
    /// Sets the generation outright, even if it is lower than the current one. A revision of -1
    /// lets any revision of 0 or more in that generation through, and the empty preview makes
    /// DisplayTranscript fall back to Transcript.
    /// </summary>
    internal void ResetTranslationPreview(long generation)
    {
        _previewGeneration = generation;
        _previewRevision = -1;
        TranslationPreviewSegmentId = "";
        TranslationPreview = "";
    }

    public bool CanRetryRecovery => Enabled && Status == "RecoveryFailed";
    /// <summary>
    /// Live swap needs an enabled route with a non-blank endpoint whose device is not reported
    /// missing.
    /// </summary>
    public bool CanSwapLive => Enabled
        && !string.IsNullOrWhiteSpace(EndpointId)
        && Status != "DeviceMissing";
    /// <summary>
    /// A disabled route always shows the neutral style. Unlisted statuses such as "Paused" also get
    /// it.
    /// </summary>
    public string StatusBackground => !Enabled ? "#EEF2F7" : Status switch
    {
        "Ready" or "Playing" or "Listening" => "#E0F6EB",
        "Error" or "DeviceMissing" or "Backlogged" or "RecoveryFailed" => "#FCE7EC",
        _ => "#EEF2F7"
    };
    public string StatusColor => !Enabled ? "#697A92" : Status switch
    {
        "Ready" or "Playing" or "Listening" => "#009A46",
        "Error" or "DeviceMissing" or "Backlogged" or "RecoveryFailed" => "#D92344",
        _ => "#697A92"
    };
    /// <summary>
    /// Any status not listed, including null, shows the default label.
    /// </summary>
    public string StatusLabel => !Enabled ? "Không dịch" : Status switch
    {
        "Ready" => "Thiết bị sẵn sàng",
        "DeviceMissing" => "Mất kết nối thiết bị",
        "Playing" => "Đang phát",
        "Paused" => "Đã tạm dừng",
        "Listening" => "Đang nghe",
        "Connecting" => "Đang chờ bản dịch",
        "Stopped" => "Đã dừng",
        "Error" => "Có lỗi",
        "Backlogged" => "Không theo kịp",
        "Recovering" => "Đang khôi phục…",
        "RecoveryFailed" => "Khôi phục thất bại",
        _ => "Chưa chọn thiết bị"
    };

    public string SpeakerTestActionLabel => IsSpeakerTesting ? "Dừng" : "Phát thử";
    public string SpeakerTestActionIcon => IsSpeakerTesting ? "stop" : "play";
    public string SpeakerTestActionColor => IsSpeakerTesting ? "#D92344" : "#007BFF";
    public string VisibilityIcon => Enabled ? "eye" : "eyeOff";
    public string EnableActionLabel => Enabled ? "Không dịch ngôn ngữ này" : "Dịch ngôn ngữ này";
    public double ContentOpacity => Enabled ? 1.0 : 0.55;
    public string SpeakerIcon => IsMuted ? "speakerMuted" : "speaker";
    public string MuteActionLabel => IsMuted ? "Bật tiếng đầu ra" : "Tắt tiếng đầu ra";

    public OutputRouteViewModel(
        string alias,
        string languageCode,
        string language,
        string deviceName,
        string status,
        int volume,
        Guid? id = null)
    {
        // A new Guid is created when no id is given, so each new route gets its own identity.
        Id = id ?? Guid.NewGuid();
        (Alias, LanguageCode, Language, DeviceName, Status, Volume) =
            (alias, languageCode, language, deviceName, status, volume);
    }
}
