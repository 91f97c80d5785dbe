using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalviNor.Core.License;

/// <summary>
/// Licenční payload podepsaný licenčním serverem (Ed25519).
/// JSON klíče jsou krátké (<c>typ</c>, <c>lid</c>, ...).
/// </summary>
public sealed record LicensePayload
{
    /// <summary><c>full</c> | <c>trial</c> | <c>beta</c>.</summary>
    [JsonPropertyName("typ")]
    public required string Typ { get; init; }

    /// <summary>Licenční ID.</summary>
    [JsonPropertyName("lid")]
    public required string Lid { get; init; }

    /// <summary>Hash zařízení (<see cref="LicenseDevice.Hash"/>).</summary>
    [JsonPropertyName("dev")]
    public required string Dev { get; init; }

    /// <summary>E-mail zákazníka.</summary>
    [JsonPropertyName("ed")]
    public required string Ed { get; init; }

    /// <summary>Balíky licence (např. <c>"core" → "pro"|"team"</c>).</summary>
    [JsonPropertyName("pkg")]
    public required Dictionary<string, string> Pkg { get; init; }

    /// <summary>Maximální verze platná pro aktualizace (major).</summary>
    [JsonPropertyName("maj")]
    public required int Maj { get; init; }

    /// <summary>ISO datum, do kterého jsou součástí licence aktualizace.</summary>
    [JsonPropertyName("upd")]
    public required string Upd { get; init; }

    /// <summary>Firma zákazníka (nepovinné).</summary>
    [JsonPropertyName("cmp")]
    public string? Cmp { get; init; }

    /// <summary>Zákazník má aktivní předplatné.</summary>
    [JsonPropertyName("sub")]
    public required bool Sub { get; init; }

    /// <summary>
    /// Unix time of issue, in seconds; the shown code never reads it, it only travels with the
    /// signed payload.
    /// </summary>
    [JsonPropertyName("iat")]
    public required long Iat { get; init; }

    /// <summary>Unix čas další kontroly (<see cref="NextCheck"/>).</summary>
    [JsonPropertyName("nxt")]
    public required long Nxt { get; init; }

    /// <summary>Unix čas expirace celého tokenu.</summary>
    [JsonPropertyName("exp")]
    public required long Exp { get; init; }

    /// <summary>Druh licence (včetně trialu); <c>null</c> u neznámé hodnoty.</summary>
    public LicenseKind? Kind => Typ switch
    {
        "full" => LicenseKind.Full,
        "trial" => LicenseKind.Trial,
        "beta" => LicenseKind.Beta,
        _ => null,
    };

    /// <summary><see cref="Nxt"/> jako <see cref="System.DateTimeOffset"/>.</summary>
    public System.DateTimeOffset NextCheck =>
        System.DateTimeOffset.FromUnixTimeSeconds(Nxt);

    /// <summary><see cref="Exp"/> jako <see cref="System.DateTimeOffset"/>.</summary>
    public System.DateTimeOffset Expires =>
        System.DateTimeOffset.FromUnixTimeSeconds(Exp);
}
