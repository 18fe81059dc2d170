/*
 * Finds terminology candidates in a document's sections and returns them ranked, using only the
 * local word lists and rules in this code. Each section's text is split into tokens. Single tokens
 * are classified as codes, acronyms, specialist words or names, and every run of two to four
 * tokens is tested as a phrase. Every hit goes through Add into an Accumulator keyed by the
 * phrase's normalized form, so repeated sightings merge into one candidate. A prose phrase with no
 * other support is held back until it recurs in a second section. At the end each accumulator
 * becomes a candidate scored by the injected scorer, and the list is filtered, sorted and capped.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

/// <summary>
/// Local lexical extractor for Vietnamese and English professional documents. It never calls a remote service.
/// </summary>
public sealed partial class LocalTerminologyCandidateExtractor : ITerminologyCandidateExtractor
{
    /// <summary>
    /// Maximum number of suggestions returned by extraction.
    /// </summary>
    public const int MaximumSuggestions = 100;

    /// <summary>
    /// Matched case-insensitively. These words may not start or end a phrase, do not count toward a
    /// phrase's two content words, and stop a title-cased token from being taken as a name.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "in", "is",
        "it", "of", "on", "or", "that", "the", "then", "this", "to", "was", "were",
        "will", "with", "must", "can", "should", "shall", "has", "have", "had",
        // Vietnamese function words
        "và", "hoặc", "của", "cho", "trong", "được", "các", "một", "những", "này",
        "theo", "tại", "sẽ"
    };

    /// <summary>
    /// Words that are generic in prose. Multi-word candidates may not begin
    /// or end with one of these, nor contain more than one of them.
    /// </summary>
    private static readonly HashSet<string> GenericWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "information", "regulation", "provide", "provided", "perform",
        "performed", "submit", "submitted", "shipment", "handle", "handled",
        "goods", "original", "certificate", "company", "document", "required",
        "attached", "stores", "store", "storing", "submitted",
        // Vietnamese generic filler
        "thông", "tin", "quy", "định", "thực", "hiện", "cung", "cấp", "hàng",
        "hóa", "đã", "cần", "kiểm", "tra", "năm", "nay", "doanh", "thu"
    };

    /// <summary>
    /// Stems of vocabulary that signals specialist terminology
    /// (bills of lading, warehouses, customs declaration). A phrase
    /// containing one of these is accepted without needing repetition.
    /// </summary>
    private static readonly HashSet<string> DomainCues = new(StringComparer.OrdinalIgnoreCase)
    {
        "lading", "warehouse", "bonded", "customs", "clearance", "incoterms",
        "freight", "terminal", "invoice", "consignee", "tariff", "logistics",
        "container", "code", "origin", "packing",
        // Vietnamese specialist stems
        "kho", "ngoại", "quan", "vận", "đơn", "thông", "quan", "hải", "thuế",
        "mã", "hóa", "đơn"
    };

    /// <summary>
    /// Generic multi-word phrases that are never reported as candidates.
    /// </summary>
    private static readonly HashSet<string> GenericPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "thông tin", "quy định", "thực hiện", "cung cấp", "có thể",
        "the information", "the shipment"
    };

    /// <summary>
    /// One scorer instance is handed to every Accumulator, so all candidates from a call are scored
    /// by the same rules.
    /// </summary>
    private readonly ITerminologyCandidateScorer scorer;

    public LocalTerminologyCandidateExtractor(ITerminologyCandidateScorer? scorer = null)
    {
        // With no scorer passed in, LocalTerminologyCandidateScorer below is used.
        this.scorer = scorer ?? new LocalTerminologyCandidateScorer();
    }

    public IReadOnlyList<TerminologyCandidate> Extract(
        DocumentAnalysisSource source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Keys are Normalize output compared ordinally, so "Bill of Lading" and "bill of lading"
        // land in one Accumulator and count as one candidate.
        var found = new Dictionary<string, Accumulator>(StringComparer.Ordinal);

        // First sightings of prose phrases; they are only counted once the
        // same phrase recurs in a different section.
        var seenSurfaces = new Dictionary<string, (string Canonical, DocumentSection Section)>(StringComparer.Ordinal);

        foreach (var section in source.Sections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The token pattern keeps joined forms whole, so "B/L", "HS-8471.30" and "e.g" are
            // each a single token.
            var tokens = TokenPattern().Matches(section.Text).Cast<Match>().ToArray();
            for (var index = 0; index < tokens.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var surface = tokens[index].Value;
                // Only the first matching single-token branch runs, so order matters: "HS-8471"
                // also passes IsAcronym, but it is recorded as a code at 0.88.
                if (IsCode(surface))
                {
                    Add(surface, TerminologyCandidateType.RecognitionVocabulary, 0.88, section, ref found);
                }
                else if (IsAcronym(surface))
                {
                    Add(surface, TerminologyCandidateType.RecognitionVocabulary, 0.82, section, ref found);
                }
                else if (DomainCues.Contains(surface) && GenericWords.Contains(surface) is false && surface.Length > 4)
                {
                    // Single content words are only worth flagging when
                    // they are unambiguous specialist vocabulary. Short
                    // words and generic ones (GenericWords) are excluded
                    // even when a domain cue is present.
                    Add(surface, TerminologyCandidateType.Terminology, 0.65, section, ref found);
                }
                else if (LooksLikeName(surface) && GenericWords.Contains(surface) is false && StopWords.Contains(surface) is false)
                {
                    // Names get a base of 0.61, just above the 0.60 cut at the end, so a name seen
                    // once in one section still survives.
                    Add(surface, TerminologyCandidateType.ProperName, 0.61, section, ref found);
                }

                // Phrase windows are tried at every index, whatever the single-token branch did.
                // For example, index 3 of 5 tokens tries only size 2, because size 3 would pass
                // the last token.
                for (var size = 2; size <= 4 && index + size <= tokens.Length; size++)
                {
                    var words = new string[size];
                    for (var offset = 0; offset < size; offset++)
                    {
                        words[offset] = tokens[index + offset].Value;
                    }

                    // Rejects windows that start or end on a stop or generic word, that hold fewer
                    // than two non-stop words, or that contain a code. For example, "the bonded
                    // warehouse" is rejected, and "bonded warehouse" is tried from the next index.
                    if (StopWords.Contains(words[0]) ||
                        StopWords.Contains(words[^1]) ||
                        GenericWords.Contains(words[0]) ||
                        GenericWords.Contains(words[^1]) ||
                        words.Count(word => StopWords.Contains(word) is false) < 2 ||
                        words.Any(IsCode))
                    {
                        continue;
                    }

                    var surfacePhrase = string.Join(' ', words);
                    if (GenericPhrases.Contains(surfacePhrase))
                    {
                        continue;
                    }

                    // Any of three routes admits a phrase: a domain cue word; a Title Case unit of
                    // at least two title words with only stop words between them, such as "Bill of
                    // Lading"; or a run of words that are all distinctive. At most one generic
                    // word is allowed either way.
                    var hasDomainCue = words.Any(DomainCues.Contains);
                    var titleCaseCount = words.Count(IsTitleWord);
                    var isTitleCaseUnit = titleCaseCount >= 2 && words.All(word => IsTitleWord(word) || StopWords.Contains(word));
                    var isAllDistinctive = words.All(IsDistinctiveWord);
                    if ((hasDomainCue || isTitleCaseUnit || isAllDistinctive) &&
                        words.Count(word => GenericWords.Contains(word)) <= 1)
                    {
                        // Prose phrases without a domain cue and without a
                        // Title Case multi-word unit need repetition; a
                        // hapax prose co-occurrence is mostly noise.
                        if (hasDomainCue is false && isTitleCaseUnit is false)
                        {
                            // The same normalized key is used in seenSurfaces and found, so a
                            // pending phrase and a counted phrase never diverge.
                            var normalizedPhrase = Normalize(surfacePhrase);
                            // Once a phrase has been promoted, every later sighting is counted,
                            // even one in a section it already appeared in.
                            if (found.ContainsKey(normalizedPhrase))
                            {
                                // Count only genuinely distinct recurrences.
                                Add(surfacePhrase, TerminologyCandidateType.Terminology, 0.56, section, ref found);
                            }
                            else if (seenSurfaces.TryGetValue(normalizedPhrase, out var prior))
                            {
                                // A repeat within the same section leaves the first sighting
                                // pending and counts nothing.
                                if (prior.Section.Id != section.Id)
                                {
                                    // The repetition spans two distinct
                                    // sections; count the first sighting
                                    // retroactively and this one, once.
                                    Add(prior.Canonical, TerminologyCandidateType.Terminology, 0.56, prior.Section, ref found);
                                    Add(surfacePhrase, TerminologyCandidateType.Terminology, 0.56, section, ref found);
                                    // Removing the pending entry sends later sightings through the
                                    // found branch instead of promoting the phrase twice.
                                    seenSurfaces.Remove(normalizedPhrase);
                                }
                            }
                            else
                            {
                                // The first sighting keeps its own surface and section, so it can
                                // be credited to that section if the phrase is promoted later.
                                seenSurfaces.Add(normalizedPhrase, (surfacePhrase, section));
                            }

                            continue;
                        }

                        // A three- or four-word phrase with a domain cue gets 0.78. A two-word cue
                        // phrase gets 0.73, and a Title Case unit without a cue gets 0.70.
                        var score = hasDomainCue ? 0.73 : 0.70;
                        if (size >= 3 && hasDomainCue)
                        {
                            score += 0.05;
                        }

                        Add(surfacePhrase, TerminologyCandidateType.Terminology, score, section, ref found);
                    }
                }
            }
        }

        // The 0.60 cut is applied to the scorer's output, not the base score. A promoted prose
        // phrase at 0.56 seen in two sections gets 0.56 + 0.045 + 0.04 = 0.645 and is kept. Ties
        // are broken by occurrence count, then by surface text ignoring case.
        return found.Values
            .Select(item => item.ToCandidate())
            .Where(item => item.ConfidenceScore >= 0.60)
            .OrderByDescending(item => item.ConfidenceScore)
            .ThenByDescending(item => item.OccurrenceCount)
            .ThenBy(item => item.SurfaceText, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumSuggestions)
            .ToArray();
    }

    /// <summary>
    /// Matches letter or digit runs that may be joined by a period, hyphen, slash, straight
    /// apostrophe or curly apostrophe. Whitespace and all other punctuation split tokens.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:[.\-/'’][\p{L}\p{N}]+)*", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    private static bool IsCode(string token)
    {
        // A code needs at least one digit, at least one letter and a hyphen, period or slash, and
        // is at most 32 characters long. "ISO-9001" qualifies, but "2024" and "A4" do not.
        return token.Any(char.IsDigit) && token.Any(char.IsLetter) && (token.Contains('-') || token.Contains('.') || token.Contains('/')) && token.Length <= 32;
    }

    private static bool IsAcronym(string token)
    {
        var length = token.Length;
        // Non-letters are ignored by the upper-case test, so "B/L" and "CO2X" count as acronyms,
        // while a single-letter token does not.
        return length is >= 2 and <= 16 &&
               token.Count(char.IsLetter) >= 2 &&
               token.Where(char.IsLetter).All(char.IsUpper) &&
               GenericWords.Contains(token) is false;
    }

    private static bool IsTitleWord(string word)
    {
        // At least three characters, an upper-case first character and a lower-case letter
        // somewhere after it. "Lading" qualifies, but "ISO" and "Ab" do not.
        return word.Length >= 3 && char.IsUpper(word[0]) && word.Skip(1).Any(char.IsLower) && GenericWords.Contains(word) is false;
    }

    private static bool LooksLikeName(string word)
    {
        // A name-cased word of at least 4 characters.
        return IsTitleWord(word) && word.Length >= 4;
    }

    private static bool IsDistinctiveWord(string word)
    {
        // Tokens with digits, apostrophes or joiners are never distinctive, because every
        // character must be a letter.
        if (word.All(char.IsLetter) is false || StopWords.Contains(word) || GenericWords.Contains(word))
        {
            return false;
        }

        // Distinctive = a word length of >= 5, or a shorter word of at
        // least 2 letters containing a non-ASCII character.
        return word.Length >= 5 || (word.Length >= 2 && word.Any(ch => ch > 127));
    }

    private static string Normalize(string value)
    {
        // NFKC folds compatibility forms first, then runs of whitespace become one space, the ends
        // are trimmed, and the result is lower-cased with invariant rules.
        return Regex.Replace(value.Normalize(NormalizationForm.FormKC), "\\s+", " ").Trim().ToLowerInvariant();
    }

    private void Add(
        string surface,
        TerminologyCandidateType type,
        double baseScore,
        DocumentSection section,
        ref Dictionary<string, Accumulator> found)
    {
        var normalized = Normalize(surface);
        // Drops normalized keys shorter than two characters, and generic phrases that reach here
        // through the single-token branches.
        if (normalized.Length < 2 || GenericPhrases.Contains(normalized))
        {
            return;
        }

        if (found.TryGetValue(normalized, out var accumulator) is false)
        {
            // The constructor seeds type and score, and the Add call below then records the first
            // occurrence as well.
            accumulator = new Accumulator(normalized, surface, type, baseScore, scorer);
            found.Add(normalized, accumulator);
        }

        accumulator.Add(surface, type, baseScore, section);
    }

    /// <summary>
    /// Collects evidence for one normalized key: occurrence count, distinct sections and pages, raw
    /// surface variants, whether it appears in a heading, and up to three context samples. The
    /// best-scoring surface and type seen so far are also kept.
    /// </summary>
    private sealed class Accumulator
    {
        private readonly string normalized;
        private readonly ITerminologyCandidateScorer scorer;
        private string surface;
        private TerminologyCandidateType type;
        private double baseScore;
        private int occurrences;
        private readonly HashSet<string> sections;
        private readonly HashSet<int> pages;
        private readonly HashSet<string> variants;
        private readonly List<TerminologyContextSample> contexts;
        private bool inHeading;

        public Accumulator(string normalized, string firstSurface, TerminologyCandidateType initialType, double initialScore, ITerminologyCandidateScorer scorer)
        {
            this.normalized = normalized;
            this.scorer = scorer;
            surface = firstSurface;
            type = initialType;
            baseScore = initialScore;
            sections = new HashSet<string>(StringComparer.Ordinal);
            pages = [];
            variants = new HashSet<string>(StringComparer.Ordinal);
            contexts = [];
        }

        public void Add(string variant, TerminologyCandidateType candidateType, double score, DocumentSection section)
        {
            occurrences += 1;
            variants.Add(variant);
            sections.Add(section.Id);
            if (section.PageNumber is { } page)
            {
                pages.Add(page);
            }

            // Only a strictly higher score replaces the surface and type, so on a tie the earlier
            // sighting wins.
            if (score > baseScore)
            {
                baseScore = score;
                type = candidateType;
                surface = variant;
            }

            // Once any sighting's variant appears in its section heading, the flag stays set for
            // good.
            inHeading |= section.Heading?.Contains(variant, StringComparison.OrdinalIgnoreCase) == true;

            // Collect at most 3 bounded samples from distinct sections.
            if (contexts.Count < 3 && contexts.All(item => item.SectionId != section.Id))
            {
                var contextText = section.OriginalText.Trim();
                var matchIndex = contextText.IndexOf(variant, StringComparison.OrdinalIgnoreCase);
                // The variant comes from the section's Text but is searched in OriginalText. When
                // it is not found there, a long text falls back to its first 220 characters.
                if (matchIndex >= 0 && contextText.Length > 220)
                {
                    // Keep a 220-char window starting up to 80 chars before
                    // the match, with ellipses where text was cut.
                    var start = Math.Max(0, matchIndex - 80);
                    contextText = (start > 0 ? "…" : "") +
                                  contextText.Substring(start, Math.Min(220, contextText.Length - start)) +
                                  (start + 220 < section.OriginalText.Length ? "…" : "");
                }
                else if (contextText.Length > 220)
                {
                    contextText = contextText[..220] + "…";
                }

                contexts.Add(new TerminologyContextSample(section.Id, section.PageNumber, contextText));
            }
        }

        public TerminologyCandidate ToCandidate()
        {
            // The identifier is the first 16 hex digits of the SHA-256 hash of the normalized
            // UTF-8 text, lower-cased, so the same key gives the same identifier on every run.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16].ToLowerInvariant();
            var confidence = scorer.Score(new TerminologyScoreEvidence(baseScore, occurrences, sections.Count, inHeading));
            return new TerminologyCandidate(
                fingerprint,
                surface,
                normalized,
                type,
                occurrences,
                confidence,
                SuggestedTranslation: null,
                SuggestedCanonicalForm: type == default ? null : surface,
                contexts.ToArray(),
                pages.Order().ToArray(),
                variants.Order(StringComparer.Ordinal).ToArray());
        }
    }
}

public sealed class LocalTerminologyCandidateScorer : ITerminologyCandidateScorer
{
    public double Score(TerminologyScoreEvidence evidence)
    {
        // The occurrence bonus is 0.045 × log2(count), capped at 0.12, which it reaches at seven
        // occurrences. An acronym at 0.82 seen four times in three sections with a heading hit
        // gives 0.82 + 0.09 + 0.04 + 0.06 = 1.01, capped at 0.99.
        return Math.Min(0.99, evidence.PatternScore +
                              Math.Min(0.12, Math.Log2(Math.Max(1, evidence.OccurrenceCount)) * 0.045) +
                              (evidence.DistinctSectionCount > 1 ? 0.04 : 0) +
                              (evidence.AppearsInHeading ? 0.06 : 0));
    }
}
