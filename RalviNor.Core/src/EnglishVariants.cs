/*
 * Maps each English variant to a culture code, picks British or American from a region code, and
 * lists both variants with American first.
 */
namespace RalviNor.Core;

public static class EnglishVariants
{
    /// <summary>
    /// Any value other than Us yields en-GB.
    /// </summary>
    public static string Code(this EnglishVariant variant) => variant == EnglishVariant.Us ? "en-US" : "en-GB";

    private static readonly HashSet<string> britishRegions = new(StringComparer.OrdinalIgnoreCase) { "GB", "IE", "AU", "NZ", "ZA", "IN" };

    /// <summary>British for UK/Commonwealth territories, otherwise American.</summary>
    public static EnglishVariant Automatic(string? region) => region is not null && britishRegions.Contains(region.ToUpperInvariant()) ? EnglishVariant.Uk : EnglishVariant.Us;

    public static readonly EnglishVariant[] All = [EnglishVariant.Us, EnglishVariant.Uk];
}
