using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

public class CoreFormattingTests
{
    [Fact]
    public void EmailLayoutBreaksParagraphsAtSentences()
    {
        // "3." is an ordinal, not a sentence end, so the thanks sentence stays whole.
        var mail = EmailLayout.Format(
            "Hallo Max, vielen Dank für deine Nachricht vom 3. Mai. Die Unterlagen schicke ich dir morgen. "
            + "Ich freue mich auf unser Treffen. Liebe Grüße, Anna", "de");

        Assert.Equal("Hallo Max,\n\nvielen Dank für deine Nachricht vom 3. Mai.\n\nDie Unterlagen schicke ich dir morgen."
            + "\n\nIch freue mich auf unser Treffen.\n\nLiebe Grüße\nAnna", mail);
    }

    [Theory]
    // An invented greeting goes; the name stays only when it was spoken.
    [InlineData("Hallo Max, die Unterlagen kommen morgen.", "max die unterlagen kommen morgen",
        "Max,\n\ndie Unterlagen kommen morgen.")]
    [InlineData("Hallo Max, die Unterlagen kommen morgen.", "die unterlagen kommen morgen",
        "Die Unterlagen kommen morgen.")]
    // Every word of a name must have been spoken.
    [InlineData("Die Unterlagen kommen morgen. Viele Grüße, Anna Berg", "die unterlagen kommen morgen anna",
        "Die Unterlagen kommen morgen.")]
    [InlineData("Die Unterlagen kommen morgen. Viele Grüße, Anna Berg", "die unterlagen kommen morgen anna berg",
        "Die Unterlagen kommen morgen.\n\nAnna Berg")]
    public void InventedGreetingAndClosingKeepOnlySpokenNames(string output, string source, string expected)
        => Assert.Equal(expected, EmailLayout.RemoveInvented(output, source));

    [Theory]
    // Figures dictated digit by digit and written as one figure are neither added nor dropped.
    [InlineData("Patient aus Zimmer vier zwei, Blutdruck 120 zu 80.", "Patient aus Zimmer 42, Blutdruck 120/80.", "", "")]
    [InlineData("Rückruf unter null eins sieben eins zwei drei.", "Rückruf unter 0171 23.", "", "")]
    // One written figure serves one dictated run only.
    [InlineData("Zimmer vier zwei und Zimmer vier zwei.", "Zimmer 42 und Zimmer 43.", "43", "2 4")]
    public void SpokenDigitsInMedicalTextMatchTheirWrittenFigure(string source, string output, string added, string dropped)
    {
        Assert.Equal(added, string.Join(' ', SpecialtyFormatting.AddedDetails(output, source)));
        Assert.Equal(dropped, string.Join(' ', SpecialtyFormatting.DroppedDetails(output, source)));
    }

    [Fact]
    public void SectionNamesComeFromTheDialectKeyThenTheLanguageKey()
    {
        var table = SectionHeadings.Parse("""
            {"medical": ["Befund", 2, "Anamnese"], "medical.en-GB": ["Findings"], "medical.en": ["findings", "History"],
             "notAfter": ["nach"], "notAfter.en": ["after"]}
            """);

        var names = SectionHeadings.Names(["medical"], table, "en", EnglishVariant.Uk);
        var parts = SectionHeadings.Split("Pain since Monday. History colon none. Findings colon normal.", names,
            SectionHeadings.NotAfter(table, "en", EnglishVariant.Uk), "en");

        Assert.Equal(["Findings", "History"], names);
        Assert.Equal(["Befund", "Anamnese"], SectionHeadings.Names(["medical"], table));
        Assert.Equal(["after"], SectionHeadings.NotAfter(table, "en", EnglishVariant.Us));
        Assert.Equal([new SectionHeadings.Part(null, "Pain since Monday."), new SectionHeadings.Part("History", "none."),
            new SectionHeadings.Part("Findings", "normal.")], parts);
    }
}
