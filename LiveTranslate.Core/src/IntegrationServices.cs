/*
 * Declares service contracts for script embedding, terminology scoring and extraction, context
 * detection, document and script parsing, script translation preparation and transcript export,
 * with no implementations of their own.
 */
namespace LiveTranslate.Core;

public interface IScriptEmbeddingProvider
{
    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken);
}
public interface ITerminologyCandidateScorer
{
    double Score(TerminologyScoreEvidence evidence);
}
public interface IContextDetectionService
{
    Task PrepareAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The nullable result lets an observation produce no candidate, and the caller passes the
    /// active identifier with every observed text.
    /// </summary>
    Task<ContextDetectionCandidate?> ObserveAsync(string sourceText, Guid activeId, CancellationToken cancellationToken);
}
public interface ITerminologyCandidateExtractor
{
    IReadOnlyList<TerminologyCandidate> Extract(DocumentAnalysisSource source, CancellationToken cancellationToken = default);
}
public interface IDocumentTextExtractor
{
    Task<DocumentAnalysisSource> ExtractAsync(Stream input, string fileName, CancellationToken cancellationToken = default);
}
public interface IScriptParser
{
    Task<ScriptParseResult> ParseAsync(Stream input, string fileName, CancellationToken cancellationToken = default);
}
public interface IScriptSemanticSimilarity { double Similarity(string spokenText, ScriptSegment segment); }
public interface IScriptTranslationPreparationService
{
    /// <summary>
    /// Besides cancellation, a caller can pass an optional progress callback and an optional
    /// checkpoint function that receives a profile and returns a task to await, and the prepared
    /// profile comes back as the result.
    /// </summary>
    Task<ScriptTranslationProfile> PrepareAsync(ScriptTranslationProfile script, DomainTranslationProfile domain, IContextualTranslationProvider translator, bool regenerateAi,
        Action<ScriptPreparationProgress>? progress, CancellationToken cancellationToken, Func<ScriptTranslationProfile, Task>? checkpoint = null);
}
public interface ITranscriptExportDestination
{
    /// <summary>
    /// The boolean result reports the outcome apart from any exception, so a caller has to check it
    /// as well.
    /// </summary>
    Task<bool> SaveAsync(TranscriptExportDocument document, TranscriptExportFormat format, CancellationToken cancellationToken);
}
