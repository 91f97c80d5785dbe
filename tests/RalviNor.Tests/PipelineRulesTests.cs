using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

/// <summary>
/// The rule passes of the cleanup pipeline, run as the program runs them while
/// no language model is loaded: DictationPipeline without an engine.
/// </summary>
public class PipelineRulesTests
{
    private static readonly DictationPipeline rulesOnly = new(cleaner: null!, prompts: new PromptBuilder("", ""));

    /// <summary>Options as AppState.Options builds them: no translation, automatic language.</summary>
    private static PipelineOptions Options() => new() { OutputLanguage = null!, DictationLanguage = null! };

    private static async Task<DictationResult> Cleanup(string raw, PipelineOptions options) =>
        await rulesOnly.CleanupAsync(raw, 0, options);

    [Fact]
    public async Task FillersLeaveTheTranscript()
    {
        var result = await Cleanup("Äh, ich komme, ähm, morgen um zehn.", Options());
        Assert.Equal("Ich komme morgen um zehn.", result.FinalText);
    }

    [Fact]
    public async Task SpokenEmailAddressIsWritten()
    {
        var result = await Cleanup("Schreib bitte an max punkt muster at firma punkt de und warte auf die Antwort.", Options());
        Assert.Equal("Schreib bitte an max.muster@firma.de und warte auf die Antwort.", result.FinalText);
    }

    [Fact]
    public async Task SpokenQuotesBecomeQuotationMarks()
    {
        var result = await Cleanup("Er sagte Anführungszeichen ich komme morgen Anführungszeichen und ging.", Options());
        Assert.Equal("Er sagte „ich komme morgen“ und ging.", result.FinalText);
    }

    [Fact]
    public async Task SpokenEnumerationBecomesNumberedList()
    {
        var result = await Cleanup("Wir brauchen erstens Milch, zweitens Eier und drittens Brot.", Options());
        Assert.Equal("Wir brauchen:\n1. Milch\n2. Eier\n3. Brot.", result.FinalText);
    }

    [Fact]
    public async Task SnippetTriggerInsertsItsText()
    {
        var options = Options() with { Snippets = [new Snippet("meine Adresse", "Musterweg 1\n12345 Musterstadt")] };
        var result = await Cleanup("Meine Adresse.", options);
        Assert.Equal("Musterweg 1\n12345 Musterstadt", result.FinalText);
        Assert.True(result.SnippetUsed);
    }

    [Fact]
    public async Task DictionaryAliasIsRewritten()
    {
        var options = Options() with { Dictionary = [new DictionaryEntry("Kubernetes", ["kuber netties"])] };
        var result = await Cleanup("Wir nutzen kuber netties im ganzen Team.", options);
        Assert.Equal("Wir nutzen Kubernetes im ganzen Team.", result.FinalText);
        Assert.Equal(1, result.DictionaryHits);
    }

    [Fact]
    public async Task SpokenSubjectHeadsTheMail()
    {
        var options = Options() with { EmailLayout = true };
        var result = await Cleanup("Betreff Termin am Montag. Hallo Max, wir verschieben den Termin auf Dienstag. Viele Grüße Anna", options);
        Assert.StartsWith("Termin am Montag\n\nHallo Max,", result.FinalText);
    }

    [Fact]
    public async Task SpokenDigitsInMedicalText()
    {
        var options = Options() with { Rules = new HashSet<string> { "medical" } };
        var result = await Cleanup("Der Patient erhält zwei Komma fünf Milligramm Ramipril am Morgen.", options);
        Assert.Equal("Der Patient erhält 2,5 mg Ramipril am Morgen.", result.FinalText);
    }
}
