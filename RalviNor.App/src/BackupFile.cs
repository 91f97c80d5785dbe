/*
 * Turns the app's state into a backup object that serialises to JSON, and writes a chosen subset
 * of a read backup back into the live stores. Make copies settings, dictionary, snippets, notes
 * and, if asked, history; ToJson and Read use the same serializer options, and Read rejects any
 * text whose format field differs. Restore only touches sections that are both ticked and present
 * in the file. It merges the dictionary, snippets and history into what exists rather than
 * replacing them, then signals a single change at the end.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalviNor.Core;
using RalviNor.Core.Notes;

namespace RalviNor.App;

/// <summary>The contents of a backup file, in a form that both platforms read and write.</summary>
/// <remarks>Settings are kept as raw JSON so that a new option added on one platform survives a
/// round trip through the other unchanged; anything unrecognised is ignored on restore.</remarks>
internal sealed class BackupFile
{
    /// <summary>
    /// Read compares the file's format field against this; any other value, or a missing field,
    /// gives null.
    /// </summary>
    public const string FormatName = "ralvinor.backup";

    [JsonPropertyName("format")]         public string Format { get; set; } = FormatName;
    [JsonPropertyName("version")]        public int Version { get; set; } = 1;
    [JsonPropertyName("platform")]       public string? Platform { get; set; }
    [JsonPropertyName("appVersion")]     public string? AppVersion { get; set; }
    [JsonPropertyName("deviceName")]     public string? DeviceName { get; set; }
    /// <summary>
    /// Defaults to the moment of construction; when reading, a value in the JSON takes its place.
    /// </summary>
    [JsonPropertyName("exportedAt")]     public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// A null section means the file does not hold it, which is what Contains and Count test.
    /// </summary>
    [JsonPropertyName("windowsSettings")] public WindowsSettings? Windows { get; set; }
    [JsonPropertyName("dictionary")]      public List<Term>? Dictionary { get; set; }
    [JsonPropertyName("snippets")]        public List<SnippetEntry>? Snippets { get; set; }
    [JsonPropertyName("notes")]           public List<Note>? Notes { get; set; }
    [JsonPropertyName("history")]         public List<HistoryItem>? History { get; set; }

    /// <summary>A <see cref="RalviNor.Core.DictionaryEntry"/> as the backup file holds it.</summary>
    public sealed record Term(
        [property: JsonPropertyName("term")] string Value,
        [property: JsonPropertyName("aliases")] List<string> Aliases);

    /// <summary>A <see cref="RalviNor.Core.Snippet"/> as the backup file holds it.</summary>
    public sealed record SnippetEntry(
        [property: JsonPropertyName("trigger")] string Trigger,
        [property: JsonPropertyName("expansion")] string Expansion);

    /// <summary>The Windows only settings and styling.</summary>
    public sealed record WindowsSettings(
        [property: JsonPropertyName("settings")] JsonElement Settings,
        [property: JsonPropertyName("styles")] Dictionary<string, string> Styles,
        [property: JsonPropertyName("categoryOptions")] Dictionary<string, CategoryOptions> CategoryOptions,
        [property: JsonPropertyName("appCategories")] Dictionary<string, string> AppCategories);

    /// <summary>The sections a backup file can hold; restoring only touches those ticked.</summary>
    public enum Part { Settings, Dictionary, Snippets, Notes, History }

    /// <summary>
    /// Settings maps to the Windows block; the default arm stands for History.
    /// </summary>
    public bool Contains(Part part) => part switch
    {
        Part.Settings => Windows != null,
        Part.Dictionary => Dictionary != null,
        Part.Snippets => Snippets != null,
        Part.Notes => Notes != null,
        _ => History != null,
    };

    /// <summary>
    /// Settings has no count and gives null, as does any section absent from the file.
    /// </summary>
    public int? Count(Part part) => part switch
    {
        Part.Dictionary => Dictionary?.Count,
        Part.Snippets => Snippets?.Count,
        Part.Notes => Notes?.Count,
        Part.History => History?.Count,
        _ => null,
    };

    /// <summary>
    /// The default arm covers History, so a new Part added later would be labelled as history until
    /// given its own arm.
    /// </summary>
    public static string Label(Part part) => part switch
    {
        Part.Settings => "Einstellungen und Stile",
        Part.Dictionary => "Wörterbuch",
        Part.Snippets => "Snippets",
        Part.Notes => "Notizen",
        _ => "Verlauf",
    };

    public static BackupFile Make(AppState state, bool includeHistory)
    {
        var settings = state.Settings;

        // The dictionaries and lists are new shallow copies, so later edits to the live
        // collections do not change this backup. History stays null when not included, so
        // Contains(History) is then false.
        return new BackupFile
        {
            Platform = "win",
            AppVersion = LicenseManager.DisplayVersion,
            DeviceName = Environment.MachineName,
            Windows = new WindowsSettings(
                JsonSerializer.SerializeToElement(settings, Settings.JsonOptions),
                new Dictionary<string, string>(settings.StyleLevels),
                new Dictionary<string, CategoryOptions>(settings.CategoryOptions),
                new Dictionary<string, string>(settings.AppCategories)),
            Dictionary = settings.Dictionary.Select(e => new Term(e.Term, e.Aliases.ToList())).ToList(),
            Snippets = settings.Snippets.Select(x => new SnippetEntry(x.Trigger, x.Expansion)).ToList(),
            Notes = state.Notes.Notes.ToList(),
            History = includeHistory ? state.History.Items.ToList() : null,
        };
    }

    public string ToJson() => JsonSerializer.Serialize(this, json);

    /// <summary>Reads a backup file, or gives back null for one that is not a backup.</summary>
    public static BackupFile? Read(string text)
    {
        try
        {
            // Gives null for the JSON literal null, which the format check below then rejects.
            var file = JsonSerializer.Deserialize<BackupFile>(text, json);

            // JSON that parses but carries another format string is refused just like malformed
            // text.
            return file?.Format == FormatName ? file : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the chosen sections into the stores, keeping what is not in the file.</summary>
    public void Restore(IReadOnlySet<Part> parts, AppState state)
    {
        var settings = state.Settings;

        // A file without a windowsSettings block, such as one from the other platform, leaves the
        // local settings untouched even when Settings is ticked.
        if (parts.Contains(Part.Settings) && Windows is { } windows)
        {
            if (JsonSerializer.Deserialize<Settings>(windows.Settings, Settings.JsonOptions) is { } decoded)
            {
                // Assign one by one: replacing the object would strand the bindings.
                foreach (var property in typeof(Settings).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Skips read-only properties, ones excluded from JSON, and the per-machine
                    // device settings, so this machine keeps its own devices and startup choice.
                    if (property is not { CanRead: true, CanWrite: true }
                        || property.GetCustomAttribute<JsonIgnoreAttribute>() != null
                        || deviceSettings.Contains(property.Name))
                        continue;

                    property.SetValue(settings, property.GetValue(decoded));
                }

                // Fresh copies, so later edits to the live settings do not write through into this
                // backup object.
                settings.StyleLevels = new Dictionary<string, string>(windows.Styles);
                settings.CategoryOptions = new Dictionary<string, CategoryOptions>(windows.CategoryOptions);
                settings.AppCategories = new Dictionary<string, string>(windows.AppCategories);
                // Runs after the property loop so the restored AppLanguage is the one applied.
                L.Apply(settings.AppLanguage);
            }
        }

        if (parts.Contains(Part.Dictionary) && Dictionary is { } terms)
        {
            // Entries with an empty term are dropped, and null aliases, which JSON can deliver
            // despite the declared type, become an empty list.
            WordsPages.Merge(
                settings.Dictionary,
                terms.Where(e => e.Value.Length > 0).Select(e =>
                    new RalviNor.Core.DictionaryEntry(e.Value, e.Aliases ?? [])));
        }

        if (parts.Contains(Part.Snippets) && Snippets is { } snippets)
        {
            // Snippets with an empty trigger are skipped.
            foreach (var snippet in snippets.Where(x => x.Trigger.Length > 0))
            {
                // A same trigger is removed first, ignoring case, so the file wins: an existing
                // "MfG" and an incoming "mfg" leave only "mfg". Duplicates within the file end
                // with the last one.
                settings.Snippets.RemoveAll(x => string.Equals(x.Trigger, snippet.Trigger, StringComparison.CurrentCultureIgnoreCase));
                settings.Snippets.Add(new Snippet(snippet.Trigger, snippet.Expansion));
            }
        }

        if (parts.Contains(Part.Notes) && Notes is { } notes)
            state.Notes.Restore(notes);

        // History is only added while history keeping is switched on; otherwise that section is
        // ignored.
        if (parts.Contains(Part.History) && History is { } entries && settings.KeepHistory)
            state.History.AddMissing(entries);

        // Called once even when nothing was restored; the flag tells whether settings were part of
        // the selection.
        state.SettingsChanged(parts.Contains(Part.Settings));
    }

    /// <summary>Device settings belong to one machine, so neither a backup nor the shared store carries them.</summary>
    private static readonly HashSet<string> deviceSettings =
    [
        "InputDeviceId", "InputDeviceName", "FallbackInputs", "OutputDeviceId",
        "Acceleration", "StartWithWindows", "ShownHints", "PacksLastCheck",
    ];

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums are written as
    /// camelCase strings, while numbers are still accepted on read.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
}
