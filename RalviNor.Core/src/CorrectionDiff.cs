using System;
using System.Collections.Generic;
using System.Linq;

namespace RalviNor.Core
{
    /// Finds the phrases corrected by diffing the inserted text against what the
    /// user left on screen after editing. The diff is token based, so a single
    /// changed word is reported as that word rather than as the whole sentence.
    public static class CorrectionDiff
    {
        public sealed record Replacement(string Old, string New);

        public sealed record Finding(int ChangedWords, IReadOnlyList<Replacement> Replacements);

        // Zero-width separators and object markers that rich-text editors leave in a field.
        // U+FFFC, U+200B, U+200C, U+200D, U+2060, U+FEFF.
        private static readonly HashSet<char> Invisible = new() { '\uFFFC', '\u200B', '\u200C', '\u200D', '\u2060', '\uFEFF' };

        /// <param name="inserted">The text RalviNor transformed and pasted.</param>
        /// <param name="current">How the focused field now reads.</param>
        public static Finding Compare(string inserted, string current)
        {
            var oldWords = Tokens(inserted);
            var newWords = Tokens(current);
            // Alignment runs on lowercased copies so a change of case alone still pairs the words;
            // the original spellings are read back by index.
            var (runs, matches) = Align(oldWords.Select(w => w.ToLowerInvariant()).ToArray(),
                                       newWords.Select(w => w.ToLowerInvariant()).ToArray());

            // Words the alignment paired off but whose casing the user changed to a
            // deliberate spelling count as corrections of their own.
            var casing = matches
                .Where(m => oldWords[m.Old] != newWords[m.New] && IsDistinctiveCasing(newWords[m.New]))
                .Select(m => new Replacement(oldWords[m.Old], newWords[m.New]))
                .ToList();

            // Casing corrections are added here because the changed-word count may not include
            // them.
            int changed = TextTransforms.ChangedWordCount(inserted, current) + casing.Count;
            if (changed == 0) return new Finding(0, Array.Empty<Replacement>());

            // Rewords the whole thing: every changed word would be collected as
            // its own correction, so the sentence becomes suggestions.
            if ((double)changed / Math.Max(oldWords.Length, 1) > 0.5)
                return new Finding(changed, Array.Empty<Replacement>());

            var replacements = new List<Replacement>();
            foreach (var (a0, a1, b0, b1) in runs)
            {
                // A run where one side is empty is an insertion or a deletion,
                // neither is a replacement.
                if (a1 == a0 || b1 == b0) continue;

                var left = string.Join(' ', oldWords[a0..a1]);
                var right = string.Join(' ', newWords[b0..b1]);
                // Only short runs that still resemble what was inserted are taken
                // as corrections.
                if (a1 - a0 > 2 || b1 - b0 > 2 || Similarity(left, right) < 0.5) continue;
                replacements.Add(new Replacement(left, right));
            }
            replacements.AddRange(casing);

            return new Finding(changed, replacements);
        }

        /// A word with a capital beyond its first letter is deliberate spelling,
        /// such as "iPhone" or "OpenAI".
        public static bool IsDistinctiveCasing(string word) => word.Skip(1).Any(char.IsUpper);

        public static string[] Tokens(string text) =>
            text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim().Trim(PunctuationAndSymbols(w)))
                .Where(w => w.Length > 0)
                .ToArray();

        private static char[] PunctuationAndSymbols(string word) =>
            word.Where(c => char.IsPunctuation(c) || char.IsSymbol(c)).Distinct().ToArray();

