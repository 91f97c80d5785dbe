/*
 * Three modes with explicit values; default initialization yields Dictation, value zero.
 */
namespace RalviNor.App
{
    public enum DictationKind
    {
        Dictation = 0,
        HandsFree = 1,
        Command = 2,
    }
}
