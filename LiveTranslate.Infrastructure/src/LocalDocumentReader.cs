/*
 * Turns an uploaded stream into plain paragraphs for TXT, DOCX and PDF. Callers first buffer the
 * whole stream with ReadBytesAsync, then pass the bytes and a lowercase dotted extension to
 * Extract, which hands them to one reader per format. Each reader keeps a running character total
 * checked by EnsureCharacters and polls the cancellation token between units of work. Unreadable
 * or oversized input is reported as InvalidDataException, so callers deal with one error type.
 * DOCX paragraphs carry the latest heading text, and PDF lines carry their page number.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace LiveTranslate.Infrastructure;

/// <summary>
/// Reads document text only.
/// </summary>
internal static class LocalDocumentReader
{
    /// <summary>
    /// Buffers the whole stream so the format readers can work on a byte array. The size check runs
    /// before each write, so a file of exactly maximumBytes passes and one more byte throws. The MB
    /// figure in the message uses integer division, so 50 * 1024 * 1024 reports 50.
    /// </summary>
    internal static async Task<byte[]> ReadBytesAsync(
        Stream input,
        int maximumBytes,
        string documentName,
        CancellationToken token
    )
    {
        await using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            var read = await input.ReadAsync(chunk, token);
            if (read == 0)
            {
                break;
            }
            if (buffer.Length + read > maximumBytes)
            {
                throw new InvalidDataException(
                    $"{documentName} vượt quá {maximumBytes / (1024 * 1024)} MB."
                );
            }
            buffer.Write(chunk, 0, read);
        }
        // A zero-length input is rejected here rather than left to the format readers.
        if (buffer.Length == 0)
        {
            throw new InvalidDataException("Tệp " + documentName.ToLowerInvariant() + " rỗng.");
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// extension must already be lowercase with its leading dot, as the callers produce it with
    /// Path.GetExtension and ToLowerInvariant. Any other value throws.
    /// </summary>
    internal static ReadDocument Extract(
        byte[] bytes,
        string extension,
        int maximumCharacters,
        int maximumPdfPages,
        long maximumDocxXmlBytes,
        string documentName,
        CancellationToken token
    )
    {
        token.ThrowIfCancellationRequested();
        return extension switch
        {
            ".txt" => Text(bytes, maximumCharacters, documentName, token),
            ".docx" => Docx(bytes, maximumCharacters, maximumDocxXmlBytes, documentName, token),
            ".pdf" => Pdf(bytes, maximumCharacters, maximumPdfPages, documentName, token),
            _ => throw new InvalidDataException("Chỉ hỗ trợ tài liệu TXT, DOCX và PDF."),
        };
    }

    private static ReadDocument Text(
        byte[] bytes,
        int maximumCharacters,
        string name,
        CancellationToken token
    )
    {
        string text;
        try
        {
            // The decoders keep a byte order mark as a leading U+FEFF character, so it is trimmed
            // before counting and splitting.
            text = DecodeText(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException error)
        {
            throw new InvalidDataException(
                "Không đọc được mã hóa của file TXT. Hãy lưu lại file bằng UTF-8 rồi thử lại.",
                error
            );
        }
        // The limit counts UTF-16 chars of the decoded text, not bytes.
        EnsureCharacters(text.Length, maximumCharacters, name);
        token.ThrowIfCancellationRequested();
        // Splitting on '\r' and '\n' separately means a CRLF pair yields an empty entry between
        // the two lines. Blank entries are kept here and are skipped or dropped by callers.
        return new ReadDocument(
            text.Split(['\r', '\n']).Select(line => new DocumentParagraph(line))
        );
    }

    private static ReadDocument Docx(
        byte[] bytes,
        int maximumCharacters,
        long maximumXmlBytes,
        string name,
        CancellationToken token
    )
    {
        using var input = new MemoryStream(bytes, writable: false);
        using var archive = OpenDocx(input);
        // Only the main document part is read, so text kept in other parts of the package is not
        // extracted.
        var entry =
            archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("DOCX không có nội dung văn bản.");
        // The entry's declared uncompressed size is rejected up front. The loop below also counts
        // the bytes actually decompressed, so the cap also holds on what the stream yields.
        if (entry.Length > maximumXmlBytes)
        {
            throw new InvalidDataException("Nội dung DOCX quá lớn.");
        }
        using var xml = entry.Open();
        using var xmlBytes = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var read = xml.Read(chunk, 0, chunk.Length);
            if (read == 0)
            {
                break;
            }
            if (xmlBytes.Length + read > maximumXmlBytes)
            {
                throw new InvalidDataException("Nội dung DOCX quá lớn.");
            }
            xmlBytes.Write(chunk, 0, read);
        }
        // Rewind so XDocument reads from the start of the buffered XML.
        xmlBytes.Position = 0;
        XDocument document;
        try
        {
            document = XDocument.Load(xmlBytes, LoadOptions.None);
        }
        catch (XmlException error)
        {
            throw new InvalidDataException(
                "Không thể đọc nội dung DOCX. File có thể bị hỏng. Bạn hãy xuất lại file DOCX rồi thử lại.",
                error
            );
        }
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var paragraphs = new List<DocumentParagraph>();
        string? headingStyle = null;
        long count = 0;
        // Descendants visits every w:p in document order, including paragraphs nested inside
        // tables.
        foreach (var paragraph in document.Descendants(w + "p"))
        {
            token.ThrowIfCancellationRequested();
            // Only w:t run text is joined, so tabs and breaks add no characters.
            var text = string.Concat(paragraph.Descendants(w + "t").Select(element => element.Value));
            count += text.Length;
            // count is cumulative across paragraphs, so the cap applies to the text of the whole
            // document.
            EnsureCharacters(count, maximumCharacters, name);
            // A paragraph whose style id begins with Heading, in any letter case, becomes the
            // current heading. It and each later paragraph carry that text until the next heading,
            // and paragraphs before the first heading get null.
            if (
                paragraph
                    .Element(w + "pPr")
                    ?.Element(w + "pStyle")
                    ?.Attribute(w + "val")
                    ?.Value.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) == true
            )
            {
                headingStyle = text;
            }
            paragraphs.Add(new DocumentParagraph(text, null, headingStyle));
        }
        return new ReadDocument(paragraphs);
    }

    private static ZipArchive OpenDocx(Stream input)
    {
        try
        {
            // leaveOpen keeps the MemoryStream alive when the archive is disposed; the caller
            // disposes it through its own using.
            return new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException error)
        {
            throw new InvalidDataException(
                "Không thể đọc file DOCX. File có thể bị hỏng hoặc không đúng định dạng. Bạn hãy xuất lại file DOCX rồi thử lại.",
                error
            );
        }
    }

    private static ReadDocument Pdf(
        byte[] bytes,
        int maximumCharacters,
        int maximumPages,
        string name,
        CancellationToken token
    )
    {
        using var document = PdfDocument.Open(bytes);
        // The page count is checked before any page is parsed.
        if (document.NumberOfPages > maximumPages)
        {
            throw new InvalidDataException($"PDF vượt quá {maximumPages:N0} trang.");
        }
        var paragraphs = new List<DocumentParagraph>();
        var hasImages = false;
        var hasText = false;
        long count = 0;
        foreach (var page in document.GetPages())
        {
            token.ThrowIfCancellationRequested();
            // These flags only choose which error message to give if no text is found.
            hasImages |= page.NumberOfImages > 0;
            hasText |= page.Letters.Count > 0;
            // Content-order extraction is tried first. If it yields only whitespace, the page's
            // plain Text is used instead.
            var pageText = ContentOrderTextExtractor.GetText(page);
            if (string.IsNullOrWhiteSpace(pageText))
            {
                pageText = page.Text;
            }
            count += pageText.Length;
            EnsureCharacters(count, maximumCharacters, name);
            foreach (var line in pageText.Split(['\r', '\n']))
            {
                token.ThrowIfCancellationRequested();
                // Every line, blank ones included, is tagged with its page number.
                paragraphs.Add(new DocumentParagraph(line, page.Number));
            }
        }
        // The document is rejected only when every line is blank. The message then says whether
        // letters existed, only images existed, or neither.
        if (!paragraphs.Any(paragraph => !string.IsNullOrWhiteSpace(paragraph.Text)))
        {
            throw new InvalidDataException(
                hasText
                    ? "PDF có dữ liệu chữ nhưng ứng dụng không trích xuất được văn bản. Hãy thử xuất lại PDF hoặc chuyển sang TXT/DOCX."
                    : hasImages
                        ? "Không thể trích xuất được chữ từ file PDF bạn đã tải lên. Bạn có thể thử lại sau khi đã chuyển đổi sang định dạng như txt hoặc docx."
                        : "PDF không có chữ đọc được. Tài liệu có thể trống hoặc dùng cấu trúc chưa hỗ trợ. Hãy thử xuất lại PDF hoặc chuyển sang TXT/DOCX."
            );
        }
        return new ReadDocument(paragraphs, document.NumberOfPages);
    }

    private static string DecodeText(byte[] bytes)
    {
        // FF FE selects little-endian UTF-16, FE FF selects big-endian UTF-16, and anything else
        // is decoded as UTF-8. Each decoder is built to throw on invalid bytes, and Text turns
        // that into a readable error.
        if (
            bytes.Length >= 2
            && bytes[0] == 0xff
            && bytes[1] == 0xfe
        )
        {
            return new UnicodeEncoding(false, true, true).GetString(bytes);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff)
        {
            return new UnicodeEncoding(true, true, true).GetString(bytes);
        }
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    private static void EnsureCharacters(long count, int maximum, string name)
    {
        // A count equal to the maximum is allowed. count is long so running totals cannot
        // overflow.
        if (count > maximum)
        {
            throw new InvalidDataException("Văn bản " + name.ToLowerInvariant() + " quá dài.");
        }
    }
}
