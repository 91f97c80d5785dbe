using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Deterministic mail layout applied after the local model: the model produces
/// the words, the layout produces the structure. A weak model often keeps the
/// greeting on the same line as the text and leaves the sign-off glued to the
/// last paragraph. Correctness here must never depend on which model runs;
/// the transformation keeps the words as they are.
/// </summary>
public static partial class EmailLayout
{
    private static readonly string[] germanGreetings =
    {
        "sehr geehrte damen und herren", "sehr geehrter", "sehr geehrte", "sehr geehrtes",
        "liebe", "lieber", "liebes", "hallo", "guten tag", "guten morgen", "guten abend",
        "moin moin", "moin", "servus", "grüß gott", "grüezi", "hi", "hey",
    };

    private static readonly string[] englishGreetings =
    {
        "dear", "hello", "hi", "hey", "good morning", "good afternoon", "good evening",
    };

    /// <summary>Words that follow an informal salutation lower-cased in German ("Hallo du,").</summary>
    private static readonly HashSet<string> lowercaseAfterGreeting = new(StringComparer.Ordinal)
    {
        "vielen", "danke", "herzlichen", "besten", "ich", "wir", "gerne", "gern", "anbei",
        "hiermit", "leider", "wie", "bezüglich", "zu", "nach", "im", "in", "mit", "schön", "kurz",
        "entschuldige", "entschuldigen", "es", "das", "die", "der", "da", "heute", "gestern",
        "morgen", "hast", "habt", "kannst", "könnten", "können", "würdest", "würden", "wollte",
        "wollten", "hier", "erst", "bitte",
    };

    /// <summary>Longest first, so "moin moin" is not read as "moin".</summary>
    private static readonly string[] greetingPhrases = germanGreetings.Concat(englishGreetings)
        .OrderByDescending(p => p.Length).ToArray();

    /// <summary>"Dear Dr. Ada," — the abbreviation point must not end the greeting.</summary>
    private static readonly HashSet<string> titleAbbreviations = new(StringComparer.Ordinal)
    {
        "dr", "prof", "dipl", "ing", "hr", "fr", "mr", "mrs", "ms", "st",
    };

    private static readonly string[] thanksStarts =
    {
        "vielen dank", "danke", "herzlichen dank", "besten dank",
        "thank you", "thanks", "many thanks",
    };

    private static readonly string[] finalSentenceStarts =
    {
        "ich freue mich", "wir freuen uns", "für rückfragen", "bei fragen", "bei rückfragen",
        "melde dich", "melden sie sich", "gib mir bescheid", "geben sie mir bescheid",
        "i look forward", "looking forward", "let me know", "please let me know",
        "feel free", "if you have any questions",
    };

    /// <summary>
    /// Closings, longest first. English closings get a comma before the name.
    /// </summary>
    private static readonly Closing[] closings = new[]
        {
            "mit freundlichen grüßen", "mit besten grüßen",
            "mit herzlichen grüßen", "mit lieben grüßen",
            "freundliche grüße", "viele liebe grüße",
            "viele grüße", "beste grüße",
            "liebe grüße", "herzliche grüße", "schöne grüße",
            "sonnige grüße", "gruß", "grüße", "danke",
            "bis bald", "lg", "vg",
        }.Select(p => new Closing(p, false))
        .Concat(new[]
        {
            "best regards", "kind regards", "warm regards",
            "warmest regards", "regards", "best wishes",
            "yours sincerely", "sincerely", "many thanks",
            "best", "cheers", "thanks", "thank you",
        }.Select(p => new Closing(p, true)))
        .OrderByDescending(c => c.Phrase.Length).ToArray();

    /// <summary>
    /// Instruction words with which the user asks for a greeting or a closing.
    /// </summary>
    private static readonly string[] greetingRequests =
    {
        "anrede", "begrüssung", "greeting", "salutation",
    };

    private static readonly string[] closingRequests =
    {
        "schlussformel", "grussformel", "verabschiedung", "signatur",
        "unterschrift", "closing", "signoff", "signature",
    };

    /// <summary>
    /// Stems that show the user spoke a closing himself. Words folds 'ß' to
    /// "ss", so "grüße" is matched by "grüss".
    /// </summary>
    private static readonly string[] closingStems =
    {
        "grüss", "gruss", "regards", "sincerely", "wishes", "cheers",
    };

