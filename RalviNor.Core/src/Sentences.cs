namespace RalviNor.Core;

/// <summary>
/// The sentences of a plain text, found the way <see cref="SegmentPlanner.EndsSentence"/> finds
/// a sentence end: abbreviations such as "Dr." and ordinals such as "3." do not end one.
/// </summary>
public static class Sentences
{
    /// <summary>Quotes and brackets that may close a sentence after its punctuation.</summary>
    private static readonly char[] closers = ['"', '\'', '”', '“', '»', '«', '’', ')'];

    /// <summary>
    /// Each sentence from its first character to just past its final punctuation; the spaces
    /// between sentences belong to none. Text after the last sentence end is a sentence too.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> Ranges(string text)
    {
        var ranges = new List<(int Start, int End)>();
        var start = -1;
        var end = 0;
        foreach (System.Text.RegularExpressions.Match word in Rx.Get(@"\S+", Rx.CaseSensitive).Matches(text))
        {
            if (start < 0) start = word.Index;
            end = word.Index + word.Length;
            if (SegmentPlanner.EndsSentence(word.Value.TrimEnd(closers)))
            {
                ranges.Add((start, end));
                start = -1;
            }
        }
        if (start >= 0) ranges.Add((start, end));
        return ranges;
    }
}
