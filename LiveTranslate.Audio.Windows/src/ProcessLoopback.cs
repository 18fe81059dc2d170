/*
 * Opens a Windows process-loopback audio client through the asynchronous Mmdevapi activation call
 * and runs it as an event-driven NAudio capture source. OpenAsync packs the target process and
 * mode into a VT_BLOB variant, waits for the Completion handler to deliver an IAudioClient, and
 * wraps it in NativeClient, which initializes a fixed 48 kHz stereo float shared loopback stream.
 * ProcessLoopbackWaveIn then owns that client: StartRecording gives it an auto-reset event and
 * starts a background thread. That thread drains packets into one reused buffer, stamps each with
 * a clock timestamp and raises DataAvailable until stop is signaled, the source dies or an error
 * occurs.
 */
using System.Runtime.InteropServices;
using LiveTranslate.Core;
using NAudio.Wasapi.CoreAudioApi.Interfaces;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Activates the documented Windows process-loopback capture.
/// </summary>
internal static partial class ProcessLoopbackActivation
{
    /// <summary>
    /// Device interface path passed to ActivateAudioInterfaceAsync in place of an endpoint ID to
    /// request process loopback.
    /// </summary>
    internal const string DeviceInterface = "VAD\\Process_Loopback";

    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ActivateAudioInterfaceAsync(
        string deviceInterfacePath,
        ref Guid iid,
        nint parameters,
        IActivateAudioInterfaceCompletionHandler completion,
        out IActivateAudioInterfaceAsyncOperation operation);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint mode);
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();

    /// <summary>
    /// Mirrors the native activation-parameter layout field for field; its bytes are copied into
    /// unmanaged memory and referenced by the blob, so field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ActivationParameters
    {
        public int ActivationType;
        public uint ProcessId;
        public WindowsProcessLoopbackMode Mode;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Blob
    {
        public uint Size;
        public nint Data;
    }

    /// <summary>
    /// PROPVARIANT-shaped wrapper: the variant type tag sits at offset 0 and the blob starts at
    /// offset 8, after the tag and the three reserved 16-bit words.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BlobVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public Blob Value;
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, ILoopbackAgileObject
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting the result does not resume on the COM
        /// thread that invokes ActivateCompleted.
        /// </summary>
        internal readonly TaskCompletionSource<NAudio.CoreAudioApi.Interfaces.IAudioClient> Result = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            object? activated = null;
            try
            {
                operation.GetActivateResult(out int hr, out activated);
                Marshal.ThrowExceptionForHR(hr);
                var client = (NAudio.CoreAudioApi.Interfaces.IAudioClient)activated!;
                // Cleared once ownership passes to the result, so the catch block releases only an
                // object that was not handed on.
                activated = null;
                Result.TrySetResult(client);
            }
            catch (Exception ex)
            {
                Exception failure = ex;
                try
                {
                    // On failure any activated object is released here; if that release throws,
                    // both errors are reported together as an uncertain-cleanup failure.
                    if (activated is not null && Marshal.IsComObject(activated))
                        Marshal.ReleaseComObject(activated);
                }
                catch (Exception release)
                {
                    failure = new AudioInputCleanupUncertainException(
                        "Không xác nhận đóng interface process loopback.",
                        new AggregateException(ex, release));
                }
                // TrySetException does not throw if the task has already completed; the awaiting
                // OpenAsync receives this exception.
                Result.TrySetException(failure);
            }
        }
    }

    internal static ActivationParameters Parameters(WindowsProcessLoopbackRequest request)
    {
        // Process ID 0 and any mode value outside the enum are rejected before anything is
        // allocated; for example, a mode cast from an undefined integer fails here.
        if (request.ProcessId == 0 || !Enum.IsDefined(request.Mode))
            throw new ArgumentException("Process loopback target không hợp lệ.");
        return new()
        {
            // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK.
            ActivationType = 1,
            ProcessId = request.ProcessId,
            Mode = request.Mode
        };
    }

    internal static async Task<IProcessLoopbackClient> OpenAsync(
        WindowsProcessLoopbackRequest request,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ActivationParameters parameters = Parameters(request);
        // The parameter block and the variant that points to it stay allocated until the finally
        // block, which runs only after the awaited activation has completed.
        nint parameterData = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParameters>());
        nint variant = nint.Zero;
        IActivateAudioInterfaceAsyncOperation? operation = null;
        var completion = new Completion();
        try
        {
            variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
            Marshal.StructureToPtr(parameters, parameterData, false);
            Marshal.StructureToPtr(new BlobVariant
            {
                Type = 65, // VT_BLOB
                Value = new Blob
                {
                    Size = (uint)Marshal.SizeOf<ActivationParameters>(),
                    Data = parameterData
                }
            }, variant, false);

            // Mode 0 requests the multithreaded apartment; success codes such as S_FALSE, meaning
            // COM was already initialized on this thread, pass through ThrowExceptionForHR, and
            // each successful call is balanced by CoUninitialize below.
            Marshal.ThrowExceptionForHR(CoInitializeEx(nint.Zero, 0));
            try
            {
                // The interface is requested by the GUID of NAudio's IAudioClient, matching the
                // cast in Completion.
                Guid iid = typeof(NAudio.CoreAudioApi.Interfaces.IAudioClient).GUID;
                Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(
                    DeviceInterface, ref iid, variant, completion, out operation));
            }
            finally
            {
                CoUninitialize();
            }
            // Awaiting here keeps the native parameter memory alive until the callback has
            // delivered its result or failure.
            var client = new NAudio.CoreAudioApi.AudioClient(
                await completion.Result.Task.ConfigureAwait(false));
            try
            {
                token.ThrowIfCancellationRequested();
                // NativeClient's constructor initializes the stream, so an initialization failure
                // or a cancellation seen after activation both reach the catch below, which
                // disposes the client before rethrowing.
                return new NativeClient(client);
            }
            catch (Exception ex)
            {
                try { client.Dispose(); }
                catch (Exception close)
                {
                    throw new AudioInputCleanupUncertainException(
                        "Không xác nhận đóng process loopback sau lỗi activation.",
                        new AggregateException(ex, close));
                }
                throw;
            }
        }
        finally
        {
            try
            {
                // The operation object is released on every path, including activation failure,
                // and a failed release replaces any pending exception.
                if (operation is not null) Marshal.ReleaseComObject(operation);
            }
            catch (Exception ex)
            {
                throw new AudioInputCleanupUncertainException(
                    "Không xác nhận đóng operation process loopback.", ex);
            }
            finally
            {
                // FreeHGlobal ignores a zero pointer, so this also works when the variant
                // allocation itself failed.
                Marshal.FreeHGlobal(variant);
                Marshal.FreeHGlobal(parameterData);
                // Keeps the managed completion handler reachable until activation is finished with
                // it.
                GC.KeepAlive(completion);
            }
        }
    }

    private sealed class NativeClient : IProcessLoopbackClient
    {
        private readonly NAudio.CoreAudioApi.AudioClient client;
        private readonly NAudio.CoreAudioApi.AudioCaptureClient capture;

        /// <summary>
        /// Fixed 32-bit float stereo at 48 kHz, 8 bytes per frame; AutoConvertPcm and
        /// SrcDefaultQuality ask the audio engine to convert the captured stream to it.
        /// </summary>
        public NAudio.Wave.WaveFormat Format { get; } =
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        public int BufferFrames { get; }

        public NativeClient(NAudio.CoreAudioApi.AudioClient client)
        {
            this.client = client;
            // Buffer duration and periodicity of 0 leave the sizes to the engine; the resulting
            // buffer size in frames is read back once Initialize has succeeded.
            client.Initialize(
                NAudio.CoreAudioApi.AudioClientShareMode.Shared,
                NAudio.CoreAudioApi.AudioClientStreamFlags.Loopback |
                NAudio.CoreAudioApi.AudioClientStreamFlags.EventCallback |
                NAudio.CoreAudioApi.AudioClientStreamFlags.SrcDefaultQuality |
                NAudio.CoreAudioApi.AudioClientStreamFlags.AutoConvertPcm,
                0, 0, Format, Guid.Empty);
            BufferFrames = client.BufferSize;
            capture = client.AudioCaptureClient;
        }

        public void SetEventHandle(nint handle) => client.SetEventHandle(handle);
        public void Start() => client.Start();
        public void Stop() => client.Stop();

        public ProcessLoopbackPacket? ReadPacket(byte[] destination)
        {
            // Null means no packet is queued, which ends the reader's drain loop.
            if (capture.GetNextPacketSize() == 0) return null;
            nint data = capture.GetBuffer(
                out int frames, out var flags, out long devicePosition, out long qpc);
            try
            {
                // Bytes are frames times the 8-byte block, e.g. 480 frames give 3840; zero frames
                // or a packet larger than the caller's buffer is treated as an error.
                int bytes = checked(frames * Format.BlockAlign);
                if (bytes <= 0 || bytes > destination.Length)
                    throw new IOException("Gói process loopback vượt giới hạn buffer.");
                bool silent = (flags &
                    NAudio.CoreAudioApi.AudioClientBufferFlags.Silent) != 0;
                // Silent packets may carry no usable data, so the destination range is zeroed
                // instead of copied.
                if (silent) Array.Clear(destination, 0, bytes);
                else
                {
                    if (data == nint.Zero)
                        throw new IOException("Process loopback trả dữ liệu rỗng.");
                    Marshal.Copy(data, destination, 0, bytes);
                }
                // The timestamp-error flag is also raised for a negative QPC position, so callers
                // can fall back to another clock.
                return new ProcessLoopbackPacket(
                    bytes, devicePosition, qpc, silent,
                    (flags & NAudio.CoreAudioApi.AudioClientBufferFlags.DataDiscontinuity) != 0,
                    (flags & NAudio.CoreAudioApi.AudioClientBufferFlags.TimestampError) != 0 ||
                        qpc < 0);
            }
            finally
            {
                // The buffer is released on every path, including thrown validation errors, so
                // capture can continue with the next packet.
                capture.ReleaseBuffer(frames);
            }
        }

        public void Dispose()
        {
            // The client is disposed even if disposing the capture service throws.
            try { capture.Dispose(); }
            finally { client.Dispose(); }
        }
    }
}

