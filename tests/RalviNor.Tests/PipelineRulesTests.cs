/*
 * Checks the cleanup rule passes two ways: whole dictations through a DictationPipeline built with
 * no cleanup engine, and single TextTransforms and EmailSubject functions on short inputs. The
 * whole-dictation facts turn one option on at a time (snippets, dictionary, email layout, the
 * medical rule set) and compare the final text. The theories pair cases that must be rewritten
 * with near misses that must be left exactly as they are, such as words that look like fillers,
 * the word quote used as a noun, or ordinals that open no list.
 */
using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

/// <summary>
/// The rule passes of the cleanup pipeline, run as the program runs them while
/// no language model is loaded: DictationPipeline without an engine.
/// </summary>
public class PipelineRulesTests
{
    /// <summary>
    /// The cleaner is null, so these tests need CleanupAsync to reach its final text through the
    /// rule passes alone; one shared instance serves every test.
    /// </summary>
    private static readonly DictationPipeline rulesOnly = new(cleaner: null!, prompts: new PromptBuilder("", ""));

    /// <summary>Options as AppState.Options builds them: no translation, automatic language.</summary>
    private static PipelineOptions Options() => new() { OutputLanguage = null!, DictationLanguage = null! };

    private static async Task<DictationResult> Cleanup(string raw, PipelineOptions options) =>
        await rulesOnly.CleanupAsync(raw, 0, options);

    [Fact]
    public async Task FillersLeaveTheTranscript()
    {
        // Fillers go together with their commas, and the sentence that now begins with "ich" is
        // capitalised.
        var result = await Cleanup("Äh, ich komme, ähm, morgen um zehn.", Options());
        Assert.Equal("Ich komme morgen um zehn.", result.FinalText);
    }

    [Fact]
    public async Task SpokenEmailAddressIsWritten()
    {
        // Spoken "punkt" and "at" become the address characters, and the address is written in
        // lower case.
        var result = await Cleanup("Schreib bitte an max punkt muster at firma punkt de und warte auf die Antwort.", Options());
        Assert.Equal("Schreib bitte an max.muster@firma.de und warte auf die Antwort.", result.FinalText);
    }

    [Fact]
    public async Task SpokenQuotesBecomeQuotationMarks()
    {
        var result = await Cleanup("Er sagte Anführungszeichen ich komme morgen Anführungszeichen und ging.", Options());
        // A German dictation gets German quotation marks, opening low and closing high.
        Assert.Equal("Er sagte „ich komme morgen“ und ging.", result.FinalText);
    }

    [Fact]
    public async Task SpokenEnumerationBecomesNumberedList()
    {
        // The spoken ordinals become a list with a colon after the lead-in, one item per line, and
        // the sentence's final period stays on the last item.
        var result = await Cleanup("Wir brauchen erstens Milch, zweitens Eier und drittens Brot.", Options());
        Assert.Equal("Wir brauchen:\n1. Milch\n2. Eier\n3. Brot.", result.FinalText);
    }

    [Fact]
    public async Task SnippetTriggerInsertsItsText()
    {
        var options = Options() with { Snippets = [new Snippet("meine Adresse", "Musterweg 1\n12345 Musterstadt")] };
        // The trigger matches despite different case and a trailing period, and the whole output
        // is the snippet's text.
        var result = await Cleanup("Meine Adresse.", options);
        Assert.Equal("Musterweg 1\n12345 Musterstadt", result.FinalText);
        Assert.True(result.SnippetUsed);
    }

    [Fact]
    public async Task DictionaryAliasIsRewritten()
    {
        var options = Options() with { Dictionary = [new DictionaryEntry("Kubernetes", ["kuber netties"])] };
        // A multi-word alias is replaced by the entry's spelling, and the replacement is counted.
        var result = await Cleanup("Wir nutzen kuber netties im ganzen Team.", options);
        Assert.Equal("Wir nutzen Kubernetes im ganzen Team.", result.FinalText);
        Assert.Equal(1, result.DictionaryHits);
    }

