using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Builds a repository vocabulary: the distinctive identifiers and file names a
/// developer dictates. They are written as words — `AudioSpectrogram.swift` becomes
/// "audio spectrogram punkt swift" — because that is how they are said, and the
/// dot is covered two ways (`punkt` and `dot`).
/// </summary>
/// <remarks>
/// Only identifiers of at least two words are contributed. A one-word name is as
/// likely to be plain prose as an identifier. Going without git, the tree is walked
/// up to a bounded number of files, and ignored folders are pruned rather than
/// filtered after the fact. At most <see cref="TermLimit"/> terms are returned.
/// </remarks>
public static class RepoScanner
{
    /// <summary>
    /// Caps the vocabulary after ranking, so the lowest-scoring terms are the ones dropped.
    /// </summary>
    public const int TermLimit = 5000;
    private const int maxFiles = 20000;
    /// <summary>
    /// A file larger than this contributes only its path; its declarations are not scanned.
    /// </summary>
    private const int maxFileBytes = 524288;
    /// <summary>
    /// Checked before each read, so the last file read may carry the total past this limit.
    /// </summary>
    private const int maxTotalBytes = 62914560;

    // Dependency, build and tool folders: pruned when walking the tree and
    // filtered out of git's listing.
    private static readonly HashSet<string> skippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "build", "dist", "out", ".build", "DerivedData", "Pods",
        "Carthage", "vendor", ".venv", "venv", "__pycache__", "target", ".next", ".nuxt",
        ".svelte-kit", ".turbo", ".cache", "coverage",
        ".idea", ".gradle",
    };

    // These are build folders rather than repository state, so they are skipped
    // only where there is no git to say whether their contents are ignored.
    private static readonly HashSet<string> skippedWithoutGit = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", ".vs",
    };

    public static readonly HashSet<string> CodeExtensions = new()
    {
        // Source files whose declarations are scanned; other files contribute
        // their names alone.
        "swift", "m", "h", "ts", "tsx", "js", "jsx", "mjs", "cjs", "py", "go", "rs",
        "java", "kt", "kts", "cs", "rb", "php", "c", "cc", "cpp", "hpp", "scala", "dart",
        "vue", "svelte", "astro", "ex", "exs", "lua", "sql", "sh", "zsh", "ps1", "fs", "vb",
    };

    /// <summary>
    /// Modifiers vary between languages (`public class Foo`, `@MainActor actor Bar`,
    /// `async fn baz`); only the kind keyword anchors a declaration.
    /// </summary>
    private static readonly Regex declaration = new(@"\b(?:class|struct|enum|protocol|actor|interface|type|typealias|trait|record|func|function|def|fn|fun|const|let|var|val)\s+([A-Za-z_][A-Za-z0-9_]{3,})", RegexOptions.CultureInvariant);

    /// <summary>
    /// Files is the number of paths listed, not the number whose contents were read.
    /// </summary>
    public sealed record Result(IReadOnlyList<WordPackEntry> Entries, int Files);

    public static Result Scan(string root)
    {
        var files = ListFiles(root);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Path components weigh 2 and declarations 1, so a name seen in both the tree and the
        // source outranks one seen only in the source.
        void Count(string name, int weight)
        {
            counts[name] = counts.GetValueOrDefault(name) + weight;
        }

        var totalBytes = 0L;
        foreach (var file in files)
        {
            // Both separators are split because git lists paths with '/' while the directory walk
            // uses the platform separator.
            var components = file.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            // Components also cover folder names (`AudioSpectrogram/`).
            foreach (var component in components)
            {
                var stem = WithoutExtension(component);
                if (IdentifierWords.Split(stem).Count >= 2) Count(stem, 2);
            }
            // The file name is also counted whole, so it can be dictated with its extension.
            if (components.Length > 0 && Extension(components[^1]).Length > 0)
            {
                var stem = WithoutExtension(components[^1]);
                // The whole file name is only counted when its stem has at least two words, so
                // `main.swift` adds nothing.
                if (IdentifierWords.Split(stem).Count >= 2) Count(components[^1], 2);
            }
            var extension = components.Length > 0 ? Extension(components[^1]).ToLowerInvariant() : "";
            // Name-only files are still counted above; this only skips reading their contents.
            if (!CodeExtensions.Contains(extension) || totalBytes >= maxTotalBytes) continue;
            var path = Path.Combine(root, file);
            try
            {
                var bytes = new FileInfo(path).Length;
                // The size check comes before the read, and only files actually read add to the
                // running total.
                if (bytes > maxFileBytes) continue;
                var body = File.ReadAllText(path, Encoding.UTF8);
                totalBytes += bytes;
                foreach (Match match in declaration.Matches(body))
                {
                    var found = match.Groups[1].Value;
                    if (IdentifierWords.Split(found).Count >= 2) Count(found, 1);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        // Ties are broken by ordinal key, so the same repository always yields the same list and
        // the same cut at TermLimit.
        var entries = counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
            .Take(TermLimit)
            .Select(c =>
            {
                var extension = Extension(c.Key);
                var aliases = new List<string>();
                // Names without an extension get at most one alias from IdentifierWords; names
                // with one always get both the `punkt` and `dot` spoken forms.
                if (extension.Length == 0)
                {
                    var alias = IdentifierWords.Alias(c.Key);
                    if (alias is not null) aliases.Add(alias);
                }
                else
                {
                    var stem = string.Join(' ', IdentifierWords.Split(WithoutExtension(c.Key)));
                    // For example, `AudioSpectrogram.swift` yields "audio spectrogram punkt swift"
                    // and "audio spectrogram dot swift".
                    aliases = [stem + " punkt " + extension, stem + " dot " + extension];
                }
                return new WordPackEntry(c.Key, aliases.Count == 0 ? null : aliases);
            }).ToList();
        return new Result(entries, files.Count);
    }

    private static string Extension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot, as in `.gitignore`, is treated as part of the name, not as an extension.
        return dot <= 0 ? "" : name[(dot + 1)..];
    }

    private static string WithoutExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot <= 0 ? name : name[..dot];
    }

    public static IReadOnlyList<string> ListFiles(string root)
    {
        // A repository is enumerated with git when it has some: everything git
        // tracks or could track, and nothing it ignores. Walking the tree
        // directly means following gitignore by hand and, without it, knowing that
        // `bin` and `obj` are build output.
        bool hasGit = Directory.Exists(Path.Combine(root, ".git")) || File.Exists(Path.Combine(root, ".git"));
        // A null listing from git, whether it is missing, failed or timed out, falls through to
        // walking the tree.
        if (hasGit && GitFiles(root) is { } tracked)
            return tracked.Take(maxFiles).ToList();
        var results = new List<string>();
        var stack = new Stack<string>([root]);
        while (stack.Count > 0 && results.Count < maxFiles)
        {
            var directory = stack.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                {
                    // Dot-entries are skipped here even though git would list tracked dotfiles, so
                    // the two paths can differ.
                    if (entry.Name.StartsWith('.') || entry.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                    if (entry is DirectoryInfo subdirectory)
                    {
                        if (!skippedFolders.Contains(entry.Name)
                            && !skippedWithoutGit.Contains(entry.Name)
                            && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        {
                            stack.Push(subdirectory.FullName);
                        }
                    }
                    else
                    {
                        results.Add(Path.GetRelativePath(root, entry.FullName));
                        // The break leaves the remaining entries of this folder unread, and the
                        // loop condition stops any further folders.
                        if (results.Count >= maxFiles) break;
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return results;
    }

    // A process may be started with a stripped PATH, so a bare `git` cannot
    // always be resolved even where git is installed. The default install location
    // is checked as well as PATH.
    static string? FindGit()
    {
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd"));
        foreach (var directory in directories)
        {
            try
            {
                // Quotes are trimmed because Windows PATH entries may be quoted; a malformed entry
                // throws ArgumentException and is skipped.
                var candidate = Path.Combine(directory.Trim('"'), OperatingSystem.IsWindows() ? "git.exe" : "git");
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// Resolved once, when the type is initialised; a git installed later is not seen until
    /// restart.
    /// </summary>
    public static readonly string? GitPath = FindGit();

    static IReadOnlyList<string>? GitFiles(string root)
    {
        if (GitPath is null) return null;
        var info = new ProcessStartInfo(GitPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        // `-co --exclude-standard` lists tracked and untracked files while leaving out gitignored
        // ones; `-z` NUL-separates paths so names containing spaces or newlines survive.
        foreach (var argument in new[] { "-C", root, "ls-files", "-z", "-co", "--exclude-standard" })
            info.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(info);
            if (process is null) return null;
            // Stderr is drained rather than read: leaving it unread can fill the
            // pipe and stall git partway through listing a large tree.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            // Stdout is read while waiting, because git blocks once the pipe fills and would
            // otherwise never exit; the wait still ends after 30 seconds.
            var reading = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(30_000)) { process.Kill(); return null; }
            var output = reading.Result;
            // A failed exit means git did not produce a reliable listing, and the
            // caller falls back to walking the tree rather than trusting partial output.
            if (process.ExitCode != 0) return null;
            return output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .Where(path => !path.Split('/').Any(skippedFolders.Contains)).ToList();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}
