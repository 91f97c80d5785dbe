namespace RalviNor.Core;

public enum OutputFormat { Rich, Plain, PlainUppercase }

/// <summary>
/// Display states of the pill indicator.
/// </summary>
public enum PillMode { Hidden, Recording, Paused, Processing, Status, Message }

public enum StyleLevel
{
    Formal,
    Casual,
    VeryCasual,
}

public enum EnglishVariant
{
    Us,
    Uk,
}