    [Fact]
    public async Task SpokenSubjectHeadsTheMail()
    {
        var options = Options() with { EmailLayout = true };
        // With EmailLayout the words after "Betreff" up to the first sentence end become the first
        // line, followed by a blank line and the body.
        var result = await Cleanup("Betreff Termin am Montag. Hallo Max, wir verschieben den Termin auf Dienstag. Viele Grüße Anna", options);
        Assert.StartsWith("Termin am Montag\n\nHallo Max,", result.FinalText);
    }

    [Fact]
    public async Task SpokenDigitsInMedicalText()
    {
        // The medical rule set writes spoken numbers as digits with a decimal comma and
        // abbreviates the unit.
        var options = Options() with { Rules = new HashSet<string> { "medical" } };
        var result = await Cleanup("Der Patient erhält zwei Komma fünf Milligramm Ramipril am Morgen.", options);
        Assert.Equal("Der Patient erhält 2,5 mg Ramipril am Morgen.", result.FinalText);
    }

    /// <summary>
    /// Fillers take an adjacent comma or ellipsis with them; a sentence-opening filler leaves the
    /// next word capitalised. Look-alikes stay: "Uh-oh" is one word, and upper-case "ER" is kept
    /// while lower-case "er" goes. The language code selects the filler list.
    /// </summary>
    [Theory]
    [InlineData("Wir treffen uns um zehn, ähm, am Bahnhof.", "de", "Wir treffen uns um zehn am Bahnhof.")]
    [InlineData("We meet, um, at ten.", "en", "We meet at ten.")]
    [InlineData("Gut. Äh, wir gehen.", "de", "Gut. Wir gehen.")]
    [InlineData("Das war's, äh.", "de", "Das war's.")]
    [InlineData("Er kommt, ähm... später", "de", "Er kommt später")]
    [InlineData("Uh-oh, that broke.", "en", "Uh-oh, that broke.")]
    [InlineData("She went to the ER, er, yesterday.", "en", "She went to the ER yesterday.")]
    public void FillersGoWithTheirCommasAndLeaveWords(string text, string language, string expected) =>
        Assert.Equal(expected, TextTransforms.RemoveFillers(text, language));

    /// <summary>
    /// An address needs a domain with a top level after "at"; "at home" has no dot and is
    /// untouched. Names in any case are lower-cased, and "Klammeraffe" also counts as the at sign.
    /// </summary>
    [Theory]
    [InlineData("Schick es an anna at firma punkt de.", "Schick es an anna@firma.de.")]
    [InlineData("mail john underscore doe at example dot co dot uk today", "mail john_doe@example.co.uk today")]
    [InlineData("Max Punkt Muster Klammeraffe Firma Punkt de", "max.muster@firma.de")]
    [InlineData("Wir treffen uns at home.", "Wir treffen uns at home.")]
    public void SpokenAddressesNeedADomainWithATopLevel(string text, string expected) =>
        Assert.Equal(expected, TextTransforms.EmailAddresses(text));

    /// <summary>
    /// Given the model's text and the raw dictation, the address the model spaced and capitalised
    /// is put back in the form written from the raw words, while the rest of the model's text
    /// stays.
    /// </summary>
    [Fact]
    public void AddressTheModelRespacedIsRestored() =>
        Assert.Equal("Schreib an max.muster@firma.de bitte.",
            TextTransforms.RestoreEmailAddresses("Schreib an Max. Muster@Firma.de bitte.", "schreib an max.muster@firma.de bitte"));

