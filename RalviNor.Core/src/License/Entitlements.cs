/*
 * Defines what a license unlocks and how the app talks to the license server. Entitlements holds a
 * set of feature flags and derives the plan limits from them. LicenseApiClient sends every call as
 * a JSON POST through PostAsync, which builds the message with Request. PostAsync turns transport
 * errors into an "offline" Failure, non-success statuses into a Failure parsed by FailureFrom, and
 * unreadable success bodies into a "server" Failure. Each Failure reports through IsTemporary
 * whether trying again may help, and Message maps its code to German text for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalviNor.Core.License;

/// <summary>
/// The set of features a license grants, and the limits that follow from it.
/// </summary>
public sealed class Entitlements : IEquatable<Entitlements>
{
    /// <summary>
    /// Has no features, so every limit below takes its free-plan value, for example
    /// MaxDictationSeconds is 120 and WeeklyWords is 2500.
    /// </summary>
    public static readonly Entitlements Free = new(Array.Empty<FeatureId>());

    /// <summary>
    /// Holds every declared FeatureId, so every limit below is either unlimited (null) or at its
    /// higher value.
    /// </summary>
    public static readonly Entitlements All = new(Enum.GetValues<FeatureId>());

    public Entitlements(IEnumerable<FeatureId>? features = null)
    {
        // Copying into a new HashSet collapses duplicates, and later changes to the caller's
        // sequence do not reach this instance; null counts as no features.
        Features = (features ?? Array.Empty<FeatureId>()).ToHashSet();
    }

    public IReadOnlySet<FeatureId> Features { get; }

    public bool IsEnabled(FeatureId id) => Features.Contains(id);

    /// <summary>Longest single dictation in seconds.</summary>
    public int MaxDictationSeconds => IsEnabled(FeatureId.LongDictation) ? 900 : 120;

    /// <summary>Where the recording countdown starts, shortly before the cap.</summary>
    public int CountdownFrom => IsEnabled(FeatureId.LongDictation) ? 870 : 105;

    /// <summary>Words per rolling week on the free plan; null means unlimited.</summary>
    public int? WeeklyWords => IsEnabled(FeatureId.UnlimitedWords) ? null : 2500;

    /// <summary>Dictionary entries on the free plan; null means unlimited.</summary>
    public int? DictionaryLimit => IsEnabled(FeatureId.UnlimitedDictionary) ? null : 25;

    /// <summary>Days of history kept on the free plan; null means the device keeps it all.</summary>
    public int? HistoryDays => IsEnabled(FeatureId.HistoryFull) ? null : 7;

    /// <summary>
    /// Compares set contents and ignores order, so features {A, B} and {B, A, B} are equal.
    /// </summary>
    public bool Equals(Entitlements? other) =>
        other is not null && Features.SetEquals(other.Features);

    public override bool Equals(object? obj) => Equals(obj as Entitlements);

    /// <summary>
    /// Equal sets always have the same count, so this hash agrees with Equals; sets of the same
    /// size share a bucket.
    /// </summary>
    public override int GetHashCode() => Features.Count;

    /// <summary>
    /// Sorting the names ordinally gives equal sets the same text regardless of insertion order,
    /// for example "A,B" for both {B, A} and {A, B}.
    /// </summary>
    public override string ToString() =>
        string.Join(",", Features.Select(f => f.ToString()).Order(StringComparer.Ordinal));
}

/// <summary>
/// Client for the licence server.
/// </summary>
public sealed class LicenseApiClient
{
    /// <summary>
    /// Each request goes through this client, and the client never disposes it.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Each request path is resolved against this with the Uri(Uri, string) rules, so a relative
    /// path such as "v1/beta" replaces everything after the last slash of the base.
    /// </summary>
    private readonly Uri baseUri;
    private readonly string appVersion;
    private readonly string platform;

    public LicenseApiClient(HttpClient http, Uri baseUri, string appVersion, string platform = "win")
    {
        this.http = http;
        this.baseUri = baseUri;
        this.appVersion = appVersion;
        this.platform = platform;
    }

    /// <summary>
    /// Maps the server's snake_case JSON fields onto PascalCase properties. Fields missing from the
    /// answer take the defaults.
    /// </summary>
    public sealed record BetaAnswer(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("early_code")] string? EarlyCode = null);
    public sealed record Activation(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("active_devices")] int? ActiveDevices = null,
        [property: JsonPropertyName("max_devices")] int? MaxDevices = null,
        [property: JsonPropertyName("kind")] string? Kind = null);
    /// <summary>
    /// Private because callers only receive the Url from CheckoutAsync and UpgradeAsync.
    /// </summary>
    private sealed record CheckoutAnswer([property: JsonPropertyName("url")] Uri Url);

    public Task<BetaAnswer> BetaAsync(string device, CancellationToken cancellationToken = default) =>
        PostAsync<BetaAnswer>("v1/beta", new Dictionary<string, object>
        {
            ["device_hash"] = device,
            ["platform"] = platform,
            ["app_version"] = appVersion,
        }, cancellationToken);

    public Task<Activation> ActivateAsync(string key, string device, CancellationToken cancellationToken = default) =>
        PostAsync<Activation>("v1/activate", new Dictionary<string, object>
        {
            ["license_key"] = key,
            ["device_hash"] = device,
            ["platform"] = platform,
            ["app_version"] = appVersion,
        }, cancellationToken);

    public Task<Activation> ValidateAsync(string token, CancellationToken cancellationToken = default) =>
        PostAsync<Activation>("v1/validate", new Dictionary<string, object>
        {
            ["token"] = token,
            ["app_version"] = appVersion,
        }, cancellationToken);

    /// <summary>
    /// JsonElement accepts any JSON answer, and the answer is discarded. A body that is not JSON
    /// still raises a "server" Failure.
    /// </summary>
    public async Task DeactivateAsync(string token, CancellationToken cancellationToken = default) =>
        await PostAsync<JsonElement>("v1/deactivate", new Dictionary<string, object> { ["token"] = token }, cancellationToken);

    public async Task<string> TrialAsync(string device, long? startedAt, CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object> { ["device_hash"] = device, ["app_version"] = appVersion };
        // started_at is sent only when a value is given, rather than as JSON null.
        if (startedAt is long value) body["started_at"] = value;
        // Only the token of the answer is returned; the device counts and kind are dropped.
        return (await PostAsync<Activation>("v1/trial", body, cancellationToken)).Token;
    }

    public async Task<Uri> CheckoutAsync(IReadOnlyList<string> packages, int seats, string locale, string? device,
        string? earlyCode = null, CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object>
        {
            ["packages"] = packages,
            ["seats"] = seats,
            ["currency"] = "eur",
            ["locale"] = locale,
        };
        // Optional fields are left out of the body when null instead of being sent as null.
        if (device is not null) body["device_hash"] = device;
        if (earlyCode is not null) body["early_code"] = earlyCode;

        return (await PostAsync<CheckoutAnswer>("v1/checkout", body, cancellationToken)).Url;
    }

    /// <summary>
    /// Asks for a checkout that changes what an existing key unlocks.
    /// </summary>
    public async Task<Uri> UpgradeAsync(string key, string target, string? package, string locale,
        string? device, string? earlyCode = null, CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object>
        {
            ["license_key"] = key,
            ["target"] = target,
            ["currency"] = "eur",
            ["locale"] = locale,
        };
        if (package is not null) body["package"] = package;
        if (device is not null) body["device_hash"] = device;
        if (earlyCode is not null) body["early_code"] = earlyCode;

        return (await PostAsync<CheckoutAnswer>("v1/checkout/upgrade", body, cancellationToken)).Url;
    }

    /// <summary>
    /// Whether a checkout link comes from us or Stripe. A tampered answer must
    /// not be able to send someone's card anywhere else.
    /// </summary>
    public static bool IsCheckoutUrl(Uri url)
    {
        // Anything other than https fails first, including http links to an allowed host.
        if (url.Scheme != Uri.UriSchemeHttps) return false;
        var host = url.Host.ToLowerInvariant();
        return host == "checkout.stripe.com" || host == "ralvinor.example" || host.EndsWith(".ralvinor.example", StringComparison.Ordinal);
    }

    /// <summary>
    /// The request as the server receives it, with the body's keys in ordinal order.
    /// </summary>
    public HttpRequestMessage Request(string path, Dictionary<string, object> body)
    {
        // The ordinal SortedDictionary fixes the key order of the JSON, for example platform,
        // app_version, device_hash are written as app_version, device_hash, platform.
        return new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path))
        {
            Content = JsonContent.Create(new SortedDictionary<string, object>(body, StringComparer.Ordinal)),
        };
    }

    private async Task<T> PostAsync<T>(string path, Dictionary<string, object> body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            using var request = Request(path, body);
            // The response body is read inside the same try, so a connection that drops while the
            // body is still coming in also becomes "offline".
            response = await http.SendAsync(request, cancellationToken);
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        // Only transport errors turn into 'offline'; a cancellation through our
        // own token must stay a cancellation rather than report the server unreachable.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException &&
                                   !cancellationToken.IsCancellationRequested)
        {
            throw new Failure("offline");
        }

        // The response is disposed on every path below, including the thrown Failures.
        using (response)
        {
            if ((int)response.StatusCode is < 200 or >= 300)
            {
                // Only the delta form of Retry-After is used; a Retry-After given as a date, or
                // none at all, leaves this null. Fractions are truncated, so 90.7 seconds becomes
                // 90.
                int? retryAfter = response.Headers.RetryAfter?.Delta is TimeSpan wait
                    ? (int)wait.TotalSeconds
                    : null;
                throw FailureFrom((int)response.StatusCode, text, retryAfter);
            }

            try
            {
                // A success body of literally "null" deserializes to null and is treated like
                // malformed JSON.
                return JsonSerializer.Deserialize<T>(text)
                       ?? throw new Failure("server", (int)response.StatusCode);
            }
            catch (JsonException)
            {
                throw new Failure("server", (int)response.StatusCode);
            }
        }
    }

    /// <summary>
    /// Works as a fallback chain: the server's "error" string wins, otherwise the status picks the
    /// code. For example, 409 with {"error":"seats_exhausted","details":{"max":3}} gives Code
    /// "seats_exhausted" with Details["max"] = "3". A 502 with an HTML body gives "server", and a
    /// 404 with an empty body gives "rejected".
    /// </summary>
    public static Failure FailureFrom(int status, string body, int? retryAfter)
    {
        string? code = null;
        var details = new Dictionary<string, string>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                code = error.GetString();
            // String values are stored unquoted and anything else as its raw JSON text, so the
            // number 3 becomes "3" and the value true becomes "true".
            if (doc.RootElement.TryGetProperty("details", out var extra) && extra.ValueKind == JsonValueKind.Object)
                foreach (var property in extra.EnumerateObject())
                    details[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()!
                        : property.Value.GetRawText();
        }
        catch (JsonException) { }

        return new Failure(
            code ?? (status >= 500 ? "server" : "rejected"),
            status,
            details,
            retryAfter);
    }

    /// <summary>
    /// Unknown codes, including "server" and "rejected", fall through to the generic server-error
    /// text.
    /// </summary>
    public static string Message(Failure failure) =>
        failure.Code switch
        {
            "offline" => "Der Lizenzserver ist nicht erreichbar. Prüfe die Internetverbindung und versuche es erneut.",
            "invalid_key" => "Dieser Lizenzschlüssel ist unbekannt. Bitte prüfe ihn oder sieh im Kundenkonto nach.",
            "revoked" => "Diese Lizenz ist gesperrt, zum Beispiel nach einer Erstattung. Bitte wende dich an hello@ralvinor.example.",
            "seats_exhausted" =>
                "Diese Lizenz ist schon auf allen Geräten aktiv. Melde zuerst ein Gerät ab, auf diesem PC oder im Kundenkonto.",
            "swap_limit_reached" =>
                "Diese Lizenz hat in den letzten 12 Monaten zu oft das Gerät gewechselt. " +
                "Bitte wende dich an hello@ralvinor.example.",
            "rate_limited" => "Zu viele Versuche. Bitte warte eine Weile und versuche es dann erneut.",
            "beta_ended" =>
                "Die kostenlose Zeit ist beendet. Kauf eine Lizenz oder nutze RalviNor mit dem kostenlosen Umfang weiter.",
            "not_eligible" => "Dieser Kauf ist für deine Lizenz nicht möglich, zum Beispiel weil du ihn schon hast.",
            "sales_closed" => "Der Kauf ist ab dem 1. Februar 2027 möglich. Bis dahin sind alle Funktionen frei.",
            _ => "Der Lizenzserver hat einen Fehler gemeldet. Bitte versuche es später erneut.",
        };

    /// <summary>
    /// The code doubles as the exception message, so logs show it directly.
    /// </summary>
    public sealed class Failure(string code, int status = 0, IReadOnlyDictionary<string, string>? details = null, int? retryAfter = null)
        : Exception(code)
    {
        public string Code { get; } = code;
        public int Status { get; } = status;
        /// <summary>
        /// Never null, so callers can look up keys without a null check.
        /// </summary>
        public IReadOnlyDictionary<string, string> Details { get; } = details ?? new Dictionary<string, string>();
        public int? RetryAfter { get; } = retryAfter;

        /// <summary>
        /// A 5xx status counts as temporary even when the server sends a specific code, so a 503
        /// carrying "invalid_key" is temporary. "rate_limited" counts as temporary at any status.
        /// </summary>
        public bool IsTemporary => Code is "offline" or "server" or "rate_limited" || Status >= 500;
    }
}
