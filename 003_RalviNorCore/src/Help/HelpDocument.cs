using System.Text;
using System.Text.RegularExpressions;

namespace RalviNor.Core.Help;

/// <summary>
/// One styled piece of help text, optionally a link.
/// </summary>
public sealed record Run(string Text, RunStyle Style = RunStyle.None, string? Link = null);

/// <summary>
/// One line of inline markup — `code`, **bold**, *italic*/_italic_, [text](link) and
/// backslash escapes — split into styled runs. <see cref="Parse"/> does the split.
/// </summary>
public sealed record Inline(IReadOnlyList<Run> Runs)
{
    /// <summary>The run text joined: what the user reads, markup stripped.</summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));

    public bool Equals(Inline? other)
        => other is not null && Runs.SequenceEqual(other.Runs);

    /// <summary>
    /// Hashes the stripped text only, so equal Inlines hash alike, while runs that differ only in
    /// style or link collide.
    /// </summary>
    public override int GetHashCode() => Text.GetHashCode();

    /// <summary>Splits the markup into runs; an unmatched marker stays literal text.</summary>
    public static Inline Parse(string text)
    {
        var runs = new List<Run>();
        var pendingPlain = new StringBuilder();

        void FlushPlain(RunStyle style = RunStyle.None)
        {
            if (pendingPlain.Length > 0)
            {
                runs.Add(new Run(pendingPlain.ToString(), style));
            }

            pendingPlain.Clear();
        }

        var i = 0;
        while (i < text.Length)
        {
            // `code` — verbatim to the closing backtick, no nesting. Checked before the
            // asterisks, so a backquoted *this* stays literal.
            if (text[i] == '`')
            {
                var close = text.IndexOf('`', i + 1);
                // Zero would mean a backtick at index 0, which cannot close since the search
                // starts at i + 1; with no closer the backtick falls through as literal text.
                if (close > 0)
                {
                    FlushPlain();
                    runs.Add(new Run(text[(i + 1)..close], RunStyle.Code));
                    i = close + 1;
                    continue;
                }
            }

            // **bold** before *italic*.
            if (text.AsSpan(i).StartsWith("**"))
            {
                var close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (close > 0)
                {
                    FlushPlain();
                    // The inner text is parsed again, so bold can hold italic or a link, and the
                    // styles are OR-ed together.
                    runs.AddRange(Parse(text[(i + 2)..close]).Runs
                        .Select(r => r with { Style = r.Style | RunStyle.Bold }));
                    i = close + 2;
                    continue;
                }
            }

            // Italic returns -1 for no closer, so the "and > 0" test leaves an unmatched starter
            // as literal text.
            if (text[i] is '*' or '_' && Italic(text, i) is { } italicClose and > 0)
            {
                FlushPlain();
                runs.AddRange(Parse(text[(i + 1)..italicClose]).Runs
                    .Select(r => r with { Style = r.Style | RunStyle.Italic }));
                i = italicClose + 1;
                continue;
            }

            // [text](destination).
            if (text[i] == '[' && Rx.Get(@"\G\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.CultureInvariant).Match(text, i) is { Success: true } link)
            {
                FlushPlain();
                // The link text is parsed for styles, and every one of its runs takes the same
                // destination.
                runs.AddRange(Parse(link.Groups[1].Value).Runs
                    .Select(r => r with { Link = link.Groups[2].Value }));
                i += link.Length;
                continue;
            }

            // An escaped markup character stays literal.
            if (text[i] == '\\' && i + 1 < text.Length && "\\`*_[]()#+-.!".Contains(text[i + 1]))
            {
                pendingPlain.Append(text[i + 1]);
                i += 2;
                continue;
            }

            pendingPlain.Append(text[i]);
            i++;
        }

        FlushPlain();
        return new Inline(runs);
    }

    /// <summary>
    /// The index of the italic closer for the starter at <paramref name="start"/>, or -1.
    /// A star that begins a `**` pair is skipped as a closer.
    /// </summary>
    private static int Italic(string text, int start)
    {
        var starter = text[start];
        // An opener followed by whitespace or the end of the line cannot start italics, so "2 * 3"
        // stays literal.
        if (start + 1 >= text.Length || char.IsWhiteSpace(text[start + 1]))
        {
            return -1;
        }

        // snake_case is not italics.
        if (starter == '_' && start > 0 && char.IsLetterOrDigit(text[start - 1]))
        {
            return -1;
        }

        var cursor = text.IndexOf(starter, start + 1);
        while (cursor > 0)
        {
            var before = text[cursor - 1];
            // A closer must follow a non-space; an underscore closer must also not be followed by
            // a letter or digit.
            if (!char.IsWhiteSpace(before) && !(starter == '_' && cursor + 1 < text.Length && char.IsLetterOrDigit(text[cursor + 1])))
            {
                if (starter == '*' && cursor + 1 < text.Length && text[cursor + 1] == '*')
                {
                    // The cursor moves past the second star of the pair, so the next search starts
                    // after both.
                    cursor++;
                }
                else
                {
                    return cursor;
                }
            }

            cursor = text.IndexOf(starter, cursor + 1);
        }

        return -1;
    }
}

public abstract record HelpBlock;