    /// <summary>
    /// Quotation marks appear only when an opening and a closing phrase are both spoken; "Zitat
    /// Ende" and "unquote" close. A lone "Zitat", or "quote" used twice as a noun, is left as text.
    /// </summary>
    [Theory]
    [InlineData("He said quote see you unquote and left.", "He said “see you” and left.")]
    [InlineData("Sie sagte Zitat morgen Zitat Ende.", "Sie sagte „morgen“.")]
    [InlineData("Das Zitat ist schön.", "Das Zitat ist schön.")]
    [InlineData("Send a quote for the job and a quote for the roof.", "Send a quote for the job and a quote for the roof.")]
    public void QuotesNeedBothMarks(string text, string expected) =>
        Assert.Equal(expected, TextTransforms.SpokenQuotes(text));

    /// <summary>
    /// A list needs both a first and a second item; a lone "Erstens" or "Zweitens", or ordinals
    /// used as adjectives, stay prose, while "First, … Second, …" becomes a numbered list with each
    /// item capitalised.
    /// </summary>
    [Theory]
    [InlineData("Zweitens hat er recht.", "Zweitens hat er recht.")]
    [InlineData("Erstens kommt er morgen.", "Erstens kommt er morgen.")]
    [InlineData("The first step is hard, the second is easy.", "The first step is hard, the second is easy.")]
    [InlineData("First, we plan. Second, we build.", "1. We plan.\n2. We build.")]
    public void EnumerationNeedsItsFirstBeats(string text, string expected) =>
        Assert.Equal(expected, TextTransforms.FormatEnumerations(text));

    /// <summary>
    /// A trigger inside a longer dictation does not fire.
    /// </summary>
    [Fact]
    public void SnippetFiresOnlyAsTheWholeDictation() =>
        Assert.False(TextTransforms.ExpandSnippets("Das ist meine Adresse hier", [new Snippet("meine Adresse", "Musterweg 1")]).Fired);

    /// <summary>
    /// An entry with no aliases still fixes the case of its own term; the longer alias "visual
    /// studio code" wins over "visual studio", giving two replacements, and text already spelled
    /// right counts none.
    /// </summary>
    [Fact]
    public void DictionaryRespellsTermsAndPrefersLongerAliases()
    {
        DictionaryEntry[] entries = [new("Kubernetes"), new("Visual Studio", ["visual studio"]), new("VS Code", ["visual studio code"])];
        Assert.Equal(("Kubernetes in VS Code", 2), TextTransforms.ApplyDictionaryCounting("kubernetes in visual studio code", entries));
        Assert.Equal(("Kubernetes läuft", 0), TextTransforms.ApplyDictionaryCounting("Kubernetes läuft", entries));
    }

    /// <summary>
    /// Differences only in case or punctuation count as no change; each change counts its longer
    /// side, so "b" replaced by "x y z" counts 3 and two one-word swaps count 2.
    /// </summary>
    [Theory]
    [InlineData("Hallo Welt.", "hallo Welt", 0)]
    [InlineData("Wir gehen heute ins Kino", "Wir gehen morgen ins Theater", 2)]
    [InlineData("a b c", "a x y z c", 3)]
    public void ChangedWordsCountTheLongerSideOfEachChange(string inserted, string current, int expected) =>
        Assert.Equal(expected, TextTransforms.ChangedWordCount(inserted, current));

    /// <summary>
    /// Split returns null when no subject is spoken; "Betreffend" and "Subject to" do not count.
    /// The subject runs to the first sentence end, skipping the period of "Dr.", keeps a question
    /// mark, and an empty body comes back as an empty string.
    /// </summary>
    [Theory]
    [InlineData("Betreffend deiner Frage, ja.", null, null)]
    [InlineData("Betreff Termin bei Dr. Müller. Hallo Max", "Termin bei Dr. Müller", "Hallo Max")]
    [InlineData("Betreff: Kommst du? Hallo Max", "Kommst du?", "Hallo Max")]
    [InlineData("Betreff Angebot", "Angebot", "")]
    [InlineData("Subject to approval, we agree.", null, null)]
    public void SubjectRunsToTheFirstSentenceEnd(string raw, string? subject, string? body) =>
        Assert.Equal(subject is null ? null : (subject, body!), EmailSubject.Split(raw));
}
