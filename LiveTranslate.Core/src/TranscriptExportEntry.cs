/*
 * Holds one transcript line for export, tagged by generation, stream and target.
 */
namespace LiveTranslate.Core;

public sealed record TranscriptExportEntry(
    long Generation,
    Guid StreamId,
    string? TranslationTarget,
    bool IsSource,
    string? ReportedLanguage,
    string Text);
