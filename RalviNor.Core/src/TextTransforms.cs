using System.Text;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// The deterministic text passes of the pipeline: word counts, fillers,
/// spoken e-mail addresses, quotes and enumerations, snippets and the
/// dictionary. None of them needs a model, so each gives the same text on
/// every machine.
/// </summary>
public static class TextTransforms
{
    /// <summary>Words as the quota counts them: tokens with at least one letter or digit.</summary>
    public static int WordCount(string text) => License.WordQuota.CountedWords(text);

    /// <summary>
    /// Words of <paramref name="inserted"/> that <paramref name="current"/> replaced, dropped or
    /// added, compared without case or the punctuation around them. A changed run counts its
    /// longer side, so "a b" → "c" is two changed words.
    /// </summary>
    public static int ChangedWordCount(string inserted, string current)
    {
        var before = CorrectionDiff.Tokens(inserted).Select(w => w.ToLowerInvariant()).ToArray();
        var after = CorrectionDiff.Tokens(current).Select(w => w.ToLowerInvariant()).ToArray();
        var (runs, matches) = CorrectionDiff.Align(before, after);
        // Align gives up on texts too long to align; then nothing is known to match.
        if (runs.Count == 0 && matches.Count == 0 && !before.SequenceEqual(after))
            return Math.Max(before.Length, after.Length);
        return runs.Sum(run => Math.Max(run.OldEnd - run.OldStart, run.NewEnd - run.NewStart));
    }

    /// <summary>
    /// What the rules alone make of a transcript: fillers out, spacing tidied.
    /// The start is not capitalized, since a dictation may continue a sentence.
    /// </summary>
    public static string RuleBasedCleanup(string text, string? language)
    {
        var result = RemoveFillers(text, language);
        result = Rx.Replace(@"[ \t]{2,}", result, " ", false, Rx.CaseSensitive);
        result = Rx.Replace(@"[ \t]+(?=[,.;:!?])", result, "", false, Rx.CaseSensitive);
        result = Rx.Replace(@"(?m)[ \t]+$|^[ \t]+", result, "", false, Rx.CaseSensitive);
        result = Rx.Replace(@"\n{3,}", result, "\n\n", false, Rx.CaseSensitive);
        return result.Trim();
    }

    /// <summary>Hesitation sounds in any language; "um" and "er" are words in German, so English only.</summary>
    private const string fillers = @"ä+h+m*|ö+h+m*|u+h+m*|e+h+m+|h+m+";
    /// <summary>"ER" in capitals is the emergency room, not a filler.</summary>
    private const string englishFillers = fillers + @"|u+m+|erm+|(?-i:[Ee]r)";

    /// <summary>
    /// Removes hesitation sounds ("äh", "ähm", "uh", "um") with the commas
    /// that set them off. A word that moves to the start of a sentence gets
    /// its capital.
    /// </summary>
    public static string RemoveFillers(string text, string? language)
    {
        var regex = Rx.Get(@"(,[ \t]*)?(?<![\p{L}\p{N}'’-])(?:(?:" + (language == "en" ? englishFillers : fillers)
            + @")(?![\p{L}\p{N}'’-])(?:[ \t]*(?:,|…|\.\.\.))?[ \t]*)+");
        var result = text;
        var at = 0;
        while (at <= result.Length && regex.Match(result, at) is { Success: true } match)
        {
            var head = result[..match.Index];
            var tail = result[(match.Index + match.Length)..];
            // Between two words one space stays ("ich, äh, komme" → "ich komme"); before
            // punctuation, a line break or the end none does.
            if (tail.Length > 0 && Str.IsAlphanumeric(tail[0]))
                head += match.Groups[1].Success ? " " : "";
            else
                head = head.TrimEnd(' ', '\t');
            // "Gut. Äh, wir gehen." — the filler opened the sentence, the next word takes over.
            var written = head.TrimEnd(' ', '\t');
            if (char.IsUpper(match.Value.TrimStart(',', ' ', '\t')[0]) && (written.Length == 0 || ".!?\n".Contains(written[^1])))
                tail = DictationPipeline.CapitalizedStart(tail);
            result = head + tail;
            at = head.Length;
        }
        return result;
    }

    private const string addressWord = @"[\p{L}\p{N}]+";
    private const string addressSeparator = @"(?:[._-]|[ \t]+(?:punkt|dot|minus|bindestrich|strich|unterstrich|underscore|dash|hyphen)[ \t]+)";
    private const string addressDot = @"(?:\.|[ \t]+(?:punkt|dot)[ \t]+)";

