using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Turns what whisper heard into the text that is ready to paste.
///
/// The deterministic passes (snippets, dictionary, casing, fillers) are fast and
/// always safe, so they run unconditionally. The LLM only sees text that still
/// needs grammar, punctuation, or a requested rewrite; short clean dictation is
/// left alone so latency stays predictable.
/// </summary>
public sealed class DictationPipeline {
    public const int MinimumWordsForLlm = 4;
    private ICleanupEngine cleaner;
    private readonly ILanguageDetector languages;
    private PromptBuilder prompts;
    private readonly Action<string>? log;

    /// <summary>
    /// A second cleanup engine used only for command mode. Small models don't
    /// follow a rewrite instruction reliably, so when the user enabled a larger
    /// model for cleanup it's worth falling back to it for commands.
    /// </summary>
    private ICleanupEngine? commandCleaner;

    public DictationPipeline(
        ICleanupEngine cleaner,
        PromptBuilder prompts,
        ILanguageDetector? languages = null,
        Action<string>? log = null,
        ICleanupEngine? commandCleaner = null
    ) {
        this.cleaner = cleaner;
        this.prompts = prompts;
        this.log = log;
        this.commandCleaner = commandCleaner;
        this.languages = languages ?? FunctionWordLanguageDetector.Shared;
    }

    public ICleanupEngine Cleaner => cleaner;
    /// <summary>
    /// Without a dedicated engine, commands run on the cleanup engine.
    /// </summary>
    public ICleanupEngine CommandCleaner => commandCleaner ?? cleaner;
    public PromptBuilder Prompts => prompts;

