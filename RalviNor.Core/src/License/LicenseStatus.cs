namespace RalviNor.Core.License;

using System.Globalization;

/// <summary>
/// A concrete signal that every licence integrator has to follow. <c>Ok</c> is the only case
/// in which the application behaves normally; all others have an explicit UI instruction.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>The free period, in days from the first start.</summary>
    public const int TrialDays = 14;

    /// <summary>The package suffixes in a stable order.</summary>
    public static readonly string[] PackageOrder = ["coding", "medical", "legal"];

    public LicenseStatus()
    {
        Packages = new Dictionary<string, string>();
        Entitlements = RalviNor.Core.License.Entitlements.Free;
    }

    /// <summary>The state of the Full licence; <see langword="null"/> when there is no known licence.</summary>
    public LicenseState? License { get; init; }

    /// <summary>The revocation reason the server left, without the "revoked:" prefix; <see langword="null"/> otherwise.</summary>
    public string? RevokedReason { get; init; }

    /// <summary>The Full licence's token; <see langword="null"/> when the states are
    /// <c>DeviceRemoved</c> or <c>Revoked</c>, where it has no normal use.</summary>
    public LicensePayload? LicensePayload { get; init; }

    /// <summary>The major drawn into a Full licence refused because the application is
    /// newer — <see langword="null"/> otherwise.</summary>
    public int? LicenseOldMajor { get; init; }

    /// <summary>The date up to which the beta token/transition is still accepted; <see langword="null"/> means there is none.</summary>
    public DateTimeOffset? BetaUntil { get; init; }

    /// <summary>The beta window is the transition built by the client, not a token sent by the server.</summary>
    public bool BetaIsFallback { get; init; }

    /// <summary>The internal beta window has ended.</summary>
    public bool BetaEnded { get; init; }

    /// <summary>There is at least one active licence source, of any kind.</summary>
    public bool Pro { get; init; }

    /// <summary>Each package and the effective date up to which it is allowed — after collecting
    /// the source with their highest value. A lower date does not replace it.</summary>
    public IReadOnlyDictionary<string, string> Packages { get; init; }

    /// <summary>The phase of the free period; <see langword="null"/> when the period never started.</summary>
    public TrialPhase? Trial { get; init; }

    /// <summary>The date the period expires; only when <see cref="Trial"/> is active.</summary>
    public DateTimeOffset? TrialEnds { get; init; }

    public Entitlements Entitlements { get; init; }

    /// <summary>The state of the Full licence.</summary>
    public enum LicenseState
    {
        Active,

        /// <summary>The check date has passed or the clock was turned back — a check is asked for; it does not block.</summary>
        NeedsCheck,

        GraceExpired,
        Revoked,

        /// <summary>"device_removed".</summary>
        DeviceRemoved
    }

    public enum TrialPhase { Active, Expired }

    /// <summary>The whole state for wiring, bindings and headline — one single arithmetic over it.</summary>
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

    /// <summary>The days left at <paramref name="now"/> — a day begun counts as a day left; at least 1.</summary>
    public int? TrialDaysLeft(DateTimeOffset now) =>
        Trial is TrialPhase.Active && TrialEnds is {} end
            ? Math.Max(1, (int)Math.Ceiling((end - now).TotalSeconds / 86_400))
            : null;

    /// <summary>
    /// The account indicator in the title bar: a licence expired, revoked or removed from the device
    /// always asks for attention; an overdue check only when the token expires in less than three days;
    /// the nominal state costs nothing.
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

    /// <summary>The synthetic local trial source — <c>Upd</c> and the packages last until the period's last day.</summary>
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

    /// <summary>The internal beta window, when the server sent no beta token.</summary>
    public static LicensePayload FallbackBeta(string device, DateTimeOffset end, DateTimeOffset now)
    {
        // An end at exactly midnight would otherwise be written as a day with no access left in
        // it.
        var until = Day(end.AddSeconds(-1)); // the last second already opens into the next day
        return new LicensePayload
        {
            Typ = "beta", Lid = "beta", Dev = device, Ed = "pro",
            Pkg = PackageOrder.ToDictionary(p => p, _ => until),
            Maj = 0, Upd = until, Cmp = null, Sub = false,
            Iat = now.ToUnixTimeSeconds(), Nxt = now.ToUnixTimeSeconds(), Exp = end.ToUnixTimeSeconds()
        };
    }
}
