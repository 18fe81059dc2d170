/*
 * Lets the user pick one script, reference document or glossary file and loads it fully into
 * memory under a per-kind size cap. The interface supplies default behaviour: document picking
 * falls back to the script picker, and glossary picking returns null. The desktop class replaces
 * all four members with one shared PickAsync. That method runs the storage dialog, optionally
 * reports the chosen name, copies the stream off the UI thread and disposes the picked items.
 */
using Avalonia.Platform.Storage;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.Controls;

/// <summary>
/// Content holds the entire file as read, never more than the cap that applied.
/// </summary>
public sealed record PickedTranslationFile(string FileName, byte[] Content);

public interface ITranslationFilePicker
{
    Task<PickedTranslationFile?> PickScriptAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This default reports the name only after the whole file is read, whereas the desktop
    /// implementation reports it before reading.
    /// </summary>
    async Task<PickedTranslationFile?> PickDocumentAsync(Action<string> onFileSelected, CancellationToken cancellationToken = default)
    {
        var file = await PickScriptAsync(cancellationToken);
        if (file is not null)
            onFileSelected(file.FileName);
        return file;
    }

    /// <summary>
    /// Implementers without glossary support inherit a null result, which callers treat the same as
    /// "nothing picked".
    /// </summary>
    Task<PickedTranslationFile?> PickGlossaryAsync(CancellationToken cancellationToken = default) => Task.FromResult<PickedTranslationFile?>(null);

    async Task<PickedTranslationFile?> PickGlossaryAsync(Action<string> onFileSelected, CancellationToken cancellationToken = default)
    {
        var file = await PickGlossaryAsync(cancellationToken);
        if (file is not null)
            onFileSelected(file.FileName);
        return file;
    }
}

public sealed class DesktopTranslationFilePicker(Func<IStorageProvider> storage) : ITranslationFilePicker
{
    /// <summary>
    /// The script cap is 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    public async Task<PickedTranslationFile?> PickScriptAsync(CancellationToken cancellationToken = default) =>
        await PickAsync("Chọn file kịch bản", ["*.txt", "*.docx", "*.pdf"], 50L * 1024 * 1024, cancellationToken);

    /// <summary>
    /// The cap comes from a default DocumentExtractionOptions, so picking and extraction share one
    /// limit.
    /// </summary>
    public async Task<PickedTranslationFile?> PickDocumentAsync(Action<string> onFileSelected, CancellationToken cancellationToken = default) =>
        await PickAsync("Chọn tài liệu chuyên ngành", ["*.txt", "*.docx", "*.pdf"], new DocumentExtractionOptions().MaximumFileBytes, cancellationToken, onFileSelected);

    /// <summary>
    /// Glossary files are capped at 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public async Task<PickedTranslationFile?> PickGlossaryAsync(CancellationToken cancellationToken = default) =>
        await PickAsync("Nhập thuật ngữ hoặc câu mẫu CSV/Excel", ["*.csv", "*.xlsx"], 5L * 1024 * 1024, cancellationToken);

    public async Task<PickedTranslationFile?> PickGlossaryAsync(Action<string> onFileSelected, CancellationToken cancellationToken = default) =>
        await PickAsync("Nhập thuật ngữ hoặc câu mẫu CSV/Excel", ["*.csv", "*.xlsx"], 5L * 1024 * 1024, cancellationToken, onFileSelected);

    private async Task<PickedTranslationFile?> PickAsync(string title, string[] patterns, long maximumBytes, CancellationToken cancellationToken, Action<string>? onFileSelected = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var provider = storage();
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Tài liệu") { Patterns = patterns }]
        });
        // An empty selection returns before the callback runs, and there is nothing to dispose.
        if (files.Count == 0)
            return null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The name is reported before reading, so the UI can show it while a large file loads.
            onFileSelected?.Invoke(files[0].Name);
            await using var input = await files[0].OpenReadAsync();
            // Task.Run copies the stream in 64 KiB chunks on a pool thread, keeping the UI thread
            // free.
            var content = await Task.Run(async () =>
            {
                using var buffer = new MemoryStream();
                var chunk = new byte[64 * 1024];
                while (true)
                {
                    int read = await input.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    // The cap is tested before each write, so the buffer never exceeds
                    // maximumBytes. A file of exactly 5,242,880 bytes passes the glossary cap, but
                    // one more byte throws InvalidDataException.
                    if (buffer.Length + read > maximumBytes)
                        throw new InvalidDataException("Tệp vượt quá giới hạn dung lượng.");
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }, cancellationToken);
            return new PickedTranslationFile(files[0].Name, content);
        }
        finally
        {
            foreach (var file in files)
                file.Dispose();
        }
    }
}
