/*
 * Builds a per-target-language translation plan for one finished source utterance. Each target
 * either reuses a prepared script translation, is marked warn-only, or carries a contextual
 * request for a translator. Build aligns the text against a script once, then for each distinct
 * target gathers matching glossary terms, proper names, preserved terms, retrieved examples,
 * translation-memory examples and script context into that request. ScriptContextFor and
 * NearbyScriptContext cut script text to fixed lengths for context.
 * LexicalTranslationExampleRetriever ranks domain examples by word-set overlap, and Build also
 * uses its public Similarity score to rank translation memory.
 */
namespace LiveTranslate.Core;

/// <summary>
/// The alignment result is stored as returned by the engine, or null when no engine is passed;
/// Targets holds one entry per distinct target language, in first-seen order.
/// </summary>
public sealed record ContextualTranslationPlan(
    string SourceText,
    ScriptAlignmentResult? ScriptAlignment,
    IReadOnlyList<TranslationTargetPlan> Targets
);

/// <summary>
/// maxRelevantExamples is only a fallback for profiles without a high-accuracy example count, and
/// it is clamped to 1–5 where it is used, so the default of 5 is also the ceiling.
/// </summary>
public sealed class ContextualTranslationPlanner(
    ITranslationExampleRetriever examples,
    int maxRelevantExamples = 5
)
{
    private ITranslationExampleRetriever examples = examples;
    private int maxRelevantExamples = maxRelevantExamples;
    public ContextualTranslationPlan Build(
        string sourceText,
        string sourceLanguage,
        IReadOnlyList<string> targetLanguages,
        DomainTranslationProfile? domain,
        ScriptTranslationProfile? script,
        ScriptAlignmentEngine? alignment
    )
    {
        // Input checks run before any alignment: blank source text or an empty target list throws,
        // and a script profile without an alignment engine is rejected unless its Kind is
        // "live-only".
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceText);
        if (targetLanguages.Count == 0)
            throw new System.ArgumentException(
                "Không có ngôn ngữ đích.",
                nameof(targetLanguages)
            );
        if (script is not null && alignment is null && script.Kind != "live-only")
            throw new System.ArgumentException(
                "Thiếu bộ đối chiếu kịch bản.",
                nameof(alignment)
            );
        // Alignment runs once per call, and its route and segment are shared by every target; with
        // no engine the match is null and every target gets a contextual request.
        var match = alignment?.MatchFinal(sourceText);
        var plans = new System.Collections.Generic.List<TranslationTargetPlan>(
            targetLanguages.Count
        );
        // Targets that differ only in case, such as "en" and "EN", produce a single plan, keyed by
        // the first spelling seen.
        foreach (
            var target in targetLanguages.Distinct(
                System.StringComparer.OrdinalIgnoreCase
            )
        )
        {
            // A WarnOnly route yields a plan with neither prepared text nor a request for this
            // target.
            if (match?.Route is ScriptTranslationRoute.WarnOnly)
            {
                plans.Add(new(target, null, null));
                continue;
            }
            // Prepared text is only reused on a Prepared route and only when it is not blank. Any
            // other case falls through to a contextual request.
            if (
                match?.Route is ScriptTranslationRoute.Prepared
                && (match.Segment?.PreparedTranslations.TryGetValue(target, out var prepared) ?? false)
                && !string.IsNullOrWhiteSpace(prepared.Text)
            )
            {
                // A glossary term is picked when it belongs to this target and its source appears
                // anywhere in the text, ignoring case; with no domain the list is empty.
                var preparedTerms = domain?.Glossary.Where(term =>
                    System.String.Equals(term.TargetLanguage, target, System.StringComparison.OrdinalIgnoreCase)
                    && sourceText.Contains(term.Source, System.StringComparison.OrdinalIgnoreCase)
                ).Select(
                    (DomainGlossaryEntry term) => new ContextualTerm(
                        term.Source,
                        term.Target,
                        term.Type
                    )
                ).ToArray() ?? [];
                // The prepared text is validated as if it were the output of a script request
                // whose context is the segment's source text. Only a passing check lets it be used
                // directly; otherwise the loop goes on to build a full request below.
                if (DomainTranslationValidation.Check(
                    new ContextualTranslationRequest(
                        "script",
                        sourceText,
                        sourceLanguage,
                        target,
                        script?.TranslationDomain(domain) ?? domain?.Domain ?? "",
                        domain?.TranslationStyle ?? "natural",
                        preparedTerms,
                        domain?.ProperNames ?? [],
                        domain?.DoNotTranslate ?? [],
                        [],
                        match.Segment.SourceText,
                        domain?.Quality ?? DomainTranslationQuality.Default,
                        DomainDescription: script?.TranslationDetails(domain)
                            ?? domain?.DomainDescription ?? ""
                    ),
                    prepared.Text,
                    domain?.HighAccuracySettings
                ).Passed)
                {
                    plans.Add(new(target, prepared.Text, null));
                    continue;
                }
            }
            // Caps of 100 terms, 40 names and 40 preserved terms bound the request size, and each
            // list keeps the profile's order.
            var matchedTerms = domain?.Glossary.Where(term =>
                System.String.Equals(term.TargetLanguage, target, System.StringComparison.OrdinalIgnoreCase)
                && sourceText.Contains(term.Source, System.StringComparison.OrdinalIgnoreCase)
            ).Take(100).Select(
                (DomainGlossaryEntry term) => new ContextualTerm(
                    term.Source,
                    term.Target,
                    term.Type
                )
            ).ToArray() ?? [];
            var matchedNames = domain?.ProperNames.Where(
                (DomainProperName name) =>
                    ContextualNameMatch.Contains(sourceText, name.Name)
            ).Take(40).ToArray() ?? [];
            // A preserved term also counts when it was found spoken as an identifier in the
            // source, not only when it appears literally.
            var spelledCodes = DomainTranslationValidation.FindDeclaredSpokenIdentifiers(
                sourceText,
                sourceLanguage,
                domain?.DoNotTranslate ?? []
            );
            var matchedPreserve = domain?.DoNotTranslate.Where(
                term =>
                    sourceText.Contains(term, System.StringComparison.OrdinalIgnoreCase)
                    || spelledCodes.Contains(term)
            ).Take(40).ToArray() ?? [];
            // Retrieved and memory examples are fetched only for script translations or
            // high-accuracy domains; otherwise both lists stay empty.
            var retrieveExamples = script is not null
                || domain?.Quality == DomainTranslationQuality.HighAccuracy;
            // The example count comes from the high-accuracy settings, else from the constructor
            // value, clamped to 1–5: a setting of 8 asks for 5, and a setting of 0 asks for 1.
            var related = domain is null || !retrieveExamples
                ? []
                : this.examples.Retrieve(
                    domain,
                    target,
                    sourceText,
                    Math.Clamp(
                        domain.HighAccuracySettings?.MaxRelevantExamples
                            ?? this.maxRelevantExamples,
                        1,
                        5
                    )
                ).Select(
                    (DomainTranslationExample example) => new ContextualExample(
                        example.Source,
                        example.Target
                    )
                ).ToArray();
            // Memory items for this target are scored by word-set similarity and kept at 0.25 or
            // more, best first, at most five. For example, one shared word between two four-word
            // texts scores 2·1/8 = 0.25 and is kept.
            var memoryExamples = retrieveExamples
                ? domain?.TranslationMemory?.Where(
                    item => System.String.Equals(
                        item.TargetLanguage,
                        target,
                        System.StringComparison.OrdinalIgnoreCase
                    )
                ).Select(
                    item => new
                    {
                        Item = item,
                        Score = LexicalTranslationExampleRetriever.Similarity(
                            sourceText,
                            item.Source
                        )
                    }
                ).Where(item => item.Score >= 0.25).OrderByDescending(
                    item => item.Score
                ).Take(5).Select(
                    item => new ContextualExample(
                        item.Item.Source,
                        item.Item.Target
                    )
                ).ToArray() ?? []
                : [];
            var context = script is null
                ? ""
                : ScriptContextFor(script, match);
            // The unnamed flag is true only when there is no script and a default-quality domain
            // has a glossary entry for this target, any proper name or any preserved term.
            // Correction hints use the script's preferences when a script is present, else the
            // domain's.
            plans.Add(
                new(
                    target,
                    null,
                    new ContextualTranslationRequest(
                        script is null ? "domain" : "script",
                        sourceText,
                        sourceLanguage,
                        target,
                        script?.TranslationDomain(domain) ?? domain?.Domain ?? "",
                        domain?.TranslationStyle ?? "natural",
                        matchedTerms,
                        matchedNames,
                        matchedPreserve,
                        related,
                        context,
                        domain?.Quality ?? DomainTranslationQuality.Default,
                        memoryExamples,
                        script is null
                            && domain is
                            {
                                Quality: DomainTranslationQuality.Default
                            }
                            && (
                                domain.Glossary.Any(item => System.String.Equals(
                                    item.TargetLanguage,
                                    target,
                                    System.StringComparison.OrdinalIgnoreCase
                                ))
                                || domain.ProperNames.Count > 0
                                || domain.DoNotTranslate.Count > 0
                            ),
                        ProfileId: domain?.Id,
                        DomainDescription: script?.TranslationDetails(domain)
                            ?? domain?.DomainDescription ?? "",
                        CorrectionHints: TranslationCorrections.BuildHints(
                            script is null ? "domain" : "script",
                            sourceLanguage,
                            target,
                            script is null
                                ? domain?.CorrectionPreferences
                                : script.CorrectionPreferences,
                            script?.TranslationDomain(domain) ?? domain?.Domain ?? "Chung"
                        )
                    )
                )
            );
        }
        return new(sourceText, match, plans);
    }

    private static string ScriptContextFor(
        ScriptTranslationProfile script,
        ScriptAlignmentResult? match
    )
    {
        // No segment, LiveOffScript or WarnOnly means no script context.
        if (
            match?.Segment is not { } segment
            || match.Route is ScriptTranslationRoute.LiveOffScript
                or ScriptTranslationRoute.WarnOnly
        )
            return "";
        // Off-script contextual routes and single-segment scripts get the matched segment alone,
        // cut to its first 2,000 characters; other matches get their neighbouring segments as
        // well.
        if (
            match.Route is ScriptTranslationRoute.LiveOffScriptContextual
            || script.Segments.Count == 1
        )
            return segment.SourceText[
                ..Math.Min(segment.SourceText.Length, 2_000)
            ];
        return NearbyScriptContext(script, segment);
    }

    /// <summary>
    /// Finds the segment by Id with a linear scan; the current line uses the text of the passed
    /// segment, while the neighbours come from the script list.
    /// </summary>
    internal static string NearbyScriptContext(
        ScriptTranslationProfile script,
        ScriptSegment current
    )
    {
        var index = -1;
        for (var item = 0; item < script.Segments.Count; item++)
            if (script.Segments[item].Id == current.Id)
            {
                index = item;
                break;
            }
        // A segment missing from the list falls back to its own text, cut to 2,000 characters and
        // with no labels.
        if (index < 0)
            return current.SourceText[
                ..Math.Min(current.SourceText.Length, 2_000)
            ];
        // Up to three labelled lines are joined with newlines: the previous segment up to 350
        // characters, the current up to 1,200 and the next up to 350. For the first of three
        // segments, only the current and next lines appear.
        var parts = new System.Collections.Generic.List<string>(3);
        if (index > 0)
            parts.Add(
                "Trước: " + Shorten(script.Segments[index - 1].SourceText, 350)
            );
        parts.Add("Hiện tại: " + Shorten(current.SourceText, 1_200));
        if (index + 1 < script.Segments.Count)
            parts.Add(
                "Sau: " + Shorten(script.Segments[index + 1].SourceText, 350)
            );
        return string.Join('\n', parts);
    }

    /// <summary>
    /// Keeps a plain prefix with no marker; text shorter than the limit is returned whole.
    /// </summary>
    private static string Shorten(string text, int maxLength) =>
        text[..Math.Min(text.Length, maxLength)];
}

