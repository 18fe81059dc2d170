/*
 * Holds an open, unshared handle on a lock file inside a workspace folder, so other attempts to
 * open that file fail while an instance lives. Acquire and AcquireAsync retry every 20 ms on
 * sharing or lock errors for up to 30 seconds and then let the exception surface. Other IO errors
 * surface immediately. Dispose closes the handle and releases the lock.
 */
using System.Diagnostics;

namespace LiveTranslate.Infrastructure;

/// <summary>Exclusive operating-system lock held on a workspace folder.</summary>
internal sealed class WorkspaceAccountLease : IDisposable
{
    private readonly FileStream _file;
    private WorkspaceAccountLease(FileStream file) => _file = file;
    private static FileStream Open(string folder)
    {
        // The folder is created first so a new workspace can still get its lock file.
        Directory.CreateDirectory(folder);
        return new FileStream(Path.Combine(folder, ".workspace.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public static WorkspaceAccountLease Acquire(string folder)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            // The filter stops matching once 30 seconds have elapsed, so the last sharing
            // violation propagates to the caller.
            try { return new WorkspaceAccountLease(Open(folder)); }
            catch (IOException error) when (IsSharingViolation(error) && timer.Elapsed < TimeSpan.FromSeconds(30)) { Thread.Sleep(20); }
        }
    }
    public static async Task<WorkspaceAccountLease> AcquireAsync(string folder, CancellationToken token)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try { return new WorkspaceAccountLease(Open(folder)); }
            catch (IOException error) when (IsSharingViolation(error) && timer.Elapsed < TimeSpan.FromSeconds(30))
            {
                // Cancelling the token during this delay throws instead of waiting out the retry.
                await Task.Delay(20, token).ConfigureAwait(false);
            }
        }
    }
    private static bool IsSharingViolation(IOException error)
    {
        if (OperatingSystem.IsWindows())
        {
            // The low 16 bits of HResult carry the Win32 error code.
            int code = error.HResult & 0xFFFF;
            // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION. Other errors, notably ACLs, are hard failures rather than multi-process contention.
            return code is 32 or 33;
        }
        if (OperatingSystem.IsLinux()) return error.HResult == 11;                     // EAGAIN from flock(LOCK_NB).
        return (OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD()) && error.HResult == 35; // EWOULDBLOCK from flock(LOCK_NB).
    }
    public void Dispose() => _file.Dispose();
}
