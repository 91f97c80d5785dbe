using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>Deterministic detection of code identifiers in a transcript: backtick-quoted
/// spans and words shaped like code (inner capitals, snake_case, dotted names, paths, flags).
/// These must be shown exactly as they would appear in code.</summary>
public static class CodeIdentifiers
{
    public static IReadOnlyList<string> Find(string text)
    {
        var found = new List<string>();

        // Backtick-quoted text is always an identifier/snippet.
        foreach (Match m in Regex.Matches(text, @"`([^`]+)`"))
            found.Add(m.Groups[1].Value);

        // Work on the rest of the text with backticked spans removed.
        var stripped = Regex.Replace(text, @"`[^`]+`", " ");

        // Split with no arguments breaks on any whitespace, including tabs and line breaks.
        foreach (var raw in stripped.Split())
        {
            // Trim punctuation that sticks to words, but keep internal "."/"/" structure.
            var word = Str.Trim(raw, ch => ",;:!?()\"'„“”".Contains(ch));
            // Drop one trailing period when it is the word's only dot, or when it ends a dotted name
            // whose last part has two or more characters ("schema.json."; "z.B." keeps its dot).
            if (word.EndsWith('.') && (!word[..^1].Contains('.') || Regex.IsMatch(word, @"\.[A-Za-z0-9_]{2,}\.\z"))) word = word[..^1];
            if (word.Length < 3) continue;

            // A capital after the first letter plus any lowercase counts, so "iPhone" matches but
            // "HTTP" does not.
            var hasInnerCase = word.Skip(1).Any(char.IsUpper) && word.Any(char.IsLower);
            var snake = word.Contains('_');
            var dotted = Regex.IsMatch(word, @"\A[A-Za-z0-9_]+(\.[A-Za-z0-9_]+)+\z"); // schema.json
            var path = word.Contains('/');
            var flag = word.StartsWith('-') && word.Length > 1;

            if (hasInnerCase || snake || dotted || path || flag)
                found.Add(word);
        }

        // Duplicates are removed and results sorted ordinally, so output order does not depend on
        // text order.
        return found.Distinct().Order(StringComparer.Ordinal).ToArray();
    }
}
