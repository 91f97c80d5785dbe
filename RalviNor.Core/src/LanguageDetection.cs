using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Decides the language of a dictated text from its function words ("is" vs "ist"), not from
/// whatever the speech-to-text model wrote down.
/// </summary>
public sealed class FunctionWordLanguageDetector : ILanguageDetector
{
    private static readonly Dictionary<string, HashSet<string>> functionWords = new()
    {
        ["de"] = new HashSet<string>
        {
            "der", "das", "und", "ist", "nicht", "ich", "wir", "sie", "es", "ein", "eine", "einen",
            "einem", "einer", "eines", "mit", "auf", "für", "von", "zu", "zum", "zur", "den", "dem",
            "des", "auch", "sich", "dass", "wie", "aber", "oder", "noch", "nur", "wenn", "bei",
            "nach", "aus", "wird", "werden", "haben", "habe", "hat", "sind", "kann", "können",
            "mir", "mich", "dir", "dich", "uns", "ihr", "ihre", "ihnen", "bitte", "schon", "mal",
            "dann", "doch", "jetzt", "hier", "heute", "morgen", "gestern", "gerne", "danke",
            "vielen", "sehr", "kein", "keine", "im", "vom", "über", "unter", "durch", "ob", "weil",
            "diese", "dieser", "dieses", "wurde", "sollte", "müssen", "mein", "meine", "dein",
            "deine", "ja", "nein", "um", "du", "er", "wo", "warum", "welche", "gibt", "machen",
            "mehr", "sein", "seine", "bis", "ab", "seit", "ohne", "gegen", "beim", "ins", "einmal",
            "immer", "wieder", "eigentlich", "vielleicht",
        },
        ["en"] = new HashSet<string>
        {
            "the", "and", "is", "are", "not", "of", "to", "it", "that", "this", "with", "for", "you",
            "we", "they", "he", "she", "be", "been", "have", "has", "had", "do", "does", "did",
            "can", "could", "would", "should", "at", "on", "from", "by", "my", "your", "our", "their",
            "there", "what", "which", "who", "how", "when", "if", "but", "or", "just", "very", "please",
            "thanks", "thank", "about", "into", "than", "then", "them", "me", "us", "get", "got",
            "all", "some", "any", "yes", "i", "a", "were", "where", "why", "let", "know", "tomorrow",
            "today", "yesterday", "morning", "after", "before", "it's", "i'm", "don't", "can't",
            "we'll", "i'll", "you're", "out", "up", "over", "only", "more", "these", "those", "under",
            "once", "twice", "daily", "section", "one", "two", "three", "four", "five", "six",
            "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen",
            "sixteen", "seventeen", "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty",
            "sixty", "seventy", "eighty", "ninety", "hundred", "thousand",
        },
    };

    private static readonly HashSet<string> announcingWords = new()
    {
        "als", "soll", "sollen", "muss", "schreib", "schreibe", "lautet", "lauten", "heißt", "heißen",
        "würde", "hatte", "etwas", "alles", "nichts", "denn",
    };

    /// <summary>The detector the whole pipeline reads a transcript with.</summary>
    public static readonly FunctionWordLanguageDetector Shared = new(minimumWords: 4);

    private readonly int minimumWords;
    private readonly double minimumConfidence;
    private readonly int minimumHits;

    public FunctionWordLanguageDetector(
        int minimumWords = 4,
        double minimumConfidence = 0.6,
        int minimumHits = 2)
    {
        this.minimumWords = minimumWords;
        this.minimumConfidence = minimumConfidence;
        this.minimumHits = minimumHits;
    }

