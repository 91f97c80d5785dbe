using System.Text.Json;

namespace RalviNor.Core;

/// <summary>
/// A term pack: the terms of one area in one language, with the spoken phrases
/// that stand for them. Its JSON (Web defaults, camelCase) is the payload of a
/// signed pack file and of the bundled files in shared/packs.
/// </summary>
public sealed record WordPack(
    string Id,
    string Package,
    IReadOnlyDictionary<string, string> Name,
    int Version,
    string Language,
    IReadOnlyList<WordPackEntry> Entries,
    IReadOnlyDictionary<string, string>? Description)
{
    /// <summary>Web defaults: camelCase names, case-insensitive matching, as in <see cref="SignedPackFile"/>.</summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    /// <summary>The title in the given language, else the English one, else the id.</summary>
    public string DisplayName(string language)
        => Name.GetValueOrDefault(language) ?? Name.GetValueOrDefault("en") ?? Id;

    /// <summary>
    /// The bundled packs of a folder, one <c>*.json</c> file each, ordered by id. A missing
    /// folder gives none; an unreadable or malformed file is skipped.
    /// </summary>
    public static IReadOnlyList<WordPack> LoadDirectory(string directory)
    {
        var packs = new List<WordPack>();
        if (!System.IO.Directory.Exists(directory)) return packs;
        foreach (var file in System.IO.Directory.GetFiles(directory, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<WordPack>(File.ReadAllText(file), json) is { Entries: not null } pack)
                    packs.Add(pack);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return [.. packs.OrderBy(p => p.Id, StringComparer.Ordinal)];
    }
}

/// <summary>One term of a pack and the spoken phrases rewritten to it; null when it has none.</summary>
public sealed record WordPackEntry(string Term, IReadOnlyList<string>? Aliases);
