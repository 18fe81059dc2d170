/*
 * Checks an upload, reads it through LocalDocumentReader with the limits from
 * DocumentExtractionOptions, and reshapes the paragraphs into numbered, whitespace-normalized
 * sections with character offsets. Reading the stream is awaited first, then extraction and
 * section building run together on the thread pool. Each section keeps both raw and cleaned text,
 * plus the page number and heading it came from.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>Bounds document extraction by file size, text length and page count.</summary>
public sealed record DocumentExtractionOptions(
    int MaximumFileBytes = 50 * 1024 * 1024,
    int MaximumCharacters = 2_000_000,
    int MaximumPdfPages = 1_000
);

/// <summary>Extracts analyzable sections from TXT, DOCX and PDF documents.</summary>
public sealed class LocalDocumentTextExtractor : IDocumentTextExtractor
{
    private readonly DocumentExtractionOptions options;

    public LocalDocumentTextExtractor(DocumentExtractionOptions? options = null)
    {
        // A null argument falls back to the record's defaults: 50 MiB, 2,000,000 characters and
        // 1,000 pages.
        this.options = options ?? new DocumentExtractionOptions();
    }

    public async Task<DocumentAnalysisSource> ExtractAsync(
        Stream input,
        string fileName,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!input.CanRead)
        {
            throw new InvalidDataException("Tệp không thể đọc.");
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidDataException("Tên tệp trống.");
        }
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not (".txt" or ".docx" or ".pdf"))
        {
            throw new InvalidDataException("Chỉ hỗ trợ tài liệu TXT, DOCX và PDF.");
        }
        // Limits are checked on every call, after the cheap name checks and before any bytes are
        // read.
        if (
            options.MaximumFileBytes <= 0
            || options.MaximumCharacters <= 0
            || options.MaximumPdfPages <= 0
        )
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Giới hạn tài liệu phải lớn hơn 0.");
        }

        var bytes = await LocalDocumentReader.ReadBytesAsync(
            input,
            options.MaximumFileBytes,
            "Tài liệu",
            cancellationToken
        );

        return await Task.Run(
            () =>
            {
                var document = LocalDocumentReader.Extract(
                    bytes,
                    extension,
                    options.MaximumCharacters,
                    options.MaximumPdfPages,
                    maximumDocxXmlBytes: (long)options.MaximumCharacters * 12,
                    "Tài liệu",
                    cancellationToken
                );
                return BuildSource(document, fileName, extension, cancellationToken);
            },
            cancellationToken
        );
    }

    private DocumentAnalysisSource BuildSource(
        ReadDocument document,
        string fileName,
        string extension,
        CancellationToken cancellationToken
    )
    {
        var sections = new List<DocumentSection>();
        // position is an offset into the paragraphs joined with one separator character each. For
        // raw paragraphs "Hi", "" and "Yo", "Hi" spans 0–2, the blank one moves position to 4, and
        // "Yo" spans 4–6.
        var position = 0;
        foreach (var paragraph in document.Paragraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = paragraph.Text;
            var cleaned = Normalize(raw);
            // Uses the raw length, so blank paragraphs and whitespace still count toward the
            // limit.
            if (position + (long)raw.Length > options.MaximumCharacters)
            {
                throw new InvalidDataException("Văn bản tài liệu quá dài.");
            }
            if (cleaned.Length > 0)
            {
                sections.Add(
                    new DocumentSection(
                        $"{paragraph.PageNumber?.ToString() ?? "s"}:{sections.Count + 1}",
                        paragraph.PageNumber,
                        paragraph.Heading is null ? null : Normalize(paragraph.Heading),
                        cleaned,
                        raw,
                        position,
                        position + raw.Length
                    )
                );
            }
            position += raw.Length + 1;
        }
        if (sections.Count == 0)
        {
            throw new InvalidDataException("Tài liệu không có văn bản để phân tích.");
        }
        return new DocumentAnalysisSource(
            Path.GetFileName(fileName),
            extension[1..],
            document.PageCount,
            sections
        );
    }

    /// <summary>
    /// Applies Unicode NFC composition, collapses each whitespace run to one space, and trims.
    /// </summary>
    private static string Normalize(string text) =>
        Regex.Replace(text.Normalize(NormalizationForm.FormC), @"\s+", " ").Trim();
}
