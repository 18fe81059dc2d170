/*
 * Plain data records for cloud recording file listings, paged by a next-page token, plus
 * per-archive display-name and share-link responses.
 */
namespace LiveTranslate.Infrastructure;

public sealed record CloudRecordingFile(string RelativePath, long SizeBytes, string? Sha256);
public sealed record CloudFilePage(CloudRecordingFile[] Files, string? NextPageToken);

public sealed record RecordingDisplayNameResponse(Guid ArchiveId, string Name);

public sealed record RecordingShareResponse(Guid ArchiveId, bool Enabled, string? Url);
