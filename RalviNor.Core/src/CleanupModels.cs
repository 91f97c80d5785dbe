using System.IO;
using RalviNor.Core.Hardware;
using RalviNor.Core.Net;

namespace RalviNor.Core;

/// <summary>
/// The cleanup models' catalogue data: download specs, file names, notices and history names.
/// </summary>
public static class CleanupModels
{
    public static ModelSpec? Spec(CleanupModel model) => model switch
    {
        CleanupModel.Lektor        => ModelCatalog.Lektor,
        CleanupModel.LektorKompakt => ModelCatalog.LektorKompakt,
        _                          => null,
    };

    /// <summary>Stored file name – the first file of the model's spec.</summary>
    public static string? FileName(CleanupModel model) => Spec(model)?.Files[0];

    /// <summary>What the probe recommends as a (suggestable) model.</summary>
    public static CleanupModel FromTier(TierModel model) => model switch
    {
        TierModel.Lektor        => CleanupModel.Lektor,
        TierModel.LektorKompakt => CleanupModel.LektorKompakt,
        _                       => CleanupModel.Off,
    };

    /// <summary>
    /// The model that Lektor / Lektor Kompakt replaced, with its history name: Lektor replaces Qwen3
    /// 4B, Lektor Kompakt replaces Qwen3.5 2B.
    /// </summary>
    public static (ModelSpec Spec, string Backend)? Predecessor(CleanupModel model) => model switch
    {
        CleanupModel.Lektor        => (ModelCatalog.Qwen3_4B,  nameof(ModelCatalog.Qwen3_4B)),
        CleanupModel.LektorKompakt => (ModelCatalog.Qwen35_2B, nameof(ModelCatalog.Qwen35_2B)),
        _                          => null,
    };

    /// <summary>
    /// Removes the prefix state files in <paramref name="folder"/> that were last written before
    /// <paramref name="loaded"/>. Files that cannot be deleted are skipped. Returns how many were removed.
    /// </summary>
    public static int RemovePrefixStates(string folder, DateTime loaded)
    {
        if (!Directory.Exists(folder)) return 0;
        var removed = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("prefix-*"))
        {
            if (file.LastWriteTimeUtc >= loaded.ToUniversalTime()) continue;
            try { file.Delete(); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>Notice naming the base model and its licence.</summary>
    public static string? Notice(CleanupModel model) => model switch
    {
        CleanupModel.Lektor        => "RalviNor Lektor – auf Qwen3-4B-Instruct-2507 aufgebaut · Apache 2.0",
        CleanupModel.LektorKompakt => "RalviNor Lektor Kompakt – auf Qwen3-1.7B aufgebaut · Apache 2.0",
        _                          => null,
    };

    /// <summary>What the History pane calls the model: Lektor, Lektor Kompakt or a predecessor.</summary>
    public static string HistoryName(string backend) => backend switch
    {
        "Lektor"        => "RalviNor Lektor",
        "LektorKompakt" => "RalviNor Lektor Kompakt",
        "Qwen3_4B"      => "Qwen3 4B",
        "Qwen35_2B"     => "Qwen3.5 2B",
        _               => backend,
    };

    public static CleanupModel Parse(string? name) => name?.ToLowerInvariant() switch
    {
        // the old backend names, lower-cased, still count
        "qwen3_4b"  => CleanupModel.Lektor,
        "qwen35_2b" => CleanupModel.LektorKompakt,
        _ => Enum.TryParse<CleanupModel>(name, true, out var m) && Enum.IsDefined(m) ? m : CleanupModel.Auto,
    };
}