        // LCS over tokens. Quadratic in sentence length, so inputs whose table
        // would be too large are not aligned at all.
        // Returns the differing runs and the positions of the words the two sides agree on.
        public static (List<(int OldStart, int OldEnd, int NewStart, int NewEnd)> runs, List<(int Old, int New)> matches) Align(string[] a, string[] b)
        {
            var runs = new List<(int, int, int, int)>();
            var matches = new List<(int, int)>();
            // The limit keeps the int table near a million cells; past it no runs or matches come
            // back, so Compare then finds no replacements or casing corrections.
            if ((long)a.Length * b.Length > 1_000_000) return (runs, matches);

            var lcs = new int[a.Length + 1, b.Length + 1];
            // Filled from the end, so lcs[i, j] is the longest common subsequence of a[i..] and
            // b[j..]; the extra row and column stay zero for the empty tails.
            for (int i = a.Length - 1; i >= 0; i--)
                for (int j = b.Length - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

            int x = 0, y = 0, runA = 0, runB = 0;
            while (x < a.Length && y < b.Length)
            {
                if (a[x] == b[y])
                {
                    // A match closes any run of unmatched words before it; a run can be one-sided
                    // when only one side skipped words.
                    if (x > runA || y > runB) runs.Add((runA, x, runB, y));
                    matches.Add((x, y));
                    x++;
                    y++;
                    runA = x;
                    runB = y;
                }
                else if (lcs[x + 1, y] >= lcs[x, y + 1]) x++;
                else y++;
            }

            // Whatever is left after the loop on either side becomes a final run, which covers a
            // trailing insertion or deletion.
            if (a.Length > runA || b.Length > runB) runs.Add((runA, a.Length, runB, b.Length));
            return (runs, matches);
        }

        public static double Similarity(string a, string b)
        {
            var left = a.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray();
            var right = b.ToLowerInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray();
            // Both sides empty is identical; one empty side gives distance equal to the other's
            // length, so 0.
            if (left.Length == 0 && right.Length == 0) return 1;

            // Plain Levenshtein, normalized by the longer side.
            var prev = Enumerable.Range(0, right.Length + 1).ToArray();
            for (int i = 0; i < left.Length; i++)
            {
                var cur = new int[right.Length + 1];
                cur[0] = i + 1;
                for (int j = 0; j < right.Length; j++)
                    cur[j + 1] = Math.Min(Math.Min(prev[j + 1] + 1, cur[j] + 1),
                                          prev[j] + (left[i] == right[j] ? 0 : 1));
                prev = cur;
            }
            // Example: "recieve" against "receive" is two edits over seven letters, about 0.71.
            return 1.0 - prev[right.Length] / (double)Math.Max(left.Length, right.Length);
        }

        /// <summary>
        /// Finds the last occurrence of <paramref name="text"/> in <paramref name="value"/>
        /// and returns its start and length in <paramref name="value"/>.
        ///
        /// Two normalizations only: whitespace runs are one space, and the zero-width
        /// and object-marker characters rich editors scatter through prose are dropped.
        /// Everything else still has to match exactly.
        /// </summary>
        public static (int, int)? Locate(string text, string value)
        {
            // The common case: the text is a verbatim excerpt of the value.
            var at = value.LastIndexOf(text, StringComparison.Ordinal);
            // Verbatim hit: the length is the text's own, with no normalization.
            if (at >= 0) return (at, text.Length);

            var needle = new string(Normalized(text).Select(c => c.ch).ToArray());
            var view = Normalized(value);
            // Text made only of whitespace or invisible characters never matches.
            if (needle.Length == 0 || view.Count == 0) return null;

            // Each kept character carries its index in the original string, so a
            // match in the normalized text maps back to the original.
            var index = new string(view.Select(c => c.ch).ToArray()).LastIndexOf(needle, StringComparison.Ordinal);
            if (index < 0) return null;
            // Normalized keeps the index of the first whitespace character in a run, so a match
            // starting at a space maps to where that run begins.
            var start = view[index].at;
            // The last matched character's own index plus one, so trailing whitespace or invisible
            // characters after the match stay outside the span.
            var end = view[index + needle.Length - 1].at + 1;
            return (start, end - start);
        }

        /// The text with whitespace collapsed and invisible characters dropped, each
        /// surviving character paired with its index in the original. Leading and
        /// trailing whitespace is removed.
        public static List<(char ch, int at)> Normalized(string text)
        {
            var output = new List<(char ch, int at)>();
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (char.IsWhiteSpace(ch))
                {
                    // Only the first whitespace character in a run is kept, so "a \t b" reads "a
                    // b".
                    if (output.Count == 0 || output[^1].ch != ' ') output.Add((' ', i));
                }
                else if (!Invisible.Contains(ch))
                    output.Add((ch, i));
            }
            // Only one space can lead or trail, since runs were already collapsed.
            if (output.Count > 0 && output[0].ch == ' ') output.RemoveAt(0);
            if (output.Count > 0 && output[^1].ch == ' ') output.RemoveAt(output.Count - 1);
            return output;
        }

        /// True when the user replaced the inserted text wholesale rather than
        /// editing it, so a diff against it would describe a sentence they wrote
        /// themselves as corrections.
        ///
        /// Measured against the number of inserted words.
        public static bool IsReplaced(string inserted, string current)
        {
            // Deleting every word counts as a replacement.
            if (current.Trim().Length == 0) return true;
            // Example: 5 changed of 6 inserted words is about 0.83, so replaced; the Math.Max
            // keeps an empty insertion from dividing by zero.
            return TextTransforms.ChangedWordCount(inserted, current) / (double)Math.Max(TextTransforms.WordCount(inserted), 1) > 0.8;
        }

        /// <summary>
        /// The text between <paramref name="before"/> and <paramref name="after"/>.
        /// Returns null when either marker cannot be located.
        /// </summary>
        public static string? Region(string value, string before, string after)
        {
            int start = 0;
            if (before.Length > 0)
            {
                int b = value.LastIndexOf(before, StringComparison.Ordinal);
                if (b < 0) return null;
                // The last occurrence of before is used, and after is searched only past it.
                start = b + before.Length;
            }
            var rest = value[start..];
            // An empty after marker takes the rest of the value.
            if (after.Length == 0) return rest;
            int a = rest.IndexOf(after, StringComparison.Ordinal);
            return a >= 0 ? rest[..a] : null;
        }
    }
}
