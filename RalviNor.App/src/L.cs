using System.Runtime.InteropServices;
using WinRT.Interop;

using Microsoft.UI.Windowing;
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;

namespace RalviNor.App;

/// <summary>Opens links in the user's normal browser — never embedded.</summary>
internal static class Links
{
    public static void Open(Uri url)
    {
        // Every link passes this check first, so the browser only ever opens addresses the
        // endpoint rule accepts; anything else is logged and dropped.
        if (!Core.Net.Endpoints.IsWebsiteLink(url))
        {
            Log.Write($"Link nicht geöffnet (nur ralvinor.ai): {url}");
            return;
        }
        // UseShellExecute hands the address to the shell, which starts the default browser; a
        // failure to start is logged, not thrown to the caller.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception exc) { Log.Write("Link nicht geöffnet: " + exc.Message); }
    }
    public static void OpenGuide(string? package = null) => Open(Core.Net.Endpoints.Guide(package, L.Language));
    public static void OpenPricing() => Open(new Uri(Core.Net.Endpoints.Website, L.English ? "pricing" : "de/preise"));
    public static void OpenPrivacy() => Open(new Uri(Core.Net.Endpoints.Website, L.English ? "privacy" : "de/privatsphaere"));

    /// <summary>A Stripe Checkout address — nothing is sent from the device, the browser opens using the
    /// purchaser's own Stripe login.</summary>
    public static void OpenCheckout(Uri url)
    {
        // Only https is accepted, and then only the Stripe checkout host or an address the website
        // rule accepts; a plain http checkout link is refused even on an allowed host.
        if (url.Scheme != Uri.UriSchemeHttps || (url.Host != "checkout.stripe.com" && !Core.Net.Endpoints.IsWebsiteLink(url)))
        {
            // Only the host is logged, so query parameters of a checkout address never reach the
            // log.
            Log.Write("Checkout nicht geöffnet (unerwartete Adresse): " + url.Host);
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception exc) { Log.Write("Checkout nicht geöffnet: " + exc.Message); }
    }
}

/// <summary>Interface text: German by default, English when the system — or the setting — says so. The
/// strings live in Strings/en.json so a correction is a file, not a rebuild; anything without a
/// translation stays German rather than breaking (and is listed in the log when asked for).</summary>
internal static class L
{
    /// <summary>"de" or "en".</summary>
    public static string Language { get; private set; } = "de";
    private static readonly System.Globalization.CultureInfo GermanCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    private static readonly System.Globalization.CultureInfo EnglishCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    public static bool English => Language == "en";

    /// <summary>
    /// An explicit "de" or "en" wins; any other setting follows the system UI language, where only
    /// German stays German and every other language falls back to English.
    /// </summary>
    public static void Apply(string setting) =>
        Language = setting is "de" or "en" ? setting : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

    /// <summary>For string interpolation — dates and amounts follow the app's language too.</summary>
    public static System.Globalization.CultureInfo Culture => English ? EnglishCulture : GermanCulture;

    /// <summary>A date or time the way the current language writes it. Only the few patterns this app actually
    /// uses are translated; everything else stays as asked, because a wrong pattern is worse than the German
    /// one it replaces.</summary>
    public static string Date(DateTime value, string germanPattern) => English
        ? value.ToString(germanPattern switch
        {
            "d. MMMM yyyy" => "MMMM d, yyyy",
            "d. MMMM yyyy, HH:mm" => "MMMM d, yyyy, HH:mm",
            "d. MMMM, HH:mm" => "MMMM d, HH:mm",
            "d. MMMM" => "MMMM d",
            "dddd, d. MMMM" => "dddd, MMMM d",
            "dd.MM." => "d MMM",
            "dd.MM.yyyy" => "d MMM yyyy",
            "dd.MM.yyyy HH:mm" => "d MMM yyyy HH:mm",
            _ => germanPattern,
        }, EnglishCulture)
        : value.ToString(germanPattern, GermanCulture);

    private static Dictionary<string, string>? exact;
    private static List<(System.Text.RegularExpressions.Regex Pattern, string Template)>? patterns;
    private static readonly HashSet<string> missing = new();
    private static readonly bool logMissing = Environment.GetEnvironmentVariable("RALVINOR_UI_MISSING") == "1";

    public static string T(string german)
    {
        if (!English || german.Length == 0) return german;
        Load();
        // Exact entries are tried before patterns, so a fixed text always beats a template that
        // would also match it.
        if (exact!.TryGetValue(german, out var direct)) return direct;
        foreach (var (pattern, template) in patterns!)
        {
            var match = pattern.Match(german);
            if (!match.Success) continue;
            // Each {n} in the English template is replaced by the German text captured as group
            // vn, itself translated again, so a captured section name is also rendered in English.
            return System.Text.RegularExpressions.Regex.Replace(template, @"\{(\d)\}",
            // Groups are named per index: ".Count" counts named groups too.
            m => T(match.Groups["v" + m.Groups[1].Value].Value));
        }
        // missing.Add returns false for a repeat, so each untranslated text is logged once per
        // run.
        if (logMissing && LooksGerman(german) && missing.Add(german)) Log.Write("Ohne Übersetzung: " + german);
        return german;
    }

    /// <summary>Only text that looks German is reported as missing: words and snippets the user added
    /// themselves are never going to be translated.</summary>
    private static bool LooksGerman(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(text,
            @"[äöüÄÖÜß]|\b(der|die|das|und|nicht|mit|für|ist|ein|eine|wird|noch|oder|auf|im|zu|von|bei|aus|nach)\b|^[A-ZÄÖÜ][a-zäöüß]+$");

    private static void Load()
    {
        // Loads once: after the first call, even a failed one, both tables exist and are never
        // re-read.
        if (exact is not null) return;
        exact = new();
        patterns = new();
        var path = Path.Combine(AppContext.BaseDirectory, "Strings", "en.json");
        try
        {
            var table = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
            foreach (var (german, english) in table)
            {
                if (!german.Contains('{')) { exact[german] = english; continue; }
                // A German key like "Seite {0}" becomes ^Seite (?<v0>.+?)$; the placeholder is
                // escaped to \{0}, which is what this replacement looks for. Only single-digit
                // placeholders are recognised.
                var pattern = "^" + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Escape(german), @"\\\{(\d)}", m => "(?<v" + m.Groups[1].Value + ">.+?)") + "$";
                patterns.Add((new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant), english));
            }
            // The most specific (longest) pattern gets the first chance.
            patterns.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch (Exception exc) when (exc is IOException or System.Text.Json.JsonException)
        {
            // A missing or broken file leaves both tables empty, so every text stays German rather
            // than failing.
            Log.Write("Übersetzungen nicht lesbar: " + exc.Message);
        }
    }
}
