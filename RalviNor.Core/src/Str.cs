using System.Globalization;
using System.Text;

namespace RalviNor.Core;

/// <summary>
/// Character classification and string shaping shared by the text stages.
/// </summary>
internal static class Str
{
    /// <summary>First letter in upper case, the rest untouched; empty and single-character strings included.</summary>
    public static string Capitalized(string text) =>
        text.Length == 0 ? text : text[..1].ToUpperInvariant() + text[1..];

    /// <summary>Removes ordinary, no-break and thin spaces and tabs at either end; line breaks are structure.</summary>
    public static string TrimSpaces(string text) => text.Trim(' ', '\t', '\u00A0', '\u2009', '\u202F');

    /// <summary>Trims characters matching <paramref name="trimmed"/> from both ends.</summary>
    public static string Trim(string text, Func<char, bool> trimmed)
    {
        // An all-trimmed or empty string ends with start equal to end and yields an empty string.
        var start = 0;
        var end = text.Length;
        while (start < end && trimmed(text[start])) start++;
        while (end > start && trimmed(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>Maximal runs of letters and numbers, i.e. the words and numerals.</summary>
    public static string[] LettersAndNumbers(string text)
    {
        var words = new List<string>();
        var start = -1;
        // Running one index past the end closes a word that reaches the end of the text.
        for (var i = 0; i <= text.Length; i++)
        {
            var inside = i < text.Length && (char.IsLetter(text[i]) || char.IsNumber(text[i]));
            if (inside && start < 0) start = i;
            else if (!inside && start >= 0)
            {
                words.Add(text[start..i]);
                start = -1;
            }
        }
        return words.ToArray();
    }

    /// <summary>
    /// Letters, digits and combining marks — the characters that belong to words in any script — are
    /// alphanumeric. Punctuation, symbols, separators and controls are not.
    /// </summary>
    public static bool IsAlphanumeric(char c)
    {
        // IsNumber adds numerals beyond decimal digits, such as superscripts and Roman numerals,
        // which IsLetterOrDigit misses.
        var alphanumeric = char.IsLetterOrDigit(c) || char.IsNumber(c);
        if (!alphanumeric)
        {
            var category = char.GetUnicodeCategory(c);
            alphanumeric = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                                    or UnicodeCategory.EnclosingMark;
        }
        return alphanumeric;
    }

    /// <summary>
    /// NFD decomposition with non-spacing marks dropped, then NFC recomposition.
    /// </summary>
    public static string FoldDiacritics(string text)
    {
        // FormD splits a precomposed letter into base plus mark, so "é" becomes "e" followed by a
        // mark that the loop drops.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
        }
        // Recomposition rejoins marks that are kept, such as spacing combining marks, with their
        // base letters.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
