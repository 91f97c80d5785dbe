/*
 * Builds the plain-text diagnostic report from the app state in five sections: app, PC, settings,
 * state and the log of the last day. All lines are collected in one list, joined with '\n', and
 * only then masked for the profile path and the user name, so the log lines are masked too. The
 * log is read from the shared log file and passed through Feedback.WithoutDictatedText before
 * being added. The processor name comes from the registry and the power state from PowerManager,
 * and any failure there yields "?" instead of aborting the report.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalviNor.Core;
using RalviNor.Core.Net;

namespace RalviNor.App;

// Der Diagnosebericht (Support → "Diagnose kopieren") — gekürzt und bereinigt, ohne diktierten Text. Das
// Entfernen des diktierten Texts liegt in RalviNor.Core.Net.Feedback. Hier werden die plattformabhängigen
// Angaben gesammelt (RegistryKey, Windows.System.Power).
internal static class DiagnosticReport
{
    /// <summary>
    /// The cap is applied last, after the 24-hour window and after dropping empty lines, and it
    /// keeps the newest lines.
    /// </summary>
    private const int MaxLogLines = 3000;

    // Aus Environment.OSVersion; ab Build 22000 ist es Windows 11.
    public static string OsVersion
    {
        get
        {
            var v = Environment.OSVersion.Version;
            // Any build below 22000 is reported as 10, so build 22631 gives "Windows 11 (Build
            // 22631)" and 19045 gives "Windows 10 (Build 19045)".
            return $"Windows {(v.Build >= 22000 ? "11" : "10")} (Build {v.Build})";
        }
    }

    public static string Create(AppState state)
    {
        static string Yes(bool value) => value ? "ja" : "nein";

        var settings = state.Settings;
        var license = state.License;

        var lines = new List<string> { "== App" };
        lines.Add($"Version: {LicenseManager.DisplayVersion} ({(AppPaths.IsDevelopmentBuild ? "Entwicklungs-Build" : "installiert")})");
        // Outside a beta build this prints "nein". In a beta build a null license prints "aktiv",
        // because null == true is false.
        lines.Add($"Beta: {(LicenseManager.IsBetaBuild ? license?.Status.BetaEnded == true ? "beendet" : "aktiv" : "nein")}, " +
                  $"Testphase: {license?.Status.Trial?.ToString() ?? "–"}");
        // A null license collapses the whole entry to "nicht geprüft". The "u" pattern with the
        // invariant culture keeps the timestamp identical whatever the UI language.
        lines.Add($"Lizenz: {(license is null ? "nicht geprüft" : $"{license.Status.License?.ToString() ?? "keine"}, " +
                  $"Pro: {Yes(license.Status.Pro)}, Server: {license.Which}, " +
                  $"letzte Prüfung: {license.Record.LastCheck?.ToString("u", CultureInfo.InvariantCulture) ?? "nie"}")}");
        lines.Add("");
        lines.Add("== PC");
        lines.Add("Hardware: " + state.Hardware.Describe(false));
        lines.Add($"Automatische Wahl: {state.Tier.Model} auf {state.Tier.Device} ({state.Tier.Reason})");
        lines.Add($"Windows: {OsVersion}, {(Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit")}, {RuntimeInformation.OSArchitecture}");
        lines.Add($"Prozessor: {Processor()} ({Environment.ProcessorCount} logische Kerne)");
        // Divides by 10^9, not 2^30, so 16 GiB (17,179,869,184 bytes) prints as "17 GB".
        lines.Add($"Arbeitsspeicher: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1e9:F0} GB");
        lines.Add("Stromversorgung: " + Power());
        lines.Add("Systemsprache: " + CultureInfo.CurrentUICulture.Name);
        lines.Add("");
        lines.Add("== Einstellungen");
        lines.Add($"Diktiertaste: {settings.Key}, Freihand-Taste: {settings.HandsFreeKey?.ToString() ?? "keine"}, " +
                  $"Befehlstaste: {settings.CommandKey?.ToString() ?? "keine"}");
        lines.Add($"KI-Überarbeitung: {settings.Model} → {state.EffectiveModel} auf {state.LoadedDevice ?? "–"}, " +
                  $"Beschleunigung: {settings.Acceleration}{(state.GpuBlocked ? " (Grafikkarte gesperrt)" : "")}, " +
                  $"Diktiersprache: {settings.Language}, E-Mail-Format: {Yes(settings.EmailLayout)}");
        lines.Add($"Zwischenablage wiederherstellen: {Yes(settings.RestoreClipboard)}, " +
                  $"Töne: {Yes(settings.PlaySounds)} ({settings.StartSound}), " +
                  $"andere Wiedergabe leiser: {Yes(settings.LowerAudioWhileRecording)}, " +
                  $"Stimmen im Hintergrund ignorieren: {Yes(settings.IgnoreBackgroundVoices)}");
        lines.Add($"Remote Desktop: {settings.RemoteDesktopMethod}, Citrix: {settings.CitrixMethod}");
        lines.Add($"Wörterbuch-Vorschläge aus Korrekturen: {Yes(settings.AutoLearn)}, auch in Code: {Yes(settings.AutoLearnInCode)}, " +
                  $"offen: {state.Suggestions.Items.Count}");
        lines.Add($"Pakete: Coding {Yes(settings.CodingOn)}, Medizin {Yes(settings.MedicalOn)}, Recht & Steuern {Yes(settings.LegalOn)}");
        // An empty feature set is shown as "Free", otherwise the entitlements' own ToString.
        lines.Add("Freigaben: " + (state.Entitlements.Features.Count == 0 ? "Free" : state.Entitlements.ToString()));
        lines.Add($"Verlauf: {Yes(settings.KeepHistory)} ({settings.HistoryRetentionDays} Tage), Statistik: {Yes(settings.CollectStats)}");
        lines.Add("Mikrofon: " + (settings.InputDeviceName ?? "Standard"));
        lines.Add($"Wörterbuch-Einträge: {settings.Dictionary.Count}, Snippets: {settings.Snippets.Count}, Verlaufseinträge: {state.History.Items.Count}");
        lines.Add("");
        lines.Add("== Zustand");
        lines.Add("Spracherkennung: " + state.SpeechStatus);
        lines.Add("KI-Überarbeitung: " + state.ModelStatus);
        lines.Add("Status: " + state.StatusLine);
        lines.Add(state.PillStatus);
        lines.Add("");
        lines.Add("== Protokoll (24 Stunden, ohne diktierten Text)");
        lines.AddRange(Feedback.WithoutDictatedText(LogLines()));

        // Der Benutzername steht in jedem Pfad, und der Bericht wird eingefügt, wie er ist. Zuerst wird der
        // Profilpfad ersetzt, danach jedes Vorkommen des Benutzernamens (er kann außerdem im Namen des Geräts
        // stehen); sehr kurze Namen bleiben stehen.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var report = string.Join('\n', lines);
        // String.Replace throws on an empty search string, so this check also guards an empty
        // profile path. A three-character root such as "C:\" would mask every path on that drive.
        // Masking the path first yields "%USERPROFILE%" rather than a path containing
        // "%USERNAME%".
        if (home.Length > 3)
        {
            report = report.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        var userName = Environment.UserName;
        if (userName is null || userName.Length < 3)
        {
            return report;
        }
        // The match ignores case, so a name "ABC" also masks "abc" in lowercase paths or device
        // names.
        return report.Replace(userName, "%USERNAME%", StringComparison.OrdinalIgnoreCase);
    }

    // Der letzte Tag des Protokolls (die Zeilen beginnen mit "yyyy-MM-dd HH:mm:ss"), höchstens MaxLogLines Zeilen.
    private static IEnumerable<string> LogLines()
    {
        string[] lines;
        try
        {
            // FileShare.ReadWrite allows opening the file while the logger still has it open for
            // writing.
            using var stream = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Trimming '\r' handles both CRLF and LF endings. A trailing newline leaves an empty
            // last entry, which the filter at the end drops.
            lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }
        catch (IOException)
        {
            return ["(Protokoll nicht lesbar)"];
        }

        // Von hinten bis zur ersten Zeile, die älter als 24 Stunden ist; Zeilen ohne Zeitstempel dazwischen werden
        // mitgenommen.
        var since = DateTime.Now.AddHours(-24);
        // If no timestamped line falls within the window, from stays at Length and the slice is
        // empty.
        var from = lines.Length;
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            // The length check must come first, because slicing a shorter line with [..19] would
            // throw. Lines that fail to parse leave from unchanged.
            if (lines[i].Length >= 19 && DateTime.TryParseExact(lines[i][..19], "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
            {
                if (stamp < since)
                {
                    break;
                }
                from = i;
            }
        }
        // Drops empty lines before TakeLast, so they don't count against the cap.
        return lines[from..].Where(l => l.Length > 0).TakeLast(MaxLogLines);
    }

    // Aus der Registry.
    private static string Processor()
    {
        try
        {
            // Reads only the key of the first processor. A missing key gives null and ends as "?".
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "?";
        }
        catch (Exception)
        {
            return "?";
        }
    }

    private static string Power()
    {
        try
        {
            var status = Windows.System.Power.PowerManager.PowerSupplyStatus;
            var percent = Windows.System.Power.PowerManager.RemainingChargePercent;
            // Only NotPresent counts as battery and shows the charge. Every other status is
            // printed by name after "Netz", for example "Netz (Adequate)".
            return status == Windows.System.Power.PowerSupplyStatus.NotPresent ? $"Akku ({percent} %)" : $"Netz ({status})";
        }
        catch (Exception)
        {
            return "?";
        }
    }
}
