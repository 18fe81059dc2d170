/*
 * Private helper types for the view model: a record bundling a settings snapshot with a status
 * flag, version and optional user id, and a disposable that runs a callback once.
 */
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private sealed record ConfigurationWrite(
        ApplicationSettings Snapshot,
        bool ShowStatus,
        long Version,
        string? UserId);

    private sealed class WorkspaceWriteOwner : IDisposable
    {
        private Action? completion;

        public WorkspaceWriteOwner(Action finish)
        {
            completion = finish;
        }

        public void Dispose()
        {
            // The atomic swap to null means only the first Dispose call, even across threads,
            // invokes the callback; later calls find null and do nothing.
            Interlocked.Exchange(ref completion, null)?.Invoke();
        }
    }
}
