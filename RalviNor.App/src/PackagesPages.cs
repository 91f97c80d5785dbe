/*
 * Builds four settings pages as WinUI element trees: the domain packages, the coding package,
 * local data with history, statistics and backups, and the about page. Each public page method
 * gets a scroll view and a body panel from Ui.Page, appends cards, headers and buttons to the
 * body, and returns the scroll view. Controls take their starting values from state.Settings when
 * the page is built. Their handlers write the new value back and call state.SettingsChanged, and
 * where the sections shown depend on that value they also call window.Refresh. License and
 * entitlement checks decide which controls appear and which stay disabled, and the project and
 * backup dialogs change stored data only after their primary button is pressed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Velopack;
using RalviNor.Core;
using RalviNor.Core.License;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RalviNor.App;

/// <summary>
/// The settings pages for the packages, coding, data, and about.
/// </summary>
internal static class PackagesPages
{
    /// <summary>
    /// Sort order for the language versions inside one word-list area. Array.IndexOf returns -1 for
    /// a language not listed, so such a list sorts ahead of German, and because OrderBy is stable,
    /// equal ranks keep their catalog order. Example: lists in "en-GB", "de" and "fr" get ranks 3,
    /// 0 and -1 and come out as fr, de, en-GB. The first list after sorting supplies the area
    /// caption in Lists.
    /// </summary>
    private static readonly string[] languageOrder = ["de", "en", "en-US", "en-GB"];

    // MARK: - Packages

    /// Pakete: the two domain packages with their toggles and word lists.
    public static UIElement Packages(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, body) = Ui.Page("Pakete", "Ein Paket wirkt erst, wenn es eingeschaltet ist.");

        // Both packages go through the same builder. Each call passes its current on and rules
        // flags plus setters that write straight into the settings object, so Package never needs
        // to know which property it changes.
        Package(state, window, body, "medical", "Medizin", s.MedicalOn,
            on => s.MedicalOn = on, s.MedicalRules, on => s.MedicalRules = on,
            "Schreibregeln: 50 mg, 1-0-1, 140/90 mmHg, Z. n., V. a.; auf Englisch auch PRN",
            "Praxissoftware");
        Package(state, window, body, "legal", "Recht & Steuern", s.LegalOn,
            on => s.LegalOn = on, s.LegalRules, on => s.LegalRules = on,
            "Schreibregeln: § 823 Abs. 1 BGB, Az. 1 BvR 12/24, 19 %; auf Englisch auch 42 U.S.C. § 1983, [2024] UKSC 12",
            "Kanzleisoftware");

        // The confidentiality note is about dictation in the two packages, so it is only
        // relevant once one of them is on.
        if (state.PackageOn("medical") || state.PackageOn("legal"))
        {
            // This section is decided when the page is built, so it follows a package toggle only
            // because that toggle calls window.Refresh.
            body.Children.Add(Ui.Header("Berufsgeheimnis"));
            body.Children.Add(Ui.Paragraph("Mit Medizin oder Recht & Steuern speichert RalviNor keine neuen Diktate im Verlauf, solange du das hier nicht einschaltest. "
                + "Ältere Einträge bleiben, bis du sie löschst. Der Verlauf wird nie abgeglichen; Audio und Text verlassen den Rechner nie."));
            // Refresh is needed here because the retention picker below is added only while
            // SecrecyKeepHistory is true.
            body.Children.Add(Ui.Card("Diktate im Verlauf behalten", null,
                Ui.Toggle(s.SecrecyKeepHistory, on => { s.SecrecyKeepHistory = on; state.SettingsChanged(); window.Refresh(); })));
            if (s.SecrecyKeepHistory)
                body.Children.Add(Ui.Card("Aufbewahren", null, Ui.Picker<int>(
                    [(24, "24 Stunden"), (7 * 24, "7 Tage"), (30 * 24, "30 Tage")],
                    s.SecrecyRetentionHours,
                    hours => { s.SecrecyRetentionHours = hours; state.SettingsChanged(); }, 160)));
            body.Children.Add(Ui.Row(
                Ui.Button("Verlauf löschen …", async () =>
                {
                    // The history is cleared only when the confirmation returns true, and
                    // cancelling leaves it untouched. The same confirm-then-clear button also sits
                    // on the Daten page.
                    if (await Ui.Confirm(window.Content.XamlRoot, "Verlauf löschen",
                        "Alle Diktate im Verlauf löschen?", "Löschen")) state.History.Clear();
                }),
                Ui.Button("„Was RalviNor sendet“ als PDF sichern …", () => PrivacySheet.SaveAsync(window))));

            // In a remote session the clipboard belongs to the remote session, so RalviNor types
            // there by default; with only one of the packages on, fitting remote windows count.
            body.Children.Add(Ui.Header("Remote Desktop und Citrix"));
            body.Children.Add(Ui.Paragraph("In Remote-Sitzungen gehört die Zwischenablage der entfernten Sitzung; "
                + "deshalb wird dort standardmäßig getippt. Ist genau eines der beiden Pakete an, zählen Remote-Fenster als Praxis- bzw. Kanzleisoftware."));
            // One shared list of insert methods feeds both remote pickers. Each picker writes its
            // own setting, so the two remote clients can be set independently.
            var methods = new[] { (InsertMethod.Type, "Tippen"), (InsertMethod.Clipboard, "Zwischenablage") };
            body.Children.Add(Ui.Card("Remote Desktop / Windows App", null, Ui.Picker(
                methods, s.RemoteDesktopMethod, m => { s.RemoteDesktopMethod = m; state.SettingsChanged(); }, 180)));
            body.Children.Add(Ui.Card("Citrix Workspace", null, Ui.Picker(
                methods, s.CitrixMethod, m => { s.CitrixMethod = m; state.SettingsChanged(); }, 180)));
        }

        // Word list updates are only shown once a package is licensed.
        if (LicenseStatus.PackageOrder.Any(p => PackageLicense.IsLicensed(p, state.Entitlements)))
        {
            // The check runs over every id in LicenseStatus.PackageOrder and needs just one
            // licensed package, whether or not that package is switched on.
            body.Children.Add(Ui.Header("Wortlisten"));
            body.Children.Add(PackUpdates(state, window));
        }
        // The scroll view is returned rather than the body, because the body panel is already its
        // content.
        return scroll;
    }

    /// One package: its toggle and, while it is on, its intro, word lists, writing rules,
    /// English variant and the programs it applies to.
    private static void Package(AppState state, MainWindow window, StackPanel body, string id,
        string name, bool on, Action<bool> setOn, bool rules, Action<bool> setRules,
        string rulesExample, string softwareLabel)
    {
        // Adds the header, then a notice when the package is unlicensed, then the use toggle.
        // Everything after the early return is built only for a package that is on. The on and
        // rules arguments are snapshots taken by the caller, while the setters write the live
        // settings.
        var s = state.Settings;
        body.Children.Add(Ui.Header(name));

        var licensed = PackageLicense.IsLicensed(id, state.Entitlements);
        if (!licensed) body.Children.Add(Ui.ProNotice($"Gehört zum Paket {name}.",
            () => window.Open("license"), "Pakete ansehen …"));
        // The toggle shows on only when the stored flag is set and the package is licensed. A
        // stored MedicalOn = true without a license therefore shows as off.
        var toggle = Ui.Toggle(on && licensed, value =>
        {
            setOn(value);
            state.SettingsChanged();
            window.Refresh();
            // The intro on its first switch-on, so the package is explained when it is used.
            if (value) PackageIntro.ShowOnceAsync(state, window.Content.XamlRoot, id);
        });
        // An unlicensed toggle is disabled, so its handler cannot run and the stored flag stays as
        // it was.
        toggle.IsEnabled = licensed;
        body.Children.Add(Ui.Card($"Paket {name} verwenden", null, toggle));
        // The rest is skipped unless state.PackageOn reports the package as on, so the intro,
        // lists, rules, English variant and program list never appear for a package that is off.
        if (!state.PackageOn(id)) return;

        // The intro again on demand.
        body.Children.Add(Ui.Block("Erste Schritte",
            PackageIntro.Buttons(state, id)));
        // Word lists have their own entitlement check, separate from the package license checked
        // above.
        if (PackageLicense.HasWordLists(id, state.Entitlements)) body.Children.Add(Lists(state, id));
        // The rules toggle follows the package pattern: it shows on only when both the stored flag
        // and the rules entitlement hold, and it is disabled without that entitlement. It calls no
        // window.Refresh, since no section on this page depends on it.
        var rulesLicensed = PackageLicense.HasRules(id, state.Entitlements);
        var rulesToggle = Ui.Toggle(rules && rulesLicensed, value => { setRules(value); state.SettingsChanged(); });
        rulesToggle.IsEnabled = rulesLicensed;
        // The card text is the package's own example followed by a fixed note about code editors
        // and terminals.
        body.Children.Add(Ui.Card("Schreibregeln", rulesExample + ". Nicht in Code-Editoren und Terminals.",
            rulesToggle));
        // The English variant is shown once: under the medical package, or under the other one
        // while the medical package is off.
        if (id == "medical" || !state.PackageOn("medical"))
        {
            // The label names whichever variant EnglishVariants.Automatic picks for the current
            // region's two-letter code: Uk gives the British label, and anything else gives the US
            // one. A null setting means automatic, which is why the picker works on
            // EnglishVariant?.
            var automatic = EnglishVariants.Automatic(RegionInfo.CurrentRegion.TwoLetterISORegionName)
                == EnglishVariant.Uk ? "Automatisch (britisches Englisch)" : "Automatisch (US-Englisch)";
            body.Children.Add(Ui.Card("Englisch", "Schreibweise, Einheiten und Zitate, wenn du auf Englisch diktierst. "
                + "Deutsche Diktate behalten die deutschen Regeln.",
                Ui.Picker<EnglishVariant?>(
                    [(null, automatic), (EnglishVariant.Us, "US-Englisch"), (EnglishVariant.Uk, "Britisches Englisch")],
                    s.EnglishVariant,
                    variant => { s.EnglishVariant = variant; state.SettingsChanged(); window.Refresh(); }, 220)));
        }
        // AppCategories maps a process name to a package id. Only the entries pointing at this
        // package are listed, sorted by name, and each row's button deletes that mapping.
        var usedApps = s.AppCategories.Where(a => a.Value == id).Select(a => a.Key).Order().ToList();
        var usedList = new StackPanel { Spacing = 6 };
        foreach (var app in usedApps)
        {
            // The copy captured by this row's remove handler.
            var key = app;
            usedList.Children.Add(Ui.Row(
                new TextBlock { Text = key, VerticalAlignment = VerticalAlignment.Center, MinWidth = 240 },
                Ui.Button("Entfernen", () => { s.AppCategories.Remove(key); state.SettingsChanged(); window.Refresh(); })));
        }
        var addApp = new DropDownButton { Content = L.T("App hinzufügen …") };
        var flyout = new MenuFlyout();
        // Only processes with a main window are offered, lowercased and de-duplicated, so three
        // instances of one program give one entry. RalviNor itself and programs that already have
        // a package are left out. The list is a snapshot taken when the page is built.
        foreach (var process in Process.GetProcesses()
            .Where(p => p.MainWindowHandle != 0).Select(p => p.ProcessName.ToLowerInvariant()).Distinct().Order())
        {
            // ContainsKey excludes programs already mapped to any package, not just to this one,
            // so this menu never assigns one program twice. Example: if "chartapp" is mapped to
            // legal, it is not offered under medical.
            if (process == "ralvinor" || s.AppCategories.ContainsKey(process)) continue;
            var item = new MenuFlyoutItem { Text = process };
            // Clicking assigns the process to this package, and window.Refresh is called so the
            // mapping is read again when the lists are built.
            item.Click += (_, _) => { s.AppCategories[process] = id; state.SettingsChanged(); window.Refresh(); };
            flyout.Items.Add(item);
        }
        addApp.Flyout = flyout;
        usedList.Children.Add(addApp);
        body.Children.Add(Ui.Block(softwareLabel,
            Ui.Paragraph("Diese Programme bekommen den Stil und die Fachhinweise des Pakets. Die Liste zeigt die gerade geöffneten Programme."),
            usedList));
    }

    /// The word lists of a package grouped by area, one check box per area; the captions follow
    /// the interface language.
    private static Border Lists(AppState state, string package)
    {
        // Each area of the package gets one check box, however many language versions it has.
        // DisabledLists stores area keys, so unchecking one box switches off every language
        // version of that area at once.
        var s = state.Settings;
        var columns = new List<UIElement>();
        foreach (var areaGroup in state.AllPacks.Where(p => p.Package == package)
            .GroupBy(p => PackCatalog.Area(p.Id)))
        {
            var area = areaGroup.Key;
            var items = areaGroup.OrderBy(p => Array.IndexOf(languageOrder, p.Language)).ToList();
            // The first list's name without its English suffix, then the languages and the
            // number of terms.
            var caption = Regex.Replace(items[0].DisplayName(L.Language), "\\s*\\((?:Englisch|English)[^)]*\\)$", "");
            var forms = new List<string> { caption };
            // Coding lists get no language labels, and Distinct keeps a language that occurs in
            // two lists from showing twice.
            if (package != "coding")
                forms.AddRange(items.Select(p => L.T(LanguageLabel(p.Language))).Distinct());
            // The count is the sum over all language versions of the area. Example: 1200 German
            // and 800 English entries give 2000.
            forms.Add(L.T($"{items.Sum(p => p.Entries.Count)} Begriffe"));
            // The caption, the languages and the count are joined with " · " in that order.
            var check = new CheckBox
            {
                Content = string.Join(" · ", forms),
                IsChecked = !s.DisabledLists.Contains(area),
            };
            // Checking removes the area from DisabledLists and unchecking adds it back. Neither
            // refreshes the page, since the box already shows the new state.
            check.Checked += (_, _) => { s.DisabledLists.Remove(area); state.SettingsChanged(); };
            check.Unchecked += (_, _) => { s.DisabledLists.Add(area); state.SettingsChanged(); };
            columns.Add(check);
        }
        // With no packs for this package, the text tells a running download from an empty store,
        // using PackFiles.IsBusy as it was when the page was built.
        UIElement content = columns.Count > 0
            ? Ui.Columns(columns, 2)
            : Ui.Paragraph(state.PackFiles.IsBusy
                ? "Wortlisten werden geladen …"
                : "Noch keine Wortlisten auf diesem PC. Unter Pakete › Aktualisierung lädt „Jetzt prüfen“ sie.");
        return Ui.Block("Wortlisten",
            Ui.Paragraph("Fachbegriffe, die RalviNor richtig schreibt. Einzelne Listen lassen sich abschalten."),
            content);
    }

    /// <summary>
    /// Builds the update block for downloaded word lists. Button labels and enabled states are
    /// fixed from PackFiles.IsBusy at build time, so they show a running check only once the page
    /// is built again.
    /// </summary>
    private static Border PackUpdates(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var store = state.PackFiles;
        var check = Ui.Button(store.IsBusy ? "Prüft …" : "Jetzt prüfen",
            () => state.UpdatePacksAsync(true));
        check.IsEnabled = !store.IsBusy;
        var remove = Ui.Button("Von diesem PC entfernen", () => { store.RemoveAll(); state.SettingsChanged(); });
        // Remove is enabled only when nothing is running and at least one list is stored.
        remove.IsEnabled = !store.IsBusy && store.Packs.Count > 0;
        // PacksLastCheck is a DateTimeOffset shown in local time; with no value, the line says the
        // lists were never checked.
        var last = s.PacksLastCheck.HasValue
            ? "Zuletzt geprüft: " + L.Date(s.PacksLastCheck.Value.LocalDateTime, "dd.MM.yyyy HH:mm")
            : "Noch nicht geprüft";
        var result = Ui.Block("Aktualisierung",
            Ui.Line("Einmal am Tag nach neuen Wortlisten suchen", null,
                Ui.Toggle(s.PacksAutoUpdate, on => { s.PacksAutoUpdate = on; state.SettingsChanged(); })),
            Ui.Line($"{L.T(last)} · {L.T($"{store.Packs.Count} Wortlisten auf diesem PC")}", null,
                Ui.Row(check, remove)));
        // The casts rely on Ui.Block holding a StackPanel as the Border's child, and any other
        // child type would throw InvalidCastException. A problem text from the store is added
        // before the fixed notice.
        if (store.Problem is { } problem)
            ((StackPanel)result.Child).Children.Add(Ui.Paragraph(problem));
        ((StackPanel)result.Child).Children.Add(Ui.Paragraph(
            "Wortlisten kommen signiert von packs.dictation.example. "
            + "RalviNor sendet dabei keine Lizenzdaten und nichts Diktiertes; welche Listen gelten, entscheidet dein PC."));
        return result;
    }

    /// The German name of a word list's language.
    private static string LanguageLabel(string language) => language switch
    {
        "de" => "Deutsch",
        "en" => "Englisch",
        "en-US" => "Englisch (USA)",
        "en-GB" => "Englisch (UK)",
        _ => language,
    };

    // MARK: - Coding

    /// Coding: its toggle, word lists, projects, terminal mode and English prompts.
    public static UIElement Coding(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, body) = Ui.Page("Coding", null);

        var entitlements = state.Entitlements;
        var licensed = PackageLicense.IsLicensed("coding", entitlements);
        if (!licensed) body.Children.Add(Ui.ProNotice("Gehört zum Paket Coding.", () => window.Open("license"),
            "Pakete ansehen …"));
        // Toggles built here are enabled by their own feature entitlement, not by the Coding
        // license, so each feature can be usable or blocked apart from the package toggle.
        ToggleSwitch Curated(FeatureId feature, bool value, Action<bool> changed)
        {
            var toggle = Ui.Toggle(value, changed);
            toggle.IsEnabled = entitlements.IsEnabled(feature);
            return toggle;
        }
        // The use toggle follows the same rule as in Package: it shows on only when stored on and
        // licensed, and it is disabled when unlicensed.
        var useToggle = Ui.Toggle(s.CodingOn && licensed, on =>
        {
            s.CodingOn = on;
            state.SettingsChanged();
            window.Refresh();
        });
        useToggle.IsEnabled = licensed;
        body.Children.Add(Ui.Card("Paket Coding verwenden", "Schreibweisen per Sprache, Terminal-Modus, Prompts auf Englisch, Wortlisten und Projekte für Entwickler.",
            useToggle));

        // The intro again on demand.
        body.Children.Add(Ui.Block("Erste Schritte",
            PackageIntro.Buttons(state, "coding")));
        // Unlike Package, this page does not stop when Coding is switched off. The lists, projects
        // and options below are added either way, subject only to their entitlements.
        if (PackageLicense.HasWordLists("coding", entitlements))
            body.Children.Add(Lists(state, "coding"));
        // The projects block appears when either of its two features is enabled.
        if (entitlements.IsEnabled(FeatureId.ProjectProfiles)
            || entitlements.IsEnabled(FeatureId.RepoVocabulary))
            body.Children.Add(Projects(state, window));
        body.Children.Add(Ui.Header("Terminal"));
        body.Children.Add(Ui.Card("Befehle im Terminal formatieren",
            "„git commit minus m fix login bug“ → git commit -m \"fix login bug\", ohne KI. Nicht, wenn ein Agent wie Claude Code im Terminal läuft (Fenstertitel).",
            Curated(FeatureId.TerminalMode, s.TerminalMode, on => { s.TerminalMode = on; state.SettingsChanged(); })));
        body.Children.Add(Ui.Header("Prompts auf Englisch"));
        body.Children.Add(Ui.Paragraph("Deutsch sprechen, Englisch schreiben; Bezeichner bleiben, wie sie sind."));
        // Editors and terminals share the PromptTranslation entitlement but keep separate
        // settings, so each can be switched on its own.
        body.Children.Add(Ui.Card("In Editoren", "VS Code, Cursor, Visual Studio, JetBrains",
            Curated(FeatureId.PromptTranslation, s.EnglishPromptsInEditors, on => { s.EnglishPromptsInEditors = on; state.SettingsChanged(); })));
        body.Children.Add(Ui.Card("In Terminals", "Windows Terminal, PowerShell, Eingabeaufforderung",
            Curated(FeatureId.PromptTranslation, s.EnglishPromptsInTerminals, on => { s.EnglishPromptsInTerminals = on; state.SettingsChanged(); })));
        body.Children.Add(Ui.Header("Schreibweisen per Sprache"));
        // This section is text only and has no setting behind it.
        body.Children.Add(Ui.Block(null, Ui.Paragraph(
            "In jeder App: „camel case user id“ → userId · „pascal case user id“ → UserId · „snake case user id“ → user_id · "
            + "„kebab case user id“ → user-id · „konstante max retries“ → MAX_RETRIES")));
        return scroll;
    }

    /// <summary>
    /// Lists the known projects with their scan state and actions, followed by a button to add a
    /// folder. The scan state is read once per project while the page is built, so a finished scan
    /// shows only after the page is built again.
    /// </summary>
    private static Border Projects(AppState state, MainWindow window)
    {
        var store = state.Projects;
        var list = new StackPanel { Spacing = 10 };
        if (store.Projects.Count == 0)
            list.Children.Add(Ui.Paragraph("Projekte erscheinen hier, sobald du in einem Editor oder Terminal in einem Git-Repository diktierst. Du kannst auch einen Ordner hinzufügen."));
        foreach (var project in store.Projects)
        {
            var scanning = store.IsScanning(project.Id);
            // The detail line has three cases. While scanning, it shows the path and a reading
            // note. When LastScan is null, it shows the bare path. Otherwise it shows the path and
            // the term count, e.g. "C:\src\app · 420 Begriffe".
            var detail = scanning ? project.Path + " · wird gelesen …"
                : project.LastScan is null ? project.Path : $"{project.Path} · {project.Terms} Begriffe";
            var rescan = new MenuFlyoutItem { Text = L.T("Erneut lesen") };
            // Rescan and Remove reach the store by project id, using the project captured for this
            // row.
            rescan.Click += (_, _) => store.Rescan(project.Id);
            var reveal = new MenuFlyoutItem { Text = L.T("Im Explorer zeigen") };
            reveal.Click += (_, _) =>
            {
                // Explorer is started only for a folder that still exists, and the path is quoted
                // so that spaces do not split it into several arguments.
                if (System.IO.Directory.Exists(project.Path))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{project.Path}\""));
            };
            var forget = new MenuFlyoutItem { Text = L.T("Entfernen") };
            forget.Click += (_, _) => store.Remove(project.Id);
            var more = new DropDownButton
            {
                Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
                Flyout = new MenuFlyout { Items = { rescan, reveal, new MenuFlyoutSeparator(), forget } },
            };
            // The icon has no text, so it gets a name for the tooltip and for screen readers.
            ToolTipService.SetToolTip(more, L.T("Mehr"));
            AutomationProperties.SetName(more, L.T("Mehr"));
            var actions = Ui.Row(Ui.Button("Wörterbuch und Snippets …", () => EditProject(state, window, project)), more);
            // While scanning, a small progress ring is put in front of the buttons.
            if (scanning)
                actions.Children.Insert(0, new ProgressRing { IsActive = true, Width = 18, Height = 18 });
            list.Children.Add(Ui.Line(project.Name, detail, actions));
        }
        list.Children.Add(Ui.Row(Ui.Button("Ordner hinzufügen …", () => AddProject(state, window))));
        return Ui.Block("Projekte",
            Ui.Paragraph("RalviNor liest Datei- und Ordnernamen und die deklarierten Namen (Typen, Funktionen) eines Projekts, damit „fetch user profile“ zu fetchUserProfile wird. "
                + "Dateien, die Git ignoriert, bleiben außen vor. Nichts davon verlässt deinen Rechner."),
            list);
    }

    /// <summary>
    /// Asks for a folder and registers it as a project. If ProjectLocator.RepositoryRoot finds a
    /// repository root for the folder, that root is registered, and a null result falls back to the
    /// chosen folder. A cancelled picker gives null and nothing happens.
    /// </summary>
    private static async Task AddProject(AppState state, MainWindow window)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // In a desktop WinUI app the picker needs its owner window handle before it is shown.
        InitializeWithWindow.Initialize(picker, window.Handle);
        if (await picker.PickSingleFolderAsync() is { } folder)
            state.Projects.Register(ProjectLocator.RepositoryRoot(folder.Path, null) ?? folder.Path, true);
    }

    /// A project's dictionary and snippets; the alias and expansion lists are comma-separated text.
    private static async Task EditProject(AppState state, MainWindow window, CodingProject project)
    {
        // ToList makes working copies, so additions and removals in the dialog touch only these
        // lists until the primary button saves them.
        var store = state.Projects;
        var dictionary = store.Dictionary(project.Id).ToList();
        var snippets = store.Snippets(project.Id).ToList();
        var dictionaryList = new StackPanel { Spacing = 4 };
        var snippetList = new StackPanel { Spacing = 4 };

        // Rebuilds both panels from the working lists, and every add and remove calls it again so
        // the panels mirror the lists. An empty list shows a short note instead of rows.
        void Refresh()
        {
            dictionaryList.Children.Clear();
            foreach (var entry in dictionary)
            {
                // Each remove handler captures its own entry, removes that object from the list
                // and then redraws.
                var current = entry;
                dictionaryList.Children.Add(Row(current.Term, string.Join(", ", current.Aliases),
                    () => { dictionary.Remove(current); Refresh(); }));
            }
            if (dictionary.Count == 0) dictionaryList.Children.Add(Note("Noch keine Begriffe."));
            snippetList.Children.Clear();
            foreach (var snippet in snippets)
            {
                var current = snippet;
                snippetList.Children.Add(Row(current.Trigger, current.Expansion,
                    () => { snippets.Remove(current); Refresh(); }));
            }
            if (snippets.Count == 0) snippetList.Children.Add(Note("Noch keine Snippets."));
        }
        Refresh();

        var term = new TextBox { PlaceholderText = L.T("Begriff"), Width = 180 };
        var aliases = new TextBox { PlaceholderText = L.T("Falsch gehört als (mit Kommas getrennt)"), Width = 280 };
        var addWord = Ui.Button("Hinzufügen", () =>
        {
            // A blank term is ignored. Aliases are split on commas and trimmed, and empty pieces
            // are dropped: " cube ctl, kube control,, " gives ["cube ctl", "kube control"].
            if (term.Text.Trim().Length == 0) return;
            dictionary.Add(new DictionaryEntry(term.Text.Trim(),
                aliases.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()));
            // Both boxes are cleared after adding, so the next entry starts empty.
            term.Text = aliases.Text = "";
            Refresh();
        });
        var trigger = new TextBox { PlaceholderText = L.T("Auslöser"), Width = 180 };
        var expansion = new TextBox { PlaceholderText = L.T("Text"), Width = 280 };
        var addSnippet = Ui.Button("Hinzufügen", () =>
        {
            // The trigger must be non-blank and is stored trimmed. The expansion only has to be
            // non-empty and is stored as typed, spaces included.
            if (trigger.Text.Trim().Length == 0 || expansion.Text.Length == 0) return;
            snippets.Add(new Snippet(trigger.Text.Trim(), expansion.Text));
            trigger.Text = expansion.Text = "";
            Refresh();
        });

        var content = new StackPanel { Spacing = 8, MinWidth = 560 };
        content.Children.Add(Ui.Paragraph("Begriffe und Snippets hier gelten nur in diesem Projekt und kommen vor den globalen."));
        content.Children.Add(Ui.Header("Wörterbuch"));
        content.Children.Add(new ScrollViewer { Content = dictionaryList, MaxHeight = 160 });
        content.Children.Add(Ui.Row(term, aliases, addWord));
        content.Children.Add(Ui.Header("Snippets"));
        content.Children.Add(new ScrollViewer { Content = snippetList, MaxHeight = 160 });
        content.Children.Add(Ui.Row(trigger, expansion, addSnippet));

        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            Title = project.Name,
            Content = new ScrollViewer { Content = content },
            PrimaryButtonText = L.T("Sichern"),
            CloseButtonText = L.T("Abbrechen"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // This resource raises the dialog's maximum width to 720, so the content panel with its
        // MinWidth of 560 is not squeezed.
        dialog.Resources["ContentDialogMaxWidth"] = 720d;
        // Any result other than the primary button leaves the store untouched, and the working
        // lists are dropped.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Both lists are written back whole, the dictionary first and then the snippets.
        store.SetDictionary(project.Id, dictionary);
        store.SetSnippets(project.Id, snippets);
    }

    /// A caption and a value, the way the word and snippet lists show their rows.
    internal static UIElement Row(string main, string secondary, Action remove)
    {
        // A star column takes the text and an Auto column holds the delete button, so the button
        // stays at the right edge however long the text is. Long secondary text is cut with an
        // ellipsis at 360 pixels.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var column = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(new TextBlock { Text = main, FontWeight = FontWeights.SemiBold });
        column.Children.Add(new TextBlock { Text = secondary, Foreground = Ui.Secondary, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360 });
        var delete = new Button { Content = new FontIcon { Glyph = "\uE738", FontSize = 12 }, Padding = new Thickness(8, 6, 8, 6) };
        // The icon has no text, so it gets a name for the tooltip and for screen readers.
        ToolTipService.SetToolTip(delete, L.T("Entfernen"));
        AutomationProperties.SetName(delete, L.T("Entfernen"));
        // The button only calls the remove callback; the caller decides what to delete and how to
        // redraw.
        delete.Click += (_, _) => remove();
        Grid.SetColumn(delete, 1);
        grid.Children.Add(column);
        grid.Children.Add(delete);
        return grid;
    }

    internal static UIElement Note(string text) => new TextBlock { Text = L.T(text), Foreground = Ui.Secondary };

    // MARK: - Data

    /// Daten: history, statistics and the backup.
    public static UIElement Data(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, body) = Ui.Page("Daten", "Alles liegt auf diesem Rechner in " + AppPaths.Data + ".");

        // The history settings follow the same rule the saving itself does: with a protected
        // package on, the permanent history is off unless confidentiality keeps history.
        if (s.KeepHistory && !state.History.Keeps(s))
            body.Children.Add(Ui.Card(
                "Mit Medizin oder Recht & Steuern gilt das Berufsgeheimnis: Neue Diktate werden nur "
                + "gespeichert, wenn du das unter Pakete › Berufsgeheimnis einschaltest. Ältere bleiben, bis du sie löschst.",
                null, Ui.Button("Pakete öffnen", () => window.Open("packages"))));
        // Turning history off while entries exist asks first. On cancel the setting stays
        // unchanged and window.Refresh is called, because the switch itself already shows off.
        // Turning it on, or off with an empty history, is saved without asking.
        body.Children.Add(Ui.Card("Verlauf speichern", "Ausschalten löscht den Verlauf.",
            Ui.Toggle(s.KeepHistory, async on =>
            {
                if (!on && state.History.Items.Count > 0 && !await Ui.Confirm(window.Content.XamlRoot,
                    "Verlauf ausschalten", "Der Verlauf wird gelöscht.", "Ausschalten"))
                {
                    window.Refresh();
                    return;
                }
                s.KeepHistory = on;
                state.SettingsChanged();
            })));
        // Retention is counted in days, and 0 is the value labelled unlimited.
        body.Children.Add(Ui.Card("Diktate aufbewahren", null, Ui.Picker<int>(
            [(7, "7 Tage"), (30, "30 Tage"), (365, "1 Jahr"), (0, "Unbegrenzt")],
            s.HistoryRetentionDays, d => { s.HistoryRetentionDays = d; state.SettingsChanged(); }, 160)));
        body.Children.Add(Ui.Button("Verlauf löschen …", async () =>
        {
            if (await Ui.Confirm(window.Content.XamlRoot, "Verlauf löschen",
                "Alle Diktate im Verlauf löschen?", "Löschen")) state.History.Clear();
        }));
        body.Children.Add(Ui.Card("Statistik für die Übersicht erfassen", "Nur Zahlen, kein Text.",
            Ui.Toggle(s.CollectStats, on => { s.CollectStats = on; state.SettingsChanged(); })));
        // The options run from 20 to 100 words per minute, each number paired with its label.
        body.Children.Add(Ui.Card("Deine Tippgeschwindigkeit", "Für „Gesparte Zeit“ in der Übersicht.",
            Ui.Picker(new[] { 20, 30, 40, 50, 60, 80, 100 }.Select(v => (v, $"{v} Wörter/min")),
                s.TypingSpeedWpm, v => { s.TypingSpeedWpm = v; state.SettingsChanged(); }, 160)));
        body.Children.Add(Ui.Button("Statistik zurücksetzen …", async () =>
        {
            if (await Ui.Confirm(window.Content.XamlRoot, "Statistik zurücksetzen",
                "Alle Zahlen der Übersicht löschen?", "Zurücksetzen")) state.Stats.Reset();
        }));

        body.Children.Add(Ui.Header("Sicherung"));
        // Off by default: the history can be large and full of the dictated text.
        var includeHistory = new CheckBox { Content = L.T("Verlauf in die Sicherung aufnehmen") };
        // The history check box is read only when Export is clicked, and an indeterminate null
        // counts as false. The check box itself is added after the card.
        body.Children.Add(Ui.Card("Sicherung", "Einstellungen, Stile, Wörterbuch, Snippets und Notizen in einer Datei, z. B. für einen neuen PC. "
            + "Eine Sicherung vom Mac bringt Wörterbuch, Snippets, Notizen und Verlauf mit.", Ui.Row(
            Ui.Button("Exportieren …", () => ExportBackup(state, window, includeHistory.IsChecked ?? false)),
            Ui.Button("Wiederherstellen …", () => RestoreBackup(state, window)))));
        body.Children.Add(includeHistory);

        body.Children.Add(Ui.Header("Ordner"));
        // The data folder opens in Explorer without a check, while the log opens only if its file
        // exists.
        body.Children.Add(Ui.Row(
            Ui.Button("Datenordner öffnen", () => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.Data}\""))),
            Ui.Button("Protokoll öffnen", () =>
            {
                // UseShellExecute hands the log file to the app registered for its type.
                if (System.IO.File.Exists(Log.FilePath))
                    Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true });
            })));
        return scroll;
    }

    /// Writes a backup to a file the user picks.
    private static async Task ExportBackup(AppState state, MainWindow window, bool includeHistory)
    {
        // The suggested file name ends with the current local date in day.month.year form.
        var picker = new FileSavePicker
        {
            SuggestedFileName = "RalviNor-Sicherung-"
                + L.Date(DateTimeOffset.Now.LocalDateTime, "dd.MM.yyyy"),
        };
        picker.FileTypeChoices.Add("RalviNor-Sicherung", [".ralvinor-backup"]);
        // Unpackaged WinUI, so the save dialog is attached like the open one.
        InitializeWithWindow.Initialize(picker, window.Handle);
        // A cancelled picker returns null and nothing is written.
        var file = await picker.PickSaveFileAsync();
        if (file is null) return;

        // The backup is built from the current state and written as JSON text to the picked path.
        // A write error is not caught here and goes to the caller, so the log entry follows only a
        // successful write.
        var backup = BackupFile.Make(state, includeHistory);
        await System.IO.File.WriteAllTextAsync(file.Path, backup.ToJson());
        Log.Write($"Sicherung exportiert nach {file.Path}");
    }

    /// Reads a backup, shows what it holds, and restores what is switched on.
    private static async Task RestoreBackup(AppState state, MainWindow window)
    {
        // Three extensions are accepted, including plain .json.
        var picker = new FileOpenPicker { FileTypeFilter = { ".ralvinor-backup", ".json", ".ralvinorbackup" } };
        InitializeWithWindow.Initialize(picker, window.Handle);
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        // Only IO and access errors are caught and turned into null, and a null from
        // BackupFile.Read ends in the same message. Any other exception from Read reaches the
        // caller.
        BackupFile? backup;
        try
        {
            var text = await System.IO.File.ReadAllTextAsync(file.Path);
            backup = BackupFile.Read(text);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { backup = null; }
        if (backup is null)
        {
            // Ui.Confirm serves as a plain message here, and its result is ignored.
            await Ui.Confirm(window.Content.XamlRoot, "Wiederherstellen",
                "Das ist keine Sicherung von RalviNor.", "OK");
            return;
        }

        // Only the parts the file holds can be restored.
        var boxes = new List<(BackupFile.Part Part, CheckBox Box)>();
        var panel = new StackPanel { Spacing = 8, MinWidth = 380 };
        // The first line shows the device name, or a dash when the backup has none, and the export
        // time in local time.
        panel.Children.Add(Ui.Paragraph("Von " + (backup.DeviceName ?? "–") + ", "
            + L.Date(backup.ExportedAt.LocalDateTime, "d. MMMM yyyy, HH:mm")));
        // Enum.GetValues lists the parts in declaration order, and only the parts the backup holds
        // get a check box.
        foreach (var part in Enum.GetValues<BackupFile.Part>().Where(backup.Contains))
        {
            var label = L.T(BackupFile.Label(part));
            // History starts unchecked and every other part starts checked, so a plain confirm
            // leaves the history out.
            var checkbox = new CheckBox
            {
                // Parts with a count show it behind their name.
                Content = backup.Count(part) is int count ? $"{label} ({count})" : label,
                IsChecked = part != BackupFile.Part.History,
            };
            boxes.Add((part, checkbox));
            panel.Children.Add(checkbox);
        }
        panel.Children.Add(Ui.Paragraph("Wörterbuch, Snippets, Notizen und Verlauf werden mit dem "
            + "Vorhandenen zusammengeführt. Einstellungen werden ersetzt."));

        var dialog = new ContentDialog
        {
            XamlRoot = window.Content.XamlRoot,
            Title = L.T("Sicherung wiederherstellen"),
            Content = panel,
            PrimaryButtonText = L.T("Wiederherstellen"),
            CloseButtonText = L.T("Abbrechen"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only ticked parts are restored. With none ticked, the method returns without restoring,
        // logging or announcing.
        var chosen = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Part).ToHashSet();
        if (chosen.Count == 0) return;
        // After the restore, the chosen parts are logged by name, an announcement is made, and
        // window.Refresh is called.
        backup.Restore(chosen, state);
        Log.Write("Sicherung wiederhergestellt: " + string.Join(", ", chosen));
        state.Announce("Wiederhergestellt");
        window.Refresh();
    }

    // MARK: - About

    /// Über: version, updates, models, licences, folders, help and feedback.
    public static UIElement About(AppState state)
    {
        var (scroll, body) = Ui.Page("Über", null);
        // state.License may be null. In that case, or without a beta line, nothing is appended;
        // otherwise the line goes on a new line under the version.
        var beta = state.License?.BetaLine is { } line ? "\n" + L.T(line) : "";
        // The release-notes button is added only when ReleaseNotesWindow.Shipped returns
        // something.
        body.Children.Add(Ui.Card("RalviNor für Windows", LicenseManager.DisplayVersion + " · "
            + L.T(AppPaths.IsDevelopmentBuild ? "Entwicklungs-Build" : "installiert") + beta,
            ReleaseNotesWindow.Shipped() is null ? null
                : Ui.Button("Neuerungen …", () => ReleaseNotesWindow.ShowInstalled(state, false))));

        // The update cards exist only when state.Updates is set. The switch arms are checked in
        // order: Ready with new notes gets both buttons, so it must stay ahead of the plain Ready
        // arm. Ready without notes gets only restart, the not-installed, checking and downloading
        // phases get no button, and any other phase offers a manual check.
        if (state.Updates is { } updates)
        {
            // No button while not installed, checking or downloading.
            FrameworkElement? actions = updates.State switch
            {
                Updates.Phase.Ready when updates.NewNotes is not null => Ui.Row(
                    Ui.Button("Neuerungen …", () => ReleaseNotesWindow.ShowUpdate(state)),
                    Ui.Button("Jetzt neu starten", updates.RequestRestart, accent: true)),
                Updates.Phase.Ready => Ui.Button("Jetzt neu starten", updates.RequestRestart, accent: true),
                Updates.Phase.NotInstalled or Updates.Phase.Checking or Updates.Phase.Downloading => null,
                _ => Ui.Button("Nach Updates suchen", () => updates.CheckAsync()),
            };
            body.Children.Add(Ui.Card("Updates", updates.StatusLine, actions));
            // The toggle only stores CheckForUpdates; nothing on this page depends on it.
            body.Children.Add(Ui.Card("Automatisch nach Updates suchen", "Einmal am Tag; ein Update wird beim nächsten Start eingespielt.",
                Ui.Toggle(state.Settings.CheckForUpdates, on => { state.Settings.CheckForUpdates = on; state.SettingsChanged(); })));
        }

        // The speech card appends state.SpeechStatus as it was when the page was built.
        body.Children.Add(Ui.Card("Spracherkennung", "Parakeet TDT v3 (NVIDIA, CC-BY-4.0) über sherpa-onnx · " + state.SpeechStatus, null));
        // A non-null CleanupModels.Notice takes precedence over Settings.ModelLabel. A null
        // LoadedDevice shows as a dash.
        body.Children.Add(Ui.Card("KI-Überarbeitung", $"{CleanupModels.Notice(state.EffectiveModel) ?? Settings.ModelLabel(state.EffectiveModel)}. "
            + $"Über LLamaSharp (llama.cpp) auf {state.LoadedDevice ?? "–"} · {state.ModelStatus}", null));
        body.Children.Add(Ui.Card("Sprachaktivität", "Silero VAD (MIT)", null));
        // The notices file is looked up in AppContext.BaseDirectory and opened only if it is
        // present.
        var notices = System.IO.Path.Combine(AppContext.BaseDirectory, "ThirdPartyNotices.txt");
        body.Children.Add(Ui.Card("Lizenztexte", "Modelle und Software anderer, die RalviNor nutzt, mit ihren Lizenzen.",
            Ui.Button("Lizenztexte …", () =>
            {
                if (System.IO.File.Exists(notices)) Process.Start(new ProcessStartInfo(notices) { UseShellExecute = true });
            })));
        body.Children.Add(Ui.Header("Ordner"));
        // The three paths are shown as plain text, one per line.
        body.Children.Add(Ui.Paragraph($"Daten: {AppPaths.Data}\nModelle: {AppPaths.Models}\nProtokoll: {Log.FilePath}"));

        body.Children.Add(Ui.Header("Hilfe"));
        // The built-in guide opens straight away; without its help file, the card leads to the
        // guide online instead.
        if (HelpWindow.Available(state))
            body.Children.Add(Ui.Card("Anleitung", "Alle Funktionen Schritt für Schritt, mit Beispielen.",
                Ui.Row(
                    Ui.Button("Anleitung öffnen", () => HelpWindow.Show(state), accent: true),
                    Ui.Button("Geführte Übung", () => HelpWindow.Show(state, "tour")))));
        // With the built-in guide available, this card is the online alternative and is titled as
        // such; otherwise it is the only guide card.
        body.Children.Add(Ui.Card(HelpWindow.Available(state) ? "Anleitung online" : "Anleitung",
            "Alle Funktionen Schritt für Schritt, mit Bildern, auf dictation.example.",
            Ui.Button("Anleitung online öffnen", () => Links.OpenGuide())));

        body.Children.Add(Ui.Header("Feedback"));
        // The feedback button opens FeedbackWindow with the app state.
        body.Children.Add(Ui.Card("Feedback senden", "Probleme, Ideen und Wünsche. Jede Nachricht wird gelesen.",
            Ui.Button("Feedback senden …", () => FeedbackWindow.Show(state), accent: true)));
        return scroll;
    }
}
