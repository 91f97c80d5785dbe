using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>Explicit spoken casing commands ("camel case foo bar" -> "fooBar"). Unlike the
/// implicit dictionary casing there's no guessed word list: the user literally asked for this
/// format, so the following words are joined that way: until a follower like "and"/"und"/"is"
/// stops it (at most five words).</summary>
public static class CasingCommands
{
    public const int MaxWords = 5;

    private static readonly (string Trigger, Style Style)[] triggers =
    [
        ("(?:camel|kamel)[\\s-]*case", Style.Camel),
        ("pascal[\\s-]*case", Style.Pascal),
        ("snake[\\s-]*case", Style.Snake),
        ("(?:kebab|kebap)[\\s-]*case", Style.Kebab),
        ("(?:konstante|constant|screaming[\\s-]*snake[\\s-]*case)", Style.Constant),
    ];

    // Followers that end the casing run ("camel case do manifest und stream" keeps "und").
    private static readonly HashSet<string> stops = new()
    {
        "und", "and", "dann", "then", "oder", "or", "mit", "with", "in", "im", "auf", "für", "for",
        "zu", "to", "als", "as", "ist", "is", "aus", "from", "der", "die", "das", "the", "ein", "eine",
        "a", "an", "von", "of", "bei", "at", "nach", "after",
    };

    public enum Style { Camel, Pascal, Snake, Kebab, Constant }

    public static string Apply(string text)
    {
        // Each trigger gets its own capturing group, so group i+1 marks trigger i and the word run
        // is group triggers.Length + 1.
        var trigger = string.Join("|", triggers.Select(t => $"({t.Trigger})"));
        // The lookbehind stops triggers matching inside a longer word; the run is 1 to MaxWords
        // words on one line.
        var regex = Rx.Get($"(?<![\\p{{L}}])(?:{trigger})[,:]?[ \\t]+((?:[\\p{{L}}\\p{{N}}]+[ \\t]+){{0,{MaxWords - 1}}}[\\p{{L}}\\p{{N}}]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var words = Rx.Get(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);
        var result = new System.Text.StringBuilder(text);

        // Matches are applied from last to first so earlier match indexes stay valid after each
        // replacement.
        foreach (var match in regex.Matches(text).Reverse())
        {
            var triggerIndex = Enumerable.Range(1, triggers.Length).FirstOrDefault(i => match.Groups[i].Success);
            if (triggerIndex == 0) continue;
            var style = triggers[triggerIndex - 1].Style;
            var candidates = match.Groups[triggers.Length + 1];
            var run = new List<string>();
            var end = candidates.Index;
            // Words are searched only inside the captured run, so the stop check never looks past
            // MaxWords.
            foreach (Match candidate in words.Matches(text[..(candidates.Index + candidates.Length)], candidates.Index))
            {
                // A stop word ends the run and stays in the text; a stop word as first word leaves
                // the match untouched.
                if (stops.Contains(candidate.Value.ToLowerInvariant())) break;
                run.Add(candidate.Value);
                end = candidate.Index + candidate.Length;
            }
            // End before the follower, so the end-of-sentence period (if any) is kept.
            if (run.Count > 0)
                result.Remove(match.Index, end - match.Index).Insert(match.Index, Format(run, style));
        }
        return result.ToString();
    }

    public static string Format(IReadOnlyList<string> words, Style style)
    {
        // Words are lowercased first so "Foo BAR" in camel case gives "fooBar"; words is assumed
        // non-empty.
        var lower = words.Select(w => w.ToLowerInvariant()).ToArray();
        return style switch
        {
            Style.Camel => lower[0] + string.Concat(lower.Select(Str.Capitalized).Skip(1)),
            Style.Pascal => string.Concat(lower.Select(Str.Capitalized)),
            Style.Snake => string.Join("_", lower),
            Style.Kebab => string.Join("-", lower),
            _ => string.Join("_", lower).ToUpperInvariant(),
        };
    }
}
