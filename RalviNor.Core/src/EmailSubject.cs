namespace RalviNor.Core;

/// <summary>
/// A spoken subject at the start of a mail: "Betreff Terminverschiebung am
/// Montag. Hallo Max, …". The subject runs to the first sentence end or line
/// break and stands above the mail as its heading.
/// </summary>
public static class EmailSubject
{
    /// <summary>
    /// The subject and the text after it, or null when the dictation does not
    /// open with "Betreff" or "subject" ("Subject to approval" is no subject). A subject without a sentence end takes
    /// the whole dictation and leaves the body empty.
    /// </summary>
    public static (string Subject, string Body)? Split(string raw)
    {
        var opening = Rx.Get(@"^\s*(?:betreff(?:zeile)?|subject(?:\s+line)?(?!\s+(?:to|of)(?![\p{L}])))(?![\p{L}\p{N}])(?:\s*[:,.-]|\s+(?:doppelpunkt|colon)(?![\p{L}]))?[ \t]*").Match(raw);
        if (!opening.Success) return null;

        var rest = raw[opening.Length..];
        var end = rest.IndexOf('\n') is var lineBreak and >= 0 ? lineBreak : rest.Length;
        // Abbreviations and ordinals ("Dr.", "3.") do not end the subject.
        foreach (var word in Rx.Get(@"\S+", Rx.CaseSensitive).Matches(rest[..end]).Cast<System.Text.RegularExpressions.Match>())
        {
            if (!SegmentPlanner.EndsSentence(word.Value)) continue;
            end = word.Index + word.Length;
            break;
        }

        // A heading takes no full stop; a question or exclamation mark is part of it.
        var subject = Str.TrimSpaces(rest[..end]).TrimEnd('.');
        if (subject.Length == 0) return null;
        return (subject, rest[end..].Trim());
    }

    /// <summary>The subject as the heading line above the text.</summary>
    public static string Prepend(string subject, string text)
    {
        var heading = DictationPipeline.CapitalizedStart(subject);
        return text.Length == 0 ? heading : heading + "\n\n" + text;
    }
}
