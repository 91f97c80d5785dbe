using System.IO;
using System.Net.Http;
using RalviNor.Core.Net;
using Velopack;
using Velopack.Sources;

namespace RalviNor.App;

/// <summary>
/// Prüft täglich, ob es eine neue Version gibt, lädt sie und spielt sie beim
/// nächsten Start ein. Läuft die App nicht aus einer Installation, gibt es keine
/// Updates.
/// </summary>
internal sealed class Updates
{
    public static Uri Feed { get; } = SetUpFeed();
    public enum Phase { NotInstalled, Idle, Checking, UpToDate, Downloading, Ready, Failed }

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly UpdateManager? manager;
    private readonly Lock gate = new();
    private bool busy;

    // Vor jeder Prüfung fragen, ob sie passt — standardmäßig immer.
    public Func<bool> AutoCheck { get; set; } = () => true;

    public Phase State { get; private set; }
    public string? Available { get; private set; }
    public int Percent { get; private set; }
    public string? Notes { get; private set; }
    public string? Error { get; private set; }
    public DateTime? LastCheck { get; private set; }
    public event Action? Changed;

    public Updates()
    {
        try
        {
            var http = LordavanHttp.Create(LicenseManager.AppVersion,
                LicenseManager.NetworkAudit ? line => Log.Write("network-audit " + line) : null,
                timeout: TimeSpan.FromMinutes(2),
                testOrigin: Feed.Host == Endpoints.Updates.Host ? null : Feed);
            var manager = new UpdateManager(
                new SimpleWebSource(Feed, new Downloader(http), 30),
                locator: null);
            // The manager is kept only for an installed copy. Without it every public method
            // returns early.
            if (manager.IsInstalled) this.manager = manager;
        }
        catch (Exception ex) { Log.Write("Updates: " + ex.Message); }

        // Reads the original field here, not the local variable. An install that cannot be used,
        // or a constructor that threw, ends in NotInstalled. A download left over from a previous
        // run starts in Ready.
        State = manager is null ? Phase.NotInstalled
            : manager.UpdatePendingRestart is not null ? Phase.Ready : Phase.Idle;
        Available = manager?.UpdatePendingRestart?.Version?.ToString();
        Notes = manager?.UpdatePendingRestart?.NotesMarkdown;
    }

    /// <summary>Die Notizen zwischen der laufenden und der verfügbaren Version.</summary>
    public string? NewNotes => Available is null ? null
        : ReleaseNotesWindow.Between(Notes, CurrentVersion, Available);

    public bool IsInstalled => manager is not null;
    public string CurrentVersion => manager?.CurrentVersion?.ToString() ?? LicenseManager.AppVersion;

    /// <summary>Prüft regelmäßig — beim Start nach kurzem Warten, danach alle 24 Stunden.</summary>
    public void Start()
    {
        if (manager is null) return;
        _ = Task.Run(async () =>
        {
            // A network audit checks after 5 seconds instead of 3 minutes, and it also ignores
            // AutoCheck.
            await Task.Delay(LicenseManager.NetworkAudit ? TimeSpan.FromSeconds(5) : FirstCheck);
            while (true)
            {
                if (AutoCheck() || LicenseManager.NetworkAudit) await CheckAsync();
                await Task.Delay(Interval);
            }
        });
    }

    /// <summary>Prüft jetzt und lädt, falls es etwas Neues gibt.</summary>
    public async Task CheckAsync()
    {
        if (manager is null) return;
        // Checking and setting the flag under one lock lets the timer loop and a manual check
        // never run a download at the same time. Once a version is ready, further checks return
        // early until restart.
        lock (gate) { if (busy || State == Phase.Ready) return; busy = true; }
        try
        {
            Set(Phase.Checking);
            var update = await manager.CheckForUpdatesAsync();
            // Only a check that succeeds moves LastCheck; a failure keeps the previous time.
            LastCheck = DateTime.Now;
            if (update is null) { Set(Phase.UpToDate); return; }

            Available = update.TargetFullRelease.Version.ToString();
            Notes = update.TargetFullRelease.NotesMarkdown;
            Log.Write($"Update: Version {Available} gefunden, wird geladen"
                + (string.IsNullOrEmpty(Notes) ? ", ohne Neuerungen im Feed" : ""));
            Percent = 0;
            Set(Phase.Downloading);
            await manager.DownloadUpdatesAsync(update,
                p => { if (p != Percent) { Percent = p; Changed?.Invoke(); } });
            Log.Write($"Update: Version {Available} bereit, wird beim nächsten Start eingespielt");
            Set(Phase.Ready);
        }
        catch (Exception ex)
        {
            // Der Ursachentyp wird mitgeschrieben: Aus einer Zeile ließe sich sonst nicht holen,
            // ob hier ein TLS-, ein Weiterleitungs- oder ein Netzfehler vorliegt.
            Error = ex is LordavanHttp.BlockedHostException or HttpRequestException
                ? "Der Update-Server ist nicht erreichbar."
                : ex.Message;
            Log.Write($"Update fehlgeschlagen: {ex.GetType().Name}: {ex.Message}");
            Set(Phase.Failed);
        }
        finally { lock (gate) busy = false; }
    }

    /// <summary>Bittet die Anwendung, neu zu starten und die wartende Version einzuspielen.</summary>
    public event Action? RestartRequested;
    public void RequestRestart() => RestartRequested?.Invoke();