    /// <param name="raw">Text whisper transcribed, before any cleanup.</param>
    /// <param name="transcribeMs">How long transcription took.</param>
    /// <param name="options">The settings and context this request should run with.</param>
    /// <param name="languageHint">The other side of a bilingual dictation pair.</param>
    /// <param name="layout">If false, don't split paragraphs or build a list here: the whole text goes to the model as one block.</param>
    public async Task<DictationResult> CleanupAsync(string raw, int transcribeMs, PipelineOptions options, string? languageHint = null, bool layout = true, CancellationToken cancellationToken = default) {
        if (raw.Length == 0) {
            // Empty input returns at once, with no detection, layout or model call.
            return new DictationResult { RawText = "", FinalText = "", TranscribeMs = transcribeMs };
        }

        // Trust the text over the stream's own claim.
        var detected = options.LanguageResolved ? null : languages.DominantLanguage(raw) ?? languageHint;
        options = options.Resolved(detected);
        languageHint = detected ?? languageHint;

        // A leading "subject …" is not text to be cleaned up but a heading used
        // by many layout templates. The body goes through the normal pipeline and
        // the heading is processed on its own, so grammar fixes, names and aliases
        // still apply to it while it stays a heading: no comma after it.
        if (layout && options.EmailLayout && EmailSubject.Split(raw) is var subject && subject.HasValue) {
            // The body recurses with layout still on, so it gets section headings and email layout
            // like any other dictation.
            var rest = await CleanupAsync(subject.Value.Body, transcribeMs, options, languageHint, layout, cancellationToken);
            return rest with {
                RawText = raw,
                FinalText = EmailSubject.Prepend(SubjectLine(subject.Value.Subject, options), rest.FinalText),
                TranscribeMs = transcribeMs
            };
        }

        if (options.Headings.Count > 0 && !options.Shell) {
            var parts = SectionHeadings.Split(raw, options.Headings, options.HeadingsNotAfter, options.RulesLanguage);
            if (parts.Any(p => p.Heading != null)) {
                return await CleanupAsync(parts, raw, transcribeMs, options, languageHint, cancellationToken);
            }
        }

        var (corrected, snippetFired, dictionaryHits, inputLanguage, translates, wantsLlm, shellText, terms, english) = Prepare(raw, options, languageHint);

        if (shellText != null) {
            return new DictationResult {
                RawText = raw,
                FinalText = shellText,
                TranscribeMs = transcribeMs,
                DictionaryHits = dictionaryHits
            };
        }

        // A null engine is also checked here because cleaner is a mutable field, not just through
        // wantsLlm.
        if (!wantsLlm || cleaner == null) {
            // Snippet text skips RuleBasedCleanup and Formatted and goes out as expanded, apart
            // from the optional layout.
            var text = snippetFired ? corrected : Formatted(TextTransforms.RuleBasedCleanup(corrected, inputLanguage), options);
            return new DictationResult {
                RawText = raw,
                FinalText = layout ? LaidOut(text, options, inputLanguage) : text,
                TranscribeMs = transcribeMs,
                LanguageCode = inputLanguage,
                DictionaryHits = dictionaryHits,
                SnippetUsed = snippetFired,
                TranslationFailed = translates && !snippetFired
            };
        }

        var clock = Stopwatch.StartNew();
        var expectedLanguage = options.OutputLanguage ?? inputLanguage;
        if (english.Misheard) {
            log?.Invoke("cleanup: English slips in a German transcript");
        }

        // The log records counts only, never the passages themselves.
        if (english.Passages.Count > 0) {
            log?.Invoke($"cleanup: {english.Passages.Count} English passages to keep");
        }

        var messages = Messages(corrected, inputLanguage, options, terms, english.Misheard);

        // This is computed before the model call so that a rejected reply and a thrown exception
        // both end with the rule-based text instead of nothing.
        var finalText = Formatted(TextTransforms.RuleBasedCleanup(corrected, inputLanguage), options);
        var usedLlm = false;
        try {
            // The token budget grows with the transcript: 20 words allow 20 * 3 + 64 = 124 tokens.
            // Sanitize also receives the input, so a reply it returns as null fails the first
            // check below and the rule-based text stands.
            var cleaned = PromptBuilder.Sanitize(await cleaner.CompleteAsync(messages.System, messages.UserPrefix, messages.User, TextTransforms.WordCount(corrected) * 3 + 64, cancellationToken), corrected);
            if (cleaned != null
                && !ChangedLanguage(expectedLanguage, cleaned, english.Passages.Count > 0)
                && !(options.KeepIdentifiers && translates && LostIdentifiers(corrected, cleaned))
                && !AddedDetails(corrected, cleaned, options)
                && !InventedList(corrected, cleaned)
                && !(english.Misheard && AddedEnglish(corrected, cleaned, english.Protected))
                && !ChangedEnglishPassages(english.Passages, cleaned)
                // A translation is not held to the kept words.
                && !(!translates && DroppedKeptWords(corrected, cleaned, english.Misheard))
            ) {
                // Aliases run project first, then packs, matching the order in Prepare.
                var final = options.Packs.ApplyAliases(options.Project.ApplyAliases(Spelled(cleaned, options)).Text).Text;
                // After the dictionaries: this restores whichever spelling the
                // spoken passage used, not how it is written elsewhere.
                final = PackLexicon.RestoreLowercase(final, terms ?? Array.Empty<string>());
                finalText = Formatted(
                    EmailLayout.RemoveInvented(TextTransforms.RestoreEmailAddresses(TextTransforms
                        .EmailAddresses(TextTransforms.RemoveFillers(final, expectedLanguage)), corrected), corrected, options.CustomStyle),
                    options);
                usedLlm = true;
            }
        } catch (Exception error) when (error is not OperationCanceledException) {
            // A flaky model shouldn't lose the dictation: the deterministic
            // cleanup above already produced usable text.
            log?.Invoke("cleanup failed: " + error.GetType().Name);
        }

        return new DictationResult {
            RawText = raw,
            FinalText = layout ? LaidOut(finalText, options, usedLlm ? expectedLanguage : inputLanguage) : finalText,
            TranscribeMs = transcribeMs,
            CleanupMs = (int)clock.ElapsedMilliseconds,
            UsedLlm = usedLlm,
            LanguageCode = inputLanguage,
            DictionaryHits = dictionaryHits,
            TranslationFailed = translates && !usedLlm
        };
    }

