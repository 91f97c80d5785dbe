using System.Text.Json;

namespace RalviNor.Core;

/// Locates the committed shared/ assets and materialises them for an app.
public sealed class SharedFiles
{
    /// <summary>
    /// The path is made absolute once here, so every derived directory below is rooted even when a
    /// relative path is passed in.
    /// </summary>
    public SharedFiles(string directory) => Directory = Path.GetFullPath(directory);

    public string Directory { get; }
    public string PromptsDirectory => Path.Combine(Directory, "prompts");
    public string PacksDirectory => Path.Combine(Directory, "packs");
    public string EvalDirectory => Path.Combine(Directory, "eval");
    public string HelpDirectory => Path.Combine(Directory, "help");

    /// RALVINOR_SHARED_DIR wins; else walk up from `start` looking for shared/prompts or RalviNor/shared/prompts.
    public static SharedFiles Locate(string? start = null)
    {
        var env = Environment.GetEnvironmentVariable("RALVINOR_SHARED_DIR");
        // An empty variable counts as unset and falls through to the upward search.
        if (env is { Length: > 0 }) return new SharedFiles(env);
        for (var dir = new DirectoryInfo(start ?? AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // Both layouts are tried at each level before moving to the parent, so the nearest
            // match wins.
            foreach (var candidate in new[] { Path.Combine(dir.FullName, "shared"), Path.Combine(dir.FullName, "RalviNor", "shared") })
                if (File.Exists(Path.Combine(candidate, "prompts", "cleanup.md"))) return new SharedFiles(candidate);
        }
        throw new DirectoryNotFoundException("RalviNor/shared not found; set RALVINOR_SHARED_DIR");
    }

    public string Template(string name)
    {
        var path = Path.Combine(PromptsDirectory, name + ".md");
        if (!File.Exists(path)) return "";
        // Line endings are normalised so templates compare and splice the same on every platform.
        return File.ReadAllText(path).ReplaceLineEndings("\n");
    }

    public IReadOnlyDictionary<string, string> Specialties()
    {
        var path = Path.Combine(PromptsDirectory, "specialties.json");
        if (!File.Exists(path)) return new Dictionary<string, string>();
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            // The "comment" key is a note inside the file, not a specialty, so it is dropped.
            map.Remove("comment");
            return map;
        }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    /// The committed Formal/Casual/Very-casual styles; empty when the file is absent.
    public StyleCatalog Styles()
    {
        var path = Path.Combine(PromptsDirectory, "styles.json");
        return File.Exists(path) ? StyleCatalog.Parse(File.ReadAllText(path)) : StyleCatalog.Empty;
    }

    /// Per-engine-token polish section headings (sections.json); empty (no headings) when absent.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Sections()
    {
        var path = Path.Combine(PromptsDirectory, "sections.json");
        return File.Exists(path) ? SectionHeadings.Parse(File.ReadAllText(path)) : new Dictionary<string, IReadOnlyList<string>>();
    }

    /// The cleanup and command templates bundled into a PromptBuilder.
    public PromptBuilder Prompts() => new(Template("cleanup"), Template("command"));

    private sealed record BuiltInEntry(string Term, List<string> Aliases);

    /// The committed shared/dictionary.json seed lexicon. Aliases are passed through verbatim; missing
    /// or unreadable → empty. Entries without a term are skipped.
    public IReadOnlyList<DictionaryEntry> BuiltInDictionary()
    {
        var path = Path.Combine(Directory, "dictionary.json");
        if (!File.Exists(path)) return Array.Empty<DictionaryEntry>();
        try
        {
            var json = File.ReadAllText(path);
            // Case-insensitive matching lets the JSON use "term"/"aliases" against the record's
            // Term/Aliases.
            var entries = JsonSerializer.Deserialize<List<BuiltInEntry>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<BuiltInEntry>();
            // An entry with a null aliases array gets an empty list, so consumers never see null
            // aliases.
            return entries.Where(e => !string.IsNullOrWhiteSpace(e.Term)).Select(e => new DictionaryEntry(e.Term, e.Aliases ?? new List<string>())).ToList();
        }
        catch (JsonException) { return Array.Empty<DictionaryEntry>(); }
    }
}
