/*
 * Restores the exact vocabulary spelling of codes found in transcribed text. The constructor keeps
 * entries of 3 to 100 characters that contain both a letter and a digit. It reduces each entry to
 * its uppercase letters and digits and drops entries whose reduced forms collide. Each remaining
 * code gets a case-insensitive regex that allows spaces, dots, slashes, hyphens or underscores
 * between its characters and refuses matches inside a longer token. Format applies these regexes
 * with the longest key first.
 */
using System.Text.RegularExpressions;

namespace LiveTranslate.Providers.OpenAI;

internal sealed class TranscriptionCodeFormatter
{
    private readonly (string Code, Regex Regex)[] codes;

    public TranscriptionCodeFormatter(IEnumerable<string> vocabulary)
    {
        codes = vocabulary
            .Where(code => code.Length is >= 3 and <= 100 &&
                Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9._/-]*$") &&
                code.Any(char.IsLetter) &&
                code.Any(char.IsDigit))
            .Distinct(StringComparer.Ordinal)
            .Select(code => new
            {
                Code = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant(),
                Original = code
            })
            .GroupBy(item => item.Code)
            .Where(group => group.Count() == 1)
            .OrderByDescending(group => group.Key.Length)
            .Select(group => (
                Code: group.Single().Original,
                Regex: new Regex(
                    @"(?<![A-Za-z0-9_./-])" +
                    string.Join(@"[\s._/-]*", group.Key.Select(character =>
                        Regex.Escape(character.ToString()))) +
                    @"(?![A-Za-z0-9_/-]|\.[A-Za-z0-9])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100))))
            .ToArray();
    }

    public string Format(string text, out int changes)
    {
        var count = 0;
        foreach (var code in codes)
        {
            text = code.Regex.Replace(text, match =>
            {
                // A match that is already spelled exactly is left as found and not counted. For
                // example, with the code AB-12, the text "ab 12" is replaced and adds one change.
                if (match.Value == code.Code)
                {
                    return match.Value;
                }

                count += 1;
                return code.Code;
            });
        }

        changes = count;
        return text;
    }
}
