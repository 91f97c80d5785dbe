using System.Text.Json;

namespace RalviNor.Core;

/// <summary>
/// The model's "how to format" description of each category, read from a JSON catalog.
///
/// The catalog is keyed by category, not by app. A level with no entry falls back to the
/// "other" category, then to "Clear and natural."
/// </summary>
public sealed class StyleCatalog
{
    public sealed record Category
    {
        public IReadOnlyDictionary<string, string> Label { get; init; } = new Dictionary<string, string>();
        public IReadOnlyList<string> BundleIds { get; init; } = Array.Empty<string>();
        public IReadOnlyDictionary<string, string> Styles { get; init; } = new Dictionary<string, string>();
        public string Default { get; init; } = "";

        public IReadOnlyList<string> BrowserBundleIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> WindowTitlePatterns { get; init; } = Array.Empty<string>();

        public string? Layout { get; init; }

        public IReadOnlyList<string> EditorBundleIds { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> TerminalBundleIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> AgentTitlePatterns { get; init; } = Array.Empty<string>();
        public string? Package { get; init; }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? LevelLabels { get; init; }

        public string Output { get; init; } = "plain";
    }

    public enum CodingTool { Editor, Terminal }

    private sealed record CatalogFile(
        Dictionary<string, Category> Categories,
        IReadOnlyList<string>? RemoteClients);

    public IReadOnlyDictionary<string, Category> Categories { get; }
    public IReadOnlyList<string> RemoteClients { get; }

    public StyleCatalog(
        IReadOnlyDictionary<string, Category> categories,
        IReadOnlyList<string>? remoteClients = null)
    {
        Categories = categories;
        RemoteClients = remoteClients ?? Array.Empty<string>();
    }

    public static readonly StyleCatalog Empty =
        new(new Dictionary<string, Category>(), Array.Empty<string>());

