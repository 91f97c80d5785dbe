using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using RalviNor.Core;

namespace RalviNor.App;

/// <summary>
/// Watches the field a dictation was just pasted into and, once the user is done with it, reports
/// how they corrected the inserted words. Only that one field is read, over UI
/// Automation, never a password field, and only while it keeps the focus.
/// </summary>
internal sealed class CorrectionObserver
{
    /// <summary>The pasted text needs a moment to arrive in the field before it can be found there.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(500);

    /// <summary>After this long, whatever the field shows counts as the user's final version.</summary>
    private static readonly TimeSpan Longest = TimeSpan.FromMinutes(2);

    /// <summary>How much text on either side of the insertion marks where it begins and ends.</summary>
    private const int Context = 16;

    // UI Automation property ids read from the field.
    private const int UIA_ProcessIdPropertyId = 30002;
    private const int UIA_IsPasswordPropertyId = 30019;
    private const int UIA_ValueValuePropertyId = 30045;

    /// <summary>Corrections found in the watched field: what changed, the history entry and the program.</summary>
    public event Action<CorrectionDiff.Finding, Guid?, string>? Found;

    private readonly DispatcherQueueTimer timer;
    private Watched? watched;

    /// <summary>One watched insertion. Read and changed on the UI thread only.</summary>
    private sealed class Watched(string inserted, Guid? historyId, string appName)
    {
        public string Inserted { get; } = inserted;
        public Guid? HistoryId { get; } = historyId;
        public string AppName { get; } = appName;
        public DateTime Until { get; } = DateTime.UtcNow + Longest;
        public IUIAutomation? Automation { get; set; }
        public IUIAutomationElement? Field { get; set; }
        public string Before { get; set; } = "";
        public string After { get; set; } = "";

        /// <summary>The inserted part as the field last showed it.</summary>
        public string? Current { get; set; }

        public bool Reading { get; set; }
    }

    /// <param name="dispatcher">The UI thread's queue: Start, Finish and Found all run there.</param>
    public CorrectionObserver(DispatcherQueue dispatcher)
    {
        timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => _ = PollAsync();
    }

    /// <summary>Starts watching the focused field of the process the text was pasted into.</summary>
    public void Start(string text, int processId, Guid? historyId, string appName)
    {
        Finish("neues Diktat");
        var session = new Watched(text, historyId, appName);
        watched = session;
        _ = BeginAsync(session, processId);
    }

    private async Task BeginAsync(Watched session, int processId)
    {
        await Task.Delay(Settle);
        var found = await Task.Run(() => Locate(session, processId));
        // A dictation or a Finish in between has ended this session already.
        if (watched != session) return;
        if (!found)
        {
            watched = null;
            return;
        }
        timer.Start();
    }

    /// <summary>
    /// Finds the inserted text in the focused field and remembers the text around it. False when
    /// the field is not the target's, is a password field, has no readable value or does not
    /// hold the text.
    /// </summary>
    private static bool Locate(Watched session, int processId)
    {
        try
        {
            var automation = (IUIAutomation)new CUIAutomation();
            if (automation.GetFocusedElement(out var field) != 0 || field is null
                || FocusedField.Property(field, UIA_ProcessIdPropertyId) is not int owner || owner != processId
                || FocusedField.Property(field, UIA_IsPasswordPropertyId) is true
                || FocusedField.Property(field, UIA_ValueValuePropertyId) is not string value
                || CorrectionDiff.Locate(session.Inserted, value) is not (var start, var length))
                return false;

            session.Automation = automation;
            session.Field = field;
            session.Before = value[Math.Max(0, start - Context)..start];
            session.After = value[(start + length)..Math.Min(value.Length, start + length + Context)];
            session.Current = value.Substring(start, length);
            return true;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidComObjectException)
        {
            return false;
        }
    }

    private async Task PollAsync()
    {
        if (watched is not { Reading: false } session) return;
        session.Reading = true;
        var (focused, region) = await Task.Run(() => Read(session));
        session.Reading = false;
        if (watched != session) return;

        // A region that can no longer be told apart keeps the last version that could.
        if (region is not null) session.Current = region;
        if (!focused) Finish("Feld verlassen");
        else if (DateTime.UtcNow > session.Until) Finish("Zeit abgelaufen");
    }

    /// <summary>Whether the field still has the focus, and the inserted part as it reads now.</summary>
    private static (bool Focused, string? Region) Read(Watched session)
    {
        try
        {
            if (session.Automation!.GetFocusedElement(out var focused) != 0 || focused is null
                || session.Automation.CompareElements(focused, session.Field!, out var same) != 0 || same == 0)
                return (false, null);
            return (true, FocusedField.Property(session.Field!, UIA_ValueValuePropertyId) is string value
                ? CorrectionDiff.Region(value, session.Before, session.After)
                : null);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or InvalidComObjectException)
        {
            // The field or its program is gone.
            return (false, null);
        }
    }

    /// <summary>
    /// Ends the watch and reports the corrections, unless the user rewrote the text wholesale,
    /// which would make a sentence of their own look like corrections.
    /// </summary>
    public void Finish(string reason)
    {
        if (watched is not { } session) return;
        watched = null;
        timer.Stop();

        if (session.Current is not { } edited || session.Field is null || CorrectionDiff.IsReplaced(session.Inserted, edited))
            return;
        var finding = CorrectionDiff.Compare(session.Inserted, edited);
        if (finding.ChangedWords == 0) return;
        Log.Write($"Korrekturbeobachtung beendet ({reason})");
        Found?.Invoke(finding, session.HistoryId, session.AppName);
    }

    // UI Automation's client interfaces, declared up to the last member called; the members before
    // it keep their places in the interface's table.

    [ComImport, Guid("ff48dba4-60ef-4201-aa87-54103eef594e")]
    public class CUIAutomation
    {
    }

    [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomation
    {
        [PreserveSig]
        int CompareElements(IUIAutomationElement first, IUIAutomationElement second, out int areSame);

        [PreserveSig]
        int CompareRuntimeIds(nint first, nint second, out int areSame);

        [PreserveSig]
        int GetRootElement(out IUIAutomationElement root);

        [PreserveSig]
        int ElementFromHandle(nint window, out IUIAutomationElement element);

        [PreserveSig]
        int ElementFromPoint(Native.POINT point, out IUIAutomationElement element);

        [PreserveSig]
        int GetFocusedElement(out IUIAutomationElement element);
    }

    [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUIAutomationElement
    {
        [PreserveSig]
        int SetFocus();

        [PreserveSig]
        int GetRuntimeId(out nint runtimeId);

        [PreserveSig]
        int FindFirst(int scope, nint condition, out IUIAutomationElement found);

        [PreserveSig]
        int FindAll(int scope, nint condition, out nint found);

        [PreserveSig]
        int FindFirstBuildCache(int scope, nint condition, nint cacheRequest, out IUIAutomationElement found);

        [PreserveSig]
        int FindAllBuildCache(int scope, nint condition, nint cacheRequest, out nint found);

        [PreserveSig]
        int BuildUpdatedCache(nint cacheRequest, out IUIAutomationElement updated);

        [PreserveSig]
        int GetCurrentPropertyValue(int propertyId, [MarshalAs(UnmanagedType.Struct)] out object value);
    }
}
