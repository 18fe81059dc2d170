/*
 * TryAcquire creates a named mutex and owns it. It returns a guard only to the process that
 * created the mutex; every later caller gets null and can report this through
 * ShowAlreadyRunningMessage. Disposing the guard releases the mutex once.
 */
using System.Runtime.InteropServices;

namespace LiveTranslate.App;

/// <summary>
/// Single-owner guard for a local Windows installation. The mutex is machine scoped
/// and is released by process death.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    private readonly Mutex mutex;
    private int disposed;

    private SingleInstanceGuard(Mutex mutex) => this.mutex = mutex;

    internal static SingleInstanceGuard? TryAcquire(string name = @"Global\RENNEZO.LiveTranslate.SingleInstance")
    {
        try
        {
            // Ownership is granted only when this call creates the mutex; opening an existing one
            // sets firstInstance to false.
            var mutex = new Mutex(true, name, out var firstInstance);
            if (firstInstance) return new SingleInstanceGuard(mutex);
            mutex.Dispose();
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Being denied access to a mutex created under another security context also counts as
            // another instance running.
            return null;
        }
    }

    internal static void ShowAlreadyRunningMessage()
        => MessageBoxW(0, "GalrerelInterAI đang chạy trên máy này.", "GalrerelInterAI", 0x00000040);

    public void Dispose()
    {
        // Only the first Dispose call proceeds, even when calls race.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // ReleaseMutex throws when the calling thread does not own the mutex. The exception is
        // swallowed so the handle is still closed.
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        mutex.Dispose();
    }
}