    // Each section is dictated (and cleaned) on its own, so an instruction
    // spoken inside one section cannot rewrite a neighbour. Earlier sections
    // keep the paragraph breaks they got during cleanup.
    private async Task<DictationResult> CleanupAsync(IReadOnlyList<SectionHeadings.Part> parts, string raw, int transcribeMs, PipelineOptions options, string? languageHint, CancellationToken cancellationToken) {
        // Headings are cleared so that the recursive call below cannot split the same section
        // again and recurse without end.
        var sectionOptions = options with { Headings = Array.Empty<string>() };
        var document = new FormattedText();
        var results = new List<DictationResult>();
        string? language = languageHint;
        foreach (var part in parts) {
            if (part.Heading is { } heading) {
                document.Blocks.Add(new FormattedText.Heading(heading));
            }

            if (part.Body.Length == 0) {
                continue;
            }

            // Sections pass layout false and zero transcription time. Email layout is then not
            // applied per section, and the transcription time is reported once for the whole
            // document instead of being summed.
            var result = await CleanupAsync(part.Body, 0, sectionOptions, language, false, cancellationToken);
            // The first section that detects a language fixes it for the rest. Later sections get
            // it as their hint, which keeps one document in one language.
            language ??= result.LanguageCode;
            if (result.FinalText.Length > 0) {
                // A section body follows a heading, so its first word is treated as a sentence
                // start.
                document.Blocks.Add(new FormattedText.Paragraph(CapitalizedStart(result.FinalText)));
            }

            results.Add(result);
        }

        return new DictationResult {
            RawText = raw,
            FinalText = document.Plain(),
            TranscribeMs = transcribeMs,
            CleanupMs = results.Sum(r => r.CleanupMs),
            UsedLlm = results.Any(r => r.UsedLlm),
            LanguageCode = language,
            DictionaryHits = results.Sum(r => r.DictionaryHits),
            SnippetUsed = results.Any(r => r.SnippetUsed),
            TranslationFailed = results.Any(r => r.TranslationFailed),
            Document = document
        };
    }

    private Prepared Prepare(string raw, PipelineOptions options, string? languageHint) {
        // Casing commands run before snippet expansion, so a snippet trigger is matched on text
        // that has already been re-cased.
        var (expanded, fired) = TextTransforms.ExpandSnippets(options.Casing ? CasingCommands.Apply(raw) : raw, options.Snippets);
        // Own dictionary before the built-in terms.
        var (spelled, ownHits) = TextTransforms.ApplyDictionaryCounting(expanded, options.Dictionary);
        var dictionaryText = TextTransforms.ApplyDictionary(spelled, BuiltIn(options));
        // When a snippet fired, project and pack aliases are skipped and add zero hits. Only the
        // two dictionary passes above can touch snippet text.
        var (projected, projectHits) = fired ? (dictionaryText, 0) : options.Project.ApplyAliases(dictionaryText);
        var (aliased, aliasHits) = fired ? (projected, 0) : options.Packs.ApplyAliases(projected);
        var hits = ownHits + projectHits + aliasHits;

        // A spoken snippet runs no rules and gets no LLM: the replacement is
        // exactly what was written down, so the deterministic pipeline is the
        // only thing allowed to see it.
        if (options.Shell && !fired && ShellFormatting.LooksLikeCommand(aliased)) {
            return new Prepared(aliased, false, hits, null, false, false, ShellFormatting.Format(aliased));
        }

        var corrected = SpecialtyFormatting.Apply(TextTransforms.EmailAddresses(TextTransforms
            .FormatEnumerations(TextTransforms.SpokenQuotes(aliased))),
            fired ? noRules : options.Rules, options.RulesLanguage, options.EnglishVariant);
        var detected = languages.DominantLanguage(corrected);
        var inputLanguage = detected ?? languageHint;
        // A null input language never equals a set target, so undetected text with an output
        // language is always treated as a translation.
        var translates = options.OutputLanguage is { } target && target != inputLanguage;
        // A translation goes to the model even below MinimumWordsForLlm. Untranslated text needs
        // at least 4 words, so "ok thanks" stays rule-based only.
        var wantsLlm = options.UseLlm && cleaner != null && !fired && (TextTransforms.WordCount(corrected) >= MinimumWordsForLlm || translates);
        if (!wantsLlm) {
            return new Prepared(corrected, fired, hits, inputLanguage, translates, wantsLlm, null);
        }

        var terms = Terms(corrected, options);
        var english = EnglishInGerman.None;
        if (!translates && options.DictationLanguage != "en") {
            var passages = EnglishPassages.Find(corrected);
            if (IsGerman(corrected, passages, detected, options.DictationLanguage, languageHint)) {
                // Protected spellings are the user's dictionary terms plus the pack and project
                // terms found in this text.
                var known = options.Dictionary.Select(e => e.Term).Concat(terms ?? Array.Empty<string>()).ToArray();
                var misheard = MisheardEnglish.Detect(corrected, known);
                // Once slips are being repaired, the passages are not protected. The repair may
                // rewrite them, and ChangedEnglishPassages would otherwise reject it.
                var passagesToKeep = misheard ? Array.Empty<string>() : passages;
                if (misheard || passagesToKeep.Count > 0) {
                    // German is forced here even when the detector said English, because the
                    // English words are slips or kept passages inside German speech.
                    inputLanguage = "de";
                    // Translation is re-derived against "de". The value above compared the
                    // target with the detector's language, which may have been "en".
                    translates = options.OutputLanguage is { } output && output != "de";
                    if (!translates) {
                        english = new EnglishInGerman(misheard, passagesToKeep, known);
                    }
                }
            }
        }

        return new Prepared(corrected, fired, hits, inputLanguage, translates, wantsLlm, null, terms, english);
    }

