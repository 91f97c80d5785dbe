/*
 * Defines three style levels, maps each to a persistence key (Key and FromKey round-trip) and to a
 * display label.
 */
namespace RalviNor.Core;

public enum StyleLevel
{
    Formal,
    Casual,
    VeryCasual,
}

/// The persistence keys (formal / casual / veryCasual); an unknown key reads back as null.
public static class StyleLevels
{
    /// <summary>
    /// The discard arm covers VeryCasual and any out-of-range cast value, so every level yields a
    /// key.
    /// </summary>
    public static string Key(this StyleLevel level) => level switch
    {
        StyleLevel.Formal => "formal",
        StyleLevel.Casual => "casual",
        _ => "veryCasual",
    };

    /// <summary>
    /// Matching is case-sensitive: "Formal" returns null.
    /// </summary>
    public static StyleLevel? FromKey(string key) => key switch
    {
        "formal" => StyleLevel.Formal,
        "casual" => StyleLevel.Casual,
        "veryCasual" => StyleLevel.VeryCasual,
        _ => null,
    };

    /// <summary>
    /// Only the exact code "de" gets German labels; any other language falls back to English.
    /// </summary>
    public static string Label(this StyleLevel level, string language) => (level, language) switch
    {
        (StyleLevel.Formal, "de") => "Formell",
        (StyleLevel.Casual, "de") => "Locker",
        (StyleLevel.VeryCasual, "de") => "Sehr locker",
        (StyleLevel.Formal, _) => "Formal",
        (StyleLevel.Casual, _) => "Casual",
        _ => "Very casual",
    };
}
