using System.Runtime.InteropServices;
using Windows.System.Power;

namespace RalviNor.App;

/// <summary>
/// Stellt den Windows-Energiemodus während eines Diktats im Akkubetrieb auf
/// „Beste Leistung“ und legt den vorherigen Modus danach wieder zurück.
/// </summary>
internal static partial class PowerBoost
{
    /// <summary>
    /// Scheme used as the boost target and compared against the current and effective overlay.
    /// </summary>
    private static readonly Guid BestPerformance = new("ded574b5-45a0-4f42-8737-46345c09c238");

    /// <summary>
    /// Delay before End restores, so short pauses between dictations do not flip the power mode
    /// back and forth.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(2);

    private static Guid? previous;
    // Umstellen schlug fehl: ab dann kein Leistungsschub mehr bis zum
    // nächsten Start.
    private static bool failed;
    // Eine Weigerung von Windows wird nur einmal in Folge ins Log geschrieben.
    private static bool refusedLogged;
    private static CancellationTokenSource? pendingEnd;

    /// <summary>Wo der alte Modus liegt, solange der Schub aktiv ist.
    /// Überlebt einen Absturz: nach dem nächsten Start legt
    /// <see cref="RestoreLeftover"/> ihn wieder zurück.</summary>
    private static string StateFile => Path.Combine(AppPaths.Data, "power-boost.json");

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerGetEffectiveOverlayScheme(out Guid scheme);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerGetActualOverlayScheme(out Guid scheme);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerSetActiveOverlayScheme(Guid scheme);

    /// <summary>Der eingestellte Energiemodus.</summary>
    private static Guid? Current()
    {
        try
        {
            return PowerGetActualOverlayScheme(out var scheme) == 0 ? scheme : null;
        }
        catch (Exception)
        {
            // Die DLL fehlt: wir tun dann einfach nichts, das Diktat läuft
            // ohne Leistungsschub weiter
            return null;
        }
    }

