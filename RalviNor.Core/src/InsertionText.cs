using System.Net;
using System.Text;

namespace RalviNor.Core;

/// <summary>
/// What goes into the target window: the plain text always, and beside it HTML and RTF where the
/// output format keeps headings as formatting. Platform-free: the App puts the forms on the
/// clipboard.
/// </summary>
public sealed record InsertionText(string Plain, string? Html, string? Rtf)
{
    /// <summary>
    /// The forms of a dictation for the output format of the target's category. Rich formats are
    /// only made when there are headings to carry, and never for a remote client, whose clipboard
    /// reaches an unknown program on the other side.
    /// </summary>
    /// <param name="bundleId">The target program, as the catalog names it.</param>
    public static InsertionText From(DictationResult result, OutputFormat format, bool remote, string? bundleId)
    {
        // A result built without a structured form is delivered as its final text.
        if (result.Document is not { Blocks.Count: > 0 } document)
            return new InsertionText(result.FinalText, null, null);

        return format switch
        {
            OutputFormat.PlainUppercase => new InsertionText(document.Plain(uppercaseHeadings: true), null, null),
            OutputFormat.Rich when document.HasHeadings && !remote
                => new InsertionText(document.Plain(), HtmlOf(document), RtfOf(document)),
            _ => new InsertionText(document.Plain(), null, null),
        };
    }

    /// <summary>Typographic quotes become straight ones, in every form.</summary>
    public InsertionText WithStraightQuotes() => new(
        Straight(Plain, c => c.ToString()),
        Html is null ? null : Straight(Html, c => WebUtility.HtmlEncode(c.ToString())),
        Rtf is null ? null : Straight(Rtf, RtfChar));

    /// <summary>
    /// A text ending a sentence gets a space after it, so the next dictation into the same field
    /// does not stick to it.
    /// </summary>
    public InsertionText WithSpaceAfterSentence()
    {
        if (!EndsSentence(Plain)) return this;
        // The rich forms end in their last paragraph's closing mark; the space goes inside it.
        return new InsertionText(
            Plain + " ",
            Html is { } html && html.EndsWith("</p>", StringComparison.Ordinal) ? html[..^4] + " </p>" : Html,
            Rtf is { } rtf && rtf.EndsWith('}') ? rtf[..^1] + " }" : Rtf);
    }

    private static readonly (char Typographic, char Straight)[] Quotes =
    [
        ('„', '"'), ('“', '"'), ('”', '"'), ('»', '"'), ('«', '"'),
        ('‚', '\''), ('‘', '\''), ('’', '\''), ('›', '\''), ('‹', '\''),
    ];

    /// <param name="encode">How a character stands in the text, so the encoded quotes of HTML and RTF are found too.</param>
    private static string Straight(string text, Func<char, string> encode)
    {
        foreach (var (typographic, straight) in Quotes)
            text = text.Replace(encode(typographic), encode(straight));
        return text;
    }

    /// <summary>The last character is a sentence end, possibly followed by closing quotes or brackets.</summary>
    private static bool EndsSentence(string text)
    {
        if (text.Length == 0 || char.IsWhiteSpace(text[^1])) return false;
        var trimmed = text.TrimEnd('"', '\'', '”', '“', '’', '»', '«', ')', ']');
        return trimmed.Length > 0 && trimmed[^1] is '.' or '!' or '?' or '…';
    }

    /// <summary>Headings as h2, each paragraph as p with its line breaks kept.</summary>
    private static string HtmlOf(FormattedText document)
    {
        var html = new StringBuilder();
        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case FormattedText.Heading h:
                    html.Append("<h2>").Append(WebUtility.HtmlEncode(h.Title)).Append("</h2>");
                    break;
                case FormattedText.Paragraph { Text.Length: > 0 } p:
                    html.Append("<p>").Append(WebUtility.HtmlEncode(p.Text).ReplaceLineEndings("<br>")).Append("</p>");
                    break;
            }
        }
        return html.ToString();
    }

    /// <summary>
    /// Headings bold and larger, paragraphs plain. Pure ASCII: everything beyond it is written as
    /// an RTF Unicode escape, since the clipboard takes RTF as ASCII.
    /// </summary>
    private static string RtfOf(FormattedText document)
    {
        var paragraphs = new List<string>();
        foreach (var block in document.Blocks)
        {
            switch (block)
            {
                case FormattedText.Heading h:
                    paragraphs.Add(@"{\b\fs28 " + RtfText(h.Title) + "}");
                    break;
                case FormattedText.Paragraph { Text.Length: > 0 } p:
                    paragraphs.Add(RtfText(p.Text));
                    break;
            }
        }
        return @"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Calibri;}}\f0\fs22 " + string.Join(@"\par ", paragraphs) + "}";
    }

    private static string RtfText(string text)
    {
        var rtf = new StringBuilder();
        foreach (var c in text.ReplaceLineEndings("\n"))
            rtf.Append(c == '\n' ? @"\line " : RtfChar(c));
        return rtf.ToString();
    }

    private static string RtfChar(char c) => c switch
    {
        '\\' or '{' or '}' => "\\" + c,
        // \uN takes a signed 16-bit number; the question mark is what a reader without Unicode shows.
        > '\x7f' => $@"\u{(short)c}?",
        _ => c.ToString(),
    };
}
