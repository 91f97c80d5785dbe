namespace RalviNor.App;

/// <summary>A few lines, so the next problem can be diagnosed.</summary>
internal static class Log
{
    /// <summary>So a report of text not coming out can finish with one switch instead of log-archaeology;
    /// only in a development build or with a separate data folder.</summary>
    public static bool IncludeText { get; } = Environment.GetEnvironmentVariable("RALVINOR_LOG_TEXT") == "1"
        && (AppPaths.IsDevelopmentBuild || Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR") is { Length: > 0 });
    public static string? FilePath { get; } = Path.Combine(AppPaths.Logs, "prototype.log");
    private static readonly Lock gate = new();

    /// <summary>
    /// Each part becomes an indented line with the kind padded to six characters; continuation
    /// lines of the text are indented to line up. Without IncludeText the result is empty, so
    /// callers can always append it.
    /// </summary>
    public static string Dictated(params (string Kind, string Text)[] parts) => IncludeText
        ? string.Concat(parts.Select(p => $"\n    {p.Kind + ":",-6} {p.Text.Replace("\n", "\n           ")}"))
        : "";

    public static void Write(string message)
    {
        // The lock keeps lines from parallel writers from interleaving within the file.
        using var _ = gate.EnterScope();
        // The folder is created on every write so a deleted log folder comes back; I/O errors are
        // swallowed because logging must never break the app.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
