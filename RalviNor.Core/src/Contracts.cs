namespace RalviNor.Core;

/// <summary>
/// Everything the text cleanup step receives for one dictation.
/// </summary>
public sealed record CleanupRequest
{
    public required string Transcript { get; init; }
    public required string AppName { get; init; }
    public required string StyleInstruction { get; init; }
    /// <summary>
    /// Always present, though the list can be empty.
    /// </summary>
    public required IReadOnlyList<string> Dictionary { get; init; }
    /// <summary>
    /// ISO 639-1 code of the dictated language, or null when it is not known.
    /// </summary>
    public string? LanguageCode { get; init; }
    /// <summary>
    /// The user's own free-form formatting instruction, or null when there is none.
    /// </summary>
    public string? CustomStyle { get; init; }
    /// <summary>
    /// Set on the translation path only: the ISO 639-1 code the output must be written in, while
    /// <see cref="LanguageCode"/> still names the dictated language.
    /// </summary>
    public string? OutputLanguageCode { get; init; }
    /// <summary>
    /// Terms to keep verbatim, or null when there are none.
    /// </summary>
    public IReadOnlyList<string>? Terms { get; init; }
    /// <summary>What the dictation is about, or null when it is not known.</summary>
    public string? Specialty { get; init; }
    /// <summary>
    /// True when the transcript holds German that the speech-to-text model wrote down as English.
    /// </summary>
    public bool MisheardEnglish { get; init; }
}

/// <summary>
/// A request to rewrite SelectedText according to the spoken Instruction.
/// </summary>
public sealed record CommandRequest(string SelectedText, string Instruction);