    /// <summary>Spoken separators in an address and what they stand for.</summary>
    private static readonly Dictionary<string, string> addressMarks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["punkt"] = ".", ["dot"] = ".", ["minus"] = "-", ["bindestrich"] = "-", ["strich"] = "-",
        ["dash"] = "-", ["hyphen"] = "-", ["unterstrich"] = "_", ["underscore"] = "_",
        ["at"] = "@", ["ät"] = "@", ["klammeraffe"] = "@",
    };

    /// <summary>
    /// Spoken e-mail addresses in writing: "max punkt muster at firma punkt de"
    /// becomes "max.muster@firma.de". The domain must end in a dot and a top
    /// level of two to six letters; the address is written in lower case.
    /// </summary>
    public static string EmailAddresses(string text) =>
        Rx.Replace(@"(?<![\p{L}\p{N}@._-])(" + addressWord + "(?:" + addressSeparator + addressWord + @")*)"
            + @"(?:[ \t]*@[ \t]*|[ \t]+(?:at|ät|klammeraffe)[ \t]+)"
            + "(" + addressWord + "(?:" + addressSeparator + addressWord + ")*" + addressDot
            + @"(?!(?:punkt|dot|minus|strich|dash)(?![\p{L}]))\p{L}{2,6})(?![\p{L}\p{N}@_-]|\.[\p{L}\p{N}])",
            text, groups => Written(groups[1]) + "@" + Written(groups[2]));

    private static string Written(string spoken) =>
        Rx.Replace(@"[ \t]*(?<![\p{L}])(" + string.Join("|", addressMarks.Keys) + @")(?![\p{L}])[ \t]*|[ \t]+", spoken,
            groups => groups[1].Length > 0 ? addressMarks[groups[1]] : "").ToLowerInvariant();

    private const string writtenAddress = @"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+";

    /// <summary>
    /// Puts back each address of <paramref name="source"/> that <paramref name="output"/>
    /// holds in another case or with spaces inside, as a model tends to write it.
    /// </summary>
    public static string RestoreEmailAddresses(string output, string source)
    {
        var result = output;
        foreach (var address in Rx.Get(writtenAddress).Matches(source).Select(m => m.Value.TrimEnd('.')).Distinct())
        {
            var loose = string.Join(@"\s*", address.Select(c => Regex.Escape(c.ToString())));
            result = Rx.Replace(@"(?<![\p{L}\p{N}._%+@-])" + loose + @"(?![\p{L}\p{N}@_-]|\.[\p{L}\p{N}])", result, address);
        }
        return result;
    }

    /// <summary>Spoken quotation marks; German ones give „…“, English ones “…”.</summary>
    private static readonly (string Open, string Close, string Written)[] quotes =
    [
        (@"(?:anführungszeichen|gänsefüßchen)(?:\s+(?:auf|unten|anfang))?", @"(?:anführungszeichen|gänsefüßchen)(?:\s+(?:zu|oben|ende))?", "„{0}“"),
        (@"zitat(?:\s+anfang)?", @"zitat\s*ende", "„{0}“"),
        (@"(?:open(?:ing)?\s+)?(?:quote|quotation\s+marks?)", @"(?:(?:close|closing|end)\s+(?:quote|quotation\s+marks?)|end\s+of\s+quote|unquote)", "“{0}”"),
    ];

    /// <summary>
    /// Spoken quotes around a passage: "Anführungszeichen Guten Morgen
    /// Anführungszeichen" gives „Guten Morgen“, "quote hello unquote" “hello”.
    /// Only a pair on one line is written; a lone word stays as spoken.
    /// </summary>
    public static string SpokenQuotes(string text)
    {
        var result = text;
        foreach (var (open, close, written) in quotes)
        {
            result = Rx.Replace(@"(?<![\p{L}])" + open + @"(?![\p{L}])[ \t]*[,:]?[ \t]*([^\n]+?)[ \t]*,?[ \t]+" + close + @"(?![\p{L}])", result,
                groups => Str.Trim(groups[1], c => c is ',' or ' ' or '\t') is { Length: > 0 } quoted ? string.Format(written, quoted) : null);
        }
        return result;
    }

    /// <summary>Spoken list beats and the number each stands for.</summary>
    private static readonly Dictionary<string, int> enumerationWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["erstens"] = 1, ["zweitens"] = 2, ["drittens"] = 3, ["viertens"] = 4, ["fünftens"] = 5,
        ["sechstens"] = 6, ["siebtens"] = 7, ["siebentens"] = 7, ["achtens"] = 8, ["neuntens"] = 9, ["zehntens"] = 10,
        ["firstly"] = 1, ["secondly"] = 2, ["thirdly"] = 3, ["fourthly"] = 4, ["fifthly"] = 5,
        ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5,
        ["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9, ["tenth"] = 10,
    };

    /// <summary>English ordinals that are beats only at the start of a clause ("the first time" is none).</summary>
    private static readonly HashSet<string> plainOrdinals = new(StringComparer.OrdinalIgnoreCase)
    {
        "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth",
    };

    /// <summary>
    /// A spoken enumeration as a numbered list: "Wir brauchen erstens Milch,
    /// zweitens Eier und drittens Brot." becomes "Wir brauchen:\n1. Milch\n2.
    /// Eier\n3. Brot.". A list needs its first and second beat in order; a
    /// lone "zweitens" stays a word. The last item keeps the text after it.
    /// </summary>
    public static string FormatEnumerations(string text)
    {
        var beats = new List<Match>();
        foreach (Match match in Rx.Get(@"(?<![\p{L}\p{N}])(?:" + string.Join("|", enumerationWords.Keys) + @")(?![\p{L}\p{N}])").Matches(text))
        {
            var before = text[..match.Index].TrimEnd(' ', '\t');
            var clauseStart = before.Length == 0 || ",.:;!?\n".Contains(before[^1])
                || Rx.Get(@"(?<![\p{L}])(?:and|und)$").IsMatch(before);
            if (clauseStart || !plainOrdinals.Contains(match.Value)) beats.Add(match);
        }

        // Runs of beats counting up from one; a beat out of turn stays in its item's text.
        var lists = new List<List<Match>>();
        foreach (var beat in beats)
        {
            var number = enumerationWords[beat.Value];
            if (number == 1) lists.Add([beat]);
            else if (lists.Count > 0 && enumerationWords[lists[^1][^1].Value] == number - 1) lists[^1].Add(beat);
        }
        lists.RemoveAll(list => list.Count < 2);
        if (lists.Count == 0) return text;

        var builder = new StringBuilder();
        var copied = 0;
        for (var l = 0; l < lists.Count; l++)
        {
            var list = lists[l];
            var intro = Str.TrimSpaces(text[copied..list[0].Index]).TrimEnd(',');
            var end = l + 1 < lists.Count ? lists[l + 1][0].Index : text.Length;
            builder.Append(intro);
            // The lead-in announces the list: a colon unless it ends a sentence itself.
            if (intro.Length > 0 && !".:!?\n".Contains(intro[^1])) builder.Append(':');
            if (intro.Length > 0 && intro[^1] != '\n') builder.Append('\n');
            for (var i = 0; i < list.Count; i++)
            {
                var from = list[i].Index + list[i].Length;
                var item = text[from..(i + 1 < list.Count ? list[i + 1].Index : end)];
                item = Str.Trim(item, c => c is ',' or ':' or ' ' or '\t');
                if (i + 1 < list.Count)
                    item = Str.Trim(Rx.Replace(@"(?<![\p{L}])(?:und|and)$", item, ""), c => c is ',' or ';' or ' ' or '\t');
                builder.Append(i + 1).Append(". ").Append(DictationPipeline.CapitalizedStart(item));
                if (i + 1 < list.Count) builder.Append('\n');
            }
            copied = end;
            if (l + 1 < lists.Count) builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// A snippet fires when its trigger is the whole dictation, compared by its
    /// words alone ("Meine Adresse." fires "meine adresse"). The expansion then
    /// stands as written.
    /// </summary>
    public static (string Text, bool Fired) ExpandSnippets(string text, IReadOnlyList<Snippet> snippets)
    {
        var spoken = PackLexicon.Phrase(text);
        if (spoken.Length == 0) return (text, false);
        // The first snippet with the trigger wins, so project snippets listed first come before
        // the global ones.
        foreach (var snippet in snippets)
        {
            if (PackLexicon.Phrase(snippet.Trigger) == spoken) return (snippet.Expansion, true);
        }
        return (text, false);
    }

    /// <summary>The dictionary applied, and how many places it rewrote.</summary>
    public static (string Text, int Hits) ApplyDictionaryCounting(string text, IEnumerable<DictionaryEntry> entries)
    {
        // Each spoken form, the term itself included, maps to the term; the first entry that
        // lists a form keeps it.
        var forms = new Dictionary<string, string>();
        foreach (var entry in entries.Where(e => e.Term.Length > 0))
        {
            foreach (var form in entry.Aliases.Prepend(entry.Term))
            {
                var key = Spaced(form.Trim()).ToLowerInvariant();
                if (key.Length > 0) forms.TryAdd(key, entry.Term);
            }
        }
        if (forms.Count == 0) return (text, 0);

        // Longest first, so "visual studio code" is not cut short by "visual studio".
        var pattern = string.Join("|", forms.Keys.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).Select(Rx.WholeWord));
        var hits = 0;
        var result = Rx.Replace(pattern, text, groups =>
        {
            // A place already written as the term is no rewrite.
            if (forms.GetValueOrDefault(Spaced(groups[0]).ToLowerInvariant()) is not { } term || groups[0] == term) return null;
            hits++;
            return term;
        });
        return (result, hits);
    }

    /// <summary>The dictionary applied: each alias, and the term in any case, written as the term.</summary>
    public static string ApplyDictionary(string text, IEnumerable<DictionaryEntry> entries) =>
        ApplyDictionaryCounting(text, entries).Text;

    private static string Spaced(string phrase) => Rx.Replace(@"\s+", phrase, " ", false, Rx.CaseSensitive);
}
