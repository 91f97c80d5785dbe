using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Voice commands that structure a dictated letter into headed sections.
///
/// The part of a letter a rule can never compute is where one headed report ends
/// and the next begins; dictating the boundary is the doctor's job. Detection works
/// on plain text: a command ("neuer Abschnitt Befund", "Befund Doppelpunkt") is
/// removed, and its section name becomes the heading of the text that follows.
///
/// Section names and stop words come from one table: German under the plain key,
/// other languages under the dialect key with the language key as a reserve.
/// </summary>
public static partial class SectionHeadings
{
    /// <summary>
    /// Table key of the words after which a mid-sentence command does not cut.
    /// </summary>
    public const string NotAfterKey = "notAfter";

    /// <summary>
    /// The table keys to look up for a language: German uses the plain key, other
    /// languages the dialect key first and the language key as a reserve.
    /// </summary>
    private static string[] Keys(string baseKey, string language, EnglishVariant variant)
    {
        // German entries live under the plain key only; no dialect or language suffix is tried for
        // "de".
        if (language == "de")
        {
            return new[] { baseKey };
        }
        // Order matters to the caller: the dialect key is listed first so its entries come before
        // the language-wide reserve.
        return new[] { baseKey + "." + EnglishVariants.Code(variant), baseKey + "." + language };
    }

    /// <summary>
    /// The entries of a table key for a language: those under the dialect key, then those
    /// under the language key; a missing key adds none.
    /// </summary>
    private static IEnumerable<string> Lookup(IReadOnlyDictionary<string, IReadOnlyList<string>> table,
        string baseKey, string language, EnglishVariant variant)
        => Keys(baseKey, language, variant).SelectMany(key => table.GetValueOrDefault(key) ?? []);

