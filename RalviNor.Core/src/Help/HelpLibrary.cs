using System.Text.Json;

namespace RalviNor.Core.Help;

/// <summary>
/// Everything the help folder holds for one language: Help chapters, the tours and the
/// context catalogue.
/// </summary>
public sealed class HelpLibrary
{
    /// <summary>The id of the general tour. The other tours are the files named <c>tour-*.json</c>.</summary>
    public const string TourId = "tour";

    public string Language { get; }

    /// <summary>Help chapters, read from the <c>*.md</c> files in name order.</summary>
    public IReadOnlyList<HelpChapter> Chapters { get; }

    /// <summary>Every tour that is present, the general one first and the others after it
    /// by name.</summary>
    public IReadOnlyList<HelpTour> Tours { get; }

    public ContextHelp? Context { get; }

    /// <summary>Where the screenshots named in the topics sit on disk.</summary>
    public string ImagesDirectory { get; }

    /// <summary>Whether any chapter has parts that depend on the platform, so that switching
    /// between platforms makes a difference.</summary>
    public bool ForBothPlatforms { get; }

    /// <summary>
    /// Chapters and context are reduced to this platform when the library is built; another
    /// platform needs a new library.
    /// </summary>
    public HelpLibrary(string directory, string language, string platform = "windows",
        IReadOnlyDictionary<string, string>? values = null)
    {
        Language = language;
        ImagesDirectory = Path.Combine(directory, "images");

        var folder = Path.Combine(directory, language);
        var exists = Directory.Exists(folder);

        // A missing language folder gives no chapters, no tours and no context rather than an
        // error. Ordinal ordering keeps the chapter order the same on every culture.
        var sources = !exists ? Array.Empty<(string Name, string Text)>()
            : Directory.GetFiles(folder, "*.md").OrderBy(p => p, StringComparer.Ordinal)
                .Select(path => (Name: Path.GetFileNameWithoutExtension(path), Text: File.ReadAllText(path)))
                .ToArray();

        // The platform decides which parts of each chapter are kept.
        Chapters = sources.Select(s => new HelpChapter(s.Name, HelpDocument.Parse(s.Text, platform, values))).ToArray();
        // Tested on the raw text, since the parsed chapters already have the other platform's
        // parts removed.
        ForBothPlatforms = sources.Any(s => s.Text.Contains("{{", StringComparison.Ordinal)
            || s.Text.Contains("```windows", StringComparison.Ordinal));

        // The general tour sorts under an empty key, which orders before every "tour-" id. Other
        // json files in the folder, such as context.json, are never taken as tours.
        Tours = !exists ? Array.Empty<HelpTour>() : Directory
            .GetFiles(folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Where(id => id == TourId || id.StartsWith("tour-", StringComparison.Ordinal))
            .OrderBy(id => id == TourId ? "" : id, StringComparer.Ordinal)
            .Select(id =>
            {
                // A tour file that fails to parse is dropped, so one broken tour does not stop the
                // rest from loading.
                var content = Read<TourContent>(Path.Combine(folder, id + ".json"), values);
                return content is null ? null : new HelpTour(id, content);
            })
            .OfType<HelpTour>()
            .ToArray();

        // Null when the folder or context.json is missing, or when the file is not valid JSON.
        var raw = exists ? Read<ContextHelp>(Path.Combine(folder, "context.json"), values) : null;
        Context = raw is null ? null : raw with
        {
            // Reduced here too, so a reader of the library sees the text the program showed.
            Items = raw.Items.ToDictionary(p => p.Key, p => p.Value.ForPlatform(platform))
        };
    }

    /// <summary>The general tour's steps — <c>null</c> when the library has no general tour.</summary>
    public TourContent? GeneralTour => Tour(TourId)?.Content;

    /// <summary>
    /// Ids come from file names, so at most one chapter matches.
    /// </summary>
    public HelpChapter? Chapter(string id) => Chapters.FirstOrDefault(c => c.Id == id);

    public HelpTour? Tour(string id) => Tours.FirstOrDefault(t => t.Id == id);

    /// <summary>The chapters that belong to no package, and the ones whose package is on.</summary>
    public IEnumerable<HelpChapter> VisibleChapters(IReadOnlySet<string> packagesOn) =>
        Chapters.Where(c => c.Package is null || packagesOn.Contains(c.Package));

    /// <summary>The tours that belong to no package, and the ones whose package is on.</summary>
    public IEnumerable<HelpTour> VisibleTours(IReadOnlySet<string> packagesOn) =>
        Tours.Where(t => t.Content.Package is null || packagesOn.Contains(t.Content.Package));

    /// <summary>The package's own guide when it has one, the chapter otherwise.</summary>
    public string PracticeOf(string package) =>
        Tours.FirstOrDefault(t => t.Content.Package == package)?.Id ?? ChapterOf(package);

    /// <summary>The chapter that goes with a package.</summary>
    public static string? ChapterOf(string package) =>
        HelpChapter.Packages.FirstOrDefault(p => p.Value == package).Key;

    /// <summary>A missing or unreadable file gives <c>null</c>.</summary>
    private static T? Read<T>(string path, IReadOnlyDictionary<string, string>? values) where T : class
    {
        if (!File.Exists(path)) return null;

        // Encoded for JSON, so an inserted value cannot break the file it is inserted into.
        var inserted = values?.ToDictionary(p => p.Key, p => JsonEncodedText.Encode(p.Value).ToString());
        try
        {
            // Values are put into the raw text before parsing, so they can fill any string in the
            // file.
            return JsonSerializer.Deserialize<T>(HelpDocument.Replace(File.ReadAllText(path), inserted), json);
        }
        catch (JsonException)
        {
            // Only JSON errors are swallowed; a read failure still propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Web defaults: camelCase property names, matched without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
}
