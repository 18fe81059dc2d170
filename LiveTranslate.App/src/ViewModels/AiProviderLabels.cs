using System;
using System.Text.RegularExpressions;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Presentation-only AI provider name propagation that preserves catalog IDs, transcript text,
/// prompts, exports, request codes, file names, and provider-originated response bodies.
/// </summary>
internal static class AiProviderLabels
{
    /// <summary>
    /// Lookarounds skip names inside words, paths, URLs or file names such as "gemini.json"; a
    /// trailing period alone still matches. Longer alternatives come first so "Google Gemini" is
    /// replaced once.
    /// </summary>
    static readonly Regex Names=new(@"(?<![\w./-])(?:Google/Gemini|Google Gemini|Google|Gemini|OpenAI)(?![\w/-]|\.[\w])",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
    internal static string Name(AiProvider provider)=>AiProviders.DisplayName(provider);

    /// <summary>
    /// Any match other than OpenAI, including plain "Gemini", maps to the Google display name.
    /// </summary>
    internal static string Message(string text)=>Names.Replace(text,match=>Name(match.Value.Equals("OpenAI",StringComparison.OrdinalIgnoreCase)?AiProvider.OpenAI:AiProvider.Google));
}
