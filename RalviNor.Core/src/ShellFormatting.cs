/*
 * Turns dictated command text into shell syntax: spoken flags become "-x" or "--x", spoken symbol
 * names become symbols, and other words stay as spoken. Format walks the words with a shared
 * index, matching multi-word phrases through At. A glued flag makes the next word attach to the
 * previous token. A final pass wraps a git commit message in quotes. LooksLikeCommand tells
 * whether the first word names a known command.
 */
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>Deterministic shell/CLI output: spoken symbols and flags become real
/// --, ~, /, _, | while the rest stays as spoken.</summary>
public static class ShellFormatting
{
    /// <summary>
    /// Entries are lowercase; LooksLikeCommand lowercases the first word before the lookup.
    /// </summary>
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(
    [
        "git", "gh", "npm", "npx", "pnpm", "yarn", "bun", "node", "deno", "python", "python3",
        "pip", "pip3", "uv", "poetry", "cargo", "rustup", "go", "swift", "xcodebuild", "xcrun",
        "brew", "make", "cmake", "docker", "kubectl", "helm", "terraform", "ssh", "scp", "rsync",
        "curl", "wget", "ls", "cd", "pwd", "mkdir", "rm", "mv", "cp", "cat", "less", "tail", "head",
        "grep", "rg", "find", "touch", "chmod", "chown", "echo", "export", "source", "open", "code",
        "cursor", "vim", "nano", "sudo", "kill", "pkill", "ps", "top", "htop", "tar", "zip", "unzip",
        "claude", "codex", "aider", "gemini",
    ]);

    // Order matters: longer spoken forms come before their substrings.
    private static readonly (string Spoken, string Symbol)[] spoken =
    [
        ("minus minus", "--"), ("bindestrich bindestrich", "--"), ("dash dash", "--"),
        ("punkt punkt", ".."), ("dot dot", ".."), ("schrägstrich", "/"),
        ("slash", "/"), ("tilde", "~"), ("unterstrich", "_"), ("underscore", "_"), ("pipe", "|"),
        ("punkt", "."), ("dot", "."), ("doppelpunkt", ":"), ("colon", ":"), ("gleich", "="), ("equals", "="),
    ];

    /// <summary>
    /// The first word is trimmed of punctuation and lowercased, so "Git," matches "git".
    /// </summary>
    public static bool LooksLikeCommand(string text) =>
        text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() is {} first && Commands.Contains(Str.Trim(first, char.IsPunctuation).ToLowerInvariant());

    public static string Format(string text)
    {
        // Punctuation right after a dictated flag ("minus minus text, one topic" -> "--text,")
        // would break both the flag token and the glued output; drop it before matching.
        var words = Str.Trim(Regex.Replace(text, "[,;!?]", " "), c => char.IsWhiteSpace(c) || c == '.').Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // With no words left after removing punctuation, the input is returned unchanged.
        if (words.Count == 0) return text;
        // Only the first word is lowercased, which lets the git commit check below compare against
        // "git".
        words[0] = words[0].ToLowerInvariant();

        var tokens = new List<string>();
        var index = 0;
        var glued = false; // the next word attaches to the last token

        // Compares the phrase word by word, ignoring case, starting at the current index; a phrase
        // longer than the remaining words never matches.
        bool At(string phrase)
        {
            var parts = phrase.Split(' ');
            if (index + parts.Length > words.Count) return false;
            return parts.Select((part, i) => string.Equals(part, words[index + i], StringComparison.OrdinalIgnoreCase)).All(x => x);
        }

        void Glue(string suffix) => tokens[^1] += suffix;

        // "minus x" becomes "-x", "minus minus x" becomes "--x".
        while (index < words.Count)
        {
            // Double forms are checked before single ones, or "minus minus x" would become "-minus
            // x".
            if (At("minus minus") || At("dash dash") || At("bindestrich bindestrich"))
            {
                // When nothing follows the two words, they are kept as spoken.
                if (index + 2 == words.Count) { tokens.AddRange(words.Skip(index)); break; }
                tokens.Add("--" + words[index + 2].ToLowerInvariant());
                index += 3;
                glued = false;
                continue;
            }
            // A trailing "minus" with no following word falls through and is kept as a plain word.
            if ((At("minus") || At("dash") || At("bindestrich")) && index + 1 < words.Count)
            {
                tokens.Add("-" + words[index + 1].ToLowerInvariant());
                index += 2;
                glued = false;
                continue;
            }
            // The first matching table entry wins, which is why longer spoken forms are listed
            // first.
            if (spoken.FirstOrDefault(s => At(s.Spoken)) is ({ } phrase, var symbol))
            {
                // "cd slash etc" gives tokens "cd", "/" and then "etc" glued on, so "/etc"; a "/"
                // after two or more tokens joins the previous token instead.
                var startsToken = symbol is "~" or ".." || (symbol == "/" && tokens.Count <= 1);
                if (symbol != "|" && !startsToken && !glued && tokens.Count > 0)
                    Glue(symbol); // "schema punkt json" -> "schema.json"
                else if (glued && tokens.Count > 0)
                    Glue(symbol);
                else
                    tokens.Add(symbol);
                index += phrase.Split(' ').Length;
                // Every symbol except the pipe makes the next word attach, as "schema punkt json"
                // becomes "schema.json".
                glued = symbol != "|";
                continue;
            }
            if (glued && tokens.Count > 0)
                Glue(words[index]);
            else
                tokens.Add(words[index]);
            glued = false;
            index++;
        }

        // git commit -m: join everything after the flag into one quoted message.
        if (tokens.Count > 3 && tokens[0] == "git" && tokens[1] == "commit")
        {
            // "git commit minus m fix the bug" gives "-m" followed by three words, which are
            // joined into "fix the bug" in quotes; a message that already starts with a quote is
            // left alone.
            var flag = tokens.IndexOf("-m");
            if (flag >= 0 && flag + 1 < tokens.Count && !tokens[flag + 1].StartsWith('"'))
            {
                var message = string.Join(" ", tokens.Skip(flag + 1));
                tokens.RemoveRange(flag + 1, tokens.Count - flag - 1);
                tokens.Add("\"" + message + "\"");
            }
        }
        // Tokens are joined with single spaces, so spacing from the dictation is not kept.
        return string.Join(" ", tokens);
    }
}
