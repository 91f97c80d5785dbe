using System.Globalization;

namespace RalviNor.Core.License;

/// <summary>
/// Parsing and comparison for RalviNor's version strings: the app's own <c>x.y.z</c> from
/// AssemblyInformationVersion and the license token's clear-text
/// <c>major</c> field.
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch = 0)
{
    /// <summary>
    /// Leading <c>int.TryParse</c> per dotted part, defaulting a missing or unparseable part
    /// to 0 — so a pre-release suffix or a build suffix (<c>1.2.0-beta.3</c>, <c>1.2.0.45</c>)
    /// still parses, and the compact <see cref="Account.ShortVersion"/> form (<c>116</c>
    /// becomes 116.0.0) compares correctly. Null for an empty or whitespace-only string.
    /// </summary>
    public static AppVersion? Parse(string text)
    {
        // A whitespace-only string passes this check but then fails the major parse and still
        // returns null.
        if (string.IsNullOrEmpty(text)) return null;
        // Everything from the first '-' or '+' is dropped, so "1.2.0-beta.3" parses as 1.2.0.
        var parts = text.Split('-', '+')[0].Split('.');
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 2" do not parse.
        static int? Field(string part) => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
        // Only the major is required; "116" becomes 116.0.0 and "1.x" becomes 1.0.0.
        if (Field(parts[0]) is not { } major) return null;
        return new AppVersion(major,
            parts.Length > 1 && Field(parts[1]) is { } minor ? minor : 0,
            parts.Length > 2 && Field(parts[2]) is { } patch ? patch : 0);
    }

    /// <summary>
    /// A beta token pre-announces the coming major, so it only validates while the app
    /// is still on the previous one (built after the pre-announcement).
    /// </summary>
    public bool AcceptsBetaTokens => Major == 0 || (Major == 1 && Minor == 0);

    /// <summary>
    /// "1.0.0-beta.12.253" shows as "1.0.0-beta.12 (Build 253)" — the build number, after the
    /// SemVer separator, is this machine's; the pack files alone cannot vouch for which exact
    /// build (including its licence-minting constants) is installed.
    /// </summary>
    public static string Display(string version)
    {
        var separator = version.IndexOf('-');
        var fourthPart = version.LastIndexOf('.');
        // The build number is the part after a second dot behind the separator, so the beta
        // counter of "1.0.0-beta.12" stays as it is.
        return separator > 0 && fourthPart > version.IndexOf('.', separator)
               && int.TryParse(version[(fourthPart + 1)..], NumberStyles.None,
                               CultureInfo.InvariantCulture, out var build)
            ? $"{version[..fourthPart]} (Build {build})"
            : version;
    }

    /// <summary>
    /// Always three parts, so a parsed "116" prints as "116.0.0".
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
