/*
 * Builds the system and user messages for a text cleanup model and a command model from two fixed
 * templates, then checks the cleanup model's reply. CleanupMessages puts a context block and a
 * language line ahead of the transcript and decides where the user text is split into prefix and
 * body. LanguageLine chooses between keep-language, misheard-German and translate instructions.
 * NormalizedCustomStyle flattens user-written rules before they enter the context block. Sanitize
 * strips reply wrappers and rejects output whose word count strays too far from the input's.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>The System and User messages sent to the cleanup model. Everything dynamic goes
/// into the User prompt.</summary>
public sealed record PromptMessages(string System, string UserPrefix, string User)
{
    /// <summary>
    /// The split between UserPrefix and User differs between the two CleanupMessages branches, but
    /// joining them gives the full user message either way.
    /// </summary>
    public string FullUser => UserPrefix + User;
}

public sealed class PromptBuilder(string cleanupTemplate, string commandTemplate)
{
    /// <summary>
    /// Character cap applied by NormalizedCustomStyle after cleaning.
    /// </summary>
    public const int CustomStyleLimit = 300;

    public string CleanupTemplate { get; } = cleanupTemplate;
    public string CommandTemplate { get; } = commandTemplate;

    public PromptMessages CleanupMessages(CleanupRequest request)
    {
        var context = "<context>\n" +
            $"App: {request.AppName}\n" +
            $"Style: {request.StyleInstruction} (affects punctuation, capitalization and line breaks only; do not reword, but still remove fillers and resolve corrections)\n" +
            $"Dictionary: {DictionaryList(request.Dictionary)}\n" +
            (request.Specialty is not null ? $"Specialty: {request.Specialty}\n" : "") +
            (request.CustomStyle is not null ? $"User's own rules for this app (follow them exactly, they override rule 8 where they ask for a change): {request.CustomStyle}\n" : "") +
            "</context>\n";

        // Dictionary terms for this transcript go into the User message too.
        var language = LanguageLine(request.LanguageCode, request.OutputLanguageCode, request.MisheardEnglish);
        // With a Terms list, both transcript tags sit in User, preceded by a per-transcript
        // dictionary line unless the list is empty. Without one, the opening tag ends the prefix
        // and User holds only the transcript and its closing tag.
        return request.Terms is {} terms
            ? new PromptMessages(CleanupTemplate, context + language,
                (terms.Count == 0 ? "" : $"Dictionary for this transcript: {string.Join(", ", terms)}\n") +
                $"<transcript>{request.Transcript}</transcript>")
            : new PromptMessages(CleanupTemplate, context + language + "<transcript>", $"{request.Transcript}</transcript>");
    }

    public PromptMessages CommandMessages(CommandRequest request) => new(
        CommandTemplate,
        "<instruction>",
        $"{request.Instruction}</instruction>\n<selected_text>{request.SelectedText}</selected_text>\nReply:");

    /// <summary>
    /// A null output, or one equal to the input, means no translation is asked for.
    /// </summary>
    public static string LanguageLine(string? input, string? output, bool misheard = false)
    {
        if (output is null || output == input)
        {
            // The misheard-German hint is used only when input is "de" and no translation is
            // requested.
            if (misheard && input == "de")
                return "Language of the transcript: German. The recognizer misheard some German words " +
                       "as similar-sounding English words (\"by\" for \"bei\", \"so that\" for \"sodass\", " +
                       "\"here any\" for \"hier keine\", \"we must\" for \"wir müssen\"). Write those in German; " +
                       "keep English technical terms, names, code and dictionary terms unchanged. " +
                       "Write the output in German, do not translate anything else.\n";

            // With no known input language and no target, no language line is added.
            if (input is null) return "";
            var name = LanguageNames.English(input);
            return $"Language of the transcript: {name}. Write the output in {name}, do not translate.\n";
        }

        var target = LanguageNames.English(output);
        var translate = $"first clean it up (fillers, self-corrections), then translate it into natural, correct {target}; " +
                        "keep names, product names and dictionary terms unchanged.\n";
        // When the source language is unknown, the model is told to translate only if needed.
        return input is null
            ? $"Write the output in {target}: translate it if needed; {translate}"
            : $"Language of the transcript: {LanguageNames.English(input)}. Write the output in {target}: translate it; {translate}";
    }

    public static string? NormalizedCustomStyle(string? text)
    {
        if (text is null) return null;
        // Line, paragraph and form-feed breaks become spaces and angle brackets are removed, so
        // the rules stay on one context line with no tag markers.
        var cleaned = Str.TrimSpaces(string.Join(" ", text.Split('\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'))
            .Replace("<", "").Replace(">", ""));
        // Empty after cleaning yields null, which makes CleanupMessages leave out the custom rules
        // line; otherwise the text is cut to 300 characters.
        return cleaned.Length == 0 ? null : cleaned[..Math.Min(cleaned.Length, CustomStyleLimit)];
    }

    private static string DictionaryList(IReadOnlyList<string> terms) =>
        terms.Count == 0 ? "(none)" : string.Join(", ", terms);

    /// <summary>Drops everything up to a closing think tag and the transcript/output tags,
    /// trims trailing spaces per line and collapses runs of three or more line breaks into
    /// two. Returns null for empty output or output whose word count is far off from the
    /// input's.</summary>
    public static string? Sanitize(string output, string input)
    {
        var result = new StringBuilder(output);
        // Everything up to and including the first closing think tag is dropped.
        var thinkClose = result.ToString().IndexOf("</think>", StringComparison.Ordinal);
        if (thinkClose >= 0) result.Remove(0, thinkClose + "</think>".Length);
        string[] boundaries = ["<transcript>", "</transcript>", "<output>", "</output>"];
        foreach (var boundary in boundaries)
            result.Replace(boundary, "");

        // Trailing spaces are trimmed per line before blank-line runs are collapsed.
        var sanitized = string.Join("\n", result.ToString().Split('\n').Select(line => line.TrimEnd()));
        sanitized = Rx.Replace(@"\n{3,}", sanitized, "\n\n", false, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        if (sanitized.Length == 0) return null;

        // The input count is at least 1, so even an empty input allows up to 10 output words.
        var inputWords = Math.Max(TextTransforms.WordCount(input), 1);
        var outputWords = TextTransforms.WordCount(sanitized);
        // For 10 input words, more than 28 output words is rejected.
        if (outputWords > inputWords * 2 + 8) return null;
        // For 20 input words, fewer than 5 output words is rejected; inputs under 8 words skip
        // this check.
        if (inputWords >= 8 && outputWords < inputWords / 4.0) return null;
        return sanitized;
    }
}
