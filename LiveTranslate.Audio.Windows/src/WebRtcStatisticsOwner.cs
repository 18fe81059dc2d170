/*
 * Reads WebRTC audio-processing statistics from a native extension and exposes them as a
 * NativeApmStatistics snapshot. Attach locates the already-loaded webrtc-apm.dll, resolves the
 * extension exports, and swaps the APM's native handle for a statistics-capable instance. On any
 * failure it returns an owner with no reader and a reason string. CaptureProcessed is called per
 * processed frame: it counts frames, reads and validates the native struct, and keeps a raw copy
 * on sampled frames. The Snapshot getter decodes that copy lazily through WebRtcNativeStatistics,
 * Reset starts a new epoch, and Dispose releases the module reference.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using LiveTranslate.Core;
using SoundFlow.Extensions.WebRtc.Apm;

namespace LiveTranslate.Audio.Windows;

internal sealed record WebRtcStatisticsSnapshot(double? EchoReturnLoss, double? EchoReturnLossEnhancement,
    double? DivergentFilterFraction, double? ResidualEchoLikelihood, double? ResidualEchoLikelihoodRecentMax,
    int? DelayMedianMs, int? DelayStandardDeviationMs, int? DelayMs, bool? VoiceDetected);

internal static class WebRtcNativeStatistics
{
    /// <summary>
    /// Each bit 0–8 of Present decides whether its field is kept or becomes null. For example,
    /// Present = 0b1 yields only EchoReturnLoss, with every other field null.
    /// </summary>
    public static bool TryDecode(in WebRtcNativeStatsV1 value, out WebRtcStatisticsSnapshot snapshot)
    {
        // Assigned only to satisfy the out parameter; callers must check the return value before
        // using it.
        snapshot = null!;
        if (!IsValid(value))
            return false;
        var mask = value.Present;
        bool Has(int bit) => (mask & (1u << bit)) != 0;
        snapshot = new(Has(0) ? value.EchoReturnLoss : null, Has(1) ? value.EchoReturnLossEnhancement : null,
            Has(2) ? value.DivergentFilterFraction : null, Has(3) ? value.ResidualEchoLikelihood : null,
            Has(4) ? value.ResidualEchoLikelihoodRecentMax : null, Has(5) ? value.DelayMedianMs : null,
            Has(6) ? value.DelayStandardDeviationMs : null, Has(7) ? value.DelayMs : null,
            Has(8) ? value.VoiceDetected == 1 : null);
        return true;
    }

    public static bool IsValid(in WebRtcNativeStatsV1 value)
    {
        // Requires a 72-byte struct, ABI version 1, a zero Reserved field, and no bits above the
        // nine low ones (511). For example, Present = 0x200 is rejected.
        if (value.SizeBytes != 72 || value.AbiVersion != 1 || value.Reserved != 0 || (value.Present & ~511u) != 0)
            return false;
        var mask = value.Present;
        bool Has(int bit) => (mask & (1u << bit)) != 0;
        bool InvalidFinite(bool present, double number) => present && !double.IsFinite(number);
        bool InvalidProbability(bool present, double number) => present && !Probability(number);
        // Only fields whose bit is set are checked: losses must be finite, fractions and
        // likelihoods must lie in [0,1], delays must be non-negative, and the voice flag must be 0
        // or 1. The uint cast makes any negative flag exceed 1.
        return !(InvalidFinite(Has(0), value.EchoReturnLoss) || InvalidFinite(Has(1), value.EchoReturnLossEnhancement) ||
            InvalidProbability(Has(2), value.DivergentFilterFraction) ||
            InvalidProbability(Has(3), value.ResidualEchoLikelihood) ||
            InvalidProbability(Has(4), value.ResidualEchoLikelihoodRecentMax) ||
            (Has(5) && value.DelayMedianMs < 0) || (Has(6) && value.DelayStandardDeviationMs < 0) ||
            (Has(7) && value.DelayMs < 0) || (Has(8) && (uint)value.VoiceDetected > 1));
    }

    private static bool Probability(double value) => double.IsFinite(value) && value >= 0 && value <= 1;
}

internal sealed class WebRtcStatisticsOwner : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int Read(IntPtr owner, uint size, out WebRtcNativeStatsV1 value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Create();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Destroy(IntPtr owner);

    private readonly IntPtr module;
    private readonly Read? read;
    private readonly string unavailable;
    /// <summary>
    /// epoch counts Reset calls and is stamped on every snapshot; frames counts CaptureProcessed
    /// calls since the last Reset.
    /// </summary>
    private long epoch, frames;
    private bool disposed;
    private WebRtcNativeStatsV1 pending;
    private long pendingTimestamp, pendingFrames;
    private bool pendingSnapshot;
    private NativeApmStatistics snapshot;

    internal IntPtr Module => disposed ? IntPtr.Zero : module;
    /// <summary>
    /// Reading this property has a side effect: it decodes the pending sample, caches the result,
    /// and clears the flag.
    /// </summary>
    public NativeApmStatistics Snapshot => pendingSnapshot
        ? DecodePending()
        : snapshot;

    internal WebRtcStatisticsOwner(IntPtr module, Read? read, string unavailable)
    {
        this.module = module; this.read = read; this.unavailable = unavailable; snapshot = Empty();
    }

    /// <summary>
    /// The two boolean arguments reflect whether a reader was resolved, and every statistic is
    /// null. The reason falls back to the construction-time string, which is null for a
    /// successfully attached owner.
    /// </summary>
    private NativeApmStatistics Empty(string? reason = null) => new(read is not null,
        reason ?? unavailable, epoch, null, frames, read is not null, null, null, null, null, null, null, null,
        null, null);

    public static WebRtcStatisticsOwner Attach(AudioProcessingModule apm)
    {
        var module = IntPtr.Zero;
        try
        {
            using var process = Process.GetCurrentProcess();
            var modules = process.Modules.Cast<ProcessModule>()
                .Where(value => string.Equals(value.ModuleName, "webrtc-apm.dll", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Exactly one matching module must be loaded; zero or several return before anything
            // is loaded.
            if (modules.Length != 1) return new(IntPtr.Zero, null, "NativeModuleIdentityUnavailable");
            module = NativeLibrary.Load(modules[0].FileName);
            // Load adds a reference to the already-loaded image. Comparing the handle with
            // BaseAddress confirms it is the same image the process found.
            if (module != modules[0].BaseAddress ||
                !NativeLibrary.TryGetExport(module, "livetranslate_webrtc_apm_create_with_stats_v1", out var create) ||
                !NativeLibrary.TryGetExport(module, "livetranslate_webrtc_apm_get_stats_v1", out var readPointer) ||
                !NativeLibrary.TryGetExport(module, "webrtc_apm_destroy", out var release))
            {
                // Drops the reference taken by Load before reporting the missing export.
                NativeLibrary.Free(module);
                return new(IntPtr.Zero, null, "NativeStatisticsExtensionUnavailable");
            }
            var createReplacement = Marshal.GetDelegateForFunctionPointer<Create>(create);
            var destroy = Marshal.GetDelegateForFunctionPointer<Destroy>(release);
            var read = Marshal.GetDelegateForFunctionPointer<Read>(readPointer);
            // The new instance is created before the old one is touched, so a null result leaves
            // apm unchanged.
            var replacement = createReplacement();
            if (replacement == IntPtr.Zero)
            {
                NativeLibrary.Free(module);
                return new(IntPtr.Zero, null, "NativeStatisticsOwnerUnavailable");
            }
            // Destroys the original native instance, then hands apm the statistics-capable
            // replacement.
            destroy(apm.NativePtr);
            apm.NativePtr = replacement;
            // The module reference stays held until Dispose, keeping the resolved function
            // pointers valid.
            return new(module, read, null!);
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or Win32Exception or NotSupportedException)
        {
            // Only frees the module if Load had already succeeded.
            if (module != IntPtr.Zero) NativeLibrary.Free(module);
            return new(IntPtr.Zero, null, "NativeStatisticsCapabilityUnavailable");
        }
    }

    public void CaptureProcessed(IntPtr apm)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        frames++;
        if (read is null) return;
        // Passes the expected struct size; a nonzero return is treated as a failed read.
        if (read(apm, 72, out var value) != 0)
        {
            pendingSnapshot = false;
            // Comparing the reason avoids allocating a new snapshot on every consecutive failing
            // frame.
            if (snapshot.UnavailableReason != "NativeStatisticsReadFailed") snapshot = Empty("NativeStatisticsReadFailed");
            return;
        }
        if (!WebRtcNativeStatistics.IsValid(value))
        {
            pendingSnapshot = false;
            if (snapshot.UnavailableReason != "NativeStatisticsInvalid") snapshot = Empty("NativeStatisticsInvalid");
            return;
        }
        // Samples frame 1 and every 20th frame (20, 40, …); frames 2–19 are validated but not
        // kept.
        if (frames != 1 && frames % 20 != 0) return;
        pending = value; pendingTimestamp = Stopwatch.GetTimestamp(); pendingFrames = frames; pendingSnapshot = true;
    }

    private NativeApmStatistics DecodePending()
    {
        pendingSnapshot = false;
        // The sixth argument is true while the sampled frame count is under 1000. For example, a
        // sample at frame 980 sets it true, and one at frame 1000 sets it false.
        return WebRtcNativeStatistics.TryDecode(pending, out var decoded)
            ? snapshot = new(true, null, epoch, pendingTimestamp, pendingFrames, pendingFrames < 1000, decoded.EchoReturnLoss,
                decoded.EchoReturnLossEnhancement, decoded.DivergentFilterFraction, decoded.ResidualEchoLikelihood,
                decoded.ResidualEchoLikelihoodRecentMax, decoded.DelayMedianMs, decoded.DelayStandardDeviationMs,
                decoded.DelayMs, decoded.VoiceDetected)
            : snapshot = Empty("NativeStatisticsInvalid");
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Starts a new epoch and discards any undecoded sample, so a later Snapshot cannot return
        // data from before the reset.
        epoch++; frames = 0; pendingSnapshot = false; pending = default; snapshot = Empty();
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; pendingSnapshot = false; pending = default;
        // After this call Snapshot keeps returning this fixed value and Module reports
        // IntPtr.Zero.
        snapshot = new(false, "Disposed", epoch, null, frames, false, null, null, null, null, null, null, null, null, null);
        // Releases the reference from Attach; owners from failed Attach paths hold a zero module.
        if (module != IntPtr.Zero) NativeLibrary.Free(module);
    }
}
