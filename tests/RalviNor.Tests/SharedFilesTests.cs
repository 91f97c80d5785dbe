/*
 * These tests read the program's shared folder once and check that each loader yields what Core
 * and the App rely on: the prompt templates, the style catalog, the section headings and
 * specialties per language, the built-in dictionary, the feature catalogue and the help library.
 * The last theory closes the loop. It takes the text a practice step tells the user to say, runs
 * it through DictationPipeline with the LLM switched off, and lets TourCheck judge the output.
 * That proves the writing rules alone can satisfy each listed step.
 */
using RalviNor.Core;
using RalviNor.Core.Help;
using RalviNor.Core.License;
using Xunit;

namespace RalviNor.Tests;

/// <summary>The program's own shared/ folder, read the way Core and the App read it.</summary>
public sealed class SharedFilesTests
{
    /// <summary>
    /// Located once and shared by every test. Because it is a static initializer, a failure here
    /// surfaces as a TypeInitializationException in each test rather than as a single failure.
    /// </summary>
    private static readonly SharedFiles shared = SharedFiles.Locate();

    [Fact]
    public void PromptsHoldTheRulesThePromptBuilderRefersTo()
    {
        var prompts = shared.Prompts();
        var cleanup = prompts.CleanupMessages(new CleanupRequest
        {
            Transcript = "äh wir sehen uns morgen", AppName = "Email", StyleInstruction = "Formal.", Dictionary = ["RalviNor"], LanguageCode = "de",
        });
        // Same checks reference identity, so the system message is the template itself, unchanged.
        // Nothing taken from the request (app name, style, dictionary, transcript) can appear in
        // it.
        Assert.Same(prompts.CleanupTemplate, cleanup.System);
        // The context line for the user's own rules points at rule 8.
        Assert.Contains("\n8. ", cleanup.System);
        // The template names these tags and the dictionary heading, so the parts built from the
        // request must use the same words.
        foreach (var part in new[] { "<context>", "<transcript>", "Dictionary for this transcript" })
            Assert.Contains(part, cleanup.System);
        // The user prefix ends on the opening transcript tag, leaving the transcript text to
        // follow directly after it.
        Assert.EndsWith("<transcript>", cleanup.UserPrefix);

        // The command prompt's system text must name both tags and end the exchange with a
        // "Reply:" cue.
        var command = prompts.CommandMessages(new CommandRequest("Wir sehen uns morgen.", "mach eine Frage daraus"));
        foreach (var part in new[] { "<instruction>", "<selected_text>", "Reply:" })
            Assert.Contains(part, command.System);
    }

    [Fact]
    public void StylesFindTheCategoryOfAProgramAndAWindow()
    {
        var catalog = shared.Styles();
        // Passed an empty set, exactly these five keys come back, in this order.
        Assert.Equal(["email", "chat", "code", "document", "other"], catalog.VisibleCategoryKeys(new HashSet<string>()));
        Assert.Equal("email", catalog.CategoryFor("com.microsoft.Outlook"));
        // For a browser the window title decides. A Gmail inbox title maps to email, while an
        // unrelated title falls back to "other".
        Assert.Equal("email", catalog.CategoryFor("com.google.Chrome", "Posteingang (3) - Gmail"));
        Assert.Equal("other", catalog.CategoryFor("com.google.Chrome", "Wetter morgen"));
        Assert.Equal(StyleCatalog.CodingTool.Terminal, catalog.CodingToolFor("com.apple.Terminal"));
        Assert.Equal(StyleCatalog.CodingTool.Editor, catalog.CodingToolFor("com.microsoft.VSCode"));
        // ShowsAgent is decided from the window title alone.
        Assert.True(catalog.ShowsAgent("✳ Claude Code — zsh"));
        Assert.Equal(StyleLevel.Formal, catalog.DefaultLevel("email"));
        Assert.Equal(OutputFormat.Rich, catalog.OutputFormat("email"));
        Assert.True(catalog.HasLayout("email"));
        // Chat at VeryCasual has its own instruction rather than this sentence.
        Assert.NotEqual("Clear and natural.", catalog.Instruction("chat", StyleLevel.VeryCasual));
        // Asking for layout keeps the plain instruction as a prefix and appends more after a
        // single space.
        Assert.StartsWith(catalog.Instruction("email", StyleLevel.Formal) + " ", catalog.Instruction("email", StyleLevel.Formal, layout: true));
        // A remote-desktop client's id with fallback "other", no per-app choices, and medical
        // active resolves to the medical category.
        Assert.Equal("medical", catalog.Resolve("com.microsoft.rdc.macos", "other", new Dictionary<string, string>(), new HashSet<string> { "medical" }));
        Assert.Equal("Arztbrief", catalog.LevelLabel(StyleLevel.Formal, "medical", "de"));
        // A catalog without categories finds none.
        Assert.Equal("other", StyleCatalog.Parse("{\"remoteClients\": []}").CategoryFor("com.microsoft.Outlook"));
    }

