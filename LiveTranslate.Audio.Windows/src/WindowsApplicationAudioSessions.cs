using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Lists the processes that own audio sessions on the active render endpoints, and answers
/// whether a process shares a process tree with this one.
/// </summary>
public sealed class WindowsApplicationAudioDiscovery : IWindowsApplicationAudioDiscovery
{
    private sealed record Session(uint ProcessId, string? DisplayName, string? IconPath, bool Active, bool Muted);

    public IReadOnlyList<WindowsAudioApplication> Enumerate() => ReadSessions()
        .Where(static session => session.ProcessId != 0)
        .GroupBy(static session => session.ProcessId)
        .Select(group => Describe(group.Key, group.ToList()))
        .OfType<WindowsAudioApplication>()
        .OrderBy(static application => application.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    /// <summary>The process must still run with the start time the id was made from.</summary>
    public WindowsAudioApplication? Find(string sourceId)
    {
        if (!WindowsAudioApplication.TryIdentity(sourceId, out var pid, out var ticks)) return null;
        var application = Describe(pid, ReadSessions().Where(session => session.ProcessId == pid).ToList());
        return application?.StartTimeUtcTicks == ticks ? application : null;
    }

    /// <summary>
    /// Related means this process itself, one of its ancestors (whose tree holds this app) or one
    /// of its descendants.
    /// </summary>
    public bool IsRelatedToCurrentProcess(uint processId)
    {
        var own = (uint)Environment.ProcessId;
        if (processId == own) return true;
        var parents = ReadParents();
        return IsAncestor(processId, own, parents) || IsAncestor(own, processId, parents);
    }

    /// <summary>
    /// Playing while any session outside this process is active; Muted when every such session
    /// or its endpoint is muted.
    /// </summary>
    public AudioInputPlaybackActivity ReadSystemPlaybackActivity()
    {
        try
        {
            var own = (uint)Environment.ProcessId;
            var active = ReadSessions().Where(session => session.Active && session.ProcessId != own).ToList();
            return active.Count == 0 ? AudioInputPlaybackActivity.Silent
                : active.All(static session => session.Muted) ? AudioInputPlaybackActivity.Muted
                : AudioInputPlaybackActivity.Playing;
        }
        catch (COMException) { return AudioInputPlaybackActivity.Unknown; }
    }

    private static List<Session> ReadSessions()
    {
        var sessions = new List<Session>();
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                var endpointMuted = device.AudioEndpointVolume.Mute;
                var manager = device.AudioSessionManager;
                manager.RefreshSessions();
                var current = manager.Sessions;
                for (var index = 0; index < current.Count; index++)
                {
                    using var session = current[index];
                    if (session.State == AudioSessionState.AudioSessionStateExpired) continue;
                    sessions.Add(new(session.IsSystemSoundsSession ? 0 : session.GetProcessID, session.DisplayName,
                        session.IconPath, session.State == AudioSessionState.AudioSessionStateActive,
                        endpointMuted || session.SimpleAudioVolume.Mute));
                }
            }
        }
        return sessions;
    }

    /// <summary>
    /// The name is the session's own display name, else the executable's description, else the
    /// process name. A process that exited or cannot be read is left out.
    /// </summary>
    private static WindowsAudioApplication? Describe(uint processId, IReadOnlyList<Session> sessions)
    {
        try
        {
            using var process = Process.GetProcessById(checked((int)processId));
            var ticks = process.StartTime.ToUniversalTime().Ticks;
            string? path = null;
            try { path = process.MainModule?.FileName; }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException) { }
            // Names starting with '@' are resource references, not text to show.
            var name = sessions.Select(static session => session.DisplayName)
                .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value) && !value.StartsWith('@'))
                ?? (path is null ? null : FileVersionInfo.GetVersionInfo(path).FileDescription)
                ?? process.ProcessName;
            var icon = sessions.Select(static session => session.IconPath)
                .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? path ?? "";
            return new WindowsAudioApplication(processId, ticks, string.IsNullOrWhiteSpace(name) ? process.ProcessName : name,
                path is null ? process.ProcessName : Path.GetFileName(path), icon, path)
            {
                IsPlayingAudio = sessions.Count == 0 ? null : sessions.Any(static session => session.Active)
            };
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Walks at most 64 parents, so a parent cycle from reused ids cannot loop.</summary>
    private static bool IsAncestor(uint ancestor, uint child, IReadOnlyDictionary<uint, uint> parents)
    {
        for (var depth = 0; depth < 64 && parents.TryGetValue(child, out var parent) && parent != 0 && parent != child; depth++)
        {
            if (parent == ancestor) return true;
            child = parent;
        }
        return false;
    }

    private static Dictionary<uint, uint> ReadParents()
    {
        var snapshot = CreateToolhelp32Snapshot(SnapProcesses, 0);
        if (snapshot == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            var parents = new Dictionary<uint, uint>();
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                parents[entry.ProcessId] = entry.ParentProcessId;
            return parents;
        }
        finally { CloseHandle(snapshot); }
    }

    private const uint SnapProcesses = 2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }
}

/// <summary>
/// Holds the captured process open; alive only while that same process (same start time) runs.
/// </summary>
internal sealed class WindowsProcessLoopbackLifetime : IProcessLoopbackLifetime
{
    private readonly Process? process;

    public WindowsProcessLoopbackLifetime(uint processId, long startTimeUtcTicks)
    {
        try
        {
            process = Process.GetProcessById(checked((int)processId));
            if (process.StartTime.ToUniversalTime().Ticks != startTimeUtcTicks) { process.Dispose(); process = null; }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or OverflowException)
        {
            process?.Dispose();
            process = null;
        }
    }

    public bool IsAlive
    {
        get
        {
            try { return process is { HasExited: false }; }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception) { return false; }
        }
    }

    public void Dispose() => process?.Dispose();
}
