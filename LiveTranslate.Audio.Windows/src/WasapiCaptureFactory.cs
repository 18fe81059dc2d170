/*
 * Defines the WASAPI capture-client contract, whose effects members default to null or no-ops, and
 * a record that pairs an optional selected client with its capture processing information.
 */
using LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

internal interface IWasapiCaptureClient : IDisposable
{
    WaveFormat Format { get; }
    AudioClient NativeClient { get; }
    void RequestRaw();
    void Initialize();
    AudioStreamEffectsSnapshot? ReadStreamEffects() => null;
    void StartEffectsMonitoring() { }
    AudioStreamEffectsMonitoringSnapshot? EffectsMonitoring => null;
}

internal sealed record WasapiCaptureSelection(
    IWasapiCaptureClient? Client,
    AudioCaptureProcessingInfo Processing);
