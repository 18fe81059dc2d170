/*
 * Fills in AI translations for every segment and target language of a fixed or outline script,
 * reusing earlier ones unless the translation context has changed or regeneration is asked for.
 * Estimate decides which segment-target pairs are pending and whether non-manual translations must
 * be redone, by comparing the script's stored PreparedContextVersion with the hash that
 * ContextVersion builds. PrepareAsync applies the same rule, so its progress total matches. Each
 * pending pair goes through BuildRequest, the translator, a validation check and at most one
 * correction round. Results are merged under a semaphore into a shared segment array, optionally
 * checkpointed, and returned stamped with the new context version.
 */
namespace LiveTranslate.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Both constructor arguments are optional. Without a log, validation results go to
/// NullDiagnosticLog, and the provider only labels those log entries.
/// </summary>
public sealed class ScriptTranslationPreparationService(IDiagnosticLog? diagnostics = null, AiProvider? provider = null) : IScriptTranslationPreparationService
{
    private readonly IDiagnosticLog? _diagnostics = diagnostics;
    private readonly AiProvider? _provider = provider;

    public async Task<ScriptTranslationProfile> PrepareAsync(
        ScriptTranslationProfile script,
        DomainTranslationProfile? domain,
        IContextualTranslationProvider translator,
        bool regenerateAi,
        Action<ScriptPreparationProgress>? progress,
        CancellationToken cancellationToken,
        Func<ScriptTranslationProfile, Task>? checkpoint = null)
    {
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(translator);
        if (script.Kind is not ("fixed" or "outline")) throw new InvalidOperationException("Kịch bản dịch trực tiếp không có đoạn để chuẩn bị.");
        if (script.Segments.Count == 0 || script.TargetLanguages.Count == 0) throw new InvalidOperationException("Kịch bản chưa có đoạn hoặc ngôn ngữ đích.");
        // Estimate repeats the kind and count checks and yields both the refresh decision and the
        // pending count used as the progress total.
        var estimate = Estimate(script, domain, regenerateAi);
        var contextVersion = ContextVersion(script, domain);
        var refreshAi = estimate.RefreshingAi;
        // Targets are deduplicated case-insensitively, so ["en", "EN", "ja"] becomes two targets,
        // matching the OrdinalIgnoreCase dictionaries of prepared translations.
        var targets = script.TargetLanguages.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var work = estimate.PendingTranslations;
        var completed = 0;
        var failed = 0;
        var updated = script.Segments.ToArray();
        // On refresh every AI translation is dropped up front and only manual ones survive, so a
        // target that then fails has no stale AI text and shows as pending next time.
        if (refreshAi)
            for (var index = 0; index < updated.Length; index++)
                updated[index] = updated[index] with { PreparedTranslations = updated[index].PreparedTranslations.Where(pair => pair.Value.Source == "manual").ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase) };
        progress?.Invoke(new(0, work, 0));
        // Serializes the shared counters, the write to updated, and the checkpoint and progress
        // callbacks across the up-to-four workers.
        using var checkpointGate = new SemaphoreSlim(1);
        await Parallel.ForEachAsync(Enumerable.Range(0, updated.Length),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
            async (index, workerToken) =>
            {
                var segment = updated[index];
                // Each worker owns exactly one segment index and builds on a private copy, writing
                // back only to its own slot of updated.
                var translations = new Dictionary<string, ScriptPreparedTranslation>(segment.PreparedTranslations, StringComparer.OrdinalIgnoreCase);
                foreach (var target in targets)
                {
                    workerToken.ThrowIfCancellationRequested();
                    // This mirrors Estimate's pending rule: a manual translation is always kept,
                    // and an existing AI one is kept unless refreshing. Example: refreshing a
                    // segment with manual "en" and AI "ja" skips "en" and retranslates "ja".
                    if (translations.TryGetValue(target, out var current) && (current.Source == "manual" || !refreshAi)) continue;
                    var translationFailed = false;
                    try
                    {
                        var request = BuildRequest(segment, script, domain, target);
                        var translated = await translator.TranslateAsync(request, workerToken).ConfigureAwait(false);
                        var validation = DomainTranslationValidation.Check(request, translated, domain?.HighAccuracySettings);
                        RecordValidation(segment.Id, target, validation.Passed);
                        // A failed check gets one correction request carrying the first output and
                        // the validator's feedback. The result is rechecked against the original
                        // request, and a second failure throws so the catch below counts it as
                        // failed.
                        if (!validation.Passed)
                        {
                            var correctionRequest = request with { PriorTranslation = translated, ValidationFeedback = validation.Feedback };
                            translated = await translator.TranslateAsync(correctionRequest, workerToken).ConfigureAwait(false);
                            var repaired = DomainTranslationValidation.Check(request, translated, domain?.HighAccuracySettings).Passed;
                            RecordValidation(segment.Id, target, repaired, true);
                            if (!repaired) throw new InvalidDataException("Bản dịch chuẩn bị có dữ liệu chưa xác minh.");
                        }
                        // The version is read from the incoming script, not the stripped copy, so
                        // a regenerated translation still advances: an earlier AI translation at
                        // version 3 becomes 4, and a new target starts at 1.
                        var version = script.Segments[index].PreparedTranslations.TryGetValue(target, out var existing) ? existing.Version : 0;
                        translations[target] = new(translated.Trim(), "ai", version + 1);
                    }
                    catch (OperationCanceledException) when (workerToken.IsCancellationRequested) { throw; }
                    catch
                    {
                        // One failed segment or target preserves the rest of the reusable preparation.
                        translationFailed = true;
                        // Cancellation of this run is rethrown above. Any other error, including
                        // an OperationCanceledException not caused by this run's token, marks only
                        // this target as failed, and the loop moves on to the next target.
                        if (refreshAi && current?.Source != "manual") translations.Remove(target);
                    }
                    // Counting happens even when the translation failed, so completed reaches the
                    // pending total when the run finishes uncancelled.
                    await checkpointGate.WaitAsync(workerToken).ConfigureAwait(false);
                    try
                    {
                        // Checked again after taking the gate so that no progress or checkpoint is
                        // emitted once cancellation has been requested.
                        workerToken.ThrowIfCancellationRequested();
                        completed++;
                        if (translationFailed) failed++;
                        // The segment slot is replaced after every target, so checkpoints hold
                        // partially prepared segments. ToArray gives each checkpoint its own
                        // snapshot that later workers don't mutate.
                        updated[index] = segment with { PreparedTranslations = new Dictionary<string, ScriptPreparedTranslation>(translations, StringComparer.OrdinalIgnoreCase) };
                        if (checkpoint is not null)
                            await checkpoint(script with { Segments = updated.ToArray(), UpdatedAt = DateTimeOffset.UtcNow, PreparedContextVersion = contextVersion }).ConfigureAwait(false);
                        // Reports (completed, total, failed); for example, 5 pending pairs with
                        // one failure end at (5, 5, 1).
                        progress?.Invoke(new(completed, work, failed));
                    }
                    finally { checkpointGate.Release(); }
                }
            }).ConfigureAwait(false);
        // Failed pairs are simply absent from the result, and Estimate reports them as pending
        // again.
        return script with { Segments = updated, UpdatedAt = DateTimeOffset.UtcNow, PreparedContextVersion = contextVersion };
    }

    /// <summary>
    /// Logs Information for a passing check and Warning otherwise. Because correction is true on
    /// the retry check, a repaired pair yields a warning followed by an information entry.
    /// </summary>
    private void RecordValidation(Guid segment, string target, bool passed, bool correction = false) => (_diagnostics ?? NullDiagnosticLog.Instance).Write(
        passed ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning,
        "script.prepared_translation_validation",
        new Dictionary<string, object?> { ["provider"] = _provider is { } item ? AiProviders.Id(item) : null, ["segmentId"] = segment, ["targetLanguage"] = target, ["passed"] = passed, ["correction"] = correction });

    public static ScriptPreparationEstimate Estimate(ScriptTranslationProfile script, DomainTranslationProfile? domain, bool regenerateAi = false)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (script.Kind is not ("fixed" or "outline") || script.Segments.Count == 0 || script.TargetLanguages.Count == 0)
            throw new InvalidOperationException("Kịch bản cần nội dung và ít nhất một ngôn ngữ đích.");
        var contextVersion = ContextVersion(script, domain);
        // A refresh is forced by regenerateAi or by any difference between the stored and current
        // context version. A never-prepared script with no linked profile is compared with "none",
        // so it counts as current only when its context version is exactly "none".
        var refreshAi = regenerateAi || !string.Equals(script.PreparedContextVersion ?? (script.LinkedDomainProfileId is null ? "none" : ""), contextVersion, StringComparison.Ordinal);
        var targets = script.TargetLanguages.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A pair is pending when the segment lacks that target, or when refreshing and its
        // translation isn't manual. Example: refreshing 3 segments over 2 targets where the first
        // holds a manual "en" gives 1 + 2 + 2 = 5.
        var pending = script.Segments.Sum(segment => targets.Count(target => !segment.PreparedTranslations.TryGetValue(target, out var existing) || (refreshAi && existing.Source != "manual")));
        return new(pending, script.Segments.Count, targets.Length, refreshAi);
    }

    private static string ContextVersion(ScriptTranslationProfile script, DomainTranslationProfile? domain)
    {
        // Script-level wording enters the version only as a SHA-256 of Domain, Keywords and
        // Description, and only when their joined text isn't blank, so editing any of them forces
        // a refresh.
        var scriptContext = string.IsNullOrWhiteSpace(script.Domain + script.Keywords + script.Description)
            ? "" : ":script:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { script.Domain, script.Keywords, script.Description }))));
        // Hints are gathered per target in a fixed case-insensitive order and empty ones are
        // dropped, so target order and targets without hints don't change the hash.
        var corrections = script.TargetLanguages
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .Select(target => new
            {
                Target = target,
                Hints = TranslationCorrections.BuildHints(
                    "script",
                    script.SourceLanguage,
                    target,
                    script.CorrectionPreferences,
                    script.TranslationDomain(domain))
            })
            .Where(item => item.Hints.Length > 0)
            .ToArray();
        if (corrections.Length > 0)
            scriptContext = scriptContext + ":corrections:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(corrections))));
        // Marks that requests carry neighboring segment text through NearbyScriptContext; a single
        // segment has no neighbors.
        if (script.Segments.Count > 1) scriptContext += ":neighbors:1";
        // Without a loaded domain, the version records the linked profile id as missing, or
        // "none", so linking, unlinking or later loading the profile changes it.
        if (domain is null) return $"{(script.LinkedDomainProfileId is { } missing ? $"missing:{missing:N}" : "none")}{scriptContext}";
        // This value is serialized into the hash, so raising it changes every domain-backed
        // version and forces AI translations to regenerate.
        const int ContextSchemaVersion = 2;
        var semantic = JsonSerializer.Serialize(new
        {
            Schema = ContextSchemaVersion,
            domain.Id, domain.Domain, domain.DomainDescription, domain.SourceLanguage, domain.TranslationStyle, domain.Glossary, domain.ProperNames, domain.DoNotTranslate, domain.Examples, domain.TranslationMemory
        });
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(semantic));
        // Any change to the listed domain fields changes the hash; fields outside the anonymous
        // object don't affect reuse.
        return $"domain:{domain.Id:N}:{Convert.ToHexString(hash)}{scriptContext}";
    }

    internal static ContextualTranslationRequest BuildRequest(ScriptSegment segment, ScriptTranslationProfile script,
        DomainTranslationProfile? domain, string target)
    {
        var source = segment.SourceText;
        // Keeps only glossary entries for this target whose source term appears in the segment
        // text, case-insensitively, in list order and capped at 100.
        var glossary = domain?.Glossary.Where(item => string.Equals(item.TargetLanguage, target, StringComparison.OrdinalIgnoreCase)
            && source.Contains(item.Source, StringComparison.OrdinalIgnoreCase))
            .Take(100).Select(item => new ContextualTerm(item.Source, item.Target, item.Type)).ToArray() ?? [];
        // Names and do-not-translate items are filtered the same way, each capped at 40.
        var names = domain?.ProperNames.Where(item => source.Contains(item.Name, StringComparison.OrdinalIgnoreCase)).Take(40).ToArray() ?? [];
        var protectedItems = domain?.DoNotTranslate.Where(item => source.Contains(item, StringComparison.OrdinalIgnoreCase)).Take(40).ToArray() ?? [];
        var examples = domain is null ? [] : new LexicalTranslationExampleRetriever().Retrieve(domain, target, source, 8)
            .Select(item => new ContextualExample(item.Source, item.Target)).ToArray();
        // Takes translation memory entries for this target with a similarity of at least 0.25 to
        // the segment, keeping the best 5 by score. An absent memory list yields an empty array.
        var memory = domain?.TranslationMemory is null ? null : domain.TranslationMemory
            .Where(item => string.Equals(item.TargetLanguage, target, StringComparison.OrdinalIgnoreCase))
            .Select(item => (Entry: item, Score: LexicalTranslationExampleRetriever.Similarity(source, item.Source)))
            .Where(item => item.Score >= 0.25).OrderByDescending(item => item.Score).Take(5)
            .Select(item => new ContextualExample(item.Entry.Source, item.Entry.Target)).ToArray();
        // Without a domain the style falls back to "natural". The hints are built with the same
        // arguments ContextVersion hashes, so a stored version stays tied to the hints actually
        // sent.
        return new("script", source, script.SourceLanguage, target, script.TranslationDomain(domain),
            domain?.TranslationStyle ?? "natural", glossary,
            names, protectedItems, examples, ContextualTranslationPlanner.NearbyScriptContext(script, segment),
            default(DomainTranslationQuality), memory ?? [], false, "", "", "", null, null,
            script.TranslationDetails(domain), true, TranslationCorrections.BuildHints("script",
                script.SourceLanguage, target, script.CorrectionPreferences, script.TranslationDomain(domain)));
    }
}
