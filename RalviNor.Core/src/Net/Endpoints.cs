using System;
using System.Collections.Generic;

namespace RalviNor.Core.Net;

/// <summary>
/// The complete list of servers RalviNor is allowed to contact. Everything else is blocked
/// by <see cref="LordavanHttp"/>, and the list is deliberately this small so <c>GET /diagnostics/network</c>
/// can print it in full and anyone can check it against the audit log.
/// </summary>
public static class Endpoints
{
    /// <summary>
    /// Host matching ignores case, so "Models.Dictation.Example" passes the same as the lower-case
    /// entry. Ports and paths are not checked here.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "models.dictation.example",
        "updates.dictation.example",
        "license.dictation.example",
        "license-test.dictation.example",
        "packs.dictation.example",
    };

    /// <summary>
    /// Each base URI ends in a slash so a relative path passed to new Uri(base, path) is appended;
    /// without it the last segment would be replaced.
    /// </summary>
    public static readonly Uri Models = new("https://models.dictation.example/");
    public static readonly Uri Updates = new("https://updates.dictation.example/win/");
    public static readonly Uri License = new("https://license.dictation.example/");
    public static readonly Uri LicenseTest = new("https://license-test.dictation.example/");
    public static readonly Uri Packs = new("https://packs.dictation.example/v1/");

    /// <summary>The public website. Not an allowed host, so it is only ever opened in the browser.</summary>
    public static readonly Uri Website = new("https://dictation.example/");

    /// <summary>
    /// Not an allowed host, so IsAllowed rejects it; only IsWebsiteLink accepts it.
    /// </summary>
    public static readonly Uri CustomerAccount = new("https://dictation.example/konto");

    /// <summary><c>/{major}/</c> under <see cref="Updates"/>, once the build knows its major.</summary>
    public static Uri UpdatesFor(int major) => major > 0 ? new Uri(Updates, major + "/") : Updates;

    /// <summary>The guide page for a package.</summary>
    public static Uri Guide(string package, string language)
    {
        // Any package or language not listed falls through to the general docs page; only "de"
        // gets the German slugs, every other language gets the English ones.
        var path = package switch
        {
            "medical" => language == "de" ? "de/anleitung/medizin" : "docs/medical",
            "legal" => language == "de" ? "de/anleitung/recht-steuern" : "docs/legal",
            "coding" => language == "de" ? "de/anleitung/coding" : "docs/coding",
            _ => language == "de" ? "de/anleitung" : "docs",
        };
        return new Uri(Website, path);
    }

    /// <summary>The Spickzettel, where the pack has one. The cheat sheet itself is offline, bundled with the pack.</summary>
    public static Uri? CheatSheet(string package) => package switch
    {
        "medical" => new Uri(Website, "de/medizin/spickzettel"),
        "legal" => new Uri(Website, "de/recht-steuern/spickzettel"),
        _ => null,
    };

    /// <summary>
    /// An https link to <em>our</em> website — as opposed to a provider's billing page,
    /// which the caller checks separately with <see cref="IsAllowed"/>.
    /// </summary>
    public static bool IsWebsiteLink(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && uri.Host == Website.Host;

    /// <summary>
    /// Whether the UI may open this link. Used by the Settings window's one exception to the
    /// no-links rule (Lizenz > Tarife und Upgrade) — an allowlist, not a blocklist,
    /// so a future edit cannot quietly open a link.
    /// </summary>
    public static bool IsAllowed(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && AllowedHosts.Contains(uri.Host);
}
