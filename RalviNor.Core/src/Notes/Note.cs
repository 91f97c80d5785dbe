using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviNor.Core.Notes;

/// <summary>Eine Notiz: der Rohtext einer Diktat-Session. Auf jedem Mac ein Eintrag.</summary>
public sealed class Note
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>
    /// Verdichtung per lokalem Sprachmodell — optional: der Faden behält den Rohtext, die Verdichtung ist ein Bonus.
    /// Null, solange keine berechnet ist.
    /// </summary>
    [JsonPropertyName("summary")]
    public string Summary { get; set; }

    /// <summary>Wann die Verdichtung berechnet wurde — daran merkt man, dass sie zum Text von eben nicht passt.</summary>
    [JsonPropertyName("summaryAt"), JsonConverter(typeof(IsoDateConverter))]
    public DateTime? SummaryAt { get; set; }

    /// <summary>Anlegen und Ändern einer Notiz sind zwei Uhren…</summary>
    [JsonPropertyName("createdAt"), JsonConverter(typeof(IsoDateConverter))]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("modifiedAt"), JsonConverter(typeof(IsoDateConverter))]
    public DateTime? ModifiedAt { get; set; }

    /// <summary>… und von welchem Gerät sie stammt.</summary>
    [JsonPropertyName("deviceID")]
    public string DeviceID { get; set; }

    [JsonIgnore]
    public DateTime Created => CreatedAt ?? DateTime.Now;

    [JsonIgnore]
    public DateTime Modified => ModifiedAt ?? Created;

    /// <summary>Notiz zum Anlegen — beide Uhren gesetzt, genau einmal: hier.</summary>
    public static Note New(string text = "")
    {
        var now = DateTime.Now;
        return new Note { Text = text, CreatedAt = now, ModifiedAt = now };
    }

    /// <summary>Kopie mit eigenem Feldsatz. Pflicht vor jeder Änderung in der Sammlung — sie ist die geteilte Wirklichkeit.</summary>
    public Note Copy() => (Note)MemberwiseClone();

    [JsonIgnore]
    public string Title
    {
        get
        {
            var first = Lines.FirstOrDefault() ?? "";
            // Lines over 60 chars are cut to 57 plus "…", e.g. a 100-char first line yields at
            // most 58 chars.
            return first.Length > 60 ? first[..57].TrimEnd() + "…" : first;
        }
    }

    [JsonIgnore]
    public string Preview
    {
        get
        {
            var rest = string.Join(" ", Lines.Skip(1));
            // A single long line has no rest, so the full text is shown instead of an empty
            // preview, since the title alone cut it off.
            return rest.Length == 0 && Title.EndsWith('…') ? Text.Trim() : rest;
        }
    }

    /// <summary>
    /// Die Liste zeigt statt des rohen Anfangs die Verdichtung — Titel und Archiv bleiben beim Rohtext,
    /// sie ordnen, was in der Notiz steht. Ohne Verdichtung unverändert.
    /// </summary>
    [JsonIgnore]
    public string ListPreview
    {
        get
        {
            if (Summary is not { } summary) return Preview;
            var lines = summary
                .Split(['\r', '\n'])
                .Select(line => line.Trim())
                // Das Aufzählungszeichen "- " der Verdichtung trägt in der einzeiligen Vorschau nichts.
                .Select(line => line.StartsWith("- ", StringComparison.Ordinal) ? line[2..] : line)
                .Where(line => line.Length > 0);
            // Each summary line becomes one segment; "- a\n\n- b" becomes "a · b".
            return string.Join(" · ", lines);
        }
    }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);

    /// <summary>Ist eine Verdichtung da und der Rohtext dazu schon neuer, als sie ist?</summary>
    [JsonIgnore]
    public bool SummaryIsOutdated => Summary != null && SummaryAt is { } at && Modified > at.AddSeconds(1);

    private IEnumerable<string> Lines => Text
        .Split(new[] { '\r', '\n' })
        .Select(line => line.Trim())
        .Where(line => line.Length > 0);

    /// <summary>Normalisieren vor jeder Änderung — die Engine liefert mal \r, mal \r\n, und das darf nicht als Änderung zählen.</summary>
    public static string Normalized(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Der Text für Kopieren und Teilen, nach Wahl der Person. Der Rohtext ist und bleibt das, was in der Notiz steht —
    /// er wird nie "bereinigt" (Grundsatz: RalviNor ordnet die Rede, es redet sie nicht um).
    /// </summary>
    public string ShareText(NoteShare content, string summaryHeading = "Zusammenfassung", string noteHeading = "Notiz")
    {
        var note = Text.Trim();
        var summary = (Summary ?? "").Trim();
        return content switch
        {
            NoteShare.Note    => note,
            NoteShare.Summary => summary,
            _ => summary.Length == 0 ? note : $"{summaryHeading}\n{summary}\n\n{noteHeading}\n{note}",
        };
    }
}

/// <summary>Liest und schreibt das ISO-Datum in UTC — so spricht jedes Gerät dieselbe Sprache.</summary>
public sealed class IsoDateConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType == JsonTokenType.Number)
        {
            // Numeric timestamps count seconds from the 2001-01-01 UTC epoch; e.g. 86400 reads as
            // 2001-01-02 00:00 UTC, then shown in local time.
            var epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(reader.GetDouble()).ToLocalTime();
        }
        var text = reader.GetString();
        // RoundtripKind keeps a trailing Z as UTC, so ToLocalTime shifts it once rather than
        // treating it as local.
        return text == null ? null
            : DateTime.Parse(text, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value is not { } v) { writer.WriteNullValue(); return; }
        // Seconds only: fractions are dropped on write, so a reloaded time can sit up to a second
        // before the in-memory one.
        writer.WriteStringValue(v.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture));
    }
}
