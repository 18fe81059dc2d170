/*
 * Types for the per-archive upload record: owner, schema version, and uploaded files with their
 * sizes and hashes.
 */
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

internal sealed record RecordingUploadedFile(long SizeBytes, string Sha256);
internal sealed record RecordingArchiveUploadDocument(int SchemaVersion, string OwnerUid, Dictionary<string, RecordingUploadedFile> UploadedFiles);
