/*
 * Two choices; a zero or uninitialized value means Type, not Clipboard.
 */
namespace RalviNor.App
{
    public enum InsertMethod
    {
        Type = 0,
        Clipboard = 1,
    }
}
