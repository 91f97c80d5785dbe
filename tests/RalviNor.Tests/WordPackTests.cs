/*
 * These tests cover word packs along three paths. Packs are signed with a fresh Ed25519 key and
 * verified back into WordPack values. Plain pack files in a directory are loaded into per-language
 * lexicons, skipping broken ones. A project's scanned vocabulary is written by one ProjectStore
 * and read by another. Every lexicon check goes through ApplyAliases, which returns the rewritten
 * text with the number of replacements.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using RalviNor.Core;
using Xunit;

namespace RalviNor.Tests;

public class WordPackTests
{
    // A pack as the packs host serves it and shared/packs holds it: Web defaults, camelCase.
    private const string MedicalGerman = """
        {"id":"medical","package":"medical","name":{"de":"Medizin","en":"Medicine"},"version":3,"language":"de",
         "entries":[{"term":"Ösophagitis","aliases":["ösophagus entzündung"]},{"term":"Anamnese","aliases":null}]}
        """;

    private const string MedicalAmerican = """
        {"id":"medical-us","package":"medical","name":{"en":"Medicine (English, US)"},"version":1,"language":"en-US",
         "entries":[{"term":"esophagitis","aliases":["esophagus inflammation"]}]}
        """;

    /// <summary>
    /// Each call uses a new random 32-byte seed and publishes its public key under id "t1", the id
    /// Sign names, so Pack can find the key.
    /// </summary>
    private static (byte[] Seed, IReadOnlyDictionary<string, byte[]> Keys) KeyPair()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var publicKey = new Ed25519PrivateKeyParameters(seed).GeneratePublicKey().GetEncoded();
        return (seed, new Dictionary<string, byte[]> { ["t1"] = publicKey });
    }

    [Fact]
    public void SignedPackRoundTripsIntoALexicon()
    {
        var (seed, keys) = KeyPair();
        // Sign yields a dot-separated string, and Pack verifies it against the key table before
        // parsing.
        var pack = SignedPackFile.Pack(SignedPackFile.Sign(Encoding.UTF8.GetBytes(MedicalGerman), "t1", seed), keys);

        Assert.Equal(("medical", "medical", 3, "de", "Medizin"),
            (pack.Id, pack.Package, pack.Version, pack.Language, pack.DisplayName("de")));
        Assert.Equal(["Ösophagitis", "Anamnese"], pack.Entries.Select(e => e.Term));
        Assert.Null(pack.Entries[1].Aliases);
        // The alias is replaced by its term with one hit counted, so "Befund: ösophagus
        // entzündung." becomes "Befund: Ösophagitis.", 1.
        Assert.Equal(("Befund: Ösophagitis.", 1), new PackLexicon([pack]).ApplyAliases("Befund: ösophagus entzündung."));
    }

    [Theory]
    [InlineData("payload", SignedPackFile.Failure.Signature)]
    [InlineData("content", SignedPackFile.Failure.Content)]
    public void TamperedOrMalformedPackIsRejected(string fault, SignedPackFile.Failure expected)
    {
        var (seed, keys) = KeyPair();
        string file;
        if (fault == "payload")
        {
            // Another pack's payload under the original signature.
            var parts = SignedPackFile.Sign(Encoding.UTF8.GetBytes(MedicalGerman), "t1", seed).Split('.');
            // The third dot-separated part carries the payload. Putting the other pack's payload
            // under the first signature must fail verification.
            parts[2] = SignedPackFile.Sign(Encoding.UTF8.GetBytes(MedicalAmerican), "t1", seed).Split('.')[2];
            file = string.Join('.', parts);
        }
        else
        {
            // This payload is validly signed but "entries" is not a list, so it passes the
            // signature check and fails as Content.
            file = SignedPackFile.Sign(Encoding.UTF8.GetBytes("""{"id":"medical","entries":"none"}"""), "t1", seed);
        }

        var error = Assert.Throws<SignedPackFile.Invalid>(() => SignedPackFile.Pack(file, keys));
        Assert.Equal(expected, error.Reason);
    }

    [Fact]
    public void BundledPacksFeedTheLexiconsOfTheirLanguage()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "medical.json"), MedicalGerman);
        File.WriteAllText(Path.Combine(directory, "medical-us.json"), MedicalAmerican);
        // A truncated file is left out of the loaded packs without throwing.
        File.WriteAllText(Path.Combine(directory, "broken.json"), "{\"id\":");

        var packs = WordPack.LoadDirectory(directory);
        // The en-US pack feeds the "en" lexicon when the US variant is chosen.
        var lexicons = PackCatalog.Lexicons(packs, EnglishVariant.Us);

        Assert.Equal(["medical", "medical-us"], packs.Select(p => p.Id));
        // The US pack has no German name, so the English one is returned.
        Assert.Equal("Medicine (English, US)", packs[1].DisplayName("de"));
        Assert.Equal(("esophagitis", 1), lexicons["en"].ApplyAliases("esophagus inflammation"));
        Assert.Equal(("Ösophagitis", 1), lexicons["de"].ApplyAliases("ösophagus entzündung"));
        // Lexicons stay per language, so the German one ignores the English alias.
        Assert.Equal(0, lexicons["de"].ApplyAliases("esophagus inflammation").Count);
        // A missing directory gives an empty list, not an error.
        Assert.Empty(WordPack.LoadDirectory(Path.Combine(directory, "missing")));
    }

    [Fact]
    public async Task ScannedProjectVocabularyIsReadBackAsALexicon()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var storage = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "AudioSpectrogram.swift"), "struct AudioSpectrogram {}");
        var scanning = new ProjectStore(storage);
        // Register starts a scan, and Idle waits for it so the vocabulary file exists before the
        // second store reads it.
        var project = scanning.Register(root);
        await scanning.Idle();

        // A second store reads vocabulary.json written by the scan of the first one.
        var stored = new ProjectStore(storage);
        // The file name is matched from its spoken form, words plus "dot swift", with one hit.
        Assert.Equal(("AudioSpectrogram.swift", 1),
            stored.Vocabulary(project.Id).ApplyAliases("audio spectrogram dot swift"));
    }
}
