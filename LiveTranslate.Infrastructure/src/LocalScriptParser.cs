/*
 * Reads script or document uploads through LocalDocumentReader with fixed limits, sharing one
 * validation step and one Read helper. ExtractDocumentParagraphsAsync returns the non-blank raw
 * paragraph texts. ParseAsync hashes the uploaded bytes and hands the paragraph texts and the hash
 * to ScriptSegmentation. It then totals words and dynamic tokens across the resulting segments. In
 * both methods, buffering is awaited first and the extraction work runs on the thread pool.
 */
using System.IO;
using System.Security.Cryptography;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>Extracts and segments script documents locally.</summary>
public sealed class LocalScriptParser : IScriptParser
{
    public const int MaximumFileBytes = 50 * 1024 * 1024;
    public const int MaximumExtractedCharacters = 2_000_000;
    public async Task<IReadOnlyList<string>> ExtractDocumentParagraphsAsync(
        Stream input,
        string fileName,
        CancellationToken cancellationToken = default
    )
    {
        var extension = ValidateInput(input, fileName, "tài liệu");
        var bytes = await LocalDocumentReader.ReadBytesAsync(
            input,
            MaximumFileBytes,
            "Tài liệu",
            cancellationToken
        );
        // Blank paragraphs, including those left by CRLF splits, are dropped; the kept text is
        // neither trimmed nor normalized.
        var paragraphs = await Task.Run(
            () =>
                Read(bytes, extension, "Tài liệu", cancellationToken)
                    .Paragraphs.Select(paragraph => paragraph.Text)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .ToArray(),
            cancellationToken
        );
        if (paragraphs.Length == 0)
        {
            throw new InvalidDataException(
                "Tài liệu không có văn bản để phân tích. Hãy chọn TXT hoặc DOCX có nội dung."
            );
        }
        return paragraphs;
    }

    public async Task<ScriptParseResult> ParseAsync(
        Stream input,
        string fileName,
        CancellationToken cancellationToken = default
    )
    {
        var extension = ValidateInput(input, fileName, "kịch bản");
        var bytes = await LocalDocumentReader.ReadBytesAsync(
            input,
            MaximumFileBytes,
            "Kịch bản",
            cancellationToken
        );

        var parsed = await Task.Run(
            () =>
            {
                // The digest is lowercase hex SHA-256 of the exact uploaded bytes, taken before
                // extraction. It changes with any byte of the file, not just its text.
                var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                var document = Read(bytes, extension, "Kịch bản", cancellationToken);
                var created = ScriptSegmentation.Create(
                    document.Paragraphs.Select(paragraph => paragraph.Text),
                    hash,
                    cancellationToken
                );
                return (Digest: hash, Segments: created);
            },
            cancellationToken
        );

        var digest = parsed.Digest;
        var segments = parsed.Segments;

        cancellationToken.ThrowIfCancellationRequested();

        return new ScriptParseResult(
            new ScriptSourceFile(Path.GetFileName(fileName), bytes.Length, digest, ""),
            segments,
            segments.Sum(segment => segment.SourceText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length),
            segments.Sum(segment => segment.DynamicTokens.Count)
        );
    }

    private static ReadDocument Read(
        byte[] bytes,
        string extension,
        string name,
        CancellationToken token
    )
    {
        return LocalDocumentReader.Extract(
            bytes,
            extension,
            MaximumExtractedCharacters,
            maximumPdfPages: 1_000,
            maximumDocxXmlBytes: 20L * 1024 * 1024,
            name,
            token
        );
    }

    /// <summary>
    /// Returns the lowercase dotted extension that Extract expects. Null, unreadable and unnamed
    /// inputs raise argument exceptions. An unsupported extension raises InvalidDataException with
    /// name placed in the message.
    /// </summary>
    private static string ValidateInput(Stream input, string fileName, string name)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!input.CanRead)
        {
            throw new ArgumentException("Tệp không thể đọc.", nameof(input));
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Tên tệp trống.", nameof(fileName));
        }
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not (".txt" or ".docx" or ".pdf"))
        {
            throw new InvalidDataException("Chỉ hỗ trợ " + name + " TXT, DOCX và PDF.");
        }
        return extension;
    }
}
