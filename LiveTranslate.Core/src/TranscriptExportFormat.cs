/*
 * Lists the two formats a transcript can be exported in.
 */
namespace LiveTranslate.Core;

public enum TranscriptExportFormat { Text, Json }