    public static bool IsGerman(string text, IReadOnlyList<string> passages, string? detected, string? dictationLanguage, string? hint) {
        if (dictationLanguage == "en") {
            return false;
        }

        if (detected == "de" || (detected == null && (dictationLanguage ?? hint) == "de")) {
            return true;
        }

        var rest = text.Replace('’', '\'');
        foreach (var passage in passages) {
            // Take each passage out once, so its own English words don't
            // count against the German around it.
            var words = passage.Split(' ').Select(Regex.Escape);
            // Only the first match of each passage is removed (count 1). Its words may be
            // separated by any run of non-letters and non-digits, so "by the way" also matches "by
            // the, way".
            rest = new Regex(string.Join(@"[^\p{L}\p{N}]+", words)).Replace(rest, " ", 1);
        }

        var (germanHits, accent, englishHits) = FunctionWordLanguageDetector.Hits(rest);
        // A German hit is required. The German flag from Hits adds one point, which settles a
        // 1-to-2 split towards German.
        return germanHits > 0 && germanHits + (accent ? 1 : 0) >= englishHits;
    }

    private static IReadOnlyList<string>? Terms(string corrected, PipelineOptions options) =>
        !options.Packs.IsEmpty || !options.Project.IsEmpty ? PackTerms(corrected, options) : null;

    /// <summary>
    /// Prompt for <paramref name="raw"/>, for prefill before the text exists.
    /// Only the transcript varies during dictation, so the engine's shared
    /// prefix can be computed while recording and reused on release. Null when
    /// the text will not go to the model at all.
    /// </summary>
    public PromptMessages? ReadAheadMessages(string raw, PipelineOptions options, string? languageHint = null) {
        // Empty input has nothing to prefill, matching CleanupAsync's early return.
        if (raw.Length == 0) {
            return null;
        }

        var detected = options.LanguageResolved ? null : languages.DominantLanguage(raw) ?? languageHint;
        options = options.Resolved(detected);

        // The detected language is the hint only when the caller gave none, which is the reverse
        // of the precedence in CleanupAsync.
        var prepared = Prepare(raw, options, languageHint ?? detected);
        if (!prepared.WantsLlm) {
            return null;
        }

        return Messages(prepared.Corrected, prepared.InputLanguage, options, prepared.Terms, prepared.English.Misheard);
    }

    private PromptMessages Messages(string corrected, string? inputLanguage, PipelineOptions options, IReadOnlyList<string>? terms, bool misheard) {
        return prompts.CleanupMessages(new CleanupRequest {
            Transcript = corrected,
            AppName = options.AppName,
            StyleInstruction = options.StyleInstruction,
            Dictionary = options.Dictionary.Select(e => e.Term).ToArray(),
            LanguageCode = inputLanguage,
            CustomStyle = options.CustomStyle,
            OutputLanguageCode = options.OutputLanguage,
            Terms = terms,
            Specialty = options.Specialty,
            MisheardEnglish = misheard
        });
    }

    /// <summary>
    /// Most of what one specialty knows is contributed lexicons, and the prompt
    /// has room for 50: without those names the model cannot preserve them.
    /// </summary>
    public static IReadOnlyList<string> PackTerms(string text, PipelineOptions options) {
        var seen = options.Dictionary.Select(e => e.Term.ToLowerInvariant()).ToHashSet();
        // Project candidates come first, so they win the 50 slots over pack candidates. Terms
        // already in the user dictionary, and repeats differing only in case, are dropped.
        return options.Project.Candidates(text, limit: PackLexicon.CandidateLimit)
            .Concat(options.Packs.Candidates(text, limit: PackLexicon.CandidateLimit))
            .Where(term => seen.Add(term.ToLowerInvariant()))
            .Take(50)
            .ToArray();
    }

    private bool LostIdentifiers(string source, string output) {
        // Identifiers are compared ordinally, so a translation that changes only their case is
        // rejected too.
        var lost = CodeIdentifiers.Find(source).Where(id => !output.Contains(id, StringComparison.Ordinal)).ToArray();
        if (lost.Length > 0) {
            log?.Invoke($"translation rejected: {lost.Length} identifiers changed");
        }

        return lost.Length > 0;
    }

