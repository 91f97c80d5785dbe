using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// A corrector built from language packs alone.
///
/// Two layers. A phrase in an alias list is rewritten completely. Anywhere
/// else, a spoken word becomes a candidate when it lands near a term.
///
/// Each term is keyed by its erased spelling (lowercased, diacritics folded,
/// letters and digits only) and, for terms from German packs, by its Koelner
/// Phonetik reading. A span is a candidate on an exact erased match, an exact
/// reading match, an erased spelling within two edits of a long term, or one
/// within a single edit of a term of five or more characters. A candidate is
/// an asking, not an answer: it stands for nothing until it has been
/// confirmed against the recording.
/// </summary>
public sealed class PackLexicon {
    public const int CandidateLimit = 50;
    /// <summary>
    /// Spans are looked up for each word count from one to this bound inclusive, so a three-word
    /// brand such as "visual studio code" can be matched on its joined erased key.
    /// </summary>
    public const int MaxWords = 3;
    public const int LongForm = 10;

    public static readonly PackLexicon Empty = new(Array.Empty<WordPack>());

    readonly int aliasWords = 1;

    readonly Dictionary<string, string> aliases = new();   // normalized phrase → term
    readonly Dictionary<string, List<string>> compact = new();   // erased spelling → terms
    readonly Dictionary<string, List<string>> phonetic = new();   // phone reading → terms (German)
    readonly DeletionIndex nearby = new();   // every index term of five or more characters
    readonly Dictionary<string, List<string>> longForms = new();   // first letter and length → long erased spellings
    readonly HashSet<string> capitals = new();   // short terms written without lowercase
    readonly Dictionary<string, string> britishSpelling = new();
    readonly Dictionary<string, string> americanSpelling = new();
    readonly List<(string Pattern, string Replacement)> britishStems = [];

    public int TermCount { get; }

    public PackLexicon(IEnumerable<WordPack> packs) {
        // The packs are walked twice, once for spellings and once for terms, so a one-shot
        // sequence is materialized first.
        packs = packs as IReadOnlyCollection<WordPack> ?? packs.ToList();

        // British spellings are paired with their simplified forms only when
        // both already exist in the installed English packs, so a transcript
        // offered against a packless profile passes through untouched.
        var spellings = new HashSet<string>();
        // Only English packs feed the spelling pairs. The "coding" package is left out so its
        // identifiers never pair as British and American forms.
        foreach (var pack in packs.Where(p => p.Language.StartsWith("en", StringComparison.Ordinal) && p.Package != "coding"))
            foreach (var entry in pack.Entries)
                spellings.UnionWith(entry.Term.ToLowerInvariant().Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries));
        // Ordinal order makes the pairing deterministic. When several British forms share one
        // simplified spelling, the last in this order wins in britishSpelling, and each British
        // form keeps its first simplified spelling.
        foreach (var spelling in spellings.Where(w => w.Contains("ae") || w.Contains("oe")).Order(StringComparer.Ordinal)) {
            var simplified = spelling.Replace("ae", "e").Replace("oe", "e");
            if (simplified == spelling || !spellings.Contains(simplified)) continue;
            britishSpelling[simplified] = spelling;
            americanSpelling.TryAdd(spelling, simplified);
            // Stems are only the word minus its last three characters, and only for simplified
            // words of eight or more letters. For example, "esophagus" and "oesophagus" give the
            // pair "esopha" and "oesopha", which also carries "esophageal".
            if (simplified.Length >= 8) britishStems.Add((simplified[..^3], spelling[..^3]));
        }
        // Longest stem first, so a word is respelled by the most specific stem that fits it.
        britishStems = [.. britishStems.OrderByDescending(s => s.Pattern.Length)];

