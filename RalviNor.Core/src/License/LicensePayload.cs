using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalviNor.Core.License;

/// <summary>
/// The licence payload signed by the licence server (Ed25519).
/// The JSON keys are short (<c>typ</c>, <c>lid</c>, ...).
/// </summary>
public sealed record LicensePayload
{
    /// <summary><c>full</c> | <c>trial</c> | <c>beta</c>.</summary>
    [JsonPropertyName("typ")]
    public required string Typ { get; init; }

    /// <summary>The licence ID.</summary>
    [JsonPropertyName("lid")]
    public required string Lid { get; init; }

    /// <summary>The device hash (<see cref="LicenseDevice.Hash"/>).</summary>
    [JsonPropertyName("dev")]
    public required string Dev { get; init; }

    /// <summary>The customer's e-mail.</summary>
    [JsonPropertyName("ed")]
    public required string Ed { get; init; }

    /// <summary>The licence's packages (e.g. <c>"core" → "pro"|"team"</c>).</summary>
    [JsonPropertyName("pkg")]
    public required Dictionary<string, string> Pkg { get; init; }

    /// <summary>The highest version the updates are valid for (major).</summary>
    [JsonPropertyName("maj")]
    public required int Maj { get; init; }

    /// <summary>The ISO date up to which updates are part of the licence.</summary>
    [JsonPropertyName("upd")]
    public required string Upd { get; init; }

    /// <summary>The customer's company (optional).</summary>
    [JsonPropertyName("cmp")]
    public string? Cmp { get; init; }

    /// <summary>The customer has an active subscription.</summary>
    [JsonPropertyName("sub")]
    public required bool Sub { get; init; }

    /// <summary>
    /// Unix time of issue, in seconds; the shown code never reads it, it only travels with the
    /// signed payload.
    /// </summary>
    [JsonPropertyName("iat")]
    public required long Iat { get; init; }

    /// <summary>Unix time of the next check (<see cref="NextCheck"/>).</summary>
    [JsonPropertyName("nxt")]
    public required long Nxt { get; init; }

    /// <summary>Unix time at which the whole token expires.</summary>
    [JsonPropertyName("exp")]
    public required long Exp { get; init; }

    /// <summary>The kind of licence (trial included); <c>null</c> for an unknown value.</summary>
    public LicenseKind? Kind => Typ switch
    {
        "full" => LicenseKind.Full,
        "trial" => LicenseKind.Trial,
        "beta" => LicenseKind.Beta,
        _ => null,
    };

    /// <summary><see cref="Nxt"/> as a <see cref="System.DateTimeOffset"/>.</summary>
    public System.DateTimeOffset NextCheck =>
        System.DateTimeOffset.FromUnixTimeSeconds(Nxt);

    /// <summary><see cref="Exp"/> as a <see cref="System.DateTimeOffset"/>.</summary>
    public System.DateTimeOffset Expires =>
        System.DateTimeOffset.FromUnixTimeSeconds(Exp);
}