    private static Guid? Effective()
    {
        try
        {
            return PowerGetEffectiveOverlayScheme(out var scheme) == 0 ? scheme : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Bei eingeschaltetem Energiesparer gibt es keinen Leistungsschub.</summary>
    private static bool EnergySaverOn
    {
        get
        {
            try { return PowerManager.EnergySaverStatus == EnergySaverStatus.On; }
            catch (Exception) { return false; }
        }
    }

    private static string Name(Guid scheme) => scheme.ToString() switch
    {
        "ded574b5-45a0-4f42-8737-46345c09c238" => "Beste Leistung",
        "961cc777-2547-4f9d-8174-7d86181b8a7a" => "Beste Energieeffizienz",
        "00000000-0000-0000-0000-000000000000" => "Ausbalanciert",
        var id => id,
    };

    /// <summary>Schaltet für das Diktat auf „Beste Leistung“, wenn der
    /// Leistungsschub eingeschaltet ist und der Rechner im Akkubetrieb läuft.</summary>
    public static void Begin(Settings settings)
    {
        // A pending delayed End is cancelled first, so a new dictation inside the grace period
        // keeps the boost instead of having it restored underneath.
        pendingEnd?.Cancel();
        pendingEnd = null;
        // A boost already active (previous set) is kept as is; after one failed switch no further
        // attempt is made until restart.
        if (previous is not null || failed || !settings.BoostOnBattery
            || !HardwareInfo.OnBattery || EnergySaverOn)
        {
            return;
        }

        var current = Current();
        // Null means the mode could not be read; if it is already best performance there is
        // nothing to put back, so nothing is recorded.
        if (current is null || current == BestPerformance)
        {
            return;
        }

        // Erst merken, dann umstellen: stolpern wir dazwischen, bleibt der
        // Stand nachvollziehbar und wird beim nächsten Start zurückgelegt.
        try { File.WriteAllText(StateFile, current.Value.ToString()); }
        catch (Exception e)
        {
            Log.Write("Energiemodus nicht gemerkt (" + e.Message + "), kein Leistungsschub");
            return;
        }

        uint rc;
        try { rc = PowerSetActiveOverlayScheme(BestPerformance); }
        catch (Exception e) { rc = uint.MaxValue; Log.Write("Energiemodus: " + e.Message); }
        if (rc != 0)
        {
            failed = true;
            Delete();
            Log.Write($"Energiemodus nicht umgestellt (Fehler {rc}); " +
                      "kein Leistungsschub bis zum nächsten Start");
            return;
        }

        // Auch Fehler 0 ist keine Bestätigung: Windows kann den Modus
        // trotzdem verweigern.
        if (Effective() is { } actual && actual != BestPerformance)
        {
            // Windows refused the mode, so the requested scheme is set back to the one read before
            // and the state file is removed, leaving nothing to restore later.
            PowerSetActiveOverlayScheme(current.Value);
            Delete();
            if (!refusedLogged)
            {
                Log.Write("Energiemodus: Windows lässt " +
                          $"„Beste Leistung“ gerade nicht zu (wirksam bleibt {Name(actual)}), " +
                          "kein Leistungsschub");
            }
            // Set after the check so that repeated refusals log once; a successful boost clears
            // it, so the next refusal is logged again.
            refusedLogged = true;
            return;
        }

        refusedLogged = false;
        previous = current;
        Log.Write($"Energiemodus: {Name(BestPerformance)} für das Diktat " +
                  $"(vorher {Name(current.Value)})");
    }

    /// <summary>
    /// async void: callers cannot await or observe it; the restore runs after the grace delay
    /// unless Begin or Restore cancels the token.
    /// </summary>
    public static async void End()
    {
        if (previous is null)
        {
            return;
        }

        pendingEnd?.Cancel();
        // Each End replaces the token, so of several quick End calls only the last one restores.
        var token = (pendingEnd = new CancellationTokenSource()).Token;
        try
        {
            await Task.Delay(Grace, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Restore();
    }

    /// <summary>Sofortige Rückstellung (App wird beendet).</summary>
    public static void Restore()
    {
        pendingEnd?.Cancel();
        pendingEnd = null;
        if (previous is not { } before)
        {
            return;
        }

        previous = null;
        PutBack(before);
    }

    /// <summary>Legt einen liegengebliebenen Modus zurück (Absturz während
    /// des Diktats).</summary>
    public static void RestoreLeftover()
    {
        // While a boost of this run is active, the state file belongs to it and must not be
        // restored here.
        if (previous is not null)
        {
            return;
        }

        try
        {
            if (File.Exists(StateFile)
                && Guid.TryParse(File.ReadAllText(StateFile).Trim(), out var before))
            {
                PutBack(before);
            }
        }
        catch (IOException) { }
    }

    private static void PutBack(Guid before)
    {
        // Im Netzbetrieb bleibt der Schub liegen; zurückgelegt wird beim
        // nächsten Akkubetrieb.
        if (!HardwareInfo.OnBattery)
        {
            Log.Write($"Energiemodus: Netzbetrieb, {Name(before)} für den Akku folgt " +
                      "beim nächsten Akkubetrieb");
            return;
        }

        // Nur zurückstellen, wenn der Schub noch wirkt. Wurde der Modus
        // inzwischen von Hand geändert, bleibt er so.
        if (Current() is { } now && now == BestPerformance)
        {
            var rc = PowerSetActiveOverlayScheme(before);
            Log.Write(rc == 0 ? $"Energiemodus zurück auf {Name(before)}"
                              : $"Energiemodus nicht zurückgestellt (Fehler {rc})");
            // On failure the state file is kept so a later RestoreLeftover can try again.
            if (rc != 0)
            {
                return;
            }
        }
        else
        {
            Log.Write("Energiemodus inzwischen von Hand geändert, bleibt so");
        }

        // Reached when the mode was put back or changed by hand; in both cases nothing is left to
        // restore.
        Delete();
    }

    private static void Delete()
    {
        try { File.Delete(StateFile); }
        catch (IOException) { }
    }

    /// <summary>
    /// Legt einen liegengebliebenen Schub zurück, sobald der Rechner in den
    /// Akkubetrieb wechselt, damit dafür kein Neustart nötig ist.
    /// </summary>
    public static void WatchPowerSource()
    {
        try
        {
            // The handler only looks at the switch to battery, matching PutBack, which does
            // nothing on mains power.
            PowerManager.PowerSupplyStatusChanged += (_, _) =>
            {
                if (HardwareInfo.OnBattery)
                {
                    RestoreLeftover();
                }
            };
        }
        catch (Exception)
        {
            // WinRT-Power-Manager nicht auflösbar:
            // dann bleibt es bei der Zurücklegung beim nächsten Start
        }
    }
}
