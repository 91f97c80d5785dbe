/*
 * Builds a PDF that describes which servers the app contacts and why, and lets the user save it to
 * disk. Build chains SimplePdf.Add calls, each taking text, font, size and a final spacing value.
 * Between the fixed paragraphs it inserts three lines for each entry of the hosts table, then
 * renders the document under the title string. SaveAsync asks for a target path, calls Build with
 * the current date and writes the bytes. Cancelling the picker writes nothing.
 */
using RalviNor.Core;
using WinRT.Interop;

namespace RalviNor.App;

/// <summary>
/// „Was RalviNor sendet“ als PDF zum Mitgeben an den Datenschutzbeauftragten.
/// </summary>
internal static class PrivacySheet
{
    /// <summary>
    /// Each tuple is one server entry. Table order is the output order, and every entry added here
    /// adds three lines to the PDF.
    /// </summary>
    private static readonly (string Host, string Reason, string Data)[] hosts =
    {
        ("models.example",
         "Download der Sprach- und Sprachmodelle (einmalig und nach Modell-Updates)",
         "IP-Adresse, angefragte Datei"),
        ("updates.example",
         "Prüfung auf eine neue Version, höchstens einmal am Tag",
         "IP-Adresse, App-Name und Version"),
        ("license.example",
         "Prüfung der Lizenz, alle 30 Tage",
         "IP-Adresse, Prüfsumme der Hardware-ID, App-Version, Lizenzschlüssel oder Token"),
        ("packs.example",
         "Wortlisten der Pakete, wenn eingeschaltet; höchstens eine Prüfung am Tag",
         "IP-Adresse, angefragte Datei (keine Lizenzdaten)"),
        ("license.example/v1/feedback",
         "Feedback, nur wenn der Nutzer es sendet", "Der Text, den der Nutzer schreibt, "
         + "auf Wunsch ein Diagnosebericht ohne diktierten Text"),
    };

    public static byte[] Build(DateTime date)
    {
        // The last Add argument is 14 after the final paragraph of a section and 6 after headings
        // and inner paragraphs.
        var pdf = new SimplePdf()
            .Add(L.T("Was RalviNor sendet"), SimplePdf.Font.Bold, 18, 4)
            .Add(L.T("RalviNor " + LicenseManager.DisplayVersion
                     + " für Windows · Stand " + L.Date(date, "d. MMMM yyyy")),
                SimplePdf.Font.Regular, 10, 14)
            .Add(L.T("Verarbeitung der Diktate"), SimplePdf.Font.Bold, 12.5, 6)
            .Add(L.T("Spracherkennung und Überarbeitung laufen vollständig auf diesem PC. "
                + "Audio und diktierter Text gehen an keinen Server, auch nicht an RalviNor. "
                + "Die Aufnahmen liegen nur im Arbeitsspeicher und werden nicht auf die "
                + "Festplatte geschrieben."), SimplePdf.Font.Regular, 10.5, 6)
            .Add(L.T("Mit dem Paket Medizin oder Recht & Steuern gilt der Berufsgeheimnis-Modus: "
                + "Diktate werden nicht im Verlauf gespeichert, es sei denn, der Nutzer schaltet "
                + "es ein (dann höchstens 24 Stunden, 7 oder 30 Tage, nur auf diesem PC). "
                + "Die Windows-Version gleicht nichts ab, auch nicht verschlüsselt."),
                SimplePdf.Font.Regular, 10.5, 14)
            .Add(L.T("Verbindungen"), SimplePdf.Font.Bold, 12.5, 6)
            .Add(L.T("Alle Server betreibt RalviNor in Deutschland (Hetzner). Sie speichern IP-Adressen "
                + "nur gekürzt und löschen ihre Protokolle nach 7 Tagen."),
                SimplePdf.Font.Regular, 10.5, 6);
        // The host is printed as it stands, in the monospace font and without L.T. The reason and
        // data lines are indented by two spaces.
        foreach (var (host, reason, data) in hosts)
        {
            // The trailing 1 on the host and reason lines keeps each entry together, and the 8
            // after the data line separates it from the next entry. The data text passes through
            // L.T twice: once on its own and once inside "Daten: ".
            pdf.Add(host, SimplePdf.Font.Mono, 10.5, 1)
                .Add("  " + L.T(reason), SimplePdf.Font.Regular, 10.5, 1)
                .Add("  " + L.T("Daten: " + L.T(data)), SimplePdf.Font.Regular, 10.5, 8);
        }
        // The string passed to Build matches the heading text added first.
        return pdf
            .Add(L.T("RalviNor nimmt zu keinen anderen Servern Kontakt auf. Ein automatischer Test "
                + "der App (Netzwerk-Audit) schlägt fehl, sobald eine Anfrage an einen anderen Host geht."),
                SimplePdf.Font.Regular, 10.5, 14)
            .Add(L.T("Dieses Blatt beschreibt das technische Verhalten der App. Es ist keine "
                + "rechtliche Bewertung."), SimplePdf.Font.Regular, 9.5, 6)
            .Build(L.T("Was RalviNor sendet"));
    }

    /// <summary>Fragt nach dem Speicherort und schreibt das PDF; ein
    /// Schreibfehler wird nur ins Log geschrieben.</summary>
    public static async Task SaveAsync(MainWindow window)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = L.T("RalviNor – Was gesendet wird"),
        };
        picker.FileTypeChoices.Add("PDF", new List<string> { ".pdf" });
        // A desktop app has to bind the picker to a window handle before showing it.
        InitializeWithWindow.Initialize(picker, window.Handle);
        var file = await picker.PickSaveFileAsync();
        // The picker returns null when the user cancels, so nothing is written.
        if (file is null)
        {
            return;
        }
        try
        {
            // Passing DateTime.Now makes the "Stand" date in the PDF the day of saving. Only IO
            // and access errors are caught; any other exception reaches the caller.
            await File.WriteAllBytesAsync(file.Path, Build(DateTime.Now));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("PDF nicht gespeichert: " + e.Message);
        }
    }
}
