/*
 * Stores each account's translation workspace as files under one root folder: the selected mode,
 * domain profiles in two quality folders, script profiles, uploaded script source files and cached
 * PCM audio. Each account gets a subfolder named by the SHA-256 hex of its trimmed user ID. Every
 * leased operation first replays any pending domain-deletion journal, so recovery always runs
 * before the operation's own reads or writes. JSON files are written to a temporary file and then
 * moved or replaced. A revision string returned on load and save must match on later saves and
 * snapshot deletes. Read failures are not thrown but kept per path until TakeLoadIssues drains
 * them.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using LiveTranslate.Core;
using System.Text.Json;

namespace LiveTranslate.Infrastructure;
#pragma warning disable IDE0045

/// <summary>Atomic per-account JSON repository. It suspends mutation while a profile file is invalid.</summary>
public sealed class JsonTranslationWorkspaceRepository : ITranslationWorkspaceRepository, IScriptAudioCache
{
    /// <summary>
    /// Cap of 16 MiB (16,777,216 bytes). It applies to profile and journal reads, to revision
    /// hashing and to the size of each JSON write.
    /// </summary>
    const long MaximumProfileBytes = 16L * 1024 * 1024;
    readonly string root;
    /// <summary>
    /// Called with a stage name ("intent", "unlink:N", "profile", "complete") after each step of a
    /// domain deletion. The public constructor passes null, so the calls do nothing there.
    /// </summary>
    readonly Action<string>? deletionCheckpoint;
    /// <summary>
    /// Shared by every Read and Write call, so the property names on disk are camelCase and must
    /// stay in step with these options.
    /// </summary>
    readonly JsonSerializerOptions json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    /// <summary>
    /// Keyed by file path, ignoring case. An entry is added on a failed load, removed by a later
    /// successful load or write of that path, and drained per account by TakeLoadIssues.
    /// </summary>
    readonly ConcurrentDictionary<string, WorkspaceLoadIssue> loadIssues = new(StringComparer.OrdinalIgnoreCase);

    public JsonTranslationWorkspaceRepository(string root) : this(root, deletionCheckpoint: null) { }

    internal JsonTranslationWorkspaceRepository(string root, Action<string>? deletionCheckpoint)
    {
        // The root is made absolute so that account paths line up with the GetFullPath results
        // compared in RecoverDomainDeletions and DeleteFolderWithinAccount.
        this.root = Path.GetFullPath(root);
        this.deletionCheckpoint = deletionCheckpoint;
    }

    /// <summary>
    /// Takes no account lease. It only reads and removes entries from the concurrent issue
    /// dictionary.
    /// </summary>
    public IReadOnlyList<WorkspaceLoadIssue> TakeLoadIssues(string userId)
    {
        // The trailing separator limits matches to paths inside this account's folder.
        var prefix = AccountFolder(userId) + Path.DirectorySeparatorChar;
        var result = new List<WorkspaceLoadIssue>();
        // Keys are sorted so issues come back in a fixed path order. TryRemove makes each issue
        // returned once: if another caller already took it, TryRemove fails and it is skipped.
        foreach (var key in loadIssues.Keys.Order(StringComparer.OrdinalIgnoreCase))
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && loadIssues.TryRemove(key, out var issue)) result.Add(issue);
        return result;
    }

    public string? LoadSelectedMode(string userId)
    {
        // The lease is taken before the read, which also runs deletion recovery for the account.
        using var lease = AcquireAccount(userId);
        var path = Path.Combine(AccountFolder(userId), "selection.json");
        ModeSelection? selection;
        // The selection file is capped at 4096 bytes. A missing file reads as null and yields null
        // with no issue recorded.
        try { selection = Read<ModeSelection>(path, 4096); }
        catch (Exception ex) when (IsLoadFailure(ex)) { RecordLoadIssue(path, ex); return null; }
        var mode = selection?.Mode;
        // A valid mode clears any issue recorded earlier for this path.
        if (TranslationModes.IsValid(mode)) { loadIssues.TryRemove(path, out _); return mode; }
        // The existence check separates "never saved", which is silent, from a file whose mode is
        // null or not a known mode, which is reported.
        if (File.Exists(path)) RecordLoadIssue(path, new InvalidDataException("Chế độ dịch đã lưu không hợp lệ."));
        return null;
    }

    public void SaveSelectedMode(string userId, string mode)
    {
        using var lease = AcquireAccount(userId);
        // The mode is checked before anything is written, so an invalid mode leaves the existing
        // selection file untouched.
        if (!TranslationModes.IsValid(mode)) throw new ArgumentException("Invalid translation mode.", nameof(mode));
        Write(Path.Combine(AccountFolder(userId), "selection.json"), new ModeSelection(mode));
    }

    public IReadOnlyList<DomainTranslationProfile> LoadDomainProfiles(
        string userId,
        DomainTranslationQuality quality = DomainTranslationQuality.Default)
    {
        using var lease = AcquireAccount(userId);
        // Migration runs first, so high-accuracy profiles still sitting in the default folder are
        // moved and then appear when that quality is loaded.
        MigrateLegacyHighAccuracyProfiles(userId);
        // The Where clause drops profiles whose Quality differs from the requested folder. For
        // example, a Default profile found in the high-accuracy folder is skipped without a load
        // issue.
        return LoadAll<DomainTranslationProfile>(
            Path.Combine(AccountFolder(userId), DomainFolder(quality)),
            Validate).Where(profile => profile.Quality == quality).ToArray();
    }

    public DomainTranslationProfile SaveDomainProfile(string userId, DomainTranslationProfile profile)
    {
        using var lease = AcquireAccount(userId);
        Validate(profile);
        var directory = DomainFolder(profile.Quality);
        // When no profile file exists but a completed deletion intent exists for this id and
        // quality, the save is refused. This stops a stale copy from recreating a deleted profile.
        // A new id with no intent passes.
        if (!File.Exists(ProfilePath(userId, directory, profile.Id)) && File.Exists(IntentPath(userId, profile.Id, profile.Quality, true)))
            throw new InvalidDataException("Hồ sơ Chuyên ngành đã bị xóa. Hãy tải lại thư viện trước khi lưu.");
        var path = ProfilePath(userId, directory, profile.Id);
        // A new profile must carry a null revision; an existing one must carry the revision from
        // its last load or save. For example, two editors both load revision R. The first save
        // changes the file to R2, so the second save with R throws and nothing is written.
        RequireCurrentRevision(path, profile.WorkspaceRevision);
        Write(path, profile);
        // The revision is recomputed from the written file, so the caller can save again without
        // reloading.
        return profile with { WorkspaceRevision = FileRevision(path) };
    }

    /// <summary>
    /// Deletes by id with no revision check, through the same path as
    /// DeleteDomainProfileAndUnlinkScripts.
    /// </summary>
    public void DeleteDomainProfile(
        string userId,
        Guid profileId,
        DomainTranslationQuality quality = DomainTranslationQuality.Default)
        => DeleteDomainProfileAndUnlinkScripts(userId, profileId, quality);

    public void DeleteDomainProfileAndUnlinkScripts(
        string userId,
        Guid profileId,
        DomainTranslationQuality quality = DomainTranslationQuality.Default)
    {
        using var lease = AcquireAccount(userId);
        // Migration runs before deletion so a high-accuracy profile still in the default folder is
        // found at the path the deletion targets.
        MigrateLegacyHighAccuracyProfiles(userId);
        DeleteDomainUnderLease(userId, profileId, quality);
    }

    public void DeleteDomainProfileSnapshot(string userId, DomainTranslationProfile profile)
    {
        using var lease = AcquireAccount(userId);
        MigrateLegacyHighAccuracyProfiles(userId);
        // If the file exists, its revision must match the snapshot. A missing file passes this
        // check, and the deletion is still journalled.
        RequireDeletionRevision(ProfilePath(userId, DomainFolder(profile.Quality), profile.Id), profile.WorkspaceRevision);
        DeleteDomainUnderLease(userId, profile.Id, profile.Quality);
    }

    /// <summary>
    /// Maps a quality to its folder name; any undefined enum value throws.
    /// </summary>
    static string DomainFolder(DomainTranslationQuality quality)
        => quality switch
        {
            DomainTranslationQuality.Default => "domain",
            DomainTranslationQuality.HighAccuracy => "domain-high-accuracy",
            _ => throw new ArgumentOutOfRangeException(nameof(quality))
        };

    /// <summary>
    /// Moves profiles whose Quality is HighAccuracy out of the legacy "domain" folder into their
    /// own folder. Files that fail to load or validate are recorded as load issues by
    /// TryLoadProfile and left in place. Default profiles are skipped.
    /// </summary>
    void MigrateLegacyHighAccuracyProfiles(string userId)
    {
        var directory = Path.Combine(AccountFolder(userId), "domain");
        if (!Directory.Exists(directory)) return;

        foreach (var path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            var profile = TryLoadProfile<DomainTranslationProfile>(path, Validate);
            if (profile?.Quality != DomainTranslationQuality.HighAccuracy) continue;

            var destination = ProfilePath(userId, DomainFolder(profile.Quality), profile.Id);
            // If the destination already exists it is kept, and the legacy copy is discarded
            // either way.
            if (!File.Exists(destination)) Write(destination, profile);
            // Delete also removes the legacy file's ".bak" companion.
            Delete(path);
        }
    }

    public IReadOnlyList<ScriptTranslationProfile> LoadScripts(string userId)
    {
        using var lease = AcquireAccount(userId);
        // Invalid script files are left out of the result and reported through load issues instead
        // of throwing.
        return LoadAll<ScriptTranslationProfile>(Path.Combine(AccountFolder(userId), "script"), Validate);
    }

    public async Task<ScriptSourceFile> SaveScriptSourceAsync(
        string userId,
        Guid scriptId,
        Stream input,
        ScriptSourceFile sourceFile,
        CancellationToken cancellationToken = default)
    {
        using var lease = await AcquireAccountAsync(userId, cancellationToken);
        // Arguments are checked only after the lease is taken, so recovery still runs even when
        // validation fails.
        if (scriptId == Guid.Empty) throw new ArgumentException("Script ID is empty.", nameof(scriptId));
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(sourceFile);
        // The extension is lowercased, so "Script.PDF" is accepted and stored as ".pdf".
        var extension = Path.GetExtension(sourceFile.FileName).ToLowerInvariant();
        // Metadata is checked before any bytes are read. The hash must be 64 hex characters, the
        // length of SHA-256 hex, and the declared size must be 1 byte to 50 MiB.
        if (extension is not (".txt" or ".docx" or ".pdf")
            || sourceFile.Sha256.Length != 64
            || !sourceFile.Sha256.All(Uri.IsHexDigit)
            || sourceFile.SizeBytes is <= 0 or > 50L * 1024 * 1024)
            throw new InvalidDataException("Thông tin file kịch bản không hợp lệ.");
        // One folder per script, named by the 32-hex-digit "N" form of its GUID.
        var folder = Path.Combine(AccountFolder(userId), "script-files", scriptId.ToString("N"));
        Directory.CreateDirectory(folder);
        // The stored name is the lowercase content hash plus the extension, so identical content
        // always maps to the same file.
        var storedName = sourceFile.Sha256.ToLowerInvariant() + extension;
        var path = Path.Combine(folder, storedName);
        // A unique temporary name with CreateNew means a leftover temporary file is never reused
        // or overwritten.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buffer = new byte[64 * 1024];
                long count = 0;
                while (true)
                {
                    // The input is copied in 64 KiB chunks, counting bytes and feeding the
                    // incremental hash as it goes.
                    var read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                    if (read == 0) break;
                    count += read;
                    // The copy stops as soon as the running count passes 50 MiB, instead of
                    // reading an oversized stream to the end.
                    if (count > 50L * 1024 * 1024) throw new InvalidDataException("Kịch bản vượt quá 50 MB.");
                    sha.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                await destination.FlushAsync(cancellationToken);
                // After the copy, both the byte count and the SHA-256 must equal the declared
                // metadata. On a mismatch, the finally block deletes the temporary file and the
                // destination path is never created.
                if (count != sourceFile.SizeBytes || !string.Equals(
                    Convert.ToHexString(sha.GetHashAndReset()),
                    sourceFile.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Nội dung file kịch bản đã thay đổi sau khi phân tích.");
            }

            // The move happens after the using block closes the stream. Overwriting is allowed
            // because the same name implies the same content hash.
            File.Move(temporary, path, overwrite: true);
            // OpenScriptSource later requires StoredFileName to equal exactly this computed name.
            return sourceFile with { StoredFileName = storedName };
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public Stream OpenScriptSource(string userId, Guid scriptId, ScriptSourceFile sourceFile)
    {
        // The lease covers only opening the file; the returned stream outlives it, and the caller
        // must dispose it.
        using var lease = AcquireAccount(userId);
        if (scriptId == Guid.Empty) throw new ArgumentException("Script ID is empty.", nameof(scriptId));
        ArgumentNullException.ThrowIfNull(sourceFile);
        var extension = Path.GetExtension(sourceFile.FileName).ToLowerInvariant();
        var storedName = sourceFile.Sha256.ToLowerInvariant() + extension;
        // StoredFileName must equal the name rebuilt from the validated hash and extension. The
        // opened path is therefore built only from 64 hex characters and one of three extensions.
        if (extension is not (".txt" or ".docx" or ".pdf")
            || sourceFile.Sha256.Length != 64
            || !sourceFile.Sha256.All(Uri.IsHexDigit)
            || sourceFile.StoredFileName != storedName)
            throw new InvalidDataException("Đường dẫn file kịch bản không hợp lệ.");

        var root = Path.Combine(AccountFolder(userId), "script-files");
        var folder = Path.Combine(root, scriptId.ToString("N"));
        var path = Path.Combine(folder, storedName);
        // FileMode.Open throws if the file is absent.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public ScriptTranslationProfile SaveScript(string userId, ScriptTranslationProfile script)
    {
        using var lease = AcquireAccount(userId);
        Validate(script);
        // The link is refused only when no profile file exists in either quality folder and a
        // completed deletion intent exists for the linked id.
        if (script.LinkedDomainProfileId is { } linkedProfileId && IsDeletedDomain(userId, linkedProfileId))
            throw new InvalidDataException("Hồ sơ Chuyên ngành liên kết đã bị xóa. Hãy bỏ liên kết hoặc chọn lại hồ sơ.");
        var path = ProfilePath(userId, "script", script.Id);
        // The same optimistic check as domain profiles: a null revision for a new script,
        // otherwise the last loaded or saved revision.
        RequireCurrentRevision(path, script.WorkspaceRevision);
        Write(path, script);
        return script with { WorkspaceRevision = FileRevision(path) };
    }

    public void DeleteScript(string userId, Guid scriptId)
    {
        using var lease = AcquireAccount(userId);
        DeleteScriptUnderLease(userId, scriptId);
    }

    public void DeleteScriptSnapshot(string userId, ScriptTranslationProfile script)
    {
        using var lease = AcquireAccount(userId);
        // The snapshot's revision must match if the script file still exists; a missing file lets
        // the deletion proceed.
        RequireDeletionRevision(ProfilePath(userId, "script", script.Id), script.WorkspaceRevision);
        DeleteScriptUnderLease(userId, script.Id);
    }

    /// <summary>
    /// Removes the profile JSON and its ".bak", then the script's uploaded source folder, then its
    /// cached audio. No revision check is made here.
    /// </summary>
    void DeleteScriptUnderLease(string userId, Guid scriptId)
    {
        Delete(ProfilePath(userId, "script", scriptId));
        var sourceFolder = Path.Combine(AccountFolder(userId), "script-files", scriptId.ToString("N"));
        DeleteFolderWithinAccount(userId, sourceFolder);
        DeleteScriptAudio(userId, scriptId);
    }

    public async Task SaveAsync(string userId, ScriptAudioCacheKey key, ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken)
    {
        using var lease = await AcquireAccountAsync(userId, cancellationToken);
        ValidateAudioKey(key);
        // PCM must be 1 byte to 8 MiB and a whole number of frames. For example, with a BlockAlign
        // of 2, 4801 bytes is rejected.
        if (pcm.IsEmpty || pcm.Length > 8 * 1024 * 1024 || pcm.Length % key.Format.BlockAlign != 0)
            throw new InvalidDataException("Audio chuẩn bị sai định dạng hoặc vượt 8 MB.");
        var folder = AudioFolder(userId, key.ScriptId, key.SegmentId, key.TargetLanguage);
        Directory.CreateDirectory(folder);
        // The whole key is serialized to JSON and hashed, so changing any field, such as
        // translation text, voice or version, gives a different name prefix.
        var keyHash = Hash(JsonSerializer.Serialize(key));
        var bytesHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pcm.Span)).ToLowerInvariant();
        // File name layout is "<key hash>-<content hash>.pcm". Readers check the content hash
        // against the bytes.
        var path = Path.Combine(folder, keyHash + "-" + bytesHash + ".pcm");
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await output.WriteAsync(pcm, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            File.Move(temporary, path, overwrite: true);
            // After the new file is in place, every other file with the same key hash is removed,
            // leaving one audio file per key.
            foreach (var stale in Directory.EnumerateFiles(folder, keyHash + "-*.pcm", SearchOption.TopDirectoryOnly))
                if (!string.Equals(stale, path, StringComparison.OrdinalIgnoreCase)) File.Delete(stale);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Reads the whole file into memory and returns it only if its SHA-256 matches the hash in its
    /// name; otherwise returns null.
    /// </summary>
    public byte[]? TryRead(string userId, ScriptAudioCacheKey key) => ReadCachedAudio(userId, key, true).Audio;

    /// <summary>
    /// Verifies the same hash by streaming the file without buffering it, and returns only whether
    /// a valid file exists.
    /// </summary>
    public bool HasValidAudio(string userId, ScriptAudioCacheKey key) => ReadCachedAudio(userId, key, false).Exists;

    (bool Exists, byte[]? Audio) ReadCachedAudio(string userId, ScriptAudioCacheKey key, bool materialize)
    {
        // Scans the files for this key and returns on the first whose length and content hash
        // check out. Files that fail are skipped and left on disk.
        using var lease = AcquireAccount(userId);
        ValidateAudioKey(key);

        var folder = AudioFolder(userId, key.ScriptId, key.SegmentId, key.TargetLanguage);
        if (!Directory.Exists(folder)) return (false, null);

        var keyHash = Hash(JsonSerializer.Serialize(key));
        var prefix = keyHash + '-';
        foreach (var path in Directory.EnumerateFiles(folder, prefix + "*.pcm", SearchOption.TopDirectoryOnly))
        {
            // The part of the name after "<key hash>-" is the expected content hash.
            var bytesHash = Path.GetFileNameWithoutExtension(path)[prefix.Length..];
            // Names whose suffix is not 64 hex characters are ignored.
            if (bytesHash.Length != 64 || !bytesHash.All(Uri.IsHexDigit)) continue;
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            long length = input.Length;
            // The same bounds as SaveAsync, so a truncated or oversized file is skipped before any
            // hashing.
            if (length <= 0 || length > 8 * 1024 * 1024 || length % key.Format.BlockAlign != 0) continue;
            byte[]? audio = null;
            byte[] actualHash;
            if (materialize)
            {
                // The cast to int is within range because the length was just limited to 8 MiB.
                audio = new byte[(int)input.Length];
                input.ReadExactly(audio);
                actualHash = System.Security.Cryptography.SHA256.HashData(audio);
            }
            else
            {
                actualHash = System.Security.Cryptography.SHA256.HashData(input);
            }
            // A match on the hash embedded in the name proves the bytes are the ones written.
            if (string.Equals(Convert.ToHexString(actualHash), bytesHash, StringComparison.OrdinalIgnoreCase))
                return (true, audio);
        }
        return (false, null);
    }

    /// <summary>
    /// The explicit interface version removes only the cached audio. The public DeleteScript also
    /// removes the profile and its source files.
    /// </summary>
    void IScriptAudioCache.DeleteScript(string userId, Guid scriptId)
    {
        using var lease = AcquireAccount(userId);
        DeleteScriptAudio(userId, scriptId);
    }

    public void DeleteEntry(string userId, ScriptAudioCacheKey key)
    {
        using var lease = AcquireAccount(userId);
        ValidateAudioKey(key);
        var folder = AudioFolder(userId, key.ScriptId, key.SegmentId, key.TargetLanguage);
        if (!Directory.Exists(folder)) return;
        var keyHash = Hash(JsonSerializer.Serialize(key));
        // Removes every content variant stored under this key's hash.
        foreach (var path in Directory.EnumerateFiles(folder, keyHash + "-*.pcm", SearchOption.TopDirectoryOnly))
            File.Delete(path);
    }

    public void DeleteTarget(string userId, Guid scriptId, string targetLanguage)
    {
        using var lease = AcquireAccount(userId);
        if (scriptId == Guid.Empty) throw new ArgumentException("Script ID is empty.", nameof(scriptId));
        // The language rule matches ValidateAudioKey: ASCII letters, digits and '-'. The name
        // therefore cannot contain separators or "..".
        if (string.IsNullOrWhiteSpace(targetLanguage) || targetLanguage.Length > 32
            || !targetLanguage.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'))
            throw new InvalidDataException("Ngôn ngữ đích của audio không hợp lệ.");
        var parent = Path.Combine(AccountFolder(userId), "script-audio", scriptId.ToString("N"));
        if (!Directory.Exists(parent)) return;
        // Visits each segment folder of the script and removes that segment's subfolder for the
        // lowercased language.
        foreach (var segment in Directory.EnumerateDirectories(parent, "*", SearchOption.TopDirectoryOnly))
            DeleteFolderWithinAccount(userId, Path.Combine(segment, targetLanguage.ToLowerInvariant()));
    }

    void DeleteScriptAudio(string userId, Guid scriptId)
    {
        if (scriptId == Guid.Empty) throw new ArgumentException("Script ID is empty.", nameof(scriptId));
        DeleteFolderWithinAccount(userId, Path.Combine(AccountFolder(userId), "script-audio", scriptId.ToString("N")));
    }

    void DeleteFolderWithinAccount(string userId, string path)
    {
        var account = Path.GetFullPath(AccountFolder(userId));
        var target = Path.GetFullPath(path);
        // Because a separator is appended, only paths strictly inside the account folder pass. The
        // account folder itself and anything outside it are refused.
        if (!target.StartsWith(account + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Đường dẫn xóa nằm ngoài workspace tài khoản.");
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
    }

    /// <summary>
    /// The language is lowercased, so "EN-us" and "en-US" share one folder.
    /// </summary>
    string AudioFolder(string userId, Guid scriptId, Guid segmentId, string targetLanguage)
        => Path.Combine(AccountFolder(userId), "script-audio", scriptId.ToString("N"), segmentId.ToString("N"), targetLanguage.ToLowerInvariant());

    static void ValidateAudioKey(ScriptAudioCacheKey key)
    {
        // Length and character limits on every key field; TranslationVersion may be zero but not
        // negative.
        if (key.ScriptId == Guid.Empty || key.SegmentId == Guid.Empty
            || string.IsNullOrWhiteSpace(key.TargetLanguage) || key.TargetLanguage.Length > 32
            || !key.TargetLanguage.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-')
            || string.IsNullOrWhiteSpace(key.Translation) || key.Translation.Length > 4000
            || key.TranslationVersion < 0 || string.IsNullOrWhiteSpace(key.VoiceId) || key.VoiceId.Length > 128
            || string.IsNullOrWhiteSpace(key.ProviderId) || key.ProviderId.Length > 256 || key.Format is null)
            throw new InvalidDataException("Khóa audio chuẩn bị không hợp lệ.");
        // The audio format's own checks run after the null test above.
        key.Format.Validate();
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the text's UTF-8 bytes, always 64 characters.
    /// </summary>
    static string Hash(string text)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    string AccountFolder(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        // The user ID is trimmed before hashing, so " user1" and "user1" share a folder. The hex
        // folder name keeps user ID characters out of the path.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(userId.Trim()))).ToLowerInvariant();
        return Path.Combine(root, key);
    }

    string ProfilePath(string userId, string kind, Guid id)
    {
        // An empty GUID is rejected before it can form a path.
        if (id == Guid.Empty) throw new ArgumentException("Profile ID is empty.", nameof(id));
        return Path.Combine(AccountFolder(userId), kind, id.ToString("N") + ".json");
    }

    IReadOnlyList<T> LoadAll<T>(string folder, Action<T> validate) where T : class
    {
        // A missing folder yields an empty list rather than an error.
        if (!Directory.Exists(folder)) return Array.Empty<T>();
        // Files are read in ordinal path order. Failed loads return null and are dropped by
        // OfType.
        return Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => TryLoadProfile<T>(path, validate))
            .OfType<T>()
            .ToArray();
    }

    /// <summary>
    /// Loads, validates and checks one profile. It returns it with its revision attached, or
    /// records the failure and returns null.
    /// </summary>
    T? TryLoadProfile<T>(string path, Action<T> validate) where T : class
    {
        try
        {
            // A literal JSON null, or a file removed since enumeration, becomes an error here.
            var value = Read<T>(path, MaximumProfileBytes) ?? throw new InvalidDataException("Hồ sơ dịch rỗng hoặc hỏng.");
            validate(value);
            // Only domain and script profiles have their id checked against the file name; other
            // types get an empty id and skip the check.
            var id = value is DomainTranslationProfile domain ? domain.Id
                : value is ScriptTranslationProfile script ? script.Id
                : Guid.Empty;
            // The file name must parse as a GUID equal to the stored Id. A file renamed or copied
            // under another id is reported, not returned.
            if (id != Guid.Empty && (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var expected) || expected != id))
                throw new InvalidDataException("Mã hồ sơ không khớp với tên file.");
            // A successful load clears any issue left by an earlier failed attempt on this path.
            loadIssues.TryRemove(path, out _);
            var revision = FileRevision(path);
            // The loaded record is copied with the current revision attached, so a later save or
            // snapshot delete can be checked against it.
            return value switch
            {
                DomainTranslationProfile loadedDomain => (T)(object)(loadedDomain with { WorkspaceRevision = revision }),
                ScriptTranslationProfile loadedScript => (T)(object)(loadedScript with { WorkspaceRevision = revision }),
                _ => value
            };
        }
        catch (Exception ex) when (IsLoadFailure(ex))
        {
            RecordLoadIssue(path, ex);
            return null;
        }
    }

    /// <summary>
    /// Hashes the content, then hashes the full path plus that hash. Identical content in two files
    /// therefore gives different revisions. Paths are uppercased on Windows, where file names
    /// ignore case.
    /// </summary>
    static string FileRevision(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumProfileBytes) throw new InvalidDataException("Hồ sơ dịch vượt giới hạn kích thước.");
        var content = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        var fullPath = OperatingSystem.IsWindows() ? Path.GetFullPath(path).ToUpperInvariant() : Path.GetFullPath(path);
        return Hash(fullPath + "\n" + content);
    }

    /// <summary>
    /// A null expected value matches only a missing file, and a non-null value matches only an
    /// existing file with that revision. The two messages cover deletion since opening and a change
    /// since opening.
    /// </summary>
    static void RequireCurrentRevision(string path, string? expected)
    {
        var actual = File.Exists(path) ? FileRevision(path) : null;
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
            throw new InvalidDataException(actual is null
                ? "Hồ sơ này đã bị xóa. Bản nháp được giữ nguyên. Hãy tải lại thư viện trước khi lưu."
                : "Hồ sơ này đã được thay đổi sau khi bạn mở nó. Bản nháp được giữ nguyên. Hãy tải lại hồ sơ mới nhất trước khi lưu.");
    }

    /// <summary>
    /// Deleting something already gone succeeds. An existing file requires a non-null matching
    /// revision.
    /// </summary>
    static void RequireDeletionRevision(string path, string? expected)
    {
        if (!File.Exists(path)) return; // absent target is an idempotent no-op
        if (expected is null || !string.Equals(FileRevision(path), expected, StringComparison.Ordinal))
            throw new InvalidDataException("Hồ sơ này đã được thay đổi sau khi bạn mở nó. Chưa xóa dữ liệu. "
                + "Hãy tải lại hồ sơ mới nhất trước khi xóa.");
    }

    /// <summary>
    /// Only these exception types count as load failures; any other exception propagates to the
    /// caller.
    /// </summary>
    static bool IsLoadFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException;

    void RecordLoadIssue(string path, Exception error)
    {
        // The last failure per path wins. IO and access errors get fixed messages, while other
        // exceptions keep their own message.
        loadIssues[path] = new WorkspaceLoadIssue(
            path,
            error is UnauthorizedAccessException ? "Không có quyền đọc file hồ sơ."
            : error is IOException ? "Không thể đọc file hồ sơ."
            : error.Message);
    }

    /// <summary>
    /// A missing file returns default, and the size is checked before parsing. JSON errors are
    /// rethrown as InvalidDataException so IsLoadFailure catches them; the file is not changed.
    /// </summary>
    T? Read<T>(string path, long maximumBytes)
    {
        if (!File.Exists(path)) return default;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maximumBytes) throw new InvalidDataException("Hồ sơ dịch vượt giới hạn kích thước.");
            return JsonSerializer.Deserialize<T>(stream, json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Hồ sơ dịch bị hỏng. Tệp gốc được giữ nguyên.", ex);
        }
    }

    void Write<T>(string path, T value)
    {
        // Creates the parent folder so a first write into a new kind or account folder succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary file next to the target keeps the later move or replace on the same
        // volume.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, json);
                // Flushing to disk before the swap means the replaced file already holds the full
                // content.
                stream.Flush(flushToDisk: true);
                // The size is checked after serializing. An oversized result throws, the finally
                // block deletes the temporary file, and the existing file stays as it was.
                if (stream.Length > MaximumProfileBytes) throw new InvalidDataException("Hồ sơ dịch vượt giới hạn kích thước.");
            }
            // File.Replace keeps the previous content as "<path>.bak". A first write uses a plain
            // move.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
            // A successful write clears any load issue for the path.
            loadIssues.TryRemove(path, out _);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Deletes the file and its ".bak" companion; missing files are ignored.
    /// </summary>
    static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
    }

    static void Validate(DomainTranslationProfile profile)
    {
        // Correction preferences are validated first, by their own rules.
        TranslationCorrections.Validate(profile.CorrectionPreferences);
        // Required collections must be non-null, the name must be 1 to 120 characters, and each
        // list may hold at most 10,000 items. TranslationMemory is optional, and a null compares
        // as not over the limit.
        if (profile.Id == Guid.Empty || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 120
            || string.IsNullOrWhiteSpace(profile.SourceLanguage) || profile.Glossary is null
            || profile.ProperNames is null || profile.DoNotTranslate is null
            || profile.CustomVocabulary is null || profile.Examples is null || profile.Advanced is null
            || profile.TranslationStyle is null
            || !Enum.IsDefined(profile.Quality) || profile.TranslationMemory?.Count > 10_000
            || profile.Glossary.Count > 10_000 || profile.Examples.Count > 10_000
            || profile.ProperNames.Count > 10_000 || profile.DoNotTranslate.Count > 10_000
            || profile.CustomVocabulary.Count > 10_000)
            throw new InvalidDataException("Hồ sơ Chuyên ngành không hợp lệ.");
        if (profile.Domain is null || profile.DomainDescription is null || profile.DomainDescription.Length > 4000
            || string.IsNullOrWhiteSpace(profile.DefaultTargetLanguage) || profile.DefaultTargetLanguage.Length > 32)
            throw new InvalidDataException("Thông tin lĩnh vực hoặc ngôn ngữ đích không hợp lệ.");
        // Only checked when high-accuracy settings are present; the allowed range is 1 to 5.
        if (profile.HighAccuracySettings is { MaxRelevantExamples: < 1 or > 5 })
            throw new InvalidDataException("Giới hạn câu tham khảo không hợp lệ.");
        // "== true" turns a null TranslationMemory into a pass. Entry origins are limited to four
        // fixed values.
        if (profile.CustomVocabulary.Any(item => string.IsNullOrWhiteSpace(item))
            || profile.TranslationMemory?.Any(item => item is null || item.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(item.Source) || string.IsNullOrWhiteSpace(item.Target)
                || string.IsNullOrWhiteSpace(item.TargetLanguage) || item.Source.Length > 500
                || item.Target.Length > 500 || item.TargetLanguage.Length > 32
                || item.Origin is not ("manual" or "import" or "approved" or "script")) == true)
            throw new InvalidDataException("Bộ nhớ dịch không hợp lệ.");
        if (profile.Examples.Any(item => item is null || item.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(item.Source) || string.IsNullOrWhiteSpace(item.Target)
                || string.IsNullOrWhiteSpace(item.TargetLanguage) || item.Source.Length > 500
                || item.Target.Length > 500 || item.TargetLanguage.Length > 32)
            || profile.ProperNames.Any(item => item is null || item.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.StandardForm)
                || item.Name.Length > 200 || item.StandardForm.Length > 200)
            || profile.DoNotTranslate.Any(item => string.IsNullOrWhiteSpace(item) || item.Length > 200))
            throw new InvalidDataException("Dữ liệu Chuyên ngành không hợp lệ.");
        // Tracks glossary keys, ignoring case, to reject duplicates within one target language.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in profile.Glossary)
        {
            if (entry is null || entry.Id == Guid.Empty || string.IsNullOrWhiteSpace(entry.Source)
                || string.IsNullOrWhiteSpace(entry.Target) || string.IsNullOrWhiteSpace(entry.TargetLanguage)
                || entry.Source.Length > 200 || entry.Target.Length > 200 || entry.TargetLanguage.Length > 32)
                throw new InvalidDataException("Thuật ngữ không hợp lệ.");
            // The key is the trimmed lowercase language, a newline, then the source with
            // whitespace runs collapsed and uppercased. For example, "en" with " Cloud   Server "
            // gives "en\nCLOUD SERVER", and a later "cloud server" for "en" is a duplicate.
            string pair = entry.TargetLanguage.Trim().ToLowerInvariant() + '\n'
                + string.Join(' ', entry.Source.Trim().Split(default(char[]?),
                    StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
            if (!seen.Add(pair))
                throw new InvalidDataException("Thuật ngữ nguồn bị trùng trong cùng cặp ngôn ngữ.");
        }
    }

    static void Validate(ScriptTranslationProfile script)
    {
        TranslationCorrections.Validate(script.CorrectionPreferences);
        // Each audio voice entry must use a known language code. The voice must be a prebuilt
        // voice or appear in that language's voice catalog. A null AudioVoiceIds passes.
        if (script.TargetLanguages is null || script.TargetLanguages.Any(string.IsNullOrWhiteSpace)
            || script.Description is null || script.Domain is null || script.Domain.Length > 120
            || script.Keywords is null || script.Keywords.Length > 1000
            || script.AudioVoiceIds?.Any(item => item.Value is null || item.Value.Length > 100
                || LiveTranslate.Core.SupportedLanguageCatalog.ByCode(item.Key) is null
                || (!GoogleTtsOptions.PrebuiltVoices.Contains(item.Value, StringComparer.Ordinal)
                    && ScriptVoiceCatalog.ForLanguage(item.Key).All(voice => voice.Id != item.Value))) == true)
            throw new InvalidDataException("Lĩnh vực, từ khóa hoặc giọng đọc kịch bản không hợp lệ.");
        // Kind and off-script behaviour are fixed string sets. Each threshold must lie in 0..1,
        // and medium must be strictly below high, so 0.8 and 0.8 is rejected.
        if (script.Id == Guid.Empty || string.IsNullOrWhiteSpace(script.Name) || script.Name.Length > 120
            || script.Kind is not ("outline" or "fixed" or "live-only") || script.OffScriptBehavior is not ("translate" or "translate-and-warn" or "warn-only")
            || string.IsNullOrWhiteSpace(script.SourceLanguage) || script.TargetLanguages is null
            || script.SourceFiles is null || script.Segments is null || script.Matching is null
            || script.Matching.HighConfidenceThreshold is < 0 or > 1
            || script.Matching.MediumConfidenceThreshold is < 0 or > 1
            || script.Matching.MediumConfidenceThreshold >= script.Matching.HighConfidenceThreshold
            || script.Matching.RecoveryThreshold is < 0 or > 1)
            throw new InvalidDataException("Kịch bản dịch không hợp lệ.");
        // Only "live-only" scripts may have zero segments. Segment ids must be non-empty and
        // unique, and every segment needs non-empty source text.
        if (script.SourceFiles.Any(file => file is null || string.IsNullOrWhiteSpace(file.FileName)
                || file.Sha256 is null || file.StoredFileName is null)
            || script.Segments.Any(segment => segment is null || segment.PreparedTranslations is null
                || segment.DynamicTokens is null || segment.Section is null || segment.Status is null
                || segment.PreparedTranslations.Any(item => string.IsNullOrWhiteSpace(item.Key) || item.Value is null
                    || item.Value.Text is null || item.Value.Source is null)
                || segment.DynamicTokens.Any(item => item is null || item.Type is null || item.ScriptValue is null))
            || (script.Kind != "live-only" && script.Segments.Count == 0)
            || script.Segments.Select(segment => segment.Id).Distinct().Count() != script.Segments.Count
            || script.Segments.Any(segment => segment.Id == Guid.Empty
                || string.IsNullOrWhiteSpace(segment.SourceText)))
            throw new InvalidDataException("Phân đoạn kịch bản không hợp lệ.");
    }


    /// <summary>
    /// Takes the account lease, then replays pending deletions. If recovery throws, for example on
    /// an invalid journal file, the lease is released and the error propagates. Every leased
    /// operation then fails until that file is dealt with.
    /// </summary>
    WorkspaceAccountLease AcquireAccount(string userId)
    {
        var lease = WorkspaceAccountLease.Acquire(AccountFolder(userId));
        try
        {
            RecoverDomainDeletions(userId);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The asynchronous counterpart of AcquireAccount, with the same recovery and
    /// release-on-failure behaviour.
    /// </summary>
    async Task<WorkspaceAccountLease> AcquireAccountAsync(
        string userId,
        CancellationToken token)
    {
        // The wait for the lease can be cancelled through the token.
        var lease = await WorkspaceAccountLease.AcquireAsync(
            AccountFolder(userId),
            token).ConfigureAwait(false);
        try
        {
            RecoverDomainDeletions(userId);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Durable cross-file deletion journal. The intent is created under the
    /// account lease before any re-point or profile deletion. If the process
    /// stops afterward, the next locked operation either leaves it untouched
    /// (invalid files fail closed) or replays the exact deletion to completion.
    /// </summary>
    sealed record DomainDeletionIntent(
        int Version,
        Guid ProfileId,
        DomainTranslationQuality Quality,
        DateTimeOffset RequestedAt);

    /// <summary>
    /// Pending intents and completed intents live in separate folders; moving a file between them
    /// marks completion.
    /// </summary>
    string DeletionFolder(string userId, bool complete)
        => Path.Combine(AccountFolder(userId),
            complete ? "domain-deletions-complete" : "domain-deletions-pending");

    /// <summary>
    /// The name is "&lt;32-hex id&gt;-&lt;numeric quality&gt;.json", so one id can have separate
    /// intents for each quality.
    /// </summary>
    string IntentPath(string userId, Guid id, DomainTranslationQuality quality, bool complete)
        => Path.Combine(DeletionFolder(userId, complete), $"{id:N}-{(int)quality}.json");

    /// <summary>
    /// Replays pending intents in ordinal name order. The first unreadable or invalid one throws,
    /// leaves its file as it is, and stops the loop.
    /// </summary>
    void RecoverDomainDeletions(string userId)
    {
        var pending = DeletionFolder(userId, false);
        if (!Directory.Exists(pending)) return;
        foreach (var path in Directory.EnumerateFiles(pending, "*.json")
            .Order(StringComparer.Ordinal))
        {
            var intent = Read<DomainDeletionIntent>(path, MaximumProfileBytes)
                ?? throw new InvalidDataException("Journal xóa hồ sơ rỗng hoặc hỏng; file được giữ nguyên.");
            // The file's own path must equal the path rebuilt from its contents, so a renamed or
            // copied intent is refused.
            if (intent.Version != 1 || intent.ProfileId == Guid.Empty
                || intent.RequestedAt == default
                || !Enum.IsDefined(intent.Quality)
                || !string.Equals(Path.GetFullPath(path),
                    IntentPath(userId, intent.ProfileId, intent.Quality, false),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Journal xóa hồ sơ không hợp lệ; file được giữ nguyên.");
            // Replay reruns the whole deletion. Each of its steps gives the same result when
            // repeated.
            FinishDomainDeletion(userId, path, intent);
        }
    }

    /// <summary>
    /// Strict script reading happens first, so a corrupt script file aborts before any intent is
    /// written. An existing profile must parse, validate and match the requested id and quality. A
    /// missing profile still gets journalled.
    /// </summary>
    void DeleteDomainUnderLease(string userId, Guid profileId, DomainTranslationQuality quality)
    {
        var path = ProfilePath(userId, DomainFolder(quality), profileId);
        ReadScriptsStrict(userId);
        if (File.Exists(path))
        {
            var current = Read<DomainTranslationProfile>(path, MaximumProfileBytes)
                ?? throw new InvalidDataException("Hồ sơ Chuyên ngành rỗng hoặc hỏng.");
            Validate(current);
            if (current.Id != profileId || current.Quality != quality)
                throw new InvalidDataException("Hồ sơ Chuyên ngành không khớp với yêu cầu xóa.");
        }

        var intent = new DomainDeletionIntent(1, profileId, quality, DateTimeOffset.UtcNow);
        var intentPath = IntentPath(userId, profileId, quality, false);
        // The intent is written before any script or profile changes, so an interruption after
        // this point is finished by the next leased call.
        Write(intentPath, intent);
        deletionCheckpoint?.Invoke("intent");
        FinishDomainDeletion(userId, intentPath, intent);
    }

    void FinishDomainDeletion(string userId, string path, DomainDeletionIntent intent)
    {
        // Recovery calls this without going through load or delete, so migration must run here
        // too.
        MigrateLegacyHighAccuracyProfiles(userId);
        // A missing root is equivalent to an empty script set; invalid files
        // still make the operation fail before any mutation.
        var scripts = ReadScriptsStrict(userId);

        int unlinked = 0;
        // Each linked script is rewritten with its link cleared and a marker naming the deleted
        // id. UpdatedAt is taken from the intent, so a replay writes identical values.
        foreach (var script in scripts.Where(item => item.LinkedDomainProfileId == intent.ProfileId))
        {
            Write(ProfilePath(userId, "script", script.Id), script with
            {
                LinkedDomainProfileId = null,
                PreparedContextVersion = "unlinked:" + intent.ProfileId.ToString("N"),
                UpdatedAt = intent.RequestedAt
            });
            deletionCheckpoint?.Invoke("unlink:" + unlinked++);
        }

        // Deleting a profile that is already gone does nothing, so this step can repeat safely.
        Delete(ProfilePath(userId, DomainFolder(intent.Quality), intent.ProfileId));
        deletionCheckpoint?.Invoke("profile");
        var completeIntent = IntentPath(userId, intent.ProfileId, intent.Quality, true);
        Directory.CreateDirectory(Path.GetDirectoryName(completeIntent)!);
        // The intent moves to the completed folder last, overwriting any earlier completed intent
        // for the same id and quality. SaveDomainProfile and IsDeletedDomain check that folder.
        File.Move(path, completeIntent, overwrite: true);
        deletionCheckpoint?.Invoke("complete");
    }

    /// <summary>
    /// Unlike LoadAll, any empty, invalid or misnamed script file throws instead of being skipped.
    /// A missing folder counts as no scripts.
    /// </summary>
    ScriptTranslationProfile[] ReadScriptsStrict(string userId)
    {
        var folder = Path.Combine(AccountFolder(userId), "script");
        if (!Directory.Exists(folder))
            return Array.Empty<ScriptTranslationProfile>();

        return Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal)
            .Select(path =>
            {
                var script = Read<ScriptTranslationProfile>(path, MaximumProfileBytes)
                    ?? throw new InvalidDataException("Không xóa được hồ sơ vì có file kịch bản rỗng hoặc hỏng.");
                Validate(script);
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var fileId) || script.Id != fileId)
                    throw new InvalidDataException("Mã kịch bản không khớp tên file; chưa thể xóa hồ sơ liên kết.");
                return script;
            }).ToArray();
    }

    /// <summary>
    /// A profile file in either quality folder means not deleted. Otherwise any completed intent
    /// for the id, of either quality, counts as deleted.
    /// </summary>
    bool IsDeletedDomain(string userId, Guid id)
    {
        if (File.Exists(ProfilePath(userId, DomainFolder(DomainTranslationQuality.Default), id))
            || File.Exists(ProfilePath(userId, DomainFolder(DomainTranslationQuality.HighAccuracy), id)))
            return false;
        var complete = DeletionFolder(userId, true);
        return Directory.Exists(complete)
            && Directory.EnumerateFiles(complete, id.ToString("N") + "-*.json").Any();
    }

    /// <summary>
    /// The shape of "selection.json": one mode string.
    /// </summary>
    sealed record ModeSelection(string Mode);

}
