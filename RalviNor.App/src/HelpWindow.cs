/*
 * Builds the help window and the small help buttons that sit next to settings, using native
 * controls and a HelpLibrary read from the installation's help directory. Load caches one library,
 * keyed by the language and the placeholder values. Open rebuilds the navigation from that
 * library, with tours first and then chapters, and selecting an item makes Render draw either a
 * TourView or a chapter page. The app's dictation events are moved onto the window's dispatcher
 * and passed through the private Dictation event to the current tour. The leave action removes
 * that subscription when the page changes or the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalviNor.Core.Help;
using RalviNor.Core.Net;

namespace RalviNor.App;

// Die Anleitung mit systemeigenen Bausteinen: Navigation im linken Bereich, Text und Bilder in der Mitte, dazu jeweils ein Übungsfeld.
// Sie kommt aus denselben Dateien wie die Website — ohne sie zu laden.
internal sealed class HelpWindow : Window
{
    /// <summary>
    /// The one open window. Show sets it, and the Closed handler resets it to null, so the next
    /// Show builds a new window instead of reusing a closed one.
    /// </summary>
    static HelpWindow open;

    public static HelpLibrary Load(AppState state)
    {
        // These values fill placeholders in the help text with wording that depends on the
        // language and the dictation key. For example, with DictationKey.RightCtrl in English,
        // "befehlstaste" becomes "Shift"; with any other key it becomes "left Ctrl".
        var english = L.English;
        var values = new Dictionary<string, string>
        {
            ["taste"] = L.T(Settings.KeyLabel(state.Settings.Key)),
            ["einfügen"] = english ? "Ctrl+V" : "Strg+V",
            ["befehlstaste"] = state.Settings.Key == DictationKey.RightCtrl ? (english ? "Shift" : "Umschalt") : (english ? "left Ctrl" : "linke Strg-Taste"),
            ["alles"] = english ? "Ctrl+A" : "Strg+A",
            ["symbol"] = english ? "icon in the notification area" : "Symbol im Infobereich der Taskleiste",
        };
        // The cache key joins the language and every placeholder value with "|". Switching the
        // language or the dictation key changes the key and forces a new library, while repeated
        // calls with unchanged settings return the same instance.
        var key = L.Language + "|" + string.Join("|", values.Values);
        // Matches the nullable tuple and reuses the cached library only when its key is exactly
        // equal.
        if (loaded is { } cached && cached.Key == key) return cached.Library;
        // The library is read from the shared help directory for the current language, with
        // "windows" as the platform argument and the placeholder values above.
        var library = new HelpLibrary(state.Shared.HelpDirectory, L.Language, "windows", values);
        loaded = (key, library);
        return library;
    }

    /// <summary>
    /// A single-entry cache shared by every caller of Load, including the constructor and each
    /// Open.
    /// </summary>
    static (string Key, HelpLibrary Library)? loaded;

    public static bool Available(AppState state)
    {
        var library = Load(state);
        // Chapters?.Count > 0 evaluates to false when Chapters is null, so a library without
        // chapters counts as unavailable, as does one where ForBothPlatforms is false.
        return library != null && library.ForBothPlatforms && library.Chapters?.Count > 0;
    }

    // Die kleinen Info-Knöpfe neben den Einstellungen: Erklärung in der Luftblase, mit Knopf zum passenden Kapitel.
    public static Button ContextButton(AppState state, string key)
    {
        // Returns null when help is unavailable, when the library has no context section, or when
        // the key is not in it, so callers must handle a missing button. The second Load call is
        // served from the cache.
        if (!Available(state) || Load(state).Context is not { } context || !context.Items.TryGetValue(key, out var item))
            return null;
        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE9CE", FontSize = 14 },
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        // The same explanation appears as a tooltip on hover and in the flyout on click.
        ToolTipService.SetToolTip(button, item.Text);
        var link = new HyperlinkButton { Content = context.MoreLink, Padding = new Thickness(0) };
        var content = new StackPanel { Spacing = 8, MaxWidth = 360 };
        content.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(link);
        var flyout = new Flyout { Content = content };
        // Hides the flyout before opening the window so it does not stay open over the settings,
        // then jumps to the chapter linked to this item.
        link.Click += (_, _) => { flyout.Hide(); Show(state, item.Chapter); };
        button.Flyout = flyout;
        return button;
    }

    // Die Beschriftungen der Einstellungen und ihre Schlüssel in der Kontexthilfe.
    public static readonly IReadOnlyDictionary<string, string> ContextKeys = new Dictionary<string, string>
    {
        ["Diktiertaste"] = "triggerKey",
        ["Sprache der App"] = "appLanguage",
        ["Zwischenablage nach dem Einfügen wiederherstellen"] = "clipboard",
        ["Mikrofon"] = "audioDevices",
        ["Startton"] = "startSound",
        ["Diktiersprache"] = "language",
        ["Modell"] = "cleanup",
        ["Paket Medizin verwenden"] = "packMedical",
        ["Paket Recht & Steuern verwenden"] = "packLegal",
        ["Paket Coding verwenden"] = "packCoding",
        ["Schreibregeln"] = "writingRules",
        ["Praxissoftware"] = "practiceSoftware",
        ["Kanzleisoftware"] = "practiceSoftware",
        ["Diktate im Verlauf behalten"] = "secrecy",
        ["Remote Desktop / Windows App"] = "remote",
        ["Befehle im Terminal formatieren"] = "terminal",
        ["Projekte"] = "codingProjects",
        ["Verlauf speichern"] = "history",
    };

    // Ohne Anleitungs-Teil der Installation geht derselbe Knopf direkt ins Internet.
    public static void ShowOrOnline(AppState state, string id = null, string package = null)
    {
        // When help is unavailable, the package argument goes to the online guide, and the id is
        // ignored.
        if (Available(state)) Show(state, id);
        else Links.OpenGuide(package);
    }

    // Nur ein Fenster: ein zweiter Aufruf holt das offene nach vorn statt einen zweiten.
    public static void Show(AppState state, string id = null)
    {
        // Creates the window only once; while it stays open, later calls reuse it.
        if (open == null)
        {
            open = new HelpWindow(state);
            // Clearing the field on close lets the next Show build a new window.
            open.Closed += (_, _) => open = null;
        }
        // Open rebuilds the navigation on every call, even for an existing window, so the
        // selection moves to the requested id.
        open.Open(id);
        // Brings the window to the front, including an already open one.
        open.Activate();
    }

    readonly AppState state;
    HelpLibrary library;
    /// <summary>
    /// A fixed left pane without settings, back or toggle buttons; Open fills its items.
    /// </summary>
    readonly NavigationView nav = new()
    {
        PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
        IsSettingsVisible = false,
        IsPaneToggleButtonVisible = false,
        IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
        OpenPaneLength = 270,
    };
    /// <summary>
    /// Render replaces the content of this scroll viewer each time a page is shown.
    /// </summary>
    readonly ScrollViewer content = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Cleanup for the current page. TourView sets it to unsubscribe its handler, and it runs
    /// before the next page renders and when the window closes.
    /// </summary>
    Action leave;

    HelpWindow(AppState state)
    {
        this.state = state;
        // Loaded here for the constructor, and loaded again in Open so later changes are picked
        // up.
        library = Load(state);
        Title = L.T("RalviNor Anleitung");
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        // The window size is scaled from 96 dpi. At 144 dpi the scale is 1.5, giving 1380 × 990;
        // if the call returns 0, the scale stays at 1.0.
        var dpi = Native.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(920 * scale), (int)(660 * scale)));
        nav.Content = content;
        // Only NavigationViewItem entries with a string tag render a page; the section header
        // added in Open is not one, so it is ignored.
        nav.SelectionChanged += (_, args) =>
        {
            if (args.SelectedItem is NavigationViewItem item && item.Tag is string id)
                Render(id);
        };
        Content = nav;
        // The subscription is removed in Closed, so app state stops calling into a closed window.
        state.Dictated += OnDictated;
        Closed += (_, _) =>
        {
            // Detaches the current tour's handler from Dictation before the window's own
            // subscription is removed.
            leave?.Invoke();
            state.Dictated -= OnDictated;
        };
    }

    // Das Übungsfeld der offenen Seite hört mit; die Verdrahtung folgt diesem Ereignis, das Prüfen bleibt hinter ihm.
    event Action<DictationEvent> Dictation;

    /// <summary>
    /// Queues each event on the window's dispatcher, so tour handlers that change controls run on
    /// the window's UI thread. If TryEnqueue fails, the event is dropped.
    /// </summary>
    void OnDictated(DictationEvent dictation) => DispatcherQueue.TryEnqueue(() => Dictation?.Invoke(dictation));

    // Die Navigation kommt immer aus der aktuellen Bibliothek: nach einem Update, anderer Sprache oder zugeschaltetem Paket stimmt die Navigation.
    void Open(string id)
    {
        // Reloading here picks up a changed language or dictation key. The cache keeps this cheap
        // when nothing has changed.
        library = Load(state);
        nav.MenuItems.Clear();
        // The packages that are turned on filter both the tours and the chapters shown.
        var on = state.PackagesOn;
        foreach (var tour in library.VisibleTours(on))
            nav.MenuItems.Add(new NavigationViewItem
            {
                Content = tour.Content.Title,
                Tag = tour.Id,
                Icon = new FontIcon { Glyph = "\uE7BE" },
            });
        nav.MenuItems.Add(new NavigationViewItemHeader { Content = L.T("Anleitung") });
        foreach (var chapter in library.VisibleChapters(on))
            nav.MenuItems.Add(new NavigationViewItem
            {
                Content = chapter.Title,
                Tag = chapter.Id,
                Icon = new FontIcon { Glyph = Glyph(chapter.Id) },
            });
        // With no chapters at all, the help-missing page replaces the content and nothing is
        // selected, although tour items may already be listed.
        if (library.Chapters.Count == 0)
        {
            content.Content = Missing();
            return;
        }
        // Prefers the item whose tag equals the requested id. Otherwise it takes the first item
        // whose tag resolves to a chapter, which skips the tours listed above the chapters. Every
        // tag set in Open is a string, so the casts hold.
        var select = nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => (string)i.Tag == id)
            ?? nav.MenuItems.OfType<NavigationViewItem>().First(i => library.Chapter((string)i.Tag) != null);
        // Setting SelectedItem to the item already selected raises no SelectionChanged, so Render
        // is called directly to redraw the page.
        if (nav.SelectedItem == select) Render((string)select.Tag);
        else nav.SelectedItem = select;
    }

    // Neue, unbekannte Kapitel bekommen ein neutrales Zeichen.
    static string Glyph(string chapter) => chapter switch
    {
        "02-dictation" => "\uE720",
        "09-privacy" => "\uE72E",
        "10-troubleshooting" => "\uE90F",
        "11-settings" => "\uE713",
        _ => "\uE8A5",
    };

    /// <summary>
    /// Green marks completed steps and successes; Orange marks tips, warnings and failed attempts.
    /// </summary>
    static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(255, 48, 209, 88);
    static readonly Windows.UI.Color Orange = Windows.UI.Color.FromArgb(255, 255, 159, 10);

    /// <summary>
    /// Shown when the library has no chapters. Its button opens the online guide without a package.
    /// </summary>
    UIElement Missing()
    {
        var body = Column();
        body.Children.Add(PageTitle(L.T("RalviNor Anleitung")));
        body.Children.Add(Ui.Paragraph("Die Anleitung fehlt in dieser Installation. Auf ralvinor.ai steht sie vollständig."));
        body.Children.Add(Ui.Button("Anleitung online öffnen", () => Links.OpenGuide(null), true));
        return body;
    }

    void Render(string id)
    {
        // Runs the previous page's cleanup first, so an old TourView stops listening before a new
        // one subscribes. Only one tour receives dictations at a time.
        leave?.Invoke();
        leave = null;
        // Tours are checked before chapters, so an id found in both opens the tour. An id found in
        // neither leaves the current content in place.
        if (library.Tour(id) is { } tour) content.Content = new TourView(this, tour.Content).Root;
        else if (library.Chapter(id) is { } chapter) content.Content = Chapter(chapter);
        // Scrolls back to the top without animation, so a new page does not open at the previous
        // page's scroll position.
        content.ChangeView(null, 0, null, true);
    }

    // Gleiche Breite für Text, Aufgabe, Übung und den Abschluss der Reise; scharf, mit systemeigenen Bausteinen statt HTML.
    static StackPanel Column()
    {
        // The shared page column: pages are at most 720 wide and left-aligned, and every page and
        // tour uses the same padding.
        return new StackPanel
        {
            Spacing = 12,
            MaxWidth = 720,
            Padding = new Thickness(32, 24, 32, 40),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// The large title used by chapters, the help-missing page and tours.
    /// </summary>
    static TextBlock PageTitle(string text) => new()
    {
        Text = text,
        FontSize = 28,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Builds a chapter page from its title and then each document block in order.
    /// </summary>
    UIElement Chapter(HelpChapter chapter)
    {
        var body = Column();
        body.Children.Add(PageTitle(chapter.Title));
        foreach (var block in chapter.Document.Blocks)
            body.Children.Add(Block(block));
        return body;
    }

    /// <summary>
    /// Maps each block type to a control; an unknown type becomes an empty TextBlock, so the page
    /// still renders. A TryBlock gets a fresh practice field that is not linked to tour checking.
    /// </summary>
    UIElement Block(HelpBlock block) => block switch
    {
        HeadingBlock heading => Heading(heading),
        ParagraphBlock paragraph => Rich(paragraph.Text),
        ListBlock list => List(list),
        TipBlock tip => Ui.Box(Row(new FontIcon { Glyph = "\uE82F", FontSize = 16, Foreground = new SolidColorBrush(Orange) }, Rich(tip.Text))),
        TableBlock table => Table(table),
        ImageBlock image => Image(image),
        ExampleBlock example => Example(example),
        TryBlock => PracticeField(new TextBox()),
        _ => new TextBlock(),
    };

    // Für den Begleiter beim Klicken: nur die Bausteine, die neben der Oberfläche stehen, ohne Übungsfelder.
    public static UIElement Element(HelpBlock block) => block switch
    {
        HeadingBlock heading => Heading(heading),
        ParagraphBlock paragraph => Rich(paragraph.Text),
        ListBlock list => List(list),
        _ => new TextBlock(),
    };

    /// <summary>
    /// A level 2 heading uses size 20 with a top margin of 12; any other level uses size 16 with a
    /// margin of 6.
    /// </summary>
    static TextBlock Heading(HeadingBlock heading)
    {
        var result = new TextBlock { Text = heading.Text };
        result.FontSize = heading.Level == 2 ? 20 : 16;
        result.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        result.TextWrapping = TextWrapping.Wrap;
        result.Margin = new Thickness(0, heading.Level == 2 ? 12 : 6, 0, 0);
        return result;
    }

    // Kursiv, fett und Tasten; in Tasten nur der gekennzeichnete Text.
    static RichTextBlock Rich(Inline text, double size = 14)
    {
        // All runs go into a single paragraph, so an Inline always renders as one flowing block of
        // text.
        var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();
        foreach (var run in text.Runs)
        {
            // Key runs become a bordered box one point smaller than the text, 13 at the default
            // size of 14. The continue skips the bold, italic and link handling for these runs.
            if (run.Style.HasFlag(RunStyle.Code))
            {
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.InlineUIContainer
                {
                    Child = new Border
                    {
                        Child = new TextBlock { Text = run.Text, FontSize = size - 1, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                        BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                        Background = (Brush)Application.Current.Resources["ControlFillColorDefaultBrush"],
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 0, 5, 1),
                        Margin = new Thickness(1, 0, 1, -4),
                    },
                });
                continue;
            }
            var item = new Microsoft.UI.Xaml.Documents.Run { Text = run.Text };
            if (run.Style.HasFlag(RunStyle.Bold)) item.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            if (run.Style.HasFlag(RunStyle.Italic)) item.FontStyle = Windows.UI.Text.FontStyle.Italic;
            // A link becomes clickable only if it parses as an absolute URI and
            // Endpoints.IsWebsiteLink accepts it. Any other link text is shown as a plain run.
            if (run.Link is { } link && Uri.TryCreate(link, UriKind.Absolute, out var url) && Endpoints.IsWebsiteLink(url))
            {
                var anchor = new Microsoft.UI.Xaml.Documents.Hyperlink();
                anchor.Inlines.Add(item);
                // The URL is captured per run, so each hyperlink opens its own address.
                anchor.Click += (_, _) => Links.Open(url);
                paragraph.Inlines.Add(anchor);
                continue;
            }
            paragraph.Inlines.Add(item);
        }
        var richText = new RichTextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = size };
        richText.Blocks.Add(paragraph);
        return richText;
    }

    // Symbol oder Nummer links oben, der Text daneben: so bleiben mehrzeilige und nummerierte Einträge in ihrer Spalte.
    static Grid Row(FrameworkElement first, FrameworkElement second)
    {
        // The first column sizes to its content and the second takes the remaining width, so
        // wrapped lines stay aligned under the text.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The marker is pinned to the top with a 2-pixel offset, so it stays level with the first
        // line of multi-line text.
        first.VerticalAlignment = VerticalAlignment.Top;
        first.Margin = new Thickness(0, 2, 0, 0);
        Grid.SetColumn(second, 1);
        grid.Children.Add(first);
        grid.Children.Add(second);
        return grid;
    }

    static StackPanel List(ListBlock list)
    {
        var box = new StackPanel { Spacing = 4 };
        // Ordered lists count from 1 (index 0 shows "1."); unordered lists use a bullet. MinWidth
        // keeps the item texts aligned.
        for (var i = 0; i < list.Items.Count; i++)
            box.Children.Add(Row(new TextBlock { Text = list.Ordered ? $"{i + 1}." : "•", MinWidth = 16 }, Rich(list.Items[i])));
        return box;
    }

    // Kopfzeile fett; so viele Spalten wie die längste Zeile.
    static Border Table(TableBlock table)
    {
        var grid = new Grid { ColumnSpacing = 18, RowSpacing = 8 };
        // Column count is the larger of the header and the longest row. For example, a header of 2
        // with rows of 3 and 1 cells gives 3 columns. The ternary avoids calling Max on an empty
        // sequence.
        var columns = Math.Max(table.Header.Count, table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Count));
        void Cell(string text, int row, int column, bool header)
        {
            // Cells are parsed as inline markup, so bold, italic, keys and links also work inside
            // tables.
            var cell = Rich(Inline.Parse(text));
            if (header) cell.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Puts the header in front as row 0, so one loop lays out every row and only row 0 is
        // bold.
        var all = new IReadOnlyList<string>[] { table.Header }.Concat(table.Rows).ToList();
        for (var y = 0; y < all.Count; y++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Shorter rows leave their trailing cells empty, and the x < columns check guards the
            // column index.
            for (var x = 0; x < all[y].Count && x < columns; x++)
                Cell(all[y][x], y, x, y == 0);
        }
        return Ui.Box(grid);
    }

    UIElement Image(ImageBlock image)
    {
        // Image paths are relative to the library's image directory.
        var file = Path.Combine(library.ImagesDirectory, image.File);
        if (!File.Exists(file)) return new TextBlock(); // fehlt ein Bild, lässt die Seite die Stelle frei statt Text zu verlieren
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.Image
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(file)),
            MaxWidth = 640,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        // A caption is added only when alt text is present.
        if (image.Alt.Length > 0)
            panel.Children.Add(new TextBlock { Text = image.Alt, FontSize = 12, Foreground = Ui.Secondary, TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    static Border Example(ExampleBlock example)
    {
        // This local Column shadows the static page Column; it builds one labelled column of the
        // example.
        StackPanel Column(string label, string text, bool italic)
        {
            var column = new StackPanel { Spacing = 4 };
            column.Children.Add(new TextBlock { Text = L.T(label), FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Secondary });
            column.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontStyle = italic ? Windows.UI.Text.FontStyle.Italic : default });
            return column;
        }
        // Three columns: what is said, an arrow sized to its content, and what is written, with
        // the outer two sharing the remaining width equally.
        var box = new Grid { ColumnSpacing = 14 };
        box.ColumnDefinitions.Add(new ColumnDefinition());
        box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        box.ColumnDefinitions.Add(new ColumnDefinition());
        // Only the spoken side gets quotation marks in the language's style, and it is set in
        // italics.
        var said = Column("Du sagst", (L.English ? "“" : "„") + example.Said + "“", true);
        var arrow = new FontIcon { Glyph = "\uE72A", FontSize = 14, Foreground = Ui.Secondary, VerticalAlignment = VerticalAlignment.Center };
        var written = Column("RalviNor schreibt", example.Written, false);
        Grid.SetColumn(arrow, 1);
        Grid.SetColumn(written, 2);
        box.Children.Add(said);
        box.Children.Add(arrow);
        box.Children.Add(written);
        return Ui.Box(box);
    }

    // Die Übung: ein großes Textfeld, das denselben Text-Einstieg nutzt wie jede andere App.
    StackPanel PracticeField(TextBox field)
    {
        // The field accepts line breaks and grows to at least 110 high, so several dictations can
        // be collected.
        field.AcceptsReturn = true;
        field.TextWrapping = TextWrapping.Wrap;
        field.MinHeight = 110;
        // The placeholder names the current dictation key, so it follows the setting each time a
        // field is built.
        field.PlaceholderText = L.T("Hier klicken, " + Settings.KeyPhrase(state.Settings.Key) + " halten und sprechen …");
        var clear = new HyperlinkButton { Content = L.T("Leeren"), Padding = new Thickness(0) };
        // Clearing also returns focus to the field, so the next dictation lands there right away.
        clear.Click += (_, _) => { field.Text = ""; field.Focus(FocusState.Programmatic); };
        var practice = new StackPanel { Spacing = 4 };
        practice.Children.Add(field);
        practice.Children.Add(clear);
        return practice;
    }

    // Die Reise: ein Schritt nach dem anderen, erledigt wird nur bestätigt. Überspringen bleibt möglich, setzt aber nie durch.
    sealed class TourView
    {
        /// <summary>
        /// The owning window supplies the practice-field builder, the Dictation event, the leave
        /// slot, the library language and the settings.
        /// </summary>
        readonly HelpWindow window;
        readonly TourContent tour;
        /// <summary>
        /// One text box is reused for every step, so text dictated in one step is still there in
        /// the next.
        /// </summary>
        readonly TextBox practice = new();
        readonly UIElement field;
        /// <summary>
        /// IDs of the steps confirmed by a check; skipping never adds an ID.
        /// </summary>
        readonly HashSet<string> completed = new();
        /// <summary>
        /// Ranges from 0 to the step count; a value equal to the count means the tour is finished.
        /// </summary>
        int index;
        /// <summary>
        /// Set when a check fails on a step that is not yet completed; it turns the status orange.
        /// </summary>
        bool lastAttemptFailed;
        // Nur Diktate nach dem Aufschlagen zählen: was vorher im Verlauf liegt, wäre ein Schritt, der beim Öffnen schon erledigt wäre.
        DateTime stepStarted = DateTime.Now;
        readonly StackPanel root = Column();
        readonly StackPanel header = new() { Spacing = 12 };
        readonly StackPanel footer = new() { Spacing = 12 };

        /// <summary>
        /// True once index reaches Steps.Count, which Go allows as its upper bound.
        /// </summary>
        bool IsDone => index >= tour.Steps.Count;

        public TourView(HelpWindow window, TourContent tour)
        {
            this.window = window;
            this.tour = tour;
            field = window.PracticeField(practice);
            root.Children.Add(header);
            root.Children.Add(field);
            root.Children.Add(footer);
            // The leave action undoes this subscription when the window renders another page or
            // closes, so no handler is left behind.
            window.Dictation += Check;
            window.leave = () => window.Dictation -= Check;
            // Focuses the field once it is loaded, but only while a step is active.
            practice.Loaded += (_, _) => { if (!IsDone) practice.Focus(FocusState.Programmatic); };
            Render();
        }

        public UIElement Root => root;

        // Prüft nur die eingebauten Vorgaben.
        void Check(DictationEvent dictation)
        {
            // Ignores dictations made before the current step was opened, and every dictation
            // after the tour is finished.
            if (IsDone || dictation.Date < stepStarted) return;
            var step = tour.Steps[index];
            // A passing check marks the step completed and clears any earlier failure. A failure
            // only sets the flag if the step was never completed, so a completed step stays green.
            if (TourCheck.IsSatisfied(step.Id, dictation, window.library.Language))
            {
                completed.Add(step.Id);
                lastAttemptFailed = false;
            }
            else if (!completed.Contains(step.Id))
                lastAttemptFailed = true;
            // Redraws so the status, the Next button and the progress bar reflect the result.
            Render();
        }

        void Go(int target)
        {
            // Clamps the target into 0 through the step count. With 7 steps, Go(7) opens the
            // finished page and Go(-1) stays on the first step.
            index = Math.Clamp(target, 0, tour.Steps.Count);
            // Restarting the step's time window stops dictations made on earlier steps from
            // counting for this one.
            stepStarted = DateTime.Now;
            lastAttemptFailed = false;
            // Kommt man mit leerem Feld beim Schritt „Befehl“ an, steht dort schon der Satz aus dem Aufräum-Schritt.
            if (!IsDone && tour.Steps[index].Id == "command" && practice.Text.Length == 0)
                practice.Text = tour.Steps.FirstOrDefault(s => s.Id == "cleanup")?.Say ?? "";
            Render();
            if (!IsDone) practice.Focus(FocusState.Programmatic);
        }

        void Render()
        {
            // Header and footer are rebuilt on every redraw, while the practice field between them
            // is kept, so its text survives.
            header.Children.Clear();
            footer.Children.Clear();
            header.Children.Add(HelpWindow.PageTitle(tour.Title));
            // The practice field is hidden on the finished page and shown again when going back.
            field.Visibility = IsDone ? Visibility.Collapsed : Visibility.Visible;
            if (IsDone) { Done(); return; }
            header.Children.Add(Ui.Paragraph(tour.Intro));
            RulesHint();
            header.Children.Add(Progress());
            var step = tour.Steps[index];
            header.Children.Add(new TextBlock { Text = step.Title, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            header.Children.Add(HelpWindow.Rich(Inline.Parse(step.Instruction)));
            var box = new StackPanel { Spacing = 4 };
            box.Children.Add(new TextBlock { Text = tour.SayLabel, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Secondary });
            box.Children.Add(new TextBlock { Text = (L.English ? "“" : "„") + step.Say + "“", FontSize = 17, FontStyle = Windows.UI.Text.FontStyle.Italic, TextWrapping = TextWrapping.Wrap });
            header.Children.Add(Ui.Box(box));
            footer.Children.Add(Status(step));
            var done = completed.Contains(step.Id);
            var back = Ui.Button(tour.Back, () => Go(index - 1), false);
            back.IsEnabled = index > 0;
            // On the last step this button shows the finish label, and Go then moves index to the
            // count.
            var next = Ui.Button(index == tour.Steps.Count - 1 ? tour.Finish : tour.Next, () => Go(index + 1), true);
            // Next is enabled only after a check has confirmed the step.
            next.IsEnabled = done;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(back);
            // Skip appears only while the step is not completed. It moves forward without marking
            // the step, so its bar is not green.
            if (!done) buttons.Children.Add(Ui.Button(tour.Skip, () => Go(index + 1), false));
            buttons.Children.Add(next);
            footer.Children.Add(buttons);
        }

        // Hinweis, wenn die Übung die Schreibregeln eines Pakets braucht, die aus sind; der Knopf schaltet sie ein.
        void RulesHint()
        {
            var settings = window.state.Settings;
            // Only the medical and legal packages are checked; any other package never shows the
            // hint.
            var off = tour.Package switch
            {
                "medical" => !settings.MedicalRules,
                "legal" => !settings.LegalRules,
                _ => false,
            };
            if (!off) return;
            var button = Ui.Button("Schreibregeln einschalten", () =>
            {
                // Only the medical and legal packages get here, so the else branch always switches
                // on the legal rules.
                if (tour.Package == "medical") settings.MedicalRules = true; else settings.LegalRules = true;
                // Reports the settings change to app state before the redraw.
                window.state.SettingsChanged(false);
                // After the redraw the condition is false, so the hint disappears.
                Render();
                practice.Focus(FocusState.Programmatic);
            }, false);
            var text = new TextBlock { Text = L.T("Die Schreibregeln dieses Pakets sind aus. Für diese Übung werden sie gebraucht."), TextWrapping = TextWrapping.Wrap };
            var icon = new FontIcon { Glyph = "\uE7BA", Foreground = new SolidColorBrush(Orange) };
            var row = Row(icon, text);
            var box = new StackPanel { Spacing = 8 };
            box.Children.Add(row);
            box.Children.Add(button);
            header.Children.Add(Ui.Box(box));
        }

        // Ein Balken pro Schritt, grün was erledigt ist; darüber „Schritt 3 von 7“ in Worten.
        StackPanel Progress()
        {
            var box = new StackPanel { Spacing = 6 };
            var label = tour.StepLabel;
            // Replaces the first "%d" with the step number and the next one with the total. For
            // example, "Schritt %d von %d" at index 2 of 7 steps becomes "Schritt 3 von 7". A
            // label without the token stays unchanged.
            foreach (var (value, token) in new (int, string)[] { (index + 1, "%d"), (tour.Steps.Count, "%d") })
            {
                var at = label.IndexOf(token, StringComparison.Ordinal);
                // The slice skips two characters, the length of "%d".
                if (at >= 0) label = label[..at] + value + label[(at + 2)..];
            }
            box.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Secondary });
            var bars = new Grid { ColumnSpacing = 6 };
            for (var i = 0; i < tour.Steps.Count; i++)
            {
                bars.ColumnDefinitions.Add(new ColumnDefinition());
                var bar = new Border { Height = 5, CornerRadius = new CornerRadius(3) };
                // Green for completed steps takes precedence, so a completed current step shows
                // green instead of the accent color. Open steps use the disabled fill.
                bar.Background = completed.Contains(tour.Steps[i].Id) ? new SolidColorBrush(Green)
                    : i == index ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
                    : (Brush)Application.Current.Resources["ControlStrongFillColorDisabledBrush"];
                Grid.SetColumn(bar, i);
                bars.Children.Add(bar);
            }
            box.Children.Add(bars);
            return box;
        }

        // Zeichen und Text in drei Farben: grün erledigt, orange noch nicht geschafft, grau wartend.
        TextBlock Status(TourStep step)
        {
            // Completed steps show their success text; otherwise a failed check shows the not-yet
            // text and anything else shows the waiting text.
            if (!completed.Contains(step.Id))
                return lastAttemptFailed
                    ? new TextBlock { Text = "↻ " + tour.NotYet, Foreground = new SolidColorBrush(Orange), TextWrapping = TextWrapping.Wrap }
                    : new TextBlock { Text = "… " + tour.Waiting, Foreground = Ui.Secondary, TextWrapping = TextWrapping.Wrap };
            return new TextBlock { Text = "✓ " + step.Success, Foreground = new SolidColorBrush(Green), TextWrapping = TextWrapping.Wrap };
        }

        void Done()
        {
            header.Children.Add(new TextBlock { Text = "✓ " + tour.DoneTitle, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(Green), TextWrapping = TextWrapping.Wrap });
            header.Children.Add(new TextBlock { Text = tour.DoneText, TextWrapping = TextWrapping.Wrap });
            // Lists every step, with a check mark for confirmed steps and a circle for skipped
            // ones.
            foreach (var step in tour.Steps)
            {
                var ok = completed.Contains(step.Id);
                header.Children.Add(new TextBlock { Text = (ok ? "✓ " : "○ ") + step.Title, Foreground = ok ? new SolidColorBrush(Green) : Ui.Secondary });
            }
            // Nachschlagen statt von vorn zu lernen: Zurück zum letzten Schritt, daneben der Weg zum Kapitel.
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            // Goes back to the last step, where its completed state and the practice text are
            // still kept.
            buttons.Children.Add(Ui.Button(tour.Back, () => Go(tour.Steps.Count - 1), false));
            // Calls the window's Open, which rebuilds the navigation and selects the tour's
            // chapter. If no item matches, Open falls back to the first chapter.
            buttons.Children.Add(Ui.Button(tour.OpenGuide, () => window.Open(tour.Chapter), true));
            footer.Children.Add(buttons);
        }
    }
}
