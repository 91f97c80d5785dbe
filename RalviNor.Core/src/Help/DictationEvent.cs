namespace RalviNor.Core.Help;

/// <summary>One finished dictation: what the model heard, the text that came of it, and how it
/// was given.</summary>
public sealed record DictationEvent(string RawText, string FinalText, bool WasHandsFree, bool WasCommand)
{
    /// <summary>
    /// Set once at construction; a copy made with "with" keeps the same Id and Date.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Date { get; } = DateTime.Now;
}
