using RalviNor.Core.Help;
using RalviNor.Core.Net;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalviNor.App;

/// <summary>Welcome message and buttons for the medical and the legal package: what the package does, shown once, the first time the customer opens it. From then on the links are still on its page.</summary>
internal static class PackageIntro
{
    // The two packages that get a welcome message.
    private static readonly HashSet<string> welcomed = new() { "medical", "legal" };

    /// <summary>
    /// Any package other than medical gets the legal text; the guard in ShowOnceAsync keeps other
    /// packages from reaching it.
    /// </summary>
    private static string Text(string package) => package == "medical"
        ? "Ab jetzt schreibt RalviNor Einheiten, Dosierungen, Messwerte und gängige Abkürzungen so, wie sie in einen Arztbrief gehören, auf Deutsch und auf Englisch, zum Beispiel „fünfzig Milligramm eins null eins“ als „50 mg 1-0-1“. Mit „Abschnitt Befund“ beginnen Sie einen Abschnitt. Sprache und Text bleiben auf diesem Rechner."
        : "Ab jetzt schreibt RalviNor Paragrafen, Aktenzeichen und Beträge so, wie sie in einen Schriftsatz gehören, auf Deutsch und auf Englisch, zum Beispiel „Paragraf achthundertdreiundzwanzig Absatz eins BGB“ als „§ 823 Abs. 1 BGB“. Mit „Abschnitt Sachverhalt“ beginnen Sie einen Abschnitt. Sprache und Text bleiben auf diesem Rechner.";

    /// <summary>The buttons under a welcome message or at the top of a package page: exercise, guide chapter, cheat sheet, online guide. The exercise only appears if the library has a tour for the package, the chapter and the cheat sheet only if they exist. <paramref name="opened"/> closes a welcome dialog before the window opens; the page has nothing to close.</summary>
    public static StackPanel Buttons(AppState state, string package, bool prominent = false, Action? opened = null)
    {
        var buttons = new List<(string Text, Action Click)>();
        if (HelpWindow.Available(state))
        {
            // The library is loaded once here, and the exercise button reads its practice from
            // this same copy when clicked.
            var library = HelpWindow.Load(state);
            if (library.Tours.Any(t => t.Content.Package == package)) buttons.Add((prominent ? "Übung starten (ca. 3 Minuten)" : "Übung", () =>
            {
                opened?.Invoke();
                HelpWindow.Show(state, library.PracticeOf(package));
            }));
            if (HelpLibrary.ChapterOf(package) is { } chapter) buttons.Add((prominent ? "Anleitung lesen" : "Anleitung", () => { opened?.Invoke(); HelpWindow.Show(state, chapter); }));
        }
        if (Endpoints.CheatSheet(package) is { } sheet) buttons.Add((prominent ? "Spickzettel drucken" : "Spickzettel", () => Links.Open(sheet)));
        // The full guide with pictures is on the website.
        var guide = Endpoints.Guide(package, L.Language);
        // The online guide is always added, so the list is never empty and even without help
        // content the panel has one link.
        buttons.Add((prominent ? "Anleitung mit Bildern online" : "Online-Anleitung", () => Links.Open(guide)));

        // A welcome dialog is narrow: two buttons per row. A page has the width for all of them in one row.
        var panel = new StackPanel { Spacing = 8 };
        StackPanel? row = null;
        for (var i = 0; i < buttons.Count; i++)
        {
            // On a welcome dialog a new row starts after every second button, so four buttons give
            // two rows of two and three give a row of two and a row of one; on a page every button
            // shares the first row.
            if (row is null || (prominent && row.Children.Count == 2))
            {
                row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = prominent ? 10 : 4 };
                panel.Children.Add(row);
            }
            var (text, click) = buttons[i];
            // Only the first button is emphasized, which is the exercise when the library has a
            // tour for the package and otherwise the next one that exists.
            row.Children.Add(prominent ? Ui.Button(text, click, accent: i == 0) : Link(text, click));
        }
        return panel;
    }

    private static HyperlinkButton Link(string text, Action click)
    {
        var button = new HyperlinkButton { Content = L.T(text) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Shown once, the first time the customer opens one of the two packages.</summary>
    public static async Task ShowOnceAsync(AppState state, XamlRoot root, string package)
    {
        // Checked in this order, so only the medical and legal packages use up their one-time
        // flag; any other package returns without touching settings.
        if (!welcomed.Contains(package) || !state.Settings.Once("packIntro." + package)) return;
        var panel = new StackPanel { Spacing = 14, MaxWidth = 560 };
        panel.Children.Add(new TextBlock { Text = L.T(Text(package)), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Ui.Paragraph(HelpWindow.Available(state)
            ? "Die Übung dauert etwa drei Minuten: Sie sprechen fünf Beispielsätze und sehen, was RalviNor daraus schreibt. Alles finden Sie später wieder unter Hilfe oder auf der Seite Pakete."
            : "Die Links finden Sie später wieder oben auf der Seite Pakete."));
        // The same buttons the page has; a package without an exercise or a cheat sheet shows only what exists.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.T(package == "medical" ? "Willkommen beim Paket Medizin" : "Willkommen beim Paket Recht & Steuern"),
            Content = panel,
            CloseButtonText = L.T("Später"),
            DefaultButton = ContentDialogButton.Close,
        };
        // The dialog must exist before the buttons are built, because Hide is passed as the
        // callback that closes it before the help window opens; the cheat sheet and online links
        // get no callback and leave the dialog open.
        panel.Children.Add(Buttons(state, package, prominent: true, opened: dialog.Hide));
        // The welcome is informational: if the dialog cannot be shown, it is logged and nothing else fails.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { Log.Write("Erste Schritte nicht angezeigt: " + ex.Message); }
    }
}
