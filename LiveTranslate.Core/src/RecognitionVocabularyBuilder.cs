using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

/// <summary>
/// Builds a deduplicated, length-capped list of recognizer hint words, filled in priority order
/// until the budget runs out.
/// </summary>
public static class RecognitionVocabularyBuilder
{
    public static IReadOnlyList<string> Build(
        IEnumerable<DomainTranslationProfile> profiles,
        int maxItems,
        int maxItemLength,
        ScriptTranslationProfile? script = null,
        bool safeContextHints = false,
        bool includeScriptWords = true,
        IEnumerable<string>? correctionVocabulary = null)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        // A zero or negative cap means no hints at all rather than an error.
        if (maxItems <= 0 || maxItemLength <= 0)
            return [];

        var profileArray = profiles.ToArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Initial capacity is bounded at 128 so a very large maxItems does not preallocate a huge
        // list.
        var result = new List<string>(Math.Min(maxItems, 128));
        Add(profileArray.SelectMany(profile => profile.CustomVocabulary));
        Add(profileArray.SelectMany(profile => profile.ProperNames.Select(name => name.Name)));
        // DoNotTranslate covers product names, channel names, and other proper nouns
        // the user explicitly marked as verbatim — they are high-precision hints for
        // the recognizer even without a per-entry domain tag.
        Add(profileArray.SelectMany(profile => profile.DoNotTranslate));
        // Keeps only words with a digit or with letters but no lowercase, e.g. "ABC" or "v2.1",
        // while "Hello" is dropped.
        if (script is not null)
        {
            // A study document knows its own subject: proper nouns and identifiers
            // pinned by source-text pattern, ahead of the translation glossary.
            Add(SourceWords()
                .Where(value => value.Any(char.IsDigit)
                    || (value.Any(char.IsLetter) && !value.Any(char.IsLower))));
        }
        Add(profileArray.SelectMany(profile => profile.Glossary.Select(term => term.Source)));
        Add(correctionVocabulary ?? []);
        // Glossary first, script after. The shared budget is small and first-fit,
        // and script segment text is lowercase interlinear prose that a
        // mixed-case recognizer does nothing with: placed ahead of the glossary
        // it starved the glossary entirely, while the glossary stayed dormant
        // whenever no script was open. The script gets whatever budget remains.
        if (script is not null && includeScriptWords)
            Add(SourceWords());
        return result;

        // Matches tokens of at least three characters that start with a letter or digit, e.g.
        // "a.b" or "x/y-z".
        IEnumerable<string> SourceWords() => script!.Segments.SelectMany(segment =>
            Regex.Matches(segment.SourceText, @"[\p{L}\p{N}][\p{L}\p{N}._/-]{2,}")
                .Select(match => match.Value));

        void Add(IEnumerable<string> entries)
        {
            foreach (var candidate in entries)
            {
                // First-fit: once the cap is reached, every later source is skipped, so earlier
                // Add calls win the budget.
                if (result.Count == maxItems)
                    return;
                var value = candidate?.Trim();
                if (string.IsNullOrWhiteSpace(value) || value.Length > maxItemLength)
                    continue;
                // With context hints on, entries containing angle brackets or line breaks are
                // skipped instead of escaped.
                if (safeContextHints && value.IndexOfAny(['<', '>', '\r', '\n']) >= 0)
                    continue;
                // Comparison ignores case, so the first spelling added is the one kept.
                if (seen.Add(value))
                    result.Add(value);
            }
        }
    }
}
