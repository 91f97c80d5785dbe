/*
 * Bold, Italic and Code are bit flags that combine; None is zero.
 */
namespace RalviNor.Core.Help;

[Flags]
public enum RunStyle { None = 0, Bold = 1, Italic = 2, Code = 4 }
