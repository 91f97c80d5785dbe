namespace RalviNor.Core;

/// Text with headings — what the writer extracts from the transcript.
///
/// Platform-free: Plain turns the same value into the clipboard text.
public sealed record FormattedText
{
    public List<Block> Blocks { get; init; } = [];

    public FormattedText(params IEnumerable<Block> blocks)
    {
        Blocks = blocks.ToList();
    }

    public bool HasHeadings => Blocks.Any(b => b is Heading);

    /// Appends other and skips empty paragraphs. A paragraph that follows a
    /// paragraph at the end of self continues it instead of starting a new one.
    public void Append(FormattedText other)
    {
        foreach (var block in other.Blocks)
        {
            // Empty paragraphs are dropped here, so they can never absorb or split a following
            // paragraph.
            if (block is Paragraph { Text.Length: 0 }) continue;
            if (block is Paragraph p && Blocks.Count > 0 && Blocks[^1] is Paragraph last)
            {
                // Two adjacent paragraphs merge through Join, so a sentence end at the joint
                // capitalises the next part.
                Blocks[^1] = new Paragraph(SegmentPlanner.Join([last.Text, p.Text]));
                continue;
            }
            Blocks.Add(block);
        }
    }

    /// Plain text for the clipboard: headings end with a colon, on their own line.
    public string Plain(bool uppercaseHeadings = false)
    {
        var parts = new List<string>();
        var previousWasHeading = false;
        foreach (var block in Blocks)
        {
            switch (block)
            {
                case Heading h:
                    parts.Add((uppercaseHeadings ? Uppercased(h.Title) : h.Title) + ":");
                    previousWasHeading = true;
                    break;
                case Paragraph { Text.Length: > 0 } p:
                    // A paragraph right after a heading goes on the heading's line group,
                    // separated by a single newline rather than a blank line.
                    if (previousWasHeading) parts[^1] += "\n" + p.Text;
                    else parts.Add(p.Text);
                    previousWasHeading = false;
                    break;
            }
        }
        // Blocks that are not grouped under a heading are separated by a blank line.
        return string.Join("\n\n", parts);
    }

    /// ToUpperInvariant leaves "ß" as it is; German uppercase is "SS".
    private static string Uppercased(string text) =>
        text.ToUpperInvariant().Replace("ß", "SS");

    /// <summary>
    /// Records compare lists by reference; this compares the blocks element by element instead.
    /// </summary>
    public bool Equals(FormattedText? other) =>
        other is not null && Blocks.SequenceEqual(other.Blocks);

    /// <summary>
    /// Hashes by count only, so it stays consistent with the sequence-based Equals.
    /// </summary>
    public override int GetHashCode() => Blocks.Count;

    public abstract record Block;
    public sealed record Heading(string Title) : Block;
    public sealed record Paragraph(string Text) : Block;
}
