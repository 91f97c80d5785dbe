using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviNor.Core.License;

/// <summary>One catalogue entry: the packages that unlock a feature, when it was introduced, and in which wave.</summary>
public sealed record Feature(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("packages")] IReadOnlyList<string> Packages,
    [property: JsonPropertyName("introduced")] string? Introduced,
    [property: JsonPropertyName("major")] int Major,
    [property: JsonPropertyName("wave")] int? Wave = null);

/// <summary>
/// The shipped part of the feature-grant registry. The registry's grants never
/// leave the machine; what ships is this catalogue — which token field (package cutoff) unlocks a
/// feature, when it was introduced, and in which wave — while everything that changes over time
/// (a forced package update, an upgrade moment, a price change) stays on the server and travels in
/// the token.
///
/// The file lives in the shared <see cref="SharedFiles.Settings"/> folder, next to Core and legacy.
/// Without it the feature master unlocks nothing: every surface builds its own known feature set
/// from <see cref="Load"/>, so an unknown id would have no gated surface to unlock.
/// </summary>
public static class FeatureRegistry
{
    /// <summary>"LogExport" -> <see cref="FeatureId.LogExport"/>. Null for an id this build's
    /// feature enum does not know.</summary>
    public static FeatureId? Id(string name) =>
        name.Length > 0 && Enum.TryParse(char.ToUpperInvariant(name[0]) + name[1..], out FeatureId id) ? id : null;

    /// <summary>
    /// Shape of features.json; a missing array deserialises to null, which Parse treats as empty.
    /// </summary>
    public sealed record File(
        [property: JsonPropertyName("features")] IReadOnlyList<Feature> Features,
        [property: JsonPropertyName("upgradeMoments")] IReadOnlyList<Moment> UpgradeMoments);

    public sealed record Moment(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("target")] IReadOnlyList<string> Target,
        [property: JsonPropertyName("frequency")] string Frequency,
        [property: JsonPropertyName("active")] bool Active);

    /// <summary>
    /// Never throws on bad JSON: malformed input yields an empty registry, which locks every
    /// feature. Ids this build does not know are dropped, and a repeated id keeps its last entry.
    /// </summary>
    public static IReadOnlyDictionary<FeatureId, Feature> Parse(string json)
    {
        var registry = new Dictionary<FeatureId, Feature>();
        File? file;
        // Only JsonException is caught; other failures propagate to the caller.
        try { file = JsonSerializer.Deserialize<File>(json); }
        catch (JsonException) { return registry; }
        foreach (var feature in file?.Features ?? [])
            if (Id(feature.Id) is { } id) registry[id] = feature;
        return registry;
    }

    /// <summary>
    /// A missing or unreadable file gives an empty registry rather than an exception, so every
    /// gated feature stays locked.
    /// </summary>
    public static IReadOnlyDictionary<FeatureId, Feature> Load(SharedFiles shared)
    {
        var path = Path.Combine(shared.Directory, "features.json");
        try { return System.IO.File.Exists(path) ? Parse(System.IO.File.ReadAllText(path)) : new Dictionary<FeatureId, Feature>(); }
        catch (IOException) { return new Dictionary<FeatureId, Feature>(); }
    }
}
