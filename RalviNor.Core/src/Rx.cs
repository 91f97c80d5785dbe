using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Central cache for regular expressions whose patterns recur. Compilation dominates their cost, so each
/// pattern is compiled once and then matched with <see cref="Regex.Replace(string, string)"/>.
/// </summary>
/// <remarks>
/// <para>
/// The cache is keyed on (pattern, options), so equal patterns written with a different case-sensitivity choice
/// do not share an entry. The cache is not bounded.
/// </para>
/// </remarks>
internal static class Rx
{
    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the current culture, so a
    /// pattern matches the same letters on every machine.
    /// </summary>
    public const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    public const RegexOptions CaseSensitive = RegexOptions.CultureInvariant;

    /// <summary>
    /// Concurrent because stages may request patterns from several threads; GetOrAdd can build a
    /// Regex twice under a race, but only one is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Pattern, RegexOptions Options), Regex> cache = new();

    public static Regex Get(string pattern, RegexOptions options = IgnoreCase) =>
        cache.GetOrAdd((pattern, options), key => new Regex(key.Pattern, key.Options));

    /// <summary>A whole-word phrase, tolerant of a line break inside an ordinary space.</summary>
    public static string WholeWord(string phrase) =>
        @"(?<![\p{L}\p{N}])" + Regex.Escape(phrase).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])";

    /// <summary>
    /// Replaces every match with <paramref name="replacement"/>. When <paramref name="isTemplate"/> is not set the
    /// replacement is literal: dictated markup and number texts may contain backslashes.
    /// </summary>
    public static string Replace(string pattern, string text, string replacement, bool isTemplate = false,
        RegexOptions options = IgnoreCase) =>
        isTemplate ? Get(pattern, options).Replace(text, replacement)
                   : Get(pattern, options).Replace(text, _ => replacement);

    /// <summary>
    /// Replaces every match with the result of <paramref name="transform"/> applied to the match's groups
    /// (empty for groups that did not take part); a <c>null</c> result leaves the match unchanged.
    /// </summary>
    public static string Replace(string pattern, string text, Func<string[], string> transform,
        RegexOptions options = IgnoreCase)
    {
        // Matches are collected against the original text, so replacements never feed later
        // matches.
        var regex = Get(pattern, options);
        var builder = new System.Text.StringBuilder();
        // Everything before this index has already been copied or replaced; only text from here on
        // is still pending.
        var copiedUpTo = 0;
        foreach (Match match in regex.Matches(text))
        {
            var groups = new string[match.Groups.Count];
            for (var i = 0; i < groups.Length; i++)
                groups[i] = match.Groups[i].Success ? match.Groups[i].Value : "";
            var replacement = transform(groups);
            // A null result skips the append, so the original match text is copied later along
            // with the next gap.
            if (replacement is not null)
            {
                builder.Append(text, copiedUpTo, match.Index - copiedUpTo).Append(replacement);
                copiedUpTo = match.Index + match.Length;
            }
        }
        // Nothing was replaced, so the input string is returned as is without building a copy.
        return builder.Length == 0 && copiedUpTo == 0
            ? text
            : builder.Append(text, copiedUpTo, text.Length - copiedUpTo).ToString();
    }
}
