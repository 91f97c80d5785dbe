using System.Collections.Generic;
using System.Linq;

namespace RalviNor.Core;

/// <summary>Per-utterance options, mapped from the settings and the foreground app.</summary>
public sealed record PipelineOptions
{
    /// <summary>Use the LLM polish stage (if a model is installed).</summary>
    public bool UseLlm { get; init; } = true;

    /// <summary>User dictionary (vocabulary + replacements).</summary>
    public IReadOnlyList<DictionaryEntry> Dictionary { get; init; } = [];

    /// <summary>Voice snippets.</summary>
    public IReadOnlyList<Snippet> Snippets { get; init; } = [];

    /// <summary>Display name (or bundle id) of the foreground app — for style.</summary>
    public string AppName { get; init; } = "";

    /// <summary>One-line instruction derived from the foreground app.</summary>
    public string StyleInstruction { get; init; } = "";

    /// <summary>Mail layout: greeting + closer on their own lines.</summary>
    public bool EmailLayout { get; init; }

    /// <summary>Free-form style description for the LLM system prompt.</summary>
    public string CustomStyle { get; init; } = "";

    /// <summary>Output language, e.g. "de" or "en".</summary>
    public string OutputLanguage { get; init; } = "de";

    /// <summary>Dictation language — the actual spoken language.</summary>
    public string DictationLanguage { get; init; } = "de";

    /// <summary>The lexicon packs for the dictation language.</summary>
    public PackLexicon Packs { get; init; } = PackLexicon.Empty;

    /// <summary>Activated section-engine packages (e.g. med.radiology, med.internal).</summary>
    public IReadOnlySet<string> Rules { get; init; } = new HashSet<string>();

    /// <summary>Active specialty — codes separated by '.' (e.g., med.radiology or med.radiology.mammography).</summary>
    public string Specialty { get; init; } = "";

    /// <summary>Project glossary.</summary>
    public PackLexicon Project { get; init; } = PackLexicon.Empty;

    /// <summary>Capitalization of nouns (refinement stage).</summary>
    public bool Casing { get; init; }

    /// <summary>Shell/terminal mode.</summary>
    public bool Shell { get; init; }

    /// <summary>Keep read-back identifiers verbatim.</summary>
    public bool KeepIdentifiers { get; init; }

    /// <summary>Known section headings of the dictation language.</summary>
    public IReadOnlyList<string> Headings { get; init; } = [];

    /// <summary>Section-heading guard words of the dictation language.</summary>
    public IReadOnlySet<string> HeadingsNotAfter { get; init; } = new HashSet<string>();

    /// <summary>Per dictation language the lexicons, specialty note and section headings; the "*" entry is the fallback.</summary>
    public IReadOnlyDictionary<string, LanguageSetup> ByLanguage { get; init; } = new Dictionary<string, LanguageSetup>();

    /// <summary>The language the rule stages key their language-specific work on.</summary>
    public string RulesLanguage { get; init; } = "de";

    /// <summary>The English spelling variant.</summary>
    public EnglishVariant EnglishVariant { get; init; }

    /// <summary>Whether the options have been resolved to a dictation language.</summary>
    public bool LanguageResolved { get; init; }

    /// <summary>Background-voice suppression is active.</summary>
    public bool IgnoreBackgroundVoices { get; init; }

    /// <summary>Installed dictionary packages, used alongside the user dictionary.</summary>
    public IReadOnlyList<DictionaryEntry> BuiltInDictionary { get; init; } = [];

    /// <summary>Per-language lexicons, specialty note and section headings.</summary>
    public sealed record LanguageSetup
    {
        /// <summary>The lexicon packs of this language.</summary>
        public PackLexicon Packs { get; init; } = PackLexicon.Empty;

        /// <summary>The activated packages' specialty note in this language.</summary>
        public string? Specialty { get; init; }

        /// <summary>Known section headings of this language.</summary>
        public IReadOnlyList<string> Headings { get; init; } = [];

        /// <summary>Section-heading guard words of this language.</summary>
        public IReadOnlySet<string> HeadingsNotAfter { get; init; } = new HashSet<string>();

