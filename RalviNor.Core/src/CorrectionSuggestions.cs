using System.Text.Json;

namespace RalviNor.Core;

/// <summary>
/// The user's corrections of misheard words are recorded here as suggestions.
/// Suggestions are put up for approval, not applied to the dictionary directly.
/// </summary>
public sealed class CorrectionSuggestions
{
    public CorrectionSuggestions(string file)
    {
        this.file = file;
        try
        {
            if (File.Exists(file) &&
                JsonSerializer.Deserialize<FileFormat>(File.ReadAllText(file), json) is { } loaded)
            {
                items = loaded.Items ?? [];
                // A file with null lists loads as empty. Unreadable JSON is ignored and the queue
                // starts empty.
                dismissed = loaded.Dismissed is { } d ? [.. d] : [];
            }
        }
        catch (JsonException) { }
    }

    const int Limit = 50;

    readonly string file;
    readonly Lock gate = new();
    // Saves run one at a time, so a later snapshot is never written over by an earlier one.
    readonly Lock saveGate = new();
    List<CorrectionSuggestion> items = [];
    HashSet<string> dismissed = [];

    // Raised after every change.
    public event Action? Changed;

    public IReadOnlyList<CorrectionSuggestion> Items
    {
        get { lock (gate) return [.. items]; }
    }

    public void Add(string term, string misheard, string appName, IEnumerable<DictionaryEntry> dictionary)
    {
        var key = Key(term, misheard);
        lock (gate)
        {
            if (dismissed.Contains(key)) return;

            // Already in the dictionary: nothing is being asked any more.
            if (dictionary.Any(e => e.Term == term &&
                e.Aliases.Any(a => string.Equals(a, misheard, StringComparison.CurrentCultureIgnoreCase))))
                return;

            var existing = items.FindIndex(s => Key(s.Term, s.Misheard) == key);
            if (existing >= 0)
            {
                // A repeat raises the count and the date, but keeps the first AppName; it moves to
                // the front like a new row, so the row dropped past fifty is the least recent.
                var repeated = items[existing] with
                {
                    Count = items[existing].Count + 1,
                    Date = DateTime.Now
                };
                items.RemoveAt(existing);
                items.Insert(0, repeated);
            }
            else
            {
                items.Insert(0, new CorrectionSuggestion { Term = term, Misheard = misheard, AppName = appName });
                // New rows go in at the front, so the oldest row is dropped once the list passes
                // fifty.
                if (items.Count > Limit) items.RemoveAt(items.Count - 1);
            }
        }
        Save();
    }

    // Returns the alias so the caller can store it with its other aliases.
    public DictionaryEntry Accept(CorrectionSuggestion suggestion)
    {
        lock (gate) items.RemoveAll(s => s.Id == suggestion.Id);
        Save();
        return new DictionaryEntry(suggestion.Term,
            string.Equals(suggestion.Misheard, suggestion.Term, StringComparison.CurrentCultureIgnoreCase)
                ? []
                : [suggestion.Misheard]);
    }

    public void Dismiss(CorrectionSuggestion suggestion)
    {
        lock (gate)
        {
            items.RemoveAll(s => s.Id == suggestion.Id);
            dismissed.Add(Key(suggestion.Term, suggestion.Misheard));
        }
        Save();
    }

    public void Clear()
    {
        // Clear keeps dismissed pairs, so they stay suppressed.
        lock (gate) items.Clear();
        Save();
    }

    /// <summary>
    /// The term is kept as is, but the misheard form is lowercased invariantly, so "Foo"/"bar" and
    /// "Foo"/"BAR" share one key. The \x1F separator keeps term and misheard from running together.
    /// </summary>
    static string Key(string term, string misheard) => term + '\x1F' + misheard.ToLowerInvariant();

    // The whole file is rewritten: it holds at most 50 rows.
    void Save()
    {
        FileFormat snapshot;
        lock (saveGate)
        {
            // The snapshot is taken under the lock, but the disk write runs outside it. Dismissed keys
            // are sorted so the file's content does not depend on hash order.
            lock (gate) snapshot = new(
                [.. items],
                [.. dismissed.Order(StringComparer.Ordinal)]);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, json));
                // Writing to a temp file and then moving it over the old one means a crash mid-write
                // leaves the old file intact.
                File.Move(tmp, file, overwrite: true);
            }
            catch (IOException) { }   // Unreported: the queue is advice, not output.
        }

        // Raised even when the write failed.
        Changed?.Invoke();
    }

    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    sealed record FileFormat(List<CorrectionSuggestion> Items, List<string> Dismissed);
}