        var seen = new HashSet<string>();
        foreach (var pack in packs) {
            var de = pack.Language == "de";
            foreach (var entry in pack.Entries) {
                // A term repeated across packs is indexed once, under the first pack that lists
                // it. That pack's language alone decides whether it gets a phone reading.
                if (entry.Term.Length == 0 || !seen.Add(entry.Term)) continue;
                TermCount++;
                foreach (var alias in entry.Aliases ?? []) {
                    var phrase = Phrase(alias);
                    // When two terms declare the same alias phrase, the first one keeps it.
                    // aliasWords tracks the longest alias in words and bounds the lookahead in
                    // ApplyAliases.
                    if (phrase.Length == 0 || !aliases.TryAdd(phrase, entry.Term)) continue;
                    aliasWords = Math.Max(aliasWords, phrase.Split(' ').Length);
                }

                // A term opening with a symbol ("@everyone", "#machine-learning",
                // ".env") is reached through its aliases only.
                if ("@#.".Contains(entry.Term[0])) continue;
                var form = Compact(entry.Term);
                if (form.Length < 2) continue;
                Add(compact, form, entry.Term);
                // A short term written without lowercase is a brand: it is
                // matched on its exact erased key alone, and only by a span
                // written the same way.
                if (form.Length <= 4 && !entry.Term.Any(char.IsLower)) {
                    capitals.Add(entry.Term);
                    continue;
                }
                if (form.Length >= 5) nearby.Insert(form);
                // The presence check keeps a long spelling shared by several terms from being
                // listed twice in its bucket.
                if (form.Length >= LongForm
                    && !(longForms.GetValueOrDefault(Bucket(form, form.Length))?.Contains(form) ?? false))
                    Add(longForms, Bucket(form, form.Length), form);

                // Only terms from German packs get a phone reading.
                if (de && form.Length >= 4) {
                    var phone = KoelnerPhonetik.Code(form);
                    // A reading shorter than two digits would match too many spellings, so it is
                    // not indexed.
                    if (phone is { Length: >= 2 }) Add(phonetic, phone, entry.Term);
                }
            }
        }
    }

    public bool IsEmpty => TermCount == 0;

    static void Add(Dictionary<string, List<string>> table, string key, string value) {
        if (!table.TryGetValue(key, out var bucket)) table[key] = bucket = [];
        bucket.Add(value);
    }

    /// <summary>Rewrites spoken phrases that are unambiguous by declaration.</summary>
    public (string Text, int Count) ApplyAliases(string text) {
        if (aliases.Count == 0) return (text, 0);
        var words = Words(text);
        var spans = new List<(int Start, int End, string Term)>();
        var i = 0;
        while (i < words.Count) {
            var matched = false;
            // Matching is greedy, longest phrase first. The words a match covers are skipped, so
            // aliases never overlap.
            for (var n = Math.Min(aliasWords, words.Count - i); n >= 1; n--) {
                var phrase = string.Join(" ", words.Skip(i).Take(n).Select(w => w.Normalized));
                if (!aliases.TryGetValue(phrase, out var term)) continue;
                var start = words[i].Start;
                var end = words[i + n - 1].End;
                // A span already spelled as its term is consumed but not counted or rewritten.
                if (text[start..end] != term) spans.Add((start, end, term));
                i += n;
                matched = true;
                break;
            }
            if (!matched) i++;
        }
        var builder = new StringBuilder(text);
        // Spans are replaced back to front, so the offsets of earlier spans stay valid while later
        // text changes length.
        for (var k = spans.Count - 1; k >= 0; k--) {
            var (start, end, term) = spans[k];
            builder.Remove(start, end - start).Insert(start, term);
        }
        return (builder.ToString(), spans.Count);
    }

    /// <summary>The same spelling the other side of the divide uses, by whole word or by shared stem.</summary>
    public string Respelled(string text, bool british) {
        if (britishSpelling.Count == 0) return text;
        var table = british ? britishSpelling : americanSpelling;
        return Rx.Replace(@"\p{L}+", text, groups => {
            var original = groups[0];
            var key = original.ToLowerInvariant();
            if (!table.TryGetValue(key, out var respelled)) {
                foreach (var (pattern, replacement) in britishStems) {
                    var (from, to) = british ? (pattern, replacement) : (replacement, pattern);
                    // The second test leaves a word alone when it already begins with the target
                    // stem, so a respelled word is not respelled again.
                    if (!key.StartsWith(from, StringComparison.Ordinal) || key.StartsWith(to, StringComparison.Ordinal)) continue;
                    respelled = to + key[from.Length..];
                    break;
                }
            }
            // Returning null keeps the matched word unchanged. A leading capital is carried over
            // to the respelled word.
            if (respelled is null) return null;
            return char.IsUpper(original[0]) ? Str.Capitalized(respelled) : respelled;
        }, RegexOptions.CultureInvariant);
    }

    /// <summary>Returns a multi-word brand to its lowercase spelling where it was capitalized mid-sentence.</summary>
    public static string RestoreLowercase(string text, IEnumerable<string> terms) {
        var result = text;
        foreach (var brand in terms.Where(t => t.Contains(' ') && char.IsLower(t[0]))) {
            var capitalized = Str.Capitalized(brand);
            var searchFrom = 0;
            int found;
            while ((found = result.IndexOf(capitalized, searchFrom, StringComparison.Ordinal)) >= 0) {
                var before = result[..found];
                // A brand is lowered only after whitespace that follows a letter, digit, comma or
                // semicolon. At the start of the text, or after a full stop, the capital is read
                // as sentence case and kept.
                var midSentence = before.Length > 0 && char.IsWhiteSpace(before[^1])
                            && (char.IsLetter(before.TrimEnd().LastOrDefault()) || char.IsNumber(before.TrimEnd().LastOrDefault())
                                || before.TrimEnd().LastOrDefault() is ',' or ';');
                var afterIndex = found + capitalized.Length;
                // A match that runs on into further letters is part of a longer word and is
                // skipped.
                var wholeWord = afterIndex == result.Length || !char.IsLetter(result[afterIndex]);
                if (midSentence && wholeWord) {
                    result = result[..found] + brand + result[afterIndex..];
                    // The search resumes past the replaced or skipped text, so a replacement is
                    // never scanned again.
                    searchFrom = found + brand.Length;
                }
                else searchFrom = found + capitalized.Length;
            }
        }
        return result;
    }

    /// <summary>
    /// Terms the text plausibly half-said, best first, in an order a caller can cut.
    ///
    /// Spans of up to three words are scored by test — four for an alias,
    /// three for an exact erased spelling, two for the same Koelner Phonetik
    /// reading, one for an erased spelling within two edits of a long term or
    /// one edit of an indexed term — and each term keeps its best score.
    /// </summary>
    public IReadOnlyList<string> Candidates(string text, int limit = CandidateLimit) {
        if (IsEmpty) return [];
        var words = Words(text);
        var scores = new Dictionary<string, int>();

        void Consider(IEnumerable<string>? terms, int score) {
            foreach (var term in terms ?? []) {
                if (score > scores.GetValueOrDefault(term)) scores[term] = score;
            }
        }

        for (var i = 0; i < words.Count; i++)
            for (var n = 1; n <= MaxWords && i + n <= words.Count; n++) {
                var span = words.GetRange(i, n);
                if (aliases.TryGetValue(string.Join(" ", span.Select(w => w.Normalized)), out var strong))
                    Consider([strong], 4);

                var form = string.Concat(span.Select(w => w.Compact));
                // Forms shorter than two characters are never indexed, so they are not looked up.
                if (form.Length < 2) continue;
                // A short brand written without lowercase is only matched by a
                // span of several words or one written without lowercase too.
                var spelled = span.Count > 1 || !span[0].HasLowercase;
                Consider(compact.GetValueOrDefault(form)?.Where(t => spelled || !capitals.Contains(t)), 3);
                if (form.Length >= 4)
                    Consider(phonetic.GetValueOrDefault(KoelnerPhonetik.Code(form)), 2);

                // A single long word also reaches long terms within two edits,
                // looked up by first letter and every length two either side.
                if (n == 1 && form.Length >= LongForm)
                    for (var length = form.Length - 2; length <= form.Length + 2; length++)
                        foreach (var spelling in longForms.GetValueOrDefault(Bucket(form, length)) ?? [])
                            if (WithinTwoEdits(form, spelling))
                                Consider(compact.GetValueOrDefault(spelling), 1);

                // Any span of five or more letters reaches keys one edit away,
                // bar a term one of whose hyphenated parts is this very spelling.
                if (form.Length >= 5)
                    foreach (var near in nearby.Search(form))
                        Consider(compact.GetValueOrDefault(near)?.Where(
                            term => !term.Split('-').Any(part => Compact(part) == form)),
                            1);
            }

        // Ties break by ordinal term order, so the same text always yields the same list, and
        // cutting it is stable.
        return scores.OrderByDescending(s => s.Value).ThenBy(s => s.Key, StringComparer.Ordinal)
                     .Take(limit).Select(s => s.Key).ToArray();
    }

    /// <summary>
    /// The key is the first letter plus a length. For example, "kubernetes" at length ten gives
    /// "k10".
    /// </summary>
    static string Bucket(string form, int length) =>
        form[..1] + length.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Levenshtein distance with an early out, for one span and one term.
    /// Distances are measured in UTF-8 bytes, not code points.
    /// </summary>
    public static bool WithinTwoEdits(string a, string b) {
        // Because bytes are compared, "é" against "e" costs two edits, not one.
        var first = Encoding.UTF8.GetBytes(a);
        var second = Encoding.UTF8.GetBytes(b);
        // A gap of more than two bytes in length already needs more than two edits.
        if (Math.Abs(first.Length - second.Length) > 2) return false;
        var previous = Enumerable.Range(0, second.Length + 1).ToArray();
        var current = new int[second.Length + 1];
        for (var i = 1; i <= first.Length; i++) {
            current[0] = i;
            var rowMin = i;
            for (var j = 1; j <= second.Length; j++) {
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                                      previous[j - 1] + (first[i - 1] == second[j - 1] ? 0 : 1));
                rowMin = Math.Min(rowMin, current[j]);
            }
            // Every cell in later rows is at least the current row's minimum, so once that exceeds
            // two the distance cannot come back down.
            if (rowMin > 2) return false;
            (previous, current) = (current, previous);
        }
        return previous[second.Length] <= 2;
    }

    public readonly record struct Word(int Start, int End, string Normalized, string Compact, bool HasLowercase);

    public static List<Word> Words(string text) {
        static bool IsWordChar(char c) => Str.IsAlphanumeric(c) || c == '_';

        var result = new List<Word>();
        var i = 0;
        while (i < text.Length) {
            if (!IsWordChar(text[i])) { i++; continue; }
            var start = i;
            while (i < text.Length) {
                if (IsWordChar(text[i])) { i++; continue; }
                // A mark between two letters ("don't") or between two digits
                // ("3.14", "1,5") keeps its word. Anywhere else it ends the
                // word like any other punctuation.
                if (i + 1 < text.Length && i > start && Joins(text[i - 1], text[i], text[i + 1])) { i += 2; continue; }
                break;
            }
            var raw = text[start..i];
            // Normalized keeps inner marks, as in "don't". Compact keeps only letters and digits,
            // as in "dont".
            result.Add(new Word(start, i, raw.ToLowerInvariant(), Compact(raw), raw.Any(char.IsLower)));
        }
        return result;
    }

    static bool Joins(char before, char mark, char after) => mark switch {
        '\'' or '’' => char.IsLetter(before) && char.IsLetter(after),
        '.' or ',' => char.IsDigit(before) && char.IsDigit(after),
        _ => false
    };

    public static string Phrase(string text) => string.Join(" ", Words(text).Select(w => w.Normalized));

    public static string Compact(string text) {
        // "ß" becomes "ss" here, after diacritics are folded, so "Straße" and "strasse" share a
        // key.
        var folded = Str.FoldDiacritics(text.ToLowerInvariant()).Replace("ß", "ss");
        var builder = new StringBuilder(folded.Length);
        foreach (var c in folded) if (Str.IsAlphanumeric(c)) builder.Append(c);
        return builder.ToString();
    }

}

