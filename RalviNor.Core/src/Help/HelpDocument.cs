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
        // An opener followed by whitespace, the end of the line or a second starter cannot start
        // italics, so "2 * 3" and a lone "**" stay literal.
        if (start + 1 >= text.Length || char.IsWhiteSpace(text[start + 1]) || text[start + 1] == starter)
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

/// <summary>What a reader sees.</summary>
public abstract record HelpBlock;

public sealed record TableBlock(IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) : HelpBlock
{
    public bool Equals(TableBlock? other)
        => other is not null && Header.SequenceEqual(other.Header) && Rows.Count == other.Rows.Count
           && Rows.Zip(other.Rows).All(pair => pair.First.SequenceEqual(pair.Second));

    /// <summary>
    /// The hash uses only the header count, which stays consistent with the content-based Equals.
    /// </summary>
    public override int GetHashCode() => Header.Count;
}

/// <summary>What the reader says and the text that results.</summary>
public sealed record ExampleBlock(string Said, string Written) : HelpBlock;

public sealed record TryBlock : HelpBlock;

/// <summary>A picture drawn from <c>images/</c>, with its alternative text.</summary>
public sealed record ImageBlock(string File, string Alt) : HelpBlock;

/// <summary>A title and the blocks that follow it. The title is the document's first top-level
/// heading.</summary>
public sealed record HelpDocument(string Title, IReadOnlyList<HelpBlock> Blocks)
{
    public static readonly IReadOnlySet<string> Platforms = new HashSet<string> { "mac", "windows" };

    public bool Equals(HelpDocument? other)
        => other is not null && Title == other.Title && Blocks.SequenceEqual(other.Blocks);

    /// <summary>
    /// The hash uses only the title, so it stays consistent with Equals comparing the blocks in
    /// order.
    /// </summary>
    public override int GetHashCode() => Title.GetHashCode();

