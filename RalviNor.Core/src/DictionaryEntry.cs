namespace RalviNor.Core;

/// <summary>
/// A preferred written form to which recognised variants are normalised.
/// </summary>
public sealed record DictionaryEntry(string Term, IReadOnlyList<string> Aliases)
{
    /// <summary>
    /// A term without aliases matches only its own written form.
    /// </summary>
    public DictionaryEntry(string term) : this(term, [])
    {
    }
}
