namespace RalviNor.App;

using System.Text.Json;
using System.Text.Json.Serialization;
using RalviNor.Core;

public sealed class Settings
{
    /// Primary key: hold to dictate, release to transcribe.
    public DictationKey Key { get; set; }
    /// Optional key for hands-free: one tap starts, another tap stops.
    public DictationKey? HandsFreeKey { get; set; }
    /// Optional key for command mode: select text, say what it should become.
    public DictationKey? CommandKey { get; set; }
    /// Tapping the main key starts hands-free too. Off keeps them apart: tap stops a hands-free session, and holding dictates as before.
    public bool TapStartsHandsFree { get; set; } = false;
    /// Free key combinations per action.
    public Dictionary<ShortcutAction, KeyCombo> Shortcuts { get; set; } = [];

    /// <summary>
    /// Built fresh on every read from Shortcuts. Disallowed combos are dropped, and when two
    /// actions share one combo only the first in dictionary order keeps it, so the later action
    /// silently has no shortcut.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<KeyCombo, ShortcutAction> ShortcutMap => Shortcuts
        .Where(p => p.Value.IsAllowed)
        .GroupBy(p => p.Value)
        .ToDictionary(g => g.Key, g => g.First().Key);
    public bool StartWithWindows { get; set; } = false;
    public bool CheckForUpdates { get; set; } = true;
    public string AppLanguage { get; set; } = "auto"; // "auto", "de", "en"
    /// The day the update question was last asked. Yyyy-MM-dd; it limits the question to once a day while it stays ignored.
    public string? UpdatePromptDay { get; set; }
    /// The release version whose notes were last shown. Blank until then, so the notes open once after every update.
    public string? NotesSeenFor { get; set; }
    public bool AutoLearnInCode { get; set; } = false;
    public HashSet<string> ShownHints { get; set; } = [];
    /// <summary>
    /// Returns true only the first time an id is seen, and persists it at once so the hint stays
    /// shown-once across restarts. A repeated id returns false without saving.
    /// </summary>
    public bool Once(string id)
    {
        if (!ShownHints.Add(id)) return false;
        Save();
        return true;
    }
    public bool RestoreClipboard { get; set; } = true;
    /// Keep dictated text on the clipboard when Windows reports none in the app that dictated, such as Remote Desktop or Citrix.
    public bool ClipboardWithoutTextField { get; set; } = true;
    /// The installed version, remembered at start-up to spot the first run after an update.
    public string? LastRunVersion { get; set; }
    /// The version that was running before an update; empty otherwise.
    public string? UpdatedFrom { get; set; }
    public string? InputDeviceId { get; set; }
    public string? InputDeviceName { get; set; }
    public string? OutputDeviceId { get; set; }

    /// Fügt automatisch Wörter hinzu
    public bool AutoLearn { get; set; } = true;
    public List<PreferredDevice> FallbackInputs { get; set; } = [];
    public bool LowerAudioWhileRecording { get; set; } = true;
    public bool IgnoreBackgroundVoices { get; set; } = true;
    public bool PlaySounds { get; set; } = true;
    public StartSound StartSound { get; set; }
    public Acceleration Acceleration { get; set; }
    public bool BoostOnBattery { get; set; } = true;
    public string Language { get; set; } = "auto";
    public CleanupModel Model { get; set; } = CleanupModel.Auto;
    public bool EmailLayout { get; set; } = true;
    public bool PacksAutoUpdate { get; set; } = true;
    public HashSet<string> DisabledLists { get; set; } = [];
    public bool MedicalRules { get; set; } = true;
    public bool LegalRules { get; set; } = true;
    /// <summary>
    /// 168 hours is seven days.
    /// </summary>
    public int SecrecyRetentionHours { get; set; } = 168;
    public bool MedicalOn { get; set; } = false;
    public bool LegalOn { get; set; } = false;
    public bool CodingOn { get; set; } = false;
    public DateTimeOffset? PacksLastCheck { get; set; }
    public EnglishVariant? EnglishVariant { get; set; }
    public bool EnglishPromptsInEditors { get; set; }
    public bool EnglishPromptsInTerminals { get; set; } = false;
    public bool SecrecyKeepHistory { get; set; } = false;
    public InsertMethod RemoteDesktopMethod { get; set; }
    public bool KeepHistory { get; set; } = true;
    public InsertMethod CitrixMethod { get; set; }
    /// Uses the terminal method in terminals, unchanged elsewhere. Recognized through the accessibility information Windows exposes, since the window class varies.
    public bool TerminalMode { get; set; } = true;
    /// Days kept in history.json. Zero deletes entries the day they are written.
    public int HistoryRetentionDays { get; set; } = 365;
    public bool CollectStats { get; set; } = true;
    public int TypingSpeedWpm { get; set; } = 40;
    public string FeedbackEmail { get; set; } = "";

