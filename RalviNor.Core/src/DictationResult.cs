using System.Text.Json.Serialization;

namespace RalviNor.Core;

/// <summary>
/// One dictation: the raw transcript and the result of LLM handling of it. Immutable once built.
/// </summary>
public sealed record DictationResult
{
    /// <summary>
    /// Both texts are required, so an object initializer that leaves either one out will not
    /// compile. This means every stored dictation keeps the transcript exactly as heard next to the
    /// text that was delivered.
    /// </summary>
    public required string RawText { get; init; }
    /// <summary>
    /// This is the delivered text, and Document holds its structured form. Whatever code builds the
    /// result has to set the two together.
    /// </summary>
    public required string FinalText { get; init; }

    /// <summary>Milliseconds: inference across all chunks.</summary>
    public int TranscribeMs { get; init; }
    /// <summary>Milliseconds: LLM passes if any.</summary>
    public int CleanupMs { get; init; }

    /// <summary>
    /// This flag sits beside CleanupMs, which counts milliseconds spent in LLM passes "if any".
    /// </summary>
    public bool UsedLlm { get; init; }
    public string LanguageCode { get; init; }

    /// <summary>How many dictionary-term→canonical substitutions fired. Zero means
    /// the user's dictionary had nothing to do with this utterance.</summary>
    public int DictionaryHits { get; init; }

    /// <summary>True when the final text was produced by a snippet expansion
    /// rather than the cleanup pipeline — distinct from command routing.</summary>
    public bool SnippetUsed { get; init; }

    /// <summary>True when a command-shaped utterance was sent to the model and
    /// came back unchanged, so the history and the pill can say "the model did
    /// not act on it" instead of silently claiming an edit.</summary>
    public bool CommandUnchanged { get; init; }

    /// <summary>True when per-app translation was on but didn't take effect
    /// because the output language's model wasn't ready (loading or failed) —
    /// the cached path served English instead. The history says this out loud
    /// rather than letting a silent setting->result mismatch go unexplained.</summary>
    public bool TranslationFailed { get; init; }

    /// <summary>The structured form of <see cref="FinalText"/> — what opt-in
    /// downstreams consume. See <see cref="FormattedText"/>.</summary>
    public FormattedText Document { get; init; }
}
