/*
 * Builds the license page as a fixed header over a content panel that is wiped and refilled from
 * the license manager's current status and record each time it renders. Build keeps the page's own
 * inputs in locals captured by closures, so they survive re-rendering. These are the last result
 * message, the chosen seat count, the selected packages and the typed early code. Server actions
 * run through busy, which shows their returned text in red. The manager's Changed event re-renders
 * the page on its dispatcher until the page is unloaded.
 */
using RalviNor.Core.Hardware;
using RalviNor.Core.License;
using RalviNor.Core.Net;
using RalviNor.Core.Updates;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalviNor.App;

/// Lizenz und Prüfung.
internal static class LicensePage
{
    /// <summary>
    /// Returns the finished page. When the app state has no license manager, only a short note is
    /// shown and no event handler is attached.
    /// </summary>
    public static UIElement Build(AppState state, MainWindow window)
    {
        var (page, list) = Ui.Page("Lizenz", null);

        var license = state.License;
        // Returning here skips Render and the Changed subscription, so this page never updates in
        // that mode.
        if (license is null)
        {
            list.Add(Ui.Paragraph("Die Lizenz wird in diesem Testlauf nicht geprüft.", null));
            return page;
        }

        // Only this panel is rebuilt by Render; the page header and list are created once.
        var content = new StackPanel { Spacing = 6 };
        list.Add(content);

        // These locals sit outside Render, so the seat picker, package toggles and early-code box
        // get their previous values back after every re-render.
        string? message = null;
        int seats = 1;
        var packages = new HashSet<string>();
        string earlyInput = "";

        // First clears the message and re-renders, so an old error disappears and buttons can pick
        // up the busy state. It then awaits the action and re-renders with its result; a non-null
        // result is shown by Meldung.
        async Task busy(Func<Task<string?>> action)
        {
            message = null;
            Render();
            message = await action();
            Render();
        }

        // Reads status and record fresh on every call. The panel is cleared first, so the order of
        // the Add calls below is the on-screen order.
        void Render()
        {
            content.Children.Clear();
            var status = license.Status;
            var record = license.Record;
            var now = DateTimeOffset.Now;

            content.Children.Add(Ui.Header("Status"));

            if (status.BetaUntil is { } betaUntil)
            {
                // The note picks the fallback wording if the server was never reached. Otherwise
                // it shows the last check time, and if there is none it adds nothing.
                var note = status.BetaIsFallback
                    ? "Der Lizenzserver wurde noch nicht erreicht; bis dahin gilt das feste Ende der kostenlosen Zeit."
                    : record.LastCheck is { } last
                        ? "Zuletzt geprüft am " + L.Date(last.LocalDateTime, "d. MMMM yyyy, HH:mm") + " Uhr."
                        : null;
                content.Children.Add(Ui.Card(
                    "Kostenlos: alle Funktionen bis " + LastDay(betaUntil),
                    L.T("Pro und alle Pakete (Coding, Medizin, Recht & Steuern) sind enthalten; du schaltest sie unter Pakete ein. Einen Lizenzschlüssel brauchst du bis dahin nicht.")
                        + (note is null ? "" : "\n" + L.T(note)),
                    null));
            }
            else if (status.BetaEnded)
            {
                content.Children.Add(Ui.Card(
                    "Die kostenlose Zeit ist beendet. Ohne Lizenz arbeitet RalviNor mit dem kostenlosen Umfang weiter.",
                    null, null));
            }

            // The copy action puts the early code on the clipboard and announces it through the
            // app state.
            if (license.EarlyCode is { } early)
            {
                content.Children.Add(Ui.Card(
                    "Dein Früh-Code für den Launch-Preis: " + early,
                    "Kaufst du hier unter „RalviNor kaufen“, erkennt RalviNor diesen PC von selbst. Auf der Website oder auf einem anderen Rechner gibst du diesen Code ein. Gilt bis 28. Februar 2027.",
                    Ui.Button("Kopieren", () =>
                    {
                        ClipboardText.SetAsync(early);
                        state.Announce("Früh-Code kopiert");
                    })));
            }

            if (status.Trial == LicenseStatus.TrialPhase.Active && status.TrialEnds is { } trialEnds)
            {
                content.Children.Add(Ui.Card(
                    "Testphase: Pro mit allen Paketen bis " + LastDay(trialEnds),
                    UpgradeHints.TrialDaysLeft(status.TrialDaysLeft(now) ?? 1), null));
            }
            else if (status.Trial == LicenseStatus.TrialPhase.Expired)
            {
                content.Children.Add(Ui.Card(
                    "Die Testphase ist vorbei. RalviNor läuft mit dem Umfang von Free weiter.",
                    null, null));
            }

            if (status.LicenseOldMajor is { } oldMajor)
            {
                content.Children.Add(Ui.Card(
                    $"Diese Lizenz gilt für Version {oldMajor}. Kauf das Upgrade auf die neue Version oder nutze Version {oldMajor} weiter.",
                    null,
                    Ui.Button("Upgrade kaufen …", () => busy(() => license.UpgradeAsync("major", null)))));
            }

            // WeeklyWords is set only when the entitlements carry a word limit. The bar value is
            // clamped, so 3,000 used of 2,500 shows a full bar, and the bar is paused once used
            // reaches the limit.
            if (status.Entitlements.WeeklyWords is { } limit)
            {
                var used = license.Quota.Used(now);
                var bar = new ProgressBar
                {
                    Maximum = limit,
                    Value = Math.Min(used, limit),
                    Margin = new Thickness(0, 4, 0, 4),
                };
                if (used >= limit) bar.ShowPaused = true;
                content.Children.Add(Ui.Block("Free", new UIElement[]
                {
                    new TextBlock { Text = L.T(UpgradeHints.WeeklyWords(used, limit)), Foreground = Ui.Secondary },
                    bar,
                    Ui.Paragraph("Free: 2.500 Wörter pro Woche, 2 Minuten pro Diktat, 25 Begriffe im Wörterbuch, 7 Tage Verlauf. Pro hat keine Grenzen und bringt Befehlsmodus, Snippets und mehr.", null),
                    Ui.Row(Ui.Button("Preise ansehen …", Links.OpenPricing)),
                }));
            }

            // Appends red text at the current end of the panel. It is called only after the
            // license-state cards, so a message appears below them.
            void Meldung(string text)
            {
                content.Children.Add(new TextBlock
                {
                    Text = L.T(text),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Colors.IndianRed),
                });
            }

            // A null license state means no license is activated on this PC.
            switch (status.License)
            {
                case LicenseStatus.LicenseState.Active:
                case LicenseStatus.LicenseState.NeedsCheck:
                    // In Active or NeedsCheck without a payload, this section adds nothing.
                    if (status.LicensePayload is { } licensed)
                    {
                        // Package names follow PackageOrder, not the payload's key order, and
                        // include only packages the payload contains.
                        var names = string.Join(", ",
                            LicenseStatus.PackageOrder.Where(licensed.Pkg.ContainsKey)
                                                      .Select(p => L.T(PackageName(p))));
                        // The device line appears only when both counts are known, for example 1
                        // active of 2 gives "Geräte: 1 von 2 aktiv".
                        var devices = record.ActiveDevices is { } have && record.MaxDevices is { } max
                            ? "\n" + L.T($"Geräte: {have} von {max} aktiv")
                            : "";
                        // Only the kind "team5" gets the practice title; every other kind,
                        // including null, is shown as a single license.
                        content.Children.Add(Ui.Card(
                            record.Kind is "team5"
                                ? "RalviNor Pro, Praxis- und Kanzlei-Lizenz"
                                : "RalviNor Pro, Einzellizenz",
                            L.T($"Alle Updates von RalviNor {licensed.Maj} inklusive")
                            + (names.Length > 0 ? "\n" + L.T("Pakete") + ": " + names : "") + devices, null));
                        var expiry = licensed.Expires.LocalDateTime;
                        var expires = L.Date(expiry, "d. MMMM yyyy");
                        // During NeedsCheck the next check date is replaced by the expiry date. The
                        // wording depends on whether checks have already failed or are only due.
                        var details = status.License != LicenseStatus.LicenseState.NeedsCheck
                            ? "Nächste Prüfung: " + L.Date(licensed.NextCheck.LocalDateTime, "d. MMMM yyyy")
                            : record.FailedChecks > 0
                                ? "Letzte Prüfung fehlgeschlagen. Gültig bis " + expires + "."
                                : "Prüfung fällig. Gültig bis " + expires + ".";
                        content.Children.Add(Ui.Card(details, null, CheckButton()));
                    }
                    break;
                case LicenseStatus.LicenseState.GraceExpired:
                    content.Children.Add(Ui.Card(
                        "Die Lizenz konnte seit mehr als 44 Tagen nicht geprüft werden. Verbinde den PC mit dem Internet und prüfe erneut.",
                        null, CheckButton()));
                    break;
                case LicenseStatus.LicenseState.Revoked:
                    content.Children.Add(Ui.Card(RevokedText(status.RevokedReason), null,
                        Ui.Button("Von diesem PC entfernen", license.ClearLicense)));
                    break;
                case LicenseStatus.LicenseState.DeviceRemoved:
                    // The reactivate button is inserted at index 0 so it sits before the remove
                    // button. It is added only when a key is still stored, and it reuses that key.
                    var released = Ui.Row(
                        Ui.Button("Entfernen", license.ClearLicense));
                    var removedKey = record.LicenseKey;
                    if (removedKey is not null)
                        released.Children.Insert(0,
                            Ui.Button("Wieder aktivieren", () => busy(() => license.ActivateAsync(removedKey))));
                    content.Children.Add(Ui.Card(
                        "Dieser PC wurde abgemeldet, zum Beispiel im Kundenkonto oder auf einem anderen Gerät.",
                        null, released));
                    break;
                case null:
                    // Skipped during the free period because the beta card already says no key is
                    // needed.
                    if (status.BetaUntil is null)
                        content.Children.Add(Ui.Card(
                            "Auf diesem PC ist noch keine Lizenz aktiviert.",
                            null, null));
                    break;
            }

            if (message is not null) Meldung(message);

            content.Children.Add(Ui.Header("Lizenzschlüssel"));
            // A stored key is shown masked only while some license state exists. Otherwise the
            // activation box is shown, even if an old key is still in the record.
            if (status.License is not null && record.LicenseKey is { } key)
            {
                var sign = Ui.Button(
                    "Diesen PC abmelden …",
                    async () =>
                    {
                        // The dialog needs the window's XamlRoot. Deactivation runs only if the
                        // user confirms.
                        if (await Ui.Confirm(window.Content.XamlRoot,
                                "Diesen PC abmelden?",
                                "Die Lizenz gibt den Platz dieses PCs frei und lässt sich dann auf einem anderen Gerät aktivieren. Deine Einstellungen und Daten bleiben.",
                                "Abmelden"))
                            await busy(license.DeactivateAsync);
                    });
                // Signing out is allowed only while the license is Active or NeedsCheck and no other
                // request is running.
                sign.IsEnabled = !license.IsBusy
                    && status.License is LicenseStatus.LicenseState.Active or LicenseStatus.LicenseState.NeedsCheck;
                content.Children.Add(Ui.Card(LicenseKey.Masked(key), null, sign));
            }
            else
            {
                var input = new TextBox
                {
                    PlaceholderText = "LORDAVAN-PRO-XXXXX-XXXXX-XXXXX-X",
                    Width = 300,
                    FontFamily = new FontFamily("Consolas"),
                };
                // The button and the Enter key both activate with the box's current text, using
                // the same busy path.
                var button = Ui.Button("Aktivieren",
                    () => busy(() => license.ActivateAsync(input.Text)), accent: true);
                button.IsEnabled = !license.IsBusy;
                input.KeyDown += (_, e) =>
                {
                    if (e.Key == Windows.System.VirtualKey.Enter) _ = busy(() => license.ActivateAsync(input.Text));
                };
                content.Children.Add(Ui.Card(
                    "Lizenz aktivieren",
                    "Den Schlüssel hast du nach dem Kauf per E-Mail bekommen; er steht auch im Kundenkonto. Eine Einzellizenz läuft auf 2 Geräten, eine Praxis- und Kanzlei-Lizenz auf 5, Mac und Windows gemischt.",
                    Ui.Row(input, button)));
            }

            // Licensed users get upgrade buttons for the packages missing from their payload.
            // Before sales open, only a notice is shown. Otherwise the purchase form is built.
            if (status.LicensePayload is { } licenseKey
                && status.License is LicenseStatus.LicenseState.Active or LicenseStatus.LicenseState.NeedsCheck)
            {
                var addable = LicenseStatus.PackageOrder.Where(p => !licenseKey.Pkg.ContainsKey(p)).ToList();
                // With every package already licensed, the whole Erweitern section is left out.
                if (addable.Count > 0)
                {
                    content.Children.Add(Ui.Header("Erweitern"));
                    var row = Ui.Row(addable.Select(p => (UIElement)Ui.Button(
                        PackageName(p) + " …",
                        () => busy(() => license.UpgradeAsync("package", p)))).ToArray());
                    content.Children.Add(Ui.Card("Paket hinzufügen", null, row));
                }
            }
            else if (!license.SalesOpen)
            {
                content.Children.Add(Ui.Header("RalviNor kaufen"));
                content.Children.Add(Ui.Card(
                    "Kaufen kannst du ab dem 1. Februar 2027. Bis dahin sind alle Funktionen frei, und wer RalviNor vor dem Verkaufsstart nutzt, bekommt dann den Launch-Preis.",
                    null, null));
            }
            else
            {
                content.Children.Add(Ui.Header("RalviNor kaufen"));
                // The support warning links to a system check page, choosing the English or German
                // path from L.English.
                if (state.Support.Level is SystemSupport.Level.NotSupported)
                    content.Children.Add(Ui.ProNotice(
                        L.T("Dieser PC") + ": " + L.T(state.Support.Label) + ". "
                        + string.Join(" ", state.Support.Reasons.Select(r => L.T(r))) + " "
                        + L.T("Prüfe die Systemanforderungen, bevor du kaufst."),
                        () => Links.Open(new Uri(Endpoints.Website, L.English ? "check" : "de/check")),
                        "Rechner-Check …"));

                // The picker writes straight into seats, so the choice (1 or 5) is kept for the
                // next render and the purchase.
                content.Children.Add(Ui.Card("Lizenz", null, Ui.Picker(
                    new[] { (1, "Einzellizenz (2 Geräte)"),
                            (5, "Praxis- und Kanzlei-Lizenz (5 Arbeitsplätze)") },
                    seats, v => seats = v)));
                foreach (var p in LicenseStatus.PackageOrder)
                {
                    var id = p;
                    // Each toggle starts from the packages set and updates it, so selections
                    // persist across re-renders.
                    content.Children.Add(Ui.Card("Paket " + PackageName(id), null,
                        Ui.Toggle(packages.Contains(id), on => { if (on) packages.Add(id); else packages.Remove(id); })));
                }
                // The early-code box is offered only when this PC has no early code of its own and
                // the current UTC time is before BetaBuild.EarlyPriceEnd.
                if (license.EarlyCode is null && DateTimeOffset.UtcNow < BetaBuild.EarlyPriceEnd)
                {
                    var earlyCode = new TextBox
                    {
                        Text = earlyInput,
                        PlaceholderText = "FRUEH-XXXXX-XXXXX-X",
                        Width = 260,
                        FontFamily = new FontFamily("Consolas"),
                    };
                    // Copies each edit into earlyInput; the next render rebuilds the box with that
                    // text.
                    earlyCode.TextChanged += (_, _) => earlyInput = earlyCode.Text;
                    content.Children.Add(Ui.Card(
                        "Früh-Code (optional)",
                        "Hast du RalviNor vor dem 1. Februar 2027 auf einem anderen Rechner genutzt? Gib den Code ein, der dort unter Lizenz steht, dann bekommst du den Launch-Preis.",
                        earlyCode));
                }
                // Selected packages are passed in PackageOrder order, whatever order they were
                // toggled in, together with the seat count and the raw early-code text.
                var buy = Ui.Button("Weiter zur Kasse …", () => busy(() => license.BuyAsync(
                    LicenseStatus.PackageOrder.Where(packages.Contains).ToList(), seats, earlyInput)), accent: true);
                buy.IsEnabled = !license.IsBusy;
                content.Children.Add(Ui.Card(
                    "Die Kasse öffnet sich im Browser. Wer RalviNor vor dem Verkaufsstart genutzt hat, bekommt den Launch-Preis.",
                    null, buy));
            }

            content.Children.Add(Ui.Header("Prüfung"));
            // The server label depends only on which server the manager uses.
            var server = license.Which == LicenseManager.Server.Test
                ? "Testserver (Stripe-Testmodus): license-test.product.example"
                : "license.product.example";
            // Adds the time of the next retry only when the record has one.
            var next = record.NextAttempt is { } attempt ? " Nächster Versuch: " + L.Date(attempt.LocalDateTime, "d. MMMM, HH:mm") + " Uhr." : "";
            content.Children.Add(Ui.Card(
                "Lizenzserver",
                L.T(server) + " · Version " + LicenseManager.DisplayVersion + "." + next
                + "\n" + L.T("Gesendet werden nur eine anonyme Geräte-ID (Prüfsumme), die Plattform und die App-Version."),
                status.License is null ? CheckButton() : null));
            if (license.IsSimulated)
                content.Children.Add(Ui.Paragraph(
                    "Simulierter Zustand (--license-state): nichts wird geprüft oder gespeichert.", null));
            // Without a device ID, the page only warns; activation controls are still shown above.
            if (license.Device is null)
                content.Children.Add(Ui.Paragraph(
                    "Dieser PC hat keine Geräte-ID (MachineGuid); eine Lizenz lässt sich nicht an ihn binden.", null));

            content.Children.Add(Ui.Row(
                Ui.Button("Was RalviNor überträgt", Links.OpenPrivacy),
                Ui.Button("Kundenkonto öffnen", () => Links.Open(Endpoints.CustomerAccount))));
        }

