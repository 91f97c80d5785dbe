/*
 * Builds a left navigation pane from the Sections table and fills the content area with a freshly
 * built page for the chosen section. Open is the single way in: called with select true it only
 * selects the matching menu item and leaves the building to the SelectionChanged handler, which
 * calls Open again with select false. The field current remembers the last tag, so status, project
 * and package-file change events rebuild only the pages that show that data. The handlers are
 * detached and the settings saved when the window closes.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;


using Microsoft.UI.Xaml.Media.Imaging;

namespace RalviNor.App;

/// <summary>The main window: sections on the left, each page within its own area.</summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Each entry is a tag, a German title passed through L.T when shown, and an icon-font glyph
    /// code; the tag "-" stands for a separator, and Refresh finds titles by tag, so the other tags
    /// must be unique.
    /// </summary>
    public static readonly (string Tag, string Title, string Glyph)[] Sections =
    {
        ("overview", "Übersicht", "\uE80F"),
        ("history", "Verlauf", "\uE81C"), ("notes", "Notizen", "\uE70B"),
        ("-", "", ""),
        ("general", "Allgemein", "\uE713"), ("keyboard", "Tastatur", "\uE765"),
        ("insert", "Einfügen", "\uE77F"), ("audio", "Audio", "\uE720"), ("ai", "KI", "\uE945"),
        ("-", "", ""),
        ("dictionary", "Wörterbuch", "\uE82D"), ("snippets", "Snippets", "\uE8C8"),
        ("packages", "Pakete", "\uE7B8"), ("coding", "Coding", "\uE943"),
        ("-", "", ""),
        ("data", "Daten", "\uE8B7"), ("license", "Lizenz", "\uE8D7"), ("about", "Über", "\uE946"),
    };

    private readonly AppState state;
    private readonly NavigationView navigation;
    /// <summary>
    /// The constructor builds no page itself, so this only becomes the shown page once something
    /// calls Open.
    /// </summary>
    private string current = "overview";

    public MainWindow(AppState state)
    {
        this.state = state;
        Title = "RalviNor";
        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        // Device pixels: the size is given at 96 DPI and scaled to the window's DPI.
        var scale = Native.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        // At 144 DPI the scale is 1.5, so the window becomes 1560 by 1080 device pixels and the
        // minimum width 1230.
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1040 * scale), (int)(720 * scale)));
        // Only an overlapped presenter gets the minimum width; any other presenter is left without
        // one.
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.PreferredMinimumWidth = (int)(820 * scale);

        navigation = new NavigationView
        {
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            // Always visible: the pane cannot be collapsed.
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = 220,
            PaneTitle = "RalviNor",
        };
        foreach (var (tag, title, glyph) in Sections)
        {
            // Separators are not NavigationViewItems, so every OfType filter below skips them.
            if (tag == "-") { navigation.MenuItems.Add(new NavigationViewItemSeparator()); continue; }
            navigation.MenuItems.Add(new NavigationViewItem
            {
                Content = L.T(title),
                Tag = tag,
                Icon = new FontIcon { Glyph = glyph },
            });
        }
        navigation.SelectionChanged += (_, e) =>
        {
            // Selections made by the user and by Open with select true both end here, which is
            // where the page is actually built.
            if (e.SelectedItem is NavigationViewItem { Tag: string tag }) Open(tag, select: false);
        };

        // The title strip (48 dp) with the app icon and name at its start — the sections continue below.
        var titleStrip = new Grid { Height = 48, Padding = new Thickness(16, 0, 140, 0) };
        titleStrip.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Image { Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"))), Width = 18, Height = 18 },
                new TextBlock { Text = "RalviNor", FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        // Row 0 sizes itself to the 48-high title strip, and row 1 gives the navigation all the
        // remaining height.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(titleStrip);
        Grid.SetRow(navigation, 1);
        layout.Children.Add(navigation);
        Content = layout;
        // Called after layout has become Content, so the strip passed here is already part of the
        // window's content.
        SetTitleBar(titleStrip);
        // The name already stands in the title strip.
        navigation.PaneTitle = null;

        // The rebuild is queued on the window's DispatcherQueue, so it runs on the UI thread
        // whichever thread raised the event.
        Action statusChanged = () => DispatcherQueue.TryEnqueue(() =>
        {
            // Only the pages that show this status are rebuilt; any other page is left as it is.
            if (current is "overview" or "ai" or "about") Open(current, select: false);
        });
        state.StatusChanged += statusChanged;
        // The projects changed outside the Coding page.
        Action projectsChanged = () => DispatcherQueue.TryEnqueue(() =>
        {
            if (current == "coding") Open(current, select: false);
        });
        state.Projects.Changed += projectsChanged;
        // The package files changed outside the Packages page.
        Action packFilesChanged = () => DispatcherQueue.TryEnqueue(() =>
        {
            if (current is "packages" or "coding") Open(current, select: false);
        });
        state.PackFiles.Changed += packFilesChanged;
        // A closed window must not keep receiving.
        Closed += (_, _) => { state.StatusChanged -= statusChanged; state.PackFiles.Changed -= packFilesChanged; state.Projects.Changed -= projectsChanged; state.Settings.Save(); };
    }

    /// <summary>
    /// With select true this only moves the selection; with false it builds the page for tag and
    /// shows it.
    /// </summary>
    public void Open(string tag, bool select = true)
    {
        current = tag;
        if (select)
        {
            // If no item carries the tag, nothing is selected and no page is built, although
            // current already holds the tag.
            foreach (var item in navigation.MenuItems.OfType<NavigationViewItem>()) if ((string)item.Tag == tag) navigation.SelectedItem = item;
            return;
        }
        UIElement page;
        try
        {
            // An unknown tag falls back to the overview page while current keeps the unknown tag.
            page = tag switch
            {
                "overview" => OverviewPage.Build(state),
                "history" => HistoryPage.Build(state, this),
                "notes" => NotesPage.Build(state, this),
                "general" => SettingsPages.General(state, this),
                "keyboard" => SettingsPages.Keyboard(state, this),
                "insert" => SettingsPages.Insert(state),
                "audio" => SettingsPages.Audio(state, this),
                "ai" => SettingsPages.Ai(state),
                "dictionary" => WordsPages.Dictionary(state, this, null),
                "snippets" => WordsPages.Snippets(state, this),
                "packages" => PackagesPages.Packages(state, this),
                "coding" => PackagesPages.Coding(state, this),
                "data" => PackagesPages.Data(state, this),
                "license" => LicensePage.Build(state, this),
                "about" => PackagesPages.About(state),
                _ => OverviewPage.Build(state),
            };
        }
        catch (Exception exc)
        {
            // A page that failed to build must not look like an empty app: state the failure where
            // the page was supposed to be, and keep the error in the log.
            Log.Write($"Seite {tag}: {exc}");
            // Ui.Page returns a tuple, and only its scroll element is shown.
            page = Ui.Page("Fehler", exc.Message).scroll;
        }
        // Each visit builds a new page, and this replaces whatever page was shown before.
        navigation.Content = page;
    }

    public nint Handle => WinRT.Interop.WindowNative.GetWindowHandle(this);

    /// <summary>The dictionary page, opened with a misheard word typed in.</summary>
    public void OpenDictionaryAdd(string misheard)
    {
        current = "dictionary";
        foreach (var item in navigation.MenuItems.OfType<NavigationViewItem>()) if ((string)item.Tag == "dictionary") navigation.SelectedItem = item;
        // Set after the selection, so this prefilled page replaces any page the SelectionChanged
        // handler has just built.
        navigation.Content = WordsPages.Dictionary(state, this, misheard);
    }

    /// <summary>Re-resolves every section title in the current language and rebuilds the current page.</summary>
    public void Refresh()
    {
        // Every menu item's tag must appear in Sections, or First throws.
        foreach (var item in navigation.MenuItems.OfType<NavigationViewItem>()) item.Content = L.T(Sections.First(s => s.Tag == (string)item.Tag).Title);
        // Rebuilding the current page lets its text follow the language that L now reports.
        Open(current, select: false);
    }
}
