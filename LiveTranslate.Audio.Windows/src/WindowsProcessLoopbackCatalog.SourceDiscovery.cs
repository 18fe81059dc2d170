/*
 * Exposes Windows process-loopback capture as an audio source catalog. Discover lists the system
 * source and the applications found by the injected discovery service. Describe turns a selection
 * into a descriptor that carries availability, display name, capture identity and playback
 * activity. Create and the nested Source's StartAsync both re-describe the selection and reject it
 * if its identity or startability has changed. StartAsync builds a loopback request and passes the
 * injected open delegate to a capture service. An activation failure classed as unsupported sets a
 * shared flag, and from then on every capability read reports unsupported.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Selects whether capture takes the target process and its descendants, or everything except them.
/// Source uses Include for application sources and Exclude, aimed at the current process, for the
/// system source.
/// </summary>
public enum WindowsProcessLoopbackMode
{
    IncludeTargetProcessTree = 0,
    ExcludeTargetProcessTree = 1
}

public sealed partial class WindowsProcessLoopbackCatalog : IAudioInputSourceCatalog, IAudioInputSourceDiscovery
{
    /// <summary>
    /// Fixed id for the system source. Describe marks a system selection with any other id as
    /// invalid.
    /// </summary>
    public const string SystemSourceId = "system-excluding-livetranslate";

    private readonly IWindowsApplicationAudioDiscovery applications;
    private readonly Func<WindowsProcessLoopbackCapability> capability;
    private readonly WindowsAudioApplication currentProcess;
    private readonly Func<WindowsProcessLoopbackRequest, WindowsAudioApplication, CancellationToken, Task<IWaveIn>> open;
    /// <summary>
    /// Set to 1 when StartAsync sees an unsupported activation and never reset, so from then on
    /// Capability reports unsupported without calling the probe. Volatile access is used because
    /// the write happens on an async start path while reads come from discovery calls.
    /// </summary>
    private int runtimeUnsupported;

    /// <summary>
    /// The probe delegate runs on every read, so each Discover, Describe or EnumerateApplications
    /// call re-checks support until the runtime flag is set.
    /// </summary>
    private WindowsProcessLoopbackCapability Capability => Volatile.Read(ref runtimeUnsupported) == 0
        ? capability()
        : new(false, "Tính năng này không được Windows hiện tại hỗ trợ. API process loopback đã từ chối activation.");

    /// <summary>
    /// Wires the production dependencies. The internal constructor lets the discovery, the
    /// capability probe, the current-process record and the opener be substituted.
    /// </summary>
    public WindowsProcessLoopbackCatalog(
        IWindowsApplicationAudioDiscovery? applications = null)
        : this(applications ?? new WindowsApplicationAudioDiscovery(), WindowsProcessLoopbackCapability.Detect, CurrentProcess(), OpenNativeAsync)
    {
    }

    internal WindowsProcessLoopbackCatalog(
        IWindowsApplicationAudioDiscovery applications,
        Func<WindowsProcessLoopbackCapability> capability,
        WindowsAudioApplication currentProcess,
        Func<WindowsProcessLoopbackRequest, WindowsAudioApplication, CancellationToken, Task<IWaveIn>> open)
    {
        this.applications = applications;
        this.capability = capability;
        this.currentProcess = currentProcess;
        this.open = open;
    }

    /// <summary>
    /// Records the running process's id and UTC start ticks. This record is the exclusion target
    /// for the system source, and its SourceId forms the system capture identity.
    /// </summary>
    private static WindowsAudioApplication CurrentProcess()
    {
        using Process process = Process.GetCurrentProcess();
        return new WindowsAudioApplication(
            (uint)process.Id,
            process.StartTime.ToUniversalTime().Ticks,
            "ZenleLor",
            process.ProcessName,
            null,
            null);
    }

    public bool Supports(AudioInputSourceType type) =>
        type is AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.SystemLoopback;

    public AudioInputSourceTypeAvailability GetTypeAvailability(AudioInputSourceType type)
    {
        if (!Supports(type)) return new(false, "Đây không phải nguồn Windows loopback.");
        return Capability.Supported ? new(true) : new(false, UnsupportedReason(type));
    }

    private static string UnsupportedReason(AudioInputSourceType type) => type == AudioInputSourceType.SystemLoopback
        ? "Không thể loại âm thanh ZenleLor khỏi nguồn hệ thống trên Windows hiện tại."
        : "Tính năng này không được Windows hiện tại hỗ trợ.";

    /// <summary>
    /// StartAsync uses this to choose between setting the permanent unsupported flag and reporting
    /// an ordinary I/O failure. For a Win32Exception it also checks the native code, not just the
    /// HResult.
    /// </summary>
    private static bool UnsupportedActivation(Exception error)
    {
        // E_NOTIMPL / E_NOINTERFACE / ERROR_NOT_SUPPORTED from ActivateAudioInterfaceAsync.
        const int notImplemented = unchecked((int)0x80004001);
        const int noInterface = unchecked((int)0x80004002);
        const int notSupportedHResult = unchecked((int)0x80070032);
        const int win32NotSupported = 50;

        int code = error.HResult;
        if (code is notImplemented or noInterface or notSupportedHResult) return true;
        return error is System.ComponentModel.Win32Exception native && native.NativeErrorCode == win32NotSupported;
    }

    private static string SourceLabel(AudioInputSourceDescriptor descriptor) => descriptor.Selection.Type switch
    {
        AudioInputSourceType.SystemLoopback => "Nguồn âm thanh hệ thống",
        _ => "Nguồn âm thanh ứng dụng “" + descriptor.DisplayName + "”"
    };

    public IReadOnlyList<WindowsAudioApplication> EnumerateApplications()
        => Capability.Supported ? applications.Enumerate() : [];

    /// <summary>
    /// When capture is unsupported, the application type yields one placeholder that cannot start
    /// rather than an empty list, so the caller still gets a reason. The system entry reads
    /// playback activity separately because Describe always leaves it Unknown for the system type.
    /// </summary>
    public IReadOnlyList<AudioInputSourceDescriptor> Discover(AudioInputSourceType type) => type switch
    {
        AudioInputSourceType.SystemLoopback => [Describe(
            new AudioInputSelection(type, SystemSourceId, AudioSourceProcessingProfile.Digital)) with
        {
            PlaybackActivity = Capability.Supported ? applications.ReadSystemPlaybackActivity() : AudioInputPlaybackActivity.Unknown
        }],
        AudioInputSourceType.ApplicationLoopback when !Capability.Supported =>
        [
            new(
                new(type, "unavailable-application", AudioSourceProcessingProfile.Digital),
                "Âm thanh ứng dụng không được hỗ trợ",
                new(false, false, false, false, UnsupportedReason(type)),
                "unavailable")
        ],
        AudioInputSourceType.ApplicationLoopback => EnumerateApplications()
            .Select(application => Describe(
                new AudioInputSelection(type, application.SourceId, AudioSourceProcessingProfile.Digital)))
            .ToArray(),
        _ => throw new ArgumentException("Đây không phải nguồn Windows loopback.")
    };

    /// <summary>
    /// Builds a descriptor from live state on each call, so repeated calls for the same selection
    /// can differ as processes start and exit.
    /// </summary>
    public AudioInputSourceDescriptor Describe(AudioInputSelection selection)
    {
        selection.Validate();
        if (!Supports(selection.Type)) throw new ArgumentException("Đây không phải nguồn Windows loopback.");

        var capability = Capability;
        string? reason = capability.Supported ? null : UnsupportedReason(selection.Type);
        // Resolves the capture target. A valid system id maps to the current process, which is the
        // process to exclude. An application is looked up fresh by id, but only while capture is
        // supported. Every other case gives null.
        var target = selection.Type switch
        {
            AudioInputSourceType.SystemLoopback when selection.SourceId != SystemSourceId => null,
            AudioInputSourceType.SystemLoopback => currentProcess,
            AudioInputSourceType.ApplicationLoopback when capability.Supported => applications.Find(selection.SourceId),
            _ => null
        };
        if (selection.Type == AudioInputSourceType.SystemLoopback && target is null)
            reason = "Nguồn âm thanh hệ thống không hợp lệ.";

        // While capture is supported, a null application target means Find no longer matches the
        // stored id.
        if (target is null && capability.Supported && selection.Type == AudioInputSourceType.ApplicationLoopback)
            reason = "Ứng dụng đã đóng hoặc khởi động lại. Hãy chọn lại nguồn âm thanh.";
        else if (target is not null && capability.Supported && selection.Type == AudioInputSourceType.ApplicationLoopback)
        {
            try
            {
                // The current process, or any process related to it, is refused as a source. If
                // the relation check throws, the source is blocked rather than allowed.
                if (applications.IsRelatedToCurrentProcess(target.ProcessId))
                {
                    target = null;
                    reason = "Không thể chọn ZenleLor hoặc process tree chứa ZenleLor làm nguồn âm thanh.";
                }
            }
            catch { target = null; reason = "Không xác minh được process tree ZenleLor. Nguồn ứng dụng bị chặn."; }
        }

        // For example, a supported system selection with SystemSourceId gets capabilities (true,
        // true, false, true), while an application that is found and unrelated gets (true, true,
        // false, false).
        bool supported = capability.Supported && target is not null;
        // The system identity is derived from the current-process record. A system descriptor made
        // by a catalog holding a different record therefore fails the identity check in Create. An
        // application's identity is its selection id.
        string identity = selection.Type == AudioInputSourceType.SystemLoopback
            ? "exclude:" + currentProcess.SourceId
            : selection.SourceId;
        return new(
            selection,
            selection.Type == AudioInputSourceType.ApplicationLoopback
                ? target?.DisplayName ?? "Ứng dụng không khả dụng"
                : "Âm thanh hệ thống",
            supported
                ? new(true, true, false, selection.Type == AudioInputSourceType.SystemLoopback)
                : new(false, false, false, false, reason ?? "Tính năng này không được Windows hiện tại hỗ trợ."),
            identity,
            selection.Type == AudioInputSourceType.ApplicationLoopback ? target?.ExecutablePath : null)
        {
            PlaybackActivity = !supported
                ? AudioInputPlaybackActivity.Unknown
                : selection.Type == AudioInputSourceType.SystemLoopback
                    ? AudioInputPlaybackActivity.Unknown
                    : target?.IsPlayingAudio switch
                    {
                        true => AudioInputPlaybackActivity.Playing,
                        false => AudioInputPlaybackActivity.Silent,
                        null => AudioInputPlaybackActivity.Unknown
                    }
        };
    }

    /// <summary>
    /// Re-describes instead of trusting the descriptor it is given. A stale descriptor whose
    /// identity changed, or that can no longer start, throws IOException with the current
    /// unavailable reason.
    /// </summary>
    public IAudioInputSource Create(AudioInputSourceDescriptor descriptor)
    {
        var current = Describe(descriptor.Selection);
        if (current.CaptureIdentity != descriptor.CaptureIdentity || !current.Capabilities.CanStart(current.Selection.Type))
            throw new IOException(SourceLabel(descriptor) + " chưa sẵn sàng. " + (current.Capabilities.UnavailableReason ?? "Hãy chọn lại nguồn."));
        return new Source(this, current);
    }

    /// <summary>
    /// Keeps the descriptor that Create validated. StartAsync validates it again because the target
    /// can exit or change between Create and start.
    /// </summary>
    private sealed class Source(WindowsProcessLoopbackCatalog catalog, AudioInputSourceDescriptor descriptor) : IAudioInputSource
    {
        public AudioInputSourceDescriptor Descriptor => descriptor;
        public async Task<IAudioCaptureSession> StartAsync(AudioGeneration generation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var current = catalog.Describe(descriptor.Selection);
            if (current.CaptureIdentity != descriptor.CaptureIdentity || !current.Capabilities.CanStart(current.Selection.Type))
                throw new IOException(SourceLabel(descriptor) + " đã đóng hoặc thay đổi. Hãy chọn lại nguồn.");
            bool system = descriptor.Selection.Type == AudioInputSourceType.SystemLoopback;
            // Find is called again after Describe, and the target can vanish between those two
            // calls, which is why this null check is repeated.
            var target = system
                ? catalog.currentProcess
                : catalog.applications.Find(descriptor.Selection.SourceId) ?? throw new IOException("Nguồn âm thanh ứng dụng đã đóng hoặc thay đổi.");
            var request = new WindowsProcessLoopbackRequest(
                target.ProcessId,
                system ? WindowsProcessLoopbackMode.ExcludeTargetProcessTree : WindowsProcessLoopbackMode.IncludeTargetProcessTree);
            // The factory given to the capture service is synchronous, so it blocks on the async
            // open. The open is cancelled only by the token captured here.
            var service = new WindowsAudioCaptureService(
                _ => catalog.open(request, target, token).GetAwaiter().GetResult(),
                loopback: false,
                wasapiLoopback: true,
                categoryLabel: system ? "Nguồn âm thanh hệ thống" : "Nguồn âm thanh ứng dụng");
            // Only COM, Win32, not-supported and access-denied errors, or errors that
            // UnsupportedActivation recognises, are translated. Anything else, including
            // cancellation, propagates unchanged.
            try { return await service.StartAsync(descriptor.Selection.SourceId, generation, token).ConfigureAwait(false); }
            catch (Exception error) when (error is COMException or System.ComponentModel.Win32Exception or NotSupportedException or UnauthorizedAccessException
                                  || WindowsProcessLoopbackCatalog.UnsupportedActivation(error))
            {
                bool unsupported = WindowsProcessLoopbackCatalog.UnsupportedActivation(error);
                // Setting the flag makes later Describe calls mark every loopback source
                // unstartable, so the failing source is not offered again.
                if (unsupported) Volatile.Write(ref catalog.runtimeUnsupported, 1);
                string message = SourceLabel(descriptor) + " không thể bắt đầu. " + (unsupported
                    ? WindowsProcessLoopbackCatalog.UnsupportedReason(descriptor.Selection.Type)
                    : system
                        ? "Không thể loại âm thanh ZenleLor khỏi nguồn hệ thống; hãy kiểm tra khả năng hỗ trợ của Windows và thử lại."
                        : "Hãy kiểm tra ứng dụng đang phát âm thanh và chọn lại nguồn.");
                // An unsupported activation is raised as AudioInputUnsupportedException and any
                // other caught failure as IOException. Both keep the original error as the inner
                // exception.
                throw unsupported ? new AudioInputUnsupportedException(descriptor.Selection.Type, message, error)
                    : new IOException(message, error);
            }
        }
    }
}

/// <summary>
/// Abstraction over an activated process-loopback client that OpenNativeAsync produces and hands,
/// together with a lifetime, to the wave-in.
/// </summary>
internal interface IProcessLoopbackClient : IDisposable
{
    WaveFormat Format { get; }
    int BufferFrames { get; }
    void SetEventHandle(IntPtr handle);
    void Start();
    void Stop();
    ProcessLoopbackPacket? ReadPacket(byte[] destination);
}

internal interface IAudioThreadSchedulingSource
{
    AudioThreadSchedulingSnapshot Scheduling { get; }
}

internal interface IAudioCaptureProcessingSource
{
    AudioCaptureProcessingInfo CaptureProcessing { get; }
}

/// <summary>
/// OpenNativeAsync builds it from the target's process id and start ticks and passes ownership to
/// the wave-in.
/// </summary>
internal interface IProcessLoopbackLifetime : IDisposable
{
    bool IsAlive { get; }
}

internal interface IMmcssApi
{
    IntPtr Register(out int error);
    bool SetHigh(IntPtr handle, out int error);
    bool Revert(IntPtr handle, out int error);
}
