/*
 * Lets the user pick one *.partial.wav file and passes its local path to
 * PartialWaveRecovery.RecoverCopyAsync on a pool thread. It returns that call's result, or null if
 * nothing was chosen. The picked storage items are disposed only after recovery completes, because
 * the await sits inside the try.
 */
using Avalonia.Platform.Storage;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.Controls;

public sealed class DesktopWaveRecovery(Func<IStorageProvider> storage) : IWaveRecoveryInteraction
{
    public async Task<WaveRecoveryResult?> RecoverAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var provider = storage();
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn WAV dang dở — tạo bản sao .recovered.wav cạnh tệp gốc",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("WAV dang dở của ZenleLor") { Patterns = ["*.partial.wav"] }]
        });
        try
        {
            // Cancellation is checked before the empty-selection test, so a cancelled token throws
            // even when no file was picked.
            cancellationToken.ThrowIfCancellationRequested();
            if (files.Count == 0)
                return null;
            var path = files[0].TryGetLocalPath() ?? throw new NotSupportedException("A local file is required.");
            return await Task.Run(() => PartialWaveRecovery.RecoverCopyAsync(path, cancellationToken));
        }
        finally
        {
            foreach (var file in files)
                file.Dispose();
        }
    }
}
