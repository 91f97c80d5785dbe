/*
 * Keeps coding projects in memory, mirrored to one folder per project under a single directory,
 * and runs a background repository scan per project. The constructor loads each folder with a
 * readable project.json plus its dictionary and snippets. Vocabularies are loaded lazily by
 * Vocabulary or replaced when a scan finishes. One lock guards every list and map, and Changed is
 * raised after the lock is left. Register starts a scan for a project without LastScan, and Rescan
 * and Finish pair up through the scans map so a project never has two scans running.
 */
namespace RalviNor.Core;

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

/// <summary>
/// Keeps coding projects on disk: one folder per project id, holding a project.json, a
/// vocabulary.json of { term, aliases } entries, a dictionary.json and a snippets.json.
/// </summary>
public sealed class ProjectStore
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading, so the files hold
    /// keys such as "term" and "aliases".
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    private readonly string directory;
    private readonly Lock gate = new();
    /// <summary>
    /// Kept sorted by name, case-insensitively in the current culture; readers get a copy taken
    /// under the lock, never this list.
    /// </summary>
    private readonly List<CodingProject> projects = [];
    /// <summary>
    /// An entry exists from the moment Rescan creates the task until Finish removes it, which is
    /// what IsScanning and Idle report on.
    /// </summary>
    private readonly Dictionary<string, Task> scans = [];
    /// <summary>
    /// Filled lazily by Vocabulary or by a finished scan; the constructor does not read
    /// vocabulary.json.
    /// </summary>
    private readonly Dictionary<string, PackLexicon> vocabularies = [];
    private readonly Dictionary<string, IReadOnlyList<DictionaryEntry>> dictionaries = [];
    private readonly Dictionary<string, IReadOnlyList<Snippet>> snippetLists = [];

    public ProjectStore(string directory)
    {
        this.directory = directory;
        // A missing directory just leaves the store empty; Write creates folders on the first
        // save.
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var folder in Directory.GetDirectories(directory))
        {
            var project = Read<CodingProject>(Path.Combine(folder, "project.json"));
            // Folders whose project.json is missing, unreadable or malformed are skipped entirely,
            // including their dictionary and snippets.
            if (project is null)
            {
                continue;
            }

            projects.Add(project);
            // A stored entry with no aliases gets an empty list, so DictionaryEntry never carries
            // null aliases.
            dictionaries[project.Id] = Read<List<DictionaryFile>>(Path.Combine(folder, "dictionary.json"))?
                .Select(e => new DictionaryEntry(e.Term, e.Aliases ?? []))
                .ToList() ?? [];
            snippetLists[project.Id] = Read<List<Snippet>>(Path.Combine(folder, "snippets.json")) ?? [];
        }

        Sort();
    }

    /// <summary>Fired on the thread that changed, never under the lock.</summary>
    public event Action? Changed;
    public Action<string>? Log { get; set; }

    public IReadOnlyList<CodingProject> Projects
    {
        get
        {
            lock (gate) return [.. projects];
        }
    }

    public bool IsScanning(string id)
    {
        lock (gate) return scans.ContainsKey(id);
    }

    public CodingProject? Project(string id)
    {
        lock (gate) return projects.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Registers a folder. Manual registration wins over a title detection of the same repo.</summary>
    public CodingProject Register(string root, bool manually = false)
    {
        // Normalizing first means spellings of one folder that differ only by a trailing separator
        // or relative form reach IdFor as the same string.
        var path = ProjectLocator.Normalize(root);
        var id = CodingProject.IdFor(path);
        CodingProject result;
        lock (gate)
        {
            var at = projects.FindIndex(p => p.Id == id);
            if (at >= 0)
            {
                // An existing project is rewritten only to upgrade it to manual; otherwise it is
                // returned unchanged, without a scan or a Changed event.
                if (manually && !projects[at].AddedManually)
                {
                    projects[at] = projects[at] with { AddedManually = true };
                    Save(projects[at]);
                    result = projects[at];
                }
                else
                {
                    return projects[at];
                }
            }
            else
            {
                var name = Path.GetFileName(path);
                // A drive root such as C:\ has an empty file name, so the full path serves as the
                // name.
                result = new CodingProject(path, name is { Length: > 0 } ? name : path) { AddedManually = manually };
                projects.Add(result);
                Sort();
                Save(result);
                Log?.Invoke($"Projekt erkannt: {result.Name}");
            }
        }

        // An upgraded project that was already scanned skips this; only projects without LastScan
        // start a scan.
        if (result.LastScan is null)
        {
            Rescan(id);
        }

        Changed?.Invoke();
        return result;
    }

    public void Remove(string id)
    {
        lock (gate)
        {
            projects.RemoveAll(p => p.Id == id);
            vocabularies.Remove(id);
            dictionaries.Remove(id);
            snippetLists.Remove(id);
            try
            {
                if (Directory.Exists(Folder(id)))
                {
                    // Failures are ignored after the in-memory removal, so a folder left on disk
                    // would be loaded again by the next constructor.
                    Directory.Delete(Folder(id), true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Scans at most once per project at a time; a second call gets the running scan.</summary>
    public Task Rescan(string id)
    {
        CodingProject project;
        Task task;
        lock (gate)
        {
            // A second caller gets the very task already running rather than starting another.
            if (scans.TryGetValue(id, out var running))
            {
                return running;
            }

            project = projects.FirstOrDefault(p => p.Id == id)!;
            if (project is null)
            {
                return Task.CompletedTask;
            }

            var root = project.Path;
            // The task is created cold so it sits in scans before it can run; Changed then fires
            // with IsScanning already true, and only afterwards does the scan start on the thread
            // pool.
            task = new Task(() => Finish(id, RepoScanner.Scan(root)));
            scans[id] = task;
        }

        Changed?.Invoke();
        task.Start(TaskScheduler.Default);
        return task;
    }

    private void Finish(string id, RepoScanner.Result result)
    {
        lock (gate)
        {
            // Freed first, so the slot is released even when the project was removed during the
            // scan and the result is discarded below.
            scans.Remove(id);
            var at = projects.FindIndex(p => p.Id == id);
            if (at < 0)
            {
                return;
            }

            projects[at] = projects[at] with
            {
                LastScan = DateTime.Now,
                Terms = result.Entries.Count,
                Files = result.Files,
            };
            Save(projects[at]);

            Write(Path.Combine(Folder(id), "vocabulary.json"), result.Entries);
            // Replacing the cached lexicon lets Vocabulary serve the new entries without reading
            // the file back.
            vocabularies[id] = Lexicon(result.Entries);
        }

        Log?.Invoke($"Projekt gelesen: {result.Files} Dateien, {result.Entries.Count} Begriffe");
        Changed?.Invoke();
    }

    /// <summary>Finishes immediately when nothing is running.</summary>
    public Task Idle()
    {
        lock (gate)
        {
            // A snapshot of the running tasks; scans started after this call are not awaited, and
            // an empty list completes at once.
            return Task.WhenAll(scans.Values.ToList());
        }
    }

    /// <summary>The ready lexicon for one project, loaded at most once.</summary>
    public PackLexicon Vocabulary(string id)
    {
        lock (gate)
        {
            if (vocabularies.TryGetValue(id, out var cached))
            {
                return cached;
            }

            // A missing or unreadable file yields an empty lexicon that is cached too, so it stays
            // empty until a scan finishes.
            var entries = Read<List<WordPackEntry>>(Path.Combine(Folder(id), "vocabulary.json")) ?? [];
            var lexicon = Lexicon(entries);
            vocabularies[id] = lexicon;
            return lexicon;
        }
    }

    /// <summary>Vocabulary entries are plain { term, aliases }; a lexicon reads packs, so wrap them in one.</summary>
    private static PackLexicon Lexicon(IReadOnlyList<WordPackEntry> entries) =>
        new([new WordPack("project", "coding", new Dictionary<string, string> { ["en"] = "project" }, 1, "en", entries, null)]);

    public IReadOnlyList<DictionaryEntry> Dictionary(string id)
    {
        lock (gate) return dictionaries.GetValueOrDefault(id) ?? [];
    }

    public IReadOnlyList<Snippet> Snippets(string id)
    {
        lock (gate) return snippetLists.GetValueOrDefault(id) ?? [];
    }

    public void SetDictionary(string id, IReadOnlyList<DictionaryEntry> entries)
    {
        lock (gate)
        {
            // Copied so later changes to the caller's list do not alter the stored one.
            dictionaries[id] = [.. entries];
            Write(Path.Combine(Folder(id), "dictionary.json"), entries.Select(e => new DictionaryFile(e.Term, [.. e.Aliases])).ToList());
        }

        Changed?.Invoke();
    }

    public void SetSnippets(string id, IReadOnlyList<Snippet> snippets)
    {
        lock (gate)
        {
            snippetLists[id] = [.. snippets];
            Write(Path.Combine(Folder(id), "snippets.json"), snippets);
        }

        Changed?.Invoke();
    }

    /// <summary>Project snippets win; a global one stays when no project snippet has its trigger.</summary>
    public static IReadOnlyList<Snippet> Merged(IReadOnlyList<Snippet> project, IReadOnlyList<Snippet> global)
    {
        // Triggers compare case-insensitively: a project "Log" hides a global "log". Project
        // snippets come first, and duplicates within the global list are all kept.
        var triggers = project.Select(s => s.Trigger.ToLowerInvariant()).ToHashSet();
        return [.. project, .. global.Where(s => !triggers.Contains(s.Trigger.ToLowerInvariant()))];
    }

    private string Folder(string id) => Path.Combine(directory, id);

    private void Sort() => projects.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));

    private void Save(CodingProject project) => Write(Path.Combine(Folder(project.Id), "project.json"), project);

    private static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Writing a .tmp file and moving it over the target keeps the old file whole if
            // writing fails midway; I/O errors are dropped, so memory and disk can then differ.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, json));
            File.Move(path + ".tmp", path, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static T? Read<T>(string path)
    {
        try
        {
            // Missing files, I/O errors and malformed JSON all return default, which callers turn
            // into empty lists or skip.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : default;
        }
        catch (IOException)
        {
            return default;
        }
        catch (UnauthorizedAccessException)
        {
            return default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// On-disk shape of a dictionary entry; the constructor replaces an aliases list read as null
    /// with an empty one.
    /// </summary>
    private sealed record DictionaryFile(string Term, List<string> Aliases);
}
