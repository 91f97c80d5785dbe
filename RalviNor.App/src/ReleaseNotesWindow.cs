using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalviNor.Core;
using RalviNor.Core.Help;
using Windows.Graphics;

namespace RalviNor.App;

/// <summary>
/// The release notes of a version, shown once after it is installed.
/// They open by themselves, because publishing them unread guarantees that nobody
/// ever learns what an update did. The window is modeless on purpose: it must not
/// keep the user from working while the text is readable.
/// </summary>
internal sealed class ReleaseNotesWindow : Window
{
    /// <summary>
    /// The single release-notes window currently shown, so a new one replaces it instead of
    /// stacking.
    /// </summary>
    private static ReleaseNotesWindow? open;

    /// <summary>
    /// The notes of every version after the one that was installed before, up to the target,
    /// folded into one text so this window stays a single column.
    /// </summary>
    public static string? Between(string? notes, string? installed, string target)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        // Only the current language's notes are parsed, then cut to the versions after the
        // installed one up to the target.
        var sections = ReleaseNotes.Between(
            ReleaseNotes.Parse(ReleaseNotes.ForLanguage(notes, L.Language)), installed, target);
        // No section in that range means there is nothing to show, so the caller opens no window.
        return sections.Count > 0 ? ReleaseNotes.Markdown(sections, L.English) : null;
    }

    /// <summary>
    /// This build's own changelog in the current language, or null when it is missing or
    /// cannot be read.
    /// </summary>
    public static string? Shipped()
    {
        // The English changelog is used only when the interface runs in English; otherwise the
        // German file is read.
        var path = Path.Combine(AppContext.BaseDirectory, "notes", L.English ? "CHANGELOG.en.md" : "CHANGELOG.md");
        // A missing or unreadable file yields null, which later makes ShowInstalled skip the
        // window rather than fail at startup.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    private static void Show(string title, string intro, string markdown, Action? restart = null)
    {
        // Closing the earlier window first keeps at most one open.
        open?.Close();
        var window = new ReleaseNotesWindow(title, intro, markdown, restart);
        window.Closed += (_, _) =>
        {
            // Only clears the field if it still points at this window; a replaced window closing
            // late must not forget its successor.
            if (ReferenceEquals(open, window)) open = null;
        };
        open = window;
        window.Activate();
    }

    /// <summary>
    /// Tells the user that an update waits for a restart, with what that update changed. The
    /// window opens by itself whenever the notes are ready, because the alternative is a
    /// release that tells its news to nobody.
    /// </summary>
    public static bool ShowUpdate(AppState state)
    {
        var updates = state.Updates;
        // Opens nothing until an update is fully ready with a known version and notes; false tells
        // the caller no window appeared.
        if (updates is null || updates.State != Updates.Phase.Ready
            || updates.Available is not { } target || updates.NewNotes is not { } notes)
            return false;

        // Marked before the window opens: if the user dismisses it without restarting,
        // opening the same window for the same version at the next start would be noise.
        state.Settings.NotesSeenFor = target;
        // Saved right away so the mark survives a crash or a restart triggered from this window.
        state.Settings.Save();

        Show(
            "Update auf " + Display(target) + " bereit",
            "RalviNor startet dafür kurz neu. Ohne Neustart wird das Update beim nächsten Start eingespielt.",
            notes,
            updates.RequestRestart);
        return true;
    }

    /// <summary>
    /// Says what this version brought, on the first start after an update - including an
    /// update that was downloaded in the background and picked up silently.
    /// </summary>
    public static bool ShowInstalled(AppState state, bool updated)
    {
        // Velopack knows which version the binaries were installed as. A portable build has
        // no update manager, so the current one stays the reference point for it.
        var current = state.Updates?.CurrentVersion ?? LicenseManager.AppVersion;

        // With no previous version recorded, Between receives null as the installed version; no
        // notes in range means no window.
        if (Between(Shipped(), state.Settings.UpdatedFrom, current) is not { } markdown)
            return false;

        Show(
            updated ? "RalviNor wurde auf " + Display(current) + " aktualisiert" : "Neuerungen in " + Display(current),
            updated ? "Das ist neu:" : "Das kam mit dieser Version:",
            markdown);
        return true;
    }

    private static string Display(string version) => Core.License.AppVersion.Display(version);

    private ReleaseNotesWindow(string title, string intro, string markdown, Action? restart)
    {
        Title = L.T("Neuerungen in RalviNor");
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

        // The size below is in 96-DPI units; a zero DPI result falls back to scale 1. At 144 DPI
        // the scale is 1.5 and the window becomes 930 by 870 pixels.
        var dpi = Native.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        var scale = dpi > 0 ? dpi / 96.0 : 1;
        AppWindow.Resize(new SizeInt32((int)(620 * scale), (int)(580 * scale)));

        var root = new Grid { Padding = new Thickness(28, 20, 28, 20), RowSpacing = 14 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The middle row takes the remaining height so only the notes scroll while heading and
        // buttons stay put.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var heading = new StackPanel { Spacing = 6 };
        heading.Children.Add(new TextBlock
        {
            Text = L.T(title), FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        heading.Children.Add(Ui.Paragraph(intro, new Thickness(0)));
        root.Children.Add(heading);

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(0, 0, 16, 8) };
        foreach (var block in HelpDocument.Parse(markdown, "windows", null).Blocks)
            stack.Children.Add(HelpWindow.Element(block));

        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (restart is not null)
        {
            buttons.Children.Add(Ui.Button("Später", Close));
            buttons.Children.Add(Ui.Button("Jetzt neu starten", () =>
            {
                // The window closes before the restart runs, since the restart may end the
                // process.
                Close();
                restart();
            }, accent: true));
        }
        else
            buttons.Children.Add(Ui.Button("OK", Close, accent: true));
        Grid.SetRow(buttons, 2);
        root.Children.Add(buttons);

        Content = root;
    }
}
