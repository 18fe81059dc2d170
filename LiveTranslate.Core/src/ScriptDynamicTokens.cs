/*
 * Scans text with one regex for standalone runs of capital letters, for numbers with an optional
 * currency or percent mark, and for numbers with a currency sign in front, returning each match
 * with a kind, offset and length.
 */
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

public static partial class ScriptDynamicTokens
{
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:[\p{Lu}]{2,}[\p{Lu}\p{N}_-]*|\p{N}[\p{N}.,:/-]*(?:\s?[%€$₫]|\s?(?:USD|EUR|VND|đồng))?|[$€₫]\s?\p{N}[\p{N}.,:/-]*)(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex DynamicValuePattern();

    public static IReadOnlyList<ScriptDynamicToken> Detect(string text)
    {
        var result = new List<ScriptDynamicToken>();
        foreach (Match match in DynamicValuePattern().Matches(text))
        {
            var value = match.Value;
            // Checks run in order: '%' wins. Digits plus '/', or plus '-' with six or more digits,
            // mean date-or-code. So '12-3' stays number-or-code.
            var kind = value.Contains('%') ? "percentage"
                : value.Any(char.IsDigit) && (value.Contains('/') || (value.Contains('-') && value.Count(char.IsDigit) >= 6)) ? "date-or-code"
                : value.Any(char.IsDigit) ? "number-or-code" : "name-or-code";
            result.Add(new ScriptDynamicToken(kind, value, match.Index, match.Length));
        }
        return result;
    }
}
