/*
 * Lists three license kinds: Full, Trial and Beta.
 */
namespace RalviNor.Core.License;

public enum LicenseKind
{
    Full,
    Trial,
    Beta,
}
