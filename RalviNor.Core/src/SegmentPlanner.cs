using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// One transcribed word with its start and end time in seconds.
public sealed record TimedWord(string Text, double Start, double End)
{
    public double Middle => (Start + End) / 2;
}

public interface IWordRecognizer
{
    /// The transcribed words of the samples; nothing else may deliver text.
    Task<IReadOnlyList<TimedWord>> TranscribeWordsAsync(float[] samples, CancellationToken cancellationToken = default);

    /// Text only, without the gating basis for what was heard.
    Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default);

    /// Whether the recognizer finds speech in the samples at all.
    Task<bool> ContainsSpeechAsync(float[] samples, CancellationToken cancellationToken = default);

    /// With the basis for what was heard: the level of the same samples that
    /// let the words through, and how long the microphone stayed muted.
    async Task<GatedWords> TranscribeWordsAsync(
        float[] samples, float? voiceLevel, CancellationToken cancellationToken = default) =>
        new(await TranscribeWordsAsync(samples, cancellationToken), voiceLevel, 0);

    /// Same with the expectation that only the dictated voice speaks.
    Task<string> TranscribeAsync(float[] samples, bool ignoringBackgroundVoices,
        CancellationToken cancellationToken = default) =>
        TranscribeAsync(samples, cancellationToken);
}

/// What was heard — the words from the samples, the level of those samples
/// that let them through, and how long the microphone stayed muted. One
/// value carries all three, so what was heard and why it was accepted stay
/// together.
public sealed record GatedWords(
    IReadOnlyList<TimedWord> Words, float? VoiceLevel, double MutedSeconds);

/// Sentence boundaries for the segmented dictation.
///
/// Whisper hallucinates on long silence, and a hallucination folded into the
/// same text as correct words poisons them. So transcription runs in
/// sections, cut at sentence ends found in the words' own timestamps:
/// IWordRecognizer.TranscribeWordsAsync.
public static class SegmentPlanner
{
    public const int SampleRate = 16_000;
    public const int MinimumSection = 8 * SampleRate;  // 8 s: whisper degrades shorter single samples
    public const int ContextAfterSentence = 2 * SampleRate;  // 2 s for a trigger to land in their own section

    /// Where to cut, as an index into samples, or null to keep listening.
    public static int? CutPoint(IReadOnlyList<TimedWord> words, int length)
    {
        // Starts at the second-to-last word, so words[index + 1] always exists in the loop.
        for (var index = words.Count - 2; index >= 0; index--)  // the last word may still belong to the speaker
        {
            var word = words[index];
            if (!EndsSentence(word.Text)) continue;
            // "Dann steht da: 1. personal assistants dient..." ends on a period
            // but the list is not finished: the next item belongs to this text.
            if (StartsEnumeration(words.Skip(index + 1))) continue;
            // "Für action mode unsloth, nein, natürlich unsloth." — a correction
            // must arrive whole, not with the sentence before cut away.
            if (Continues("", string.Join(" ", words.Skip(index + 1).Take(8).Select(w => w.Text)))
                || EndsWithCorrection(SentenceBefore(words, index))) continue;
            var end = (int)(word.End * SampleRate);
            // The cut lies halfway between this word's end and the next word's start, but never
            // before the word's end. Words ending at 9.0 s and the next starting at 9.6 s give
            // samples 144000 and 153600, so the cut is 148800.
            var cut = Math.Max(end, (end + (int)(words[index + 1].Start * SampleRate)) / 2);  // nothing into silence or a word
            // Cut only when at least 8 s lie before it and 2 s of audio follow the sentence end;
            // otherwise keep searching earlier sentence ends.
            if (cut >= MinimumSection && length - end >= ContextAfterSentence) return cut;
        }
        return null;
    }

    /// German-oriented sentence detection that ignores abbreviations like "bzw." and ordinals.
    public static bool EndsSentence(string word)
    {
        if (word.Length == 0 || !".?!".Contains(word[^1])) return false;
        if (word[^1] != '.') return true;  // bare "?" and "!" always end a sentence
        // A bare "." has an empty prefix, and All would be true on it, so the length check keeps
        // it a sentence end.
        if (word[..^1].Length > 0 && word[..^1].All(char.IsDigit)) return false;  // ordinals like "1."
        // The whole word is looked up, so "z.B." does not match "z." and ends a sentence.
        return !abbreviations.Contains(word.ToLowerInvariant());
    }

    static readonly HashSet<string> abbreviations =
    [
        "bzw.", "z.", "b.", "ca.", "nr.", "dr.", "vgl.", "ggf.", "inkl.", "evtl.", "u.", "a.", "d.", "h.", "s.",
        "mr.", "mrs.", "ms.", "e.g.", "i.e.", "vs.",
    ];

    /// Text of the words whose middle time lies from the start sample up to, not including, the end sample.
    public static string Text(IEnumerable<TimedWord> words, int from, int to) =>
        string.Join(" ", words.Where(w => (int)(w.Middle * SampleRate) is var m && m >= from && m < to)
            .Select(w => w.Text));

