/*
 * Builds the history page: a filterable list of stored dictations on the left and, for the current
 * selection, details and actions on the right. Build stores the app state, the window and the
 * controls it creates in static fields, so RebuildList, ShowDetail and the handlers it wires up
 * all work on the page built last and can only run after Build. Filter changes call RebuildList,
 * which refills the list from state.History.Visible. Selection changes call ShowDetail, which
 * redraws the action buttons and the detail panel. Copy, delete, re-run and export act on the
 * selected rows, mapped back to entries through the shown list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalviNor.Core;
using RalviNor.Core.License;

namespace RalviNor.App;

internal static class HistoryPage
{
    /// <summary>
    /// Shown in the header whenever state.History.Keeps returns false for the current settings,
    /// together with a button that opens the packages page.
    /// </summary>
    public const string SecrecyNote = "Mit Medizin oder Recht & Steuern gilt das "
        + "Berufsgeheimnis: Neue Diktate werden nur gespeichert, wenn du das unter Pakete › "
        + "Berufsgeheimnis einschaltest. Ältere bleiben, bis du sie löschst.";

    /// <summary>
    /// Returns either a short page with a switch-on button when KeepHistory is off, or the full
    /// two-column grid.
    /// </summary>
    public static UIElement Build(AppState state, MainWindow window)
    {
        HistoryPage.state = state;
        HistoryPage.window = window;
        if (!state.Settings.KeepHistory)
        {
            var (scroll, panel) = Ui.Page("Verlauf");
            panel.Children.Add(Ui.Paragraph("Der Verlauf ist ausgeschaltet."));
            panel.Children.Add(Ui.Button("Verlauf einschalten", () =>
            {
                // The flag is changed, reported through SettingsChanged, and then window.Refresh
                // is called; this page is not updated in place.
                state.Settings.KeepHistory = true;
                state.SettingsChanged();
                window.Refresh();
            }, accent: true));
            return scroll;
        }

        // Two columns, list on the left and detail on the right at a width ratio of 1 to 1.2. The
        // rows are header, search bar, actions, and a star row that takes the remaining height.
        var grid = new Grid { Padding = new Thickness(24, 20, 24, 20), ColumnSpacing = 16, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = new TextBlock { Text = L.T("Verlauf"), FontSize = 28, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        var header = new StackPanel { Spacing = 10 };
        header.Children.Add(title);
        if (!state.History.Keeps(state.Settings))
            header.Children.Add(Ui.Card(SecrecyNote, null, Ui.Button("Pakete öffnen", () => window.Open("packages"))));

        // Pro is judged by the CleanupAgain feature; it enables the search box and decides which
        // notice appears.
        bool pro = state.Entitlements.IsEnabled(FeatureId.CleanupAgain);
        int hidden = state.History.Hidden;
        // The notice about entries hidden by the free limit takes precedence over the general Pro
        // hint, so at most one of the two is added.
        if (hidden > 0)
            header.Children.Add(Ui.ProNotice(
                $"Free zeigt die letzten 7 Tage. {hidden} ältere Diktate bleiben gespeichert und sind mit Pro wieder sichtbar.",
                () => window.Open("license"), "Pro ansehen …"));
        else if (!pro)
            header.Children.Add(Ui.ProNotice("Suchen und erneut einfügen gibt es mit Pro.",
                () => window.Open("license"), "Pro ansehen …"));
        Grid.SetColumnSpan(header, 2);
        grid.Children.Add(header);

        search = new TextBox { PlaceholderText = L.T("Suchen"), MinWidth = 200, IsEnabled = pro };
        appFilter = new ComboBox { MinWidth = 150 };
        // The app filter offers only apps found among the visible entries, without duplicates and
        // sorted, after the all-apps item at index 0.
        var apps = state.History.Visible.Select(i => i.AppName).Distinct().Order().ToList();
        appFilter.Items.Add(L.T("Alle Apps"));
        foreach (var a in apps) appFilter.Items.Add(a);
        appFilter.SelectedIndex = 0;
        // Item order matters: RebuildList maps indexes 1 to 3 to today, 7 days and 30 days, and
        // anything else to no limit.
        periodFilter = new ComboBox();
        periodFilter.Items.Add(L.T("Gesamter Zeitraum"));
        periodFilter.Items.Add(L.T("Heute"));
        periodFilter.Items.Add(L.T("7 Tage"));
        periodFilter.Items.Add(L.T("30 Tage"));
        periodFilter.SelectedIndex = 0;

        list = new ListView { SelectionMode = ListViewSelectionMode.Extended };
        detail = new StackPanel { Spacing = 10 };
        actions = new WrapPanel { };

        var searchBar = new WrapPanel();
        searchBar.Children.Add(search);
        searchBar.Children.Add(appFilter);
        searchBar.Children.Add(periodFilter);
        Grid.SetRow(searchBar, 1);
        Grid.SetColumnSpan(searchBar, 2);
        grid.Children.Add(searchBar);
        Grid.SetRow(actions, 2);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        // The list spans rows 2 and 3 in column 0, beside the actions in row 2 and the scrolling
        // detail in row 3 of column 1.
        Grid.SetRow(list, 2);
        Grid.SetRowSpan(list, 2);
        grid.Children.Add(list);
        var detailScroll = new ScrollViewer { Content = detail };
        Grid.SetRow(detailScroll, 3);
        Grid.SetColumn(detailScroll, 1);
        grid.Children.Add(detailScroll);

        // shown must exist before any handler fires, because SelectedEntries and ShowDetail index
        // into it.
        shown = [];
        search.TextChanged += (_, _) => RebuildList();
        appFilter.SelectionChanged += (_, _) => RebuildList();
        periodFilter.SelectionChanged += (_, _) => RebuildList();
        list.SelectionChanged += (_, _) => ShowDetail();
        list.DoubleTapped += (_, _) =>
        {
            var selected = SelectedEntries();
            // Double-tap copies the cleaned text only when exactly one entry is selected.
            if (selected is [var one]) ClipboardText.SetAsync(one.FinalText);
        };
        // Delete key removes the selection.
        list.KeyDown += async (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Delete) return;
            var selected = SelectedEntries();
            if (selected == null || selected.Count == 0) return;
            if (!await Ui.Confirm(window.Content.XamlRoot, "Löschen",
                    $"{selected.Count} Diktat(e) aus dem Verlauf löschen?", "Löschen")) return;
            // Entries are removed by Id, then the list is rebuilt from the history so the deleted
            // rows disappear.
            state.History.Remove(selected.Select(i => i.Id));
            RebuildList();
        };
        RebuildList();
        // Selecting the first row raises SelectionChanged, so the page opens with that entry's
        // details already shown.
        if (shown.Count > 0) list.SelectedIndex = 0;
        return grid;
    }

    static AppState state = null!;
    static MainWindow window = null!;
    static TextBox search = null!;
    static ComboBox appFilter = null!;
    static ComboBox periodFilter = null!;
    /// <summary>
    /// Holds the filtered entries in the same order as the rows in list.Items, so a row's index
    /// picks its entry.
    /// </summary>
    static List<HistoryItem> shown = null!;
    static ListView list = null!;
    static StackPanel detail = null!;
    static WrapPanel actions = null!;

    /// <summary>
    /// Recomputes shown from the visible history using the search text, app and period filters,
    /// then replaces every list row.
    /// </summary>
    static void RebuildList()
    {
        var text = search.Text.Trim();
        var app = appFilter.SelectedIndex > 0 ? (string)appFilter.SelectedItem : null;
        // Example: at 14:30 with 7 Tage selected, since is 14:30 seven days earlier, so an entry
        // from that day at 09:00 is dropped; Heute uses midnight today instead.
        var since = periodFilter.SelectedIndex switch
        {
            1 => DateTime.Now.Date,
            2 => DateTime.Now.AddDays(-7),
            3 => DateTime.Now.AddDays(-30),
            _ => DateTime.MinValue,
        };
        // Search matches cleaned or raw text, ignoring case in the current culture; an empty text
        // after trimming matches every entry.
        shown = state.History.Visible
            .Where(i => i.Date >= since
                 && (app == null || i.AppName == app)
                 && (text.Length == 0 || i.FinalText.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                     || i.RawText.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
        list.Items.Clear();
        foreach (var item in shown)
        {
            // Rows from the last two calendar days are labelled Heute or Gestern; older ones get
            // their date.
            var day = item.Date.Date == DateTime.Today ? "Heute"
                : item.Date.Date == DateTime.Today.AddDays(-1) ? "Gestern" : L.Date(item.Date, "dd.MM.yyyy");
            // The preview uses only the first line; a first line of 120 characters shows its first
            // 90 followed by an ellipsis.
            var first = item.FinalText.Split('\n')[0];
            list.Items.Add(new StackPanel
            {
                Padding = new Thickness(0, 6, 0, 6),
                Children =
                {
                    new TextBlock {
                        Text = $"{L.T(day)} {item.Date:HH:mm} · {item.AppName}"
                             + (item.Kind == DictationKind.Command ? " · " + L.T("Befehl") : ""),
                        Foreground = Ui.Secondary, FontSize = 12 },
                    new TextBlock { Text = first.Length > 90 ? first[..90] + " …" : first,
                        TextTrimming = TextTrimming.CharacterEllipsis },
                },
            });
        }
        // With no rows, the detail area shows an empty-state message instead of entry details.
        if (shown.Count == 0) ShowEmpty();
    }

    static void ShowEmpty()
    {
        detail.Children.Clear();
        actions.Children.Clear();
        // Tells an empty history apart from filters or a search that match nothing.
        detail.Children.Add(Ui.Paragraph(state.History.Items.Count == 0
            ? "Noch keine Diktate." : "Keine Treffer."));
    }

    /// <summary>
    /// Maps each selected row back to its entry through its index in list.Items, which holds only
    /// while the rows and shown are built in the same order.
    /// </summary>
    static List<HistoryItem>? SelectedEntries() =>
        list.SelectedItems.Select(o => shown[list.Items.IndexOf(o)]).ToList();

    /// <summary>
    /// Redraws the action buttons and the detail panel for the current selection. The button
    /// handlers capture this selection list, so they act on the entries that were selected when the
    /// panel was drawn.
    /// </summary>
    static void ShowDetail()
    {
        var selected = SelectedEntries();
        detail.Children.Clear();
        actions.Children.Clear();
        if (selected == null || selected.Count == 0) return;

        // Actions that work on one entry or on all of them.
        actions.Children.Add(Ui.Button(selected.Count == 1 ? "Kopieren" : $"{selected.Count} kopieren",
            () => ClipboardText.SetAsync(string.Join("\n\n", selected.Select(i => i.FinalText))), accent: true));
        if (selected.Count == 1)
            actions.Children.Add(Ui.Button("Original kopieren", () => ClipboardText.SetAsync(selected[0].RawText)));

        // Clean up this dictation again with another style, directly from the history.
        if (selected is [var rerun] && rerun.Kind != DictationKind.Command)
        {
            var again = new MenuFlyout();
            var same = new MenuFlyoutItem { Text = L.T("Gleicher Stil") };
            same.Click += (_, _) => Rerun();
            again.Items.Add(same);
            again.Items.Add(new MenuFlyoutSeparator());
            // One item per StyleLevel value, labelled by the catalog for the entry's category, or
            // for other when the entry has no category.
            foreach (var level in Enum.GetValues<StyleLevel>())
            {
                var option = new MenuFlyoutItem
                {
                    Text = state.Catalog.LevelLabel(level, rerun.Category ?? "other", L.Language),
                };
                option.Click += (_, _) => Rerun(level);
                again.Items.Add(option);
            }
            actions.Children.Add(new DropDownButton
            {
                Content = L.T("Erneut bereinigen"), Flyout = again,
                IsEnabled = state.CanCleanUpAgain,
            });

            // The Gleicher Stil item passes no level. A null result from CleanUpAgainAsync leads
            // to an announcement. Either way the list is rebuilt and the entry is reselected by
            // Id, which succeeds only if it still passes the current filters.
            async void Rerun(StyleLevel? level = null)
            {
                if (await state.CleanUpAgainAsync(rerun, level) == null)
                    state.Announce("Erneut bereinigen ist gerade nicht möglich.");
                RebuildList();
                var back = shown.FindIndex(i => i.Id == rerun.Id);
                if (back >= 0) list.SelectedIndex = back;
            }
        }

        // Export and delete act on every selected entry, not only the first.
        actions.Children.Add(Ui.Button("Exportieren …", () => Export(window, selected)));
        actions.Children.Add(Ui.Button("Löschen", async () =>
        {
            if (!await Ui.Confirm(window.Content.XamlRoot, "Löschen",
                    $"{selected.Count} Diktat(e) aus dem Verlauf löschen?", "Löschen")) return;
            state.History.Remove(selected.Select(i => i.Id));
            RebuildList();
        }));

        // For several entries the detail shows only a count and a word total; entries of 10, 20
        // and 5 words give 35.
        if (selected.Count > 1)
        {
            detail.Children.Add(Ui.Paragraph(
                $"{selected.Count} Diktate ausgewählt, zusammen {selected.Sum(i => i.WordCount):N0} Wörter."));
            return;
        }

        var entry = selected[0];
        detail.Children.Add(new TextBlock
        {
            Text = entry.AppName + " · " + L.Date(entry.Date, "dd.MM.yyyy HH:mm"),
            Foreground = Ui.Secondary,
        });
        detail.Children.Add(Ui.Box(new TextBlock
        {
            Text = entry.FinalText, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        }));
        // The expander holds the raw recognizer text and is labelled as the spoken instruction for
        // command entries.
        detail.Children.Add(new Expander
        {
            Header = L.T(entry.Kind == DictationKind.Command ? "Gesprochene Anweisung" : "Original (Spracherkennung)"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { Text = entry.RawText, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
        });

        // engine is nur Regeln when no language model ran and the backend's history name when one
        // did. If UsedLLM is set without a backend, engine is null, which the interpolation prints
        // as nothing.
        string? engine = entry.UsedLLM
            ? (entry.Backend is { } backend ? CleanupModels.HistoryName(backend) : null)
            : "nur Regeln";
        detail.Children.Add(Ui.Paragraph(L.T($"Wörter: {entry.WordCount} · Audio: {entry.AudioSeconds:F1} s · "
            + $"Spracherkennung: {entry.TranscribeMs} ms · KI-Überarbeitung: {entry.CleanupMs} ms ({engine})\n")
            + L.T($"Von der KI geänderte Wörter: {entry.AiChangedWords} · Wörterbuch-Korrekturen: {entry.DictionaryHits}")
            + (entry.SnippetUsed ? " · Snippet" : "")
            + (entry.LanguageCode is { } code ? L.T(" · Sprache: " + code) : "")
            + (entry.Category is { } cat ? L.T(" · Kategorie: " + state.Catalog.DisplayLabel(cat, L.Language)) : "")));
    }

    /// <summary>
    /// Asks for a target file and writes the given entries as JSON, CSV or plain text, chosen by
    /// the extension of the picked file. Cancelling the picker writes nothing.
    /// </summary>
    static async System.Threading.Tasks.Task Export(MainWindow window, List<HistoryItem> items)
    {
        var save = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = $"RalviNor-Verlauf-{DateTime.Now:yyyy-MM-dd}",
        };
        save.FileTypeChoices.Add("Text", [".txt"]);
        save.FileTypeChoices.Add("CSV (Excel)", [".csv"]);
        save.FileTypeChoices.Add("JSON", [".json"]);
        // A file picker in a desktop WinUI app must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(save, window.Handle);
        var file = await save.PickSaveFileAsync();
        if (file == null) return;
        string content;
        if (file.FileType == ".json")
            content = System.Text.Json.JsonSerializer.Serialize(items,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true });
        else if (file.FileType == ".csv")
        {
            // Fields are separated by semicolons. Every text field is quoted through Csv, so
            // semicolons and line breaks inside a dictation stay within one field.
            var csv = new System.Text.StringBuilder("Datum;App;Text;Original\r\n");
            foreach (var i in items)
                csv.Append($"{i.Date:yyyy-MM-dd HH:mm};{Csv(i.AppName)};{Csv(i.FinalText)};{Csv(i.RawText)}\r\n");
            content = csv.ToString();
        }
        else
            content = string.Join("\r\n\r\n", items.Select(i =>
                $"{i.Date:dd.MM.yyyy HH:mm} · {i.AppName}\r\n{i.FinalText.ReplaceLineEndings("\r\n")}"));
        // UTF8Encoding(true) writes a byte order mark, which lets programs such as Excel detect
        // the encoding.
        await System.IO.File.WriteAllTextAsync(file.Path, content, new System.Text.UTF8Encoding(true));
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any quotes inside it, so a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}
