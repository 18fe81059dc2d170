/*
 * Reports whether the running Windows supports per-process audio loopback capture, and defines the
 * records for a capture request and its packets.
 */
using System.Runtime.InteropServices;

namespace LiveTranslate.Audio.Windows;
public sealed record WindowsProcessLoopbackRequest(uint ProcessId, WindowsProcessLoopbackMode Mode);
public sealed record WindowsProcessLoopbackCapability(bool Supported, string? UnavailableReason)
{
    public static WindowsProcessLoopbackCapability Detect()
    {
        // Requires build 10.0.20348 or later, then loads Mmdevapi.dll from System32 and checks
        // that it exports ActivateAudioInterfaceAsync. Once loaded, the library is freed whatever
        // the outcome.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)) return new(false, "Tính năng này không được Windows hiện tại hỗ trợ.");
        if (!NativeLibrary.TryLoad("Mmdevapi.dll", typeof(WindowsProcessLoopbackCapability).Assembly, DllImportSearchPath.System32, out var module)) return new(false, "Windows thiếu API capture âm thanh ứng dụng.");
        try { if (NativeLibrary.TryGetExport(module, "ActivateAudioInterfaceAsync", out _)) return new(true, null); return new(false, "Windows thiếu API capture âm thanh ứng dụng."); } finally { NativeLibrary.Free(module); }
    }
}
internal sealed record ProcessLoopbackPacket(int Bytes, long DevicePosition, long QpcPosition, bool Silent, bool Discontinuity, bool TimestampError);
