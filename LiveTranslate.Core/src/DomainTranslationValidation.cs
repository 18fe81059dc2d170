/*
 * Checks a translated text against its request for domain and script modes and returns a list of
 * human-readable issues. Check first rewrites spoken or spaced-out product identifiers to their
 * declared literal form. It then turns spelled-out English and Vietnamese cardinals and spoken
 * decimal percentages into digits. After that it compares numbers, product codes, dates, clock
 * times, currency amounts, terminology, kept terms and proper names between source and
 * translation. Numbers are compared by normalized keys, after masking dates and clock minutes that
 * appear equivalently on both sides. All shared state is static read-only tables and regexes, so
 * each call depends only on its arguments.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

public static partial class DomainTranslationValidation
{
    /// <summary>
    /// Index and Length locate the match in the scanned text so MaskDates can blank it in place.
    /// Numeric marks matches of the slash/dot/dash pattern, which DatesEquivalent may also pair by
    /// identical text.
    /// </summary>
    private sealed record DateMention(int Index, int Length, string Text, DateOnly Date, bool Numeric);

    /// <summary>
    /// Code is an ISO currency code and Amount is the NormalizeQuantity key of the number, so
    /// "$1.50" and "USD 1.5" both give Code USD and Amount "15#d1".
    /// </summary>
    private sealed record CurrencyMention(string Text, string Code, string Amount);

    /// <summary>
    /// HourIndex and EndIndex bound the matched clock text, and MinuteIndex is -1 when no minute
    /// was written. Period holds only "am" or "pm" after ReadClocks folds the spoken period words.
    /// </summary>
    private sealed record Clock(
        int Hour,
        int Minute,
        string Period,
        int HourIndex,
        int MinuteIndex,
        int MinuteLength,
        int EndIndex);

    /// <summary>
    /// Optional scale word after an amount, so "5 million USD" is one money match. The Latin and
    /// Vietnamese words need a word boundary; the CJK characters do not.
    /// </summary>
    private const string CurrencyScale = @"(?:\s*(?:billion\b|million\b|thousand\b|tỷ\b|triệu\b|nghìn\b|ngàn\b|兆|億|万))?";

    /// <summary>
    /// The array index equals the value, so Array.IndexOf reads 0–19 directly.
    /// </summary>
    private static readonly string[] SmallCardinals =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
        "eighteen", "nineteen"
    ];

    /// <summary>
    /// Index 0 is twenty, so the value is (index + 2) * 10.
    /// </summary>
    private static readonly string[] TensCardinals =
    [
        "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
    ];

    private static readonly Dictionary<string, long> CardinalScales = new(StringComparer.Ordinal)
    {
        ["thousand"] = 1_000,
        ["million"] = 1_000_000,
        ["billion"] = 1_000_000_000,
        ["trillion"] = 1_000_000_000_000
    };

    /// <summary>
    /// One alternation of every English number word. The trailing lookahead in the cardinal regexes
    /// forces backtracking, so "fourteen" is still taken whole even though "four" is tried first.
    /// </summary>
    private static readonly string CardinalWord = string.Join(
        '|',
        SmallCardinals.Concat(TensCardinals)
                      .Concat(["hundred"])
                      .Concat(CardinalScales.Keys));

    /// <summary>
    /// Runs of number words joined by spaces or hyphens, with an optional "and". The lookbehind
    /// rejects a preceding letter, digit, underscore, dot, slash or hyphen, so "v.two" or "A-one"
    /// stay as words. The lookahead rejects glued trailers such as "one.txt".
    /// </summary>
    private static readonly Regex EnglishCardinals = new(
        @"(?<![\p{L}\p{N}_./-])(?:" + CardinalWord + @")(?:(?:\s+|-)(?:and\s+)?(?:" + CardinalWord + @"))*(?![\p{L}\p{N}_/-]|\.[\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same pattern without the dot in the lookbehind, so a word directly after a period can match.
    /// The replacement callback then keeps it unless IsSentenceBoundaryBeforeCardinal accepts the
    /// period as a sentence end.
    /// </summary>
    private static readonly Regex EnglishSentenceCardinals = new(
        @"(?<![\p{L}\p{N}_/-])(?:" + CardinalWord + @")(?:(?:\s+|-)(?:and\s+)?(?:" + CardinalWord + @"))*(?![\p{L}\p{N}_/-]|\.[\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rewrites English number words as digits, for example "twenty-five units" to "25 units", and
    /// leaves other languages untouched. A lone word below ten stays a word unless a unit or grade
    /// context makes it a quantity, so "one of them" is kept but "three days" becomes "3 days".
    /// </summary>
    private static string NormalizeEnglishCardinals(
        string text,
        string language,
        IEnumerable<string> protectedTerms,
        bool sentenceActionCounts = false)
    {
        if (!language.Equals("en", StringComparison.OrdinalIgnoreCase) &&
            !language.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
            return text;

        // Percentages go first so "twelve point five percent" becomes "12.5 percent" instead of
        // the cardinal pass turning "twelve" and "five" into separate numbers.
        text = NormalizeSpokenDecimalPercentages(text, vietnamese: false, protectedTerms);
        // Protected-term spans are found after the percentage rewrite because their offsets must
        // match the text the cardinal regex will scan.
        var spans = protectedTerms
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .SelectMany(term => Regex.Matches(
                text,
                Regex.Escape(term),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Cast<Match>())
            .Select(match => (match.Index, End: match.Index + match.Length))
            .ToArray();

        return (sentenceActionCounts ? EnglishSentenceCardinals : EnglishCardinals).Replace(text, match =>
        {
            // Any overlap with a do-not-translate term or proper name keeps the words verbatim.
            if (spans.Any(span => match.Index < span.End && match.Index + match.Length > span.Index))
                return match.Value;

            // Only reachable with the sentence regex, whose lookbehind allows a period. A period
            // that is not a sentence end, as in "v.Two", keeps the words.
            if (match.Index > 0 &&
                text[match.Index - 1] == '.' &&
                !IsSentenceBoundaryBeforeCardinal(text, match.Index))
                return match.Value;

            // "and" survives the split as its own token; TryReadCardinal and TryReadUnderThousand
            // accept it only after a scale or "hundred".
            var words = Regex.Split(match.Value.ToLowerInvariant(), @"[\s-]+");
            if (!TryReadCardinal(words, out var value))
                return match.Value;

            // True when the text just before ends with "grade" or "stage", optionally followed by
            // "is", so "stage two" becomes "stage 2".
            var grade = Regex.IsMatch(
                text[..match.Index],
                @"\b(?:grade|stage)(?:\s+is)?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // A single word under ten stays as written unless a grade context applies or a unit
            // such as "percent", a currency, a time unit or a count noun follows.
            if (words.Length == 1 &&
                value < 10 &&
                !grade &&
                !Regex.IsMatch(
                text[(match.Index + match.Length)..],
                @"^\s+(?:percent\b|per\s+cent\b|euros?\b|dollars?\b|(?:US|U\.S\.)\s+dollars?\b|pounds?\b|yen\b|hours?\b|days?\b|months?\b|years?\b|units?\b|items?\b|things?\b|boxes\b|cartons?\b|packages?\b|kilograms?\b|tasks?\b|matters?\b|changes?\b|confirmations?\b)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                // In sentence mode a count of two or more before "action" or "actions" is still
                // converted, so "three actions" becomes "3 actions" while "one action" stays.
                if (!sentenceActionCounts ||
                    value < 2 ||
                    !Regex.IsMatch(
                        text[(match.Index + match.Length)..],
                        @"^\s+actions?\b",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    return match.Value;
            }

            return value.ToString(CultureInfo.InvariantCulture);
        });
    }

    /// <summary>
    /// Splits the words at scale words, reads each group before a scale as 1–999 and multiplies it.
    /// For example "two million three hundred and five thousand" gives 2 × 1,000,000 + 305 × 1,000
    /// = 2,305,000.
    /// </summary>
    private static bool TryReadCardinal(string[] words, out long value)
    {
        value = 0;
        var start = 0;
        var previousScale = long.MaxValue;

        foreach (var (word, index) in words.Select((word, index) => (word, index)))
        {
            if (!CardinalScales.TryGetValue(word, out var scale))
                continue;

            // Scales must strictly decrease and each group must be a nonzero number under a
            // thousand. So "five thousand two thousand" and a leading bare "thousand" (empty
            // group) are rejected.
            if (scale >= previousScale ||
                !TryReadUnderThousand(words[start..index], out var group) ||
                group == 0)
                return false;

            value += group * scale;
            previousScale = scale;
            start = index + 1;
            // Allows "one thousand and five" by skipping an "and" right after a scale.
            if (start < words.Length && words[start] == "and")
                start++;
            // Rejects a trailing "and", as in "one thousand and".
            if (start == words.Length && index + 1 != words.Length)
                return false;
        }

        // Input that ends on a scale word, such as "two million", is already complete.
        if (start == words.Length)
            return true;

        if (!TryReadUnderThousand(words[start..], out var remainder))
            return false;

        value += remainder;
        return true;
    }

    /// <summary>
    /// Reads 0–999 from the forms "X hundred [and] Y", a single 0–19 word, or a tens word with an
    /// optional 1–9 unit. For example "ninety nine" gives 90 + 9 = 99, and "five six" is rejected.
    /// </summary>
    private static bool TryReadUnderThousand(string[] words, out long value)
    {
        value = 0;
        if (words.Length == 0)
            return false;
        var index = 0;

        if (words.Length >= 2 && words[1] == "hundred")
        {
            var hundreds = Array.IndexOf(SmallCardinals, words[0]);
            // The hundreds digit must be one through nine, so "zero hundred" fails.
            if (hundreds is < 1 or > 9) return false;
            value = hundreds * 100L;
            index = 2;
            if (index == words.Length) return true;
            if (words[index] == "and") index++;
            // "two hundred and" with nothing after the "and" is rejected.
            if (index == words.Length) return false;
        }

        var remaining = words.Length - index;
        var small = Array.IndexOf(SmallCardinals, words[index]);
        // A 0–19 word is valid only as the last word, so "twelve three" falls through to the tens
        // check and fails.
        if (small >= 0 && remaining == 1)
        {
            value += small;
            return true;
        }

        var tens = Array.IndexOf(TensCardinals, words[index]);
        // A tens word may be followed by at most one more word.
        if (tens < 0 || remaining > 2) return false;
        value += (tens + 2) * 10;
        if (remaining == 1) return true;

        var unit = Array.IndexOf(SmallCardinals, words[index + 1]);
        // The unit after a tens word must be 1–9, so "twenty zero" fails.
        if (unit is < 1 or > 9) return false;
        value += unit;
        return true;
    }

    /// <summary>
    /// Digit runs with "." or "," groupings and an optional ASCII or full-width percent sign. The
    /// lookbehind skips digits glued to a letter or another digit, so "A12" yields no number.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z\d])\d+(?:[.,]\d+)*(?:\s?[%％])?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Case-sensitive tokens of at least three characters from uppercase letters, digits and "./_-"
    /// that contain at least one uppercase letter and one digit, for example "AB-123" or "10PM".
    /// </summary>
    [GeneratedRegex(@"\b(?=[A-Z0-9./_-]*[A-Z])(?=[A-Z0-9./_-]*\d)[A-Z0-9][A-Z0-9./_-]{2,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex ProductCodePattern();

    /// <summary>
    /// Three numeric parts of up to four digits separated by "/", "." or "-". ParseNumericDate
    /// decides which part is the year.
    /// </summary>
    [GeneratedRegex(@"\b\d{1,4}[/.-]\d{1,2}[/.-]\d{1,4}\b", RegexOptions.CultureInvariant)]
    private static partial Regex DatePattern();

    /// <summary>
    /// Year, month and day digits followed by their CJK markers; the day marker is optional.
    /// </summary>
    [GeneratedRegex(@"(?<year>\d{4})\s*[年년]\s*(?<month>\d{1,2})\s*[月월]\s*(?<day>\d{1,2})\s*[日일]?", RegexOptions.CultureInvariant)]
    private static partial Regex EastAsianDatePattern();

    /// <summary>
    /// Vietnamese day, month and year digits written with the month and year words, optionally led
    /// by the day word.
    /// </summary>
    [GeneratedRegex(@"\b(?:ngày\s*)?(?<day>\d{1,2})\s*tháng\s*(?<month>\d{1,2})\s*năm\s*(?<year>\d{4})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VietnameseDatePattern();

    /// <summary>
    /// Numeric dates come first, then the East Asian, Vietnamese and named-month forms. A match is
    /// yielded only when it forms a real calendar date.
    /// </summary>
    private static IEnumerable<DateMention> ReadDates(string text, string language)
    {
        foreach (Match match in DatePattern().Matches(text))
        {
            // If the language's own order gives no valid date, the other convention is tried.
            // English falls back to day-first reading and every other language falls back to
            // month-first, so a date with a day above 12 in either position still parses.
            var date = ParseNumericDate(match.Value, language) ??
                       ParseNumericDate(
                           match.Value,
                           language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "vi" : "en");
            if (date is { } value)
                yield return new DateMention(match.Index, match.Length, match.Value, value, true);
        }

        foreach (var pattern in new[] { EastAsianDatePattern(), VietnameseDatePattern(), NamedMonthDatePattern })
        {
            foreach (Match match in pattern.Matches(text))
            {
                var monthText = match.Groups["month"].Value;
                // The month group is either digits or a name. Names match a full English month,
                // its three-letter abbreviation or a French month, case-insensitively.
                var month = int.TryParse(monthText, out var number)
                    ? number
                    : Enumerable.Range(1, 12).FirstOrDefault(index =>
                        string.Equals(monthText, EnglishMonths[index - 1], StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(monthText, EnglishMonths[index - 1][..3], StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(monthText, FrenchMonths[index - 1], StringComparison.OrdinalIgnoreCase));
                var date = MakeDate(match.Groups["year"].Value, month.ToString(), match.Groups["day"].Value);
                if (date is { } value)
                    yield return new DateMention(match.Index, match.Length, match.Value, value, false);
            }
        }
    }

    /// <summary>
    /// Equal calendar dates match. Two numeric mentions also match when their text is identical,
    /// because a verbatim copy can parse to different dates under the two languages' orders.
    /// </summary>
    private static bool DatesEquivalent(DateMention source, DateMention target) =>
        source.Date == target.Date || (source.Numeric && target.Numeric && source.Text == target.Text);

    /// <summary>
    /// Blanking with spaces keeps the string length, so indexes found on the original text still
    /// line up in the masked copy.
    /// </summary>
    private static string MaskDates(string text, IEnumerable<DateMention> dates)
    {
        var masked = text.ToCharArray();
        foreach (var date in dates)
            Array.Fill(masked, ' ', date.Index, date.Length);
        return new string(masked);
    }

    private static readonly string[] EnglishMonths =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    private static readonly string[] FrenchMonths =
    [
        "janvier", "février", "mars", "avril", "mai", "juin",
        "juillet", "août", "septembre", "octobre", "novembre", "décembre"
    ];

    /// <summary>
    /// Accepts "Month day[suffix][,] year" and "day[suffix] Month year", with full or abbreviated
    /// English names or French names and an optional period after the month.
    /// </summary>
    private static readonly Regex NamedMonthDatePattern = new(
        @"\b(?:(?<month>" + string.Join('|',
            EnglishMonths.SelectMany(month => new[] { month, month[..3] }).Concat(FrenchMonths).Select(Regex.Escape)) + @")\.?\s+(?<day>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<year>\d{4})|(?<day>\d{1,2})(?:st|nd|rd|th)?\s+(?<month>" + string.Join('|',
            EnglishMonths.SelectMany(month => new[] { month, month[..3] }).Concat(FrenchMonths).Select(Regex.Escape)) + @")\.?\s+(?<year>\d{4}))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each alias alternation maps to one ISO code. ReadCurrencies takes the first entry whose
    /// alternation matches the whole label, so a bare "dollar" resolves to USD and "Australian
    /// dollars" to AUD.
    /// </summary>
    private static readonly (string ISO, string Aliases)[] CurrencyAliases =
    [
        ("USD", @"USD|US\s*dollars?|U\.S\.\s*dollars?|đô\s*la\s*Mỹ|米ドル|ドル|美[元圆]|\$|dollars?"),
        ("EUR", @"EUR|euros?|ユーロ|欧元|€"),
        ("GBP", @"GBP|British\s*pounds?|pounds?\s*sterling|bảng\s*Anh|ポンド|英镑|£"),
        ("VND", @"VND|Vietnamese\s*dong|dong|đồng|ドン|越南盾|₫"),
        ("JPY", @"JPY|Japanese\s*yen|yen|yên|日元|円"),
        ("CNY", @"CNY|RMB|yuan|nhân\s*dân\s*tệ|人民币|元"),
        ("KRW", @"KRW|won|ウォン|원"),
        ("AUD", @"AUD|Australian\s*dollars?"),
        ("CAD", @"CAD|Canadian\s*dollars?"),
        ("CHF", @"CHF|Swiss\s*francs?")
    ];

    /// <summary>
    /// The yen/yuan signs belong to no alias entry; ReadCurrencies resolves them by language.
    /// </summary>
    private static readonly string CurrencyLabel = string.Join(
        '|',
        CurrencyAliases.Select(alias => alias.Aliases)) + @"|¥|￥";
    /// <summary>
    /// Matches a currency label before or after an amount, with an optional scale word after the
    /// amount. The letter lookarounds stop labels matching inside words, so "won" in "wonder" is
    /// not read as KRW.
    /// </summary>
    private static readonly Regex MoneyPattern = new(
        $@"(?:(?<![A-Za-z])(?<currency>{CurrencyLabel})(?![A-Za-z])\s*(?<amount>\d+(?:[.,]\d+)*){CurrencyScale}|(?<![A-Za-z\d])(?<amount>\d+(?:[.,]\d+)*){CurrencyScale}\s*(?<currency>{CurrencyLabel})(?![A-Za-z]))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The amount key comes from re-running NumberPattern at the amount group's index, so
    /// NormalizeQuantity sees any scale word after it. For example "$1.5 million" gives "15#d1",
    /// and scale 6 then gives "1500000".
    /// </summary>
    private static IEnumerable<CurrencyMention> ReadCurrencies(string text, string language)
    {
        foreach (Match match in MoneyPattern.Matches(text))
        {
            var label = match.Groups["currency"].Value;
            // "¥" and "￥" mean CNY for Chinese target or source languages and JPY otherwise.
            var code = label is "¥" or "￥"
                ? language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "CNY" : "JPY"
                : CurrencyAliases.First(alias => Regex.IsMatch(
                    label,
                    "^(?:" + alias.Aliases + ")$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ISO;
            yield return new CurrencyMention(
                match.Value,
                code,
                NormalizeQuantity(text, NumberPattern().Match(text, match.Groups["amount"].Index)));
        }
    }

    /// <summary>
    /// Sentence-count mode is enabled only between Vietnamese and English, in either direction,
    /// including regional tags such as "en-US".
    /// </summary>
    private static bool SupportsSentenceCardinals(string from, string to)
    {
        static bool Is(string actual, string language) =>
            actual.Equals(language, StringComparison.OrdinalIgnoreCase) ||
            actual.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase);

        return (Is(from, "vi") && Is(to, "en")) || (Is(from, "en") && Is(to, "vi"));
    }

    public static DomainValidationResult Check(
        ContextualTranslationRequest request,
        string translated,
        DomainHighAccuracySettings settings)
    {
        // Modes other than domain and script are not validated and return no issues.
        if (request.Mode is not ("domain" or "script"))
            return new DomainValidationResult(Array.Empty<string>());

        // A missing settings object is replaced by one built from all-true flags.
        settings ??= new DomainHighAccuracySettings(true, true, true, true, true, true, true, 5);
        // Script mode always runs as high accuracy. Without high accuracy, the number,
        // product-code and date checks run regardless of settings, and the currency, terminology
        // and proper-name checks are skipped.
        var highAccuracy = request.Mode == "script" || request.Quality == DomainTranslationQuality.HighAccuracy;
        var issues = new List<string>();

        var sourceIdentifiers = new HashSet<string>(StringComparer.Ordinal);
        // Collects in sourceIdentifiers the declared codes that the source spells out. Only those
        // codes are then looked for in the translation, with literal spaced forms also collapsed
        // there.
        var sourceText = NormalizeDeclaredSpokenIdentifiers(
            request.SourceText, request.SourceLanguage, request.DoNotTranslate, sourceIdentifiers);
        var targetIdentifiers = new HashSet<string>(StringComparer.Ordinal);
        var targetText = NormalizeDeclaredSpokenIdentifiers(
            translated, request.TargetLanguage, sourceIdentifiers.ToArray(), targetIdentifiers, normalizeLiterals: true);

        // Each normalizer returns the text unchanged for a language other than its own, so at most
        // one of the English and Vietnamese passes rewrites a given side. Protected spans use the
        // proper name on the source side and its standard form on the target side.
        var sentenceCardinals = SupportsSentenceCardinals(request.SourceLanguage, request.TargetLanguage);
        var sourceTerms = request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.Name));
        var targetTerms = request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.StandardForm));
        var sourceData = NormalizeEnglishCardinals(sourceText, request.SourceLanguage, sourceTerms, sentenceCardinals);
        var targetData = NormalizeEnglishCardinals(targetText, request.TargetLanguage, targetTerms, sentenceCardinals);
        sourceData = NormalizeVietnameseCardinals(sourceData, request.SourceLanguage, sourceTerms, sentenceCardinals);
        targetData = NormalizeVietnameseCardinals(targetData, request.TargetLanguage, targetTerms, sentenceCardinals);

        // An empty translation, or one with non-whitespace control characters, is reported only
        // when the source has content.
        if (!string.IsNullOrWhiteSpace(request.SourceText) &&
            (string.IsNullOrWhiteSpace(translated) || translated.Any(c => char.IsControl(c) && !char.IsWhiteSpace(c))))
            issues.Add("Bản dịch rỗng hoặc có ký tự không hợp lệ");

        if (!highAccuracy || settings.ValidateNumbers)
        {
            // Every source date is blanked, but only target dates with an equivalent source date
            // are blanked. A changed date therefore leaves its digits in the target, where the
            // added-number check can report them.
            var sourceWithoutDates = MaskDates(sourceData, ReadDates(sourceData, request.SourceLanguage));
            var translatedForNumbers = WithoutEquivalentDates(
                targetData, sourceData, request.SourceLanguage, request.TargetLanguage);
            (sourceWithoutDates, translatedForNumbers) =
                WithoutEquivalentWholeHourMinutes(sourceWithoutDates, translatedForNumbers, request, issues);

            // A leading list marker such as "3. " is dropped from the source when the target has
            // none or the same one, so it is not compared as a number. Different markers on both
            // sides are kept and compared.
            if (request.Mode == "script")
            {
                var sourceMarker = Regex.Match(sourceWithoutDates, @"^\s*\d+[.)]\s+");
                if (sourceMarker.Success)
                {
                    var targetMarker = Regex.Match(translatedForNumbers, @"^\s*\d+[.)]\s+");
                    if (!targetMarker.Success || targetMarker.Value.Trim() == sourceMarker.Value.Trim())
                    {
                        sourceWithoutDates = sourceWithoutDates[sourceMarker.Length..];
                        if (targetMarker.Success)
                            translatedForNumbers = translatedForNumbers[targetMarker.Length..];
                    }
                }
            }

            var sourceNumbers = NumberPattern().Matches(sourceWithoutDates)
                .Select(match => (Text: match.Value, Key: NormalizeQuantity(sourceWithoutDates, match)))
                .ToArray();
            var targetNumbers = NumberPattern().Matches(translatedForNumbers)
                .Select(match => (Text: match.Value, Key: NormalizeQuantity(translatedForNumbers, match), match.Index))
                .ToArray();
            var targetKeys = targetNumbers.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            // Each distinct source key only needs to appear somewhere in the target; how often it
            // occurs is not compared.
            foreach (var number in sourceNumbers.DistinctBy(item => item.Key))
            {
                if (!targetKeys.Contains(number.Key))
                    issues.Add("Thiếu hoặc đổi số: " + number.Text);
            }

            // Builds the set of keys the source accounts for, so a number that appears only in the
            // translation is reported as added.
            if (highAccuracy)
            {
                var sourceKeys = sourceNumbers.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
                // Vietnamese digit words before unit nouns are read from the identifier-normalized
                // text, before cardinal normalization, so "hai ngày" adds the key "2".
                foreach (var key in SpelledNumberKeys(sourceText, request.SourceLanguage))
                    sourceKeys.Add(key);
                // Roman-numeral quarters in the raw source account for target numbers 1–4.
                foreach (Match quarter in Regex.Matches(
                             request.SourceText,
                             @"\bquý\s+(IV|III|II|I)\b",
                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    sourceKeys.Add(quarter.Groups[1].Value.ToUpperInvariant() switch
                    {
                        "IV" => "4",
                        "III" => "3",
                        "II" => "2",
                        _ => "1"
                    });
                }

                foreach (var number in targetNumbers.DistinctBy(item => item.Key))
                {
                    if (sourceKeys.Contains(number.Key))
                        continue;
                    // A "1" followed by the Japanese per-set wording is accepted when the
                    // Vietnamese source contains "mỗi bộ".
                    if (number.Key == "1" &&
                        request.SourceLanguage == "vi" &&
                        request.SourceText.Contains("mỗi bộ", StringComparison.OrdinalIgnoreCase) &&
                        Regex.IsMatch(translatedForNumbers[number.Index..], @"^1\s*セット(?:あたり|当たり)"))
                        continue;
                    issues.Add("Bản dịch thêm số: " + number.Text);
                }
            }
        }

        if (!highAccuracy || settings.ValidateProductCodes)
        {
            // Codes are taken from the raw source and must appear verbatim in the raw translation.
            // A code that lies inside a source clock, such as "10PM", is accepted when the target
            // has an equivalent clock.
            foreach (var code in ProductCodePattern().Matches(request.SourceText)
                         .Where(match => !translated.Contains(match.Value, StringComparison.Ordinal) &&
                                         !IsEquivalentClockCode(request, targetData, match))
                         .Select(match => match.Value)
                         .Distinct(StringComparer.Ordinal))
                issues.Add("Mã sản phẩm thay đổi: " + code);

            // Every declared code that the source spelled out must also have been found in the
            // translation's normalization.
            foreach (var identifier in sourceIdentifiers)
            {
                if (!targetIdentifiers.Contains(identifier))
                    issues.Add("Mã sản phẩm thay đổi: " + identifier);
            }
        }

        if (!highAccuracy || settings.ValidateDates)
        {
            // The target is re-scanned for each source date, and each source date without an
            // equivalent target date gives its own issue.
            foreach (var date in ReadDates(sourceData, request.SourceLanguage))
            {
                if (!ReadDates(targetData, request.TargetLanguage).Any(target => DatesEquivalent(date, target)))
                    issues.Add("Ngày hoặc thời gian thay đổi: " + date.Text);
            }
        }

        if (highAccuracy && settings.ValidateCurrencies)
        {
            var targetMoney = ReadCurrencies(targetData, request.TargetLanguage).ToArray();
            foreach (var money in ReadCurrencies(sourceData, request.SourceLanguage))
            {
                // A source amount is matched only by a target mention with the same ISO code and
                // the same normalized amount key.
                if (!targetMoney.Any(target => target.Code == money.Code && target.Amount == money.Amount))
                    issues.Add("Số tiền thay đổi hoặc đơn vị tiền tệ thay đổi: " + money.Text);
            }
        }

        if (highAccuracy && settings.ValidateTerminology)
        {
            // Only terms whose source form occurs in the raw source, case-insensitively, are
            // required, and their target form must occur in the raw translation.
            foreach (var term in request.Terms.Where(candidate =>
                         request.SourceText.Contains(candidate.Source, StringComparison.OrdinalIgnoreCase)))
            {
                if (!translated.Contains(term.Target, StringComparison.OrdinalIgnoreCase))
                    issues.Add("Thiếu thuật ngữ: " + term.Source + " → " + term.Target);
            }

            foreach (var term in request.DoNotTranslate.Where(candidate =>
                         request.SourceText.Contains(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                if (!translated.Contains(term, StringComparison.OrdinalIgnoreCase))
                    issues.Add("Từ phải giữ nguyên bị thay đổi: " + term);
            }
        }

        if (highAccuracy && settings.ValidateProperNames)
        {
            foreach (var name in request.ProperNames.Where(candidate =>
                         ContextualNameMatch.Contains(request.SourceText, candidate.Name)))
            {
                if (!translated.Contains(name.StandardForm, StringComparison.OrdinalIgnoreCase))
                    issues.Add("Tên riêng bị thay đổi: " + name.StandardForm);
            }
        }

        return new DomainValidationResult(issues);
    }

    /// <summary>
    /// Blanks only those target dates that have an equivalent date in the source, leaving changed
    /// dates visible to the number check.
    /// </summary>
    private static string WithoutEquivalentDates(
        string text,
        string source,
        string sourceLanguage,
        string targetLanguage)
    {
        var dates = ReadDates(source, sourceLanguage).ToArray();
        return MaskDates(
            text,
            ReadDates(text, targetLanguage).Where(target => dates.Any(date => DatesEquivalent(date, target))));
    }

    /// <summary>
    /// Builds a comparison key: the digits, then "#dN" for N kept decimals, then "%" when a percent
    /// sign is present. A single separator followed by one or two digits is a decimal point. Any
    /// other layout, such as "1,000" or "1,234.56", counts as grouping, giving "1000" and "123456".
    /// </summary>
    private static string NormalizeNumber(string value)
    {
        var number = Regex.Match(value, @"\d+(?:[.,]\d+)*").Value;
        var parts = Regex.Split(number, "[.,]");
        var digits = string.Concat(number.Where(char.IsDigit));
        var decimals = parts.Length == 2 && parts[1].Length is 1 or 2 ? parts[1].Length : 0;
        // Trailing decimal zeros are dropped, so "2.50" gives "25#d1" (same as "2.5") and "2.00"
        // gives "2" (same as "2").
        for (; decimals > 0 && digits.EndsWith('0'); decimals--)
            digits = digits[..^1];
        return digits +
               (decimals > 0 ? $"#d{decimals}" : "") +
               (value.Contains('%') || value.Contains('％') ? "%" : "");
    }

    /// <summary>
    /// Extends NormalizeNumber with the words that follow. A percent word appends "%", and a scale
    /// word shifts the key, so "1.5 triệu" becomes "15#d1" and then "1500000", matching a plain
    /// "1,500,000".
    /// </summary>
    private static string NormalizeQuantity(string text, Match number)
    {
        var normalized = NormalizeNumber(number.Value);
        if (number.Value.Contains('%') || number.Value.Contains('％'))
            return normalized;

        var following = text[(number.Index + number.Length)..];
        if (Regex.IsMatch(
                following,
                @"^\s*(?:percent\b|per\s+cent\b|phần\s+trăm\b|パーセント)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return normalized + "%";

        // The scale word must directly follow the number after optional whitespace. The switch
        // gives its power of ten.
        var scale = Regex.Match(
                following,
                @"^\s*(billion\b|million\b|thousand\b|tỷ\b|triệu\b|nghìn\b|ngàn\b|兆|億|万)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Value.Trim().ToLowerInvariant() switch
        {
            "兆" => 12,
            "billion" or "tỷ" => 9,
            "億" => 8,
            "million" or "triệu" => 6,
            "万" => 4,
            "nghìn" or "thousand" or "ngàn" => 3,
            _ => 0
        };
        if (scale == 0)
            return normalized;

        var parts = normalized.Split("#d");
        var decimals = parts.Length == 2 ? int.Parse(parts[1]) : 0;
        var digits = parts[0];
        // Decimals are absorbed into the scale by appending the remaining zeros. If decimals
        // exceed the scale, the key keeps the leftover decimal count.
        if (decimals <= scale)
            return digits + new string('0', scale - decimals);
        return digits + "#d" + (decimals - scale).ToString();
    }

    /// <summary>
    /// Only the exact tag "vi" is handled. The word's array index is its value, with "mười" at 10,
    /// and a key is yielded once per digit word that appears before a unit noun anywhere in the
    /// text.
    /// </summary>
    private static IEnumerable<string> SpelledNumberKeys(string text, string language)
    {
        if (language != "vi")
            yield break;

        string[] words = ["không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín", "mười"];
        for (var index = 0; index < words.Length; index++)
        {
            if (Regex.IsMatch(
                    text,
                    @"\b" + words[index] + @"\s+(ngày|giờ|phút|tháng|năm|lô|bộ|đoạn|giai đoạn|câu|nội dung|mục)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                yield return index.ToString();
        }
    }

    /// <summary>
    /// A four-digit first part means year-month-day. Otherwise the last part is the year, and
    /// English reads month first while every other language reads day first.
    /// </summary>
    private static DateOnly? ParseNumericDate(string date, string language)
    {
        var parts = Regex.Split(date, "[/.-]");
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], out var first) ||
            !int.TryParse(parts[1], out var second) ||
            !int.TryParse(parts[2], out var third))
            return null;

        if (parts[0].Length == 4)
            return MakeDate(first, second, third);

        return language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? MakeDate(third, first, second)
            : MakeDate(third, second, first);
    }

    private static DateOnly? MakeDate(string year, string month, string day)
    {
        if (!int.TryParse(year, out var yearValue) ||
            !int.TryParse(month, out var monthValue) ||
            !int.TryParse(day, out var dayValue))
            return null;
        return MakeDate(yearValue, monthValue, dayValue);
    }

    /// <summary>
    /// Invalid combinations such as month 13 or day 31 in a 30-day month make the DateOnly
    /// constructor throw, and they are returned as null.
    /// </summary>
    private static DateOnly? MakeDate(int year, int month, int day)
    {
        try
        {
            return new DateOnly(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The index equals the digit value; these words are used to read spoken identifier digits.
    /// </summary>
    private static readonly string[] EnglishIdentifierDigits =
    ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];
    private static readonly string[] VietnameseIdentifierDigits =
    ["không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín"];

    /// <summary>
    /// Replaces spoken or spaced-out renderings of declared codes with the literal code and records
    /// each replaced code in matched. Only codes of 7–100 characters whose alphanumeric core is two
    /// or more letters, three or more digits and two or more letters are handled. For example a
    /// declared "AB-1234-CD" read as "code A B one two three four C D" becomes "code AB-1234-CD".
    /// </summary>
    private static string NormalizeDeclaredSpokenIdentifiers(
        string text,
        string language,
        IReadOnlyList<string> declared,
        ISet<string> matched,
        bool normalizeLiterals = false)
    {
        if (declared.Count == 0) return text;

        var primaryLanguage = language.Split('-')[0];
        var vietnamese = primaryLanguage.Equals("vi", StringComparison.OrdinalIgnoreCase);
        var english = primaryLanguage.Equals("en", StringComparison.OrdinalIgnoreCase);
        // Languages other than English and Vietnamese are processed only when literal forms are
        // normalized, and then the digits must be written as digits.
        if (!vietnamese && !english && !normalizeLiterals) return text;

        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (vietnamese || english)
        {
            for (var digit = 0; digit < 10; digit++)
            {
                aliases[EnglishIdentifierDigits[digit]] = digit.ToString(CultureInfo.InvariantCulture);
                if (vietnamese)
                    aliases[VietnameseIdentifierDigits[digit]] = digit.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The digit-word rewrite only feeds the prefilter below; replacements run on the original
        // text, whose pattern accepts either digits or words. Each regex here has a 100 ms
        // timeout.
        var normalized = aliases.Count == 0
            ? text
            : Regex.Replace(
                text,
                @"(?<![\p{L}\p{N}])(?:" + string.Join('|', aliases.Keys.Select(Regex.Escape)) + @")(?![\p{L}\p{N}])",
                match => aliases[match.Value],
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));

        // Compacted uppercase letters and digits of the text, used to skip codes whose core cannot
        // occur at all.
        var aggregateSource = new string(normalized.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Codes that share a core, such as "AB-1234-CD" and "AB1234CD", form a group of two and
        // are skipped because the replacement would be ambiguous. Distinct runs first so exact
        // duplicates do not count twice.
        foreach (var group in declared
                     .Where(code => code is { Length: >= 7 and <= 100 } &&
                                    Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9._/-]*$", RegexOptions.CultureInvariant))
                     .Distinct(StringComparer.Ordinal)
                     .GroupBy(code => string.Concat(code.Where(char.IsLetterOrDigit)).ToUpperInvariant())
                     .Where(group => group.Count() == 1))
        {
            if (!aggregateSource.Contains(group.Key, StringComparison.Ordinal)) continue;
            var pattern = Regex.Match(group.Key, @"^(?<prefix>[A-Z]{2,})(?<digits>[0-9]{3,})(?<suffix>[A-Z]{2,})$", RegexOptions.CultureInvariant);
            if (!pattern.Success) continue;
            var prefix = pattern.Groups["prefix"].Value;
            var suffix = pattern.Groups["suffix"].Value;
            // Each digit matches the digit itself or, as a standalone word, its English name, plus
            // the Vietnamese name for Vietnamese text.
            string patternDigit(char value)
            {
                var digit = value - '0';
                if (!vietnamese && !english) return value.ToString();
                var spoken = vietnamese
                    ? $"{EnglishIdentifierDigits[digit]}|{VietnameseIdentifierDigits[digit]}"
                    : EnglishIdentifierDigits[digit];
                return $@"(?:{value}|(?<![\p{{L}}\p{{N}}])(?:{spoken})(?![\p{{L}}\p{{N}}]))";
            }
            // Allows optional whitespace, ".", "_", "/" or "-" between every character of the
            // prefix, digits and suffix. The guards at both ends reject matches glued to other
            // code characters.
            var spokenPattern =
                @"(?<![A-Za-z0-9_./-])(?<prefix>" + SeparatedCharacters(prefix) + @")[\s._/-]*(?<digits>" +
                string.Join(@"[\s._/-]*", pattern.Groups["digits"].Value.Select(patternDigit)) + @")[\s._/-]*(?<suffix>" +
                SeparatedCharacters(suffix) + @")(?![A-Za-z0-9_/-]|\.[A-Za-z0-9])";
            text = Regex.Replace(
                text,
                spokenPattern,
                match =>
                {
                    // On the source side a match made only of literal digits is left alone; at
                    // least one spoken digit word is required.
                    if (!normalizeLiterals &&
                        !match.Groups["digits"].Value.Any(char.IsLetter)) return match.Value;
                    var readLetters = string.Concat(match.Groups["prefix"].Value.Where(char.IsLetterOrDigit)).ToUpperInvariant();
                    var readSuffix = string.Concat(match.Groups["suffix"].Value.Where(char.IsLetterOrDigit)).ToUpperInvariant();
                    // The matched letters, stripped of separators and uppercased, must equal the
                    // declared prefix and suffix.
                    if (readLetters != prefix || readSuffix != suffix) return match.Value;
                    // On the source side the match must directly follow a label such as "code",
                    // "SKU", "serial number" or "mã sản phẩm".
                    if (!normalizeLiterals &&
                        !Regex.IsMatch(
                        text[..match.Index],
                        @"(?<![\p{L}\p{N}])(?:mã(?:\s+(?:sản\s+phẩm|hàng|định\s+danh))?|code|identifier|sku|(?:reference|serial)(?:\s+(?:number|code))?)\s*[:#]?\s*$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                        return match.Value;
                    matched.Add(group.Single());
                    return group.Single();
                },
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }

        return text;
    }

    /// <summary>
    /// Runs the source-side rules (spoken digits plus a label) only for the codes they record; the
    /// rewritten text is discarded.
    /// </summary>
    internal static IReadOnlySet<string> FindDeclaredSpokenIdentifiers(
        string text,
        string language,
        IReadOnlyList<string> declared)
    {
        var matched = new HashSet<string>(StringComparer.Ordinal);
        NormalizeDeclaredSpokenIdentifiers(text, language, declared, matched);
        return matched;
    }

    /// <summary>
    /// Builds a regex matching the characters in order with optional separators between them, so
    /// "AB" becomes "A[\s._/-]*B".
    /// </summary>
    internal static string SeparatedCharacters(string value) =>
        string.Join("[\\s._/-]*", value.Select(c => Regex.Escape(c.ToString())));

    /// <summary>
    /// Rewrites Vietnamese number-word runs as digits, for example "hai mươi ba thùng" to "23
    /// thùng". A run is a maximal sequence of number words separated only by whitespace, and it is
    /// converted only when the whole run reads as one number and the context marks it as a
    /// quantity.
    /// </summary>
    private static string NormalizeVietnameseCardinals(
        string text,
        string language,
        IEnumerable<string> protectedTerms,
        bool sentenceActionCounts = false)
    {
        if (!language.Equals("vi", StringComparison.OrdinalIgnoreCase) &&
            !language.StartsWith("vi-", StringComparison.OrdinalIgnoreCase)) return text;
        text = NormalizeSpokenDecimalPercentages(text, vietnamese: true, protectedTerms);

        var spans = protectedTerms
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .SelectMany(t => Regex.Matches(text, Regex.Escape(t), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Cast<Match>())
            .Select(m => (m.Index, End: m.Index + m.Length))
            .ToArray();
        var words = Regex.Matches(text, @"[\p{L}]+", RegexOptions.CultureInvariant).Cast<Match>().ToArray();
        var normalized = new System.Text.StringBuilder();
        var start = 0;
        for (var first = 0; first < words.Length; first++)
        {
            var firstWord = words[first];
            if (!VietnameseNumberWords.Contains(firstWord.Value.ToLowerInvariant())) continue;
            var count = first + 1;
            while (count < words.Length &&
                   VietnameseNumberWords.Contains(words[count].Value.ToLowerInvariant()) &&
                   text.AsSpan(words[count - 1].Index + words[count - 1].Length, words[count].Index - words[count - 1].Index - words[count - 1].Length).Trim().Length == 0)
                count++;
            var tokens = words[first..count].Select(t => t.Value.ToLowerInvariant()).ToArray();
            // "năm" is both five and year. When "năm" is followed by a reading of at least 1000,
            // the run stops before it. "năm" then stays a word and the year words are read as
            // their own run on a later pass.
            for (var i = 0; i + 1 < tokens.Length; i++)
            {
                if (tokens[i] != "năm" ||
                    !TryReadVietnameseCardinal(tokens[(i + 1)..], out var yearValue) ||
                    yearValue < 1000) continue;
                count = first + i;
                tokens = tokens[..i];
                break;
            }
            // A run that began with the year word is skipped; the loop moves on to the next word.
            if (count == first) continue;
            // A trailing "năm" that spoils an otherwise valid reading is treated as the year unit.
            // So "hai mươi năm" becomes "20 năm", because after "mươi" five is written "lăm".
            if (tokens.Length > 1 && tokens[^1] == "năm" &&
                !TryReadVietnameseCardinal(tokens, out _) &&
                TryReadVietnameseCardinal(tokens[..^1], out _))
            {
                count--;
                tokens = tokens[..^1];
            }
            var end = words[count - 1].Index + words[count - 1].Length;
            // Vietnamese compounds must be segmented first ("hai mươi ba" is not
            // "hai" followed by "mươi ba"). Preserve a number only when all
            // tokens were consumed; a partial reading would corrupt text.
            var datePhrase = Regex.IsMatch(
                text[..firstWord.Index],
                @"(?:ngày|tháng)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // A percent or currency unit after the run allows converting even a single word with
            // value 0 or 1.
            var followingUnit = Regex.IsMatch(
                text[end..],
                @"^\s+(?:phần\s+trăm|đô\s+la|đồng|euro|yên)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Grade and stage phrases, optionally followed by "là", allow a single nonzero word,
            // as in "giai đoạn hai".
            var levelPhrase = Regex.IsMatch(
                text[..firstWord.Index],
                @"\b(?:mức\s+độ|độ\s+mô\s+học|giai\s+đoạn(?:\s+(?:bệnh|ung\s+thư))?)(?:\s+là)?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Converts only when the run is not glued to "_", "/" or "-" and does not overlap a
            // protected term. A preceding period also blocks it, except a sentence end in sentence
            // mode. The run must read fully and be multi-word, in a date or level context, before
            // a currency or percent unit, or a value of two or more before a quantity unit (or an
            // action unit in sentence mode).
            if (!(((firstWord.Index > 0 && ("_/-".Contains(text[firstWord.Index - 1]) ||
                 (text[firstWord.Index - 1] == '.' &&
                  (!sentenceActionCounts || !IsSentenceBoundaryBeforeCardinal(text, firstWord.Index))))) ||
                (end < text.Length && "_/-".Contains(text[end]))) ||
                spans.Any(s => firstWord.Index < s.End && end > s.Index)) &&
                TryReadVietnameseCardinal(tokens, out var value) &&
                (tokens.Length > 1 || ((datePhrase || levelPhrase) && value > 0) || followingUnit ||
                 (value >= 2 && (VietnameseQuantityUnit.IsMatch(text[end..]) ||
                     (sentenceActionCounts && VietnameseActionUnit.IsMatch(text[end..])))))) {
                // Copies the untouched text since the last rewrite, then writes the digits; start
                // moves past the run.
                normalized.Append(text, start, firstWord.Index - start)
                          .Append(value.ToString(CultureInfo.InvariantCulture));
                start = end;
            }
            // Continues after the run, or after the trimmed run, so its words are not scanned
            // again.
            first = count - 1;
        }

        return normalized.Append(text, start, text.Length - start).ToString();
    }

    /// <summary>
    /// Accepts a period with no space before it as a sentence end only when the following character
    /// is uppercase. The token before the period must be at least two letters, all letters, with at
    /// least one lowercase. So "done.Three" qualifies, while "v.Two", "ABC.Two" and "U.S.Two" do
    /// not.
    /// </summary>
    private static bool IsSentenceBoundaryBeforeCardinal(string text, int index)
    {
        if (index < 2 || text[index - 1] != '.' || !char.IsUpper(text[index])) return false;
        var tokenEnd = index - 1;
        var tokenStart = tokenEnd;
        while (tokenStart > 0 && !char.IsWhiteSpace(text[tokenStart - 1]) &&
               !",;:!?()[]{}\"“”".Contains(text[tokenStart - 1])) tokenStart--;
        var token = text.AsSpan(tokenStart, tokenEnd - tokenStart);
        if (token.Length < 2) return false;
        var hasLower = false;
        foreach (var character in token)
        {
            if (!char.IsLetter(character)) return false;
            hasLower |= char.IsLower(character);
        }
        return hasLower;
    }

    /// <summary>
    /// Vietnamese counterpart of TryReadCardinal without "and". Scales must strictly decrease, so
    /// "hai triệu ba trăm nghìn" gives 2,000,000 + 300,000 = 2,300,000. Empty input fails.
    /// </summary>
    private static bool TryReadVietnameseCardinal(string[] words, out long value)
    {
        value = 0;
        var start = 0;
        var previousScale = long.MaxValue;
        foreach (var (word, index) in words.Select((word, index) => (word, index)))
        {
            if (!VietnameseScales.TryGetValue(word, out var scale)) continue;
            if (scale >= previousScale || !TryReadVietnameseUnderThousand(words[start..index], out var group) || group == 0) return false;
            value += group * scale;
            previousScale = scale;
            start = index + 1;
        }
        if (start == words.Length) return words.Length > 0;
        if (!TryReadVietnameseUnderThousand(words[start..], out var remainder)) return false;
        value += remainder;
        return true;
    }

    /// <summary>
    /// Reads 0–999. The forms are "X trăm", "X trăm linh/lẻ Y", "X trăm mười…", a lone digit, "mười
    /// [unit]" for 10–19, or "X mươi [unit]" for 20–99. Examples: "một trăm linh năm" gives 105 and
    /// "ba mươi tư" gives 34.
    /// </summary>
    private static bool TryReadVietnameseUnderThousand(string[] words, out long value)
    {
        value = 0;
        var index = 0;
        if (words.Length >= 2 && words[1] == "trăm")
        {
            var hundreds = Array.IndexOf(VietnameseDigits, words[0]);
            // "không trăm" is accepted, giving zero hundreds.
            if (hundreds < 0) return false;
            value = hundreds * 100L;
            index = 2;
            if (index == words.Length) return true;
            var word = words[index];
            if (word is "linh" or "lẻ")
            {
                // The linh/lẻ form takes exactly one nonzero unit word, and "năm" is allowed here.
                if (words.Length != index + 2) return false;
                var unit = VietnameseUnit(words[index + 1], true);
                if (unit <= 0) return false;
                value += unit;
                return true;
            }
            // After a hundred, a single remaining word must be "mười", so "ba trăm năm" is
            // rejected.
            if (words.Length == index + 1 && words[index] != "mười") return false;
        }
        var remaining = words.Length - index;
        if (remaining <= 0) return false;
        var digit = Array.IndexOf(VietnameseDigits, words[index]);
        if (remaining == 1 && digit >= 0)
        {
            value += digit;
            return true;
        }
        if (words[index] == "mười")
        {
            // "mười" may be followed by at most one unit, and "năm" is rejected there (fifteen is
            // "mười lăm").
            if (remaining > 2) return false;
            value += 10;
            if (remaining == 1) return true;
            var unit = VietnameseUnit(words[index + 1], false);
            if (unit <= 0) return false;
            value += unit;
            return true;
        }
        // The tens form needs a digit of 2–9 followed by "mươi" and at most one unit word.
        if (digit < 2 || remaining < 2 || remaining > 3 || words[index + 1] != "mươi") return false;
        value += digit * 10;
        if (remaining == 2) return true;
        var unitValue = VietnameseUnit(words[index + 2], false);
        if (unitValue <= 0) return false;
        value += unitValue;
        return true;
    }

    /// <summary>
    /// Rewrites "&lt;whole&gt; point &lt;fraction&gt; percent", or the Vietnamese "phẩy … phần
    /// trăm" form, as "whole.fraction" and leaves the percent word in place. For example "twelve
    /// point five percent" becomes "12.5 percent", which NormalizeQuantity later keys as "125#d1%".
    /// </summary>
    private static string NormalizeSpokenDecimalPercentages(
        string text,
        bool vietnamese,
        IEnumerable<string> protectedTerms)
    {
        var spans = protectedTerms
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .SelectMany(term => Regex.Matches(
                text,
                Regex.Escape(term),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Cast<Match>())
            .Select(match => (match.Index, End: match.Index + match.Length))
            .ToArray();
        var words = Regex.Matches(text, @"[\p{L}\p{N}]+", RegexOptions.CultureInvariant).Cast<Match>().ToArray();
        var normalized = new System.Text.StringBuilder();
        var start = 0;
        var marker = vietnamese ? "phẩy" : "point";

        // A token counts as part of a number when it is all ASCII digits or a number word. English
        // also admits "and".
        bool IsWord(Match token)
        {
            var word = token.Value.ToLowerInvariant();
            if (token.Value.All(char.IsAsciiDigit)) return true;
            return vietnamese
                ? VietnameseNumberWords.Contains(word)
                : SmallCardinals.Contains(word) ||
                  TensCardinals.Contains(word) ||
                  CardinalScales.ContainsKey(word) ||
                  word is "hundred" or "and";
        }

        // Vietnamese number words must be separated by whitespace; English ones by whitespace or a
        // single hyphen.
        bool BridgesToWord(Match left, Match right) =>
            Regex.IsMatch(
                text[(left.Index + left.Length)..right.Index],
                vietnamese ? @"^\s+$" : @"^(?:\s+|-)$",
                RegexOptions.CultureInvariant);

        // The marker needs a token on each side, so it cannot be the first or last token.
        for (var markerIndex = 1; markerIndex + 1 < words.Length; markerIndex++)
        {
            if (!words[markerIndex].Value.Equals(marker, StringComparison.OrdinalIgnoreCase))
                continue;
            // The marker must be separated from both neighbours by whitespace only.
            if (!Regex.IsMatch(
                    text[(words[markerIndex - 1].Index + words[markerIndex - 1].Length)..words[markerIndex].Index],
                    @"^\s+$",
                    RegexOptions.CultureInvariant) ||
                !Regex.IsMatch(
                    text[(words[markerIndex].Index + words[markerIndex].Length)..words[markerIndex + 1].Index],
                    @"^\s+$",
                    RegexOptions.CultureInvariant))
                continue;

            // Extends left over at most 32 number tokens.
            var wholeStart = markerIndex;
            while (wholeStart > 0 &&
                   markerIndex - wholeStart < 32 &&
                   IsWord(words[wholeStart - 1]) &&
                   BridgesToWord(words[wholeStart - 1], words[wholeStart]))
            {
                wholeStart--;
            }
            // A leading "and" is dropped from the English whole part.
            if (!vietnamese)
            {
                while (wholeStart < markerIndex &&
                       words[wholeStart].Value.Equals("and", StringComparison.OrdinalIgnoreCase))
                    wholeStart++;
            }
            // Extends right over at most 32 fraction tokens.
            var fractionEnd = markerIndex + 1;
            while (fractionEnd < words.Length &&
                   fractionEnd - markerIndex <= 32 &&
                   IsWord(words[fractionEnd]) &&
                   BridgesToWord(words[fractionEnd - 1], words[fractionEnd]))
            {
                fractionEnd++;
            }
            if (wholeStart == markerIndex || fractionEnd == markerIndex + 1) continue;

            var begin = words[wholeStart].Index;
            var finish = words[fractionEnd - 1].Index + words[fractionEnd - 1].Length;
            // Skips candidates that overlap text already rewritten or a protected term.
            if (begin < start || spans.Any(span => begin < span.End && finish > span.Index))
                continue;
            if (begin > 0 && (char.IsLetterOrDigit(text[begin - 1]) || "_./-+".Contains(text[begin - 1])))
                continue;
            if (finish < text.Length && (char.IsLetterOrDigit(text[finish]) || "_/-".Contains(text[finish])))
                continue;
            // A preceding sign word, sign character or another decimal marker leaves the phrase
            // untouched, so "minus twelve point five percent" keeps its sign in words.
            if (Regex.IsMatch(
                    text[..begin],
                    @"\b(?:point|phẩy|minus|negative|plus|positive|âm|dương)\s*$|[+-]\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                continue;
            // Only phrases directly followed by a percent word are rewritten.
            if (!Regex.IsMatch(
                    text[finish..],
                    vietnamese ? @"^\s+phần\s+trăm\b" : @"^\s+(?:percent\b|per\s+cent\b)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                continue;

            var whole = words[wholeStart..markerIndex].Select(token => token.Value.ToLowerInvariant()).ToArray();
            var fraction = words[(markerIndex + 1)..fractionEnd].Select(token => token.Value.ToLowerInvariant()).ToArray();
            if (!TryReadSpokenPercentageWhole(whole, vietnamese, out var wholeValue) ||
                !TryReadSpokenPercentageFraction(
                    fraction,
                    vietnamese,
                    text[(words[markerIndex + 1].Index)..finish].Contains('-'),
                    out var fractionValue))
                continue;

            normalized.Append(text, start, begin - start)
                      .Append(wholeValue.ToString(CultureInfo.InvariantCulture))
                      .Append('.')
                      .Append(fractionValue);
            start = finish;
            // Resumes after the fraction so its tokens are not reused as a marker's neighbours.
            markerIndex = fractionEnd - 1;
        }

        return normalized.Append(text, start, text.Length - start).ToString();
    }

    /// <summary>
    /// A single all-digit token is parsed directly. Mixing digits with number words fails;
    /// otherwise the language's cardinal reader is used.
    /// </summary>
    private static bool TryReadSpokenPercentageWhole(string[] words, bool vietnamese, out long value)
    {
        value = 0;
        if (words.Length == 0) return false;
        if (words.Length == 1 && words[0].All(char.IsAsciiDigit))
            return long.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out value);
        if (words.Any(word => word.Any(char.IsAsciiDigit))) return false;
        if (!vietnamese) return TryReadCardinal(words, out value);
        return TryReadVietnameseCardinal(words, out value);
    }

    /// <summary>
    /// A single one- or two-digit token is kept verbatim. One or two digit words are read digit by
    /// digit unless hyphenated, so "five two" gives "52". Otherwise the words must read as a number
    /// of 10–99, as in "twenty-five" giving "25".
    /// </summary>
    private static bool TryReadSpokenPercentageFraction(
        string[] words,
        bool vietnamese,
        bool hyphenated,
        out string fraction)
    {
        fraction = "";
        if (words.Length == 1 && words[0].Length is 1 or 2 &&
            words[0].All(char.IsAsciiDigit))
        {
            fraction = words[0];
            return true;
        }

        var digits = words
            .Select(word => vietnamese
                ? Array.IndexOf(VietnameseDigits, word)
                : Array.IndexOf(SmallCardinals, word))
            .ToArray();
        if (!hyphenated && digits.Length is 1 or 2 && digits.All(digit => digit is >= 0 and <= 9))
        {
            fraction = string.Concat(digits.Select(digit => digit.ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        if (!TryReadSpokenPercentageWhole(words, vietnamese, out var value) ||
            (value is < 10 or > 99))
            return false;
        fraction = value.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Compares clock times on both sides and then blanks the parts that would break the plain
    /// number check. For example "9:00 am" against "9 giờ sáng" would otherwise leave the source
    /// key "00" unmatched.
    /// </summary>
    private static (string Source, string Target) WithoutEquivalentWholeHourMinutes(
        string source,
        string target,
        ContextualTranslationRequest request,
        List<string> issues)
    {
        var protectedTerms = request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.Name));
        var sourceClocks = ReadClocks(source, request.SourceLanguage, protectedTerms).ToArray();
        var targetClocks = ReadClocks(target, request.TargetLanguage,
            request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.StandardForm))).ToArray();
        static string Mask(string text, Clock[] clocks, Clock[] counterparts)
        {
            // For clocks with an equivalent counterpart, the minute digits are blanked, and so is
            // a leading zero of the hour. This lets "09" key as "9" while the hour is still
            // compared as a number.
            var dropped = clocks.Where(source => (source.MinuteIndex >= 0 || text[source.HourIndex] == '0') && counterparts.Any(other => Equivalent(source, other))).ToArray();
            if (dropped.Length == 0) return text;
            var masked = text.ToCharArray();
            foreach (var clock in dropped)
            {
                if (clock.MinuteIndex >= 0)
                    Array.Fill(masked, ' ', clock.MinuteIndex, clock.MinuteLength);
                if (text[clock.HourIndex] == '0') masked[clock.HourIndex] = ' ';
            }
            return new string(masked);
        }

        // Time changes are reported only when the translation has at least one recognized clock.
        // Otherwise only the number check applies.
        if (targetClocks.Length > 0)
        {
            foreach (var clock in sourceClocks.DistinctBy(clock => (clock.Hour, clock.Minute, clock.Period)))
            {
                if (!targetClocks.Any(other => Equivalent(clock, other)))
                    issues.Add("Thời gian thay đổi: " + source[clock.HourIndex..clock.EndIndex]);
            }
        }

        return (
            Mask(source, sourceClocks, targetClocks),
            Mask(target, targetClocks, sourceClocks));
    }

    /// <summary>
    /// Tells whether a product-code match in the raw source lies inside a source clock span with an
    /// equivalent target clock. The source clocks are read from the same raw text so the indexes
    /// line up.
    /// </summary>
    private static bool IsEquivalentClockCode(
        ContextualTranslationRequest request,
        string targetData,
        Match code)
    {
        var sourceClocks = ReadClocks(
            request.SourceText,
            request.SourceLanguage,
            request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.Name)))
            .Where(clock => code.Index >= clock.HourIndex &&
                            code.Index + code.Length <= clock.EndIndex)
            .ToArray();
        if (sourceClocks.Length == 0) return false;
        var targetClocks = ReadClocks(targetData, request.TargetLanguage,
            request.DoNotTranslate.Concat(request.ProperNames.Select(name => name.StandardForm)));
        return targetClocks.Any(target => sourceClocks.Any(source => Equivalent(source, target)));
    }

    /// <summary>
    /// Compares 12-hour values as stored, with no conversion to 24-hour time.
    /// </summary>
    private static bool Equivalent(Clock left, Clock right) =>
        left.Hour == right.Hour && left.Minute == right.Minute && left.Period == right.Period;

    /// <summary>
    /// Finds 12-hour clock mentions in English or Vietnamese; other languages yield none. English
    /// takes "h[:mm]" with an am/pm form or morning/afternoon/evening, optionally led by a day word
    /// or "in the". Vietnamese takes am/pm, "h:mm [giờ] &lt;period&gt;" or "h giờ [m [phút]]
    /// &lt;period&gt;".
    /// </summary>
    private static IEnumerable<Clock> ReadClocks(
        string text,
        string language,
        IEnumerable<string> protectedTerms)
    {
        var primaryLanguage = language.Split('-')[0].ToLowerInvariant();
        string? pattern = primaryLanguage switch
        {
            "en" => @"(?<![\p{L}\d/_:.-])(?<hour>\d{1,2})(?::(?<minute>[0-5]\d))?\s*(?:(?<period>a\.?\s*m\.?|p\.?\s*m\.?)|(?:(?:this|tomorrow|today|yesterday)\s+|in\s+the\s+)?(?<period>morning|afternoon|evening))(?![\p{L}\d])",
            "vi" => @"(?<![\p{L}\d/_:.-])(?<hour>\d{1,2})(?:(?::(?<minute>[0-5]\d))?\s*(?<period>a\.?\s*m\.?|p\.?\s*m\.?)|:(?<minute>[0-5]\d)(?:\s*giờ)?\s+(?<period>sáng|trưa|chiều|tối)|\s*giờ(?:\s+(?<minute>\d{1,2})(?:\s*phút)?)?\s+(?<period>sáng|trưa|chiều|tối))(?![\p{L}\d])",
            _ => null
        };
        if (pattern is null) yield break;
        var terms = protectedTerms.Where(term => !string.IsNullOrWhiteSpace(term)).ToArray();

        foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            var hourGroup = match.Groups["hour"];
            var minuteGroup = match.Groups["minute"];
            // Hours must be 1–12. A match that overlaps a protected term or sits next to a code
            // label is skipped.
            if (!int.TryParse(hourGroup.Value, out var hour) || hour is < 1 or > 12 ||
                terms.Any(term => OccursOutside(text, term, match)) ||
                HasCodeLabel(text, match.Index, match.Index + match.Length))
                continue;
            var minute = 0;
            // The Vietnamese minute after "giờ" allows any two digits, so values above 59 are
            // rejected here.
            if (minuteGroup.Success &&
                (!int.TryParse(minuteGroup.Value, out minute) || minute is < 0 or > 59))
                continue;

            // Dots and spaces are removed, so "a. m." becomes "am". Only am, morning and sáng map
            // to "am"; trưa, chiều, tối and the other forms map to "pm".
            var period = string.Concat(match.Groups["period"].Value.Where(character => character != '.' && !char.IsWhiteSpace(character)))
                .ToLowerInvariant();
            yield return new Clock(
                hour,
                minute,
                period is "am" or "morning" or "sáng" ? "am" : "pm",
                hourGroup.Index,
                minuteGroup.Success ? minuteGroup.Index : -1,
                minuteGroup.Length,
                match.Index + match.Length);
        }
    }

    /// <summary>
    /// Returns true when any case-insensitive occurrence of the term overlaps the match span.
    /// Occurrences are scanned left to right without overlapping each other.
    /// </summary>
    private static bool OccursOutside(string text, string term, Match match)
    {
        var index = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            if (index < match.Index + match.Length && index + term.Length > match.Index) return true;
            index = text.IndexOf(term, index + term.Length, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Looks within 40 characters on each side for a code label before the span (such as "code:",
    /// "SKU #" or "mã") or a phrase after it (such as "is the product code" or "là mã").
    /// </summary>
    private static bool HasCodeLabel(string text, int start, int end)
    {
        var before = text[Math.Max(0, start - 40)..start];
        var after = text[end..Math.Min(text.Length, end + 40)];
        return Regex.IsMatch(
                   before,
                   @"\b(?:code|sku|model|serial|identifier|id|mã)\s*[:#-]?\s*$",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
               Regex.IsMatch(
                   after,
                   @"^\s+(?:is|là)\s+(?:(?:the|a|an|một)\s+)?(?:product\s+)?(?:code|sku|model|serial|identifier|id|mã)\b",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The index equals the value. "năm" appears here as five and is also a year word.
    /// </summary>
    private static readonly string[] VietnameseDigits =
    ["không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín"];
    private static readonly Dictionary<string, long> VietnameseScales = new(StringComparer.Ordinal)
    {
        ["nghìn"] = 1_000,
        ["ngàn"] = 1_000,
        ["triệu"] = 1_000_000,
        ["tỷ"] = 1_000_000_000
    };
    /// <summary>
    /// Every word that may belong to a Vietnamese number run, including the unit variants mốt, tư
    /// and lăm and the connectors linh and lẻ.
    /// </summary>
    private static readonly HashSet<string> VietnameseNumberWords = new(
        VietnameseDigits.Concat(["mười", "mươi", "trăm", "linh", "lẻ", "mốt", "tư", "lăm"]).Concat(VietnameseScales.Keys),
        StringComparer.Ordinal);
    /// <summary>
    /// Nouns after which a single word of value two or more counts as a quantity.
    /// </summary>
    private static readonly Regex VietnameseQuantityUnit = new(
        @"^\s+(?:phần\s+trăm|đô\s+la|đồng|euro|yên|giờ|phút|ngày|tháng|năm|thùng|hộp|ki\s+lô\s+gam|tấn|lô|bộ|đoạn|giai\s+đoạn|câu|nội\s+dung|mục|việc)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex VietnameseActionUnit = new(
        @"^\s+(?:hành\s+động|điều|vấn\s+đề|nhiệm\s+vụ)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads a unit word after mười, mươi or linh/lẻ: mốt is 1, tư is 4, lăm is 5. "năm" is
    /// rejected unless allowNam is true. "không" gives 0 and an unknown word gives -1, and callers
    /// reject both through their "&lt;= 0" checks.
    /// </summary>
    private static int VietnameseUnit(string word, bool allowNam) => word switch
    {
        "mốt" => 1,
        "tư" => 4,
        "lăm" => 5,
        "năm" when !allowNam => -1,
        _ => Array.IndexOf(VietnameseDigits, word)
    };
}