    /// <summary>
    /// Kept out of settings.json; Save and Load handle it through its own file.
    /// </summary>
    [JsonIgnore]
    public List<DictionaryEntry> Dictionary { get; set; } = [];
    [JsonIgnore]
    public List<Snippet> Snippets { get; set; } = [];
    [JsonIgnore]
    public Dictionary<string, string> StyleLevels { get; set; } = []; // Stile pro Kategorie, gespeichert als key (styles.json)
    [JsonIgnore]
    public Dictionary<string, CategoryOptions> CategoryOptions { get; set; } = []; // Kategorie-Optionen separat gespeichert (category-options.json)
    [JsonIgnore]
    public Dictionary<string, string> AppCategories { get; set; } = []; // Anwendungskategorie pro App, gespeichert als app-categories.json.

    /// Unknown properties are ignored and missing ones keep their default.
    internal static JsonSerializerOptions JsonOptions => json;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as
    /// camelCase strings, and integers are still accepted when reading. The CleanupModel converter
    /// is listed first so it takes that type before the general enum converter.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters =
        {
            new CleanupModelJsonConverter(),
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
        },
    };
    private static string Folder => AppPaths.Data;

    public event Action? Changed;

    public static Settings Load()
    {
        Settings s;
        try
        {
            // A file containing only "null" deserializes to null and falls back to defaults, the
            // same as a missing file.
            s = File.Exists(AppPaths.Settings)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(AppPaths.Settings), json) ?? new()
                : new();
        }
        catch (JsonException ex) { Log.Write("settings.json nicht lesbar, Standardwerte: " + ex.Message); s = new(); }

        // The side files load even when settings.json was unreadable, so a broken main file never
        // costs the word lists, snippets or category data. A missing alias list becomes empty.
        s.Dictionary = Read<List<DictionaryFile>>("dictionary.json")?.Select(e => new DictionaryEntry(e.Term, e.Aliases ?? [])).ToList() ?? [];
        s.Snippets = Read<List<SnippetFile>>("snippets.json")?.Select(e => new Snippet(e.Trigger, e.Expansion)).ToList() ?? [];
        s.StyleLevels = Read<Dictionary<string, string>>("styles.json") ?? [];
        s.CategoryOptions = Read<Dictionary<string, CategoryOptions>>("category-options.json") ?? [];
        s.AppCategories = Read<Dictionary<string, string>>("app-categories.json") ?? [];
        return s;
    }

    /// <summary>
    /// Every file is rewritten on each call, including unchanged ones. The first IOException stops
    /// the remaining writes, so the files can end up from different saves.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            Write(AppPaths.Settings, this);
            Write(Path.Combine(Folder, "dictionary.json"), Dictionary.Select(e => new DictionaryFile(e.Term, e.Aliases.ToList())).ToList());
            Write(Path.Combine(Folder, "snippets.json"), Snippets.Select(s => new SnippetFile(s.Trigger, s.Expansion)).ToList());
            Write(Path.Combine(Folder, "styles.json"), StyleLevels);
            Write(Path.Combine(Folder, "category-options.json"), this.CategoryOptions);
            Write(Path.Combine(Folder, "app-categories.json"), this.AppCategories);
        }
        catch (IOException ex) { Log.Write("Einstellungen nicht gespeichert: " + ex.Message); }
        // Raised even when writing failed, so listeners react to the in-memory values rather than
        // to what reached disk.
        Changed?.Invoke();
    }

    private static T? Read<T>(string file)
    {
        var path = Path.Combine(Folder, file);
        // A missing file and an unreadable one both yield default, which the callers turn into an
        // empty collection.
        if (!File.Exists(path)) return default;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), json); } catch (JsonException ex) { Log.Write(file + " nicht lesbar: " + ex.Message); return default; }
    }

    private static void Write<T>(string path, T value)
    {
        // Writes to a sibling .tmp file and then moves it over the target, so a crash mid-write
        // leaves the previous file whole instead of a truncated one. A leftover .tmp from an
        // interrupted write is overwritten by the next save.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public StyleLevel LevelFor(StyleCatalog catalog, string? category)
    {
        // A stored key that no longer maps to a level falls back to the catalog default instead of
        // failing, as does a null category.
        if (category is not null && StyleLevels.TryGetValue(category, out var key) && LevelFromKey(key) is { } level) return level;
        return catalog.DefaultLevel(category);
    }

    /// <summary>
    /// Wrapper needed because the instance property StyleLevels hides the Core type of the same
    /// name inside this class.
    /// </summary>
    private static StyleLevel? LevelFromKey(string key) => RalviNor.Core.StyleLevels.FromKey(key);

    public static string KeyLabel(DictationKey key) => key switch
    {
        DictationKey.RightCtrl => "Rechte Strg-Taste",
        DictationKey.RightShift => "Rechte Umschalttaste",
        DictationKey.CapsLock => "Feststelltaste",
        DictationKey.ScrollLock => "Rollen",
        DictationKey.Pause => "Pause",
        _ => key.ToString(),
    };

    public static string KeyPhrase(DictationKey key) => key switch
    {
        DictationKey.RightCtrl => "die rechte Strg-Taste",
        DictationKey.RightShift => "die rechte Umschalttaste",
        DictationKey.CapsLock => "die Feststelltaste",
        DictationKey.ScrollLock => "die Rollen-Taste",
        DictationKey.Pause => "die Pause-Taste",
        _ => key.ToString(),
    };

    /// <summary>
    /// Unknown keys map to the right Ctrl code, matching the fallback of the first case.
    /// </summary>
    public static ushort VirtualKey(DictationKey key) => key switch
    {
        DictationKey.RightCtrl => 0xA3,  // VK_RCONTROL
        DictationKey.RightShift => 0xA1, // VK_RSHIFT
        DictationKey.CapsLock => 0x14,   // VK_CAPITAL
        DictationKey.ScrollLock => 0x91, // VK_SCROLL
        DictationKey.Pause => 0x13,      // VK_PAUSE
        _ => 0xA3,
    };

    public static string ModelLabel(CleanupModel model) => model switch
    {
        CleanupModel.Lektor => "RalviNor Lektor, lokal, am genauesten",
        CleanupModel.LektorKompakt => "RalviNor Lektor Kompakt, lokal, schneller",
        CleanupModel.Auto => "Automatisch, passend zu diesem PC",
        _ => "Aus (nur Regeln)",
    };

    public static string ModelFile(CleanupModel model) => CleanupModels.FileName(model);

    /// <summary>
    /// A new Id is generated on every save, so ids in dictionary.json and snippets.json do not stay
    /// stable between writes; loading ignores them.
    /// </summary>
    private sealed record DictionaryFile(string Term, List<string> Aliases) { public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant(); }
    private sealed record SnippetFile(string Trigger, string Expansion) { public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant(); }
}