    private bool AddedDetails(string source, string output, PipelineOptions options) {
        // Added or dropped details are only checked for the medical and legal rules. Under any
        // other rules this check never rejects.
        if (!options.Rules.Contains("medical") && !options.Rules.Contains("legal")) {
            return false;
        }

        // Details are compared after formatting, so a difference created only by the rules' own
        // rewriting is not counted.
        var finalText = Formatted(output, options);
        var added = SpecialtyFormatting.AddedDetails(finalText, source, options.RulesLanguage);
        var dropped = SpecialtyFormatting.DroppedDetails(finalText, source, options.RulesLanguage);
        if (added.Count > 0 || dropped.Count > 0) {
            log?.Invoke($"cleanup rejected: {added.Count} details added, {dropped.Count} left out");
        }

        return added.Count > 0 || dropped.Count > 0;
    }

    /// <summary>
    /// Words a cleanup must not drop: requests and negations, German and English.
    /// </summary>
    public static readonly IReadOnlySet<string> KeptWords = new HashSet<string> {
        "bitte", "nicht", "nichts", "kein", "keine", "keinen", "keinem", "keiner", "keines",
        "nie", "niemals", "please", "not", "never"
    };

    private bool DroppedKeptWords(string source, string output, bool acrossLanguages) {
        var dropped = DroppedKeptWordCount(source, output, acrossLanguages);
        if (dropped > 0) {
            log?.Invoke($"cleanup rejected: {dropped} kept words left out");
        }

        return dropped > 0;
    }

    /// <summary>
    /// Repairing English slips must not leave more of them than the transcript had.
    /// </summary>
    private bool AddedEnglish(string source, string output, IReadOnlyList<string> @protected) {
        // Only strictly more slips rejects. Equal counts pass, so a repair that fixes nothing is
        // still accepted.
        var added = MisheardEnglish.Count(output, @protected) > MisheardEnglish.Count(source, @protected);
        if (added) {
            log?.Invoke("cleanup rejected: more English after repairing slips");
        }

        return added;
    }

    private bool ChangedEnglishPassages(IReadOnlyList<string> passages, string output) {
        // Each passage is checked on its own, and the log counts how many changed.
        var changed = passages.Count(passage => !EnglishPassages.Kept(passage, output));
        if (changed > 0) {
            log?.Invoke($"cleanup rejected: {changed} English passages changed");
        }

        return changed > 0;
    }

    /// <summary>
    /// Which kept words the output leaves out, counted per word: "kein" and
    /// "keine" count as one word, and two mentions of one word are not one.
    /// </summary>
    public static int DroppedKeptWordCount(string source, string output, bool acrossLanguages = false) {
        // Only the source collapses immediate repeats. "nicht nicht" counts once, so a cleanup
        // that removes the stutter is not rejected, while two separate mentions still need two in
        // the output.
        var before = KeptWordCounts(source, collapsingRepeats: true, acrossLanguages);
        var after = KeptWordCounts(output, collapsingRepeats: false, acrossLanguages);
        // A spoken correction ("nein, nicht …, sondern …") may lose its negation
        // along with each contrast word the cleanup dropped.
        var slack = Math.Max(0, ContrastCount(source) - ContrastCount(output));
        foreach (var negation in CorrectionNegations(source)) {
            // Across languages the counts are folded to German keys in KeptWordCounts, so the
            // negation is looked up under the same key.
            var word = acrossLanguages ? germanKeptWord.GetValueOrDefault(negation, negation) : negation;
            // Worked case: "nein, nicht Montag, sondern Dienstag" cleaned to "Dienstag" loses one
            // "sondern". That gives a slack of 1, which forgives the one missing "nicht".
            if (slack != 0 && before.GetValueOrDefault(word) > after.GetValueOrDefault(word)) {
                before[word]--;
                slack--;
            }
        }

        // Only shortfalls count. Kept words the output adds never offset a missing one.
        return before.Sum(entry => Math.Max(0, entry.Value - after.GetValueOrDefault(entry.Key)));
    }

    private static string[] LowerWords(string text) =>
        Regex.Split(text.ToLowerInvariant().Replace('’', '\''), @"[^\p{L}']+").Select(token => token.Trim('\'')).Where(word => word.Length > 0).ToArray();

    private static readonly HashSet<string> CorrectionWords = new() { "nein", "nee", "sorry", "entschuldigung", "moment", "falsch", "meine", "no", "actually", "wait", "mean" };
    private static readonly HashSet<string> ContrastWords = new() { "sondern", "but" };

