/*
 * Converts dictated English numbers to digits. Pattern is a regex source for finding numeric
 * spans; Value rewrites one span, passing digit forms through, splitting at "point" and recursing
 * on the whole part, and handing integers to Parse. Parse sums numbers containing "hundred" or
 * "thousand" and otherwise concatenates digit groups, as in "nineteen eighty four". Ordinal reads
 * days of the month.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// English number words to digits, including dictated decimals and ordinal days.
/// </summary>
public static class EnglishNumbers
{
    public static readonly Dictionary<string, int> Units = new()
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
    };

    public static readonly Dictionary<string, int> Teens = new()
    {
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14,
        ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
    };

    public static readonly Dictionary<string, int> Tens = new()
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60,
        ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    /// <summary>
    /// Yields one capture group: comma-grouped digits, plain digits with optional decimal, or a run
    /// of number words with an optional spoken decimal.
    /// </summary>
    static string BuildPattern()
    {
        var all = Units.Keys.Concat(Teens.Keys).Concat(Tens.Keys).Append("hundred").Append("thousand").Append("oh");
        // Longer words come first because alternation takes the first branch that matches, so
        // "seventeen" would otherwise match only as "seven".
        var words = "(?:" + string.Join("|", all.OrderByDescending(w => w.Length)) + ")";
        // Words may be joined by spaces, hyphens or "and"; a leading "a" is allowed only before
        // hundred or thousand, matching Parse's rewrite of "a" to "one".
        var group = "(?:a\\s+(?=hundred|thousand))?" + words + "(?:(?:[\\s-]+|\\s+and\\s+)" + words + ")*";
        var digit = "(?:" + string.Join("|", Units.Keys.Order(StringComparer.Ordinal)) + "|oh)";
        return "(\\d{1,3}(?:,\\d{3})+(?:\\.\\d+)?|\\d+(?:\\.\\d+)?|" + group +
               "(?:\\s+point\\s+(?:\\d+|" + digit + "(?:\\s+" + digit + ")*))?)";
    }

    public static readonly string Pattern = BuildPattern();

    /// <summary>Display renderer: digits stay digits, spelled-out numbers
    /// become digits ("thirty-seven" → "37", "a thousand two hundred" → "1200"),
    /// compound decimals keep their point.</summary>
    public static string? Value(string text)
    {
        var trimmed = Str.TrimSpaces(text);
        if (Rx.Get("\\A(?:\\d+(?:\\.\\d+)?|\\d{1,3}(?:,\\d{3})+(?:\\.\\d+)?)\\z", RegexOptions.CultureInvariant).IsMatch(trimmed)) return trimmed;
        var point = Rx.Get("\\s+point\\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(trimmed);
        if (point.Success)
        {
            var left = Value(trimmed[..point.Index]);
            if (left is null) return null;
            var digits = trimmed[(point.Index + point.Length)..].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.ToLowerInvariant()).ToArray();
            // A single run of digits is kept as written, so its leading zeros survive.
            if (digits.Length == 1 && digits[0].All(char.IsNumber))
                return left + "." + digits[0];
            // Each spoken digit maps to one character, so "point oh seven" becomes ".07"; any word
            // that is not a unit or "oh" rejects the whole number.
            var values = digits.Select(d => d == "oh" ? 0 : Units.TryGetValue(d, out var v) ? v : (int?)null).ToArray();
            if (values.Any(v => v is null)) return null;
            return left + "." + string.Concat(values.Select(v => v!.Value.ToString(CultureInfo.InvariantCulture)));
        }
        return Parse(trimmed) is { } n ? n.ToString(CultureInfo.InvariantCulture) : null;
    }

    public static int? Parse(string text)
    {
        var words = text.ToLowerInvariant().Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w != "and").ToList();
        if (words.Count > 1 && words[0] == "a" && (words[1] == "hundred" || words[1] == "thousand"))
            words[0] = "one";
        if (words.Count == 0) return null;
        if (words.Contains("hundred") || words.Contains("thousand")) return Scaled(words);

        // Each group records its digit width so later groups can be zero-padded: "nineteen oh
        // five" gives (19,2),(5,2), rendered "19" + "05" = 1905.
        var groups = new List<(int Value, int Width)>();
        var i = 0;
        while (i < words.Count)
        {
            var word = words[i];
            if (Tens.TryGetValue(word, out var ten))
            {
                // A tens word absorbs a following non-zero unit, so "forty two" is one group of
                // 42, while "twenty zero" stays two groups and reads as 200.
                if (i + 1 < words.Count && Units.TryGetValue(words[i + 1], out var unit) && unit > 0)
                {
                    groups.Add((ten + unit, 2));
                    i += 2;
                    continue;
                }
                groups.Add((ten, 2));
            }
            else if (Teens.TryGetValue(word, out var teen)) groups.Add((teen, 2));
            else if (word == "oh")
            {
                // "oh" must follow a group and precede a unit, standing for a zero-padded pair; a
                // leading or trailing "oh" yields null.
                if (groups.Count == 0 || i + 1 >= words.Count || !Units.TryGetValue(words[i + 1], out var unit)) return null;
                groups.Add((unit, 2));
                i += 2;
                continue;
            }
            else if (Units.TryGetValue(word, out var digit)) groups.Add((digit, 1));
            else return null;
            i++;
        }
        if (groups.Count == 1) return groups[0].Value;
        var digits = string.Concat(groups.Select((group, offset) =>
            offset == 0 ? group.Value.ToString(CultureInfo.InvariantCulture) : group.Value.ToString("D" + group.Width, CultureInfo.InvariantCulture)));
        // More than six digits is rejected, keeping the result within Scaled's limit of 999,999
        // and inside int.
        return digits.Length > 6 ? null : int.Parse(digits, CultureInfo.InvariantCulture);
    }

    static int? Scaled(List<string> words)
    {
        // total holds completed thousands and current the part below them: "two thousand three
        // hundred five" gives total 2000, then current 3 × 100 + 5, so 2305.
        var total = 0;
        var current = 0;
        foreach (var word in words)
        {
            // "hundred" multiplies everything gathered so far, so "twenty one hundred" reads 2100;
            // a bare scale word counts as one of it.
            if (Units.TryGetValue(word, out var unit)) current += unit;
            else if (Teens.TryGetValue(word, out var teen)) current += teen;
            else if (Tens.TryGetValue(word, out var ten)) current += ten;
            else if (word == "hundred") current = Math.Max(current, 1) * 100;
            else if (word == "thousand")
            {
                total += Math.Max(current, 1) * 1000;
                current = 0;
            }
            else return null;
        }
        var number = total + current;
        return number <= 999_999 ? number : null;
    }

    static readonly Dictionary<string, int> ordinals = new()
    {
        ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5,
        ["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9, ["tenth"] = 10,
        ["eleventh"] = 11, ["twelfth"] = 12, ["thirteenth"] = 13, ["fourteenth"] = 14, ["fifteenth"] = 15,
        ["sixteenth"] = 16, ["seventeenth"] = 17, ["eighteenth"] = 18, ["nineteenth"] = 19, ["twentieth"] = 20,
        ["thirtieth"] = 30,
    };

    public static int? Ordinal(string text)
    {
        var trimmed = Str.TrimSpaces(text.ToLowerInvariant());
        // The suffix is not checked against the number, so "1th" reads as 1; only days 1 to 31
        // pass.
        var digits = Rx.Get("\\A(\\d{1,2})(?:st|nd|rd|th)\\z", RegexOptions.CultureInvariant).Match(trimmed);
        if (digits.Success)
        {
            var day = int.Parse(digits.Groups[1].Value, CultureInfo.InvariantCulture);
            return day is >= 1 and <= 31 ? day : null;
        }
        var words = trimmed.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !ordinals.TryGetValue(words[^1], out var unit)) return null;
        if (words.Length == 1) return unit;
        // A compound is a tens word plus an ordinal below ten, as in "twenty-first"; "thirty
        // second" sums to 32 and is rejected.
        if (words.Length != 2 || !Tens.TryGetValue(words[0], out var tens) || unit >= 10) return null;
        var compound = tens + unit;
        return compound is >= 1 and <= 31 ? compound : null;
    }
}
