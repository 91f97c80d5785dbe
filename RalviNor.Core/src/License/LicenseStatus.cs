namespace RalviNor.Core.License;

using System.Globalization;

/// <summary>
/// Un semnal concret pe care orice integrator de licență îl trebuie urmat. <c>Ok</c> e singurul caz
/// pentru care aplicația se comportă normal; toate celelalte au o instrucțiune explicită de UI.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>Perioada gratuită, în zile de la prima pornire.</summary>
    public const int TrialDays = 14;

    /// <summary>Sufixurile de pachet în ordine stabilă.</summary>
    public static readonly string[] PackageOrder = ["coding", "medical", "legal"];

    public LicenseStatus()
    {
        Packages = new Dictionary<string, string>();
        Entitlements = RalviNor.Core.License.Entitlements.Free;
    }

    /// <summary>Starea licenței Full; <see langword="null"/> când n-există o licență cunoscută.</summary>
    public LicenseState? License { get; init; }

    /// <summary>Motivul revocării lăsat de server, fără prefixul "revoked:"; <see langword="null"/> în rest.</summary>
    public string? RevokedReason { get; init; }

    /// <summary>Tokenul licenței Full; <see langword="null"/> când stările sunt
    /// <c>DeviceRemoved</c> ori <c>Revoked</c>, unde nu există uz normal al lui.</summary>
    public LicensePayload? LicensePayload { get; init; }

    /// <summary>Major-ul desenat într-o licență Full respinsă pentru că aplicația e mai
    /// nouă — <see langword="null"/> în rest.</summary>
    public int? LicenseOldMajor { get; init; }

    /// <summary>Data până la care tokenul/tranziția beta e încă acceptat; <see langword="null"/> înseamnă nu există.</summary>
    public DateTimeOffset? BetaUntil { get; init; }

    /// <summary>Fereastra de beta e tranziția construită de client, nu un token trimis de server.</summary>
    public bool BetaIsFallback { get; init; }

    /// <summary>Fereastra internă beta s-a încheiat.</summary>
    public bool BetaEnded { get; init; }

    /// <summary>Există cel puțin o sursă de licență activă, din orice sursă.</summary>
    public bool Pro { get; init; }

    /// <summary>Pachetul și data efectivă către care permite fiecare intrare — după colectarea
    /// sursei cu valoarea lor cea mai mare. O dată mai mică nu o înlocuiește.</summary>
    public IReadOnlyDictionary<string, string> Packages { get; init; }

    /// <summary>Faza perioadei gratuite; <see langword="null"/> când perioada n-a început niciodată.</summary>
    public TrialPhase? Trial { get; init; }

    /// <summary>Data expirării perioadei; doar când <see cref="Trial"/> e activ.</summary>
    public DateTimeOffset? TrialEnds { get; init; }

    public Entitlements Entitlements { get; init; }

    /// <summary>Starea licenței Full.</summary>
    public enum LicenseState
    {
        Active,

        /// <summary>Termenul de verificare a trecut ori ceasul a fost dat înapoi — se cere o verificare; nu blochează.</summary>
        NeedsCheck,

        GraceExpired,
        Revoked,

        /// <summary>"device_removed".</summary>
        DeviceRemoved
    }

    public enum TrialPhase { Active, Expired }

    /// <summary>Starea întreagă pentru cablaj, bind-uri și headline — o singură aritmetică peste ea.</summary>
    public static LicenseStatus Evaluate(
        LicenseRecord record,
        LicensePayload? beta,
        LicensePayload? trial,
        LicensePayload? license,
        DateTimeOffset now,
        bool isBetaBuild,
        AppVersion app,
        DateTimeOffset? betaFallbackEnd,
        IReadOnlyDictionary<FeatureId, Feature> registry)
    {
        // A stored LastSeen more than one day ahead of now is read as the clock having been set
        // back, which forces NeedsCheck instead of Active.
        var backwards = record.LastSeen is { } ls && (ls - now).TotalSeconds > 86_400;
        // Only a Full token counts as the licence; a beta or trial token passed in this slot is
        // dropped here so it cannot unlock anything.
        if ((license is null || license.Kind != LicenseKind.Full)
            && license is not null)
        {
            license = null;
        }

        LicenseState? state = null;
        string? revokedReason = null;
        LicensePayload? licensePayload = null;
        int? licenseOldMajor = null;

        var sources = new List<LicensePayload>();
        // Any non-null Problem wins over the token: "device_removed" maps to DeviceRemoved, every
        // other string to Revoked, and no licence source is added in either case.
        switch (record.Problem)
        {
            case "device_removed":
                state = LicenseState.DeviceRemoved;
                break;
            case string p:
                state = LicenseState.Revoked;
                revokedReason = p.StartsWith("revoked:", StringComparison.Ordinal) ? p["revoked:".Length..] : p;
                break;
            default:
                if (license is not null)
                {
                    licensePayload = license;
                    // Expiry is checked before NextCheck, so a token past Expires reads
                    // GraceExpired even if the clock also went backwards.
                    state = now >= license.Expires ? LicenseState.GraceExpired
                        : backwards || now >= license.NextCheck ? LicenseState.NeedsCheck
                        : LicenseState.Active;
                    if (state is LicenseState.Active or LicenseState.NeedsCheck)
                    {
                        // A token drawn for an older major still reports its state but contributes
                        // no packages or features; LicenseOldMajor lets the UI say why.
                        if (app.Major > license.Maj)
                        {
                            licenseOldMajor = license.Maj;
                        }
                        else
                        {
                            sources.Add(license);
                        }
                    }
                }

                break;
        }

        DateTimeOffset? betaUntil = null;
        var betaIsFallback = false;
        // Once the record marks beta ended, neither a beta token nor the fallback window applies
        // again, even on a beta build.
        if (!record.BetaEnded
            && (isBetaBuild || (app.Major >= 1 && app.AcceptsBetaTokens)))
        {
            if (beta is {Kind: LicenseKind.Beta} && now < beta.Expires)
            {
                betaUntil = beta.Expires;
                sources.Add(beta);
            }
            else if (isBetaBuild && betaFallbackEnd is not null && now < betaFallbackEnd.Value)
            {
                betaUntil = betaFallbackEnd;
                betaIsFallback = true;
                sources.Add(FallbackBeta(beta?.Dev ?? "", betaFallbackEnd.Value, now));
            }
        }

        TrialPhase? trialPhase = null;
        DateTimeOffset? trialEnds = null;
        if (!isBetaBuild)
        {
            // The trial is measured against the later of now and LastSeen, so setting the clock
            // back cannot lengthen the trial.
            var clock = record.LastSeen is {} seen && seen > now ? seen : now;
            if (trial is {Kind: LicenseKind.Trial})
            {
                if (clock < trial.Expires)
                {
                    trialPhase = TrialPhase.Active;
                    trialEnds = trial.Expires;
                    sources.Add(trial);
                }
                else
                {
                    trialPhase = TrialPhase.Expired;
                }
            }
            else if (record.TrialRefusal is {} refusal)
            {
                trialPhase = refusal == "beta" ? null : TrialPhase.Expired;
            }
            else if (record.TrialStartedAt is {} start)
            {
                // With no server trial token, the trial runs TrialDays from the local start, e.g.
                // started on the 1st at 10:00, it ends on the 15th at 10:00.
                var end = start.AddDays(TrialDays);
                if (clock < end)
                {
                    trialPhase = TrialPhase.Active;
                    trialEnds = end;
                    sources.Add(LocalTrial(end, app, now));
                }
                else
                {
                    trialPhase = TrialPhase.Expired;
                }
            }
        }

        var packages = new Dictionary<string, string>();
        var features = new HashSet<FeatureId>();
        foreach (var source in sources)
        {
            foreach (var (pkg, until) in source.Pkg)
            {
                // Dates are compared as ordinal strings, which orders yyyy-MM-dd correctly; the
                // empty default makes the first date for a package always win, and a later source
                // never shortens it.
                if (string.CompareOrdinal(until, packages.GetValueOrDefault(pkg, "")) > 0)
                {
                    packages[pkg] = until;
                }
            }

            features.UnionWith(Entitlement.Features(source, app, now, registry));
        }

        return new LicenseStatus
        {
            License = state, RevokedReason = revokedReason, LicensePayload = licensePayload,
            LicenseOldMajor = licenseOldMajor, BetaUntil = betaUntil, BetaIsFallback = betaIsFallback,
            BetaEnded = record.BetaEnded, Pro = sources.Count > 0,
            Packages = packages, Trial = trialPhase, TrialEnds = trialEnds,
            Entitlements = new Entitlements(features)
        };
    }

    /// <summary>Zilele rămase la <paramref name="now"/> — o zi începută se socotește ca zi rămasă; minimum 1.</summary>
    public int? TrialDaysLeft(DateTimeOffset now) =>
        Trial is TrialPhase.Active && TrialEnds is {} end
            ? Math.Max(1, (int)Math.Ceiling((end - now).TotalSeconds / 86_400))
            : null;

    /// <summary>
    /// Indicatorul de cont din bara de titlu: licența expirată, revocată ori scoasă de pe dispozitiv
    /// cere mereu atenție; verificarea restantă doar când tokenul expiră în mai puțin de trei zile;
    /// starea nominală nu costă nimic.
    /// </summary>
    public bool NeedsAttention(DateTimeOffset now) =>
        License switch
        {
            LicenseState.GraceExpired or LicenseState.Revoked or LicenseState.DeviceRemoved => true,
            LicenseState.NeedsCheck => LicensePayload is {} pay && (pay.Expires - now).TotalSeconds < 3 * 86_400,
            _ => false
        };

    /// <summary>
    /// The day is formatted in UTC with the invariant culture so that package dates compare as
    /// strings regardless of locale.
    /// </summary>
    private static string Day(DateTimeOffset date) => date.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Sursa trial locală sintetică — <c>Upd</c> și pachetele țin până în ziua de sfârșit a perioadei.</summary>
    public static LicensePayload LocalTrial(DateTimeOffset end, AppVersion app, DateTimeOffset now)
    {
        var until = Day(end);
        return new LicensePayload
        {
            Typ = "trial", Lid = "trial", Dev = "", Ed = "pro",
            Pkg = PackageOrder.ToDictionary(p => p, _ => until),
            Maj = app.Major, Upd = until, Cmp = null, Sub = false,
            Iat = now.ToUnixTimeSeconds(), Nxt = end.ToUnixTimeSeconds(), Exp = end.ToUnixTimeSeconds()
        };
    }

    /// <summary>Fereastra de beta internă, când serverul n-a trimis token beta.</summary>
    public static LicensePayload FallbackBeta(string device, DateTimeOffset end, DateTimeOffset now)
    {
        // An end at exactly midnight would otherwise be written as a day with no access left in
        // it.
        var until = Day(end.AddSeconds(-1)); // ultima secundă se deschide deja în ziua următoare
        return new LicensePayload
        {
            Typ = "beta", Lid = "beta", Dev = device, Ed = "pro",
            Pkg = PackageOrder.ToDictionary(p => p, _ => until),
            Maj = 0, Upd = until, Cmp = null, Sub = false,
            Iat = now.ToUnixTimeSeconds(), Nxt = now.ToUnixTimeSeconds(), Exp = end.ToUnixTimeSeconds()
        };
    }
}
