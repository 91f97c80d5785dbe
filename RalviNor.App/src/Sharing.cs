namespace RalviNor.App;

/// <summary>
/// System share sheet for a dictation entry. The only coupling to the window is
/// <c>MainWindow.Handle</c>, which <c>ShowShareUIForWindow</c> requires (HWND interop).
/// <para>
/// The Data Transfer Manager handler is registered once per window and always reads the
/// most recent payload.
/// </para>
/// </summary>
internal static class Sharing
{
    private static readonly HashSet<nint> registered = [];
    private static (string Title, string Text)? pending;

    public static void Show(MainWindow window, string title, string text)
    {
        var handle = window.Handle;
        // Set before ShowShareUIForWindow, since DataRequested reads it.
        pending = (title, text);

        // Add returns false for a window already seen, so each HWND gets exactly one handler;
        // subscribing again per call would fire several handlers for one share request.
        if (registered.Add(handle))
        {
            var manager = Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop
                .GetForWindow(handle);
            manager.DataRequested += (_, args) =>
            {
                // Reads the static field at request time, not a captured copy, so the sheet shows
                // the latest Show arguments.
                if (pending is not var (t, body)) return;
                args.Request.Data.Properties.Title = t;
                args.Request.Data.SetText(body.ReplaceLineEndings("\r\n"));
            };
        }

        Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop
            .ShowShareUIForWindow(handle);
    }
}
