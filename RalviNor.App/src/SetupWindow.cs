/*
 * A five-page setup wizard that keeps a single window open at a time. Its pages are welcome,
 * microphone choice, dictation key check, local model progress and a practice page. Go is the only
 * place pages change: it runs the previous page's leave action, clamps the step, updates the
 * footer, and then builds a fresh page. Each page that starts something, such as a recorder, a
 * hook change or an event subscription, stores its undo in leave, which Go or the Closed handler
 * runs. Picker changes go straight into state.Settings with SettingsChanged, and the settings are
 * saved when the window closes.
 */
namespace RalviNor.App;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalviNor.Core.Net;

/// <summary>
/// Guides a first-time user through the few things that matter: a microphone,
/// a working dictation key, the local models, and a first practice run.
/// </summary>
internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Must match the arms of Go's switch. The last index (4) is the finish page, where Next closes
    /// the window instead of advancing.
    /// </summary>
    const int Steps = 5;
    /// <summary>
    /// The live instance. The Closed handler clears it, so the next Show builds a new window.
    /// </summary>
    static SetupWindow? open;

    /// <summary>
    /// Creates the window only when none is open; otherwise it just activates the existing one.
    /// </summary>
    public static void Show(AppState state)
    {
        if (open is null)
        {
            open = new SetupWindow(state);
            open.Closed += (_, _) => open = null;
        }
        open.Activate();
    }

    readonly AppState state;
    readonly ContentControl page;
    readonly TextBlock stepLabel;
    readonly Button back, next;
    /// <summary>
    /// Always within 0..Steps-1, because Go clamps every target.
    /// </summary>
    int step;
    Action? leave;                       // undo whatever the current page started (meter, hotkey, …)

    private SetupWindow(AppState state)
    {
        this.state = state;
        Title = L.T("Willkommen bei RalviNor");
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

        // The size is given in logical units and scaled by the window's DPI, with 96 DPI as scale
        // 1. A zero DPI falls back to 1. At 144 DPI the scale is 1.5, so the window is 930 x 900
        // pixels.
        uint dpi = Native.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
        double scale = dpi > 0 ? dpi / 96.0 : 1;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(620 * scale), (int)(600 * scale)));

        page = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        stepLabel = new TextBlock { Foreground = Ui.Secondary, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        back = new Button { Content = L.T("Zurück") };
        next = new Button { Content = L.T("Weiter"), MinWidth = 110 };
        next.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        back.Click += (_, _) => Go(step - 1);
        // On the last page Next closes the window, which fires Closed and so runs the page cleanup
        // and the settings save.
        next.Click += (_, _) => { if (step == Steps - 1) Close(); else Go(step + 1); };

        // The label takes the star column, which pushes Back and Next to the right edge.
        var footer = new Grid { ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(stepLabel);
        Grid.SetColumn(back, 1); Grid.SetColumn(next, 2);
        footer.Children.Add(back); footer.Children.Add(next);

        var root = new Grid { Padding = new Thickness(32, 28, 32, 24), RowSpacing = 16 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The page sits in a ScrollViewer, so long pages scroll while the footer row stays in
        // view.
        root.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;

        // Runs the current page's undo (stop the recorder, restore the hook, unsubscribe) and then
        // persists settings. This is the only Save in the window.
        Closed += (_, _) => { leave?.Invoke(); state.Settings.Save(); };
        // Must come after the footer controls exist, because Go writes to stepLabel, back and
        // next.
        Go(0);
    }

    private void Go(int target)
    {
        // The old undo must run before the next builder may overwrite leave. Otherwise the old
        // recorder or subscription would never be released.
        leave?.Invoke();
        leave = null;
        // Clamping keeps stray targets inside the switch. For example, Go(-1) stays on page 0 and
        // Go(7) lands on the finish page.
        step = Math.Clamp(target, 0, Steps - 1);
        stepLabel.Text = L.T($"Schritt {step + 1} von {Steps}");
        back.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The first page and the last page get their own button text; every page in between shows
        // the plain continue label.
        next.Content = L.T(step == Steps - 1 ? "Fertig" : step == 0 ? "Los geht’s" : "Weiter");
        // Every visit builds a new page, so nothing typed or shown on a page is kept when the user
        // navigates away and back.
        page.Content = step switch
        {
            0 => Welcome(),
            1 => Microphone(),
            2 => Key(),
            3 => Models(),
            _ => Done(),
        };
    }

    /// <summary>
    /// Shared header for every page: a large title and a secondary-coloured intro, both passed
    /// through L.T. Callers append or insert further children.
    /// </summary>
    private static StackPanel Page(string title, string text)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = L.T(title), FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock { Text = L.T(text), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Secondary, FontSize = 14 });
        return panel;
    }

    private UIElement Welcome()
    {
        var panel = Page("Willkommen bei RalviNor",
            "Halte " + Settings.KeyPhrase(state.Settings.Key) + ", sprich, lass los. RalviNor schreibt den " +
            "bereinigten Text dorthin, wo dein Cursor steht. Alles läuft lokal auf diesem PC.");
        // Inserted at index 1 so this subtitle sits between the title and the intro text.
        panel.Children.Insert(1, new TextBlock
        {
            Text = L.T("Diktieren in jeder App"), FontSize = 16, FontWeight = FontWeights.SemiBold,
        });
        // Shown only when a license exists and carries a beta line.
        if (state.License?.BetaLine is { } beta)
        {
            panel.Children.Add(Ui.Paragraph(beta + " Danke, dass du RalviNor ausprobierst!"));
        }
        panel.Children.Add(Ui.Paragraph("Während du die nächsten Schritte durchgehst, lädt RalviNor die lokalen Modelle."));
        return panel;
    }

    private UIElement Microphone()
    {
        var panel = Page("Dein Mikrofon", "Sprich ein paar Worte: Der Balken zeigt, ob RalviNor dich hört.");
        var meter = new ProgressBar { Minimum = 0, Maximum = 1, Height = 8, Margin = new Thickness(0, 8, 0, 0) };
        var name = Ui.Paragraph("");
        var recorder = new AudioRecorder();
        // The meter is set through the window's DispatcherQueue. The level is tripled and capped
        // at 1, so 0.2 shows as 0.6 and 0.5 shows as 1.
        recorder.Level += level => DispatcherQueue.TryEnqueue(() => meter.Value = Math.Min(1, level * 3));
        var devices = AudioDevices.Inputs();
        // The first entry maps null to the Windows default device. Picking any entry stores both
        // the id and the name, notifies, and restarts listening on the new choice.
        panel.Children.Add(Ui.Picker<string?>(
            new[] { ((string?)null, "Standard von Windows") }
                .Concat(devices.Select(d => ((string?)d.Id, d.Name))),
            state.Settings.InputDeviceId, id =>
            {
                state.Settings.InputDeviceId = id;
                // Becomes null when the id is null or no longer matches a listed device.
                state.Settings.InputDeviceName = devices.FirstOrDefault(d => d.Id == id)?.Name;
                state.SettingsChanged();
                Listen();
            }, 360));
        panel.Children.Add(meter);
        panel.Children.Add(name);
        void Listen()
        {
            // Any exception from Stop is ignored, so a restart always goes on to Start.
            try { recorder.Stop(); } catch { }
            try
            {
                // Passes the chosen id together with the fallback inputs' ids. If Start throws,
                // the error message replaces the device name in the text.
                recorder.Start(state.Settings.InputDeviceId, state.Settings.FallbackInputs.Select(d => d.Id));
                name.Text = L.T("Mikrofon: " + recorder.DeviceName);
            }
            catch (Exception error) { name.Text = L.T("Kein Mikrofon gefunden (" + error.Message + ")."); }
        }
        Listen();
        // Leaving the page or closing the window stops the recorder and disposes it.
        leave = () => { try { recorder.Stop(); } catch { } recorder.Dispose(); };
        return panel;
    }

    private UIElement Key()
    {
        var panel = Page("Deine Diktiertaste",
            "Halten zum Diktieren, zweimal tippen für Freihand. Prüfe, ob die Taste bei RalviNor ankommt.");
        var result = Ui.Paragraph("");
        // Every DictationKey value is offered in the picker.
        var keys = System.Enum.GetValues<DictationKey>();
        panel.Children.Add(Ui.Picker(keys.Select(k => (k, Settings.KeyLabel(k))), state.Settings.Key, key =>
        {
            state.Settings.Key = key;
            state.SettingsChanged();
            // Choosing another key resets the result line to the prompt for the new key.
            Prompt();
        }, 260));
        panel.Children.Add(result);
        void Prompt()
        {
            result.Text = L.T($"Drücke jetzt kurz {Settings.KeyPhrase(state.Settings.Key)} …");
            result.Foreground = Ui.Secondary;
        }
        // Without a hook, the page still shows the picker and the prompt but can never report a
        // press.
        var hook = state.Keys;
        if (hook is not null)
        {
            // Enabled is switched off while this page is shown, and leave sets it back to true and
            // detaches the handler.
            hook.Enabled = false;
            void Pressed(uint vk)
            {
                // Compares against the key selected at press time, so a key just changed in the
                // picker is the one that counts. Other keys are ignored.
                if (vk != Settings.VirtualKey(state.Settings.Key)) return;
                result.Text = L.T($"✓ {Settings.KeyLabel(state.Settings.Key)} erkannt, die Taste funktioniert.");
                result.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x30, 0xd1, 0x58));
            }
            hook.KeyPressed += Pressed;
            leave = () => { hook.KeyPressed -= Pressed; hook.Enabled = true; };
        }
        Prompt();
        return panel;
    }

    private UIElement Models()
    {
        var panel = Page("Lokale Modelle", "Spracherkennung und KI-Überarbeitung laufen auf diesem PC. RalviNor lädt sie einmal von models.example; danach braucht das Diktieren kein Internet.");
        var list = new StackPanel { Spacing = 10 };
        panel.Children.Add(list);
        panel.Children.Add(Ui.Paragraph($"Für diesen PC gewählt: {Settings.ModelLabel(state.EffectiveModel)} ({state.Tier.Reason})."));
        // Stays hidden until Render finds a failed item.
        var retry = Ui.Button("Erneut versuchen", () => state.RetryModelsAsync());
        retry.Visibility = Visibility.Collapsed;
        panel.Children.Add(retry);

        var rows = new List<(ModelSpec Spec, ProgressBar Bar, TextBlock Label)>();
        void Render()
        {
            // Rebuild only when the set of models changes; otherwise just refresh labels and bars.
            var specs = new List<ModelSpec> { ModelCatalog.Parakeet, ModelCatalog.SileroVad };
            // The list order is fixed: speech model, then VAD, then the polish model, but only if
            // SpecFor returns one for the effective model.
            var polish = ModelSetup.SpecFor(state.EffectiveModel);
            if (polish is not null) specs.Add(polish);
            // Compares ids in order, so a changed polish model (or none) rebuilds every row.
            if (!rows.Select(r => r.Spec.Id).SequenceEqual(specs.Select(s => s.Id)))
            {
                list.Children.Clear();
                rows.Clear();
                foreach (var spec in specs)
                {
                    var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
                    var label = new TextBlock { FontSize = 12, Foreground = Ui.Secondary, TextWrapping = TextWrapping.Wrap };
                    var row = new StackPanel { Spacing = 4 };
                    row.Children.Add(new TextBlock { Text = spec.Label, FontWeight = FontWeights.SemiBold });
                    row.Children.Add(bar);
                    row.Children.Add(label);
                    list.Children.Add(row);
                    rows.Add((spec, bar, label));
                }
            }
            foreach (var (spec, bar, label) in rows)
            {
                var item = state.Models.Get(spec);
                bool ready = state.Models.IsPresent(spec);
                // If a download has received all bytes (Total 100, Done 100), the model is being
                // checked. A known total shows percent and size; an unknown total shows preparing.
                // A failure shows the error. With no active status, presence on disk decides
                // between ready and waiting.
                string text = item?.Status switch
                {
                    ModelSetup.Status.Downloading when item.Total > 0 && item.Done >= item.Total => "wird geprüft …",
                    ModelSetup.Status.Downloading when item.Total > 0 => $"{item.Percent} % · {ModelSetup.Size(item)}",
                    ModelSetup.Status.Downloading => "wird vorbereitet …",
                    ModelSetup.Status.Failed => "fehlgeschlagen: " + item.Error,
                    _ when ready => "✓ bereit",
                    _ => "wartet",
                };
                // An unknown total (0) while downloading makes the bar indeterminate.
                var indeterminate = item?.Status == ModelSetup.Status.Downloading && item.Total == 0;
                // Properties are written only when they differ, so frequent Changed events leave
                // unchanged values alone.
                if (bar.IsIndeterminate != indeterminate) bar.IsIndeterminate = indeterminate;
                // A present model always shows 100. A missing item counts as 0.
                double percent = ready ? 100 : item?.Percent ?? 0;
                if (bar.Value != percent) bar.Value = percent;
                bool failed = item?.Status == ModelSetup.Status.Failed;
                if (bar.ShowError != failed) bar.ShowError = failed;
                string shown = L.T(text);
                if (label.Text != shown) label.Text = shown;
            }
            // Checks every item in state.Models, not only the rows listed here.
            retry.Visibility = state.Models.Items.Any(i => i.Status == ModelSetup.Status.Failed) ? Visibility.Visible : Visibility.Collapsed;
        }
        // Changed is handled by queuing Render on the dispatcher. The subscription lives until
        // leave removes it.
        void Update() => DispatcherQueue.TryEnqueue(Render);
        state.Models.Changed += Update;
        leave = () => state.Models.Changed -= Update;
        Render();
        return panel;
    }

    private UIElement Done()
    {
        var panel = Page("Fast geschafft",
            "Probier es aus: Klicke in das Feld, halte " + Settings.KeyPhrase(state.Settings.Key) +
            " und sprich einen Satz. Zweimal kurz tippen startet Freihand, ein weiteres Tippen beendet es.");
        var practice = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, PlaceholderText = L.T("Hier erscheint dein Diktat …") };
        panel.Children.Add(practice);
        // Focus is requested on Loaded, once the box is in the visual tree.
        practice.Loaded += (_, _) => practice.Focus(FocusState.Programmatic);

        var loading = Ui.Paragraph("Die Spracherkennung lädt noch; das Diktieren geht, sobald sie bereit ist.");
        panel.Children.Add(loading);

        // Starts from Autostart.IsOn rather than the stored setting. Each toggle writes the
        // setting, applies it and notifies.
        var autostart = new ToggleSwitch { IsOn = Autostart.IsOn, OnContent = L.T("Ein"), OffContent = L.T("Aus") };
        autostart.Toggled += (_, _) => { state.Settings.StartWithWindows = autostart.IsOn; Autostart.Apply(autostart.IsOn); state.SettingsChanged(); };
        panel.Children.Add(Ui.Line("RalviNor bei der Anmeldung öffnen", "Damit die Diktiertaste nach jedem Neustart sofort funktioniert. Ändern kannst du das unter Einstellungen › Allgemein.", autostart));

        // A short guided run-through as the graduation from setup, offered only
        // where the practice window can open.
        Button? practiceButton = null;
        // Closing first runs this page's undo and saves settings, and only then opens the tour.
        if (HelpWindow.Available(state))
        {
            practiceButton = Ui.Button("Geführte Übung starten (ca. 3 Minuten)", () =>
            {
                Close();
                HelpWindow.Show(state, "tour");
            });
            panel.Children.Add(Ui.Line("Übung", "Fünf kurze Schritte: diktieren, korrigieren, Liste, Freihand, Befehl. Alles findest du später unter Hilfe.", practiceButton));
        }

        // The loading note is hidden, and the practice button enabled, only while the app phase is
        // Ready. It runs once now and again on every StatusChanged until leave unsubscribes it.
        void Readiness()
        {
            bool ready = state.State == AppState.Phase.Ready;
            loading.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            if (practiceButton is not null) practiceButton.IsEnabled = ready;
        }
        Readiness();
        state.StatusChanged += Readiness;
        leave = () => state.StatusChanged -= Readiness;
        return panel;
    }
}
