using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalviNor.Core.License;

namespace RalviNor.Core;

/// <summary>
/// The release notes as the changelog and the update feed carry them: one section per version,
/// opened by a line <c>## 1.2.0</c> or <c>## 1.2.0 (2026-05-04)</c>, newest first. Text before the
/// first section is not part of any version. A text for several languages holds one part per
/// language, each opened by a line <c>&lt;!-- lang: en --&gt;</c>.
/// </summary>
public static partial class ReleaseNotes
{
    public sealed record Section(string Version, DateOnly? Date, string Body);

    /// <summary>
    /// The version without this machine's build number: "1.0.0-beta.12.253" becomes
    /// "1.0.0-beta.12", the same cut <see cref="AppVersion.Display"/> shows as "(Build 253)".
    /// Build metadata after a plus sign is dropped too.
    /// </summary>
    public static string Base(string version)
    {
        version = version.Split('+')[0];
        var separator = version.IndexOf('-');
        var fourthPart = version.LastIndexOf('.');
        return separator > 0 && fourthPart > separator
               && int.TryParse(version[(fourthPart + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out _)
            ? version[..fourthPart]
            : version;
    }

    /// <summary>
    /// The part of the notes in the given language. Notes without language marks are the same in
    /// every language; a language that has no part gets the first one.
    /// </summary>
    public static string ForLanguage(string notes, string language)
    {
        var marks = LanguageMark().Matches(notes);
        if (marks.Count == 0) return notes;

        var chosen = marks.FirstOrDefault(m => string.Equals(m.Groups[1].Value, language, StringComparison.OrdinalIgnoreCase))
                     ?? marks[0];
        var start = chosen.Index + chosen.Length;
        var next = marks.FirstOrDefault(m => m.Index > chosen.Index);
        return notes[start..(next?.Index ?? notes.Length)].Trim('\r', '\n');
    }

    /// <summary>The sections in the order the text holds them, each body trimmed.</summary>
    public static IReadOnlyList<Section> Parse(string notes)
    {
        var sections = new List<Section>();
        string? version = null;
        DateOnly? date = null;
        var body = new StringBuilder();

        void Close()
        {
            if (version is not null) sections.Add(new Section(version, date, body.ToString().Trim('\r', '\n')));
            body.Clear();
        }

        foreach (var line in notes.ReplaceLineEndings("\n").Split('\n'))
        {
            var heading = VersionHeading().Match(line);
            if (heading.Success)
            {
                Close();
                version = heading.Groups["version"].Value;
                date = DateOnly.TryParseExact(heading.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day) ? day : null;
                continue;
            }
            // Lines before the first version heading belong to no section.
            if (version is not null) body.Append(line).Append('\n');
        }
        Close();
        return sections;
    }

    /// <summary>
    /// The sections after the installed version up to and including the target. Without an
    /// installed version only the target's own section counts.
    /// </summary>
    public static IReadOnlyList<Section> Between(IReadOnlyList<Section> sections, string? installed, string target)
    {
        // The sections name versions without a build number, so only the two bounds are cut.
        var (from, to) = (installed is null ? null : Base(installed), Base(target));
        return sections
            .Where(s => Compare(s.Version, to) <= 0 && (from is null ? Compare(s.Version, to) == 0 : Compare(s.Version, from) > 0))
            .ToList();
    }

    /// <summary>The sections as one text, each under a heading with its version and date.</summary>
    public static string Markdown(IReadOnlyList<Section> sections, bool english)
    {
        var culture = CultureInfo.GetCultureInfo(english ? "en-US" : "de-DE");
        var format = english ? "MMMM d, yyyy" : "d. MMMM yyyy";
        return string.Join("\n\n", sections.Select(s =>
            $"## Version {s.Version}" + (s.Date is { } date ? $" ({date.ToString(format, culture)})" : "")
            + (s.Body.Length > 0 ? "\n\n" + s.Body : "")));
    }

    /// <summary>
    /// Orders two versions as SemVer does: numbers first, then a pre-release before its release,
    /// pre-release parts numerically where both are numbers.
    /// </summary>
    private static int Compare(string a, string b)
    {
        var (numbersA, numbersB) = (AppVersion.Parse(a) ?? default, AppVersion.Parse(b) ?? default);
        var byNumbers = (numbersA.Major, numbersA.Minor, numbersA.Patch).CompareTo((numbersB.Major, numbersB.Minor, numbersB.Patch));
        if (byNumbers != 0) return byNumbers;

        var (preA, preB) = (PreRelease(a), PreRelease(b));
        if (preA is null || preB is null) return (preA is null ? 1 : 0) - (preB is null ? 1 : 0);
        var (partsA, partsB) = (preA.Split('.'), preB.Split('.'));
        for (var i = 0; i < Math.Min(partsA.Length, partsB.Length); i++)
        {
            var order = int.TryParse(partsA[i], out var x) && int.TryParse(partsB[i], out var y)
                ? x.CompareTo(y)
                : string.CompareOrdinal(partsA[i], partsB[i]);
            if (order != 0) return order;
        }
        return partsA.Length.CompareTo(partsB.Length);
    }

    private static string? PreRelease(string version)
        => version.IndexOf('-') is var dash and >= 0 ? version[(dash + 1)..] : null;

    [GeneratedRegex(@"^##\s+\[?v?(?<version>\d+(?:\.\d+){0,2}(?:-[0-9A-Za-z.]+)?)\]?(?:\s*(?:[-–—]\s*|\()(?<date>\d{4}-\d{2}-\d{2})\)?)?\s*$")]
    private static partial Regex VersionHeading();

    [GeneratedRegex(@"^<!--\s*lang:\s*([A-Za-z-]+)\s*-->[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex LanguageMark();
}
