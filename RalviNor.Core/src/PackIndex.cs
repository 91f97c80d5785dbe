using System.Text.Json.Serialization;

namespace RalviNor.Core;

/// <summary>
/// The catalog listing: which term packs are on offer. It is read from a signed
/// document by <see cref="SignedPackFile.Index"/>.
/// </summary>
public sealed record PackIndex(
    [property: JsonPropertyName("format")] int Format,
    [property: JsonPropertyName("packs")] IReadOnlyList<PackIndex.Item> Packs)
{
    /// <summary>
    /// One line of the <see cref="PackIndex"/>: a pack's id, package, display names,
    /// version, language and number of terms.
    /// </summary>
    public sealed record Item(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("package")] string Package,
        [property: JsonPropertyName("name")] IReadOnlyDictionary<string, string> Name,
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("language")] string Language,
        [property: JsonPropertyName("terms")] int Terms);
}