/// <summary>
/// Koelner Phonetik, the phone reading of German spellings. Returns "" for a
/// spelling with nothing in it.
/// </summary>
public static class KoelnerPhonetik {
    public static string Code(string word) {
        // Here "ß" becomes a single "s". Both spellings code to the same digit, and duplicates
        // collapse below anyway.
        var lower = word.ToLowerInvariant().Replace('ä', 'a').Replace('ö', 'o').Replace('ü', 'u').Replace('ß', 's');
        var sb = new StringBuilder();
        for (var i = 0; i < lower.Length; i++) {
            var c = lower[i];
            char? prev = i > 0 ? lower[i - 1] : null;
            char? next = i + 1 < lower.Length ? lower[i + 1] : null;
            var digit = c switch {
                'a' or 'e' or 'i' or 'j' or 'o' or 'u' or 'y' => "0",
                'h' => "",
                'b' => "1",
                'p' => next == 'h' ? "3" : "1",
                'd' or 't' => next is 'c' or 's' or 'z' ? "8" : "2",
                'f' or 'v' or 'w' => "3",
                'g' or 'k' or 'q' => "4",
                'c' => prev is null
                       ? (next is 'a' or 'h' or 'k' or 'l' or 'o' or 'q' or 'r' or 'u' or 'x' ? "4" : "8")
                       : prev is 's' or 'z' ? "8"
                       : next is 'a' or 'h' or 'k' or 'o' or 'q' or 'u' or 'x' ? "4" : "8",
                'x' => prev is 'c' or 'k' or 'q' ? "8" : "48",
                'l' => "5",
                'm' or 'n' => "6",
                'r' => "7",
                's' or 'z' => "8",
                _ => char.IsNumber(c) ? c.ToString() : ""
            };
            sb.Append(digit);
        }
        // Collapse adjacent duplicates, then drop every vowel code after the first position.
        var collapsed = new StringBuilder();
        // For example, "Müller" gives the digits 6,0,5,5,0,7. Collapsing gives 6,0,5,0,7, and
        // dropping later zeros gives "657".
        foreach (var d in sb.ToString()) if (collapsed.Length == 0 || collapsed[^1] != d) collapsed.Append(d);
        var result = new StringBuilder();
        for (var i = 0; i < collapsed.Length; i++)
            if (i == 0 || collapsed[i] != '0') result.Append(collapsed[i]);
        return result.ToString();
    }
}

