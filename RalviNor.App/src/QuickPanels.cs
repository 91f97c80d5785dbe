/*
 * Builds two small always-on-top panels: a searchable list of recent dictation history, and a form
 * that adds a dictionary entry. Each panel is hosted in a QuickWindow centred on the work area of
 * the display under the cursor. ToggleHistory and ShowQuickAdd build the content and pass the
 * window to Show, which closes any earlier panel, records the new one in the static field and
 * brings it to the foreground. The history panel captures the app that was in front beforehand and
 * later either copies a row's text or refocuses that app and inserts through AppState. A window
 * dismisses itself when it loses activation after its first show.
 */
namespace RalviNor.App;

using RalviNor.Core;
using RalviNor.Core.License;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

/// Two keyboard-driven panels shown as a small borderless Mica window on the display
/// under the mouse - history search (the clipboard manager people add for this) and
/// quick dictionary entry. Both activate their own window so typing goes straight in;
/// running a panel returns focus to the app that was in front when it opened so the
/// result still pastes where the user is actually working.
static class QuickPanels {
    /// <summary>
    /// Unresizable captionless panel sized in device-independent units. The shown flag separates
    /// the first activation from later ones, and the closed flag keeps Close from running twice.
    /// </summary>
    sealed class QuickWindow : Window {
        bool shown;
        bool closed;
        public string Kind { get; }
        /// <summary>
        /// Runs once, on the first activation; the content builders set it to move focus into their
        /// text box.
        /// </summary>
        public Action? Opened { get; set; }

        public QuickWindow(string kind, int width, int height) {
            Kind = kind; Title = "RalviNor";
            SystemBackdrop = new MicaBackdrop();
            AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
            AppWindow.IsShownInSwitchers = false;   // never a window-picker or Alt+Tab target
            var presenter = Microsoft.UI.Windowing.OverlappedPresenter.Create();
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false; presenter.IsMaximizable = false; presenter.IsMinimizable = false;
            presenter.SetBorderAndTitleBar(true, false);   // rounded border, no caption bar
            AppWindow.SetPresenter(presenter);
            // GetDpiForWindow gives 96 at 100% scaling, so at 144 dpi a 580x440 request becomes
            // 870x660 physical pixels.
            double scale = Native.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
            var size = new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale));
            Native.GetCursorPos(out var cursor);  // appear on the display under the mouse - the user is already looking there
            var area = Microsoft.UI.Windowing.DisplayArea.GetFromPoint(new(cursor.X, cursor.Y),
                Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            // Centred horizontally, with the window's middle at 38% of the work-area height. For a
            // work area at Y 0 that is 1040 high and a 660-high window, the top lands at 395 - 330
            // = 65.
            AppWindow.MoveAndResize(new(area.X + (area.Width - size.Width) / 2,
                area.Y + (int)(area.Height * 0.38) - size.Height / 2, size.Width, size.Height));
            // Also set when the window is closed by other means, so a later Dismiss does not call
            // Close again.
            Closed += (_, _) => closed = true;
            // First activation is the show; losing it afterwards means the user went elsewhere.
            Activated += (_, e) => {
                // A deactivation before the first show is ignored, so it cannot dismiss a panel
                // still appearing; any later deactivation closes it.
                if (e.WindowActivationState == WindowActivationState.Deactivated) { if (shown) Dismiss(); }
                else if (!shown) { shown = true; Opened?.Invoke(); }
            };
        }

        public void SetContent(UIElement content) => Content = content;

