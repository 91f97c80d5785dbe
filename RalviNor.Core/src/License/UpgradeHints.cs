using System.Globalization;

namespace RalviNor.Core.License;

/// <summary>
/// Every sentence that tells the user the app runs in the free version — in one table.
/// </summary>
/// <remarks>
/// The default language is German; the wordings are written with the umlauts (ü/ö/ä),
/// never the ASCII fold.
/// </remarks>
public static class UpgradeHints
{
    public const string WeeklyLimitReached = "Wochenlimit erreicht. Mit Pro unbegrenzt.";

    /// <summary>Shown when the command mode is used without Pro.</summary>
    public const string CommandModeIsPro = "Den Befehlsmodus gibt es mit Pro.";

    /// <summary>
    /// The notice when a recording hits its length cap, by tier.
    /// </summary>
    public static string LengthLimitReached(bool pro)
        => pro ? "15 Minuten erreicht. Der Text ist eingefügt."
               : "2 Minuten erreicht. Mit Pro bis zu 15 Minuten.";

    /// <summary>
    /// <c>"2.114 von 15.000 Wörtern diese Woche"</c> — the weekly usage figure.
    /// </summary>
    /// <remarks>
    /// "de-DE", not the ambient culture: on an en-US install the ambient culture would give
    /// <c>2,114 von 15,000 Wörtern diese Woche</c>.
    /// </remarks>
    public static string WeeklyWords(int used, int limit)
        => used.ToString("N0", NumberFormatInfo.GetInstance(CultureInfo.GetCultureInfo("de-DE")))
          + " von "
          + limit.ToString("N0", NumberFormatInfo.GetInstance(CultureInfo.GetCultureInfo("de-DE")))
          + " Wörtern diese Woche";

    /// <summary>
    /// Only exactly 1 is singular; 0 and negative values use the plural form.
    /// </summary>
    public static string TrialDaysLeft(int days)
        => days == 1
            ? "Testphase: letzter Tag"
            : $"Testphase: noch {days} Tage";

    /// <summary>
    /// The trial's on-screen notices. Pure, and returning at most one sentence: "the trial is
    /// over" and both countdowns cannot hold at the same moment.
    /// </summary>
    /// <param name="once">
    /// The app's remember-once: true the first time a key is asked for. It is a parameter,
    /// not ambient state, so tests do not move the state of the installed app.
    /// </param>
    public static string? TrialNotice(LicenseStatus status, DateTimeOffset now, Func<string, bool> once)
    {
        switch (status.Trial)
        {
            case LicenseStatus.TrialPhase.Expired:
                // The once key has no trial stamp, so only the first expired trial ever gets this
                // notice.
                return once("trialEnded") ? "Die Testphase ist vorbei. RalviNor läuft als Free weiter." : null;

            case LicenseStatus.TrialPhase.Active when status.TrialEnds is { } ends:
                // A missing day count is taken as 0, which falls through to the ends-soon notice
                // below.
                var days = status.TrialDaysLeft(now) ?? 0;
                var token = ends.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

                // The ends stamp is in the key, so each trial's notices are shown once
                // and a later trial announces its days again.
                if (days == 1 && once($"trialLastDay.{token}"))
                {
                    return "Letzter Tag der Testphase.";
                }

                // Reached with 1 day left only after the last-day key was already used, so that
                // day shows no second notice.
                if (days <= 3 && once($"trialEndsSoon.{token}"))
                {
                    // With days at 0 this reads "in 0 Tagen"; with 2 or 3 days the plural is
                    // correct.
                    return $"Die Testphase endet in {days} Tagen.";
                }

                return null;

            default:
                return null;
        }
    }
}