/// <summary>
/// Ranks a profile's examples for one target language by how many words they share with the source
/// text.
/// </summary>
public sealed class LexicalTranslationExampleRetriever : ITranslationExampleRetriever
{
    public IReadOnlyList<DomainTranslationExample> Retrieve(
        DomainTranslationProfile profile,
        string targetLanguage,
        string sourceText,
        int maximumCount
    )
    {
        // A zero or negative count returns an empty list before any scoring.
        if (maximumCount <= 0)
            return [];
        var query = Words(sourceText);
        // Examples that share no words score 0 and are dropped. The rest are sorted by score,
        // highest first, with ties keeping profile order because LINQ ordering is stable, and cut
        // to maximumCount.
        return [
            .. profile.Examples.Where(
                    (DomainTranslationExample example) =>
                        System.String.Equals(
                            example.TargetLanguage,
                            targetLanguage,
                            System.StringComparison.OrdinalIgnoreCase
                        )
                )
                .Select(
                    example => new
                    {
                        example,
                        score = Similarity(query, Words(example.Source))
                    }
                )
                .Where(item => item.score > 0)
                .OrderByDescending(item => item.score)
                .Take(maximumCount)
                .Select(item => item.example),
        ];
    }

    /// <summary>
    /// Splits on spaces, tabs, line breaks and common punctuation, then upper-cases each word.
    /// Because the result is a set, repeated words count once, so "Hello, hello world." gives two
    /// words.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Words(string text) =>
        text.Split(
                [' ', '\t', '\r', '\n', '.', ',', '!', '?', ':', ';'],
                System.StringSplitOptions.RemoveEmptyEntries
            )
            .Select(word => word.ToUpperInvariant())
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Dice coefficient: twice the number of shared words over the summed set sizes, from 0 to 1.
    /// For {A,B,C} and {B,C,D,E} the score is 2·2/7 ≈ 0.57. An empty set scores 0, which also
    /// avoids dividing by zero.
    /// </summary>
    private static double Similarity(
        System.Collections.Generic.HashSet<string> first,
        System.Collections.Generic.HashSet<string> second
    ) =>
        first.Count == 0 || second.Count == 0
            ? 0
            : 2.0 * first.Count(second.Contains) / (first.Count + second.Count);

    /// <summary>
    /// Public entry that the planner uses to score translation-memory items with the same word
    /// splitting as example retrieval.
    /// </summary>
    public static double Similarity(string sourceText, string candidate) =>
        Similarity(Words(sourceText), Words(candidate));
}
