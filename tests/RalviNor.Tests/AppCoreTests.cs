using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

/// <summary>The Core parts the App's paste and release-notes paths rest on.</summary>
public class AppCoreTests
{
    private static DictationResult Letter()
    {
        var document = new FormattedText(
            new FormattedText.Heading("Befund & Plan"),
            new FormattedText.Paragraph("Patient klagt über „Schmerzen“.\nKontrolle in {2} Wochen."));
        return new DictationResult { RawText = "befund", FinalText = document.Plain(), Document = document };
    }

    [Fact]
    public void RichFormatPutsHeadingsIntoHtmlAndRtf()
    {
        var text = InsertionText.From(Letter(), OutputFormat.Rich, remote: false, "com.microsoft.Word");

        Assert.Equal("Befund & Plan:\nPatient klagt über „Schmerzen“.\nKontrolle in {2} Wochen.", text.Plain);
        Assert.Equal("<h2>Befund &amp; Plan</h2><p>Patient klagt &#252;ber „Schmerzen“.<br>Kontrolle in {2} Wochen.</p>", text.Html);
        Assert.Equal(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fswiss Calibri;}}\f0\fs22 {\b\fs28 Befund & Plan}\par "
                     + @"Patient klagt \u252?ber \u8222?Schmerzen\u8220?.\line Kontrolle in \{2\} Wochen.}", text.Rtf);
        Assert.All(text.Rtf!, c => Assert.True(c < 128));
    }

    [Theory]
    [InlineData(OutputFormat.PlainUppercase, false, "BEFUND & PLAN:\n")]
    [InlineData(OutputFormat.Plain, false, "Befund & Plan:\n")]
    [InlineData(OutputFormat.Rich, true, "Befund & Plan:\n")]
    public void OtherFormatsAndRemoteClientsGetPlainTextOnly(OutputFormat format, bool remote, string start)
    {
        var text = InsertionText.From(Letter(), format, remote, null);

        Assert.StartsWith(start, text.Plain);
        Assert.Null(text.Html);
        Assert.Null(text.Rtf);
    }

    [Fact]
    public void StraightQuotesAndTheSpaceAfterASentenceReachEveryForm()
    {
        var text = InsertionText.From(Letter(), OutputFormat.Rich, remote: false, null).WithStraightQuotes().WithSpaceAfterSentence();

        Assert.EndsWith("über \"Schmerzen\".\nKontrolle in {2} Wochen. ", text.Plain);
        Assert.EndsWith("&#252;ber &quot;Schmerzen&quot;.<br>Kontrolle in {2} Wochen. </p>", text.Html);
        Assert.EndsWith(@"\u252?ber ""Schmerzen"".\line Kontrolle in \{2\} Wochen. }", text.Rtf);
        // No sentence end, no space; a text ending in a space keeps it single.
        Assert.Equal("Hallo Welt", new InsertionText("Hallo Welt", null, null).WithSpaceAfterSentence().Plain);
        Assert.Equal("Gut. ", new InsertionText("Gut. ", null, null).WithSpaceAfterSentence().Plain);
    }

    private const string Notes = """
        <!-- lang: de -->
        # Neuerungen in RalviNor

        ## 1.1.0 (2026-05-04)
        - Notizen
        ## 1.0.0
        - Erste Version
        ## 1.0.0-beta.12
        - Beta
        <!-- lang: en -->
        ## 1.1.0 (2026-05-04)
        - Notes
        """;

    [Fact]
    public void ReleaseNotesAfterAnUpdateShowTheNewVersionsInTheirLanguage()
    {
        var sections = ReleaseNotes.Between(ReleaseNotes.Parse(ReleaseNotes.ForLanguage(Notes, "de")), "1.0.0-beta.12.253", "1.1.0");

        Assert.Equal("## Version 1.1.0 (4. Mai 2026)\n\n- Notizen\n\n## Version 1.0.0\n\n- Erste Version",
            ReleaseNotes.Markdown(sections, english: false));
        Assert.Equal("## Version 1.1.0 (May 4, 2026)\n\n- Notes",
            ReleaseNotes.Markdown(ReleaseNotes.Parse(ReleaseNotes.ForLanguage(Notes, "en")), english: true));
    }

    [Theory]
    // Without an installed version only the target's own notes; the build number is no part of a version.
    [InlineData(null, "1.0.0-beta.12.253", "1.0.0-beta.12")]
    [InlineData("1.0.0", "1.1.0.7", "1.1.0")]
    // A release comes after its pre-releases.
    [InlineData("1.0.0-beta.11.90", "1.0.0", "1.0.0,1.0.0-beta.12")]
    [InlineData("1.1.0", "1.1.0", "")]
    public void BetweenTakesTheVersionsAfterTheInstalledUpToTheTarget(string? installed, string target, string expected)
    {
        var sections = ReleaseNotes.Between(ReleaseNotes.Parse(ReleaseNotes.ForLanguage(Notes, "de")), installed, target);

        Assert.Equal(expected, string.Join(",", sections.Select(s => s.Version)));
    }
}
