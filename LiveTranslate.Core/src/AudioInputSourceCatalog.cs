/*
 * Describes and creates audio sources for microphones and physical input devices. Describe
 * validates the selection and looks for a capture endpoint among the enumerated devices whose Id
 * matches the selection's SourceId. The source is marked available only if that endpoint is
 * active. Create wraps the descriptor in a private source that starts capture on the selection's
 * SourceId.
 */
namespace LiveTranslate.Core;

public sealed record AudioInputSourceTypeAvailability(bool Available, string? UnavailableReason = null);

public interface IAudioInputSourceCatalog
{
    bool Supports(AudioInputSourceType type);
    AudioInputSourceDescriptor Describe(AudioInputSelection selection);
    IAudioInputSource Create(AudioInputSourceDescriptor descriptor);

    /// <summary>
    /// By default availability only mirrors Supports and gives no reason; implementing classes can
    /// override it to supply one.
    /// </summary>
    AudioInputSourceTypeAvailability GetTypeAvailability(AudioInputSourceType type) =>
        new(Supports(type));
}

public sealed class CaptureDeviceAudioInputCatalog : IAudioInputSourceCatalog
{
    private readonly IAudioDeviceService devices;
    private readonly IAudioCaptureService capture;
    /// <summary>
    /// This factory is optional. When it is set, each Create call gets its own capture service;
    /// otherwise every created source shares the service passed in.
    /// </summary>
    private readonly Func<IAudioCaptureService>? createCapture;

    public CaptureDeviceAudioInputCatalog(
        IAudioDeviceService devices,
        IAudioCaptureService capture,
        Func<IAudioCaptureService>? createCapture = null)
    {
        this.devices = devices;
        this.capture = capture;
        this.createCapture = createCapture;
    }

    public bool Supports(AudioInputSourceType type) =>
        type is AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice;

    public AudioInputSourceDescriptor Describe(AudioInputSelection selection)
    {
        selection.Validate();
        if (!Supports(selection.Type))
        {
            throw new ArgumentException("Đây không phải nguồn thiết bị đầu vào.");
        }

        // A device that is missing or is not a capture device leaves endpoint null. Describe then
        // reports the source as unavailable, with the fallback name and reason, and throws no
        // exception.
        var endpoint = devices.Enumerate().FirstOrDefault(item => item.IsCapture && item.Id == selection.SourceId);
        var available = endpoint?.IsActive ?? false;
        return new AudioInputSourceDescriptor(
            selection,
            endpoint?.Name ?? "Thiết bị đầu vào không khả dụng",
            new AudioInputSourceCapabilities(available, available, false, false, available ? null : "Thiết bị đầu vào đã chọn không khả dụng."),
            CaptureIdentity: selection.SourceId);
    }

    public IAudioInputSource Create(AudioInputSourceDescriptor descriptor) =>
        new DeviceSource(descriptor, createCapture?.Invoke() ?? capture);

    private sealed class DeviceSource : IAudioInputSource
    {
        private readonly IAudioCaptureService capture;
        public DeviceSource(AudioInputSourceDescriptor descriptor, IAudioCaptureService capture)
        {
            this.capture = capture;
            Descriptor = descriptor;
        }
        public AudioInputSourceDescriptor Descriptor { get; }
        public Task<IAudioCaptureSession> StartAsync(AudioGeneration generation, CancellationToken cancellationToken) =>
            capture.StartAsync(Descriptor.Selection.SourceId, generation, cancellationToken);
    }
}
