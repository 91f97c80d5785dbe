/*
 * Builds the dictionary and snippet pages, each with a search box, a list, add/edit/remove buttons
 * and a JSON/CSV import and export menu. Each page keeps a filtered, sorted list called shown
 * whose indices match the list rows, and every selection action looks the selected index up in it.
 * Each change edits state.Settings in place, then calls state.SettingsChanged and the local
 * Reload, in that order. Import reads the picked file through ImportAsync, which passes text and
 * lower-cased extension to ParseDictionary or ParseSnippets; both use Rows for every non-JSON
 * file.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RalviNor.Core;
using RalviNor.Core.License;

namespace RalviNor.App;

/// <summary>
/// Wörterbuch und Snippets. Die Listen lassen sich durchsuchen, bearbeiten und als Datei importieren
/// oder exportieren. Beim Export fragt der Speicherdialog nach dem Ort, eine Nachfrage davor gibt es nicht.
/// </summary>
internal static class WordsPages
{
	/// <summary>
	/// prefill, when given, opens the add dialog with that text already in the alias field, e.g. a
	/// misheard word passed in by the caller.
	/// </summary>
	public static UIElement Dictionary(AppState state, MainWindow window, string? prefill = null)
	{
		var s = state.Settings;
		var (scroll, panel) = Ui.Page("Wörterbuch", "Begriffe, die RalviNor immer so schreibt, auch wenn die Spracherkennung sie anders hört. „Falsch gehört als“ ersetzt diese Varianten wörtlich.");

		var search = new TextBox { PlaceholderText = L.T("Begriffe suchen"), Width = 260 };
		var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 460 };
		var count = new TextBlock { Foreground = Ui.Secondary, VerticalAlignment = VerticalAlignment.Center };

		List<DictionaryEntry> shown = [];

		// Rebuilds shown and the list rows from the current search text. A term matches when the
		// query occurs in the term or in any alias, ignoring case, and results are sorted by term.
		// An empty query shows everything.
		void Reload()
		{
			var q = search.Text.Trim();
			shown = s.Dictionary
				.Where(e => q.Length == 0 || e.Term.Contains(q, StringComparison.CurrentCultureIgnoreCase)
					|| e.Aliases.Any(a => a.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
				.OrderBy(e => e.Term, StringComparer.CurrentCultureIgnoreCase).ToList();

			// shown[i] belongs to list row i, so rows are added in exactly the order of shown.
			list.Items.Clear();
			foreach (var entry in shown)
				list.Items.Add(new TextBlock
				{
					Text = entry.Aliases.Count == 0
						? entry.Term
						: entry.Term + "   ←   " + string.Join(", ", entry.Aliases),
				});

			// The counter shows the size of the whole dictionary, not the number of hits.
			count.Text = L.T($"{s.Dictionary.Count} Begriffe");
			// The placeholder row sits at index 0 while shown is empty. Because every selection
			// handler checks the index against shown.Count, it can never be treated as an entry.
			if (shown.Count == 0)
				list.Items.Add(new TextBlock
				{
					Text = L.T(s.Dictionary.Count == 0
						? "Noch keine Begriffe. Mit „Hinzufügen“ oder per Import anlegen."
						: "Keine Treffer."),
					Foreground = Ui.Secondary, IsHitTestVisible = false,
				});
		}

		// Shared by add (entry null) and edit. Cancelling or leaving the term blank changes
		// nothing. Otherwise the old entry is removed first and the edited one is merged back, so
		// renaming onto an existing term combines both entries instead of creating a duplicate.
		async Task EditAsync(DictionaryEntry? entry, string? alias = null)
		{
			var term = new TextBox { Header = L.T("Begriff"), Text = entry?.Term ?? "" };
			var aliases = new TextBox { Header = L.T("Falsch gehört als (mit Kommas getrennt, optional)"), Text = entry is null ? alias ?? "" : string.Join(", ", entry.Aliases) };

			var dialog = new ContentDialog
			{
				XamlRoot = window.Content.XamlRoot,
				Title = entry is null ? "Begriff hinzufügen" : "Begriff bearbeiten",
				Content = new StackPanel { Spacing = 12, MinWidth = 380, Children = { term, aliases } },
				PrimaryButtonText = L.T("Sichern"), CloseButtonText = L.T("Abbrechen"), DefaultButton = ContentDialogButton.Primary,
			};
			if (await dialog.ShowAsync() != ContentDialogResult.Primary || term.Text.Trim().Length == 0) return;

			// Aliases are split on commas, trimmed, and empty pieces are dropped; "a, , b" gives
			// [a, b].
			var updated = new DictionaryEntry(term.Text.Trim(),
				aliases.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList());
			if (entry is not null) s.Dictionary.Remove(entry);
			Merge(s.Dictionary, [updated]);
			state.SettingsChanged(modelMayHaveChanged: false);
			Reload();
		}

		// Doppelklick öffnet das Bearbeiten, wie gewohnt.
		search.TextChanged += (_, _) => Reload();
		list.DoubleTapped += (_, _) =>
		{
			if (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count) _ = EditAsync(shown[list.SelectedIndex]);
		};

		// Import und Export im Menü.
		var importItem = new MenuFlyoutItem { Text = L.T("Importieren …") };
		// A true result from the confirmation clears the dictionary before merging, which means
		// replace. Any other result merges into the existing entries. Duplicate terms inside the
		// file are merged too, because Merge also checks entries it added earlier in the same run.
		importItem.Click += async (_, _) =>
		{
			var entries = await ImportAsync(window, ParseDictionary);
			if (entries is null) return;
			if (await Ui.Confirm(window.Content.XamlRoot, "Importieren",
					$"{entries.Count} Begriffe gelesen. Bestehendes Wörterbuch ersetzen? (Abbrechen = mit dem Bestehenden zusammenführen)", "Ersetzen"))
				s.Dictionary.Clear();
			Merge(s.Dictionary, entries);
			state.SettingsChanged(modelMayHaveChanged: false);
			Reload();
		};
		var exportItem = new MenuFlyoutItem { Text = L.T("Exportieren …") };
		// The JSON uses camelCase "term" and "aliases", the names ParseDictionary reads. The CSV
		// header starts with "Begriff", which Rows drops again on import.
		exportItem.Click += (_, _) => _ = ExportAsync(window, "RalviNor-Woerterbuch",
			() => System.Text.Json.JsonSerializer.Serialize(s.Dictionary.Select(e => new { e.Term, e.Aliases }),
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }),
			() => "Begriff;Falsch gehört als\r\n" + string.Concat(s.Dictionary.Select(e =>
				Csv(e.Term) + ";" + Csv(string.Join(", ", e.Aliases)) + "\r\n")));

		// Vorschläge, die RalviNor aus den eigenen Korrekturen abgeleitet hat. Sie stehen über der Liste
		// und bleiben ein-/ausklappbar.
		if (state.Suggestions.Items.Count > 0)
			panel.Children.Add(SuggestionsBox(state, window));

		// Über dem Limit der kostenlosen Variante ein Hinweis; die übrigen Begriffe bleiben gespeichert.
		if (state.Entitlements.DictionaryLimit is int cap && s.Dictionary.Count > cap)
			panel.Children.Add(Ui.ProNotice(
				$"{cap} von {s.Dictionary.Count} Begriffen sind aktiv. Mit Pro unbegrenzt, die übrigen bleiben gespeichert.",
				() => window.Open("license", select: true), "Pro ansehen …"));

		// Import and export are switched off unless the DictionaryImportExport feature is enabled.
		panel.Children.Add(Ui.Row(search,
			Ui.Button("Hinzufügen", () => _ = EditAsync(null), accent: true),
			Ui.Button("Bearbeiten …", () => _ = (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count ? EditAsync(shown[list.SelectedIndex]) : Task.CompletedTask)),
			Ui.Button("Entfernen", () =>
			{
				if (list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count) return;
				s.Dictionary.Remove(shown[list.SelectedIndex]);
				state.SettingsChanged(modelMayHaveChanged: false);
				Reload();
			}),
			new DropDownButton
			{
				Content = L.T("Import und Export"),
				Flyout = new MenuFlyout { Items = { importItem, exportItem } },
				IsEnabled = state.Entitlements.IsEnabled(FeatureId.DictionaryImportExport),
			}));
		panel.Children.Add(Ui.Box(list));
		panel.Children.Add(count);

		Reload();
		// The dialog is queued on the dispatcher, so it opens only after this method has returned
		// the page.
		if (prefill is not null)
			window.DispatcherQueue.TryEnqueue(() => _ = EditAsync(null, prefill));
		return scroll;
	}

	/// <summary>
	/// Der aufklappbare Block der Vorschläge. Jede Zeile zeigt, was die Erkennung gehört hat, und die
	/// Schreibweise. Hinzufügen übernimmt den Vorschlag, Verwerfen fragt nicht nach.
	/// </summary>
	private static Expander SuggestionsBox(AppState state, MainWindow window)
	{
		// Only the first eight suggestions get a row; the expander header still shows the full
		// count.
		var open = state.Suggestions.Items;
		var stack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };

		foreach (var suggestion in open.Take(8))
		{
			// The star column lets the text take the remaining width, so both buttons line up at
			// the right edge.
			var row = new Grid { ColumnSpacing = 10 };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
			text.Children.Add(new TextBlock { Text = suggestion.Misheard, Foreground = Ui.Secondary, TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough });
			text.Children.Add(new TextBlock { Text = "→", Foreground = Ui.Secondary });
			text.Children.Add(new TextBlock { Text = suggestion.Term, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
			// The count badge appears only for suggestions seen more than once.
			if (suggestion.Count > 1)
				text.Children.Add(new TextBlock { Text = $"×{suggestion.Count}", FontSize = 12, Foreground = Ui.Secondary, VerticalAlignment = VerticalAlignment.Center });
			text.Children.Add(new TextBlock { Text = suggestion.AppName, FontSize = 12, Foreground = Ui.Secondary, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });

			// After accepting or dismissing, the window is asked to refresh, and the rows are
			// built again from the current suggestions.
			var add = Ui.Button("Hinzufügen", () => { state.AcceptSuggestion(suggestion); window.Refresh(); });

			// Verwerfen als Symbol ohne Schrift, mit Tooltip und Namen für die Bedienungshilfen.
			var ignore = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 12 }, Padding = new Thickness(8, 6, 8, 6) };
			ToolTipService.SetToolTip(ignore, L.T("Ignorieren"));
			AutomationProperties.SetName(ignore, L.T("Ignorieren"));
			ignore.Click += (_, _) => { state.Suggestions.Dismiss(suggestion); window.Refresh(); };

			Grid.SetColumn(add, 1);
			Grid.SetColumn(ignore, 2);
			row.Children.Add(text);
			row.Children.Add(add);
			row.Children.Add(ignore);
			stack.Children.Add(row);
		}

		return new Expander
		{
			Header = L.T($"Vorschläge aus deinen Korrekturen ({open.Count})"),
			IsExpanded = true,
			Content = stack,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 0, 0, 8),
		};
	}

	/// <summary>
	/// Einträge einpflegen. Dieselbe Schreibweise mehrfach steht danach einmal da,
	/// mit der Summe der Aliasse. Groß und Klein von Alias zählen als derselbe.
	/// </summary>
	public static void Merge(List<DictionaryEntry> target, IEnumerable<DictionaryEntry> entries)
	{
		foreach (var entry in entries)
		{
			// Terms are matched ignoring case. The existing spelling wins, and only the aliases
			// are combined. Example: target "Kubernetes" [kuber netis] plus "kubernetes" [Kuber
			// Netis, cube] gives "Kubernetes" [kuber netis, cube]. Distinct keeps the first
			// spelling it meets.
			var i = target.FindIndex(e => string.Equals(e.Term, entry.Term, StringComparison.CurrentCultureIgnoreCase));
			if (i < 0)
			{
				// An unknown term is added as it is, so later entries in the same run can merge
				// into it.
				target.Add(entry);
				continue;
			}
			target[i] = new DictionaryEntry(target[i].Term,
				target[i].Aliases.Concat(entry.Aliases).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList());
		}
	}

	public static UIElement Snippets(AppState state, MainWindow window)
	{
		var s = state.Settings;
		var (scroll, panel) = Ui.Page("Snippets", "Sagst du den Auslöser als ganzes Diktat, fügt RalviNor den Text wörtlich ein, ohne KI. " +
			"Beispiel: „meine Adresse“ → Anschrift.");

		var search = new TextBox { PlaceholderText = L.T("Suchen"), Width = 260 };
		var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 460 };
		List<Snippet> shown = [];

		void Reload()
		{
			// A snippet matches when the query occurs in its trigger or in its expansion, ignoring
			// case. Results are sorted by trigger.
			var q = search.Text.Trim();
			shown = s.Snippets.Where(x =>
					q.Length == 0 || x.Trigger.Contains(q, StringComparison.CurrentCultureIgnoreCase)
						|| x.Expansion.Contains(q, StringComparison.CurrentCultureIgnoreCase))
				.OrderBy(x => x.Trigger).ToList();

			list.Items.Clear();
			foreach (var snippet in shown)
				list.Items.Add(new StackPanel
				{
					Padding = new Thickness(0, 4, 0, 4),
					Children =
					{
						new TextBlock { Text = snippet.Trigger },
						new TextBlock { Text = snippet.Expansion.Split('\n')[0], Foreground = Ui.Secondary, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis },
					},
				});
			if (shown.Count == 0)
				list.Items.Add(new TextBlock
				{
					Text = L.T(s.Snippets.Count == 0
						? "Noch keine Snippets. Beispiel: Auslöser „meine Adresse“, Text: deine Anschrift."
						: "Keine Treffer."),
					Foreground = Ui.Secondary, IsHitTestVisible = false,
				});
		}

		async Task EditAsync(Snippet? snippet)
		{
			var trigger = new TextBox { Header = L.T("Auslöser"), Text = snippet?.Trigger ?? "" };
			var expansion = new TextBox
			{
				Header = L.T("Text"), Text = snippet?.Expansion ?? "",
				AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140,
			};
			var dialog = new ContentDialog
			{
				XamlRoot = window.Content.XamlRoot,
				Title = snippet is null ? "Snippet hinzufügen" : "Snippet bearbeiten",
				Content = new StackPanel { Spacing = 12, MinWidth = 420, Children = { trigger, expansion } },
				PrimaryButtonText = L.T("Sichern"), CloseButtonText = L.T("Abbrechen"), DefaultButton = ContentDialogButton.Primary,
			};
			// Cancelling or a blank trigger leaves the snippets unchanged.
			if (await dialog.ShowAsync() != ContentDialogResult.Primary || trigger.Text.Trim().Length == 0) return;

			// The edited snippet is removed first, so saving it unchanged does not count as a
			// second snippet with the same trigger.
			if (snippet is not null) s.Snippets.Remove(snippet);
			// Gleicher Auslöser zweimal wäre einer zu viel, dann gewinnt der neue.
			s.Snippets.RemoveAll(x => string.Equals(x.Trigger, trigger.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
			// Line endings are stored as "\n", which is also what the preview splits on.
			s.Snippets.Add(new Snippet(trigger.Text.Trim(), expansion.Text.ReplaceLineEndings("\n")));
			state.SettingsChanged(modelMayHaveChanged: false);
			Reload();
		}

		search.TextChanged += (_, _) => Reload();
		list.DoubleTapped += (_, _) =>
		{
			if (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count) _ = EditAsync(shown[list.SelectedIndex]);
		};

		// Import und Export im Menü, wie beim Wörterbuch.
		var importItem = new MenuFlyoutItem { Text = L.T("Importieren …") };
		// A true confirmation replaces all snippets. Otherwise each imported snippet replaces any
		// existing one with the same trigger, ignoring case. Within the file, the last snippet
		// with a given trigger wins.
		importItem.Click += async (_, _) =>
		{
			var snippets = await ImportAsync(window, ParseSnippets);
			if (snippets is null) return;
			if (await Ui.Confirm(window.Content.XamlRoot, "Importieren",
				$"{snippets.Count} Snippets gelesen. Bestehende ersetzen? (Abbrechen = zusammenführen)", "Ersetzen")) s.Snippets.Clear();
			foreach (var snippet in snippets)
			{
				s.Snippets.RemoveAll(x => string.Equals(x.Trigger, snippet.Trigger, StringComparison.CurrentCultureIgnoreCase));
				s.Snippets.Add(snippet);
			}
			state.SettingsChanged(modelMayHaveChanged: false);
			Reload();
		};
		var exportItem = new MenuFlyoutItem { Text = L.T("Exportieren …") };
		// The CSV header starts with "Auslöser", which Rows drops again on import.
		exportItem.Click += (_, _) => _ = ExportAsync(window, "RalviNor-Snippets",
			() => System.Text.Json.JsonSerializer.Serialize(s.Snippets.Select(x => new { x.Trigger, x.Expansion }),
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }),
			() => "Auslöser;Text\r\n" + string.Concat(s.Snippets.Select(x =>
				Csv(x.Trigger) + ";" + Csv(x.Expansion) + "\r\n")));

		// Ohne Pro wirken Snippets nicht; die gespeicherten bleiben erhalten.
		if (!state.Entitlements.IsEnabled(FeatureId.Snippets))
			panel.Children.Add(Ui.ProNotice(s.Snippets.Count == 0
				? "Snippets gibt es mit Pro."
				: "Snippets gibt es mit Pro. Deine Snippets bleiben gespeichert und wirken mit Pro wieder.",
				() => window.Open("license", select: true), "Pro ansehen …"));

		panel.Children.Add(Ui.Row(search,
			Ui.Button("Hinzufügen", () => _ = EditAsync(null), accent: true),
			Ui.Button("Bearbeiten …", () => _ = (list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count ? EditAsync(shown[list.SelectedIndex]) : Task.CompletedTask)),
			Ui.Button("Entfernen", () =>
			{
				if (list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count) return;
				s.Snippets.Remove(shown[list.SelectedIndex]);
				state.SettingsChanged(modelMayHaveChanged: false);
				Reload();
			}),
			new DropDownButton
			{
				Content = L.T("Import und Export"),
				Flyout = new MenuFlyout { Items = { importItem, exportItem } },
			}));
		panel.Children.Add(Ui.Box(list));

		Reload();
		return scroll;
	}

	/// <summary>
	/// Quotes a cell when it contains a semicolon, a double quote or a line break, and doubles any
	/// inner quotes. For example, a;b becomes "a;b" and say "hi" becomes "say ""hi""". Rows
	/// reverses this.
	/// </summary>
	private static string Csv(string text)
		=> text.Contains(';') || text.Contains('"') || text.Contains('\n')
			? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

	/// <summary>
	/// Beim Importieren nennt der Dateidialog das Format von sich aus, also kein eigener Schalter
	/// für „JSON oder CSV“. Gelesen wird nach der Endung der gewählten Datei.
	/// </summary>
	private static async Task<List<T>?> ImportAsync<T>(MainWindow window, Func<string, string, List<T>> parse)
	{
		// The filter also lets .txt and .tsv files be picked; the parser gets the extension
		// lower-cased.
		var picker = new Windows.Storage.Pickers.FileOpenPicker();
		foreach (var filter in new[] { ".json", ".csv", ".txt", ".tsv" }) picker.FileTypeFilter.Add(filter);
		// A WinUI desktop picker has to be bound to the window handle before it is shown.
		WinRT.Interop.InitializeWithWindow.Initialize(picker, window.Handle);

		// Returns null when the picker is cancelled, and callers treat that as "do nothing".
		if (await picker.PickSingleFileAsync() is not { } file) return null;
		try
		{
			// Every exception, including JSON syntax errors or a missing required property, is
			// shown to the user with its message, and the import is abandoned by returning null.
			return parse(await File.ReadAllTextAsync(file.Path), file.FileType.ToLowerInvariant());
		}
		catch (Exception exception)
		{
			await Ui.Confirm(window.Content.XamlRoot, "Import nicht möglich", exception.Message, "OK");
			return null;
		}
	}

	private static async Task ExportAsync(MainWindow window, string name, Func<string> json, Func<string> csv)
	{
		// Der Inhalt entsteht erst nach der Wahl im Speicherdialog, passend zum gewählten Format.
		var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
		// The chosen file type later decides which generator runs: ".csv" selects csv and anything
		// else selects json.
		picker.FileTypeChoices.Add("JSON", [".json"]);
		picker.FileTypeChoices.Add("CSV (Excel)", [".csv"]);
		WinRT.Interop.InitializeWithWindow.Initialize(picker, window.Handle);

		if (await picker.PickSaveFileAsync() is not { } file) return;
		try
		{
			// UTF8Encoding(true) writes a byte order mark before the text.
			await File.WriteAllTextAsync(file.Path, file.FileType == ".csv" ? csv() : json(), new System.Text.UTF8Encoding(true));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// A locked or read-only file is reported like a failed import; callers do not await.
			await Ui.Confirm(window.Content.XamlRoot, "Export nicht möglich", exception.Message, "OK");
		}
	}

	// Ein Zeilenleser für CSV, TSV und TXT; sie unterscheiden sich nur am Trennzeichen.
	private static List<string[]> Rows(string text, string type)
	{
		// Normalising line endings first means the loop only has to handle '\n', and quoted line
		// breaks come back as "\n".
		var all = text.ReplaceLineEndings("\n");
		// Tabulator bei .tsv oder wenn er in der ersten Zeile vorkommt (ein Tab in einem exportierten
		// Text zählt nicht), sonst Semikolon, wenn es vorkommt. Eine .txt ohne beides hat eine Spalte
		// je Zeile, das übrige CSV trennt mit Komma.
		var delimiter = type == ".tsv" || all.Split('\n', 2)[0].Contains('\t') ? '\t'
			: all.Contains(';') ? ';'
			: type == ".txt" ? '\0' : ',';

		var rows = new List<string[]>();
		var cell = new System.Text.StringBuilder();
		var row = new List<string>();
		var quoted = false;

		for (var i = 0; i < all.Length; i++)
		{
			var c = all[i];
			// Inside quotes, a doubled quote adds one literal quote, a single quote ends quoting,
			// and delimiters and line breaks are kept as text.
			if (quoted)
			{
				if (c == '"' && i + 1 < all.Length && all[i + 1] == '"') { cell.Append('"'); i++; continue; }
				if (c == '"') { quoted = false; continue; }
				cell.Append(c);
				continue;
			}
			// A quote only starts quoting at the start of a cell; anywhere else it is taken as an
			// ordinary character.
			if (c == '"' && cell.Length == 0) { quoted = true; continue; }
			if (c == delimiter) { row.Add(cell.ToString().Trim()); cell.Clear(); continue; }
			// Each cell is trimmed, and a row whose cells are all empty is skipped, so blank lines
			// add nothing.
			if (c == '\n') { row.Add(cell.ToString().Trim()); cell.Clear(); if (row.Any(f => f.Length > 0)) rows.Add(row.ToArray()); row.Clear(); continue; }
			cell.Append(c);
		}
		// The last row is flushed here because the text need not end with a line break.
		row.Add(cell.ToString().Trim());
		if (row.Any(f => f.Length > 0)) rows.Add(row.ToArray());

		// Eine Kopfzeile, wie sie der Export schreibt, fällt weg.
		if (rows.Count > 0 && rows[0][0] is "Begriff" or "Term" or "Auslöser" or "Trigger")
			rows.RemoveAt(0);
		return rows;
	}

	/// <summary>
	/// JSON must be an array of objects. "term" is required, because GetProperty throws when it is
	/// missing and ImportAsync then reports the error. "aliases" is optional. Empty aliases and
	/// entries with an empty term are dropped.
	/// </summary>
	private static List<DictionaryEntry> ParseDictionary(string text, string type)
	{
		if (type == ".json")
		{
			// Das Format von dieser App: [{ "term": …, "aliases": […] }]
			using var document = System.Text.Json.JsonDocument.Parse(text);
			return (from element in document.RootElement.EnumerateArray()
					let term = element.GetProperty("term").GetString() ?? ""
					let aliases = element.TryGetProperty("aliases", out var a)
						? a.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : []
					where term.Length > 0
					select new DictionaryEntry(term, aliases))
				.ToList();
		}

		// Spalte 1 der Begriff, Spalte 2 die Aliasse mit Komma.
		return Rows(text, type)
			.Select(r => new DictionaryEntry(r[0], r.Length > 1 ? r[1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList() : []))
			.Where(e => e.Term.Length > 0).ToList();
	}

	/// <summary>
	/// In JSON, "trigger" and "expansion" are both required. In other files, rows with a single
	/// column are skipped, and entries with an empty trigger are dropped in both cases.
	/// </summary>
	private static List<Snippet> ParseSnippets(string text, string type)
	{
		if (type == ".json")
		{
			using var document = System.Text.Json.JsonDocument.Parse(text);
			return (from element in document.RootElement.EnumerateArray()
					select new Snippet(element.GetProperty("trigger").GetString() ?? "", element.GetProperty("expansion").GetString() ?? ""))
				.Where(x => x.Trigger.Length > 0).ToList();
		}

		// Auslöser und Text nebeneinander, die zweite Spalte darf Zeilenumbrüche enthalten.
		return Rows(text, type)
			.Where(r => r.Length > 1)
			.Select(r => new Snippet(r[0], r[1]))
			.Where(x => x.Trigger.Length > 0).ToList();
	}
}
