/*
 * Checks DomainTranslationValidation, which compares a translation with its source for numbers,
 * product codes, dates, money, glossary terms and proper names, and
 * LocalTerminologyCandidateExtractor, which proposes glossary candidates from a document section.
 * Issues come back as "category: source value" strings, so the tests compare the part before the
 * colon.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class DomainValidationAndTerminologyTests
{
    private static readonly DomainHighAccuracySettings AllChecks = new();

    /// <summary>
    /// Builds a Vietnamese-to-English request carrying one glossary term and one proper name, so
    /// the term and name checks have something to look for; it defaults to domain mode at
    /// HighAccuracy.
    /// </summary>
    private static ContextualTranslationRequest Request(string source, string sourceLanguage = "vi",
        string targetLanguage = "en", string mode = "domain",
        DomainTranslationQuality quality = DomainTranslationQuality.HighAccuracy) =>
        new(mode, source, sourceLanguage, targetLanguage, "Logistics", "natural",
            [new ContextualTerm("vận đơn", "bill of lading", "term")],
            [new DomainProperName(Guid.NewGuid(), "Minh Phát", "Minh Phat Co.")],
            [], [], Quality: quality);

    [Fact]
    public void Validation_passes_faithful_text_names_altered_facts_and_scales_checks_by_mode()
    {
        // Holds one value of each checked kind: a product code, a date, an amount with currency, a
        // glossary term and a proper name.
        var request = Request("Lô hàng SKU-2041 giao ngày 05/03/2024, giá 1,5 triệu đồng, dùng vận đơn của Minh Phát.");

        var faithful = DomainTranslationValidation.Check(request,
            "Shipment SKU-2041 is delivered on 5 March 2024 at 1.5 million VND, using the bill of lading of Minh Phat Co.", AllChecks);
        // Changes every fact at once, swapping the code's digits, shifting the day, changing the
        // currency, replacing the term and rewriting the name, so all seven categories below must
        // appear.
        var altered = DomainTranslationValidation.Check(request,
            "Shipment SKU-2014 is delivered on 6 March 2024 at 1.5 million USD, using the waybill of Minh Company.", AllChecks);

        Assert.True(faithful.Passed, faithful.Feedback);
        // Line breaks in source and translation must not upset the number comparison.
        var lines = DomainTranslationValidation.Check(Request("Giao 15 thùng.\nKý nhận."), "Deliver 15 boxes.\nSign on receipt.", AllChecks);
        Assert.True(lines.Passed, lines.Feedback);
        Assert.Equal(new HashSet<string>
        {
            "Thiếu hoặc đổi số", "Bản dịch thêm số", "Mã sản phẩm thay đổi", "Ngày hoặc thời gian thay đổi",
            "Số tiền thay đổi hoặc đơn vị tiền tệ thay đổi", "Thiếu thuật ngữ", "Tên riêng bị thay đổi",
        }, altered.Issues.Select(issue => issue.Split(':')[0]).ToHashSet());
        // Quick mode skips validation, so even unrelated text passes.
        Assert.True(DomainTranslationValidation.Check(request with { Mode = "quick" }, "anything", AllChecks).Passed);
        // At Default quality only the number and code checks report here, although the currency,
        // term and name are also changed; the altered number is reported by its source digits
        // 2041.
        Assert.Equal(new[] { "Thiếu hoặc đổi số: 2041", "Mã sản phẩm thay đổi: SKU-2041" },
            DomainTranslationValidation.Check(request with { Quality = DomainTranslationQuality.Default },
                "Shipment SKU-2014 on 5 March 2024 at 1.5 million USD, the waybill of Minh Company.", AllChecks).Issues);
    }

    /// <summary>
    /// Each row pairs a source with a translation in another written form: a percent sign against
    /// the word, English number words against Vietnamese dot-grouped digits (two million three
    /// thousand five = 2.003.005), and 05/03/2024 against a spelled date or a numeric date. The
    /// spelled date must read 5 March while the numeric target may put month first; the failing
    /// rows change a value (15 becomes 50, 5 March becomes 3 May).
    /// </summary>
    [Theory]
    [InlineData("vi", "Tăng 12%", "en", "Up 12 percent", true)]
    [InlineData("vi", "Ngày 05/03/2024", "en", "On March 5, 2024", true)]
    [InlineData("vi", "Ngày 05/03/2024", "en", "On 03/05/2024", true)]
    [InlineData("en", "We ship two million three thousand five units", "vi", "Chúng tôi giao 2.003.005 đơn vị", true)]
    [InlineData("vi", "Giao 15 thùng", "en", "Deliver 50 boxes", false)]
    [InlineData("vi", "Ngày 05/03/2024", "en", "On 3 May 2024", false)]
    public void Numbers_and_dates_compare_by_value_across_written_forms(string sourceLanguage, string source,
        string targetLanguage, string translated, bool passes)
    {
        // Default quality is used here, which the earlier test shows still runs the number check.
        var request = Request(source, sourceLanguage, targetLanguage, quality: DomainTranslationQuality.Default);
        var result = DomainTranslationValidation.Check(request, translated, AllChecks);
        Assert.True(passes == result.Passed, result.Feedback);
    }

    [Fact]
    public void Extractor_suggests_codes_acronyms_and_domain_phrases_but_not_function_words()
    {
        // One section holding a code, an acronym, a two-word phrase and function words.
        const string Text = "The bonded warehouse stores goods under HS-8471.30 and FOB terms.";
        var source = new DocumentAnalysisSource("contract.txt", "txt", 1,
        [
            new DocumentSection("s1", 1, "Bonded warehouse", Text, Text, 0, Text.Length),
        ]);

        // Keys are the candidates' normalized text, lower-cased as the lookups below show;
        // ToDictionary would throw if two candidates shared one.
        var candidates = new LocalTerminologyCandidateExtractor().Extract(source)
            .ToDictionary(candidate => candidate.NormalizedText);

        Assert.Equal(TerminologyCandidateType.RecognitionVocabulary, candidates["hs-8471.30"].SuggestedType);
        Assert.Equal(TerminologyCandidateType.RecognitionVocabulary, candidates["fob"].SuggestedType);
        Assert.Equal(TerminologyCandidateType.Terminology, candidates["bonded warehouse"].SuggestedType);
        // The full phrase must score higher than its first word alone.
        Assert.True(candidates["bonded warehouse"].ConfidenceScore > candidates["bonded"].ConfidenceScore);
        Assert.DoesNotContain(candidates.Keys, key => key.StartsWith("the ") || key == "and");
    }
}
