using RalviNor.Core.License;

namespace RalviNor.Core.Updates;

public static class BetaBuild
{
    /// <summary>
    /// A request is never made once the beta has ended; otherwise any one of these is enough:
    /// forced, no early code before the early price ends, no token, the token's check is due, or it
    /// lacks "medical".
    /// </summary>
    public static bool WantsBetaRequest(bool force, bool betaEnded,
        LicensePayload? token, string? earlyCode, DateTimeOffset now)
        => !betaEnded && (force || (earlyCode is null && now < EarlyPriceEnd) ||
           token is null || now >= token.NextCheck ||
           !token.Pkg.ContainsKey("medical"));

    public static readonly DateTime SalesStart = new(2027, 2, 1);
    /// <summary>
    /// This is fixed in UTC, while SalesStart is compared as a plain local date.
    /// </summary>
    public static readonly DateTimeOffset EarlyPriceEnd = new(2027, 2, 28, 23, 0, 0, TimeSpan.Zero);

    // The stop date, local.
    public static readonly DateTime End = new(2027, 2, 1);

    public static bool IsBetaVersion(string? version, DateTime now)
    {
        // Major==0 is always beta (the trial line); 1.0 counts as beta before the sales start.
        if (AppVersion.Parse(version) is not { } v) return false;
        // With this rule, 0.x is always beta, 1.0.x is beta only before SalesStart, 1.1 never is,
        // and an unparsable version is not beta.
        return v.Major == 0 || (v.Major == 1 && v.Minor == 0 && now < SalesStart);
    }

    /// <summary>The stop date, local (= End).</summary>
    public static DateTimeOffset FallbackEnd =>
        new(End, TimeZoneInfo.Local.GetUtcOffset(End));
}
