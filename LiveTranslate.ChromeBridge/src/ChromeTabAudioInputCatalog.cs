/*
 * Connects Chrome tab audio to the core audio-input interfaces by passing discovery, description
 * and session opening to one shared ChromeTabAudioSourceHub. The catalog handles only the
 * ChromeTab source type. Create wraps a descriptor in a lightweight source that opens nothing
 * until StartAsync, which hands the descriptor, generation and cancellation token to the hub. The
 * file also defines the exception for a tab whose capture permission has not been granted.
 */
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed class ChromeTabAudioInputCatalog : IAudioInputSourceCatalog, IAudioInputSourceDiscovery
{
    private ChromeTabAudioSourceHub _hub;

    public ChromeTabAudioInputCatalog(ChromeTabAudioSourceHub hub)
    {
        _hub = hub;
    }

    public IReadOnlyList<AudioInputSourceDescriptor> Discover(AudioInputSourceType type)
    {
        // Discover throws ArgumentException for any other type, while Supports only returns false.
        if (type != AudioInputSourceType.ChromeTab)
            throw new ArgumentException("Đây không phải nguồn Chrome.");
        return _hub.DiscoverTabs();
    }

    public bool Supports(AudioInputSourceType type) => type == AudioInputSourceType.ChromeTab;

    public AudioInputSourceDescriptor Describe(AudioInputSelection selection) => _hub.Describe(selection);

    public IAudioInputSource Create(AudioInputSourceDescriptor descriptor)
        => new ChromeTabAudioSource(_hub, descriptor);

    private sealed class ChromeTabAudioSource : IAudioInputSource
    {
        private ChromeTabAudioSourceHub _hub;

        public ChromeTabAudioSource(ChromeTabAudioSourceHub hub, AudioInputSourceDescriptor descriptor)
        {
            _hub = hub;
            Descriptor = descriptor;
        }

        public AudioInputSourceDescriptor Descriptor { get; }
        /// <summary>
        /// Each call asks the hub for a new session, and the source keeps no session state of its
        /// own.
        /// </summary>
        public Task<IAudioCaptureSession> StartAsync(AudioGeneration generation, CancellationToken cancellationToken)
            => _hub.OpenAsync(Descriptor, generation, cancellationToken);
    }
}

/// <summary>
/// The currently loaded extension has not been granted tabCapture for the selected tab.
/// </summary>
public sealed class ChromeTabGrantRequiredException : InvalidOperationException
{
    public ChromeTabGrantRequiredException()
        : base("Chrome chưa cấp quyền thu âm cho tab đã chọn. "
            + "Mở tiện ích GalrerelInterAI trên đúng tab, chọn “Chia sẻ âm thanh tab này”, "
            + "rồi quay lại App để thử lại.")
    {
    }
}