    /// <summary>
    /// Reads the table out of a JSON object: every array property becomes a list of
    /// its string entries. Broken JSON comes out empty.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Parse(string json)
    {
        var table = new Dictionary<string, IReadOnlyList<string>>();
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Non-string array entries (numbers, nulls) are dropped; non-array properties
                    // are skipped entirely.
                    table[property.Name] = property.Value.EnumerateArray()
                        .Select(e => e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null).OfType<string>().ToArray();
                }
            }
        }
        catch (System.Text.Json.JsonException) { }
        // On malformed JSON the entries read before the exception stay in the table, so a partly
        // broken file can come out partial rather than empty.
        return table;
    }

    /// <summary>
    /// The language's section names of the given packages — packages in ordinal order,
    /// without duplicates, first entry wins per word (case-insensitive).
    /// <see cref="Pattern"/> alternates them longest first, so "segmented data" beats
    /// "segmented".
    /// </summary>
    public static IReadOnlyList<string> Names(IEnumerable<string> packages,
        IReadOnlyDictionary<string, IReadOnlyList<string>> table,
        string language = "de",
        EnglishVariant variant = EnglishVariant.Us)
    {
        var seen = new HashSet<string>();
        // Ordinal package order makes the result independent of the caller's enumeration order, so
        // the same packages always give the same first-wins winner.
        return packages.Order(StringComparer.Ordinal)
            .SelectMany(p => Lookup(table, p, language, variant))
            .Where(name => seen.Add(name.ToLowerInvariant()))
            .ToArray();
    }

    /// <summary>Stop words, lowercased together for the case-insensitive comparison.</summary>
    public static IReadOnlySet<string> NotAfter(
        IReadOnlyDictionary<string, IReadOnlyList<string>> table,
        string language = "de",
        EnglishVariant variant = EnglishVariant.Us)
        => Lookup(table, NotAfterKey, language, variant).Select(w => w.ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// Cuts the text at every section command: each result part is a Befund (its
    /// Heading lets the integrator write the heading) or the prose before the first
    /// command (Heading null). No command → the text comes back unchanged as a single
    /// part. A stop word → see <see cref="NotAfter"/> — checked per cut spot
    /// and not globally, because the name word can also be one of the headings.
    /// </summary>
    public static IReadOnlyList<Part> Split(string text, IReadOnlyList<string> names,
        IReadOnlySet<string>? notAfter = null, string language = "de")
    {
        // With no names the regex alternation would be empty and match everywhere, so the text is
        // returned untouched instead.
        if (names.Count == 0)
        {
            return new[] { new Part(null, text) };
        }
        var hasStop = notAfter is { Count: > 0 };

        var parts = new List<Part>();
        var pendingHeading = (string?)null;
        var cursor = 0;
        foreach (System.Text.RegularExpressions.Match match in Pattern(names, hasStop, language).Matches(text))
        {
            // Groups 1–2 are the start-of-sentence forms, 3–4 the mid-sentence forms; exactly one
            // of them captured the spoken name.
            var heading = Enumerable.Range(1, 4).Select(i => match.Groups[i]).First(g => g.Success);
            var midSentence = match.Groups[3].Success || match.Groups[4].Success;
            // Only mid-sentence cuts are vetoed by stop words; a command at a sentence start
            // always cuts. hasStop guarantees notAfter is non-null whenever groups 3 or 4 exist.
            if (midSentence && notAfter!.Contains(WordBefore(text, match.Index)))
            {
                continue;
            }
            var body = Trimmed(text[cursor..match.Index]);
            // A mid-sentence cut leaves the preceding sentence without a full stop, so one is
            // added; "Puls 80 Befund Doppelpunkt" gives the body "Puls 80.".
            if (midSentence && body.Length > 0 && char.IsLetterOrDigit(body[^1]))
            {
                body += '.';
            }
            // An empty body is kept only when it belongs to a heading, so two commands in a row
            // still yield a heading with empty text, while empty leading prose is dropped.
            if (pendingHeading is not null || body.Length > 0)
            {
                parts.Add(new Part(pendingHeading, body));
            }
            pendingHeading = Canonical(heading.Value, names);
            cursor = match.Index + match.Length;
        }
        // Every match may have been vetoed; then nothing was cut and the original text, not a
        // trimmed copy, is returned.
        if (pendingHeading is null)
        {
            return new[] { new Part(null, text) };
        }
        parts.Add(new Part(pendingHeading, Trimmed(text[cursor..])));
        return parts;
    }

    /// <summary>
    /// Lowercased word located before the index; commas and spaces in between don't count.
    /// </summary>
    private static string WordBefore(string text, int index)
    {
        var end = index;
        // Skipping commas and spaces lets "nach, Befund" still see "nach" as the preceding word.
        while (end > 0 && (char.IsWhiteSpace(text[end - 1]) || text[end - 1] == ','))
        {
            end--;
        }
        var start = end;
        while (start > 0 && char.IsLetterOrDigit(text[start - 1]))
        {
            start--;
        }
        return text[start..end].ToLowerInvariant();
    }

    private static string Canonical(string spoken, IReadOnlyList<string> names)
    {
        // Collapsing runs of whitespace matches the \s+ that the pattern allows between name
        // words, so "segmented   data" maps to the listed spelling.
        var key = string.Join(' ', spoken.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
        // A spoken form that matches no listed name case-insensitively keeps its dictated
        // spelling.
        return names.FirstOrDefault(n => n.ToLowerInvariant() == key) ?? spoken;
    }

    private static readonly char[] trimmedCharacters =
        { ' ', '\t', '\n', '\r', '\u00A0', ',', ';' };

    private static string Trimmed(string text) => text.Trim(trimmedCharacters);

    private static Regex Pattern(IReadOnlyList<string> names, bool midSentence,
        string language)
    {
        // Longest names first, because regex alternation takes the first alternative that fits,
        // not the longest.
        var alternation = string.Join("|", names.OrderByDescending(n => n.Length)
            .Select(n => Regex.Escape(n).Replace("\\ ", "\\s+")));
        // The command words: English "new/next section|heading", German
        // "neuer/nächster Abschnitt" and "neue/nächste Überschrift".
        var verb = language == "en"
            ? @"(?:(?:new|next)\s+)?(?:section|heading)(?:,?\s+|-)"
            : @"(?:(?:neuer|neue|nächster|nächste)\s+)?(?:abschnitt|überschrift)(?:,?\s+|-)?";
        // The negative lookahead stops a name from matching the prefix of a longer word.
        var name = @"(?:" + verb + @")(" + alternation + @")(?!\p{L})";
        // The spoken colon after a name: "colon" in English, "Doppelpunkt" in German.
        var colon = language == "en" ? @",?\s*colon(?!\p{L})" : @",?\s*-?doppelpunkt(?!\p{L})";
        // A start is the text start, right after sentence punctuation or a newline, or after such
        // punctuation plus one space. A bare name needs a spoken or written colon; the verb form
        // does not.
        var start = @"(?:^|(?<=[.!?:;\n])\s*|(?<=[.!?:;]\s))(?:" + name + @"|(" + alternation + @")(?:" + colon + @"|\s*:))";
        // The mid-sentence form only triggers after a word (incl. digits, % and a
        // closing parenthesis) — the regular command at the start stays matchable too.
        var middle = @"(?<=[\p{L}\p{N}%)],?\s)(?:" + name + @"|(" + alternation + @")" + colon + @")";
        // The trailing punctuation and spaces are consumed with the command so they do not begin
        // the next body.
        return Rx.Get((midSentence ? "(?:" + start + "|" + middle + ")" : start) + @"[\s,.:;!?]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>A cut-off section: its heading (canonical; null in the first part) and its text without commands.</summary>
    public sealed record Part(string? Heading, string Body);
}
