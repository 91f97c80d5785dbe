namespace RalviNor.Core.License;

using System.Text.Json.Serialization;
using System.Threading;

/// <summary>
/// The weekly cap on words used — it runs at the level of the application, not of the
/// job: with several jobs running at the same time, practically concurrently, the cap is per
/// week, not per run.
/// </summary>
public sealed class WordQuota
{
    public enum Crossing { None, Warning, Reached }

    /// <summary>The storage for the record below.</summary>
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

    /// <summary>Monday, 00:00 local time — the most recent open week.</summary>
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

    /// <summary>Counted words — tokens with at least one letter or digit.</summary>
    public static int CountedWords(string text)
        => text.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries)
            .Count(token => token.Any(char.IsLetterOrDigit));

    public int Used(DateTimeOffset now)
    {
        using var scope = gate.EnterScope();
        return UsedIn(usage, now);
    }

    /// <summary>A past week no longer counts; one newer than the current one (clock turned back) is kept.</summary>
    private int UsedIn(Usage current, DateTimeOffset now) =>
        current.WeekStart is {} start && !(WeekStart(now, zone) > start) ? current.Words : 0;

    /// <summary>A null or absent cap: unlimited — never a refusal, the record unchanged.</summary>
    public bool CanStart(int? limit, DateTimeOffset now) => limit is not {} cap || Used(now) < cap;

    /// <summary>At or above 80% of the cap — a null cap: never.</summary>
    public bool ReachesWarning(int? limit, DateTimeOffset now) => limit is {} cap && Used(now) >= cap * 0.8;

    /// <summary>Adds the words of one use; crossing the 80% threshold or the cap is signalled once, through the return value.</summary>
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

    /// <summary>Overwrites the word count of the current week.</summary>
    public void Set(int words, DateTimeOffset now)
    {
        using var scope = gate.EnterScope();
        usage = new Usage(WeekStart(now, zone), words);
        storage.Save(usage);
    }

    /// <summary>The state on disk: the open week, Monday 00:00 local time, plus its words.</summary>
    public sealed record Usage(
        [property: JsonPropertyName("weekStart")] DateTimeOffset? WeekStart = null,
        [property: JsonPropertyName("words")] int Words = 0);

    /// <summary>In-memory storage for tests.</summary>
    public sealed class MemoryStorage : IStorage
    {
        private Usage usage = new();
        public Usage Load() => usage;
        public void Save(Usage usage) => this.usage = usage;
    }
}