    [Fact]
    public void SectionsAndSpecialtiesFollowTheActivePackages()
    {
        // Setups come back keyed by "de", "en" and the "*" fallback. Lexicons are empty here, only
        // medical is active, and English is set to the UK variant.
        var setups = PipelineOptions.LanguageSetup.All(new Dictionary<string, PackLexicon>(), new HashSet<string> { "medical" },
            shared.Specialties(), shared.Sections(), EnglishVariant.Uk);
        Assert.Contains("Befund", setups["de"].Headings);
        // With only medical active, this heading stays out of the German list.
        Assert.DoesNotContain("Sachverhalt", setups["de"].Headings);
        Assert.Contains("Findings", setups["en"].Headings);
        // The fallback language gets neither headings nor a specialty.
        Assert.Empty(setups["*"].Headings);
        Assert.Contains("German", setups["de"].Specialty);
        // British follows from EnglishVariant.Uk.
        Assert.Contains("British", setups["en"].Specialty);
        Assert.Null(setups["*"].Specialty);

        // The spoken word "Doppelpunkt" after a heading name starts a section, and text before the
        // first heading gets a null heading. Worked trace: "Puls 80" becomes (null, "Puls 80."),
        // and "Befund Doppelpunkt Lunge frei." becomes ("Befund", "Lunge frei.").
        var parts = SectionHeadings.Split("Puls 80 Befund Doppelpunkt Lunge frei. Procedere Doppelpunkt Kontrolle.",
            setups["de"].Headings, setups["de"].HeadingsNotAfter);
        Assert.Equal([new SectionHeadings.Part(null, "Puls 80."), new("Befund", "Lunge frei."), new("Procedere", "Kontrolle.")], parts);
        // A stop word before the name keeps the mid-sentence mention in the text.
        Assert.Single(SectionHeadings.Split("Kontrolle nach Befund Doppelpunkt unauffällig", setups["de"].Headings, setups["de"].HeadingsNotAfter));
    }

    [Fact]
    public void BuiltInDictionarySpellsNames()
    {
        // The check requires a RalviNor entry with its spaced spelling as an alias, and every
        // entry to carry at least one alias.
        var entries = shared.BuiltInDictionary();
        Assert.Contains(entries, e => e.Term == "RalviNor" && e.Aliases.Contains("Ralvi Nor"));
        Assert.All(entries, e => Assert.NotEmpty(e.Aliases));
    }

    [Fact]
    public void FeatureCatalogueUnlocksWhatTheLicenceGrants()
    {
        // Sorting both sides compares the registry keys with the FeatureId enum as sequences. It
        // fails on any missing, extra or duplicated key.
        var registry = FeatureRegistry.Load(shared);
        Assert.Equal(Enum.GetValues<FeatureId>().Order(), registry.Keys.Order());

        // A fixed clock makes the trial ages below exact.
        var now = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        var app = new AppVersion(1, 1);
        // Three days into the trial grants everything and twenty days grants only the free set, so
        // the trial length lies somewhere from 3 up to 20 days.
        var trial = LicenseStatus.Evaluate(new LicenseRecord { TrialStartedAt = now.AddDays(-3) }, null, null, null, now, false, app, null, registry);
        Assert.Equal(Entitlements.All, trial.Entitlements);

        var ended = LicenseStatus.Evaluate(new LicenseRecord { TrialStartedAt = now.AddDays(-20) }, null, null, null, now, false, app, null, registry);
        Assert.Equal(Entitlements.Free, ended.Entitlements);

        // A token for the medical package alone unlocks its features and none of Pro's.
        var medical = LicenseStatus.LocalTrial(now.AddDays(10), app, now) with { Typ = "full", Upd = "2020-01-01", Pkg = new() { ["medical"] = "2027-01-01" } };
        // The token is type "full", its update date is long past, and its medical package runs
        // until 2027-01-01, after the fixed clock. It yields MedicalFormatting and SecrecyMode but
        // neither legal formatting nor unlimited words.
        var features = Entitlement.Features(medical, app, now, registry);
        Assert.Contains(FeatureId.MedicalFormatting, features);
        Assert.Contains(FeatureId.SecrecyMode, features);
        Assert.DoesNotContain(FeatureId.LegalFormatting, features);
        Assert.DoesNotContain(FeatureId.UnlimitedWords, features);
        // The features derived from the package alone are enough for the medical rules to count as
        // licensed.
        Assert.True(PackageLicense.HasRules("medical", new Entitlements(features)));
    }

    /// <summary>
    /// These values fill the help's placeholders for Windows. The check on chapter paragraphs shows
    /// that no "{{" is left behind.
    /// </summary>
    private static readonly Dictionary<string, string> values = new()
    {
        ["taste"] = "Rechte Strg-Taste", ["einfügen"] = "Strg+V", ["befehlstaste"] = "linke Strg-Taste", ["alles"] = "Strg+A", ["symbol"] = "Symbol",
    };

