/*
 * Manages the app's license state. It picks the live or test license server, loads a LicenseRecord
 * from a DPAPI-encrypted file and turns it into a LicenseStatus by verifying its beta, trial and
 * license tokens against that server's signing keys and this machine's device hash. An hourly
 * background loop calls CheckIfDueAsync, which requests beta tokens, registers a locally started
 * trial with the server, revalidates the license and schedules retries. ActivateAsync,
 * DeactivateAsync and the checkout methods act on user request. Persisting goes through Save,
 * which writes the file and then calls Recompute; Recompute and SetBusy raise Changed. Simulate
 * swaps record, status and quota in memory, after which Save, Recompute and the checks do nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RalviNor.Core;
using RalviNor.Core.License;
using License = RalviNor.Core.License;
using Net = RalviNor.Core.Net;

namespace RalviNor.App;

/// <summary>
/// Hält die Lizenz: freischalten, beim Server prüfen, speichern, auflösen.
/// </summary>
sealed class LicenseManager
{
    /// <summary>
    /// Wartezeiten bis zum nächsten Versuch nach vorübergehenden Fehlern; danach bleibt es bei der letzten.
    /// </summary>
    static readonly TimeSpan[] RetryDelays =
        { TimeSpan.FromHours(1), TimeSpan.FromHours(4), TimeSpan.FromDays(1) };

    /// <summary>
    /// Extra entropy for ProtectedData in both Save and Load. Changing it makes existing license
    /// files fail to decrypt, so Load logs the error and starts from an empty record.
    /// </summary>
    internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalviNor license record v1");

    public static string AppVersion { get; } = typeof(App).Assembly.GetName().Version is { } av
        ? $"{av.Major}.{av.Minor}.{av.Build}"
        : "0.0.0";

    /// <summary>
    /// Die volle Version aus dem Informationsattribut, ohne den Teil nach dem Pluszeichen.
    /// </summary>
    static readonly string FullVersion = System.Reflection.CustomAttributeExtensions
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(App).Assembly)
        ?.InformationalVersion.Split('+')[0] is { Length: > 0 } fv
            ? fv
            : AppVersion;

    public static string DisplayVersion { get; } = License.AppVersion.Display(FullVersion);

    public static string ServerVersion { get; } = ReleaseNotes.Base(FullVersion);

    /// <summary>
    /// Parsed from AppVersion. A null parse result falls back to 0.0.0, so Version is never null.
    /// </summary>
    public static License.AppVersion Version { get; } = License.AppVersion.Parse(AppVersion) is { } v
        ? v
        : new License.AppVersion(0, 0, 0);

    /// <summary>Ist dies ein Beta-Build?</summary>
    public static bool IsBetaBuild => Core.Updates.BetaBuild.IsBetaVersion(AppVersion, DateTime.Now);

    /// <summary>
    /// Only the exact value "1" enables it. It turns on logging of network lines in Http, and it
    /// forces the first check in the Start loop.
    /// </summary>
    public static bool NetworkAudit { get; } = Environment.GetEnvironmentVariable("RALVINOR_NETWORK_AUDIT") == "1";

    /// <summary>Gegen welchen Lizenzserver geprüft wird.</summary>
    public enum Server { Live, Test }
    public Server Which { get; }

    public bool IsBeta { get; }          // Beta-Build erkannt
    /// <summary>
    /// True when a trial was started locally but the server has neither issued a trial token nor
    /// refused one, and no license token exists. Beta builds never register trials.
    /// </summary>
    bool NeedsTrialRegistration =>
        IsBeta is false && Record is { TrialStartedAt: not null, TrialToken: null, TrialRefusal: null, LicenseToken: null };

    /// <summary>
    /// Null when the MachineGuid cannot be read. CheckIfDueAsync then does nothing, and
    /// ActivateAsync returns an error message.
    /// </summary>
    public string? Device { get; } = DeviceHash();
    public LicenseRecord Record { get; private set; } = new();
    public LicenseStatus Status { get; private set; } = new();
    public bool IsBusy { get; private set; }
    public WordQuota Quota { get; private set; }

    /// <summary>
    /// Ist der Testmodus aktiv, wird nichts gespeichert, nichts geprüft und die wirkliche Lizenz bleibt unangetastet.
    /// </summary>
    public bool IsSimulated { get; private set; }

    public static IReadOnlyDictionary<FeatureId, Feature> Registry { get; } =
        FeatureRegistry.Load(SharedFiles.Locate());

    public static DateTime SalesStart => Core.Updates.BetaBuild.SalesStart;

    /// <summary>
    /// The test server is always open for sales; live sales open at SalesStart, compared in local
    /// time.
    /// </summary>
    public bool SalesOpen => Which == Server.Test || DateTime.Now >= SalesStart;

    public void ResetTestServerData()
    {
        // Works only against the test server, whose record and usage live in their own files. Save
        // writes the empty record and recomputes the status.
        if (Which != Server.Test) return;
        Record = new LicenseRecord();
        Quota.Set(0, DateTimeOffset.Now);
        Save();
    }
    readonly LicenseApiClient client;
    readonly IReadOnlyDictionary<string, byte[]> keys;
    /// <summary>Beim Testserver eine eigene Datei, damit ein Test nie die echte Lizenz überschreibt.</summary>
    readonly string file;

    /// <summary>
    /// A single client shared by all instances. It receives a logging callback only when
    /// NetworkAudit is set.
    /// </summary>
    public static HttpClient Http { get; } = Net.LordavanHttp.Create(AppVersion,
        NetworkAudit ? line => Log.Write("network-audit " + line) : null);

    /// <summary>
    /// The order matters. Server choice decides the endpoint, the signing keys and the file names,
    /// and the record must be loaded before Recompute evaluates it.
    /// </summary>
    public LicenseManager(string[] commandLine)
    {
        Which = ServerFrom(commandLine);
        // A beta build counts as beta unless it runs against the test server with
        // --license-as-release. This lets release behaviour be tried on the test server.
        IsBeta = IsBetaBuild && (Which != Server.Test || !commandLine.Contains("--license-as-release"));
        client = new(Http, Which == Server.Test ? Net.Endpoints.LicenseTest : Net.Endpoints.License, ServerVersion, "win");
        keys = License.LicenseSigningKeys.Table(Which == Server.Test ? License.LicenseSigningKeys.Test : License.LicenseSigningKeys.Live);
        file = Path.Combine(AppPaths.Data, Which == Server.Test ? "license-test.dat" : "license.dat");
        // Usage is stored separately per server, in usage.dat or usage-test.dat.
        Quota = new(new ProtectedUsageStorage(
            Path.Combine(AppPaths.Data, Which == Server.Test ? "usage-test.dat" : "usage.dat")), null);
        Record = Load();
        Recompute();

        // Simulation starts only after the real record is loaded and evaluated; from here on
        // Simulate replaces both in memory, and Save and Recompute stop writing. Only against the
        // test server, which only a beta build can choose.
        var state = Array.IndexOf(commandLine, "--license-state");
        if (Which == Server.Test && state >= 0 && state + 1 < commandLine.Length)
        {
            // The word count applies only when an integer follows --license-words; otherwise the
            // quota keeps its simulated default.
            var wordsAt = Array.IndexOf(commandLine, "--license-words");
            Simulate(commandLine[state + 1],
                wordsAt >= 0 && wordsAt + 1 < commandLine.Length && int.TryParse(commandLine[wordsAt + 1], out var n)
                    ? n
                    : null);
        }
    }

    static Server ServerFrom(string[] commandLine)
    {
        // Release builds always use the live server. In a beta build the --license-server argument
        // wins over the RALVINOR_LICENSE_SERVER variable, and only the exact value "test" selects
        // the test server.
        if (!IsBetaBuild) return Server.Live;
        var at = Array.IndexOf(commandLine, "--license-server");
        var value = at >= 0 && at + 1 < commandLine.Length
            ? commandLine[at + 1]
            : Environment.GetEnvironmentVariable("RALVINOR_LICENSE_SERVER");
        return value == "test" ? Server.Test : Server.Live;
    }

    static string? DeviceHash()
    {
        try
        {
            // Opens the 64-bit registry view explicitly, so the lookup does not depend on the
            // process bitness. A missing key, a non-string value or an empty value all yield null.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return crypto?.GetValue("MachineGuid") is string { Length: > 0 } guid ? License.LicenseDevice.Hash(guid) : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds unsigned payloads and passes them straight to LicenseStatus.Evaluate, bypassing token
    /// verification. The quota moves to memory storage, so the real usage file is never touched.
    /// </summary>
    public void Simulate(string name, int? words = null)
    {
        var now = DateTimeOffset.Now;
        IsSimulated = true;
        Quota = new(new WordQuota.MemoryStorage(), null);
        if (words != null) Quota.Set((int)words, now);

        // For the "full" kind, Lid is "lic_preview". For "beta", Maj is 0; every other kind uses
        // at least 1, or the running major version if that is higher.
        LicensePayload Payload(string kind, Dictionary<string, string> packages,
            DateTimeOffset nxt, DateTimeOffset exp) => new()
        {
            Typ = kind, Lid = kind == "full" ? "lic_preview" : kind, Dev = Device ?? "",
            Ed = "pro",
            Pkg = packages,
            Maj = kind == "beta" ? 0 : Math.Max(1, Version.Major),
            Upd = kind == "full" ? "9999-12-31" : "2027-10-15",
            Cmp = null, Sub = false,
            Iat = now.ToUnixTimeSeconds(), Nxt = nxt.ToUnixTimeSeconds(), Exp = exp.ToUnixTimeSeconds()
        };

        // Passes no trial payload and no beta fallback end. The trial cases are therefore judged
        // only from record.TrialStartedAt.
        LicenseStatus Evaluate(LicenseRecord rec, LicensePayload? beta = null, LicensePayload? lic = null,
            bool isBetaBuild = false)
            => License.LicenseStatus.Evaluate(rec, beta, null, lic, now, isBetaBuild, Version, null, Registry);

        var allPackages = License.LicenseStatus.PackageOrder.ToDictionary(p => p, _ => "9999-12-31");
        var record = new LicenseRecord { Kind = "single", ActiveDevices = 1, MaxDevices = 2, LicenseKey = "LORDAVAN-PRO-08J4C-T4ANK-7F24S-X" };
        // Next check is due in 30 days and the license expires in 44 days, so "licensed" shows a
        // current, fully verified state.
        var full = Payload("full", allPackages, now.AddDays(30), now.AddDays(44));

        switch (name)
        {
            case "beta":
                // Die Frist wie im Betrieb; ist sie schon vorbei, laufen noch 90 Tage.
                var fallback = Core.Updates.BetaBuild.FallbackEnd > now ? Core.Updates.BetaBuild.FallbackEnd : now.AddDays(90);
                Status = Evaluate(record, Payload("beta",
                        License.LicenseStatus.PackageOrder.ToDictionary(p => p, _ => "2027-01-31"),
                        now.AddDays(7), fallback),
                    isBetaBuild: true);
                break;
            case "licensed":
                Status = Evaluate(record, lic: full);
                break;
            case "grace":
                // The next check lies 12 days in the past and expiry is 2 days ahead. This models
                // an overdue check that is still inside its expiry, with only the coding package.
                Status = Evaluate(record, lic: Payload("full",
                    new Dictionary<string, string> { ["coding"] = "9999-12-31" },
                    now.AddDays(-12), now.AddDays(2)));
                break;
            case "revoked":
                // Uses the same "revoked:reason" form that CheckIfDueAsync writes when the server
                // reports a revocation.
                record.Problem = "revoked:refunded";
                Status = Evaluate(record, lic: full);
                break;
            case "trial":
            case "trialExpired":
                // A trial started 9 days ago for "trial" and 15 days ago for "trialExpired". Which
                // side of the limit each falls on is decided by LicenseStatus.Evaluate.
                record = new LicenseRecord
                {
                    TrialStartedAt = now.AddDays(name == "trial" ? -9 : -15)
                };
                Status = Evaluate(record);
                break;
            // Any unknown name produces an empty record, i.e. no license and no trial.
            default:
                record = new LicenseRecord();
                Status = Evaluate(record);
                break;
        }
        // Record is replaced without Save, so nothing simulated reaches disk.
        Record = record;
        Log.Write($"Lizenz simuliert: {name}" + (words == null ? "" : $", {words} Wörter"));
    }

    /// <summary>
    /// One second is subtracted because the end is an exclusive instant. An end at local midnight
    /// starting 1 March is shown as the last day of February.
    /// </summary>
    public string BetaLastDay => L.Date((Status.BetaUntil ?? Core.Updates.BetaBuild.FallbackEnd)
        .LocalDateTime.AddSeconds(-1), "d. MMMM yyyy");

    /// <summary>
    /// Null when this is not a beta build and no beta end is known. The expired wording also
    /// appears when BetaUntil is null but IsBeta is true.
    /// </summary>
    public string? BetaLine => IsBeta || Status.BetaUntil != null
        ? !Status.BetaEnded && Status.BetaUntil != null
            ? $"Alle Funktionen kostenlos bis {BetaLastDay}."
            : $"Die kostenlose Zeit ist am {BetaLastDay} abgelaufen."
        : null;

    /// <summary>
    /// Also true once the end has passed, because the difference is then negative.
    /// </summary>
    public bool BetaEndsSoon => Status.BetaUntil is { } u && u - DateTimeOffset.Now < TimeSpan.FromDays(14);

    public bool BetaHasEnded => IsBeta && (Status.BetaEnded || Status.BetaUntil == null);

    void Apply(LicenseApiClient.Activation answer)
    {
        // The token is always replaced. Kind and device counts are overwritten only when the
        // answer carries them.
        Record.LicenseToken = answer.Token;
        if (answer.Kind is { } kind) Record.Kind = kind;
        if (answer.ActiveDevices is { } n) Record.ActiveDevices = n;
        if (answer.MaxDevices is { } m) Record.MaxDevices = m;
    }

    /// <summary>
    /// Checks the token against the selected server's key table and this device. Callers treat null
    /// as invalid or missing.
    /// </summary>
    LicensePayload? Verified(string? token) => License.LicenseToken.TryVerify(token, keys, Device);

    /// <summary>Beginnt die Testphase auf diesem Rechner, einmalig.</summary>
    public void StartTrialIfNeeded()
    {
        // Runs at most once per record. Any existing token, start time or refusal, a beta build or
        // simulation skips it.
        if (IsBeta || IsSimulated || Record.LicenseToken != null || Record.TrialToken != null
            || Record.TrialStartedAt != null || Record.TrialRefusal != null) return;
        Record.TrialStartedAt = DateTimeOffset.Now;
        Save();
        Log.Write("Lizenz: Testphase gestartet");
    }

    CancellationTokenSource? loop;

    /// <summary>
    /// Starts the loop only once; Stop keeps loop set, so a later Start returns immediately. The
    /// trial starts before the first check, so that check can register it with the server.
    /// </summary>
    public void Start()
    {
        if (loop != null || IsSimulated) return;
        StartTrialIfNeeded();
        loop = new CancellationTokenSource();
        var token = loop.Token;
        _ = Task.Run(async () =>
        {
            var force = NetworkAudit;
            while (!token.IsCancellationRequested)
            {
                // Runs the check on the UI thread each hour. CheckIfDueAsync itself honours
                // NextAttempt, so the hourly tick doesn't bypass backoff. Only the first pass may
                // be forced.
                await App.OnUiThread(() => CheckIfDueAsync(force));
                force = false;
                try
                {
                    await Task.Delay(TimeSpan.FromHours(1), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    public void Stop() => loop?.Cancel();

    public Task CheckNowAsync() => CheckIfDueAsync(true);

    /// <param name="force">Neu prüfen, auch wenn der nächste Versuch noch nicht fällig ist.</param>
    public async Task CheckIfDueAsync(bool force = false)
    {
        // The steps run in order: beta token, then trial registration, then license validation.
        // Each step runs only while no earlier step has recorded a failure, and the last steps set
        // the retry schedule and save once.
        var now = DateTimeOffset.Now;
        var device = Device;
        if (device is null || IsBusy || IsSimulated) return;
        // An unforced check waits until NextAttempt, which is set after a temporary failure.
        if (!force && Record.NextAttempt is { } later && now < later) return;
        SetBusy(true);
        LicenseApiClient.Failure? failure = null;
        try
        {
            var beta = Verified(Record.BetaToken);
            // WantsBetaRequest decides from force, the stored end flag, the current beta payload
            // and the early code whether to ask.
            if (IsBeta && Core.Updates.BetaBuild.WantsBetaRequest(force, Record.BetaEnded, beta, Record.EarlyCode, now))
            {
                try
                {
                    var answer = await client.BetaAsync(device);
                    // An unverifiable beta token is treated as a server failure and does not
                    // replace the stored one.
                    if (Verified(answer.Token) is not null) Record.BetaToken = answer.Token;
                    else failure = new("server");
                    if (answer.EarlyCode is { } code) Record.EarlyCode = code;
                }
                catch (LicenseApiClient.Failure f) when (f.Code == "beta_ended")
                {
                    // The server's beta_ended answer is final. The token is dropped and the flag
                    // kept, and it is not counted as a failure.
                    Record.BetaEnded = true;
                    Record.BetaToken = null;
                    if (f.Details.TryGetValue("early_code", out var code)) Record.EarlyCode = code;
                    Log.Write("Lizenz: Die Beta ist beendet (Server)");
                }
                catch (LicenseApiClient.Failure f) { failure = f; }
            }

            // Testphase beim Server nachtragen, solange sie dort noch nicht angemeldet ist.
            if (failure is null && NeedsTrialRegistration)
            {
                try
                {
                    var token = await client.TrialAsync(device,
                        Record.TrialStartedAt is { } at ? at.ToUnixTimeSeconds() : null);
                    // The token must verify and be of trial kind. Any other answer counts as a
                    // server failure, and registration is retried on a later check.
                    if (Verified(token) is { Kind: License.LicenseKind.Trial })
                    {
                        Record.TrialToken = token;
                        Log.Write("Lizenz: Testphase beim Server angemeldet");
                    }
                    else failure = new("server");
                }
                catch (LicenseApiClient.Failure f) when (f.Code == "trial_already_used")
                {
                    // A refusal is stored permanently as "beta" when the detail is "1" or "true",
                    // otherwise as "used". This ends NeedsTrialRegistration.
                    Record.TrialRefusal = f.Details.GetValueOrDefault("beta") is "1" or "true"
                        ? "beta" : "used";
                    Log.Write($"Lizenz: keine Testphase ({Record.TrialRefusal})");
                }
                catch (LicenseApiClient.Failure f) { failure = f; }
            }

            // Erst wer eine Freischaltung hat, wird ab und zu bei ihr nachgeprüft
            var newPerson = Record.LastSeen is { } seen && (seen - now).TotalSeconds > 86400;
            // Only an unproblematic token that still verifies is revalidated. This happens when
            // forced, when the stored LastSeen lies more than a day after now, or once the token's
            // NextCheck has passed.
            if (Record.Problem == null && Record.LicenseToken is { } token2)
                if (Verified(token2) is { } valid)
                    if (force || newPerson || now >= valid.NextCheck)
                    {
                        try
                        {
                            Apply(await client.ValidateAsync(token2));
                        }
                        catch (LicenseApiClient.Failure f)
                        {
                            // Revocation and device removal set a Problem that stops further
                            // validation. invalid_token drops the token. All other codes count as
                            // a failure for retry handling.
                            switch (f.Code)
                            {
                                case "revoked":
                                    Record.Problem = "revoked:" + f.Details.GetValueOrDefault("reason", "manual");
                                    break;
                                case "device_not_active":
                                    Record.Problem = "device_removed";
                                    break;
                                case "invalid_token":
                                    Record.LicenseToken = null;
                                    break;
                                default:
                                    failure = f;
                                    break;
                            }
                        }
                    }

            // Der späteste gesehene Zeitpunkt gilt,
            // sonst taugt die Zeit nie, wenn die Uhr des Rechners je zurückgedreht wird.
            Record.LastSeen = Record.LastSeen is { } last && last > now ? last : now;
            // LastSeen keeps the latest time ever seen, so a clock set back cannot move it
            // earlier.
            Record.LastCheck = now;

            // Backoff grows with each consecutive temporary failure: the first failure waits 1
            // hour, the second 4 hours, and the third and later 1 day. A longer RetryAfter wins,
            // so on a third failure a RetryAfter of 172800 seconds waits 2 days.
            if (failure is { IsTemporary: true })
            {
                Record.FailedChecks++;
                var wait = RetryDelays[Math.Min(Record.FailedChecks, RetryDelays.Length) - 1];
                if (failure.RetryAfter is { } after && TimeSpan.FromSeconds(after) > wait)
                    wait = TimeSpan.FromSeconds(after);
                Record.NextAttempt = now + wait;
                Log.Write($"Lizenz: Prüfung fehlgeschlagen ({failure.Code}), nächster Versuch {Record.NextAttempt:dd.MM. HH:mm}");
            }
            else
            {
                // Success and non-temporary failures both reset the backoff; the latter are only
                // logged.
                Record.FailedChecks = 0;
                Record.NextAttempt = null;
                if (failure is not null) Log.Write($"Lizenz: Server meldet {failure.Code}");
            }
            // Save also runs Recompute, so the new status and Changed follow every check.
            Save();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Freischalten. Gibt bei Fehlern einen Hinweis auf Deutsch zurück.</summary>
    public async Task<string?> ActivateAsync(string input)
    {
        // Malformed input is rejected locally before any request is made.
        var key = License.LicenseKey.Canonical(input);
        if (key is null) return "Das ist kein gültiger Lizenzschlüssel. Bitte prüfe ihn; er sieht so aus: LORDAVAN-PRO-XXXXX-XXXXX-XXXXX-X.";

        var device = Device; if (device is null) return "Dieser PC hat keine Geräte-ID, deshalb lässt sich die Lizenz nicht an ihn binden.";
        SetBusy(true);
        try
        {
            var answer = await client.ActivateAsync(key, device);
            // A token that fails verification is treated like a server error and leaves the record
            // unchanged.
            if (Verified(answer.Token) is null) throw new LicenseApiClient.Failure("server");

            // The key is stored and any earlier Problem is cleared only after verification
            // succeeds. The retry schedule is reset, so the next check is not delayed by older
            // failures.
            Record.LicenseKey = key;
            Record.Problem = null;
            Apply(answer);
            Record.FailedChecks = 0;
            Record.NextAttempt = null;
            Save();
            Log.Write("Lizenz aktiviert");
            return null;
        }
        catch (LicenseApiClient.Failure f)
        {
            return LicenseApiClient.Message(f);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Nimmt die Freischaltung von diesem Rechner und löscht sie hier.</summary>
    public async Task<string?> DeactivateAsync()
    {
        var token = Record.LicenseToken;
        // Without a token there is nothing to release on the server, so the license is only
        // cleared locally.
        if (token is null) { ClearLicense(); return null; }

        SetBusy(true);
        try
        {
            // invalid_token means the server no longer knows this activation, so the local data is
            // cleared anyway. Any other failure skips the clearing and returns a message.
            try { await client.DeactivateAsync(token); }
            catch (LicenseApiClient.Failure f) when (f.Code == "invalid_token") { }
            ClearLicense();
            Log.Write("Lizenz deaktiviert");
            return null;
        }
        catch (LicenseApiClient.Failure f)
        {
            return LicenseApiClient.Message(f);
        }
        finally
        {
            SetBusy(false);
        }
    }

    public void ClearLicense()
    {
        // Only the token, the problem and the active device count are cleared. LicenseKey, Kind
        // and MaxDevices stay in the record.
        Record.LicenseToken = null;
        Record.Problem = null;
        Record.ActiveDevices = null;
        Save();
    }

    /// <summary>
    /// The stored code is offered only before EarlyPriceEnd, compared in UTC.
    /// </summary>
    public string? EarlyCode => Record.EarlyCode is { } k && DateTimeOffset.UtcNow < Core.Updates.BetaBuild.EarlyPriceEnd ? k : null;

    /// <summary>
    /// Kauf. <paramref name="otherEarlyCode"/> gilt nur, wenn in der Lizenz noch kein Code liegt.
    /// </summary>
    public Task<string?> BuyAsync(IReadOnlyList<string> packages, int seats,
        string? otherEarlyCode = null)
    {
        // A valid stored code takes precedence. otherEarlyCode is trimmed, and it is ignored when
        // empty or after the early price has ended.
        var code = EarlyCode
            ?? (otherEarlyCode?.Trim() is { Length: > 0 } o && DateTimeOffset.UtcNow < Core.Updates.BetaBuild.EarlyPriceEnd ? o : null);
        return OpenCheckoutAsync(() => client.CheckoutAsync(packages, seats, Locale, Device, code));
    }

    /// <summary>
    /// Kauf einer Erweiterung für die aktuelle Lizenz; ohne Lizenzschlüssel wird ein Neukauf geöffnet.
    /// </summary>
    public Task<string?> UpgradeAsync(string target, string? package = null)
    {
        // Without a license key, target is ignored and a one-seat purchase of the given package,
        // or of none, is started instead.
        if (Record.LicenseKey is not { } key) return BuyAsync(package is null ? Array.Empty<string>() : new[] { package }, 1);

        return OpenCheckoutAsync(() => client.UpgradeAsync(key, target, package, Locale, Device, EarlyCode));
    }

    async Task<string?> OpenCheckoutAsync(Func<Task<Uri>> make)
    {
        SetBusy(true);
        try
        {
            var url = await make();
            // Only a URL accepted by IsCheckoutUrl is opened. Anything else is logged by host and
            // reported as a server error.
            if (!LicenseApiClient.IsCheckoutUrl(url))
            {
                Log.Write("Checkout nicht geöffnet (unerwartete Adresse): " + url.Host);
                return LicenseApiClient.Message(new LicenseApiClient.Failure("server"));
            }
            Links.OpenCheckout(url);
            return null;
        }
        catch (LicenseApiClient.Failure f)
        {
            return LicenseApiClient.Message(f);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Every checkout request uses "en" when the UI is English, otherwise "de".
    /// </summary>
    static string Locale => L.English ? "en" : "de";

    void SetBusy(bool busy)
    {
        IsBusy = busy;
        // Raising Changed here lets the UI react to busy state at the start and end of every
        // network action.
        Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>
    /// Schreibt die Lizenz verschlüsselt auf die Platte und bewertet sie neu.
    /// </summary>
    void Save()
    {
        // In simulation the real file stays untouched, and Recompute is also skipped.
        if (IsSimulated) return;                       // Testmodus
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(Record);
            // Encrypted for the current Windows user with Entropy, so another user account cannot
            // read the file.
            File.WriteAllBytes(file, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Write failures are only logged; the in-memory record stays and is still evaluated
            // below.
            Log.Write("Lizenz speichern: " + e.Message);
        }
        Recompute();
    }

    LicenseRecord Load()
    {
        try
        {
            // A missing file, an unreadable file and a JSON null all yield an empty record, which
            // later starts a fresh trial.
            if (!File.Exists(file)) return new LicenseRecord();

            return JsonSerializer.Deserialize<LicenseRecord>(
                ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy,
                    DataProtectionScope.CurrentUser)) ?? new LicenseRecord();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or CryptographicException or JsonException)
        {
            Log.Write("Lizenz lesen: " + e.Message);
            return new LicenseRecord();
        }
    }

    void Recompute()
    {
        // Skipped while simulated, so the status set by Simulate is not overwritten by the real
        // record.
        if (IsSimulated) return;
        var before = Status.Entitlements;
        // Every token is verified again on each recompute, so expiry and device binding are
        // rechecked against the current time.
        Status = License.LicenseStatus.Evaluate(Record, Verified(Record.BetaToken), Verified(Record.TrialToken),
            Verified(Record.LicenseToken), DateTimeOffset.Now, IsBeta, Version, Core.Updates.BetaBuild.FallbackEnd, Registry);

        // The change is logged only when the entitlements actually changed; "Free" means no
        // feature is unlocked.
        if (!Status.Entitlements.Equals(before))
            Log.Write($"Freigaben: {(Status.Entitlements.Features.Count > 0 ? (object)Status.Entitlements : "Free")}");

        // Changed is raised even when nothing differs, so listeners refresh after every save.
        Changed?.Invoke();
    }
}
