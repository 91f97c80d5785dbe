namespace RalviNor.Core;

using System.Text;

/// <summary>
/// Splits code identifiers the way people say them: "maxRetries", "max_retries", "UserID", "HTTPStatus".
/// </summary>
public static class IdentifierWords
{
    public static IReadOnlyList<string> Split(string identifier)
    {
        List<string> words = [];
        StringBuilder current = new();
        for (var i = 0; i < identifier.Length; i++)
        {
            var c = identifier[i];
            if (c is '_' or '-' or '.' or ' ')
            {
                // Separators in a row or at the ends produce no empty words.
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                }

                current.Clear();
                continue;
            }

            // maxRetries -> max, Retries; HTTPStatus -> HTTP, Status
            if (char.IsUpper(c) && current.Length > 0 &&
                (char.IsLower(identifier[i - 1]) || char.IsDigit(identifier[i - 1]) ||
                 (char.IsUpper(identifier[i - 1]) && i + 1 < identifier.Length && char.IsLower(identifier[i + 1]))))
            {
                words.Add(current.ToString());
                current.Clear();
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }

        // Words come back lower-case, so "UserID" gives "user", "id".
        return [.. words.Select(w => w.ToLowerInvariant())];
    }

    // Words too common to make a two-word identifier worth an alias.
    private static readonly HashSet<string> common = new(StringComparer.Ordinal)
    {
        "is", "has", "get", "set", "to", "on", "of", "in", "my", "the", "new", "old", "add", "can", "did",
        "do", "for", "with", "from", "and", "or", "not", "no", "all", "any", "use", "make", "should", "will",
        "show", "open", "load", "save", "run", "last", "first", "next", "current", "default", "main", "start",
        "this", "that", "each", "some", "more", "less",
    };

    /// <summary>
    /// The spoken alias of a multi-word identifier, or null when it would be guessed.
    /// Every word must be letters only; with two words, both need four letters or more and must not be common.
    /// </summary>
    public static string? Alias(string identifier)
    {
        var words = Split(identifier);
        // Digits or other signs in any word mean the spoken form would be a guess, so no alias is
        // made.
        if (words.Count < 2 || !words.All(w => w.All(char.IsLetter)))
        {
            return null;
        }

        // "isOpen" and "maxId" give no alias, while three words like "get user name" always do
        // when all are letters.
        if (words.Count == 2 && words.Any(w => w.Length < 4 || common.Contains(w)))
        {
            return null;
        }

        return string.Join(' ', words);
    }
}
