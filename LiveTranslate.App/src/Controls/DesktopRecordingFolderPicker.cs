/*
 * Shows a single-folder picker and returns the chosen folder's local filesystem path, or null when
 * nothing was chosen.
 */
using Avalonia.Platform.Storage;

namespace LiveTranslate.App.Controls;

public sealed class DesktopRecordingFolderPicker(Func<IStorageProvider> storage) : IRecordingFolderPicker
{
    public async Task<string?> PickAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var folders = await storage().OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Chọn thư mục lưu WAV — bắt đầu ghi sau khi chọn",
            AllowMultiple = false
        });
        try
        {
            // The token is checked again after the dialog closes, because the dialog itself never
            // receives it.
            cancellationToken.ThrowIfCancellationRequested();
            // A folder without a local path throws, so a null result can only mean the user chose
            // nothing.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() ?? throw new NotSupportedException("A local folder is required.") : null;
        }
        finally
        {
            // Every returned storage item is disposed, even when cancellation or
            // NotSupportedException is thrown above.
            foreach (var folder in folders)
                folder.Dispose();
        }
    }
}
