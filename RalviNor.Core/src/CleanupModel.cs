/*
 * Lists four cleanup settings: Lektor, LektorKompakt, Off and Auto.
 */
namespace RalviNor.Core;

public enum CleanupModel
{
    Lektor,
    LektorKompakt,
    Off,
    Auto,
}
