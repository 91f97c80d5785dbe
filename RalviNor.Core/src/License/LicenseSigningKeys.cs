using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Parameters;

namespace RalviNor.Core.License;

/// <summary>
/// The licence server's built-in public signing keys:
/// production (<see cref="Live"/>) and test (<see cref="Test"/>).
/// The values are Ed25519 public keys in base64. A public key is not a secret.
/// </summary>
public static class LicenseSigningKeys
{
    /// <summary>Production keys — <c>k1</c>.</summary>
    public static readonly IReadOnlyDictionary<string, string> Live =
        new Dictionary<string, string>
        {
            ["k1"] = "dBG+I/7LhnJbqV6HHeeN2HkNCTWLys/LLekCZ9w2tiM=",
        };

    /// <summary>Test keys — <c>t1</c>.</summary>
    public static readonly IReadOnlyDictionary<string, string> Test =
        new Dictionary<string, string>
        {
            ["t1"] = "FNgxD3Io7+X55LbPpPGv7lgqGUTDOVkyl7Q60splA3A=",
        };

    /// <summary>
    /// Decodes the public keys from base64; a key (KID) of the wrong length is silently
    /// left out — a verification with such a KID then fails with
    /// <c>Failure.UnknownKey</c> instead of a crash at start.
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
                // Invalid base64 → the KID simply does not appear in the table.
            }
        }

        return keys;
    }
}
