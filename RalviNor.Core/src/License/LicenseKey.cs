using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalviNor.Core.License;

/// <summary>
/// The customer's licence key <c>LORDAVAN-&lt;BALIK&gt;-XXXXX-XXXXX-XXXXX-K</c>.
/// Packages: <c>PRO</c> and <c>TEAM</c>. The last character is a checksum of the body
/// (mod 37); it is not the payload's integrity — only the signed token (Ed25519) gives that.
/// </summary>
public static partial class LicenseKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const string CheckAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ*~$=U";

    /// <summary>
    /// Matched after separators are removed and the text is uppercased; O may stand for 0 in LORDAVAN
    /// and PRO, and the check character may also be one of * ~ $ = U.
    /// </summary>
    [GeneratedRegex(@"^V[O0]XA(PR[O0]|TEAM)([0-9A-Z]{15})([0-9A-Z*~$=])$")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// The key's canonical form (six groups, uppercase, <c>O→0</c> etc.),
    /// or <c>null</c> on any input error — the format, a <c>U</c> in the body
    /// or the check character.
    /// </summary>
    public static string? Canonical(string input)
    {
        // Spaces and dashes go; the rest goes to the regex.
        var compact = new string(input.ToUpperInvariant()
            .Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        Match match = KeyPattern().Match(compact);
        if (!match.Success)
        {
            return null;
        }

        // Both PRO and PR0 are rewritten to the canonical PRO.
        string package = match.Groups[1].Value.StartsWith("PR", StringComparison.Ordinal) ? "PRO" : "TEAM";
        string body = Normalize(match.Groups[2].Value);
        // The regex allows any letter in the body, but U is missing from Alphabet and is rejected
        // here, before the checksum.
        if (body.Contains('U'))
        {
            return null;
        }

        // U is the last entry of CheckAlphabet and is kept unchanged; other check characters go
        // through the same O/I/L mapping as the body.
        string check = match.Groups[3].Value == "U" ? "U" : Normalize(match.Groups[3].Value);
        if (CheckCharacter(body) is not { } expected || expected.ToString() != check)
        {
            return null;
        }

        // The body is exactly 15 characters by the regex, so this gives three groups of five.
        return $"LORDAVAN-{package}-{body[..5]}-{body[5..10]}-{body[10..]}-{check}";
    }

    /// <summary>
    /// The masked form <c>LORDAVAN-PRO-•••••-•••••-XXXXX-K</c> for logs and
    /// support. A key in any shape other than six groups gives only <c>"•••"</c>.
    /// </summary>
    public static string Masked(string key)
    {
        // Any key that does not split into six groups, including one that has not been
        // canonicalised, is fully hidden.
        string[] groups = key.Split('-');
        return groups.Length != 6
            ? "•••"
            : $"{groups[0]}-{groups[1]}-•••••-•••••-{groups[4]}-{groups[5]}";
    }

    private static string Normalize(string text) =>
        text.Replace('O', '0').Replace('I', '1').Replace('L', '1');

    private static char? CheckCharacter(string core)
    {
        int sum = 0;
        foreach (char character in core)
        {
            int index = Alphabet.IndexOf(character);
            if (index < 0)
            {
                return null;
            }

            // A base-32 reading of the body reduced modulo 37 after each step, so sum stays within
            // 0 to 36 and always indexes CheckAlphabet. For example, "10" gives (1*32+0)%37 = 32,
            // which is '*'.
            sum = (sum * 32 + index) % 37;
        }

        return CheckAlphabet[sum];
    }
}
