using System.Runtime.InteropServices;
using System.Text;
using RalviNor.Core;

namespace RalviNor.App;

/// <summary>
/// What the element that has <em>keyboard focus</em> is, read over UI
/// Automation, and whether it takes a paste.
/// </summary>
internal static class FocusedField
{
    /// <summary>
    /// How long the question may take before being counted as unanswered.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(300);

    /// <summary>Whether the focused field takes text, and a description of it.</summary>
    public sealed record Check(bool? Accepts, string Description);

    // UI Automation property ids read from the focused element.
    private const int UIA_ProcessIdPropertyId = 30002;
    private const int UIA_ControlTypePropertyId = 30003;
    private const int UIA_FrameworkIdPropertyId = 30024;
    private const int UIA_ValueIsReadOnlyPropertyId = 30046;

    /// <summary>Whether the focused field takes a paste, and what it calls itself; <c>Accepts</c> is absent when it can't be checked.</summary>
    /// <returns>The check, with <c>Accepts</c> absent when there was no answer in time or the element could not be read.</returns>
    public static async Task<Check?> ReadAsync()
    {
        try
        {
            // WaitAsync only stops the wait. On timeout the read goes on in the background and its
            // result is dropped, so a slow or hung host costs at most 300 ms here.
            return await Task.Run(Read).WaitAsync(Limit);
        }
        catch (TimeoutException)
        {
            return new Check(null, "keine Antwort");
        }
    }

    private static Check? Read()
    {
        try
        {
            // A new automation object is made for every read. A nonzero HRESULT or a null element
            // both count as no focus, so Accepts stays absent rather than false.
            if (((CorrectionObserver.IUIAutomation)new CorrectionObserver.CUIAutomation()).GetFocusedElement(out var focused) != 0
                || focused is null)
            {
                return new Check(null, "kein Fokus");
            }

            // A field of this program's own window is never a target.
            if (Property(focused, UIA_ProcessIdPropertyId) is int owner
                && owner == Environment.ProcessId)
            {
                return new Check(null, "RalviNor");
            }

            // Without a control type there is nothing to judge acceptance by, so the field is
            // reported as unknown rather than as refusing text.
            if (Property(focused, UIA_ControlTypePropertyId) is not int controlType)
            {
                return new Check(null, "ohne Typ");
            }

            object? frameworkId = Property(focused, UIA_FrameworkIdPropertyId);
            // This is null both when the property is missing and when it is not a bool. Only an
            // explicit true is shown as read-only.
            bool? readOnly = Property(focused, UIA_ValueIsReadOnlyPropertyId) as bool?;

            // Web content reports its control types differently, so the
            // framework is taken into account when judging the field.
            bool webFramework = TextTarget.IsWebFramework(frameworkId as string);

            // Empty parts are dropped. A framework id "Chrome" on a read-only field gives "Chrome,
            // nur lesbar", and the description becomes something like "Edit (Chrome, nur lesbar)".
            // With neither part there are no brackets.
            string framework = string.Join(", ", new[]
            {
                frameworkId is string id && id.Length > 0 ? id : null,
                readOnly == true ? "nur lesbar" : null,
            }.OfType<string>());

            return new Check(
                TextTarget.Accepts(controlType, readOnly, webFramework),
                TextTarget.Describe(controlType)
                    + (framework.Length > 0 ? $" ({framework})" : ""));
        }
        catch (Exception e) when (
            e is COMException              // E_NOINTERFACE from an old host
            or InvalidCastException        // VARIANT read as another type
            or InvalidComObjectException)  // COM object already released
        {
            return new Check(null, $"nicht lesbar ({e.GetType().Name})");
        }
    }

    /// <summary>A UIA property value, or <see langword="null"/> on failure.</summary>
    /// <param name="element">The element to read from.</param>
    /// <param name="id">The UIA property id.</param>
    /// <returns>The property value, or <see langword="null"/>.</returns>
    internal static object? Property(CorrectionObserver.IUIAutomationElement element, int id)
    {
        int result = element.GetCurrentPropertyValue(id, out var value);
        // Any nonzero HRESULT becomes null, so the callers' "is int" and "as bool?" tests fail on
        // their own and never see a half-read value.
        return result == 0
            ? value
            : null;
    }
}

