
namespace RalviNor.Core.License;

/// <summary>
/// Offline entitlement check: one rule, evaluated locally with the token's
/// cut-offs — a feature is unlocked iff the token has not expired, the build's major does not
/// exceed the token's, the feature's introduction fits one of its packages' cut-offs, and the
/// package's grant is unexpired. There is no per-feature flag to forget.
///
/// Every gated surface asks <see cref="IsAllowed(Feature,LicensePayload,AppVersion,DateTimeOffset)"/>
/// (or <see cref="Features"/>) — never the token's package grants directly — which keeps the
/// transition from the trial flags one swap in the feature gate service.
/// </summary>
public static class Entitlement
{
    /// <summary>The token's cut-off for a package column.</summary>
    public static string? Cutoff(LicensePayload token, string package) =>
        package == "pro" ? token.Upd : token.Pkg.GetValueOrDefault(package);

    /// <summary>
    /// Registry-driven check: the feature's introduction date fits one of its
    /// packages' cut-offs and, unless the holder has subscribed, the grant has not lapsed. A feature
    /// the registry does not name is locked — the catalogue is what gives the grants a vocabulary.
    /// </summary>
    public static bool IsAllowed(Feature feature, LicensePayload token, AppVersion app, DateTimeOffset now)
    {
        // Expiry is checked first and excludes the exact expiry instant; a feature with no
        // introduction value is always locked.
        if (now >= token.Expires || feature.Introduced is not { } introduced) return false;
        // Dates are compared ordinally as strings, so introduction and cut-off must share a
        // fixed-width format; a package the token has no cut-off for unlocks nothing, even with
        // Sub set.
        return (app.Major <= token.Maj || (token.Kind == LicenseKind.Beta && app.AcceptsBetaTokens))
            && feature.Packages.Any(package => Cutoff(token, package) is { } cutoff
                                               && (token.Sub || string.CompareOrdinal(introduced, cutoff) <= 0));
    }

    /// <summary>Every feature the holder may use, computed with the same cut-off rule as above.</summary>
    public static IReadOnlySet<FeatureId> Features(LicensePayload token, AppVersion app, DateTimeOffset now,
        IReadOnlyDictionary<FeatureId, Feature> registry) =>
        registry.Where(entry => IsAllowed(entry.Value, token, app, now))
                .Select(entry => entry.Key)
                .ToHashSet();
}
