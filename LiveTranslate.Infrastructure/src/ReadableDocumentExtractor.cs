/*
 * Declares the records that carry extracted text: paragraphs with an optional page and heading,
 * and a document with an optional page count.
 */
using System.IO.Compression;
using LiveTranslate.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
namespace LiveTranslate.Infrastructure;

internal sealed record DocumentParagraph(string Text, int? PageNumber = null, string? Heading = null);
internal sealed record ReadDocument(IEnumerable<DocumentParagraph> Paragraphs, int? PageCount = null);
