using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using RalviNor.Core.License;

namespace RalviNor.Core;

/// <summary>
/// Verification of a signed term pack: the file is <c>vfp1.kid.payload.signature</c>
/// with base64url parts. Ed25519 signs <c>vfp1.kid.payload</c>, the <c>kid</c> names
/// the trusted verification key, and the verified payload must decode into a
/// WordPack or a PackIndex (the catalog listing).
/// </summary>
public static partial class SignedPackFile
{
    /// <summary>
    /// Signature verification: returns the covered payload bytes, or throws
    /// Invalid stating which check failed. Shared by <see cref="Pack"/> and
    /// <see cref="Index"/>.
    /// </summary>
    public static byte[] Verify(string text, IReadOnlyDictionary<string, byte[]> keys)
    {
        var parts = text.Trim().Split('.');
        // Exactly four dot-separated parts; base64url never contains a dot, so no part can hold
        // one.
        if (parts.Length != 4 || parts[0] != "vfp1")
        {
            throw new Invalid(Failure.Format);
        }
        if (LicenseToken.Base64UrlDecode(parts[2]) is not { } payload
            || LicenseToken.Base64UrlDecode(parts[3]) is not { } signature)
        {
            throw new Invalid(Failure.Format);
        }
        // The kid is looked up as the raw text of the file, before any signature check; an unknown
        // kid fails as UnknownKey, not Signature.
        if (!keys.TryGetValue(parts[1], out var key))
        {
            throw new Invalid(Failure.UnknownKey);
        }
        // Wrong key or signature lengths are rejected here because the BouncyCastle key
        // constructor and verifier expect exactly 32 and 64 bytes.
        if (key.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64)
        {
            throw new Invalid(Failure.Signature);
        }
        // The signed bytes are rebuilt from the original base64url text rather than from the
        // decoded payload, so they must match the exact encoding that Sign produced.
        var covered = Encoding.ASCII.GetBytes("vfp1." + parts[1] + "." + parts[2]);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(key));
        verifier.BlockUpdate(covered, 0, covered.Length);
        if (!verifier.VerifySignature(signature))
        {
            throw new Invalid(Failure.Signature);
        }
        // The payload is returned only after the signature over prefix, kid and payload has
        // verified.
        return payload;
    }

    /// <summary>
    /// The pack a signed file carries after verification.
    /// </summary>
    /// <param name="text">The pack file's content exactly as read.</param>
    /// <param name="keys">The trusted verification keys by kid.</param>
    /// <returns>The decoded pack.</returns>
    /// <exception cref="Invalid">
    /// <paramref name="text" /> is not a structurally intact vfp1 file, or names
    /// no key from <paramref name="keys" />, or its signature does not verify, or the covered
    /// bytes are not a pack — each is its own <see cref="Failure" /> case.
    /// </exception>
    public static WordPack Pack(string text, IReadOnlyDictionary<string, byte[]> keys)
        => Decode<WordPack>(Verify(text, keys));

    /// <summary>
    /// The catalog listing, signed the same way as any pack.
    /// </summary>
    /// <param name="text">The file's content exactly as read.</param>
    /// <param name="keys">The trusted verification keys by kid.</param>
    /// <returns>The decoded listing.</returns>
    /// <exception cref="Invalid">
    /// <paramref name="text" /> is not a structurally intact vfp1 file, names no key
    /// from <paramref name="keys" />, or its signature does not verify, or the covered
    /// bytes are not a listing — each its own <see cref="Failure" /> case.
    /// </exception>
    public static PackIndex Index(string text, IReadOnlyDictionary<string, byte[]> keys)
        => Decode<PackIndex>(Verify(text, keys));

    /// <summary>Web defaults: camelCase names, case-insensitive matching.</summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Decoding without trusting the type to be error-free below: a covered payload
    /// produced this way cannot be malformed, but the type may change later while
    /// keys live on — <see cref="JsonException" /> becomes <see cref="Failure.Content" />
    /// and a <c>null</c> result too, so no caller ever sees a null that looks like a
    /// valid document.
    /// </summary>
    private static T Decode<T>(byte[] payload)
    {
        try
        {
            // A JSON literal null deserializes to null without an exception, so it is mapped to
            // Content separately.
            return JsonSerializer.Deserialize<T>(payload, json)
                   ?? throw new Invalid(Failure.Content);
        }
        catch (JsonException)
        {
            throw new Invalid(Failure.Content);
        }
    }

    /// <summary>
    /// A file that failed verification: <see cref="Reason" /> tells why.
    /// </summary>
    public sealed partial class Invalid(Failure reason) : Exception("Signed file rejected: " + reason)
    {
        /// <summary>
        /// Gets the <see cref="Failure"/> that caused the file to be invalid.
        /// </summary>
        public Failure Reason { get; } = reason;
    }

    /// <summary>
    /// The checks a signed file can fail.
    /// </summary>
    public enum Failure
    {
        Format,
        UnknownKey,
        Signature,
        /// <summary>
        /// The covered payload is not a valid document of the expected type (the
        /// signature holds, the JSON does not).
        /// </summary>
        Content,
        /// <summary>The verified document does not match where it was found (another pack's id).</summary>
        Inconsistent,
    }

    /// <summary>
    /// Signing mirror of <see cref="Verify"/>: produces the <c>vfp1</c> file over
    /// arbitrary payload bytes.
    /// </summary>
    public static string Sign(byte[] payload, string kid, byte[] privateKey)
    {
        // Unpadded base64url, the form the verifier splits on dots and decodes.
        static string Base64Url(byte[] data) => Convert.ToBase64String(data)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

        // kid is inserted unescaped; a kid containing a dot would give a file that Verify rejects
        // as Format.
        var content = "vfp1." + kid + "." + Base64Url(payload);
        var signer = new Ed25519Signer();
        // The private key must be a 32-byte Ed25519 seed, or the BouncyCastle constructor throws.
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey));
        var covered = System.Text.Encoding.ASCII.GetBytes(content);
        signer.BlockUpdate(covered, 0, covered.Length);
        return content + "." + Base64Url(signer.GenerateSignature());
    }
}
