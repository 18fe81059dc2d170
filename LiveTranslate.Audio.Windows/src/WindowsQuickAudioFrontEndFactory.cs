/*
 * Builds a WindowsQuickAudioFrontEnd from the shared configuration for each generation and
 * endpoint list, passing the playback service as a render-reference source only when it implements
 * that interface, otherwise null.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

public sealed class WindowsQuickAudioFrontEndFactory(
    QuickAudioFrontEndConfiguration configuration) : IQuickAudioFrontEndFactory
{
    public AudioHealthConfiguration HealthConfiguration => configuration.Health;

    public IQuickAudioFrontEnd Create(
        long generation,
        IReadOnlyList<string> endpointIds,
        IAudioPlaybackService playback,
        PcmFormat providerInput) =>
        new WindowsQuickAudioFrontEnd(
            generation, endpointIds, playback as IAudioRenderReferenceSource,
            providerInput, configuration, null);
}
