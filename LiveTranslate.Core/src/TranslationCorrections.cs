/*
 * Merges a packaged catalog of default translation corrections with a user's stored preferences
 * and turns the result into prompt hints and recognition vocabulary for a language pair and
 * domain. Resolve is the hub: Validate, BuildHints and BuildRecognitionVocabulary all work from
 * its output, and Save merges an edit with earlier choices before validating them. Language tags
 * are reduced to a scope before comparison, so regional and script variants of Chinese match as
 * Simplified or Traditional. Every enabled rule set is held to a combined character budget, with
 * separators counted. TranslationModes and TranslationModeCapabilities decide which modes,
 * providers and audio sources are accepted.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace LiveTranslate.Core;

public static class TranslationCorrections
{
    /// <summary>
    /// Limit on preference ids that are not catalog defaults. Validate also allows this many plus
    /// one entry per default in total.
    /// </summary>
    private const int MaximumUserPreferences = 128;

    public const int MaximumGuidanceLength = 600;
    /// <summary>
    /// Budget for all active guidance in one scope, counting one character per newline separator
    /// that BuildHints adds between rules.
    /// </summary>
    public const int MaximumCombinedGuidanceLength = 1400;
    /// <summary>
    /// Reads the embedded JSON catalog and throws InvalidDataException if the resource is absent,
    /// parses to null, is empty, or repeats an Id. Defaults depends on this, so a bad catalog fails
    /// when the class is first used.
    /// </summary>
    private static IReadOnlyList<TranslationCorrectionDefinition> LoadDefaults()
    {
        using var stream = typeof(TranslationCorrections).Assembly
            .GetManifestResourceStream("LiveTranslate.Corrections.json")
            ?? throw new InvalidDataException("Thiếu danh mục hiệu chỉnh đóng gói.");
        var values = JsonSerializer.Deserialize<TranslationCorrectionDefinition[]>(stream)
            ?? throw new InvalidDataException("Danh mục hiệu chỉnh không hợp lệ.");
        if (values.Length == 0 || values.Select(row => row.Id).Distinct().Count() != values.Length)
        {
            throw new InvalidDataException("Danh mục hiệu chỉnh bị trùng hoặc trống.");
        }
        return Array.AsReadOnly(values);
    }
    public static IReadOnlyList<TranslationCorrectionDefinition> Defaults { get; } = LoadDefaults();

    public static bool Applies(
        string source,
        string target,
        string domain,
        string ruleSource,
        string ruleTarget,
        string ruleDomain) =>
        LanguageScope(source).Equals(LanguageScope(ruleSource), StringComparison.OrdinalIgnoreCase)
        && LanguageScope(target).Equals(LanguageScope(ruleTarget), StringComparison.OrdinalIgnoreCase)
        && (ruleDomain == "*"
            || NormalizeDomain(domain) == NormalizeDomain(ruleDomain));

    /// <summary>
    /// Reduces a language tag to the part rules compare on. For example "en-US" gives "en", "zh_TW"
    /// gives "zh-Hant", "zh-cmn-Hans-CN" drops "cmn" and gives "zh-Hans", "zh-yue-HK" is kept
    /// whole, and a bare "zh" gives "zh-Hans".
    /// </summary>
    private static string LanguageScope(string value)
    {
        var tags = value.Trim().Replace('_', '-')
            .Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (tags.Length == 0) return "";
        if (!tags[0].Equals("zh", StringComparison.OrdinalIgnoreCase)
            && !tags[0].Equals("cmn", StringComparison.OrdinalIgnoreCase))
        {
            return tags[0];
        }

        var rest = tags.Skip(1).ToArray();
        var writtenLanguage = rest.FirstOrDefault();
        // A three-letter second subtag names a spoken variety. Only "cmn" is treated as plain
        // Chinese; any other keeps the full tag, so it matches only an identical scope.
        if (writtenLanguage is { Length: 3 } && writtenLanguage.All(char.IsLetter))
        {
            if (!writtenLanguage.Equals("cmn", StringComparison.OrdinalIgnoreCase))
            {
                return string.Join('-', tags);
            }
            rest = rest.Skip(1).ToArray();
        }
        var script = rest.FirstOrDefault(tag => tag.Length == 4 && tag.All(char.IsLetter));
        if (script != null)
        {
            return "zh-" + script;
        }
        if (rest.Any(tag =>
            tag.Equals("TW", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("HK", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("MO", StringComparison.OrdinalIgnoreCase)))
        {
            return "zh-Hant";
        }
        if (rest.Length == 0
            || rest.All(tag =>
                tag.Equals("CN", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("SG", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("MY", StringComparison.OrdinalIgnoreCase)))
        {
            return "zh-Hans";
        }
        return "zh-" + string.Join('-', rest);
    }

    /// <summary>
    /// Lowercases and trims the domain and folds the bilingual logistics label into "logistics", so
    /// either spelling matches the other.
    /// </summary>
    private static string NormalizeDomain(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized == "logistics / xuất nhập khẩu" || normalized == "logistics"
            ? "logistics" : normalized;
    }

    /// <summary>
    /// Builds one entry per catalog default, in catalog order. A stored entry with the same Id, the
    /// last one if repeated, supplies Enabled and may supply Guidance, while Title, languages and
    /// Domain always come from the catalog. Stored "custom-" entries are then appended unchanged,
    /// and other unknown ids are dropped. A null or empty list yields the catalog defaults alone.
    /// </summary>
    public static IReadOnlyList<TranslationCorrectionPreference> Resolve(
        IReadOnlyList<TranslationCorrectionPreference>? preferences)
    {
        var resolved = Defaults
            .Select(definition => preferences?.LastOrDefault(p => p.Id == definition.Id)
                is { } stored
                    ? stored with
                    {
                        Guidance = stored.Guidance ?? definition.Guidance,
                        Title = definition.Title,
                        SourceLanguage = definition.SourceLanguage,
                        TargetLanguage = definition.TargetLanguage,
                        Domain = definition.Domain
                    }
                    : new TranslationCorrectionPreference(
                        definition.Id,
                        definition.DefaultEnabled,
                        definition.Guidance,
                        definition.Title,
                        definition.SourceLanguage,
                        definition.TargetLanguage,
                        definition.Domain))
            .Concat((preferences ?? Array.Empty<TranslationCorrectionPreference>())
                .Where(p => p.Id.StartsWith("custom-", StringComparison.Ordinal)))
            .ToArray();
        // Existing durable profiles predate the conversational-opening policy,
        // so seed its enabled default without changing subsequent user choices.
        if (preferences is { Count: > 0 }
            && !preferences.Any(p => p.Id == "opening-transition"))
        {
            const string openingId = "opening-transition";
            // The budget here counts every enabled non-"Y tế" default regardless of language pair.
            // Only when it exceeds the limit is the newly seeded opening rule turned off.
            var combinedBeforeOpening = CombinedLength(resolved.Where(rule =>
                Defaults.Any(definition =>
                    definition.Id == rule.Id
                    && definition.Domain != "Y tế")));
            if (combinedBeforeOpening > MaximumCombinedGuidanceLength)
            {
                var openingIndex = Array.FindIndex(resolved, p => p.Id == openingId);
                resolved[openingIndex] = resolved[openingIndex] with { Enabled = false };
            }
        }
        // Existing durable profiles predate the resolver's combined budget
        // validation. Add a newly enabled default only while the shared
        // provider-hint invariant holds; never silently add healthcare wording.
        if (preferences is { Count: > 0 })
        {
            var existing = preferences.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            // Runs once per distinct language pair among the "Y tế" defaults, measuring all rules
            // that would apply to a "Y tế" request in that pair.
            foreach (var scope in Defaults
                .Where(d => d.Domain == "Y tế")
                .Select(d => (d.SourceLanguage, d.TargetLanguage))
                .Distinct())
            {
                var activeForScope = resolved.Where(p => Applies(scope.SourceLanguage, scope.TargetLanguage, "Y tế",
                    p.SourceLanguage ?? "vi", p.TargetLanguage ?? "en", p.Domain ?? "*")).ToArray();
                // Walks from the end and turns off "Y tế" defaults the user never stored until the
                // scope fits the budget. Entries the user already has an opinion on are never
                // changed. activeForScope is refreshed after each change so the loop condition
                // sees the reduced total.
                for (var index = resolved.Length - 1; index >= 0
                    && CombinedLength(activeForScope) > MaximumCombinedGuidanceLength; index--)
                {
                    var rule = resolved[index];
                    if (existing.Contains(rule.Id)
                        || !Defaults.Any(d => d.Id == rule.Id && d.Domain == "Y tế")
                        || !activeForScope.Any(p => p.Id == rule.Id)) continue;
                    resolved[index] = rule with { Enabled = false };
                    activeForScope = activeForScope.Select(p => p.Id == rule.Id ? resolved[index] : p).ToArray();
                }
            }
        }
        return resolved;
    }

    /// <summary>
    /// Adds the trimmed lengths of enabled, non-blank guidance plus one per separator. For example,
    /// guidance of 2 and 5 characters gives 2 + 5 + 1 = 8.
    /// </summary>
    private static int CombinedLength(IEnumerable<TranslationCorrectionPreference> preferences)
    {
        var active = preferences.Where(p => p.Enabled
            && !string.IsNullOrWhiteSpace(p.Guidance)).ToArray();
        return active.Sum(p => p.Guidance!.Trim().Length) + Math.Max(0, active.Length - 1);
    }

    public static string BuildHints(
        string mode,
        string sourceLanguage,
        string targetLanguage,
        IReadOnlyList<TranslationCorrectionPreference>? preferences,
        string domain = "Chung")
    {
        // Only Domain and Script modes produce hints. Quick, DomainHighAccuracy and unknown modes
        // get an empty string before any validation.
        if (mode != TranslationModes.Domain && mode != TranslationModes.Script) return "";
        Validate(preferences);
        // Rules missing a language or domain default to "vi", "en" and "*", the same fallbacks
        // Resolve and Validate use, so the budget check covers exactly what is emitted here.
        return string.Join("\n", Resolve(preferences)
            .Where(p => p.Enabled
                && !string.IsNullOrWhiteSpace(p.Guidance)
                && Applies(sourceLanguage, targetLanguage, domain,
                    p.SourceLanguage ?? "vi", p.TargetLanguage ?? "en", p.Domain ?? "*"))
            .Select(p => p.Guidance!.Trim()));
    }

    public static IReadOnlyList<string> BuildRecognitionVocabulary(
        string mode,
        string sourceLanguage,
        IEnumerable<string> targetLanguages,
        IReadOnlyList<TranslationCorrectionPreference>? preferences,
        string domain = "Chung")
    {
        if (mode != TranslationModes.Domain && mode != TranslationModes.Script) return Array.Empty<string>();
        Validate(preferences);
        // A rule counts if it applies to any one of the target languages. Duplicate targets are
        // collapsed case-insensitively first.
        var targets = targetLanguages.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var enabled = Resolve(preferences)
            .Where(p => p.Enabled
                && targets.Any(target => Applies(sourceLanguage, target, domain,
                    p.SourceLanguage ?? "vi", p.TargetLanguage ?? "en", p.Domain ?? "*")))
            .Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Terms come only from catalog definitions, so custom rules never add vocabulary even when
        // enabled.
        return Defaults
            .Where(d => enabled.Contains(d.Id))
            .SelectMany(d => d.RecognitionVocabulary ?? Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static void Validate(IReadOnlyList<TranslationCorrectionPreference>? preferences)
    {
        if (preferences == null) return;
        // Rejects the whole list if it is oversized, has a null or blank Id, exceeds a field
        // length, has a custom entry missing any field, repeats an Id, or holds too many
        // non-default ids.
        if (preferences.Count > MaximumUserPreferences + Defaults.Count
            || preferences.Any(p => p == null || string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 80
                || p.Guidance?.Length > MaximumGuidanceLength || p.Title?.Length > 120 || p.Domain?.Length > 120
                || p.SourceLanguage?.Length > 32 || p.TargetLanguage?.Length > 32
                || (p.Id.StartsWith("custom-", StringComparison.Ordinal)
                    && (string.IsNullOrWhiteSpace(p.Title)
                        || string.IsNullOrWhiteSpace(p.Guidance)
                        || string.IsNullOrWhiteSpace(p.SourceLanguage)
                        || string.IsNullOrWhiteSpace(p.TargetLanguage)
                        || string.IsNullOrWhiteSpace(p.Domain))))
            || preferences.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != preferences.Count
            || preferences.Count(p => Defaults.All(d => d.Id != p.Id)) > MaximumUserPreferences)
        {
            throw new InvalidDataException("Các mục hiệu chỉnh bản dịch không hợp lệ.");
        }
        // Validation runs on the resolved list, so defaults that Resolve switched off do not
        // count. Each rule's own scope is used as a sample request, with "*" treated as "Chung",
        // and the enabled rules applying there must fit the budget.
        var rules = Resolve(preferences);
        if (rules.Any(rule => CombinedLength(rules.Where(candidate => Applies(
            rule.SourceLanguage ?? "vi", rule.TargetLanguage ?? "en", rule.Domain == "*" ? "Chung" : rule.Domain ?? "Chung",
            candidate.SourceLanguage ?? "vi", candidate.TargetLanguage ?? "en", candidate.Domain ?? "*"))) > MaximumCombinedGuidanceLength))
            throw new InvalidDataException($"Tổng hướng dẫn hiệu chỉnh đang bật không được vượt quá {MaximumCombinedGuidanceLength} ký tự. Hãy rút gọn hoặc bỏ chọn một mục.");
    }

    public static IReadOnlyList<TranslationCorrectionPreference> Save(
        IReadOnlyList<TranslationCorrectionPreference> edited,
        IReadOnlyList<TranslationCorrectionPreference>? previous)
    {
        // Entries in edited win. Earlier non-custom choices are kept unless edited replaces them,
        // while earlier custom entries survive only if edited includes them, so omitting a custom
        // entry from edited deletes it.
        var merged = edited.Concat((previous ?? Array.Empty<TranslationCorrectionPreference>())
            .Where(p => !p.Id.StartsWith("custom-", StringComparison.Ordinal)
                && !edited.Any(item => item.Id == p.Id))).ToArray();
        Validate(merged);
        return merged;
    }
}

public sealed record TranslationModeCapabilities(string Mode, bool UsesTranscriptionPipeline)
{
    /// <summary>
    /// Returns null for an unrecognized mode. Quick is the only recognized mode without the
    /// transcription pipeline.
    /// </summary>
    public static TranslationModeCapabilities? ForMode(string mode) => mode switch
    {
        TranslationModes.Quick => new(TranslationModes.Quick, false),
        TranslationModes.Domain => new(TranslationModes.Domain, true),
        TranslationModes.DomainHighAccuracy => new(TranslationModes.DomainHighAccuracy, true),
        TranslationModes.Script => new(TranslationModes.Script, true),
        _ => null
    };

    /// <summary>
    /// Only Google and OpenAI providers are accepted, and only for a recognized mode.
    /// </summary>
    public bool SupportsProvider(AiProvider provider) =>
        TranslationModes.IsValid(Mode) && provider is AiProvider.Google or AiProvider.OpenAI;

    /// <summary>
    /// Accepts the five listed capture kinds for any valid mode and rejects everything else.
    /// </summary>
    public bool SupportsSource(AudioInputSourceType source) =>
        TranslationModes.IsValid(Mode)
        && source is AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice
            or AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.SystemLoopback or AudioInputSourceType.ChromeTab;
}

public static class TranslationModes
{
    public const string Quick = "quick";
    public const string Domain = "domain";
    public const string DomainHighAccuracy = "domain-high-accuracy";
    public const string Script = "script";

    /// <summary>
    /// Comparison is exact and case-sensitive, so "Quick" is not valid.
    /// </summary>
    public static bool IsValid(string mode) =>
        mode == Quick || mode == Domain || mode == DomainHighAccuracy || mode == Script;
}
