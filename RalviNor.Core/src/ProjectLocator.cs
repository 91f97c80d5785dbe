namespace RalviNor.Core;

using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Finds the project folder a window title points to.
/// </summary>
public static partial class ProjectLocator
{
    /// <summary>
    /// The folder to act on, or null when nothing matches. <paramref name="known"/> and
    /// <paramref name="recent"/> are already in order, so the first hit is the nearest one.
    /// </summary>
    public static string? Locate(string title, IEnumerable<string> known, IEnumerable<string> recent, string? home = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var segments = Segments(title);

        // An explicit path inside the title decides alone: it is never second-guessed by a
        // folder that only happens to share its name.
        foreach (var direct in segments.Select(PathIn).OfType<string>())
        {
            if (RepositoryRoot(direct, home) is { } root)
            {
                return root;
            }
        }

        // Otherwise the first known or recent folder whose name is one of the title's segments.
        var names = segments.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the last folder name is compared, so two known repos with the same name resolve to
        // whichever comes first.
        return known.Concat(recent).FirstOrDefault(folder => names.Contains(Path.GetFileName(Normalize(folder))));
    }

    /// <summary>
    /// The segments a title is built of, left to right, each name stripped of the marks programs
    /// put around it.
    /// </summary>
    public static IReadOnlyList<string> Segments(string title) =>
        [.. Regex.Split(title, @"\s+[-—–|]\s+|\s*[—–|]\s*")
            .Select(s => s.Trim().TrimStart('●', '*', '✳', ' ').Trim())
            .Select(s => s.StartsWith("Administrator:", StringComparison.OrdinalIgnoreCase)
                ? s["Administrator:".Length..].Trim() : s)
            .Where(s => s.Length > 0)];

    public static string Normalize(string path)
    {
        try
        {
            path = Path.GetFullPath(path);
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
        catch (PathTooLongException)
        {
        }

        return Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>The repository a folder belongs to, searching upwards, still under the home folder.</summary>
    public static string? RepositoryRoot(string path, string? home = null)
    {
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var at = Normalize(path);
        // The climb stops after 16 levels, at the home folder, or at the drive root, whichever
        // comes first.
        for (var step = 0; step < 16 && at.Length > 0; step++)
        {
            // .git is accepted as a file too, since worktrees and submodules keep a file there
            // instead of a folder.
            if (Directory.Exists(Path.Combine(at, ".git")) || File.Exists(Path.Combine(at, ".git")))
            {
                return at;
            }

            var parent = Path.GetDirectoryName(at);
            // The home folder itself is checked for .git before the climb stops, so a repository
            // at home still counts.
            if (parent is null || string.Equals(at, Normalize(home), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            at = parent;
        }

        return null;
    }

    /// <summary>A path out of one title segment: plain Windows or MSYS form.</summary>
    public static string? PathIn(string segment)
    {
        var win = WindowsPath().Match(segment);
        if (win.Success)
        {
            // The match runs to the end of the segment, so trailing spaces are trimmed off the
            // path.
            return win.Value.TrimEnd();
        }

        var msys = MsysPath().Match(segment);
        // "/c/work/app" becomes "C:\work\app": the drive letter is upper-cased and slashes turn
        // into backslashes.
        return msys.Success ? $"{char.ToUpperInvariant(msys.Groups[1].Value[0])}:{msys.Groups[2].Value.Replace('/', '\\')}".TrimEnd() : null;
    }

    /// <summary>Local folders remembered by VS Code, in stored order.</summary>
    public static IReadOnlyList<string> Workspaces(string storageJson)
    {
        List<string> folders = [];
        foreach (Match match in UriPath().Matches(storageJson))
        {
            var raw = Uri.UnescapeDataString(match.Groups[1].Value);
            // "c:/src/app" becomes "c:\src\app"; any other path gets back the leading slash the
            // pattern consumed.
            var path = raw.Length > 1 && raw[1] == ':' ? raw.Replace('/', '\\') : "/" + raw;
            path = Path.TrimEndingDirectorySeparator(path);
            // Repeats are dropped without case, keeping the first position each folder had.
            if (!folders.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                folders.Add(path);
            }
        }

        return folders;
    }

    /// <summary>
    /// The look-behind stops a match inside a word, so "abc:/x" is not read as drive C.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z])[A-Za-z]:[\\/][^<>""|?*\r\n]*")]
    private static partial Regex WindowsPath();

    [GeneratedRegex(@"^(?:MINGW64|MINGW32|MSYS|UCRT64|CLANG64)?:?\s*/([A-Za-z])(/[^\r\n]+)$")]
    private static partial Regex MsysPath();

    [GeneratedRegex(@"""file:///([^""]+)""")]
    private static partial Regex UriPath();
}
