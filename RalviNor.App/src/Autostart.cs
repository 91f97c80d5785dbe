using Microsoft.Win32;

namespace RalviNor.App;

/// <summary>
/// Starting with Windows, through the user's Run key. The entry names this copy's program file,
/// so another copy (a development build, a second install) never removes an entry it did not make.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "RalviNor";

    private static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>Whether Windows starts this copy after sign-in.</summary>
    public static bool IsOn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(key?.GetValue(Name) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Writes or removes the entry; a setting that already holds is left alone.</summary>
    public static void Apply(bool on)
    {
        if (on == IsOn) return;
        if (!on)
        {
            RemoveForThisCopy();
            return;
        }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(Name, Command);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Write("Autostart nicht eingetragen: " + e.Message);
        }
    }

    /// <summary>Removes the entry if it starts this copy.</summary>
    public static void RemoveForThisCopy()
    {
        if (!IsOn) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Write("Autostart nicht entfernt: " + e.Message);
        }
    }
}