    /// <summary>Lenient: an unreadable file yields the empty catalog.</summary>
    public static StyleCatalog Parse(string json)
    {
        try
        {
            // Web defaults make property names case-insensitive and camelCase, so "bundleIds" in
            // the JSON fills BundleIds.
            var file = JsonSerializer.Deserialize<CatalogFile>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A literal "null" document deserializes to null rather than throwing, hence the
            // separate check; so does a missing categories property.
            return file is null ? Empty : new StyleCatalog(file.Categories ?? [], file.RemoteClients);
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    public const string FallbackCategory = "other";

    /// <summary>The category a bundle id triggers, <c>other</c> for an unknown one.</summary>
    public string CategoryFor(string? bundleId)
    {
        if (bundleId is null) return FallbackCategory;

        // Dictionary order decides which category wins when a bundle id sits in several
        // categories' lists; FirstOrDefault on a missing match yields a default pair whose Key is
        // null, so the ?? maps it to "other".
        return Categories.FirstOrDefault(c => c.Value.BundleIds.Contains(bundleId)).Key
            ?? FallbackCategory;
    }

    /// <summary>
    /// The category for a <b>window</b>, not an app. Only when the app itself has no
    /// category is the window title looked at: a window belongs to a category when its
    /// bundle id is one of that category's browsers <i>and</i> its title carries one of
    /// the category's patterns.
    /// </summary>
    public string CategoryFor(string? bundleId, string? windowTitle)
    {
        var category = CategoryFor(bundleId);
        // Only an app with no category of its own, or no id at all, goes on to the title check; a
        // known app keeps its category whatever its window shows.
        if (category != FallbackCategory || bundleId is null) return category;
        if (windowTitle?.ToLowerInvariant() is not { } title) return category;

        // Both title and patterns are lowered before an ordinal Contains, so matching ignores
        // case; a browser whose title matches no pattern stays "other".
        return Categories.FirstOrDefault(c =>
            (c.Value.BrowserBundleIds ?? Array.Empty<string>()).Contains(bundleId)
            && (c.Value.WindowTitlePatterns ?? Array.Empty<string>()).Any(p =>
                title.Contains(p.ToLowerInvariant(), StringComparison.Ordinal))).Key ?? category;
    }

    /// <summary>Whether the app is a browser some category names. Only those may have their window looked at.</summary>
    public bool NeedsWindowTitle(string? bundleId)
        => bundleId is not null
            && Categories.Values.Any(c => (c.BrowserBundleIds ?? Array.Empty<string>()).Contains(bundleId));

    /// <summary>Every browser app that any category names.</summary>
    public IReadOnlySet<string> BrowserBundleIds
        => Categories.Values
            .SelectMany(c => c.BrowserBundleIds ?? Array.Empty<string>())
            .ToHashSet();

    /// <summary>
    /// The coding tool this app is, as the catalog's terminal and editor lists determine it.
    /// A terminal entry wins over an editor entry.
    /// </summary>
    public CodingTool? CodingToolFor(string? bundleId)
    {
        if (bundleId is null) return null;
        // Terminal is tested first, so an id listed as both terminal and editor reports Terminal.
        if (Categories.Values.Any(c => (c.TerminalBundleIds ?? Array.Empty<string>()).Contains(bundleId)))
            return CodingTool.Terminal;
        if (Categories.Values.Any(c => (c.EditorBundleIds ?? Array.Empty<string>()).Contains(bundleId)))
            return CodingTool.Editor;
        return null;
    }

    /// <summary>Whether a window title carries any category's agent pattern.</summary>
    public bool ShowsAgent(string? windowTitle)
    {
        if (windowTitle?.ToLowerInvariant() is not { } title) return false;
        return Categories.Values.Any(c =>
            (c.AgentTitlePatterns ?? Array.Empty<string>()).Any(p =>
                title.Contains(p.ToLowerInvariant(), StringComparison.Ordinal)));
    }

    public StyleLevel DefaultLevel(string category)
        => StyleLevels.FromKey(Categories.GetValueOrDefault(category)?.Default) ?? StyleLevel.Casual;

    /// <summary>The style instruction for a category and level, with its fallbacks.</summary>
    public string Instruction(string category, StyleLevel level, bool layout = false)
    {
        var key = StyleLevels.Key(level);
        // The style falls back per level: a category missing only "formal" still uses its own
        // other levels, and takes "formal" from "other".
        var instruction = Categories.GetValueOrDefault(category)?.Styles.GetValueOrDefault(key)
                          ?? Categories.GetValueOrDefault(FallbackCategory)?.Styles.GetValueOrDefault(key)
                          ?? "Clear and natural.";

        // VeryCasual never gets the layout text appended, even when the category has one.
        if (!layout || level == StyleLevel.VeryCasual) return instruction;
        // Instruction and layout are joined by one space, e.g. "Be brief." and "Use bullets."
        // become "Be brief. Use bullets."
        return Categories.GetValueOrDefault(category)?.Layout is { } layoutInstruction
            ? instruction + " " + layoutInstruction
            : instruction;
    }

    public bool HasLayout(string category)
        => Categories.GetValueOrDefault(category)?.Layout is not null;

    public OutputFormat OutputFormat(string category)
        => Categories.GetValueOrDefault(category)?.Output switch
        {
            "rich" => RalviNor.Core.OutputFormat.Rich,
            "plainUppercase" => RalviNor.Core.OutputFormat.PlainUppercase,
            _ => RalviNor.Core.OutputFormat.Plain,
        };

    /// <summary>
    /// What the window shows, in the given language. A language without its own label
    /// falls back to <see cref="PromptLabel"/>.
    /// </summary>
    public string DisplayLabel(string category, string language)
        => Categories.GetValueOrDefault(category)?.Label.GetValueOrDefault(language)
           ?? PromptLabel(category);

    /// <summary>The English wording sent to the model, else the category key itself.</summary>
    public string PromptLabel(string category)
        => Categories.GetValueOrDefault(category)?.Label.GetValueOrDefault("en") ?? category;

    public IReadOnlyList<string> SortedCategoryKeys =>
        Categories.Keys
            .OrderBy(k =>
            {
                var i = Array.IndexOf(order, k);
                // Keys not in the order list sort after it at 99; OrderBy is stable, so those keep
                // dictionary order among themselves.
                return i < 0 ? 99 : i;
            })
            .ToArray();

    public IReadOnlyList<string> VisibleCategoryKeys(IReadOnlySet<string> packagesOn) =>
        SortedCategoryKeys
            .Where(key => Categories[key].Package is not { } p || packagesOn.Contains(p))
            .ToArray();

    /// <summary>A level's button label: a category override first, else the universal one.</summary>
    public string LevelLabel(StyleLevel level, string category, string language)
    {
        var key = StyleLevels.Key(level);
        return Categories.GetValueOrDefault(category)?.LevelLabels?.GetValueOrDefault(key)
            ?.GetValueOrDefault(language)
            ?? StyleLevels.Label(level, language);
    }

    /// <summary>
    /// Fixes the display order of known categories; keys must match the catalog's category keys
    /// exactly.
    /// </summary>
    private static readonly string[] order =
    {
        "email", "chat", "code", "document", "medical", "legal", "other",
    };

    /// <summary>
    /// The category that produces this text: the inserted app's own binding when there
    /// is one and it is visible, a vertical when the app is a remote client and exactly
    /// one vertical is on, else the outer category.
    /// </summary>
    public string Resolve(
        string? bundleId, string category,
        IReadOnlyDictionary<string, string> assigned,
        IReadOnlySet<string> packagesOn)
    {
        var visible = VisibleCategoryKeys(packagesOn).ToHashSet();
        // An assignment pointing at a hidden or deleted category is ignored rather than returned.
        if (bundleId is not null && assigned.TryGetValue(bundleId, out var bound) && visible.Contains(bound))
            return bound;
        // With both "medical" and "legal" on, a remote client cannot pick one, so the outer
        // category is used.
        var verticals = new[] { "medical", "legal" }.Where(packagesOn.Contains).ToArray();
        if (IsRemoteClient(bundleId) && verticals.Length == 1) return verticals[0];
        return category;
    }

    /// <summary>Whether the app is one of the catalog's remote clients.</summary>
    public bool IsRemoteClient(string? bundleId)
        => bundleId is not null && RemoteClients.Contains(bundleId);
}