    public void RestartNow()
    {
        var pending = manager?.UpdatePendingRestart;
        if (pending is null) return;

        var version = pending.Version.ToString();
        // The first restart for a version runs silently. If the marker file already names this
        // version, that silent run did not take effect, so the windowed updater is used instead.
        var silent = !TriedSilently(version);
        Log.Write($"Update: Neustart mit Version {version}" + (silent ? ", still" : ", mit Fenster (still eingespielt hatte es nicht gewirkt)"));
        if (!silent) { manager!.ApplyUpdatesAndRestart(pending); return; }

        // Vermerken, dass das hier der stille Lauf ist — schlägt er im Updater fehl, ohne eine
        // Zeile zu schreiben, entscheidet gerade der nächste Start.
        try { File.WriteAllText(SilentTryFile, version); } catch (IOException) { }
        manager!.WaitExitThenApplyUpdates(pending, silent: true);
    }

    /// <summary>
    /// Die auf dem Datenträger wartende Version — aber nur, falls deren stiller Einspielversuch noch
    /// nicht geschehen ist. Damit fällt ein Fehlschlag in den Ablauf mit Fenster zurück, statt sich
    /// zu verstecken.
    /// </summary>
    public string? ApplyAtStart
    {
        get
        {
            var version = manager?.UpdatePendingRestart?.Version?.ToString();
            // Returns null once the silent attempt for this version is on record, so startup does
            // not try the silent path twice.
            return version is null || TriedSilently(version) ? null : version;
        }
    }
    private static string SilentTryFile => Path.Combine(AppPaths.Data, "update-silent.txt");
    private static bool TriedSilently(string version)
    {
        // A file that cannot be read counts as not tried, so this errs toward the silent attempt.
        try { return File.Exists(SilentTryFile) && File.ReadAllText(SilentTryFile).Trim() == version; }
        catch (IOException) { return false; }
    }

    private void Set(Phase phase)
    {
        State = phase;
        // An error message stays only while the state is Failed.
        if (phase != Phase.Failed) Error = null;
        Changed?.Invoke();
    }

    public string StatusLine => State switch
    {
        Phase.NotInstalled => "Updates gibt es für die installierte App; dieser Build kommt aus dem Repository.",
        Phase.Checking => "Suche nach Updates …",
        Phase.Downloading => $"Version {Available} wird geladen … {Percent} %",
        Phase.Ready => $"Version {Available} ist bereit und wird beim nächsten Start eingespielt.",
        Phase.UpToDate => $"Aktuell (geprüft {LastCheck:HH:mm} Uhr).",
        Phase.Failed => "Suche fehlgeschlagen: " + Error,
        _ => "Sucht automatisch täglich nach Updates.",
    };

    /// <summary>Fällt beim Deinstallieren an — der Eintrag im Autostart darf nicht zurückbleiben.</summary>
    public static void OnUninstall()
    {
        Autostart.RemoveForThisCopy();
        // Modelle und Cache verschwinden mit der Anwendung — aber nur im Standardordner,
        // nicht in einem eigenen Datenordner.
        if (!AppPaths.IsDevelopmentBuild && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR")))
            foreach (var path in new[] { AppPaths.Models, Path.Combine(AppPaths.Data, "cache") })
                try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
                catch (Exception) { }
    }


    // --- Download --------------------------------------------------------

    // Ein eigener Feed aus RALVINOR_UPDATES_URL gilt nur für Entwicklungsbuilds und
    // eigene Datenordner; sonst der Standard-Feed zur Hauptversion.
    private static Uri SetUpFeed()
    {
        if ((AppPaths.IsDevelopmentBuild || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR")))
            && Uri.TryCreate(Environment.GetEnvironmentVariable("RALVINOR_UPDATES_URL"), UriKind.Absolute, out var custom))
            return new Uri(custom.AbsoluteUri.TrimEnd('/') + "/");
        return Endpoints.UpdatesFor(LicenseManager.Version.Major);
    }

    private sealed class Downloader(HttpClient http) : IFileDownloader
    {
        private static string Plain(string url) => url.Split('?', 2)[0];

        public async Task DownloadFile(string url, string targetFile, Action<int>? progress,
            IDictionary<string, string>? headers, double timeout, CancellationToken cancelToken)
        {
            // Query strings are cut off before every request, so the server only ever sees the
            // bare file path; any parameters the feed source appends are dropped.
            using var response = await http.GetAsync(Plain(url), HttpCompletionOption.ResponseHeadersRead, cancelToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var body = await response.Content.ReadAsStreamAsync(cancelToken);
            await using var file = File.Create(targetFile);
            var buffer = new byte[1 << 20];
            long done = 0;
            int reported = -1;
            int read;
            while ((read = await body.ReadAsync(buffer, cancelToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                done += read;
                // Without a Content-Length header the bar stays at 0 until the end. Example: 30 MB
                // of 120 MB gives 30 * 100 / 120 = 25 %. Multiplying before dividing keeps small
                // steps from rounding to zero.
                int percent = total > 0 ? (int)(done * 100 / total) : 0;
                // Progress is reported only when the whole percent changes, so a large file calls
                // back at most about 101 times instead of once per 1 MB read.
                if (percent != reported) progress?.Invoke(reported = percent);
            }
        }

        public Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout)
            => http.GetByteArrayAsync(Plain(url));
        public Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
            => http.GetStringAsync(Plain(url));
    }
}
