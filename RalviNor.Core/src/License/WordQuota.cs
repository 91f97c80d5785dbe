namespace RalviNor.Core.License;

using System.Text.Json.Serialization;
using System.Threading;

/// <summary>
/// Plafonul săptămânal de consum de traducere (§7.3, §20.1) — rulează la nivelul aplicației, nu al
/// job-ului: cu mai multe job-uri translate simultan, practic concurent (§22.3), plafonul e pe
/// săptămână, nu pe rulare.
/// </summary>
public sealed class WordQuota
{
    public enum Crossing { None, Warning, Reached }

    /// <summary>Soclul pentru înregistrarea de mai jos.</summary>
    public interface IStorage
    {
        Usage Load();
        void Save(Usage usage);
    }

    private readonly IStorage storage;
    private readonly TimeZoneInfo zone;
    private Usage usage;
    private readonly Lock gate = new();

    public WordQuota(IStorage storage, TimeZoneInfo? zone = null)
    {
        this.storage = storage;
        this.zone = zone ?? TimeZoneInfo.Local;
        // Usage is read once here; after this point memory is the source of truth and storage is
        // only written.
        usage = storage.Load();
    }

    /// <summary>Lunea, 00:00 ora locală — săptămâna deschisă cea mai recentă.</summary>
    public static DateTimeOffset WeekStart(DateTimeOffset date, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(date, zone);
        // DayOfWeek has Sunday as 0; shifting by 6 mod 7 gives Monday 0 through Sunday 6, e.g.
        // Sunday goes back 6 days.
        var monday = local.Date.AddDays(-(((int) local.DayOfWeek + 6) % 7));
        // The offset is taken at that Monday's midnight, so a daylight-saving change during the
        // week does not move the start.
        return new DateTimeOffset(monday, zone.GetUtcOffset(monday));
    }

    /// <summary>Cuvinte numărate — tokenuri cu cel puțin o literă sau cifră.</summary>
    public static int CountedWords(string text)
        => text.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries)
            .Count(token => token.Any(char.IsLetterOrDigit));

    public int Used(DateTimeOffset now)
    {
        using var scope = gate.EnterScope();
        return UsedIn(usage, now);
    }

    /// <summary>O săptămână trecută nu mai contează; una mai nouă decât cea curentă (ceas dat înapoi) se păstrează.</summary>
    private int UsedIn(Usage current, DateTimeOffset now) =>
        current.WeekStart is {} start && !(WeekStart(now, zone) > start) ? current.Words : 0;

    /// <summary>Plafon nul ori absent: nelimitat — niciodată refuz, înregistrare neschimbată.</summary>
    public bool CanStart(int? limit, DateTimeOffset now) => limit is not {} cap || Used(now) < cap;

    /// <summary>Egal sau peste 80% din plafon — plafon nul: niciodată.</summary>
    public bool ReachesWarning(int? limit, DateTimeOffset now) => limit is {} cap && Used(now) >= cap * 0.8;

    /// <summary>Adaugă cuvintele unei traduceri; trecerea pragului de 80% sau a plafonului se semnalează o singură dată, prin valoarea de retur.</summary>
    public Crossing Record(int words, int? limit, DateTimeOffset now)
    {
        // Zero or negative words change nothing and are not saved.
        if (words <= 0)
        {
            return Crossing.None;
        }

        int before, after;
        using (gate.EnterScope())
        {
            before = UsedIn(usage, now);
            var week = WeekStart(now, zone);
            // The stored week never moves backwards; when a week rolls over, before is 0, so the
            // count starts again.
            usage = new Usage(usage.WeekStart is {} stored && stored > week ? stored : week, before + words);
            after = usage.Words;
            storage.Save(usage);
        }

        if (limit is not {} cap)
        {
            return Crossing.None;
        }

        // Reached is checked first, so a single record that crosses both 80% and the cap reports
        // only Reached.
        if (before < cap && after >= cap)
        {
            return Crossing.Reached;
        }

        // Rounding up keeps the warning at or above 80%, e.g. a cap of 1001 gives a threshold of
        // 801.
        var threshold = (int) Math.Ceiling(cap * 0.8);
        return before < threshold && after >= threshold ? Crossing.Warning : Crossing.None;
    }

    /// <summary>Suprascrie numărul de cuvinte al săptămânii curente.</summary>
    public void Set(int words, DateTimeOffset now)
    {
        using var scope = gate.EnterScope();
        usage = new Usage(WeekStart(now, zone), words);
        storage.Save(usage);
    }

    /// <summary>Starea pe disc: săptămâna deschisă, lunea 00:00 ora locală, plus cuvintele ei.</summary>
    public sealed record Usage(
        [property: JsonPropertyName("weekStart")] DateTimeOffset? WeekStart = null,
        [property: JsonPropertyName("words")] int Words = 0);

    /// <summary>Soclu în RAM pentru teste.</summary>
    public sealed class MemoryStorage : IStorage
    {
        private Usage usage = new();
        public Usage Load() => usage;
        public void Save(Usage usage) => this.usage = usage;
    }
}