    /// <summary>The language the text is in, or null when there are too few words to tell.</summary>
    public string? DominantLanguage(string text)
    {
        // Below the word minimum the text is too short to judge, and null is returned before any
        // counting.
        if (TextTransforms.WordCount(text) < minimumWords)
        {
            return null;
        }
        // Every language starts at zero, so counts holds a key for each language even when no word
        // matches.
        var counts = functionWords.Keys.ToDictionary(language => language, _ => 0);
        foreach (var entry in PackLexicon.Words(text))
        {
            // Typographic apostrophes are folded so "don’t" matches the "don't" entry.
            var word = entry.Normalized.Replace('’', '\'');
            foreach (var (language, words) in functionWords)
            {
                if (words.Contains(word))
                {
                    counts[language]++;
                }
            }
        }
        // An accent adds at most one German hit, however many accented letters the text holds.
        counts["de"] += text.Any("äöüßÄÖÜ".Contains) ? 1 : 0;
        var total = counts.Values.Sum();
        var best = counts.MaxBy(entry => entry.Value);
        var dominant = best.Key;
        var hits = best.Value;
        // Both thresholds must hold: with the defaults, 3 German hits against 1 English give 0.75
        // and pass, while 2 against 2 give 0.5 and yield null. On a tie MaxBy keeps the first key
        // in the dictionary, so "de" wins ties, and the confidence check then decides.
        return hits < minimumHits || (double)hits / total < minimumConfidence ? null : dominant;
    }

    /// <summary>
    /// What a checker needs to judge one text: German hits (function words, the German words of
    /// <see cref="MisheardEnglish"/> and announcing words like "als"/"soll"), whether an accent is
    /// there, and English function-word hits, fillers left out.
    /// </summary>
    public static (int German, bool Accent, int English) Hits(string text)
    {
        var german = 0;
        var english = 0;
        foreach (var entry in PackLexicon.Words(text))
        {
            var normalized = entry.Normalized.Replace('’', '\'');
            // Fillers are skipped before both lists because "um" and "er" are also German function
            // words and would otherwise count as German.
            if (EnglishPassages.Fillers.Contains(normalized))
            {
                continue;
            }
            // One word can count for both languages; the German and English tallies are
            // independent, not exclusive.
            if (functionWords["de"].Contains(normalized)
                || MisheardEnglish.GermanWords.Contains(normalized)
                || announcingWords.Contains(normalized))
            {
                german++;
            }
            if (functionWords["en"].Contains(normalized))
            {
                english++;
            }
        }
        // The accent is reported as a flag here, not folded into the German count as
        // DominantLanguage does.
        return (german, text.Any("äöüßÄÖÜ".Contains), english);
    }
}

/// <summary>
/// The German the speech-to-text model hands over as English.
/// </summary>
public static class MisheardEnglish
{
    /// <summary>Words a reader would take for English.</summary>
    public static readonly IReadOnlySet<string> EnglishWords = new HashSet<string>
    {
        "the", "and", "we", "must", "by", "that", "here", "any", "have", "has", "not", "are", "of",
        "these", "there", "they", "you", "your", "our", "would", "should", "could", "what", "which",
        "where", "but", "because", "about", "some", "been", "were", "its", "be", "my", "than",
        "them", "their", "generally", "don't", "can't", "it's",
    };

    /// <summary>Common German words that mark a clause as German.</summary>
    public static readonly IReadOnlySet<string> GermanWords = new HashSet<string>
    {
        "und", "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "einer",
        "nicht", "auch", "mehr", "wir", "ich", "du", "er", "sie", "es", "ist", "sind", "war",
        "dass", "sich", "mit", "für", "auf", "aus", "bei", "noch", "schon", "nur", "dann", "aber",
        "oder", "wenn", "weil", "wird", "werden", "haben", "hat", "kein", "keine", "mal", "doch",
        "einmal", "unser", "unsere", "unserem", "im", "vom", "zum", "zur", "über", "unter", "nach",
        "von", "zu", "wie", "wo", "hier", "da", "jetzt",
    };

    /// <summary>
    /// True when the text contains a word pair no German sentence would: an English word right
    /// next to a German one, so one sentence is being sold in two languages. Spans the user
    /// protected verbatim are ignored, and so is every run of text inside backticks — that is how
    /// the app wraps the words it protected, and an English clause around "<c>git push origin
    /// main</c>" is the user's own sentence, not transcription. At least three English words must
    /// be left for an alarm to count.
    /// </summary>
    public static bool Detect(string text, IEnumerable<string>? @protected = null)
    {
        var clauses = Clauses(text, @protected);
        // With fewer than three English words in total, no pair can raise the alarm, whatever the
        // mix.
        if (clauses.Sum(words => words.Count(EnglishWords.Contains)) < 3)
        {
            return false;
        }
        // Pairs are looked for only within a clause, so an English word ending one sentence and a
        // German word starting the next never match. Blanked protected words break a pair because
        // the empty string is in neither list.
        return clauses.Any(words => words.Zip(words.Skip(1)).Any(pair
            => EnglishWords.Contains(pair.First) && GermanWords.Contains(pair.Second)
            || GermanWords.Contains(pair.First) && EnglishWords.Contains(pair.Second)));
    }