        // The label and enabled state reflect IsBusy at render time. The action returns null, so a
        // check never sets a message; new status arrives through Changed.
        Button CheckButton()
        {
            var button = Ui.Button(license.IsBusy ? "Prüft …" : "Jetzt prüfen",
                () => busy(async () => { await license.CheckNowAsync(); return null; }));
            button.IsEnabled = !license.IsBusy;
            return button;
        }

        // Renders once before subscribing, so the page has content even if Changed never fires.
        Render();
        // TryEnqueue runs Render on the page's dispatcher, whatever thread raises Changed.
        Action onChanged = () => page.DispatcherQueue.TryEnqueue(Render);
        license.Changed += onChanged;
        // Unsubscribing on Unloaded stops the manager from holding on to the page and rebuilding
        // it after it is gone.
        page.Unloaded += delegate { license.Changed -= onChanged; };
        return page;
    }

    /// <summary>
    /// The end time is exclusive, so one second is subtracted before formatting. An end at 00:00 on
    /// the 15th displays as the 14th.
    /// </summary>
    private static string LastDay(DateTimeOffset end) =>
        L.Date(end.LocalDateTime.AddSeconds(-1), "d. MMMM yyyy"); // das Ende ist nie mit enthalten

    /// <summary>
    /// Unknown package ids are returned unchanged and shown as they are.
    /// </summary>
    public static string PackageName(string package) => package switch
    {
        "coding" => "Coding",
        "medical" => "Medizin",
        "legal" => "Recht & Steuern",
        _ => package,
    };

    /// <summary>
    /// Any reason other than the two known ones gets the generic text with a contact address.
    /// </summary>
    private static string RevokedText(string reason) => reason switch
    {
        "refunded" => "Diese Lizenz wurde gesperrt, weil der Kauf erstattet wurde.",
        "disputed" => "Diese Lizenz wurde gesperrt, weil die Zahlung angefochten wurde.",
        _ => "Diese Lizenz wurde gesperrt. Bitte wende dich an hello@product.example.",
    };
}
