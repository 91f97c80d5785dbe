using System;
using System.Collections.Generic;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace RalviNor.Core.License;

/// <summary>
/// Verification of the signed licence token <c>vf1.KID.payloadB64.sigB64</c>.
/// An Ed25519 signature over the ASCII string <c>"vf1." + KID + "." + payloadB64</c>;
/// payload and signature are in raw URL base64 (no padding).
///
/// The keys are passed as <c>KID → public key</c>, with no network I/O.
/// </summary>
public sealed record LicenseToken(string Raw, string Kid, LicensePayload Payload)
{
    /// <summary>Why a token was refused.</summary>
    public enum Failure
    {
        /// <summary>The token's format is wrong.</summary>
        Format,
        /// <summary>Unknown KID.</summary>
        UnknownKey,
        /// <summary>The cryptographic check failed.</summary>
        Signature,
        /// <summary>The signed payload is damaged.</summary>
        Payload,
        /// <summary>The token is for another device.</summary>
        OtherDevice
    }

    /// <summary>The token check ended in a refusal; the reason is in <see cref="Reason"/>.</summary>
    public sealed class Invalid(Failure reason) : Exception("License token rejected: " + reason)
    {
        public Failure Reason { get; } = reason;
    }

    /// <summary>
    /// Verifies the token and returns it with its payload.
    /// </summary>
    /// <param name="raw">A token of the form <c>vf1.KID.payloadB64u.sigB64u</c>.</param>
    /// <param name="keys">The public keys by KID.</param>
    /// <param name="device">
    /// The expected device hash; <c>null</c> turns off the <c>dev</c> check.
    /// </param>
    /// <exception cref="Invalid">The token cannot be verified.</exception>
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

        // The signed prefix holds the KID as it stands in the token.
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

    /// <summary>Like <see cref="Verify"/>, but returns <c>null</c> on any error.</summary>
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

    /// <summary>Ed25519 verification through the BouncyCastle API (non-prehash).</summary>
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
    /// Decodes raw URL-safe base64 (no padding; <c>-_</c> instead of <c>+/</c>).
    /// <c>null</c> for invalid input.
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