        /// <summary>
        /// Only the first call closes the window; later calls, or calls after any close, return at
        /// once.
        /// </summary>
        public void Dismiss() {
            if (closed) return;
            closed = true;
            Close();
        }
    }

    /// <summary>
    /// The single panel on screen, or null when none is open.
    /// </summary>
    static QuickWindow? open;

    public static void ToggleHistory(AppState state) {
        // For history the hotkey toggles, whereas quick add has no such check and always replaces
        // whatever panel is open.
        if (open?.Kind == "history") { Close(); return; }
        var target = ForegroundApp.Current();   // read before the window exists to change it
        var window = new QuickWindow("history", 580, 440);
        window.SetContent(HistoryContent(state, window, target));
        Show(window);
    }

    public static void ShowQuickAdd(AppState state, string selection) {
        var window = new QuickWindow("add", 420, 250);
        var term = (selection ?? "").Trim();
        // A null selection becomes empty; otherwise the trimmed text is cut to its first 80
        // characters, so a 100-character selection prefills only 80.
        window.SetContent(AddContent(state, window, term.Length == 0 ? "" : term[..Math.Min(80, term.Length)]));
        Show(window);
    }

    static void Show(QuickWindow window) {
        // The old panel is dismissed before open is reassigned, so its own Closed handler still
        // sees itself as open and clears the field.
        Close();
        open = window;
        // Clears the field only if it still points at this window, so a late Closed from a
        // replaced panel does not wipe the newer one.
        window.Closed += (_, _) => { if (open == window) open = null; };
        Native.SendMaskKey();   // satisfies the foreground lock for an explicit user request
        window.Activate();
        // Makes the panel the foreground window so keystrokes reach its text box at once.
        Native.SetForegroundWindow(WindowNative.GetWindowHandle(window));
    }

    public static void Close() => open?.Dismiss();

    static UIElement HistoryContent(AppState state, QuickWindow window, ForegroundApp target) {
        TextBox search = new() { PlaceholderText = L.T("Diktate durchsuchen"), FontSize = 18, BorderThickness = new(0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), VerticalAlignment = VerticalAlignment.Center };
        // The control's visual states (pointer-over / focus) are what paint the field white -
        // it is the *style* that does it, and the style reads these resources at those states.
        // Set the inputs, not only the colour the style exposes.
        var none = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // These overrides live in this TextBox's own resources, so other text boxes keep their
        // normal look.
        foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver",
                                    "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver", "TextControlBorderBrush" })
            search.Resources[key] = none;
        ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Padding = new(6) };
        TextBlock empty = new() { Foreground = Ui.Secondary, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        // The filtered items in display order; a row is a plain UIElement, so the list's selected
        // index is mapped back through this list.
        var shown = new List<HistoryItem>();

        void Refilter() {
            // Only the first 200 visible items are searched and at most 50 matches kept, so an
            // entry beyond the first 200 cannot be found.
            var recent = state.History.Visible.Take(200).ToList();
            var query = search.Text.Trim();
            var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            // Matching ignores case and nonspacing marks under the current culture, so the query
            // "uber" finds "Über".
            shown = (query.Length == 0 ? recent
                : recent.Where(i => compare.IndexOf(i.FinalText, query,
                    System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0))
                .Take(50).ToList();
            list.Items.Clear();
            foreach (var item in shown) list.Items.Add(Row(item));
            // Preselects the first row so Enter works straight after typing.
            if (shown.Count > 0) list.SelectedIndex = 0;
            // Tells an empty history apart from a query with no matches.
            empty.Text = recent.Count == 0 ? "Noch keine Diktate" : "Keine Treffer";
            empty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void Move(int delta) {
            if (shown.Count == 0) return;
            // Clamped, so Up on the first row stays at 0 and Down on the last row stays there.
            list.SelectedIndex = Math.Clamp(list.SelectedIndex + delta, 0, shown.Count - 1);
            list.ScrollIntoView(list.SelectedItem);
        }

        // Null when nothing is selected (index -1) or the index falls outside shown.
        HistoryItem? Selected() => list.SelectedIndex is >= 0 and var i && i < shown.Count ? shown[i] : null;

        // Dismisses first so the earlier app can take focus back; empty text only closes the
        // panel.
        async void Run(string text) {
            window.Dismiss();
            if (string.IsNullOrEmpty(text)) return;
            // Pasting is a feature; copying is what the window was always for.
            if (!state.Entitlements.IsEnabled(FeatureId.LastTextAgain)) {
                await ClipboardText.SetAsync(text);
                state.Announce("Kopiert. Erneut einfügen gibt es mit Pro.");
                return;
            }
            // A zero handle means no foreground window was captured, and the insert then goes to
            // whatever is in front.
            if (target.Window != 0) Native.SetForegroundWindow(target.Window);
            await Task.Delay(120);   // let the panel's deactivation settle before the paste key
            // The foreground app is read again after the focus change, so the insert targets the
            // window actually in front now.
            await state.InsertAsync(text, ForegroundApp.Current());
        }

        // Enter inserts, Ctrl+Enter the raw original, double-click too - the row's hints say so.
        async void Copy(string text) { window.Dismiss(); await ClipboardText.SetAsync(text); state.Announce("Kopiert"); }

        void Keys(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, bool inList) {
            // A negative result means the high bit is set, i.e. Ctrl is held at this moment.
            bool ctrl = Native.GetAsyncKeyState(0x11) < 0;
            switch (e.Key) {
                // Arrows are handled here only from the search box; inside the list, the
                // ListView's own navigation moves the selection.
                case Windows.System.VirtualKey.Down when !inList: Move(1); e.Handled = true; break;
                case Windows.System.VirtualKey.Up when !inList: Move(-1); e.Handled = true; break;
                case Windows.System.VirtualKey.Escape: window.Dismiss(); e.Handled = true; break;
                case Windows.System.VirtualKey.Enter:
                    // Ctrl+Enter inserts RawText, plain Enter inserts FinalText.
                    if (Selected() is { } i) Run(ctrl ? i.RawText : i.FinalText);
                    e.Handled = true; break;
                // From the search box, Ctrl+C copies the row only when no text is selected there,
                // so copying selected search text still works.
                case Windows.System.VirtualKey.C when ctrl && (inList || search.SelectionLength == 0):
                    if (Selected() is { } c) Copy(c.FinalText);
                    e.Handled = true; break;
            }
        }

        search.TextChanged += (_, _) => Refilter();
        search.KeyDown += (_, e) => Keys(e, false);
        list.KeyDown += (_, e) => Keys(e, true);
        // Double-click always inserts the final text, never the raw one.
        list.DoubleTapped += (_, _) => { if (Selected() is { } i) Run(i.FinalText); };

        var top = new Grid { Padding = new(14, 10, 14, 10), ColumnSpacing = 10 };
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new());
        top.Children.Add(new FontIcon { Glyph = "\uE81C", FontSize = 18, Foreground = Ui.Secondary,
            VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(search, 1); top.Children.Add(search);

        var hints = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        hints.Children.Add(Hint("↵", "Einfügen")); hints.Children.Add(Hint("Strg+C", "Kopieren"));
        hints.Children.Add(Hint("Strg+↵", "Original einfügen"));
        var footer = new Grid { Padding = new(14, 8, 14, 10) };
        footer.ColumnDefinitions.Add(new()); footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        footer.Children.Add(hints);
        var esc = Hint("Esc", "Schließen"); Grid.SetColumn(esc, 1); footer.Children.Add(esc);

        var middle = new Grid();
        middle.Children.Add(list); middle.Children.Add(empty);
        // Five rows: search, rule, results, rule, hints.
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var upperDivider = Divider(); var lowerDivider = Divider();
        Grid.SetRow(upperDivider, 1); Grid.SetRow(middle, 2);
        Grid.SetRow(lowerDivider, 3); Grid.SetRow(footer, 4);
        root.Children.Add(top); root.Children.Add(upperDivider); root.Children.Add(middle);
        root.Children.Add(lowerDivider); root.Children.Add(footer);

        // Fills the list before the window is shown, so it opens populated.
        Refilter();
        // Focus is requested both on first activation, queued behind the current dispatch, and
        // when the box loads; whichever comes later wins.
        window.Opened = () => window.DispatcherQueue.TryEnqueue(() => search.Focus(FocusState.Programmatic));
        search.Loaded += (_, _) => search.Focus(FocusState.Programmatic);
        return root;
    }

    static UIElement Row(HistoryItem item) {
        // Each line break and the whitespace around it becomes one space, so "a \n  b" previews as
        // "a b".
        var text = System.Text.RegularExpressions.Regex.Replace(item.FinalText, @"\s*\n\s*", " ");
        StackPanel panel = new() { Spacing = 2, Padding = new(4, 6, 4, 6) };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis });
        panel.Children.Add(new TextBlock { Text = item.AppName + " · " + Relative(item.Date),
            FontSize = 12, Foreground = Ui.Secondary });
        return panel;
    }

    /// <summary>
    /// Checks run in order. 30 seconds gives "gerade eben"; 90 minutes earlier today gives hours
    /// truncated to 1; yesterday gives "gestern"; 3.2 days rounds up to 4; seven days or more gives
    /// day and month.
    /// </summary>
    public static string Relative(DateTime date) {
        var age = DateTime.Now - date;
        if (age.TotalMinutes < 1) return L.T("gerade eben");
        if (age.TotalMinutes < 60) return L.T($"vor {(int)age.TotalMinutes} Min.");
        // Reached only at 60 minutes or more, so the hour count is at least 1.
        if (date.Date == DateTime.Today) return L.T($"vor {(int)age.TotalHours} Std.");
        if (date.Date == DateTime.Today.AddDays(-1)) return L.T("gestern");
        if (age.TotalDays < 7) return L.T($"vor {(int)Math.Ceiling(age.TotalDays)} Tagen");
        return L.Date(date, "d. MMMM");
    }

    static StackPanel Hint(string key, string title) {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        panel.Children.Add(new Border { Padding = new(5, 0, 5, 1), CornerRadius = new(3),
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ControlAltFillColorTertiaryBrush"],
            Child = new TextBlock { Text = L.T(key), FontSize = 11, FontFamily = new("Cascadia Mono, Consolas") } });
        panel.Children.Add(new TextBlock { Text = L.T(title), FontSize = 12, Foreground = Ui.Secondary,
            VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    static Border Divider() => new() { Height = 1,
        Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"] };

    /// <summary>
    /// Builds the form that adds a spelling plus optional misheard variants to the settings
    /// dictionary; misheard prefills the variants box.
    /// </summary>
    static UIElement AddContent(AppState state, QuickWindow window, string misheard) {
        TextBox term = new() { PlaceholderText = L.T("Richtige Schreibweise") };
        // Optional, and pre-filled with what RalviNor heard when the user asked for this from
        // a line it produced - saying "that was wrong" should not require retyping the word.
        TextBox aliases = new() { PlaceholderText = L.T("Verhört als (optional)"), Text = misheard };
        void Submit() {
            var trimmed = term.Text.Trim();
            if (trimmed.Length == 0) return;
            // Variants are split on commas with blanks dropped and each trimmed, and any equal to
            // the term ignoring case is removed. Term "Tafel" with "tafel, Tafeln,, Dafel" yields
            // ["Tafeln", "Dafel"].
            var entry = new DictionaryEntry(trimmed, aliases.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(a => !string.Equals(a, trimmed, StringComparison.CurrentCultureIgnoreCase)).ToList());
            // Merged into the stored dictionary, then announced as a settings change that does not
            // require a new model.
            WordsPages.Merge(state.Settings.Dictionary, [entry]);
            state.SettingsChanged(modelMayHaveChanged: false);
            window.Dismiss();
            state.Announce("Ins Wörterbuch aufgenommen: " + trimmed);
        }
        Button add = Ui.Button("Hinzufügen", Submit, accent: true);
        // Disabled until the term has non-blank text; Submit checks again because Enter bypasses
        // the button.
        add.IsEnabled = false;
        term.TextChanged += (_, _) => add.IsEnabled = term.Text.Trim().Length > 0;
        term.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { Submit(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Escape) { window.Dismiss(); e.Handled = true; } };
        // Enter in either box submits and Escape closes, so the user never has to leave the
        // keyboard.
        aliases.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { Submit(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Escape) { window.Dismiss(); e.Handled = true; } };

        StackPanel root = new() { Spacing = 12, Padding = new(18) };
        StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new FontIcon { Glyph = "\uE82D", FontSize = 16 });   // book
        header.Children.Add(new TextBlock { Text = L.T("Ins Wörterbuch aufnehmen"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15 });
        root.Children.Add(header);
        root.Children.Add(term); root.Children.Add(aliases);
        root.Children.Add(new TextBlock { Text = L.T("Mehrere Verhörer mit Kommas trennen."),
            FontSize = 12, Foreground = Ui.Secondary });
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(Ui.Button("Abbrechen", window.Dismiss));
        actions.Children.Add(add);
        root.Children.Add(actions);
        // Same two-way focus request as the history panel, aimed at the spelling box.
        window.Opened = () => window.DispatcherQueue.TryEnqueue(() => term.Focus(FocusState.Programmatic));
        term.Loaded += (_, _) => term.Focus(FocusState.Programmatic);
        return root;
    }
}
