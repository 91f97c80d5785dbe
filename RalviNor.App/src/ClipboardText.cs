using System.Runtime.InteropServices;
using RalviNor.Core;

namespace RalviNor.App;

/// <summary>Puts text into other windows through the clipboard.</summary>
internal static class ClipboardText
{
    private static readonly TimeSpan RestoreDelay = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan RemoteRestoreDelay = TimeSpan.FromMilliseconds(1500);

    private static nint owner;

    /// <summary>
    /// A hidden message-only window is made once and reused as the clipboard owner for every open.
    /// </summary>
    private static nint Owner => owner = owner != 0 ? owner
        : Native.CreateWindowEx(0, "STATIC", "RalviNor clipboard", 0, 0, 0, 0, 0, Native.HWND_MESSAGE, 0, 0, 0);

    /// <summary>Some other program holds the clipboard for a moment, so retry a few times.</summary>
    private static async Task<bool> OpenAsync()
    {
        // 25 tries 20 ms apart: about half a second before giving up.
        var error = 0;
        for (var attempt = 0; attempt < 25; attempt++)
        {
            if (Native.OpenClipboard(Owner))
            {
                return true;
            }

            // Read at once: HolderName's own native calls would replace it.
            error = Marshal.GetLastWin32Error();
            await Task.Delay(20);
        }

        Log.Write($"Zwischenablage belegt (von {HolderName()}), Fehler {error}");

        return false;
    }

