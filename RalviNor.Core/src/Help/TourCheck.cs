/*
 * Decides whether a finished dictation fulfils a tour step by matching its trimmed final text
 * against fixed phrases chosen by the step id. Empty text never passes, and a dictation that was a
 * command passes only the "command" step. With language "en", medical and legal steps go to the
 * English wording; with any other language they fall through to the German phrases. A set of
 * lowercased letter-only words backs the filler and correction checks.
 */
using System.Text.RegularExpressions;

namespace RalviNor.Core.Help;

/// <summary>
/// Decides whether a dictation has done what a step of the tour asked for.
/// </summary>
public static class TourCheck
{
    /// <summary>Whether step <paramref name="step"/> has been done, for a tour that asked for
    /// <paramref name="language"/> to be the dictation language. The language picks the filler
    /// words of the cleanup step and the wording of the medical and legal steps.</summary>
    public static bool IsSatisfied(string step, DictationEvent dictation, string language)
    {
        var text = dictation.FinalText.Trim();
        // Whitespace-only text fails every step, including "command".
        if (text.Length == 0) return false;

        // Runs of letters only, so "Äh," gives "äh" and digits and punctuation drop out;
        // lowercasing lets "Um" match the filler "um".
        var words = Rx.Get(@"\p{L}+", RegexOptions.CultureInvariant)
            .Matches(text.ToLowerInvariant()).Select(m => m.Value).ToHashSet();
        var command = dictation.WasCommand;

        // The guarded discard arm must stay above the German medical and legal arms, because a
        // switch takes its first match. For example, "medical.dosage" with "en" needs only "50
        // mg", while with "de" it also needs "1-0-1". The cleanup step wants a 6 and no 5, so "6
        // Kopien" passes and "5, nein 6" fails.
        return step switch
        {
            "basic" => !command,

            "cleanup" => !command && text.Contains('6') && !text.Contains('5')
                && !words.Overlaps(language == "de" ? new[] { "äh", "ähm", "öhm" } : ["um", "uh", "erm"]),

            "list" => !command && text.Contains("1.") && text.Contains("2."),

            "handsFree" => dictation.WasHandsFree && !command,

            "command" => command,

            _ when language == "en" && (step.StartsWith("medical.", StringComparison.Ordinal)
                || step.StartsWith("legal.", StringComparison.Ordinal)) => !command && EnglishPackageStep(step, text, words),

            "medical.dosage" => !command && text.Contains("50 mg") && text.Contains("1-0-1"),

            "medical.pressure" => !command && text.Contains("140/90 mmHg"),

            "medical.abbrev" => !command && text.Contains("Z. n.") && text.Contains("V. a."),

            "medical.correction" => !command && text.Contains("10 mg") && !text.Contains('5') && !words.Contains("nein"),

            "medical.headings" => !command && text.Contains("Befund:") && text.Contains("Procedere:"),

            "legal.section" => !command && text.Contains("§ 823 Abs. 1 BGB"),

            "legal.fileNumber" => !command && text.Contains("Az. 1 BvR 12/24"),

            "legal.amount" => !command && text.Contains("12.500 Euro") && text.Contains("19 %"),

            "legal.correction" => !command && text.Contains("12. November") && !text.Contains("10.") && !words.Contains("nein"),

            "legal.headings" => !command && text.Contains("Sachverhalt:") && text.Contains("Ergebnis:"),

            _ => false
        };
    }

    /// <summary>The English wording of the medical and legal steps.</summary>
    private static bool EnglishPackageStep(string step, string text, HashSet<string> words) => step switch
    {
        "medical.dosage" => text.Contains("50 mg"),

        "medical.pressure" => text.Contains("140/90 mmHg"),

        "medical.abbrev" => (text.Contains("100 mcg") || text.Contains("100 micrograms")) && text.Contains("PRN"),

        "medical.correction" => text.Contains("10 mg") && !text.Contains('5') && !words.Contains("sorry"),

        "medical.headings" => text.Contains("Findings:") && text.Contains("Plan:"),

        "legal.section" => text.Contains("42 U.S.C. § 1983") || text.Contains("[2024] UKSC 12"),

        "legal.fileNumber" => text.Contains("October 13") || text.Contains("13 October"),

        "legal.amount" => (text.Contains("$12,500") || text.Contains("£10,000")) && text.Contains("8%"),

        "legal.correction" => (text.Contains("November 12") || text.Contains("12 November")) && !text.Contains("10") && !words.Contains("sorry"),

        "legal.headings" => text.Contains("Facts:") && text.Contains("Conclusion:"),

        _ => false
    };
}
