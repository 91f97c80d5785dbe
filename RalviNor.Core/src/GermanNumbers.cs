/*
 * Turns spoken German number words into digits. Value splits a phrase at the word komma, returns
 * text already in digits unchanged, and otherwise hands the lower-cased words to Parse. Parse
 * splits at tausend, Below1000 at hundert, Below100 matches teens, tens and unit-und-ten
 * compounds, and Unit looks up single digits in the name tables at the end. Ordinal checks
 * irregular forms, then strips a suffix and reuses Parse.
 */
namespace RalviNor.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>German cardinal and ordinal numbers as spoken dictation.</summary>
public static class GermanNumbers
{
    /// <summary>Converts spoken German numbers (and a comma) to digits.</summary>
    /// <param name="text">The spoken number phrase.</param>
    /// <returns>Digits as text, or <c>null</c> when no number was spoken.</returns>
    public static string? Value(string text)
    {
        var phrase = Str.TrimSpaces(text);
        // The comma word needs whitespace on both sides, so it only matches between two spoken
        // parts of the trimmed phrase.
        var comma = Rx.Get(@"\s+komma\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(phrase);
        if (comma.Success)
        {
            // The whole part goes back through Value, so it may be digits or words; if it fails,
            // the entire phrase is null.
            var whole = Value(phrase[..comma.Index]);
            if (whole is null)
            {
                return null;
            }
            var fraction = DigitsOrWords(phrase[(comma.Index + comma.Length)..]);
            return fraction is null ? null : $"{whole},{fraction}";
        }
        // All is true for an empty string, which is why the length check below turns empty input
        // into null.
        if (phrase.All(char.IsNumber) || Rx.Get(@"\A\d+,\d+\z", RegexOptions.CultureInvariant).IsMatch(phrase))
        {
            return phrase.Length == 0 ? null : phrase;
        }
        return Parse(phrase.ToLowerInvariant())?.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Several words are read digit by digit, each naming a value below ten, so "eins fünf" gives
    /// "15" and any other word gives null; a single word is parsed whole, so "fünfundzwanzig" gives
    /// "25".
    /// </summary>
    private static string? DigitsOrWords(string text)
    {
        if (text.Length > 0 && text.All(char.IsNumber))
        {
            return text;
        }
        var words = text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1)
        {
            var digits = words
                .Select(part => Parse(part) is { } number && number < 10
                    ? number.ToString(CultureInfo.InvariantCulture) : null)
                .OfType<string>().ToArray();
            return digits.Length == words.Length ? string.Concat(digits) : null;
        }
        return Parse(text.ToLowerInvariant())?.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Parses a number below one million from its word form.</summary>
    /// <param name="word">The word in German, already trimmed and lower-cased.</param>
    /// <returns>The number, for example <c>2400</c> from <c>zweitausendvierhundert</c>.</returns>
    public static int? Parse(string word)
    {
        if (word.Length == 0)
        {
            return null;
        }
        if (word == "null")
        {
            return 0;
        }
        // Example: zweitausendvierhundert splits into zwei, giving 2, and vierhundert, giving 400,
        // for 2400. A bare leading tausend counts as one thousand, and a leading und in the rest,
        // as in tausendundeins, is dropped.
        var thousand = word.IndexOf("tausend", StringComparison.Ordinal);
        if (thousand >= 0)
        {
            var leadIn = word[..thousand];
            var rest = word[(thousand + "tausend".Length)..];
            var thousands = leadIn.Length == 0 ? 1 : Below1000(leadIn);
            var low = rest.Length == 0 ? 0
                : Below1000(rest.StartsWith("und", StringComparison.Ordinal) ? rest[3..] : rest);
            // A zero or unparsable thousands count, or an unparsable rest, makes the whole word
            // null.
            return thousands is > 0 and var t && low is { } l ? t * 1000 + l : null;
        }
        return Below1000(word);
    }

    private static int? Below1000(string word)
    {
        var hundred = word.IndexOf("hundert", StringComparison.Ordinal);
        if (hundred >= 0)
        {
            var leadIn = word[..hundred];
            var rest = word[(hundred + "hundert".Length)..];
            // Hundreds come only from Unit, so the count is one to nine; null as a count fails the
            // check below.
            var hundreds = leadIn.Length == 0 ? 1 : Unit(leadIn);
            var low = rest.Length == 0 ? 0
                : Below100(rest.StartsWith("und", StringComparison.Ordinal) ? rest[3..] : rest);
            return hundreds is > 0 and var h && low is { } l ? h * 100 + l : null;
        }
        return Below100(word);
    }

    private static int? Below100(string word)
    {
        foreach (var (name, value) in teens)
        {
            if (name == word)
            {
                return value;
            }
        }
        foreach (var (name, value) in tens)
        {
            if (name == word)
            {
                return value;
            }
        }
        foreach (var (tenName, tenValue) in tens)
        {
            if (word.EndsWith("und" + tenName, StringComparison.Ordinal))
            {
                // For einundzwanzig, cutting undzwanzig leaves ein, giving 1 for a total of 21; a
                // zero unit is rejected and the loop tries the other tens.
                var unitWord = word[..^(tenName.Length + 3)];
                if (Unit(unitWord) is > 0 and var unitValue)
                {
                    return tenValue + unitValue;
                }
            }
        }
        return Unit(word);
    }

    private static int? Unit(string word)
    {
        foreach (var (name, value) in units)
        {
            if (name == word)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>Parses a spoken ordinal such as <c>dreizehnten</c> into its number.</summary>
    /// <param name="word">Lower-cased German word form.</param>
    /// <returns>The number, or <c>null</c> when not an ordinal between one and thirty-one.</returns>
    public static int? Ordinal(string word)
    {
        var lower = word.ToLowerInvariant();
        // Checked first because stems such as drit or sieb are not cardinal words that Parse
        // knows.
        if (irregularOrdinals.TryGetValue(lower, out var irregular))
        {
            return irregular;
        }
        // A stem that fails to parse moves on to the next suffix, so zwanzigsten gives 20 via sten
        // and dreizehnten gives 13 via ten.
        foreach (var suffix in new[] { "sten", "ster", "ste", "ten", "ter", "te" })
        {
            if (lower.EndsWith(suffix, StringComparison.Ordinal) && Parse(lower[..^suffix.Length]) is { } stem
                && stem is >= 1 and <= 31)
            {
                return stem;
            }
        }
        return null;
    }

    /// <summary>
    /// Null maps to zero, which callers reject wherever a count or unit must be positive.
    /// </summary>
    private static readonly (string Name, int Value)[] units =
    {
        ("null", 0), ("eins", 1), ("eine", 1), ("ein", 1), ("zwei", 2), ("drei", 3), ("vier", 4),
        ("fünf", 5), ("sechs", 6), ("sieben", 7), ("acht", 8), ("neun", 9),
    };
    private static readonly (string Name, int Value)[] teens =
    {
        ("zehn", 10), ("elf", 11), ("zwölf", 12), ("dreizehn", 13), ("vierzehn", 14),
        ("fünfzehn", 15), ("sechzehn", 16), ("siebzehn", 17), ("achtzehn", 18), ("neunzehn", 19),
    };
    /// <summary>
    /// Both the ß and the ss spelling of thirty are accepted.
    /// </summary>
    private static readonly (string Name, int Value)[] tens =
    {
        ("zwanzig", 20), ("dreißig", 30), ("dreissig", 30), ("vierzig", 40), ("fünfzig", 50),
        ("sechzig", 60), ("siebzig", 70), ("achtzig", 80), ("neunzig", 90),
    };

    // Irregular ordinals that do not follow "<cardinal>te".
    private static readonly Dictionary<string, int> irregularOrdinals = new()
    {
        ["ersten"] = 1, ["erster"] = 1, ["erste"] = 1,
        ["dritten"] = 3, ["dritter"] = 3, ["dritte"] = 3,
        ["siebten"] = 7, ["siebter"] = 7, ["siebte"] = 7,
        ["achten"] = 8, ["achter"] = 8, ["achte"] = 8,
    };
}
