using System.ComponentModel;
using System.Runtime.InteropServices;
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Registers the calling audio thread with MMCSS ("Pro Audio", high priority) and reverts it on
/// Dispose, which must run on the same thread. Registration never throws: a failure is kept in
/// the snapshot and the thread runs at its normal priority.
/// </summary>
internal sealed class AudioThreadScheduling : IDisposable
{
    internal const string TaskName = "Pro Audio";
    private readonly IMmcssApi? api;
    private readonly IntPtr handle;
    private AudioThreadSchedulingSnapshot snapshot;
    private bool disposed;

    private AudioThreadScheduling(IMmcssApi? api, IntPtr handle, AudioThreadSchedulingSnapshot snapshot)
    {
        this.api = api; this.handle = handle; this.snapshot = snapshot;
    }

    public AudioThreadSchedulingSnapshot Snapshot => Volatile.Read(ref snapshot);

    public static AudioThreadScheduling Enter(IMmcssApi? api = null)
    {
        // When no API is injected and the OS is not Windows, avrt.dll is never touched and the
        // snapshot records "MmcssUnavailable". An injected API skips this check, so it can run on
        // any OS.
        if (api is null && !OperatingSystem.IsWindows())
            return new(null, IntPtr.Zero, new(TaskName, false, false, CapabilityFailure: "MmcssUnavailable"));
        api ??= AvrtMmcss.Instance;
        IntPtr handle;
        int registrationError;
        // Only a missing avrt.dll or a missing entry point becomes a capability failure in the
        // snapshot. The exception's type name is kept as the reason.
        try { handle = api.Register(out registrationError); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return new(api, IntPtr.Zero, new(TaskName, false, false, CapabilityFailure: error.GetType().Name));
        }
        // A zero handle means registration failed. The instance keeps a zero handle, so Dispose
        // has nothing to revert.
        if (handle == IntPtr.Zero)
            return new(api, IntPtr.Zero, new(TaskName, false, false, RegistrationError: registrationError));
        // A failed priority change still keeps the handle, so Dispose reverts the registration.
        // The snapshot then shows Active true with High false.
        var high = api.SetHigh(handle, out var priorityError);
        return new(api, handle, new(TaskName, true, high, PriorityError: high ? null : priorityError));
    }

    /// <summary>A revert that fails is recorded and then thrown, so the thread reports it.</summary>
    public void Dispose()
    {
        if (disposed) return;
        // The flag is set before the revert, so a revert that throws is not retried by a second
        // Dispose.
        disposed = true;
        if (handle == IntPtr.Zero) return;
        var reverted = api!.Revert(handle, out var error);
        Volatile.Write(ref snapshot, snapshot with { Active = false, Reverted = reverted, RevertError = reverted ? null : error });
        if (!reverted) throw new Win32Exception(error, "Không hoàn tác được MMCSS của luồng âm thanh.");
    }

    private sealed class AvrtMmcss : IMmcssApi
    {
        internal static readonly AvrtMmcss Instance = new();
        private const int HighPriority = 1;

        [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);
        [DllImport("avrt.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool AvSetMmThreadPriority(IntPtr handle, int priority);
        [DllImport("avrt.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool AvRevertMmThreadCharacteristics(IntPtr handle);

        public IntPtr Register(out int error)
        {
            uint index = 0;
            var handle = AvSetMmThreadCharacteristicsW(TaskName, ref index);
            // The error is read right after the call, before another P/Invoke can overwrite it.
            // SetLastError = true is what makes GetLastPInvokeError valid.
            error = handle == IntPtr.Zero ? Marshal.GetLastPInvokeError() : 0;
            return handle;
        }

        public bool SetHigh(IntPtr handle, out int error)
        {
            var set = AvSetMmThreadPriority(handle, HighPriority);
            error = set ? 0 : Marshal.GetLastPInvokeError();
            return set;
        }

        public bool Revert(IntPtr handle, out int error)
        {
            var reverted = AvRevertMmThreadCharacteristics(handle);
            error = reverted ? 0 : Marshal.GetLastPInvokeError();
            return reverted;
        }
    }
}
