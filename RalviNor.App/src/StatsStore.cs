/*
 * Records usage statistics per dictation and rewrites stats.json in full after each change. Add
 * stores an entry only when CollectStats is on, and AddUserCorrections finds an entry by its exact
 * Date and swaps in an updated copy. Entries are kept in insertion order, since Load does not
 * sort.
 */
using System.Text.Json;

namespace RalviNor.App;

// Eigene Datei `stats.json` neben `history.json`.
public sealed class StatsStore
{
    /// <summary>
    /// UserCorrections has a default, so entries can be created without it.
    /// </summary>
    public sealed record Entry(
        DateTime Date, int Words, double AudioSeconds, string App, bool Snippet,
        int AiChangedWords, int DictionaryHits, int TranscribeMs, int CleanupMs,
        // Manuelle Korrekturen im erfassten Feld
        int UserCorrections = 0
    );

    public event Action? Changed;

    private static string FilePath => Path.Combine(AppPaths.Data, "stats.json");
    private readonly Lock gate = new();
    private readonly Lock saveGate = new();
    private List<Entry> entries = [];
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    public IReadOnlyList<Entry> Entries { get { lock (gate) return [.. entries]; } }

    public void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath), json) ?? [];
        }
        catch (JsonException ex)
        {
            Log.Write("stats.json nicht lesbar: " + ex.Message);
        }
    }

    public void Add(Entry entry, Settings settings)
    {
        // With collection off, the entry is dropped and no save or event occurs.
        if (!settings.CollectStats) return;
        lock (gate) entries.Add(entry);
        Save();
    }

    public void Reset()
    {
        lock (gate) entries.Clear();
        Save();
    }

    public void AddUserCorrections(DateTime date, int count)
    {
        lock (gate)
        {
            // Matching needs an identical timestamp; the first such entry is updated, and no match
            // means no save.
            int idx = entries.FindIndex(e => e.Date == date);
            if (idx < 0) return;
            // Records are immutable, so with builds a new entry that replaces the old one.
            entries[idx] = entries[idx] with { UserCorrections = entries[idx].UserCorrections + count };
        }
        Save();
    }

    private void Save()
    {
        List<Entry> snapshot;
        // Saves run one at a time, so a later snapshot is never written over by an earlier one.
        lock (saveGate)
        {
            lock (gate) snapshot = [.. entries];
            try
            {
                Directory.CreateDirectory(AppPaths.Data);
                // The file is overwritten directly, with no temporary file.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(snapshot, json));
            }
            catch (IOException ex)
            {
                Log.Write("Statistik nicht gespeichert: " + ex.Message);
            }
        }
        // Raised after saveGate is released, whether or not the write succeeded.
        Changed?.Invoke();
    }
}