        /// <summary>Builds the <see cref="LanguageSetup"/> for "de", "en" and the "*" fallback: each language's lexicons, the specialty note (<see cref="SpecialtyNote"/>) and, except for "*", the section headings.</summary>
        /// <param name="lexicons">The per-language lexicons.</param>
        /// <param name="rules">The activated section-engine packages.</param>
        /// <param name="notes">The packages' lexical notes.</param>
        /// <param name="sections">The section corpus.</param>
        /// <param name="variant">The English spelling variant.</param>
        public static IReadOnlyDictionary<string, LanguageSetup> All(
            IReadOnlyDictionary<string, PackLexicon> lexicons,
            IReadOnlySet<string> rules,
            IReadOnlyDictionary<string, string> notes,
            IReadOnlyDictionary<string, IReadOnlyList<string>> sections,
            EnglishVariant variant)
            => new[] { "de", "en", "*" }.ToDictionary(language => language, language =>
            {
                // The "*" fallback gets no headings and no guard words because it has no language
                // for the section corpus. Its specialty note is also always null, since
                // SpecialtyNote only knows "de" and "en".
                var withHeadings = language != "*";
                // English note keys carry the variant code as a suffix (package + "." + code), so
                // a package whose notes lack that variant contributes nothing in English. The
                // packs fall back to PackLexicon.Empty when the lexicons have no entry for the
                // language.
                return new LanguageSetup
                {
                    Packs = lexicons.GetValueOrDefault(language) ?? PackLexicon.Empty,
                    Specialty = SpecialtyNote(rules, notes, language, variant),
                    Headings = withHeadings ? SectionHeadings.Names(rules, sections, language, variant) : [],
                    HeadingsNotAfter = withHeadings ? SectionHeadings.NotAfter(sections, language, variant) : new HashSet<string>(),
                };
            });

        /// <summary>The specialty note of the activated packages in <paramref name="language"/> — the notes ordered by package code, for English the note of <paramref name="variant"/>, "Also"-joined. Null when the packages carry none in the language.</summary>
        public static string? SpecialtyNote(
            IReadOnlySet<string> rules,
            IReadOnlyDictionary<string, string> notes,
            string language,
            EnglishVariant variant)
        {
            // Ordinal ordering of the package codes makes the joined note independent of the set's
            // iteration order; for example, "med.internal" always comes before "med.radiology".
            var activated = rules.Order(System.StringComparer.Ordinal)
                .Select(package => language switch
                {
                    "de" => notes.GetValueOrDefault(package),
                    "en" => notes.GetValueOrDefault(package + "." + EnglishVariants.Code(variant)),
                    _ => null,
                })
                .OfType<string>()
                .ToArray();
            // Two notes "A" and "B" become "A Also B". With no matching notes the result is null
            // rather than an empty string, so callers can tell that no specialty applies.
            return activated.Length == 0 ? null : string.Join(" Also ", activated);
        }
    }

    /// <summary>The options resolved to a dictation language: that language's entry of <see cref="ByLanguage"/>, else the "*" entry, else an empty setup.</summary>
    public PipelineOptions Resolved(string? language)
    {
        // Resolution happens once: after the first call, later calls return these options
        // unchanged, even with a different language, so the first resolved language wins.
        if (LanguageResolved) { return this; }
        // A null language still marks the options resolved while keeping every language-specific
        // field as it is, so any later call with a real language has no effect.
        if (language is null) { return this with { LanguageResolved = true }; }
        // With no per-language entries, the top-level Packs, Specialty and Headings stay as they
        // were set; only the rules language moves to the spoken one.
        if (ByLanguage.Count == 0) { return this with { LanguageResolved = true, RulesLanguage = language }; }
        // The lookup tries the exact language first, then the "*" fallback, then an empty setup,
        // so an unknown language such as "fr" gets the "*" entry when one exists.
        var setup = ByLanguage.GetValueOrDefault(language) ?? ByLanguage.GetValueOrDefault("*") ?? new LanguageSetup();
        // Only Packs, Specialty, Headings and HeadingsNotAfter are taken from the setup. Every
        // other option, including the user dictionary and style, carries over unchanged through
        // the record copy.
        return this with
        {
            LanguageResolved = true,
            RulesLanguage = language,
            Packs = setup.Packs,
            Specialty = setup.Specialty,
            Headings = setup.Headings,
            HeadingsNotAfter = setup.HeadingsNotAfter,
        };
    }
}
