using System.Text.Json;

namespace RalviNor.Core.Notes;

/// <summary>
/// Die Notizen dieses Geräts, wie sie auf Platte liegen. Thread-sicher: mehrere Aufrufer greifen zeitgleich
/// zu. Kein UI.
/// </summary>
public sealed class NoteStore
{
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string path;
    private readonly Action<string> log;
    private readonly Lock gate = new();
    // Saves run one at a time, so a later snapshot is never written over by an earlier one.
    private readonly Lock saveGate = new();
    private List<Note> notes = [];
    private bool unreadable;

    public NoteStore(string path, Action<string> log = null) { this.path = path; this.log = log; }

    /// <summary>Nach jedem Schreibversuch, auch einem misslungenen.</summary>
    public event Action Changed;

    /// <summary>Zahl der gelungenen Schreibvorgänge.</summary>
    public int Writes { get; private set; }

    /// <summary>
    /// Callers get copies, so editing a returned note never changes the list without Update.
    /// </summary>
    public IReadOnlyList<Note> Notes { get { lock (gate) return [.. notes.Select(n => n.Copy())]; } }

    public Note Find(Guid id) { lock (gate) return notes.FirstOrDefault(n => n.Id == id)?.Copy(); }

    public void Load()
    {
        try
        {
            if (File.Exists(path))
                notes = JsonSerializer.Deserialize<List<Note>>(File.ReadAllText(path), json) ?? [];
        }
        catch (Exception e) when (e is JsonException or FormatException or IOException)
        {
            log?.Invoke("notes.json nicht lesbar: " + e.Message);
            // Kept: the next save moves it aside instead of writing over the notes it holds.
            unreadable = true;
        }
        // Newest first, the same order Add and Update keep by inserting at index 0.
        lock (gate) notes = [.. notes.OrderByDescending(n => n.Modified)];
    }

    public Note Add(string text = "")
    {
        var note = Note.New(text);
        lock (gate) notes.Insert(0, note);
        Save();
        return note.Copy();
    }

    public void Update(Note note)
    {
        lock (gate)
        {
            var index = notes.FindIndex(n => n.Id == note.Id);
            if (index < 0) return;
            var current = notes[index];
            // Equal text and summary save nothing, so repeated display refreshes cause no writes
            // or Changed events.
            if (current.Text == note.Text && current.Summary == note.Summary) return;   // der häufige Fall: Anzeige ohne Arbeit
            var changed = note.Copy();
            // Only a text change moves the modification clock; a new summary alone keeps it, yet
            // still moves the note to the top.
            if (current.Text != note.Text) changed.ModifiedAt = DateTime.Now;
            notes.RemoveAt(index);
            notes.Insert(0, changed);
        }
        Save();
    }

    public void Delete(IEnumerable<Guid> ids)
    {
        var set = ids.ToHashSet();
        int removed;
        lock (gate) removed = notes.RemoveAll(n => set.Contains(n.Id));
        if (removed > 0) Save();
    }

    /// <summary>
    /// Der Abgleich mit einem anderen Gerät: fremd Neues einfügen, fremd Geändertes übernehmen, wenn es neuer ist. Das
    /// Ältere gewinnt nie.
    /// </summary>
    public void Restore(IEnumerable<Note> restored)
    {
        lock (gate)
        {
            // ToDictionary throws on duplicate ids in the local list; a repeated remote id is
            // harmless, the newer copy wins.
            var index = notes.ToDictionary(n => n.Id);
            foreach (var remote in restored)
                if (!index.TryGetValue(remote.Id, out var local) || remote.Modified > local.Modified)
                    index[remote.Id] = remote.Copy();
            notes = [.. index.Values.OrderByDescending(n => n.Modified)];
        }
        Save();
    }

    /// <summary>
    /// Suche: jedes Wort muss irgendwo stehen — im Rohtext oder der Verdichtung. Groß- und Kleinschreibung zählt nicht.
    /// </summary>
    public IReadOnlyList<Note> Search(string query)
    {
        // An empty query gives no words, and All over none is true, so every note matches.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Notes.Where(note => words.All(word =>
            (note.Text + " " + note.Summary).Contains(word, StringComparison.CurrentCultureIgnoreCase))).ToList();
    }

    private void Save()
    {
        List<Note> snapshot;
        lock (saveGate)
        {
            // Snapshot under the lock, write outside it, so disk I/O never blocks readers.
            lock (gate) snapshot = [.. notes];
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (unreadable && File.Exists(path)) File.Move(path, path + ".unreadable", overwrite: true);
                unreadable = false;
                // Writing to a temp file and moving it over keeps the old file whole if writing fails
                // midway.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(snapshot, json));
                File.Move(path + ".tmp", path, overwrite: true);
                Writes++;
            }
            catch (IOException e) { log?.Invoke("Notizen nicht gespeichert: " + e.Message); }
        }
        // Raised even after a failed write, as the summary of Changed promises.
        Changed?.Invoke();
    }
}
