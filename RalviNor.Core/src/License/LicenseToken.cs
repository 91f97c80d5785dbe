using System;
using System.Collections.Generic;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace RalviNor.Core.License;

/// <summary>
/// Ověření podepsaného licenčního tokenu <c>vf1.KID.payloadB64.sigB64</c>.
/// Ed25519 podpis nad ASCII řetězcem <c>"vf1." + KID + "." + payloadB64</c>,
/// payload i podpis jsou v raw-URL base64 (bez paddingu).
///
/// Klíče se předávají jako <c>KID → public key</c>, bez síťového I/O.
/// </summary>
public sealed record LicenseToken(string Raw, string Kid, LicensePayload Payload)
{
    /// <summary>Důvod zamítnutí tokenu.</summary>
    public enum Failure
    {
        /// <summary>Chybný formát tokenu.</summary>
        Format,
        /// <summary>Neznámý KID.</summary>
        UnknownKey,
        /// <summary>Kryptografická kontrola selhala.</summary>
        Signature,
        /// <summary>Podepsaný payload je poškozený.</summary>
        Payload,
        /// <summary>Token je pro jiné zařízení.</summary>
        OtherDevice
    }

    /// <summary>Kontrola tokenu skončila zamítnutím; důvod je v <see cref="Reason"/>.</summary>
    public sealed class Invalid(Failure reason) : Exception("License token rejected: " + reason)
    {
        public Failure Reason { get; } = reason;
    }

    /// <summary>
    /// Ověří token a vrátí ho i s payloadem.
    /// </summary>
    /// <param name="raw">Token ve tvaru <c>vf1.KID.payloadB64u.sigB64u</c>.</param>
    /// <param name="keys">Veřejné klíče podle KID.</param>
    /// <param name="device">
    /// Očekávaný hash zařízení; <c>null</c> vypíná kontrolu <c>dev</c>.
    /// </param>
    /// <exception cref="Invalid">Token nelze ověřit.</exception>
    public static LicenseToken Verify(
        string raw, IReadOnlyDictionary<string, byte[]> keys, string? device)
    {
        // A token with an extra dot, or with a prefix other than exactly "vf1", fails here before
        // any key is looked up.
        string[] parts = raw.Split('.');
        if (parts.Length != 4 || parts[0] != "vf1")
        {
            throw new Invalid(Failure.Format);
        }

        // Both parts are decoded before the KID lookup, so malformed base64 reports Format even
        // when the KID is also unknown.
        byte[]? body = Base64UrlDecode(parts[2]);
        byte[]? signature = Base64UrlDecode(parts[3]);
        if (body is null || signature is null)
        {
            throw new Invalid(Failure.Format);
        }

        string kid = parts[1];
        if (!keys.TryGetValue(kid, out byte[]? publicKey))
        {
            throw new Invalid(Failure.UnknownKey);
        }

        // Podepsaný prefix obsahuje KID tak, jak je v tokenu.
        byte[] message = System.Text.Encoding.ASCII.GetBytes("vf1." + kid + "." + parts[2]);
        // The signature is checked over the base64 text as received, before anything is decoded as
        // JSON, so a payload whose signature fails is never parsed.
        if (!Ed25519Verify(publicKey, message, signature))
        {
            throw new Invalid(Failure.Signature);
        }

        LicensePayload? payload;
        try
        {
            // A missing required property or a wrong JSON type raises JsonException and lands in
            // Failure.Payload; a literal JSON null yields null and lands in the same place.
            payload = JsonSerializer.Deserialize<LicensePayload>(body);
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload is null)
        {
            throw new Invalid(Failure.Payload);
        }

        // An ordinal, case-sensitive comparison, so the expected device must be given in the same
        // lowercase hex form that LicenseDevice.Hash produces.
        if (device is not null && payload.Dev != device)
        {
            throw new Invalid(Failure.OtherDevice);
        }

        return new LicenseToken(raw, kid, payload);
    }

    /// <summary>Jako <see cref="Verify"/>, ale při jakékoli chybě vrátí <c>null</c>.</summary>
    public static LicensePayload? TryVerify(
        string? raw, IReadOnlyDictionary<string, byte[]> keys, string? device)
    {
        if (raw is null)
        {
            return null;
        }

        try
        {
            // Only Invalid is caught; any other exception from Verify still reaches the caller.
            return Verify(raw, keys, device).Payload;
        }
        catch (Invalid)
        {
            return null;
        }
    }

    /// <summary>Ed25519 verify přes BouncyCastle API (non-prehash).</summary>
    private static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Wrong lengths return false rather than letting BouncyCastle throw, so bad sizes surface
        // as Failure.Signature.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize ||
            signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
        {
            return false;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>
    /// Dekóduje raw URL-safe base64 (bez paddingu; <c>-_</c> místo <c>+/</c>).
    /// <c>null</c> u neplatného vstupu.
    /// </summary>
    public static byte[]? Base64UrlDecode(string text)
    {
        string standard = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 43-character part gets one '=' and becomes 44. A length of
        // 1 mod 4 still fails and yields null.
        while (standard.Length % 4 != 0)
        {
            standard += "=";
        }

        try
        {
            return Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
