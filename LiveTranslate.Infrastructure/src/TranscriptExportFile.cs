/*
 * Turns a transcript export document into bytes and writes them to a user-chosen absolute path,
 * either as a readable text report or as indented camel-case JSON. WriteAsync moves the work onto
 * the thread pool. The core serializes first, writes the bytes to a uniquely named temporary file
 * beside the destination, then moves that file over the destination, so the target only changes
 * once a fully flushed file exists. The serialized buffer is zeroed, and any leftover temporary
 * file is deleted, whether the write succeeds, fails or is cancelled.
 */
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>Serializes the optional, explicitly user-selected pre/post-session transcript.</summary>
public static class TranscriptExportFile
{
    /// <param name="document">In-memory final-only transcript snapshot. Callers should clear their source collection after the save completes or is abandoned.</param>
    public static byte[] Serialize(TranscriptExportDocument document, TranscriptExportFormat format)
    {
        if (format == TranscriptExportFormat.Text)
        {
            var text = new StringBuilder("GalrerelInterAI — Transcript\n");
            text.AppendLine($"Xuất lúc (UTC): {document.ExportedAtUtc:O}");
            // Recognised provider ids are mapped to display names, and any other value is printed
            // unchanged.
            var provider = document.Provider switch
            {
                "google" or "gemini.developer" => AiProviders.DisplayName(AiProvider.Google),
                "openai" => AiProviders.DisplayName(AiProvider.OpenAI),
                _ => document.Provider
            };
            text.AppendLine($"Dịch vụ: {provider} / {document.Model}");
            text.AppendLine(document.Coverage);
            text.AppendLine($"Phạm vi: {document.Scope}");
            if (document.SessionId is { } session) text.AppendLine($"Phiên: {session}");
            if (document.RetentionLimitReached) text.AppendLine("Đã lược bỏ nội dung cũ do giới hạn bộ nhớ.");
            // Segments take precedence: when the list is non-null and non-empty, Entries are never
            // written, and a null or empty list falls back to Entries.
            if (document.Segments is { Count: > 0 })
            {
                foreach (var segment in document.Segments)
                {
                    text.AppendLine();
                    // The 0.### format keeps at most three decimals, so 1.23456 prints as 1.235
                    // and 2.0 prints as 2.
                    text.AppendLine($"[{(segment.IsSource ? "Nguồn" : "Bản dịch")} — {segment.TranslationTarget} — {segment.TimestampSeconds:0.###}s ({segment.TimestampType}) — {segment.State} — segment {segment.SegmentId} r{segment.Revision}]");
                    text.AppendLine(segment.Text);
                }

                // The encoding writes no byte-order mark and throws on invalid surrogates instead
                // of substituting replacement characters.
                return new UTF8Encoding(false, true).GetBytes(text.ToString());
            }

            foreach (var entry in document.Entries)
            {
                text.AppendLine();
                text.AppendLine($"[{(entry.IsSource ? "Nguồn" : "Bản dịch")} — đích {entry.TranslationTarget} — generation {entry.Generation} — stream {entry.StreamId}]");
                text.AppendLine(entry.Text);
            }

            return new UTF8Encoding(false, true).GetBytes(text.ToString());
        }

        // Any enum value other than Text or Json is rejected here.
        if (format != TranscriptExportFormat.Json) throw new ArgumentOutOfRangeException(nameof(format));
        return JsonSerializer.SerializeToUtf8Bytes(document, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>Writes via an exclusive sibling temp file and then replaces the selected destination.</summary>
    public static Task WriteAsync(string selectedPath, TranscriptExportDocument document, TranscriptExportFormat format, CancellationToken cancellationToken = default)
        => Task.Run(() => WriteCoreAsync(selectedPath, document, format, cancellationToken), cancellationToken);

    private static async Task WriteCoreAsync(string selectedPath, TranscriptExportDocument document, TranscriptExportFormat format, CancellationToken cancellationToken)
    {
        // Relative paths are rejected before any file is touched.
        if (!Path.IsPathFullyQualified(selectedPath)) throw new ArgumentException("An absolute user-selected path is required.", nameof(selectedPath));
        cancellationToken.ThrowIfCancellationRequested();
        var path = Path.GetFullPath(selectedPath);
        // The temporary file sits in the destination's folder, so the final move stays on the same
        // volume, and the 32-hex-digit Guid suffix keeps concurrent exports from colliding.
        string temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var bytes = Serialize(document, format);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // CreateNew fails rather than reusing an existing file, and FileShare.None keeps other
            // handles out while the bytes are written.
            await using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, FileOptions.Asynchronous))
            {
                await file.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // This line is reached only after a complete write and flush, and it replaces any
            // existing file at the destination.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            Array.Clear(bytes);
            // After a successful move the temporary path no longer exists, so this only removes
            // partial output left by a failure or cancellation.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