/// <summary>Win32 event-driven process loopback with QPC-anchored timing.</summary>
internal sealed class ProcessLoopbackWaveIn : NAudio.Wave.IWaveIn
{
    public NAudio.Wave.WaveFormat WaveFormat
    {
        get => client.Format;
        set => throw new NotSupportedException("Process loopback format chỉ đọc.");
    }

    public event EventHandler<NAudio.Wave.WaveInEventArgs>? DataAvailable;
    public event EventHandler<NAudio.Wave.StoppedEventArgs>? RecordingStopped;

    private readonly IProcessLoopbackClient client;
    private readonly IProcessLoopbackLifetime lifetime;
    private readonly Core.IAudioMasterClock clock;
    private readonly Func<IDisposable> scheduling;
    private readonly byte[] buffer;
    /// <summary>
    /// Auto-reset event that the audio engine signals when a packet is ready; its handle is given
    /// to the client in StartRecording.
    /// </summary>
    private readonly EventWaitHandle packetReady = new(false, EventResetMode.AutoReset);
    /// <summary>
    /// Manual-reset, so once StopRecording or Dispose sets it, every later check by the capture
    /// thread sees the stop.
    /// </summary>
    private readonly ManualResetEvent stop = new(false);
    private Thread? thread;
    private int started;
    private int disposed;