    private static int ContrastCount(string text) => LowerWords(text).Count(ContrastWords.Contains);

    private static IEnumerable<string> CorrectionNegations(string text) {
        string[] tokens = LowerWords(text);
        for (var i = 0; i < tokens.Length; i++) {
            var word = tokens[i];
            if (word is not ("nicht" or "not") && !word.StartsWith("kein", StringComparison.Ordinal)) continue;
            // A negation only counts when a correction word stands right before
            // it and a contrast word follows within a few words.
            if (!tokens[Math.Max(0, i - 2)..i].Any(CorrectionWords.Contains)) continue;
            // The contrast word must fall within the next six tokens.
            foreach (var alternative in tokens[(i + 1)..Math.Min(tokens.Length, i + 7)]) {
                if (ContrastWords.Contains(alternative)) {
                    yield return word.StartsWith("kein", StringComparison.Ordinal) ? "kein" : word;
                    break;
                }
            }
        }
    }

    private static Dictionary<string, int> KeptWordCounts(string text, bool collapsingRepeats, bool acrossLanguages) {
        var counts = CountKeptWords(text, collapsingRepeats);
        if (!acrossLanguages) {
            return counts;
        }

        var folded = new Dictionary<string, int>();
        foreach (var (word, count) in counts) {
            // Folding maps "not" and "kein" to "nicht", so a German "kein" in the source is
            // satisfied by an English "not" in a translation.
            var key = germanKeptWord.GetValueOrDefault(word, word);
            folded[key] = folded.GetValueOrDefault(key) + count;
        }

        return folded;
    }

    private static Dictionary<string, int> CountKeptWords(string text, bool collapsingRepeats) {
        var counts = new Dictionary<string, int>();
        string? previous = null;
        foreach (var token in Regex.Split(text.ToLowerInvariant().Replace('’', '\''), @"[^\p{L}']+")) {
            var word = token.Trim('\'');
            if (word.Length == 0) {
                continue;
            }

            var repeat = collapsingRepeats && word == previous;
            previous = word;
            if (repeat) {
                continue;
            }

            // "don't", "can't" and "cannot" all count as "not". Every "kein…" form counts as
            // "kein", and "niemals" counts as "nie", so the variants count as one word.
            var kept = word.EndsWith("n't", StringComparison.Ordinal) || word == "cannot" ? "not"
                : KeptWords.Contains(word) ? word.StartsWith("kein", StringComparison.Ordinal) ? "kein"
                    : word == "niemals" ? "nie" : word
                : null;
            if (kept != null) {
                counts[kept] = counts.GetValueOrDefault(kept) + 1;
            }
        }

        return counts;
    }

    // German counterparts of the English kept words.
    private static readonly Dictionary<string, string> germanKeptWord = new() { ["not"] = "nicht", ["kein"] = "nicht", ["never"] = "nie", ["please"] = "bitte" };

    /// <summary>
    /// Applied to cleaned text and snippets alike: English packs respelled for
    /// the chosen variant when rules are on, then the specialty rules.
    /// </summary>
    public static string Formatted(string text, PipelineOptions options) =>
        SpecialtyFormatting.Apply(
            options.RulesLanguage == "en" && options.Rules.Count > 0 ? options.Packs.Respelled(text, options.EnglishVariant == EnglishVariant.Uk) : text,
            options.Rules, options.RulesLanguage, options.EnglishVariant);

    private sealed record Prepared(string Corrected, bool SnippetFired, int DictionaryHits, string? InputLanguage, bool Translates, bool WantsLlm, string? ShellText,
        IReadOnlyList<string>? Terms = null, EnglishInGerman? English = null) {
        /// <summary>
        /// English is never null, so callers read English.Misheard without a check.
        /// </summary>
        public EnglishInGerman English { get; init; } = English ?? EnglishInGerman.None;
    }