/// <summary>
/// Finds indexed erased spellings within one deletion, insertion or
/// substitution of a query, through their single-character deletions.
/// </summary>
public sealed class DeletionIndex {
    readonly HashSet<string> forms = new();
    readonly Dictionary<string, List<string>> deletions = new();

    public void Insert(string form) {
        if (!forms.Add(form)) return;
        foreach (var del in Deletions(form)) {
            if (!deletions.TryGetValue(del, out var bucket)) deletions[del] = bucket = [];
            bucket.Add(form);
        }
    }

    public IReadOnlyCollection<string> Search(string query) {
        var result = new HashSet<string>();
        // The search covers three cases: the exact key, an indexed key one letter longer than the
        // query, and one letter shorter.
        if (forms.Contains(query)) result.Add(query);
        foreach (var indexed in deletions.GetValueOrDefault(query) ?? []) result.Add(indexed);
        foreach (var del in Deletions(query)) {
            if (forms.Contains(del)) result.Add(del);
            foreach (var indexed in deletions.GetValueOrDefault(del) ?? [])
                if (Substitution(query, indexed)) result.Add(indexed);
        }
        return result;
    }

    static HashSet<string> Deletions(string form) {
        var result = new HashSet<string>();
        // A set is used because repeated letters give identical deletions. For example, "sheet"
        // yields "shet" only once.
        for (var i = 0; i < form.Length; i++) result.Add(form.Remove(i, 1));
        return result;
    }

    /// <summary>At most one substitution between these keys, no shift in length.</summary>
    static bool Substitution(string a, string b) {
        if (a.Length != b.Length) return false;
        var errors = 0;
        for (var i = 0; i < a.Length; i++) {
            if (a[i] == b[i]) continue;
            errors++;
            if (errors > 1) return false;
        }
        return true;
    }
}