    internal ProcessLoopbackWaveIn(
        IProcessLoopbackClient client,
        IProcessLoopbackLifetime lifetime,
        Core.IAudioMasterClock? clock = null,
        Func<IDisposable>? scheduling = null)
    {
        this.client = client;
        this.lifetime = lifetime;
        this.clock = clock ?? Core.AudioMasterClock.Instance;
        // The returned IDisposable is held for the capture thread's whole run.
        this.scheduling = scheduling ?? (() =>
            AudioThreadScheduling.Enter(null));
        // If sizing fails, the events created by the field initializers are disposed, since the
        // caller never receives this instance.
        try
        {
            // The buffer holds one full engine buffer and is capped at two seconds of audio; at 48
            // kHz stereo float the cap is 768000 bytes, and 1056 frames, for example, give an
            // 8448-byte buffer.
            int size = checked(client.BufferFrames * client.Format.BlockAlign);
            if (size <= 0 || size > client.Format.AverageBytesPerSecond * 2L)
                throw new IOException("Buffer process loopback không hợp lệ.");
            buffer = new byte[size];
        }
        catch { packetReady.Dispose(); stop.Dispose(); throw; }
    }

    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        // Recording can be started only once per instance; a second call throws even after a stop.
        if (Interlocked.Exchange(ref started, 1) != 0)
            throw new InvalidOperationException("Process loopback đã bắt đầu.");
        if (!lifetime.IsAlive) throw new IOException("Nguồn âm thanh ứng dụng đã đóng hoặc thay đổi.");
        // The event handle must be set before the thread calls Start on the client.
        client.SetEventHandle(packetReady.SafeWaitHandle.DangerousGetHandle());
        thread = new Thread(Read)
        {
            IsBackground = true,
            Name = "Process loopback capture"
        };
        thread.Start();
    }

    private void Read()
    {
        Exception? stopped = null;
        bool started = false;
        try
        {
            using IDisposable scope = scheduling();
            // Start runs on the capture thread inside the scheduling scope; the local flag records
            // success so the finally stops only a stream that actually started.
            client.Start();
            started = true;
            var handles = new WaitHandle[] { stop, packetReady };
            while (!stop.WaitOne(0))
            {
                if (!lifetime.IsAlive) throw new IOException("Nguồn âm thanh ứng dụng đã đóng hoặc thay đổi.");
                // Index 0 is the stop event; a packet signal or the 100 ms timeout both fall
                // through to draining, and the timeout also lets the lifetime check rerun
                // regularly.
                if (WaitHandle.WaitAny(handles, 100) == 0)
                    break;
                // Drains every queued packet per wake-up, since one auto-reset signal may cover
                // several packets.
                while (!stop.WaitOne(0))
                {
                    ProcessLoopbackPacket? packet = client.ReadPacket(buffer);
                    if (packet is null) break;
                    if (packet.Bytes <= 0 || packet.Bytes > buffer.Length ||
                        packet.Bytes % WaveFormat.BlockAlign != 0)
                        throw new IOException("Gói process loopback sai định dạng.");
                    if (!lifetime.IsAlive) throw new IOException("Nguồn âm thanh ứng dụng đã đóng hoặc thay đổi.");
                    bool fallback = packet.TimestampError || packet.QpcPosition < 0;
                    // A WASAPI QPC position is converted with the clock's frequency; on a
                    // timestamp error or a negative position, the clock's current time is used and
                    // the fallback flag is passed on.
                    long timestamp = fallback ? clock.GetTimestamp() :
                        Core.AudioMasterClock.FromWasapiQpc(
                            packet.QpcPosition, clock.Frequency);
                    // The same buffer is reused for every packet, so DataAvailable handlers must
                    // consume or copy the data before returning.
                    DataAvailable?.Invoke(this, new ClockedWaveInEventArgs(
                        buffer, packet.Bytes, null, timestamp, packet.Discontinuity, fallback,
                        Core.AudioTimestampSource.ProcessLoopbackQpc, packet.DevicePosition));
                }
            }
        }
        catch (Exception ex) { stopped = ex; }
        finally
        {
            if (started)
            {
                // A failure from Stop is reported only when no earlier exception ended capture.
                try { client.Stop(); }
                catch (Exception stopException) { stopped ??= stopException; }
            }
            // RecordingStopped is raised on the capture thread on every exit, carrying the first
            // exception, or null after a normal stop.
            RecordingStopped?.Invoke(this, new NAudio.Wave.StoppedEventArgs(stopped));
        }
    }

    /// <summary>
    /// Only signals the thread; capture ends asynchronously and is reported through
    /// RecordingStopped.
    /// </summary>
    public void StopRecording() => stop.Set();

    public void Dispose()
    {
        // Dispose joins the capture thread, so calling it from a handler on that thread would wait
        // on itself.
        if (thread is not null && Thread.CurrentThread == thread)
            throw new InvalidOperationException(
                "Không dispose process loopback từ capture callback.");
        // Later calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Set();
        Thread? current = thread;
        // Join is skipped if the thread was created but never started.
        if (current is not null && !current.ThreadState.HasFlag(
                System.Threading.ThreadState.Unstarted))
            current.Join();
        // The client, the lifetime and both events are each disposed even if an earlier disposal
        // throws.
        try { client.Dispose(); }
        finally
        {
            try { lifetime.Dispose(); }
            finally { packetReady.Dispose(); stop.Dispose(); }
        }
    }
}
