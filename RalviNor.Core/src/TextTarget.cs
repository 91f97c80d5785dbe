using System.Runtime.InteropServices;

namespace RalviNor.Core;

/// <summary>
/// Classification of a screen element for dictation, so that the decision of where RalviNor may write
/// text is made in one place.
/// </summary>
public static class TextTarget
{
    /// <summary>
    /// Numbers are UI Automation control type identifiers.
    /// </summary>
    public const int Button = 50000, CheckBox = 50002, Edit = 50004, Hyperlink = 50005, Image = 50006,
        ListItem = 50007, List = 50008, MenuItem = 50011, RadioButton = 50013, Slider = 50015, TabItem = 50019,
        ToolBar = 50021, Tree = 50023, TreeItem = 50024, DataGrid = 50028, DataItem = 50029, Document = 50030,
        SplitButton = 50031, HeaderItem = 50035, Table = 50036;

    /// <summary>
    /// Whether writing into the element could insert text, <c>null</c> where the accessibility interface
    /// does not say.
    /// </summary>
    /// <remarks>
    /// A <c>Document</c> whose value pattern reports read-only is a page and is refused. A <c>Document</c>
    /// without the pattern may still be the writing area of a rich text editor, rendered as a
    /// <c>contenteditable</c> <c>Document</c> without advertising the pattern; returning <c>null</c> sends
    /// the caller to the input stream instead of staying silent beside a blinking caret.
    /// </remarks>
    public static bool? Accepts(int controlType, bool? valueReadOnly, bool inWebContent)
    {
        // A writable value pattern settles it for any control type.
        if (valueReadOnly == false) return true;
        if (controlType == Document) return valueReadOnly == true ? false : null;
        // A read-only Edit may still take typed input, so the answer is left open.
        if (controlType == Edit) return valueReadOnly == true ? null : true;
        // Inside web content native control types say little about editability, so nothing is
        // refused there.
        if (inWebContent) return null;
        // Unlisted types are unknown rather than refused.
        return NonText.Contains(controlType) ? false : null;
    }

    /// <summary>Renderers whose page content is a web document rather than native controls.</summary>
    public static bool IsWebFramework(string framework) => framework is "Chrome" or "Gecko";

    /// <summary>
    /// Labels are in German because they are shown to the user; unknown types fall back to their
    /// number.
    /// </summary>
    public static string Describe(int controlType) => controlType switch
    {
        Button => "Schaltfläche", CheckBox => "Kontrollkästchen", Edit => "Eingabefeld", Hyperlink => "Link",
        Image => "Bild", ListItem => "Listeneintrag", List => "Liste", MenuItem => "Menüeintrag",
        RadioButton => "Optionsfeld", Slider => "Schieberegler", TabItem => "Registerkarte", ToolBar => "Symbolleiste",
        Tree => "Baum", TreeItem => "Baumeintrag", DataGrid => "Tabelle", DataItem => "Tabelleneintrag",
        Document => "Dokument", SplitButton => "Schaltfläche mit Menü", HeaderItem => "Spaltenkopf",
        Table => "Tabelle", _ => $"Typ {controlType}",
    };

    /// <summary>
    /// Control types that take no text unless their value pattern reports them as writable.
    /// </summary>
    private static readonly HashSet<int> NonText =
    [
        Button, CheckBox, Hyperlink, Image, ListItem, List, MenuItem, RadioButton, Slider, TabItem, ToolBar,
        Tree, TreeItem, DataGrid, DataItem, SplitButton, HeaderItem, Table,
    ];
}
