/*
 * Asks the user for a save location and writes the transcript there through
 * TranscriptExportFile.WriteAsync. It returns false if the dialog is dismissed and true once the
 * write finishes. The suggested file name embeds the local time to the second plus the format's
 * extension.
 */
using Avalonia.Platform.Storage;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.Controls;

public sealed class DesktopTranscriptExporter(Func<IStorageProvider> storage) : ITranscriptExportDestination
{
    public async Task<bool> SaveAsync(TranscriptExportDocument document, TranscriptExportFormat format, CancellationToken cancellationToken)
    {
        // Any format other than Json is saved with the txt extension.
        var extension = format == TranscriptExportFormat.Json ? "json" : "txt";
        var provider = storage();
        // The check runs before any dialog appears, so unsupported platforms fail immediately.
        if (!provider.CanSave)
            throw new NotSupportedException("File save is unavailable.");
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Xuất văn bản phiên dịch",
            SuggestedFileName = $"ZenleLor-transcript-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}",
            DefaultExtension = extension,
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = ["*." + extension] }]
        });
        if (file is null)
            return false;
        using (file)
        {
            // Cancellation is checked only after the dialog returns; the using block disposes the
            // file handle even if the write throws.
            cancellationToken.ThrowIfCancellationRequested();
            await TranscriptExportFile.WriteAsync(file.TryGetLocalPath() ?? throw new NotSupportedException("Choose a local filesystem destination."), document, format, cancellationToken);
        }
        return true;
    }
}