    private static string HolderName()
    {
        var holder = Native.GetOpenClipboardWindow();

        if (holder == 0)
        {
            return "unbekannt";
        }

        Native.GetWindowThreadProcessId(holder, out var pid);

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)pid);

            return process.ProcessName;
        }
        catch (Exception)
        {
            return $"Prozess {pid}";
        }
    }

    private static async Task<string?> ReadAsync()
    {
        // Gives null when there is no Unicode text or the clipboard cannot be opened, so images or
        // files are never read and later restored as text.
        if (!Native.IsClipboardFormatAvailable(Native.CF_UNICODETEXT) || !await OpenAsync())
        {
            return null;
        }

        try
        {
            var handle = Native.GetClipboardData(Native.CF_UNICODETEXT);

            if (handle == 0)
            {
                return null;
            }

            var pointer = Native.GlobalLock(handle);

            if (pointer == 0)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Native.GlobalUnlock(handle);
            }
        }
        finally
        {
            // Closed on every path, including early returns, so the clipboard is never left locked
            // for other programs.
            Native.CloseClipboard();
        }
    }

    private static async Task<bool> WriteAsync(InsertionText text, bool keepPrivate)
    {
        if (!await OpenAsync())
        {
            return false;
        }

        try
        {
            if (!Native.EmptyClipboard())
            {
                return false;
            }

            // Line endings become CRLF and a terminating NUL is added, since the plain text format
            // is read as a NUL-ended UTF-16 string.
            if (!Set(Native.CF_UNICODETEXT, System.Text.Encoding.Unicode.GetBytes(text.Plain.ReplaceLineEndings("\r\n") + "\0")))
            {
                return false;
            }

            // Rich text goes next to the plain text, so an editor that takes it gets the formatting along.
            if (text.Html is { } html)
            {
                // Only the plain text decides success; a failed rich format still leaves a usable
                // paste.
                Set(Native.RegisterClipboardFormat("HTML Format"), System.Text.Encoding.UTF8.GetBytes(RichTextRenderer.ClipboardHtml(html) + "\0"));
            }

            if (text.Rtf is { } rtf)
            {
                Set(Native.RegisterClipboardFormat("Rich Text Format"), System.Text.Encoding.ASCII.GetBytes(rtf + "\0"));
            }

            if (keepPrivate)
            {
                // These two formats set to zero keep dictated text out of clipboard history and
                // the cloud clipboard.
                Set(Native.RegisterClipboardFormat("CanIncludeInClipboardHistory"), BitConverter.GetBytes(0));
                Set(Native.RegisterClipboardFormat("CanUploadToCloudClipboard"), BitConverter.GetBytes(0));
            }

            return true;
        }
        finally
        {
            Native.CloseClipboard();
        }
    }

    /// <param name="format">The clipboard format to store this under.</param>
    private static bool Set(uint format, byte[] data)
    {
        // The clipboard owns the block once it accepts it, so it is not freed here.
        var block = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (nuint)data.Length);

        if (block == 0)
        {
            return false;
        }

        var pointer = Native.GlobalLock(block);

        // GlobalLock is taken to succeed here; the block was just allocated with the data's
        // length.
        Marshal.Copy(data, 0, pointer, data.Length);
        Native.GlobalUnlock(block);

        if (Native.SetClipboardData(format, block) != 0)
        {
            return true;
        }

        // When the clipboard refuses the block it still belongs to us, so it is freed here.
        Native.GlobalFree(block);

        return false;
    }

    public static async Task<bool> SetAsync(string text) => await SetAsync(new InsertionText(text, null, null));

    /// <summary>Puts plain text and, where there is any, its rich text on the clipboard.</summary>
    public static async Task<bool> SetAsync(InsertionText text) => await WriteAsync(text, keepPrivate: false);

    /// <summary>The clipboard text from before the last paste, waiting to be put back.</summary>
    private static string? pendingPrevious;

    /// <summary>The restore still owed, cancelled when a later paste supersedes it.</summary>
    private static CancellationTokenSource? pendingRestore;

    /// <param name="restore">Put the previous clipboard contents back afterwards.</param>
    /// <param name="remote">Give remote desktops more time to sync their own clipboard.</param>
    public static async Task<bool> PasteAsync(InsertionText text, bool restore, bool remote = false)
    {
        // A second dictation inside the window reads its predecessor's text rather than the transcript still in the
        // clipboard, which would otherwise be echoed back afterwards and double the paste.
        var previous = TakePendingRestore() ?? (restore ? await ReadAsync() : null);

        // Wait first: left off, the modifiers of a hotkey still being held turn it into ctrl+shift+v.
        await WaitForModifiersReleasedAsync();

        if (!await WriteAsync(text, keepPrivate: true))
        {
            return false;
        }

        // Remembered before pasting, since the target app may write to the clipboard first.
        var ours = Native.GetClipboardSequenceNumber();

        // A short pause lets the target, or a remote session, notice the new contents before
        // Ctrl+V arrives.
        await Task.Delay(remote ? 300 : 30);

        if (!Native.SendPaste())
        {
            // If the keystroke fails nothing is restored, so the text stays on the clipboard for a
            // manual paste.
            Log.Write($"Strg+V nicht gesendet (Fehler {Marshal.GetLastWin32Error()}), der Text bleibt in der Zwischenablage");

            return false;
        }

        if (restore && previous != null)
        {
            // Not awaited: the paste returns at once while the restore waits out its delay in the
            // background.
            RestoreLaterAsync(previous, ours, remote ? RemoteRestoreDelay : RestoreDelay);
        }

        return true;
    }

    /// <remarks>A later dictation replaces the text it in turn remembered, so its plain predecessor, rather than the
    /// transcript still on the clipboard, is what eventually comes back. Only one restore is owed at any moment: if it
    /// were kept open, an old one firing in the gap would rewrite the clipboard to that stale copy while a newer paste
    /// was pending, and the later paste then put back a stale copy of its own.</remarks>
    private static async Task RestoreLaterAsync(string previous, uint ours, TimeSpan delay)
    {
        // The token source and the text are published together so a later paste can cancel this
        // restore and take its text.
        var cancellation = new CancellationTokenSource();
        pendingRestore = cancellation;
        pendingPrevious = previous;

        try
        {
            await Task.Delay(delay, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled means a later paste has taken this text over and will put it back itself.
            return;
        }

        pendingRestore = null;
        pendingPrevious = null;

        // A third party rewrote the clipboard inside the window. Pasting over it would fight their change.
        if (Native.GetClipboardSequenceNumber() != ours)
        {
            Log.Write("Zwischenablage nicht wiederhergestellt: inzwischen neu belegt");

            return;
        }

        Log.Write(await WriteAsync(new InsertionText(previous, null, null), keepPrivate: true)
            ? "Zwischenablage wiederhergestellt" : "Zwischenablage nicht wiederhergestellt: belegt");
    }

    /// <summary>Claims a restore that a later paste owes early. Plain text only.</summary>
    private static string? TakePendingRestore()
    {
        var cancellation = pendingRestore;

        if (cancellation == null)
        {
            return null;
        }

        cancellation.Cancel();
        pendingRestore = null;

        var previous = pendingPrevious;
        pendingPrevious = null;

        return previous;
    }

    /// <summary>Copies the current selection and gives back what was put on the clipboard, without keeping it.</summary>
    public static async Task<string?> CopySelectionAsync()
    {
        // Copying the selection overwrites the clipboard, so the earlier contents are read first
        // and written back at the end.
        var previous = TakePendingRestore() ?? await ReadAsync();

        await WaitForModifiersReleasedAsync();

        var before = Native.GetClipboardSequenceNumber();

        if (!Native.SendCopy())
        {
            // Nothing was copied, but a pending restore taken above still goes back.
            if (previous != null)
            {
                await WriteAsync(new InsertionText(previous, null, null), keepPrivate: true);
            }

            return null;
        }

        string? selection = null;

        // Waits up to about a second, in 50 ms steps, for the copy to change the sequence number;
        // if it never does, the result is null.
        for (var attempt = 0; attempt < 20 && selection == null; attempt++)
        {
            await Task.Delay(50);

            if (Native.GetClipboardSequenceNumber() != before)
            {
                selection = await ReadAsync();
            }
        }

        if (previous != null)
        {
            await WriteAsync(new InsertionText(previous, null, null), keepPrivate: true);
        }

        return selection;
    }

    /// <summary>Waits until no modifier is held, for at most about a second.</summary>
    private static async Task WaitForModifiersReleasedAsync()
    {
        // 0x5B and 0x5C are the left and right Windows keys.
        int[] modifiers = [0x10, 0x11, 0x12, 0x5B, 0x5C]; // shift, ctrl, alt, win

        for (var i = 0; i < 20; i++)
        {
            // The high bit of GetAsyncKeyState means the key is held right now.
            if (!modifiers.Any(k => (Native.GetAsyncKeyState(k) & 0x8000) != 0))
            {
                return;
            }

            await Task.Delay(50);
        }
    }
}