    static readonly string[] correctionStarts =
        ["nein", "ne", "nee", "sorry", "ich meine", "moment", "quatsch",
         "korrektur", "oder besser", "beziehungsweise",
         "no", "i mean", "actually", "wait", "or rather"];
    static readonly HashSet<string> correctionWords =
        ["nein", "ne", "nee", "sorry", "moment", "quatsch", "korrektur",
         "no", "actually", "wait"];

    /// Spoken list beats after the first: "zweitens", "drittens", "fünftens" etc.
    static readonly HashSet<string> enumerationWords =
        ["zweitens", "drittens", "viertens", "fünftens", "second", "secondly",
         "third", "thirdly", "fourth", "fourthly"];
    static readonly HashSet<string> enumerationStarts =
        ["erstens", "first", "firstly"];

    /// Words that may lead in ahead of a marker — "so first" uses the
    /// first beat too.
    static readonly HashSet<string> leadIns = ["also", "äh", "ähm", "ah", "oh", "oder", "okay", "ok", "so", "uh", "um", "well", "oops"];

    /// Does the next text open a list item — after any lead-ins, a spoken
    /// list beat or a number like "1."?
    public static bool StartsEnumeration(IEnumerable<TimedWord> next)
    {
        // Only the first four words are checked; the first word that is not a lead-in decides.
        foreach (var word in next.Take(4).Select(w => w.Text.ToLowerInvariant()))
        {
            var bare = word.Trim(Punctuation);
            if (leadIns.Contains(bare)) continue;
            // The number test uses the unstripped word, since Trim would remove the period of
            // "1.".
            return enumerationStarts.Contains(bare) || enumerationWords.Contains(bare)
                || Regex.IsMatch(word, @"^\d+\.$");
        }
        return false;
    }

    static readonly char[] Punctuation = ".,;:!?\"'()[]-–—…„“”‚‘’".ToCharArray();

    /// Would the next section break off a correction in the middle?
    public static bool Continues(string previous, string next)
    {
        if (!StartsCorrection(next))
            // "zweitens", "drittens" and their kin continue a list.
            return Words(next).Take(4).Any(enumerationWords.Contains);
        return true;
    }

    /// The correction beats: a spoken self-correction at the start of a sentence.
    public static bool StartsCorrection(string text)
    {
        // "Ich meine,", "sorry," and "nein, du" are beats of their own —
        // comma and bare words allowed, nothing else.
        var start = string.Join(" ", Words(text).Take(4));
        // "oder besser" opens with a lead-in, so the words as spoken, lead-ins kept, are tried too.
        var spoken = string.Join(" ", Regex.Split(text.ToLowerInvariant(), @"[^\p{L}]+").Where(w => w.Length > 0).Take(4));
        // A correction counts only as a whole word or phrase at the start, so "nein" does not
        // match "neinsager".
        return correctionStarts.Any(c => start == c || start.StartsWith(c + " ", StringComparison.Ordinal)
            || spoken == c || spoken.StartsWith(c + " ", StringComparison.Ordinal));
    }

    /// Does a finished sentence end on a correction?
    public static bool EndsWithCorrection(string sentence) =>
        // Trailing correction words, possibly mixed with lead-ins, count.
        Words(sentence).AsEnumerable().Reverse().TakeWhile(w => correctionWords.Contains(w) || leadIns.Contains(w)).ToList()
            .Any(correctionWords.Contains);

    /// <summary>
    /// Splitting on non-letters drops digits and punctuation, and leading lead-ins are skipped, so
    /// "Äh, nein" yields "nein".
    /// </summary>
    static List<string> Words(string text) =>
        Regex.Split(text.ToLowerInvariant(), @"[^\p{L}]+").Where(w => w.Length > 0)
            .SkipWhile(leadIns.Contains).ToList();

    static string SentenceBefore(IReadOnlyList<TimedWord> words, int index)
    {
        var start = index;
        while (start > 0 && !EndsSentence(words[start - 1].Text)) start--;
        return string.Join(" ", words.Skip(start).Take(index - start + 1).Select(w => w.Text));
    }

    /// Joins the sections' words into one text. After a sentence end the next
    /// part starts with a capital letter. With paragraphs, sentence ends at the
    /// joints break into paragraphs; list items and text after a colon start
    /// on a new line.
    public static string Join(IEnumerable<string> parts, bool paragraphs = false)
    {
        var text = "";
        foreach (var part in parts.Where(p => p.Length > 0))
        {
            // The first non-empty part is taken as is; empty parts never add a separator.
            if (text.Length == 0) { text = part; continue; }
            // "4. ..." opens a list item on its own line.
            var listItem = Regex.IsMatch(part, @"^\d+\. ");
            var endsSentence = ".?!".Contains(text[^1]);
            // A colon or a numbered item forces a single newline, even when paragraphs is set.
            var separator = text.EndsWith(':') || listItem ? "\n"
                : paragraphs && endsSentence ? "\n\n"
                : " ";
            // ToUpper uses the current culture, so the capital letter can depend on the machine's
            // culture.
            var next = endsSentence ? char.ToUpper(part[0]) + part[1..] : part;
            text = text + separator + next;
        }
        return text;
    }
}