    public static string Format(string text, string language)
    {
        var trimmed = text.Trim();
        // Whitespace-only input is returned unchanged.
        if (trimmed.Length == 0) return text;

        var body = trimmed;
        // The greeting is split off before the closing is searched, so the closing search never
        // sees the greeting line.
        var greeting = SplitGreeting(ref body, language);
        var signOff = SplitClosing(ref body);

        // Nothing was recognized, so the caller gets the exact input back, untrimmed.
        if (greeting is null && signOff is null) return text;

        var parts = new List<string>();
        if (greeting is not null) parts.Add(greeting);
        if (body.Length > 0) parts.Add(Paragraphs(body));
        if (signOff is not null) parts.Add(signOff);
        // Greeting, body and sign-off are separated by blank lines. An empty body leaves only the
        // greeting and the sign-off.
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Removes a greeting or closing the model invented: one the user neither
    /// spoke nor asked for in the instruction. A name in it stays only if the
    /// user spoke it.
    /// </summary>
    public static string RemoveInvented(string output, string source, string? instruction = null)
    {
        var outputText = output.Trim();
        if (outputText.Length == 0) return output;

        var sourceWords = Words(source);
        var instructionWords = Words(instruction ?? "");
        var removed = false;

        if (FindGreeting(outputText) is { } greet
            && !SpokenGreeting(sourceWords, instructionWords)
            && !Asks(instructionWords, greetingRequests))
        {
            // This is the name part between the greeting phrase and its delimiter. In the
            // NameAfterComma form it starts with a comma, which is stripped.
            var name = Str.TrimSpaces(Str.TrimSpaces(outputText[greet.PhraseEnd..greet.End]).TrimStart(','));
            var rest = outputText[(greet.End + 1)..].Trim();
            // A greeting with nothing after it is left in place, so the output never becomes
            // empty.
            if (rest.Length > 0)
            {
                if (name.Length > 0
                    && Spoken(name, sourceWords.Concat(instructionWords).ToArray()))
                {
                    // An exclamation mark is kept; every other delimiter becomes a comma.
                    var separator = outputText[greet.End] == '!' ? "!" : ",";
                    outputText = name + separator + "\n\n" + rest;
                }
                else
                {
                    // The former second part now opens the text, so it is capitalized.
                    outputText = Str.Capitalized(rest);
                }
                removed = true;
            }
        }

        if (FindClosing(outputText) is { } closed
            && !SpokenClosing(closed.Closing.Phrase, sourceWords, instructionWords)
            && !Asks(instructionWords, closingRequests))
        {
            var head = outputText[..closed.Start].Trim();
            // As with the greeting, a closing is never removed when it is the whole text.
            if (head.Length > 0)
            {
                outputText = head;
                if (closed.Name.Length > 0
                    && Spoken(closed.Name, sourceWords.Concat(instructionWords).ToArray()))
                    outputText += "\n\n" + closed.Name;
                removed = true;
            }
        }

        // With nothing removed, the caller gets the original text back, untrimmed.
        return removed ? outputText : output;
    }

    /// <summary>
    /// A greeting counts as spoken if it stands among the first words of the
    /// source or anywhere in the instruction.
    /// </summary>
    private static bool SpokenGreeting(string[] source, string[] instruction)
    {
        // Only the first eight source words count for a greeting, while the whole instruction
        // counts.
        var start = " " + string.Join(" ", source.Take(8)) + " ";
        var all = " " + string.Join(" ", instruction) + " ";
        return greetingPhrases.Any(phrase =>
        {
            // The spaces around the needle make this a whole-word match. Words also folds the
            // phrase, so "grüß gott" is compared as "grüss gott".
            var needle = " " + string.Join(" ", Words(phrase)) + " ";
            return start.Contains(needle, StringComparison.Ordinal)
                || all.Contains(needle, StringComparison.Ordinal);
        });
    }

    private static bool SpokenClosing(string phrase, string[] source, string[] instruction)
    {
        // Any closing word the user spoke counts as a spoken closing.
        if (source.Concat(instruction).Any(word =>
                closingStems.Any(stem => word.StartsWith(stem, StringComparison.Ordinal)) || word is "lg" or "vg"))
        {
            return true;
        }

        var needle = " " + string.Join(" ", Words(phrase)) + " ";
        // The user's own sign-off lives at the end of the source.
        var sourceEnd = " " + string.Join(" ", source.TakeLast(15)) + " ";
        var all = " " + string.Join(" ", instruction) + " ";
        return sourceEnd.Contains(needle, StringComparison.Ordinal)
            || all.Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>
    /// A name counts as spoken when every one of its words stands among the spoken words.
    /// </summary>
    private static bool Spoken(string phrase, string[] words)
    {
        var parts = Words(phrase);
        return parts.Length > 0 && parts.All(words.Contains);
    }

    /// <summary>
    /// Also a prefix match: "anreden" counts as asking through "anrede".
    /// </summary>
    private static bool Asks(string[] instruction, string[] requests) =>
        instruction.Any(word => requests.Any(request => word.StartsWith(request, StringComparison.Ordinal)));

    /// <summary>Lower-cased alphanumeric word tokens, with 'ß' folded to "ss".</summary>
    private static string[] Words(string text)
    {
        var lower = text.ToLowerInvariant().Replace("ß", "ss");
        var words = new List<string>();
        var start = -1;
        // Running to Length inclusive flushes a word that reaches the text end. For example,
        // "Hallo, Max!" gives ["hallo", "max"].
        for (var i = 0; i <= lower.Length; i++)
        {
            var letter = i < lower.Length && Str.IsAlphanumeric(lower[i]);
            if (letter && start < 0) start = i;
            else if (!letter && start >= 0)
            {
                words.Add(lower[start..i]);
                start = -1;
            }
        }
        return words.ToArray();
    }

    /// <summary>Name AFTER the kept end of an inline closing ("Freundliche Grüße, Max Mustermann.").</summary>
    private static string? TrailingName(string tail)
    {
        var index = 0;
        while (index < tail.Length && (",.!:;".Contains(tail[index]) || char.IsWhiteSpace(tail[index]))) index++;
        // An empty string means the closing has no name and is still valid. Null, returned below,
        // means the tail is not a name, and that rejects the closing.
        var rest = tail[index..].Trim();
        if (rest.Length == 0) return "";
        // A single trailing point is dropped, so "Max Mustermann." yields "Max Mustermann". A
        // point after a space is kept and then fails the letter check.
        if (rest.EndsWith('.') && !rest.EndsWith(" .", StringComparison.Ordinal)) rest = rest[..^1];

        var words = rest.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Between one and four words, each capitalized and made only of letters, hyphens,
        // apostrophes or points.
        if (words.Length < 1 || words.Length > 4 || !words.All(word =>
                char.IsUpper(word[0])
                && word.All(c => char.IsLetter(c) || "-'’.".Contains(c))))
            return null;
        return string.Join(" ", words);
    }

    // MARK: - Greeting / closing primitives

    private readonly record struct Greeting(string Phrase, int PhraseEnd, int End, bool NameAfterComma = false);

    private readonly record struct Closing(string Phrase, bool English);

    /// <summary>
    /// Greeting phrase at the text start, at a word boundary. The end is the
    /// delimiter position (',' '!' newline or a sentence-ending '.');
    /// PhraseEnd is where the name part starts.
    /// </summary>
    private static Greeting? FindGreeting(string text)
    {
        var lower = text.ToLowerInvariant();
        var phrase = greetingPhrases.FirstOrDefault(p => StartsWithWord(lower, p));
        if (phrase is null) return null;

        var length = phrase.Length;
        if (GreetingEnd(text, length) is not { } end) return null;
        // Long illustrative sentences of a free style example do not
        // belong to the greeting line. Names do not need seven words.
        if (text[..end].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 7) return null;

        // This applies only when the comma follows the phrase directly, as in "Hello, Ada
        // Lovelace!".
        if (end == length && text[end] == ',')
        {
            if (NameAfterComma(text, end + 1) is { } commaEnd)
                return new Greeting(phrase, length, commaEnd, true);
        }
        return new Greeting(phrase, length, end);
    }

    /// <summary>
    /// A name written after the comma ("Hello, Ada Lovelace!") belongs to the
    /// greeting line: up to four capitalized words ending in '!' or '.'.
    /// </summary>
    private static int? NameAfterComma(string text, int start)
    {
        var index = start;
        while (index < text.Length && text[index] == ' ') index++;
        var nameStart = index;

        while (index < text.Length)
        {
            var character = text[index];
            if (character == '\n' || character == ',') return null;
            if (character is '!' or '.')
            {
                var parts = text[nameStart..index]
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The point after a title abbreviation ("Dr.") belongs to the name.
                if (character == '.' && parts.Length > 0 && titleAbbreviations.Contains(parts[^1].ToLowerInvariant()))
                {
                    index++;
                    continue;
                }
                var after = index + 1;
                // A point followed by a non-space, as in "z.B", does not end the name.
                if (after != text.Length && !char.IsWhiteSpace(text[after])) return null;   // a point inside a word
                if (parts.Length < 1 || parts.Length > 4) return null;
                // Words from the lowercase list are rejected, so "Hallo, Vielen Dank." is not read
                // as a name.
                if (!parts.All(word => char.IsUpper(word[0]) && !lowercaseAfterGreeting.Contains(word.ToLowerInvariant())
                    && word.All(c => char.IsLetter(c) || "-'’.".Contains(c))))
                    return null;
                // The returned position is the '!' or '.' that ends the greeting.
                return index;
            }
            index++;
        }
        return null;
    }

    private static string? SplitGreeting(ref string body, string language)
    {
        if (FindGreeting(body) is not { } greeting) return null;

        // In the comma form the comma is dropped: "Hello, Ada Lovelace!" becomes "Hello Ada
        // Lovelace" and then gets "!".
        var line = greeting.NameAfterComma
            ? body[..greeting.PhraseEnd] + " " + Str.TrimSpaces(body[(greeting.PhraseEnd + 1)..greeting.End])
            : Str.TrimSpaces(body[..greeting.End]);
        var text = Str.Capitalized(line);
        // A '.' or newline delimiter is turned into a comma on the greeting line.
        var separator = body[greeting.End] == '!' ? '!' : ',';
        var rest = body[(greeting.End + 1)..].Trim();
        body = AdjustFirstWord(rest, IsEnglish(greeting.Phrase, language));
        return text + separator;
    }

    /// <summary>
    /// Where the greeting ends: at ',' '!' newline or '.', but not at the
    /// point after a title abbreviation ("Dr." or "Hr.").
    /// </summary>
    private static int? GreetingEnd(string text, int start)
    {
        for (var index = start; index < text.Length; index++)
        {
            var character = text[index];
            if (",!\n".Contains(character)) return index;
            if (character == '.')
            {
                var word = text[start..index].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault()?.ToLowerInvariant() ?? "";
                // The point after "Dr" or "Hr" does not end the greeting; the scan continues.
                if (!titleAbbreviations.Contains(word)) return index;
            }
        }
        return null;
    }

    private static bool IsEnglish(string phrase, string language)
    {
        // "hi" and "hey" are in both lists, so for them the language argument decides.
        var english = englishGreetings.Contains(phrase) && !germanGreetings.Contains(phrase);
        if (english) return true;
        if (germanGreetings.Contains(phrase) && !englishGreetings.Contains(phrase)) return false;
        return language == "en";
    }

    private static string AdjustFirstWord(string text, bool english)
    {
        if (text.Length == 0 || !char.IsLetter(text[0])) return text;
        // English text is capitalized. German text is lowercased only when its first word is one
        // of the listed ones: "Hallo Max, Vielen Dank" becomes "vielen Dank".
        if (english) return Str.Capitalized(text);
        var word = new string(text.TakeWhile(char.IsLetter).ToArray()).ToLowerInvariant();
        return lowercaseAfterGreeting.Contains(word)
            ? char.ToLowerInvariant(text[0]) + text[1..]
            : text;
    }

    /// <summary>Paragraph breaks before the thanks line and the closing sentences.</summary>
    private static string Paragraphs(string body)
    {
        // A text with line breaks is already structured; only the text after
        // a numbered list is separated.
        if (body.Contains('\n')) return SeparatingTextAfterList(body);

        var ranges = Sentences.Ranges(body);
        // Fewer than three sentences get no breaks.
        if (ranges.Count < 3) return body;   // a short mail stays as it is

        var breaks = new List<int>();
        var first = ranges[0];
        // A thanks opening is separated from the rest of the mail by a break before the second
        // sentence.
        if (StartsWithAny(body[first.Start..first.End], thanksStarts)) breaks.Add(ranges[1].Start);
        var last = ranges[^1];
        if (StartsWithAny(body[last.Start..last.End], finalSentenceStarts) && !breaks.Contains(last.Start))
            breaks.Add(last.Start);

        var result = body;
        // Breaks are inserted from the highest index down, so the earlier indices stay valid.
        foreach (var breakAt in breaks.OrderDescending())
            result = Str.TrimSpaces(result[..breakAt]) + "\n\n" + Str.TrimSpaces(result[breakAt..]);
        return result;
    }

    /// <summary>
    /// The last item of a numbered list may carry the text that follows it,
    /// with the thanks line and the sign-off glued to it: "3. Ipsum. Danke.
    /// Liebe Grüße, Carl.". A break after the first sentence of such an item
    /// lets the closing formula be recognized and cut off.
    /// </summary>
    private static string SeparatingTextAfterList(string body)
    {
        // An item line starts with "<number>. ".
        bool IsItem(string line) =>
            Rx.Get(@"^\d+\. ", RegexOptions.CultureInvariant).IsMatch(line);

        var lines = body.Split('\n');
        for (var index = lines.Length - 1; index >= 0; index--)
        {
            // Only the last item of a run of numbered lines is handled, meaning an item whose next
            // line is not an item.
            if (!IsItem(lines[index])) continue;
            if (index + 1 < lines.Length && IsItem(lines[index + 1])) continue;
            var ranges = Sentences.Ranges(lines[index]);
            if (ranges.Count >= 2)
            {
                var original = lines[index];
                // The item keeps its first sentence; the rest moves into a new paragraph.
                lines[index] = Str.TrimSpaces(original[..ranges[1].Start]) + "\n\n" + Str.TrimSpaces(original[ranges[1].Start..]);
            }
        }
        return string.Join("\n", lines);
    }

    private static bool StartsWithAny(string sentence, string[] starts)
    {
        var lower = Str.TrimSpaces(sentence).ToLowerInvariant();
        return starts.Any(start => StartsWithWord(lower, start));
    }

    /// <summary>
    /// The last closing phrase at a sentence start, followed by nothing but
    /// punctuation and an optional short name.
    /// </summary>
    private static FoundClosing? FindClosing(string body)
    {
        var lower = body.ToLowerInvariant();
        foreach (var closing in closings)
        {
            // Search backwards from the end; a closing counts only at a
            // sentence start, at a word end and followed by at most a name.
            var cursor = lower.Length;
            // Each closing phrase is searched from the end backwards, so the last qualifying
            // occurrence in the text is the one taken. Because the closings are ordered longest
            // first and the first phrase that qualifies returns, a longer phrase wins even when a
            // shorter one stands later.
            while (cursor > 0 && lower.LastIndexOf(closing.Phrase, cursor - 1, cursor, StringComparison.Ordinal) is var found && found >= 0)
            {
                if (found + closing.Phrase.Length > cursor) { cursor = found + closing.Phrase.Length - 1; continue; }
                // Moving the cursor to the hit means the next search only looks at earlier
                // positions.
                cursor = found;
                var end = found + closing.Phrase.Length;
                // A hit counts only at a sentence start, at a word end, and when TrailingName
                // accepts what follows. A null there rejects the hit; an empty name is accepted.
                if (StartsSentence(lower, found) && EndsWord(lower, end)
                    && TrailingName(body[end..]) is { } name)
                    return new FoundClosing(closing, found, end, name);
            }
        }
        return null;
    }

    private static string? SplitClosing(ref string body)
    {
        if (FindClosing(body) is not { } found) return null;

        var text = Str.Capitalized(body[found.Start..found.PhraseEnd]);
        // The abbreviations become upper case, "LG" and "VG".
        if (found.Closing.Phrase is "lg" or "vg") text = text.ToUpperInvariant();
        // An English closing gets a comma only when a name follows: "Best regards,\nAda".
        var line = text + (found.Closing.English && found.Name.Length > 0 ? "," : "");
        body = body[..found.Start].Trim();
        return found.Name.Length == 0 ? line : line + "\n" + found.Name;
    }

    private readonly record struct FoundClosing(Closing Closing, int Start, int PhraseEnd, string Name);

    /// <summary>
    /// Requiring a word end keeps "hi" from matching "hinweis".
    /// </summary>
    private static bool StartsWithWord(string text, string phrase) =>
        text.StartsWith(phrase, StringComparison.Ordinal) && EndsWord(text, phrase.Length);

    /// <summary>
    /// Only a letter continues a word, so a digit or punctuation counts as a boundary.
    /// </summary>
    private static bool EndsWord(string text, int index) =>
        index == text.Length || !char.IsLetter(text[index]);

    /// <summary>True if only whitespace lies between the index and a sentence end, a line break or the text start.</summary>
    private static bool StartsSentence(string text, int index)
    {
        for (var cursor = index; cursor > 0; cursor--)
        {
            var previous = text[cursor - 1];
            if (previous == '\n') return true;
            if (!char.IsWhiteSpace(previous)) return ".!?".Contains(previous);
        }
        // The text start counts as a sentence start.
        return true;
    }
}
