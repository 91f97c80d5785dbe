using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalviNor.Core.Net;

/// <summary>
/// Der Weg fürs Feedback zurück zum Hersteller. Gleicher Ort wie die Lizenz-Wege (Endpoints.License);
/// POST v1/feedback. Liefert die Kennung der Meldung, sonst eine <see cref="SendFailure"/>.
/// </summary>
public static partial class Feedback
{
    public static readonly Uri Endpoint = new(Endpoints.License, "v1/feedback");

    public enum Kind { Bug, Wish, Other }

    /// <summary>
    /// Absicht, Text, optionale Rückmeldeadresse und das Diagnose-Heft (null → kein Heft in diesem Feedback).
    /// </summary>
    public sealed record Message(Feedback.Kind Kind, string Text, string Email, string Diagnostics);

    /// <summary>Ein Diagnose-Heft größer als diese Grenze wird gekürzt: Anfang und Ende bleiben, dazwischen eine Markierung, dass etwas fehlt. Der letzte Vorgang im Heft ist bei einer Störung meist der, um den es geht, und der steht am Ende.</summary>
    public const int MaxDiagnosticsLength = 480_000;

    /// <summary>Die Grenze, die der Server prüft; längerer Text wird abgeschnitten.</summary>
    public const int MaxTextLength = 5_000;

    public static string KindName(Kind kind) => kind switch
    {
        Kind.Bug  => "bug",
        Kind.Wish => "wish",
        _         => "other",
    };

    public enum Failure { Offline, RateLimited, Rejected, Server }

    public sealed class SendFailure(Failure reason) : Exception { public Failure Reason { get; } = reason; }

    [GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$")] private static partial Regex EmailPattern();

    /// <summary>
    /// Matches German quotes „…“ without nesting; text inside is dropped, the quote marks remain.
    /// </summary>
    [GeneratedRegex("„[^“]*“")] private static partial Regex QuotedText();

    /// <summary>Prüfung wie der Server sie macht; eine leere Adresse ist erlaubt.</summary>
    public static bool EmailIsValid(string email)
    {
        var trimmed = email.Trim();
        // Trimmed before checking, so an address of only spaces counts as empty and allowed.
        return trimmed.Length == 0 || EmailPattern().IsMatch(trimmed);
    }

    public static Dictionary<string, string> Body(Message message, string appVersion, string osVersion, string language = "de")
    {
        var text = message.Text.Trim();
        var body = new Dictionary<string, string>
        {
            ["kind"]        = KindName(message.Kind),
            ["text"]        = text.Length > MaxTextLength ? text[..MaxTextLength] : text,
            ["app_version"] = appVersion,
            ["locale"]      = language == "en" ? "en" : "de",
        };
        // Empty or blank addresses are omitted from the body instead of sent as "".
        if (message.Email?.Trim() is { Length: > 0 } email) body["email"] = email;
        if (message.Diagnostics is { } diagnostics)
        {
            body["diagnostics"] = Shortened(diagnostics);
            body["os_version"] = osVersion;   // nicht aus dem Heft — dort steckt nur die Build-Nummer
        }
        return body;
    }

    public static async Task<string> SendAsync(
        HttpClient http, Message message, string appVersion, string osVersion, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        try { response = await http.PostAsync(Endpoint, JsonContent.Create(Body(message, appVersion, osVersion)), cancellationToken); }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) &&
                                  !cancellationToken.IsCancellationRequested) { throw new SendFailure(Failure.Offline); }

        using (response)
        {
            var status = (int)response.StatusCode;
            if (status is >= 200 and < 300)
            {
                try
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                    // A success body without a readable id yields an empty string rather than a
                    // failure.
                    return doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
                }
                catch (JsonException) { return ""; }
            }
            // 429 is RateLimited, other 4xx Rejected, everything else, including 3xx and 5xx,
            // Server.
            throw new SendFailure(status == 429 ? Failure.RateLimited : status is >= 400 and < 500 ? Failure.Rejected : Failure.Server);
        }
    }

    /// <summary>Kürzt ein zu großes Diagnose-Heft auf Anfang und Ende.</summary>
    public static string Shortened(string report)
    {
        if (report.Length <= MaxDiagnosticsLength) return report;
        // Marker length is subtracted first so the result stays at most the limit; odd remainders
        // drop one char.
        var half = (MaxDiagnosticsLength - "\n… (shortened) …\n".Length) / 2;
        return report[..half] + "\n… (shortened) …\n" + report[^half..];
    }

    /// <summary>
    /// Das Heft ohne diktierten Text: eingerückte Zeilen fallen weg, Zitate werden zu „…“.
    /// </summary>
    public static IEnumerable<string> WithoutDictatedText(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (!line.StartsWith(' ') && !line.StartsWith('\t'))
                yield return QuotedText().Replace(line, "„…“");
    }
}
