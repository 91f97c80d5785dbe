using RalviNor.Core;

namespace RalviNor.App;

/// <summary>
/// The folders VS Code and the editors built on it last had open, so a window title that only
/// names a folder still finds its project.
/// </summary>
internal static class EditorWorkspaces
{
    /// <summary>The editors' folders under %APPDATA%, as their process names appear in <see cref="ForegroundApp"/>.</summary>
    private static readonly string[] Editors = ["Code", "Code - Insiders", "Cursor", "Windsurf"];

    /// <summary>Each editor's remembered folders in its stored order, editors in the order above.</summary>
    public static IReadOnlyList<string> Recent()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folders = new List<string>();
        foreach (var editor in Editors)
        {
            var storage = Path.Combine(appData, editor, "User", "globalStorage", "storage.json");
            // An editor that is not installed has no file; one writing it just now is skipped.
            try
            {
                if (File.Exists(storage))
                    folders.AddRange(ProjectLocator.Workspaces(File.ReadAllText(storage)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return folders;
    }
}
