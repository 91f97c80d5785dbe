/*
 * Keeps a newest-first list of dictation records in memory and mirrors it to history.json after
 * each change. Load reads and sorts the file, and Add inserts at the front only when HistoryPolicy
 * allows saving, then drops entries past the retention cutoff. One lock guards the list, and the
 * list-returning properties hand out new lists. Save writes a snapshot via a temporary file and
 * then raises Changed. Secrecy and VisibleDays are callbacks the owner sets to feed in the current
 * mode and display limit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalviNor.Core;

namespace RalviNor.App;

public sealed class HistoryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Date { get; set; } = DateTime.Now;
    public double AudioSeconds { get; set; }
    public int TranscribeMs { get; set; }
    public int CleanupMs { get; set; }
    public string BundleID { get; set; }
    public string RawText { get; set; } = "";
    public string FinalText { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Category { get; set; }
    public DictationKind Kind { get; set; }
    public bool UsedLLM { get; set; }
    public string Backend { get; set; }
    public string LanguageCode { get; set; }
    public bool SnippetUsed { get; set; }
    public int DictionaryHits { get; set; }
    public int AiChangedWords { get; set; }
    // Vom Nutzer nachkorrigierte Wörter im erfassten Zielfeld
    public int UserCorrections { get; set; }

    // Wortanzahl gehört zur Darstellung, nicht zum Zustand – abgeleitet statt
    // aus alten JSON-Dateien mitgeschleppt.
    [JsonIgnore]
    public int WordCount => TextTransforms.WordCount(FinalText);
}

public sealed class HistoryStore
{
    public event Action? Changed;

    private readonly Lock gate = new();
    private List<HistoryItem> items = [];
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public IReadOnlyList<HistoryItem> Items { get { lock (gate) return [.. items]; } }

    // Standard einkürzen: was unter dem jeweils aktuellen Limit liegt,
    // wird aus der Oberfläche genommen, aber nicht gelöscht
    public IReadOnlyList<HistoryItem> Visible
    {
        get
        {
            // With no display limit, since becomes DateTime.MinValue and every item shows; with 7
            // days, only items dated within the last week are returned.
            var since = VisibleDays() is { } days ? DateTime.Now.AddDays(-days) : DateTime.MinValue;
            lock (gate) return items.Where(i => i.Date >= since).ToList();
        }
    }

    // Wie viele Einträge nur noch im Speicher liegen
    public int Hidden
    {
        get
        {
            // Uses the same cutoff as Visible to count what it leaves out; no limit means nothing
            // is hidden.
            if (VisibleDays() is not { } days) return 0;
            var since = DateTime.Now.AddDays(-days);
            lock (gate) return items.Count(i => i.Date < since);
        }
    }

    /// <summary>
    /// Relies on the newest-first order kept by Load, Add and AddMissing.
    /// </summary>
    public HistoryItem? Latest { get { lock (gate) return items.FirstOrDefault(); } }

    // Geheimer Modus
    public Func<bool> Secrecy { get; set; } = () => false;

    /// <summary>
    /// Null means no display limit.
    /// </summary>
    public Func<int?> VisibleDays { get; set; } = () => null;

    public void Load()
    {
        try
        {
            // A missing file leaves the list as it was, and unreadable JSON is logged instead of
            // thrown.
            if (File.Exists(AppPaths.History))
                items = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(AppPaths.History), json) ?? [];
        }
        catch (JsonException ex)
        {
            Log.Write("history.json nicht lesbar: " + ex.Message);
        }
        // Sorting runs even after a failed read so the newest-first order always holds.
        items = [.. items.OrderByDescending(i => i.Date)];
    }

    public void Add(HistoryItem item, Settings settings)
    {
        // When the policy refuses to keep history, the item is dropped and nothing is saved or
        // signalled.
        if (!Keeps(settings)) return;

        lock (gate) items.Insert(0, item);
        // Retention is applied on every insert, so stale entries leave with the next dictation.
        RemoveDue(settings);
        Save();
    }

    public bool Keeps(Settings settings)
    {
        return HistoryPolicy.SavesNew(settings.KeepHistory, Secrecy(), settings.SecrecyKeepHistory);
    }

    public string? LastText(Settings settings, string fallback)
    {
        // If Keeps is true but the latest FinalText is an empty string, that empty text wins over
        // fallback and the method returns null.
        var t = Keeps(settings) ? Latest?.FinalText ?? fallback : fallback;
        return string.IsNullOrEmpty(t) ? null : t;
    }

    // Die Aufbewahrungsfrist kann seit dem letzten Diktat verstrichen sein.
    public void Prune(Settings settings)
    {
        // Changed fires even when nothing was pruned, because a shifted time limit can still
        // change what views show.
        if (RemoveDue(settings)) Save(); else Changed?.Invoke();
    }

    // Aus dem Speicher nehmen – die Datei folgt beim nächsten Sichern.
    // `true` genau dann, wenn dabei etwas wegfiel.
    private bool RemoveDue(Settings settings)
    {
        lock (gate)
        {
            if (!settings.KeepHistory)
            {
                // Turning history off empties the list; the result says whether anything was
                // there.
                bool had = items.Count > 0;
                items.Clear();
                return had;
            }
            // A null cutoff means no age limit applies, so nothing is removed.
            if (HistoryPolicy.Cutoff(DateTime.Now, settings.HistoryRetentionDays, Secrecy(),
                                    settings.SecrecyKeepHistory, settings.SecrecyRetentionHours) is { } limit)
            {
                return items.RemoveAll(i => i.Date < limit) > 0;
            }
            return false;
        }
    }

    public void Update(HistoryItem item)
    {
        lock (gate)
        {
            // An unknown Id is ignored and triggers no save.
            int idx = items.FindIndex(i => i.Id == item.Id);
            if (idx < 0) return;
            items[idx] = item;
        }
        Save();
    }

    // Aus der Sicherung
    public void AddMissing(IEnumerable<HistoryItem> restored)
    {
        lock (gate)
        {
            // HashSet.Add returns false for ids already present, so both stored ids and repeats
            // inside restored are skipped, keeping the first copy.
            var known = items.Select(i => i.Id).ToHashSet();
            items.AddRange(restored.Where(i => known.Add(i.Id)));
            // Restored items can be older than current ones, so the list is re-sorted.
            items = [.. items.OrderByDescending(i => i.Date)];
        }
        Save();
    }

    public void Remove(IEnumerable<Guid> ids)
    {
        var set = ids.ToHashSet();
        lock (gate) items.RemoveAll(i => set.Contains(i.Id));
        Save();
    }

    public void Clear()
    {
        lock (gate) items.Clear();
        Save();
    }

    public void AddUserCorrections(Guid id, int count)
    {
        lock (gate)
        {
            var item = items.FirstOrDefault(i => i.Id == id);
            if (item == null) return;
            // Changes the shared object in place, so lists handed out earlier see the new count.
            item.UserCorrections += count;
        }
        Save();
    }

    private void Save()
    {
        List<HistoryItem> snapshot;
        // The snapshot is taken under the lock, so file writing happens without holding it.
        lock (gate) snapshot = [.. items];
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous history.json intact.
            File.WriteAllText(AppPaths.History + ".tmp", JsonSerializer.Serialize(snapshot, json));
            File.Move(AppPaths.History + ".tmp", AppPaths.History, true);
        }
        catch (IOException ex)
        {
            Log.Write("Verlauf nicht gespeichert: " + ex.Message);
        }
        // Listeners are notified even when saving failed.
        Changed?.Invoke();
    }
}