    /// <summary>Parses the markdown body. Lines inside a fence named after a platform are kept only
    /// for that platform.
    /// <c>{{name}}</c> is replaced before that, when a key map <paramref name="values"/> is given: a name the map
    /// does not know stays as written.</summary>
    public static HelpDocument Parse(string markdown, string platform = "windows", IReadOnlyDictionary<string, string>? values = null)
    {
        var title = "";
        var blocks = new List<HelpBlock>();
        var paragraph = new List<string>();
        (bool Ordered, List<string> Items)? list = null;
        var tip = new List<string>();
        var table = new List<string[]>();

        void Flush()
        {
            if (paragraph.Count > 0) { blocks.Add(new ParagraphBlock(Inline.Parse(string.Join(" ", paragraph)))); paragraph.Clear(); }
            if (list is { } l) { blocks.Add(new ListBlock(l.Ordered, l.Items.Select(Inline.Parse).ToArray())); list = null; }
            if (tip.Count > 0) { blocks.Add(new TipBlock(Inline.Parse(string.Join(" ", tip)))); tip.Clear(); }
            if (table.Count > 0)
            {
                // A second row made only of dashes, colons and spaces is the separator under the
                // header and is dropped; without one, every row after the first is data.
                var head = table.Count > 1 && table[1].All(cell => cell.All(c => "-: ".Contains(c))) ? 2 : 1;
                blocks.Add(new TableBlock(table[0], table.Skip(head).ToArray()));
                table.Clear();
            }
        }

        // Placeholders are filled before platform fences are read, so a value can itself open or
        // close a platform fence.
        var lines = ForPlatform(Replace(markdown.ReplaceLineEndings("\n"), values).Split('\n'), platform);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim(' ', '\t');
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                Flush();
                var kind = line.Substring(3).Trim();
                var body = new List<string>();
                i++;
                // A fence with no closing line runs to the end of the document.
                for (; i < lines.Count && !lines[i].Trim(' ', '\t').StartsWith("```", StringComparison.Ordinal); i++)
                    body.Add(lines[i]);
                blocks.Add(kind switch
                {
                    "example" => Example(body),
                    "try" => new TryBlock(),
                    _ => new ParagraphBlock(new Inline([new Run(string.Join("\n", body), RunStyle.None, null)])),
                });
                continue;
            }
            if (Image(line) is { } picture) { Flush(); blocks.Add(picture); continue; }
            if (line.Length == 0) { Flush(); continue; }
            // Only the first level-one heading becomes the title; later ones stay in the body as
            // headings.
            if (HeadingLevel(line) is { } level) { Flush(); var text = line[(level + 1)..]; if (level == 1 && title.Length == 0) title = text; else blocks.Add(new HeadingBlock(level, text)); continue; }
            // The first quoted line flushes whatever came before; later quoted lines join the same
            // tip.
            if (line.StartsWith("> ", StringComparison.Ordinal)) { if (tip.Count == 0) Flush(); tip.Add(line[2..]); continue; }
            // Only the first table row flushes, so consecutive rows build one table. The outer
            // pipes are trimmed before splitting, so "| a | b |" gives two cells.
            if (line.StartsWith('|')) { if (table.Count == 0) Flush(); table.Add(line.Trim('|').Split('|').Select(cell => cell.Trim()).ToArray()); continue; }
            // Switching from an ordered to an unordered list, or the reverse, closes the current
            // list and starts a new one.
            if (line.StartsWith("- ", StringComparison.Ordinal)) { if (list is not { Ordered: false }) { Flush(); list = (false, new List<string>()); } list.Value.Items.Add(line[2..]); continue; }
            if (OrderedItem(line) is { } item) { if (list is not { Ordered: true }) { Flush(); list = (true, new List<string>()); } list.Value.Items.Add(item); continue; }
            // A plain line right after a list, tip or table closes that block rather than
            // continuing it.
            if (list is not null || tip.Count > 0 || table.Count > 0) Flush();
            paragraph.Add(line);
        }
        Flush();
        return new HelpDocument(title, blocks);
    }

    /// <summary>Replaces every <c>{{name}}</c> with its value. A name the map does not know is left
    /// exactly as written.</summary>
    public static string Replace(string text, IReadOnlyDictionary<string, string>? values)
        => values is null || values.Count == 0 ? text : Rx.Get(@"\{\{\s*([\p{L}\p{N}_-]+)\s*\}\}", RegexOptions.CultureInvariant).Replace(text, match => values.GetValueOrDefault(match.Groups[1].Value) ?? match.Value);

    /// <summary>A fence named after a platform keeps its lines only for that platform; the fence
    /// lines themselves become empty lines. Every other line is kept untouched.</summary>
    static List<string> ForPlatform(IEnumerable<string> lines, string platform)
    {
        var result = new List<string>();
        string? skip = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim(' ', '\t');
            // Only a fence whose name is exactly a known platform starts a skip; "```example" and
            // "```try" pass through untouched and are handled by Parse.
            if (skip is null && line.StartsWith("```", StringComparison.Ordinal) && Platforms.Contains(line.Substring(3).Trim()))
            {
                skip = line.Substring(3).Trim();
                // The fence line becomes an empty line rather than vanishing, so the text before
                // and after it stays in separate blocks.
                result.Add("");
                continue;
            }
            // Inside a platform fence any bare "```" ends it, so platform fences cannot contain
            // other fenced blocks.
            if (skip is not null && line == "```")
            {
                skip = null;
                result.Add("");
                continue;
            }
            if (skip is null || skip == platform) result.Add(raw);
        }
        return result;
    }

    /// <summary>The one line shape a document may draw a picture with: a file directly under
    /// <c>images/</c>, with no further directory in the path.</summary>
    static ImageBlock? Image(string line)
    {
        // The greedy alt text takes up to the last "](" on the line, and "images/a/b.png" does not
        // match.
        var match = Rx.Get(@"^!\[(.*)\]\(images/([^)/]+)\)$", RegexOptions.CultureInvariant).Match(line);
        return match.Success ? new ImageBlock(match.Groups[2].Value, match.Groups[1].Value) : null;
    }

    static int? HeadingLevel(string line)
    {
        var level = line.TakeWhile(c => c == '#').Count();
        // Levels 1 to 3 count, and the hashes must be followed by a space, so "####x" and "#x" are
        // plain text.
        return level is >= 1 and <= 3 && line.Length > level && line[level] == ' ' ? level : null;
    }

    /// <summary>An ordered list item is a line that opens with a number, a dot and a space.</summary>
    static string? OrderedItem(string line)
    {
        var dot = line.IndexOf('.');
        // For "12. Save" this gives "Save"; "v1. x" and "3.x" are not items.
        return dot > 0 && line[..dot].All(char.IsDigit) && line.Length > dot + 1 && line[dot + 1] == ' '
            ? line[(dot + 2)..]
            : null;
    }

    /// <summary>The words after <c>said:</c> and what they produce after <c>written:</c>; following
    /// lines continue the part above them.</summary>
    static ExampleBlock Example(List<string> body)
    {
        var said = new List<string>();
        var written = new List<string>();
        var into = 0;
        foreach (var line in body)
        {
            // The label is trimmed from the first line, but continuation lines are kept exactly as
            // written; lines before any label are dropped.
            if (line.StartsWith("said:", StringComparison.Ordinal)) { into = 1; said.Add(line.Substring(5).Trim()); continue; }
            if (line.StartsWith("written:", StringComparison.Ordinal)) { into = 2; written.Add(line.Substring(8).Trim()); continue; }
            if (into == 1) said.Add(line);
            else if (into == 2) written.Add(line);
        }
        return new ExampleBlock(string.Join("\n", said), string.Join("\n", written));
    }
}

/// <summary>One chapter of the manual.</summary>
public sealed record HelpChapter(string Id, HelpDocument Document)
{
    /// <summary>The vocabulary package a chapter belongs to, by chapter id.</summary>
    public static readonly IReadOnlyDictionary<string, string> Packages = new Dictionary<string, string>
    {
        ["12-medical"] = "medical",
        ["13-legal"] = "legal",
        ["14-coding"] = "coding",
    };

    public string Title => Document.Title;

    /// <summary>The package this chapter belongs to; a chapter without one has none.</summary>
    public string? Package => Packages.GetValueOrDefault(Id);
}
