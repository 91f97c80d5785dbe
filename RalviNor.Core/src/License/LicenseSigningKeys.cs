using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Parameters;

namespace RalviNor.Core.License;

/// <summary>
/// Vestavěné veřejné podpisové klíče licenčního serveru:
/// produkční (<see cref="Live"/>) a testovací (<see cref="Test"/>).
/// Hodnoty jsou Ed25519 veřejné klíče v base64. Veřejný klíč není tajný.
/// </summary>
public static class LicenseSigningKeys
{
    /// <summary>Produkční klíče — <c>k1</c>.</summary>
    public static readonly IReadOnlyDictionary<string, string> Live =
        new Dictionary<string, string>
        {
            ["k1"] = "dBG+I/7LhnJbqV6HHeeN2HkNCTWLys/LLekCZ9w2tiM=",
        };

    /// <summary>Testovací klíče — <c>t1</c>.</summary>
    public static readonly IReadOnlyDictionary<string, string> Test =
        new Dictionary<string, string>
        {
            ["t1"] = "FNgxD3Io7+X55LbPpPGv7lgqGUTDOVkyl7Q60splA3A=",
        };

    /// <summary>
    /// Dekóduje veřejné klíče z base64, u špatné délky klíč (KID) tiše
    /// vynechá — ověření s takovým KID pak selže s
    /// <c>Failure.UnknownKey</c> místo pádu při startu.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> Table(
        IReadOnlyDictionary<string, string> base64)
    {
        var keys = new Dictionary<string, byte[]>();
        foreach (var (kid, b64) in base64)
        {
            try
            {
                // Entries with the wrong length or invalid base64 are skipped, so the returned
                // table can be smaller than the input or even empty.
                byte[] raw = Convert.FromBase64String(b64);
                if (raw.Length == Ed25519PublicKeyParameters.KeySize)
                {
                    // The indexer is used, so an existing entry for the KID is replaced.
                    keys[kid] = raw;
                }
            }
            catch (FormatException)
            {
                // Nevalidní base64 → KID se v tabulce prostě neobjeví.
            }
        }

        return keys;
    }
}
