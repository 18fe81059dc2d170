using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;

namespace LiveTranslate.App;

/// <summary>
/// Makes the capture and playback services a session uses: the Windows audio classes by default.
/// The start replaces them where WASAPI and ASIO can't run.
/// </summary>
internal static class DesktopAudio
{
    /// <summary>(frontEnd, preferRawCapture, deviceDisplayName) as WindowsAudioCaptureService takes them.</summary>
    internal static Func<bool, bool, string, IAudioCaptureService> Capture { get; set; } =
        (frontEnd, preferRawCapture, deviceDisplayName) => new WindowsAudioCaptureService(
            frontEnd: frontEnd, preferRawCapture: preferRawCapture, deviceDisplayName: deviceDisplayName);

    /// <summary>(log, useDeviceTiming, useDeviceTimingForOpen) as WindowsAudioPlaybackService takes them.</summary>
    internal static Func<IDiagnosticLog, bool, Func<bool>?, IAudioPlaybackService> Playback { get; set; } =
        (log, useDeviceTiming, useDeviceTimingForOpen) => new WindowsAudioPlaybackService(
            null, log, useDeviceTiming, useDeviceTimingForOpen);
}