    /// <summary>
    /// How many English words the text holds, protected spans and backtick runs left out.
    /// Same tokens as <see cref="Detect"/>.
    /// </summary>
    public static int Count(string text, IEnumerable<string>? @protected = null)
        => Clauses(text, @protected).Sum(words => words.Count(EnglishWords.Contains));

    private static readonly Regex code = Rx.Get(@"`[^`]*`", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex separators = Rx.Get(@"[^\p{L}']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string[][] Clauses(string text, IEnumerable<string>? protectedSpans)
    {
        // Protected spans are tokenized the same way as the text, so a protected word is blanked
        // wherever it occurs, not only inside that span.
        var skipped = (protectedSpans ?? []).SelectMany(Tokens).ToHashSet();
        // A backtick run becomes a sentence break, so words on either side of it land in separate
        // clauses.
        return code.Replace(text, ".").Split(['.', '!', '?', ':', ';', '"', '„', '“', '”'])
            .Select(clause => Tokens(clause).Select(word => skipped.Contains(word) ? "" : word).ToArray())
            .ToArray();
    }

    private static IEnumerable<string> Tokens(string text)
        => separators.Split(text.ToLowerInvariant().Replace('’', '\''))
            .Where(token => token.Length > 0)
            .Select(token => token.Trim('\''));
}

/// <summary>
/// Finds the spans of a transcript that read as English and checks whether a cleaned text kept them.
/// </summary>
public static class EnglishPassages
{
    /// <summary>
    /// Hesitation fillers, which belong to no language.
    /// </summary>
    public static readonly IReadOnlySet<string> Fillers = new HashSet<string>
    {
        "uh", "uhm", "um", "umm", "er", "erm", "ah", "hmm",
    };

    /// <summary>English function words: the words of <see cref="MisheardEnglish.EnglishWords"/> and a few more.</summary>
    public static readonly IReadOnlySet<string> FunctionWords = MisheardEnglish.EnglishWords
        .Union(["a", "to", "for", "with", "from", "on", "at", "is", "it", "this", "or", "if",
            "as", "i", "do", "does", "can", "into", "once", "when", "then", "only", "all", "no",
            "yes"])
        .ToHashSet();

    // Words German shares with English; they count towards a passage's function words but are
    // never content.
    private static readonly HashSet<string> sharedWords = ["in", "an", "was", "will"];

    private static readonly FunctionWordLanguageDetector detector = new(minimumWords: 3);

    /// <summary>
    /// The spans of <paramref name="text"/> that read as English. A span is the longest stretch
    /// between German words and punctuation that holds at least one English function word, two
    /// function or shared words and two content words, and that the detector reads as English.
    /// Runs inside backticks are left out.
    /// </summary>
    public static IReadOnlyList<string> Find(string text)
    {
        // Commas, brackets, dashes and line breaks also split here, narrower than the clause split
        // of MisheardEnglish.
        return Rx.Get(@"`[^`]*`", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(text, ".")
            .Split(['.', '!', '?', ':', ';', ',', '(', ')', '–', '—', '"', '„', '“', '”', '«',
                '»', '\n'])
            .SelectMany(Pieces)
            .Select(Passage)
            .OfType<string>()
            .ToArray();
    }

    /// <summary>
    /// Whether the passage's words, fillers left out, can still be read off a cleaned text. Both
    /// are compared by their letters and digits only, case and spacing ignored.
    /// </summary>
    public static bool Kept(string passage, string output)
    {
        var content = Letters(string.Concat(
            Words(passage).Where(word => !Fillers.Contains(word.ToLowerInvariant()))));
        // A passage with nothing but fillers counts as kept. Comparison is on letters and digits
        // only, so "re-use it" matches "reuse it".
        return content.Length == 0 || Letters(output).Contains(content, StringComparison.Ordinal);
    }

    private static IEnumerable<string[]> Pieces(string part)
    {
        var piece = new List<string>();
        foreach (var word in Words(part))
        {
            // A German word ends the current piece and is itself dropped, so a passage never spans
            // one.
            if (MisheardEnglish.GermanWords.Contains(word.ToLowerInvariant()))
            {
                if (piece.Count > 0)
                {
                    yield return piece.ToArray();
                }
                piece.Clear();
            }
            else
            {
                piece.Add(word);
            }
        }
        if (piece.Count > 0)
        {
            yield return piece.ToArray();
        }
    }

    private static string? Passage(string[] piece)
    {
        var n = piece.Length;
        // Pieces shorter than three words can never yield a passage.
        if (n < 3)
        {
            return null;
        }
        var candidates = new List<(int Start, int End)>();
        // Only windows that drop at most three words from each end are tried, and each is at least
        // three words long; for n = 5 these are (0,5), (0,4), (0,3), (1,5), (1,4), (2,5).
        for (var start = 0; start <= Math.Min(3, n - 3); start++)
        {
            for (var end = n; end >= Math.Max(start + 3, n - 3); end--)
            {
                candidates.Add((start, end));
            }
        }
        // Longest first, so the widest English stretch wins.
        foreach (var (start, end) in candidates.OrderByDescending(window => window.End - window.Start))
        {
            var words = piece[start..end].Select(word => word.ToLowerInvariant()).ToArray();
            var function = words.Count(FunctionWords.Contains);
            var content = words.Count(word => !FunctionWords.Contains(word)
                && !sharedWords.Contains(word) && !Fillers.Contains(word));
            // Shared words help reach two function words but never count as content, and at least
            // one real English function word is required.
            if (function < 1 || function + words.Count(sharedWords.Contains) < 2 || content < 2)
            {
                continue;
            }
            var phrase = string.Join(' ', piece[start..end]);
            // The detector here needs only three words, matching the three-word minimum window.
            if (detector.DominantLanguage(phrase) == "en")
            {
                return phrase;
            }
        }
        return null;
    }

    private static string[] Words(string text) => Rx.Get(@"[^\p{L}\p{N}'-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
        .Split(text.Replace('’', '\''))
        .Select(word => word.Trim('\'', '-'))
        .Where(word => word.Length > 0)
        .ToArray();

    private static string Letters(string text) => string.Concat(
        text.ToLowerInvariant().Where(char.IsLetterOrDigit));
}

/// <summary>The English display name of an ISO 639-1 code, for prompts and for trace lines.</summary>
public static class LanguageNames
{
    private static readonly Dictionary<string, string> english = new()
    {
        ["de"] = "German", ["en"] = "English", ["fr"] = "French", ["es"] = "Spanish",
        ["it"] = "Italian", ["nl"] = "Dutch", ["pt"] = "Portuguese", ["pl"] = "Polish",
        ["sv"] = "Swedish", ["da"] = "Danish", ["fi"] = "Finnish", ["nb"] = "Norwegian Bokmål",
        ["no"] = "Norwegian", ["cs"] = "Czech", ["sk"] = "Slovak", ["hu"] = "Hungarian",
        ["ro"] = "Romanian", ["bg"] = "Bulgarian", ["hr"] = "Croatian", ["sl"] = "Slovenian",
        ["el"] = "Greek", ["et"] = "Estonian", ["lv"] = "Latvian", ["lt"] = "Lithuanian",
        ["mt"] = "Maltese", ["ru"] = "Russian", ["uk"] = "Ukrainian", ["tr"] = "Turkish",
    };

    public static string English(string code)
    {
        if (english.TryGetValue(code, out var name))
        {
            return name;
        }
        try
        {
            // Codes not in the table fall back to the platform culture name, and unknown ones come
            // back unchanged.
            return System.Globalization.CultureInfo.GetCultureInfo(code).EnglishName;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return code;
        }
    }
}
