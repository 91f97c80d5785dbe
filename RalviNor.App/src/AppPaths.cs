using System;
using System.IO;

namespace RalviNor.App;

/// <summary>Every RalviNor data path in one place.</summary>
internal static class AppPaths
{
    /// <summary>
    /// Data must stay declared before Models, because static initializers run in textual order and
    /// Models reads Data. ResolveData also sets IsDevelopmentBuild, so giving that property an
    /// initializer would reset it to false.
    /// </summary>
    public static string Data { get; } = ResolveData();
    /// <summary>
    /// An empty RALVINOR_MODELS_DIR counts as unset. This override is independent of
    /// RALVINOR_DATA_DIR, so models can live outside Data.
    /// </summary>
    public static string Models { get; } =
        Environment.GetEnvironmentVariable("RALVINOR_MODELS_DIR") is { Length: > 0 } m
            ? m : Path.Combine(Data, "models");
    /// <summary>
    /// Paths are only combined here and never created on disk.
    /// </summary>
    public static string PrefixCache    => Path.Combine(Data, "cache", "prefixes");
    public static string Logs           => Path.Combine(Data, "logs");
    public static string Settings       => Path.Combine(Data, "settings.json");
    public static string History        => Path.Combine(Data, "history.json");
    public static string Notes          => Path.Combine(Data, "notes.json");
    public static string Projects       => Path.Combine(Data, "projects");
    public static string Packs          => Path.Combine(Data, "packs");
    public static bool IsDevelopmentBuild { get; private set; }

    private static string ResolveData()
    {
        // RALVINOR_DATA_DIR wins.
        if (Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR") is { Length: > 0 } over)
            return over;
        // Development layout: ../ralvinor-data next to the source tree.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory);
             dir?.Parent is not null; dir = dir.Parent)
        {
            // The root is never tested, so dir.Parent below is always non-null.
            if (File.Exists(Path.Combine(dir.FullName, "RalviNor.slnx"))
                && Directory.Exists(Path.Combine(dir.FullName, "RalviNor.Core")))
            {
                IsDevelopmentBuild = true;
                return Path.Combine(dir.Parent.FullName, "ralvinor-data");
            }
        }
        // Installed: %LOCALAPPDATA%\RalviNor.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalviNor");
    }
}
