/*
 * Pairs a source selection with display, capture and capability data; CanStart decides whether a
 * source type may start, and Validate checks the nested selection before the descriptor's own
 * fields.
 */
namespace LiveTranslate.Core;

/// <summary>Capabilities the UI/coordinator may use without touching capture-device details.</summary>
public sealed record AudioInputSourceCapabilities(
    bool Available,
    bool CanCapture,
    bool RequiresUserGesture = false,
    bool SelfOutputExcluded = false,
    string? UnavailableReason = null)
{
    /// <summary>
    /// System loopback also needs SelfOutputExcluded: with Available and CanCapture true but
    /// SelfOutputExcluded false, Microphone returns true and SystemLoopback false.
    /// </summary>
    public bool CanStart(AudioInputSourceType type) =>
        Available && CanCapture &&
        (type != AudioInputSourceType.SystemLoopback || SelfOutputExcluded);
}

/// <summary>Presentation and snapshot metadata for one selectable input source.</summary>
public sealed record AudioInputSourceDescriptor(
    AudioInputSelection Selection,
    string DisplayName,
    AudioInputSourceCapabilities Capabilities,
    string CaptureIdentity,
    string? ApplicationExecutablePath = null)
{
    public AudioInputPlaybackActivity PlaybackActivity { get; init; } =
        AudioInputPlaybackActivity.Unknown;
    public string? SiteLabel { get; init; }

    public void Validate()
    {
        // A selection error is thrown before any descriptor error; SiteLabel and
        // ApplicationExecutablePath are not checked.
        Selection.Validate();
        if (!Enum.IsDefined(PlaybackActivity))
            throw new ArgumentException("Trạng thái âm thanh không hợp lệ.");
        if (string.IsNullOrWhiteSpace(DisplayName) || string.IsNullOrWhiteSpace(CaptureIdentity))
            throw new ArgumentException("Nguồn âm thanh thiếu tên hoặc định danh capture.");
    }
}
