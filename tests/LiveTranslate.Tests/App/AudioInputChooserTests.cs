using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Stubs.Desktop;

namespace LiveTranslate.Tests.App;

/// <summary>The source chooser's lists as the App's router builds them from the WAV stand-in devices.</summary>
public sealed class AudioInputChooserTests
{
    /// <summary>
    /// Each row gives a source type, the processing profile its selection must carry, and how many
    /// sources the router should report for it.
    /// </summary>
    [Theory]
    [InlineData(AudioInputSourceType.Microphone, AudioSourceProcessingProfile.Microphone, 1)]
    [InlineData(AudioInputSourceType.PhysicalInputDevice, AudioSourceProcessingProfile.LineInput, 1)]
    // Process loopback is Windows-only: no catalog, so no sources (the App shows "unsupported").
    [InlineData(AudioInputSourceType.ApplicationLoopback, AudioSourceProcessingProfile.Digital, 0)]
    [InlineData(AudioInputSourceType.SystemLoopback, AudioSourceProcessingProfile.Digital, 0)]
    public void Device_types_list_the_capture_endpoints_and_other_types_their_catalog(
        AudioInputSourceType type, AudioSourceProcessingProfile profile, int count)
    {
        var root = Directory.CreateTempSubdirectory("lt-chooser-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "audio-devices", "inputs"));
        // The fixed bytes are enough for the WAV device service to list Desk.wav as a capture
        // endpoint.
        File.WriteAllBytes(Path.Combine(root, "audio-devices", "inputs", "Desk.wav"),
            [.. "RIFF"u8, 36, 0, 0, 0, .. "WAVEfmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 0x80, 0x3E, 0, 0, 0, 0x7D, 0, 0, 2, 0, 16, 0, .. "data"u8, 0, 0, 0, 0]);
        var devices = new WavAudioDeviceService(root, new WindowsAudioConverterFactory());
        var router = new AudioInputRouter([new CaptureDeviceAudioInputCatalog(devices, new WavAudioCaptureService(root))]);

        var sources = router.Discover(type, devices.Enumerate());

        Assert.Equal(count, sources.Count);
        // The selection id is "wav-in:" plus the file name. For rows that expect zero sources,
        // these Assert.All checks pass with nothing to inspect.
        Assert.All(sources, source => Assert.Equal(new AudioInputSelection(type, "wav-in:Desk.wav", profile), source.Selection));
        Assert.All(sources, source => Assert.True(source.Capabilities.Available));
        Directory.Delete(root, true);
    }
}
