namespace RalviNor.Core.Net;

/// <summary>
/// Where RalviNor fetches its models from, and how to recognise a complete one.
/// Folder names match the speech package's model folder, so a model installed here
/// is found there without any copying.
/// </summary>
public static class ModelCatalog
{
    /// <summary>
    /// No pinned hashes, so these files are checked only against what the listing states.
    /// </summary>
    public static readonly ModelSpec Parakeet = new(
        "parakeet", "Spracherkennung (Parakeet v3)",
        "example-user/sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8",
        "main",
        new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt" },
        "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8",
        null);

    /// <summary>
    /// An empty folder places the file directly into root beside other models; removal then deletes
    /// only the named file and the root stays.
    /// </summary>
    public static readonly ModelSpec SileroVad = new(
        "silero-vad", "Sprachaktivität (Silero VAD)",
        "ralvinor/silero-vad",
        "main",
        new[] { "silero_vad.onnx" },
        "",
        null);

    /// <summary>The default Lektor model.</summary>
    public static readonly ModelSpec Lektor = new(
        "lektor-4b-2611", "KI-Überarbeitung (RalviNor Lektor)",
        "ralvinor/lektor-4b-2611-gguf",
        "main",
        new[] { "lektor-4b-2611-Q4_K_M.gguf" },
        "",
        new Dictionary<string, string> { ["lektor-4b-2611-Q4_K_M.gguf"] = "30ea6f26c0b5b51d12de766b6d54bc7987ead85e88fa9ccdab2986d066596358" });

    /// <summary>The smaller Lektor model.</summary>
    public static readonly ModelSpec LektorKompakt = new(
        "lektor-kompakt-1.7b-2611", "KI-Überarbeitung (RalviNor Lektor Kompakt)",
        "ralvinor/lektor-kompakt-1.7b-2611-gguf",
        "main",
        new[] { "lektor-kompakt-1.7b-2611-Q4_K_M.gguf" },
        "",
        new Dictionary<string, string> { ["lektor-kompakt-1.7b-2611-Q4_K_M.gguf"] = "1712010f47e13af410abdb67a6fb433461cf2bbad5db17ca517953d6af3e4850" });

    /// <summary>Models that can still be on someone's disk but are no longer
    /// offered. Their ids and folders stay so an existing install is still
    /// recognised and can be removed.
    /// </summary>
    public static readonly ModelSpec Qwen3_4B = new(
        "qwen3-4b", "KI-Überarbeitung (Qwen3 4B)",
        "unsloth/Qwen3-4B-Instruct-2507-GGUF",
        "main",
        new[] { "Qwen3-4B-Instruct-2507-Q4_K_M.gguf" },
        "",
        null);

    /// <summary>
    /// The dotted id becomes the manifest name "qwen3.5-2b.json".
    /// </summary>
    public static readonly ModelSpec Qwen35_2B = new(
        "qwen3.5-2b", "KI-Überarbeitung (Qwen3.5 2B)",
        "unsloth/Qwen3.5-2B-GGUF",
        "main",
        new[] { "Qwen3.5-2B-Q4_K_M.gguf" },
        "",
        null);

    /// <summary>
    /// Kept so existing installs can still be found and removed; removal touches only the file
    /// names listed here.
    /// </summary>
    public static readonly IReadOnlyList<ModelSpec> Retired = new[] { Qwen3_4B, Qwen35_2B };
}