/// <summary>What belongs in the foreground, and the judgements the paste path makes about it.</summary>
/// <param name="Window">The foreground window handle; <c>0</c> when there is none.</param>
/// <param name="Process">
/// The executable stem, which identifies the program rather than the window.
/// Example: <c>explorer</c>, <c>OUTLOOK</c>, <c>whatsapp</c>, <c>claude</c>.
/// </param>
/// <param name="Title">The window title.</param>
internal sealed record ForegroundApp(nint Window, string Process, string Title)
{
    /// <summary>
    /// Several executables share one bundle id, so profiles are chosen per program family. Lookup
    /// ignores case, so the keys hold lower-case stems as ProcessName reports them without ".exe".
    /// </summary>
    private static readonly Dictionary<string, string> Equivalents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["outlook"] = "com.microsoft.Outlook",
        ["olk"] = "com.microsoft.Outlook",
        ["thunderbird"] = "com.apple.mail",
        ["slack"] = "com.tinyspeck.slackmacgap",
        ["ms-teams"] = "com.microsoft.teams2",
        ["teams"] = "com.microsoft.teams2",
        ["whatsapp"] = "net.whatsapp.WhatsApp",
        ["whatsapp.root"] = "net.whatsapp.WhatsApp",
        ["telegram"] = "ru.keepcoder.Telegram",
        ["discord"] = "com.hnc.Discord",
        ["signal"] = "org.whispersystems.signal-desktop",
        ["code"] = "com.microsoft.VSCode",
        ["code - insiders"] = "com.microsoft.VSCodeInsiders",
        ["cursor"] = "com.todesktop.230313mzl4w4u92",
        ["windsurf"] = "com.exafunction.windsurf",
        ["zed"] = "dev.zed.Zed",
        ["devenv"] = "com.microsoft.VSCode",
        ["idea64"] = "com.jetbrains.intellij",
        ["pycharm64"] = "com.jetbrains.pycharm",
        ["webstorm64"] = "com.jetbrains.WebStorm",
        ["goland64"] = "com.jetbrains.goland",
        ["claude"] = "com.anthropic.claudefordesktop",
        ["windowsterminal"] = "com.apple.Terminal",
        ["cmd"] = "com.apple.Terminal",
        ["powershell"] = "com.apple.Terminal",
        ["pwsh"] = "com.apple.Terminal",
        ["conhost"] = "com.apple.Terminal",
        ["winword"] = "com.microsoft.Word",
        ["notepad"] = "com.apple.TextEdit",
        ["onenote"] = "com.apple.Notes",
        ["notion"] = "notion.id",
        ["obsidian"] = "md.obsidian",
        // Remote desktop clients: the Microsoft RDP clients and the Citrix
        // ICA viewers.
        ["mstsc"] = "com.microsoft.rdc.macos",
        ["msrdc"] = "com.microsoft.rdc.macos",
        ["msrdcw"] = "com.microsoft.rdc.macos",
        ["wfica32"] = "com.citrix.receiver.icaviewer.mac",
        ["cdviewer"] = "com.citrix.receiver.icaviewer.mac",
        ["chrome"] = "com.google.Chrome",
        ["msedge"] = "com.microsoft.edgemac",
        ["firefox"] = "org.mozilla.firefox",
        ["brave"] = "com.brave.Browser",
        ["opera"] = "com.operasoftware.Opera",
        ["vivaldi"] = "com.vivaldi.Vivaldi",
    };

    /// <summary>The foreground program as it existed when this was called.</summary>
    public static ForegroundApp Current()
    {
        nint hWnd = Native.GetForegroundWindow();
        // The pid is looked up again from the handle because the window, not a remembered process,
        // decides what is in front.
        Native.GetWindowThreadProcessId(hWnd, out uint pid);

        // The program can quit between the two calls: a process that is not
        // found is not an error here, only an unidentified program.
        string process = "";
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            // GetProcessById throws ArgumentException when no process has this id.
            // InvalidOperationException covers a process that exits before its name is read. Both
            // leave the name empty.
            process = p.ProcessName;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }

        var title = new StringBuilder(512);
        // Titles longer than 511 characters are cut, because the buffer holds a terminating null.
        Native.GetWindowText(hWnd, title, title.Capacity);
        return new ForegroundApp(hWnd, process, title.ToString());
    }

    /// <summary>The bundle id macOS would have given this program, or <see langword="null"/> when there is no equivalent.</summary>
    public string? BundleId => Equivalents.GetValueOrDefault(Process.ToLowerInvariant());

    /// <summary>
    /// Whether the foreground program is a Citrix ICA viewer.
    /// </summary>
    public bool IsCitrix => BundleId == "com.citrix.receiver.icaviewer.mac";

    /// <summary>Whether the foreground program runs elevated while this one does not.</summary>
    public bool IsElevatedAbove
    {
        get
        {
            // With no window there is no process to ask. A privileged process can reach elevated
            // windows itself, so it is never counted as being below one.
            if (Window == 0 || Environment.IsPrivilegedProcess)
            {
                return false;
            }

            Native.GetWindowThreadProcessId(Window, out uint pid);
            // Elevation that cannot be determined counts as not elevated.
            return Native.IsElevated(pid) ?? false;
        }
    }

    /// <summary>
    /// Whether there is no foreground window that could take text: none at
    /// all, the desktop or the taskbar.
    /// </summary>
    public bool HasNoTextTarget
    {
        get
        {
            if (Window == 0)
            {
                return true;
            }

            var cls = new StringBuilder(64);
            // Class names past 63 characters are cut. The four names tested below fit.
            Native.GetClassName(Window, cls, cls.Capacity);
            // The desktop and the taskbar take no text.
            string name = cls.ToString();
            // Progman and WorkerW are the desktop. The two tray classes are the main taskbar and
            // the taskbars on other monitors.
            return name is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
        }
    }

    /// <summary>A description of a program for the finish announcement: its own stated name, or its process name when it states none.</summary>
    public string DisplayName
    {
        get
        {
            try
            {
                Native.GetWindowThreadProcessId(Window, out uint pid);
                using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                // MainModule can throw for protected processes or ones of another bitness. Any
                // failure falls back to the process name.
                string? own = p.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(own))
                {
                    return own;
                }
            }
            // A process that may not be read, or one already gone: the
            // process name is the answer either way.
            catch (Exception) { }
            // This can be empty when the program could not be identified in Current.
            return Process;
        }
    }
}
