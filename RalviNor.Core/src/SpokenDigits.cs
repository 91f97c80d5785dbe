using System.Text;

namespace RalviNor.Core;

/// <summary>
/// Figures dictated digit by digit ("vier zwei", "4 2", "null eins sieben eins") and the
/// place where the written text shows them again as one figure ("42", "0171", "0171 23").
/// </summary>
public static class SpokenDigits
{
    /// <summary>Two or more spoken digits in a row: where they stand and the figure they spell.</summary>
    public sealed record Run(int Start, int End, string Digits);

    /// <summary>
    /// The runs of a dictation. A digit is a single numeral or a digit word, German or English;
    /// only whitespace may stand between two digits of one run. "ein" and "eine" are articles,
    /// not digits.
    /// </summary>
    public static IReadOnlyList<Run> Runs(string text)
    {
        var runs = new List<Run>();
        var digits = new StringBuilder();
        var start = 0;
        var end = 0;
        void Flush()
        {
            // A single digit is an ordinary number, not a figure dictated digit by digit.
            if (digits.Length >= 2) runs.Add(new Run(start, end, digits.ToString()));
            digits.Clear();
        }
        foreach (System.Text.RegularExpressions.Match word in Rx.Get(@"[\p{L}\p{N}]+", Rx.CaseSensitive).Matches(text))
        {
            if (Digit(word.Value) is not { } digit)
            {
                Flush();
                continue;
            }
            if (digits.Length > 0 && !text[end..word.Index].All(char.IsWhiteSpace)) Flush();
            if (digits.Length == 0) start = word.Index;
            digits.Append(digit);
            end = word.Index + word.Length;
        }
        Flush();
        return runs;
    }

    private static char? Digit(string word)
    {
        if (word.Length == 1 && char.IsAsciiDigit(word[0])) return word[0];
        var lower = word.ToLowerInvariant();
        if (lower is "ein" or "eine") return null;
        var value = GermanNumbers.Parse(lower) ?? EnglishNumbers.Units.GetValueOrDefault(lower, -1);
        return value is >= 0 and < 10 ? (char)('0' + value) : null;
    }

    /// <summary>
    /// The first figure of the written text that spells exactly these digits and claims no
    /// position in <paramref name="owned"/>: it starts and ends at a figure's edge, and only
    /// spaces, hyphens, slashes or points may group its digits ("0171 23", "42-17"). Its
    /// positions are every index from start to end.
    /// </summary>
    public static (int Start, int End, IReadOnlyList<int> Positions)? Figure(string digits, string output, IReadOnlySet<int> owned)
    {
        for (var start = 0; start < output.Length; start++)
        {
            if (output[start] != digits[0] || (start > 0 && char.IsAsciiDigit(output[start - 1]))) continue;
            var index = start;
            var matched = 0;
            while (index < output.Length && matched < digits.Length)
            {
                if (output[index] == digits[matched]) matched++;
                else if (char.IsAsciiDigit(output[index]) || !(char.IsWhiteSpace(output[index]) || output[index] is '-' or '/' or '.')) break;
                index++;
            }
            // The figure must end with the last digit, so "42" is not found inside "421".
            if (matched < digits.Length || (index < output.Length && char.IsAsciiDigit(output[index]))) continue;
            var positions = Enumerable.Range(start, index - start).ToArray();
            if (!positions.Any(owned.Contains)) return (start, index, positions);
        }
        return null;
    }
}
