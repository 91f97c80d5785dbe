/*
 * Heading, paragraph, list and tip blocks of a parsed help page; lists compare their items in
 * order, not by list reference.
 */
namespace RalviNor.Core.Help;

public sealed record HeadingBlock(int Level, string Text) : HelpBlock;

public sealed record ParagraphBlock(Inline Text) : HelpBlock;

public sealed record ListBlock(bool Ordered, IReadOnlyList<Inline> Items) : HelpBlock
{
    public bool Equals(ListBlock? other)
        => other is not null && Ordered == other.Ordered && Items.SequenceEqual(other.Items);

    /// <summary>
    /// Hashes only the count, so lists with equal items still hash alike.
    /// </summary>
    public override int GetHashCode() => Items.Count;
}

public sealed record TipBlock(Inline Text) : HelpBlock;
