/*
 * Declares enums for output text format, pill display mode and English spelling variant.
 */
namespace RalviNor.Core;

public enum OutputFormat { Rich, Plain, PlainUppercase }

public enum PillMode { Hidden, Recording, Paused, Processing, Status, Message, PreparingFirstStart, Preparing, Error }

public enum EnglishVariant
{
    Us,
    Uk,
}
