/*
 * Checks the embedded catalog of translation correction rules and how BuildHints chooses and
 * orders their guidance by mode, language pair, domain and user preferences. Guidance looks a rule
 * up by id, so the expected hint text is taken from the catalog itself.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class TranslationCorrectionsTests
{
    private static string Guidance(string id) => TranslationCorrections.Defaults.Single(rule => rule.Id == id).Guidance;

    [Fact]
    public void Embedded_catalog_loads_and_hints_follow_language_pair_and_domain()
    {
        Assert.NotEmpty(TranslationCorrections.Defaults);
        // Comparing the count of distinct ids with the count of all rules checks that no id
        // appears twice in the catalog.
        Assert.Equal(TranslationCorrections.Defaults.Count, TranslationCorrections.Defaults.Select(rule => rule.Id).Distinct().Count());

        var logistics = TranslationCorrections.BuildHints(TranslationModes.Domain, "vi-VN", "en-GB", null, "Logistics / Xuất nhập khẩu");

        // Splitting on newlines compares both which rules apply and their order; the regional tags
        // vi-VN and en-GB still match the vi to en rules.
        Assert.Equal(new[] { Guidance("opening-transition"), Guidance("address-pronouns"), Guidance("logistics-codes"),
            Guidance("quantity-confirmation"), Guidance("shipping-documents") }, logistics.Split('\n'));
        // Without the domain argument, the logistics rule is left out.
        Assert.DoesNotContain(Guidance("logistics-codes"), TranslationCorrections.BuildHints(TranslationModes.Domain, "vi", "en", null));
        Assert.DoesNotContain(Guidance("address-pronouns"), TranslationCorrections.BuildHints(TranslationModes.Script, "vi", "en",
            [new TranslationCorrectionPreference("address-pronouns", Enabled: false)]));
        // Quick mode yields no hints, and the reversed pair en to vi matches none of these rules.
        Assert.Equal("", TranslationCorrections.BuildHints(TranslationModes.Quick, "vi", "en", null));
        Assert.Equal("", TranslationCorrections.BuildHints(TranslationModes.Domain, "en", "vi", null));
    }

    [Theory]
    [InlineData("zh-TW", true)]
    [InlineData("zh-Hant-CN", true)]
    [InlineData("zh_HK", true)]
    [InlineData("zh-CN", false)]
    [InlineData("zh", false)]
    public void Chinese_rules_match_by_script_not_by_region(string sourceLanguage, bool applies)
    {
        // A user-defined rule scoped to zh-Hant. The traditional script selects it whether it is
        // named directly or implied by the TW or HK region, and with either separator; zh-CN and
        // bare zh do not select it.
        var custom = new TranslationCorrectionPreference("custom-trad", true, "Keep traditional characters.",
            "Traditional", "zh-Hant", "en", "*");

        var hints = TranslationCorrections.BuildHints(TranslationModes.Domain, sourceLanguage, "en", [custom]);

        Assert.Equal(applies, hints.Contains("Keep traditional characters."));
    }
}
