/*
 * Four actions numbered 0 to 3; default initialization yields QuickHistory.
 */
namespace RalviNor.App
{
    public enum ShortcutAction
    {
        QuickHistory = 0,
        InsertLast = 1,
        ReprocessLast = 2,
        AddToDictionary = 3,
    }
}
