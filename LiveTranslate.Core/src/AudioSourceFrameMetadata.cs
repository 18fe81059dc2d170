namespace LiveTranslate.Core;

/// <summary>
/// Source/timing metadata intended for tiny logs or diagnostics. It never contains sample data
/// and store only the device/application/site identity already selected by the user.
/// </summary>
public sealed record AudioSourceFrameMetadata(
    string SourceId,
    AudioInputSourceType SourceType,
    AudioSourceProcessingProfile ProcessingProfile,
    string CaptureIdentity,
    long? BrowserSequence = null,
    double? BrowserTimestampSeconds = null,
    long? DesktopReceiveTimestamp = null);