    [Theory]
    [InlineData("de")]
    [InlineData("en")]
    public void HelpLoadsChaptersToursAndContext(string language)
    {
        var library = new HelpLibrary(shared.HelpDirectory, language, "windows", values);

        Assert.True(library.ForBothPlatforms);
        var ids = library.Chapters.Select(c => c.Id).ToHashSet();
        // Chapters the App and the package table name.
        Assert.Subset(ids, new HashSet<string> { "02-dictation", "09-privacy", "10-troubleshooting", "11-settings", "12-medical", "13-legal", "14-coding" });
        Assert.All(library.Chapters, c => Assert.NotEmpty(c.Title));
        Assert.DoesNotContain(library.Chapters.SelectMany(c => c.Document.Blocks).OfType<ParagraphBlock>(), p => p.Text.Text.Contains("{{"));

        // The general tour's steps must come in exactly this order.
        Assert.Equal(["basic", "cleanup", "list", "handsFree", "command"], library.GeneralTour!.Steps.Select(s => s.Id));
        // With no package passed, only the general tour is visible.
        Assert.Equal(["tour"], library.VisibleTours(new HashSet<string>()).Select(t => t.Id));
        // A package's practice can be a tour id (medical) or a chapter id (coding).
        Assert.Equal("tour-medical", library.PracticeOf("medical"));
        Assert.Equal("14-coding", library.PracticeOf("coding"));
        Assert.All(library.Tours, t => Assert.Contains(t.Content.Chapter!, ids));
        // Splitting on "%d" gives one more piece than there are placeholders, so this demands
        // exactly two per step label.
        Assert.All(library.Tours, t => Assert.Equal(2, t.Content.StepLabel.Split("%d").Length - 1));

        // Every key the App's settings ask for, each pointing at a chapter that exists.
        string[] keys = ["triggerKey", "appLanguage", "clipboard", "audioDevices", "startSound", "language", "cleanup", "packMedical",
            "packLegal", "packCoding", "writingRules", "practiceSoftware", "secrecy", "remote", "terminal", "codingProjects", "history"];
        // The context keys must match this list exactly, with none missing or extra.
        Assert.Equal(keys.Order(), library.Context!.Items.Keys.Order());
        // An item may have no chapter. If it names one, that chapter must exist.
        Assert.All(library.Context.Items.Values, item => Assert.True(item.Chapter is null || ids.Contains(item.Chapter)));
    }

    /// <summary>The practice steps the writing rules can do alone, dictated through the rules-only pipeline.</summary>
    [Theory]
    [InlineData("de", "tour", "list")]
    [InlineData("de", "tour-medical", "medical.dosage")]
    [InlineData("de", "tour-medical", "medical.pressure")]
    [InlineData("de", "tour-medical", "medical.abbrev")]
    [InlineData("de", "tour-medical", "medical.headings")]
    [InlineData("de", "tour-legal", "legal.section")]
    [InlineData("de", "tour-legal", "legal.fileNumber")]
    [InlineData("de", "tour-legal", "legal.amount")]
    [InlineData("de", "tour-legal", "legal.headings")]
    [InlineData("en", "tour", "list")]
    [InlineData("en", "tour-medical", "medical.dosage")]
    [InlineData("en", "tour-medical", "medical.pressure")]
    [InlineData("en", "tour-medical", "medical.abbrev")]
    [InlineData("en", "tour-medical", "medical.headings")]
    [InlineData("en", "tour-legal", "legal.section")]
    [InlineData("en", "tour-legal", "legal.fileNumber")]
    [InlineData("en", "tour-legal", "legal.amount")]
    [InlineData("en", "tour-legal", "legal.headings")]
    public async Task PracticeStepIsDoneByDictatingWhatItSays(string language, string tour, string step)
    {
        // The step's "Say" text is what the user is told to dictate, and it becomes the pipeline
        // input unchanged.
        var content = new HelpLibrary(shared.HelpDirectory, language, "windows", values).Tour(tour)!.Content;
        var say = content.Steps.Single(s => s.Id == step).Say;
        // The rules set holds the tour's package when it has one. The general tour runs with no
        // package rules.
        var rules = content.Package is { } package ? new HashSet<string> { package } : new HashSet<string>();
        var setups = PipelineOptions.LanguageSetup.All(new Dictionary<string, PackLexicon>(), rules, shared.Specialties(), shared.Sections(), EnglishVariant.Us);
        var options = new PipelineOptions
        {
            UseLlm = false, Rules = rules, ByLanguage = setups, RulesLanguage = language, DictationLanguage = language, OutputLanguage = null!,
            Headings = setups[language].Headings, HeadingsNotAfter = setups[language].HeadingsNotAfter,
        };

        // The LLM is off, so the pipeline is built without a cleaner and only the rule stages
        // shape FinalText.
        var result = await new DictationPipeline(null!, shared.Prompts()).CleanupAsync(say, 0, options, language);

        // FinalText is passed as the failure message, so a failing step shows what the rules
        // produced.
        Assert.True(TourCheck.IsSatisfied(step, new DictationEvent(say, result.FinalText, false, false), language), result.FinalText);
    }
}