    /// <param name="Misheard">Whether there are English slips to repair.</param>
    /// <param name="Protected">Exact pack/dictionary spellings during that repair.</param>
    public sealed record EnglishInGerman(bool Misheard, IReadOnlyList<string> Passages, IReadOnlyList<string> Protected) {
        /// <summary>
        /// The shared empty value means no slips to repair and nothing to protect.
        /// </summary>
        public static readonly EnglishInGerman None = new(false, Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>Sentence case when it starts mid-text, leaving proper nouns and code alone.</summary>
    public static string CapitalizedStart(string text) {
        // Only when the whole first word is lower case.
        var first = 0;
        // The first word ends at whitespace, a comma or a period.
        while (first < text.Length && !char.IsWhiteSpace(text[first]) && text[first] != ',' && text[first] != '.') {
            first++;
        }

        var word = text[..first];
        // Hyphens are allowed, so "e-mail" is capitalized. Any upper case or digit, as in "iPhone"
        // or "x2", leaves the text as it is.
        return word.Length > 0 && char.IsLower(word[0]) && word.All(c => char.IsLower(c) || c == '-')
            ? Str.Capitalized(text)
            : text;
    }

    /// <summary>
    /// A list opens with its own number, so one written where the speaker never
    /// gave any breaks the "your words, only cleaned up" rule. Returns true
    /// (and logs) when <paramref name="output"/> is to be rejected.
    /// </summary>
    public bool InventedList(string source, string output) {
        // A list line starts, after optional indent, with one or two digits, a period and a space
        // or tab, e.g. "1. Milch".
        static bool HasList(string text) => Rx.Get(@"(?m)^[ \t]*\d{1,2}\.[ \t]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(text);
        static bool AnnouncesList(string text) => Rx.Get(@"\b(?:zweitens|drittens|secondly|thirdly)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(text);
        // "zweitens" may sit mid-sentence in a one-paragraph dictation; the only
        // thing that proves a cleanup invented a list is its numbered response.
        if (HasList(source) || AnnouncesList(source) || !HasList(output)) return false;
        log?.Invoke("cleanup rejected: the model started a numbered list");
        return true;
    }

    /// <summary>
    /// An email subject with the dictionaries, the project's and the packs'
    /// aliases applied.
    /// </summary>
    public static string SubjectLine(string spoken, PipelineOptions options) =>
        options.Packs.ApplyAliases(options.Project.ApplyAliases(Spelled(spoken, options)).Text).Text;

    /// <summary>
    /// Own and built-in dictionary passes, without the project or packs.
    /// </summary>
    private static string Spelled(string text, PipelineOptions options) =>
        TextTransforms.ApplyDictionary(TextTransforms.ApplyDictionary(text, options.Dictionary), BuiltIn(options));

    /// <summary>
    /// Built-in terms, minus those that a user entry of another spelling already
    /// contains as a whole word.
    /// </summary>
    private static IEnumerable<DictionaryEntry> BuiltIn(PipelineOptions options) =>
        options.BuiltInDictionary.Where(entry => !options.Dictionary.Any(own => own.Term != entry.Term && Rx.Get(Rx.WholeWord(entry.Term), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(own.Term)));

    /// <summary>
    /// Email layout, when it is enabled.
    /// </summary>
    public static string LaidOut(string text, PipelineOptions options, string? language) =>
        options.EmailLayout
            ? EmailLayout.Format(text, language)
            : text;

    /// <summary>
    /// Whether <paramref name="output"/> is in another language than
    /// <paramref name="input"/>; logs the rejection when it is.
    /// </summary>
    public bool ChangedLanguage(string? input, string output, bool withPassages = false) {
        // No input language, or an output the detector cannot place, is not a change.
        if (input is null || languages.DominantLanguage(output) is not { } actual || actual == input) {
            return false;
        }

        // German with kept English passages may read as English; check it
        // again with the passages taken out.
        if (withPassages && input == "de" && IsGerman(output, EnglishPassages.Find(output), actual, null, null)) {
            return false;
        }

        log?.Invoke($"cleanup rejected: language changed from {input} to {actual}");
        return true;
    }

    /// <summary>
    /// Runs an LLM rewrite instruction over the currently selected text and returns
    /// what should replace it. Returns an empty result when there was no
    /// instruction or no engine to run it.
    /// </summary>
    public async Task<DictationResult> CommandAsync(string instruction, string selectedText, int transcribeMs, PipelineOptions options, CancellationToken cancellationToken = default) {
        if (instruction.Length == 0 || CommandCleaner is not { } commandEngine) {
            return new DictationResult { RawText = instruction, FinalText = "", TranscribeMs = transcribeMs };
        }

        var clock = Stopwatch.StartNew();

        // The instruction is what whisper heard, so the dictionary gets the same
        // chance to fix a misheard app name before the model sees it.
        var spokenInstruction = Spelled(instruction, options);
        var messages = prompts.CommandMessages(new CommandRequest(selectedText, spokenInstruction));

        // The instruction and framing make the word count of the instruction
        // irrelevant, so budget from the text being rewritten.
        var maxTokens = TextTransforms.WordCount(selectedText) * 4 + 128;
        string output;
        try {
            output = await commandEngine.CompleteAsync(messages.System, messages.UserPrefix, messages.User, maxTokens, cancellationToken);
        } catch (Exception error) when (error is not OperationCanceledException && cleaner != null && commandEngine != cleaner) {
            // The user may have picked a heavy model just for cleanup. Command
            // mode still has to replace the selection, so don't give up on it.
            log?.Invoke("command engine failed (" + error.GetType().Name + "), retrying on " + cleaner.DisplayName);
            output = await cleaner.CompleteAsync(messages.System, messages.UserPrefix, messages.User, maxTokens, cancellationToken);
        }

        // The instruction is passed where cleanup passes the custom style, so wording the user
        // asked for counts as requested rather than invented.
        var commandText = EmailLayout.RemoveInvented(Spelled(CommandOutput(output), options), selectedText, spokenInstruction);
        // Layout uses the rewrite's own language, since the instruction may ask for another one.
        var commandFinal = LaidOut(commandText, options, languages.DominantLanguage(commandText));
        // Normalized compares only words and paragraph breaks, so case, punctuation and reflow
        // alone count as unchanged.
        var unchanged = Normalized(commandFinal) == Normalized(selectedText);
        if (unchanged) {
            log?.Invoke("command left the selection unchanged");
        }

        return new DictationResult {
            RawText = instruction,
            FinalText = commandFinal,
            TranscribeMs = transcribeMs,
            CleanupMs = (int)clock.ElapsedMilliseconds,
            UsedLlm = true,
            CommandUnchanged = unchanged
        };
    }

    /// <summary>
    /// What the model actually returned, stripped of the wrapping it is told to
    /// leave out: a closing tag or a restated label takes the reply with it when
    /// pasted.
    /// </summary>
    public static string CommandOutput(string output) {
        var cleaned = output;
        // Everything up to the first closing think tag is discarded; later tags stay.
        var thinkEnd = cleaned.IndexOf("</think>", StringComparison.Ordinal);
        if (thinkEnd >= 0) {
            cleaned = cleaned[(thinkEnd + "</think>".Length)..];
        }

        // Markers are removed wherever they appear, not just at the ends.
        foreach (var marker in new[] { "<selected_text>", "</selected_text>", "<instruction>", "</instruction>" }) {
            cleaned = cleaned.Replace(marker, "");
        }

        cleaned = cleaned.Trim();
        // The label is matched case-sensitively, and only after trimming.
        if (cleaned.StartsWith("Reply:", StringComparison.Ordinal)) {
            cleaned = cleaned["Reply:".Length..];
        }

        // The model pads lines with trailing spaces.
        return string.Join("\n", cleaned.Split('\n').Select(line => line.TrimEnd())).Trim();
    }

    /// <summary>
    /// Lower-cased words with whitespace collapsed, so a rewrite that only moved
    /// line breaks (reflowing a wrapped email) still counts as unchanged.
    /// </summary>
    public static string Normalized(string text) {
        var lines = new List<string>();
        foreach (var line in text.Split('\n')) {
            var words = Words(line);
            if (words.Length > 0) {
                if (lines.Count > 0 && lines[^1].Length > 0) lines[^1] += " " + words; else lines.Add(words);
            } else if (lines.Count > 0 && lines[^1].Length > 0) {
                lines.Add("");
            }
        }

        // Trailing paragraph breaks differ between copies and surfaces; they say
        // nothing about whether the text was rewritten.
        while (lines.Count > 0 && lines[^1].Length == 0) {
            // Trailing empty entries are removed so that "text" and "text\n\n" compare equal.
            lines.RemoveAt(lines.Count - 1);
        }

        return string.Join("\n", lines);
    }

    private static string Words(string text) {
        var lower = text.ToLowerInvariant();
        var words = new List<string>();
        var start = -1;
        // Running to index == Length flushes a word that ends the line.
        for (var index = 0; index <= lower.Length; index++) {
            var inside = index < lower.Length && Str.IsAlphanumeric(lower[index]);
            if (inside && start < 0) {
                start = index;
            } else if (!inside && start >= 0) {
                words.Add(lower[start..index]);
                start = -1;
            }
        }

        return string.Join(" ", words);
    }

    /// <summary>
    /// Snippet text is formatted with this empty set, so no specialty rule rewrites it.
    /// </summary>
    private static readonly IReadOnlySet<string> noRules = new HashSet<string>();
}
