/*
 * Builds the settings pages (general, keyboard, insert, audio, AI) as WinUI element trees from
 * AppState.Settings, using the Ui helpers for cards, pickers and toggles. Each control's callback
 * writes its value straight into the shared Settings object and then calls state.SettingsChanged.
 * Where other controls on a page depend on that value, the callback also calls window.Refresh, so
 * texts and pickers that were computed when the page was built show the new value. The key test
 * and the shortcut recorder share one pattern: disable the key hook, subscribe to one of its
 * events, and start a one-shot 10-second dispatcher timer. Whichever comes first, the key event or
 * the timer tick, calls a local Finish that unsubscribes, re-enables the hook and stops the timer.
 */
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NAudio.CoreAudioApi;
using RalviNor.Cleanup;
using RalviNor.Core;
using RalviNor.Core.Hardware;
using RalviNor.Core.License;
using RalviNor.Core.Net;
using RalviNor.Speech;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace RalviNor.App;

// Die einzelnen Bereiche der Einstellungen; jede Änderung geht an den AppState.
internal static class SettingsPages
{
    /// <summary>
    /// The general page; its help paragraphs are computed from the key settings when the page is
    /// built, so they show whatever Key, HandsFreeKey, TapStartsHandsFree and CommandKey hold at
    /// that moment.
    /// </summary>
    public static UIElement General(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, stack) = Ui.Page("Allgemein");

        stack.Children.Add(Ui.Card("RalviNor bei der Anmeldung öffnen",
            "Startet RalviNor nach dem Anmelden bei Windows im Infobereich.", Ui.Toggle(s.StartWithWindows,
            on => { s.StartWithWindows = on; state.SettingsChanged(); })));

        stack.Children.Add(Ui.Card("Sprache der App",
            "Automatisch folgt der Anzeigesprache von Windows: Deutsch, sonst Englisch. Die Diktiersprache stellst du unter KI ein.",
            Ui.Picker<string>(
            [
                ("auto", "Automatisch"),
                ("de", "Deutsch"),
                ("en", "English"),
            ], s.AppLanguage, value =>
            {
                // The value is passed to L.Apply before saving, and window.Refresh runs last,
                // after the new value is already stored.
                s.AppLanguage = value; L.Apply(value); state.SettingsChanged(); window.Refresh();
            }, 180)));

        stack.Children.Add(Ui.Header("So diktierst du"));
        stack.Children.Add(Ui.Block(null,
            Ui.Paragraph("Halten: " + Settings.KeyPhrase(s.Key)
                + " gedrückt halten, sprechen, loslassen. Der Text kommt in das Fenster im Vordergrund.", null),
            Ui.Paragraph(s.TapStartsHandsFree && !s.HandsFreeKey.HasValue
                ? "Freihand: Diktiertaste einmal kurz tippen, sprechen, einmal tippen zum Beenden."
                : "Freihand: Diktiertaste zweimal kurz tippen, sprechen, einmal tippen zum Beenden.", null),
            Ui.Paragraph("Befehl: Text markieren, " + CommandGesture(s)
                + " halten und eine Anweisung sprechen („mach das förmlicher“, „übersetze ins Englische“).", null),
            Ui.Paragraph("Esc bricht eine Aufnahme ab. Im Freihandmodus pausiert Esc: Die Diktiertaste macht weiter, "
                + "Esc noch einmal verwirft. Diktiertaste zusammen mit einer anderen Taste ist ein normales Tastenkürzel.", null),
            Ui.Row(Ui.Button(HelpWindow.Available(state) ? "Ganze Anleitung" : "Ganze Anleitung online",
                () => HelpWindow.ShowOrOnline(state), false))));
        return scroll;
    }

    /// <summary>
    /// A set command key is shown by its own label; otherwise the default gesture is left Ctrl plus
    /// the dictation key, except when the dictation key is RightCtrl, where it is Shift plus right
    /// Ctrl. Example: Key = RightCtrl, CommandKey = null gives "Umschalt + rechte Strg-Taste"; Key
    /// = F8 gives "linke Strg-Taste + " followed by F8's label.
    /// </summary>
    private static string CommandGesture(Settings s) => s.CommandKey is { } key
        ? Settings.KeyLabel(key)
        : s.Key != DictationKey.RightCtrl
            ? "linke Strg-Taste + " + Settings.KeyLabel(s.Key)
            : "Umschalt + rechte Strg-Taste";

    /// <summary>
    /// The keyboard page: dictation key, per-mode keys, recorded shortcuts and a live key test.
    /// </summary>
    public static UIElement Keyboard(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, stack) = Ui.Page("Tastatur");
        // Every DictationKey value is offered in all three key pickers; the mode pickers put a
        // null entry first, which stands for the default gesture.
        var keys = System.Enum.GetValues<DictationKey>();

        stack.Children.Add(Ui.Card("Diktiertaste",
            "Halten zum Diktieren, zweimal tippen für Freihand. Die rechte "
            + "Alt-Taste fehlt, weil sie auf deutschen Tastaturen AltGr ist (@, €).",
            Ui.Picker(keys.Select(k => (k, Settings.KeyLabel(k))), s.Key, key =>
            {
                s.Key = key;
                // Keeps the three keys distinct: if the new dictation key was already the
                // hands-free or command key, that mode falls back to its default gesture (null).
                if (s.HandsFreeKey == key) s.HandsFreeKey = null;
                if (s.CommandKey == key) s.CommandKey = null;
                state.SettingsChanged();
                // The mode pickers below show the cleared keys and the default gestures of the new key.
                window.Refresh();
            }, 260)));

        stack.Children.Add(Ui.Header("Tasten je Modus"));
        // Without the CustomHotkeys entitlement the mode pickers stay visible but are disabled, so
        // stored keys are shown and cannot be changed here.
        var customKeys = state.Entitlements.IsEnabled(FeatureId.CustomHotkeys);
        if (!customKeys)
            stack.Children.Add(Ui.Paragraph("Eigene Tasten für Freihand und Befehlsmodus gibt es mit Pro. "
                + "Ohne Pro gelten zweimal tippen und Umschalt bzw. linke Strg mit der Diktiertaste.", null));

        // Local helper that applies the entitlement check to a picker and returns the same
        // instance, so it can wrap the picker inline.
        ComboBox Locked(ComboBox picker)
        {
            picker.IsEnabled = customKeys;
            return picker;
        }

        stack.Children.Add(Ui.Card("Freihand", "Eine eigene Taste: einmal tippen startet, noch einmal tippen beendet.",
            Locked(Ui.Picker(new (DictationKey?, string)[] { (null, "Diktiertaste zweimal tippen") }
                .Concat(keys.Select(k => ((DictationKey?)k, Settings.KeyLabel(k)))), s.HandsFreeKey, key =>
            {
                // Choosing the dictation key as the hands-free key stores null instead. A new
                // hands-free key that equals the command key clears the command key. Example: Key
                // = F8, CommandKey = F9, pick F9 here → HandsFreeKey = F9, CommandKey = null.
                s.HandsFreeKey = key == s.Key ? null : key;
                if (s.HandsFreeKey != null && s.CommandKey == s.HandsFreeKey) s.CommandKey = null;
                state.SettingsChanged();
            }, 260))));

        // Freihand mit einem kurzen Tipp, ohne zweiten Tipp. Nur dort wichtig,
        // wo es keine eigene Freihand-Taste gibt.
        stack.Children.Add(Ui.Card("Einmal tippen startet Freihand",
            "Ein kurzer Tipp auf die Diktiertaste startet Freihand, ohne zweiten Tipp. Halten bleibt Diktieren. "
            + "Gilt, solange keine eigene Freihand-Taste gewählt ist.",
            Ui.Toggle(s.TapStartsHandsFree, on =>
            {
                s.TapStartsHandsFree = on;
                state.SettingsChanged();
            })));

        stack.Children.Add(Ui.Card("Befehlsmodus", "Halten, während du die Anweisung sprichst; wirkt auf den markierten Text.",
            Locked(Ui.Picker(new (DictationKey?, string)[]
                {
                    (null, s.Key == DictationKey.RightCtrl
                        ? "Umschalt + Diktiertaste"
                        : "Linke Strg + Diktiertaste"),
                }.Concat(keys.Select(k => ((DictationKey?)k, Settings.KeyLabel(k)))), s.CommandKey, key =>
            {
                // A command key equal to the dictation key or the hands-free key is stored as
                // null, that is, the default gesture.
                s.CommandKey = key == s.Key || key == s.HandsFreeKey ? null : key;
                state.SettingsChanged();
            }, 260))));

        stack.Children.Add(Ui.Header("Kurzbefehle"));
        stack.Children.Add(Ui.Paragraph("Klicke in ein Feld und drücke die Kombination, mit Strg, Alt oder Win oder eine F-Taste. "
            + "Die Rücktaste entfernt sie, Esc bricht ab. Alt heißt die linke Alt-Taste; AltGr zählt nicht.",
            new Thickness(2, 0, 0, 4)));
        // One recorder button per ShortcutRows entry, in the order of that array.
        foreach (var (action, title, detail) in ShortcutRows)
            stack.Children.Add(Ui.Card(title, detail, ShortcutRecorder(state, action)));

        // Prüft, ob die gewählte Diktiertaste wirklich ankommt.
        stack.Children.Add(Ui.Header("Tastenprüfung"));
        TextBlock result = Ui.Paragraph("Prüft, ob Windows die Diktiertaste an RalviNor meldet.", null);
        // Declared first and assigned afterwards so the click handler can refer to the button
        // itself and change its caption in Finish.
        Button test = null!;
        test = Ui.Button("Taste testen", () =>
        {
            // With no key hook available the click does nothing, and the caption stays unchanged.
            var hook = state.Keys;
            if (hook == null) return;
            // The settings value is converted once to the virtual-key code that the hook reports;
            // every KeyPressed value is compared against it.
            var wanted = Settings.VirtualKey(s.Key);
            hook.Enabled = false;    // eigene Taste nicht als Diktat melden
            result.Text = L.T("Drück jetzt " + Settings.KeyPhrase(s.Key) + " …");

            // Bounds the wait: if the expected key never arrives, the tick ends the test with the
            // failure text.
            var timer = DispatcherQueueTimerFor(System.TimeSpan.FromSeconds(10));
            // The single exit for both outcomes. Unsubscribing, re-enabling the hook and stopping
            // the timer here means a late tick cannot overwrite a success message, and a late key
            // cannot overwrite the timeout message.
            void Finish(string message)
            {
                hook.KeyPressed -= OnKeyPressed;
                hook.Enabled = true;
                timer.Stop();
                result.Text = message;
                test.Content = L.T("Erneut testen");
            }
            void OnKeyPressed(uint vk)
            {
                // Any other key is ignored and the wait goes on until the wanted code or the
                // timeout arrives.
                if (vk == wanted)
                    Finish(Settings.KeyLabel(s.Key) + " erkannt, die Taste funktioniert.");
            }
            hook.KeyPressed += OnKeyPressed;
            // Keine Rückmeldung heißt: Windows liefert diesen Code nicht.
            timer.Tick += (_, _) => Finish("Nichts erkannt. Bei externen Tastaturen liefert manche rechte Strg-Taste "
                + "einen anderen Code; dann eine andere Diktiertaste wählen.");
            timer.Start();
        }, false);
        stack.Children.Add(Ui.Block(null, result, test));

        return scroll;
    }

    // Ein Knopf, der die nächste gedrückte Kombination als Kurzbefehl aufnimmt.
    // Esc bricht ab, Rück- oder Entf-Taste entfernt die Belegung.
    private static Button ShortcutRecorder(AppState state, ShortcutAction action)
    {
        var s = state.Settings;
        var button = new Button { MinWidth = 180 };

        void Refresh()
        {
            button.Content = s.Shortcuts.GetValueOrDefault(action)?.Label ?? L.T("Nicht belegt");
        }
        Refresh();

        button.Click += (_, _) =>
        {
            var hook = state.Keys;
            if (hook == null) return;
            // As in the key test, the hook is disabled while waiting and is turned back on only in
            // Finish.
            button.Content = L.T("Kombination drücken …");
            hook.Enabled = false;

            // One-shot 10-second timeout; on the tick, Finish restores the caption without
            // changing the binding.
            var timer = DispatcherQueueTimerFor(System.TimeSpan.FromSeconds(10));
            void Finish()
            {
                hook.ComboPressed -= OnCombo;
                hook.Enabled = true;
                timer.Stop();
                Refresh();
            }
            void OnCombo(KeyCombo combo)
            {
                // A copy of the combo with every modifier cleared; record equality between it and
                // the original is true only when no modifier was held.
                var bare = combo with { Ctrl = false, Alt = false, Shift = false, Win = false };
                // Esc alone cancels and keeps the old binding; Esc with a modifier falls through
                // to the IsAllowed check like any other combo.
                if (bare == combo && combo.Key == 0x1B) { Finish(); return; }   // Esc
                // Backspace or Delete alone clears this action's binding and saves.
                if (bare == combo && (combo.Key == 0x08 || combo.Key == 0x2E))  // Rück/Entf
                {
                    s.Shortcuts.Remove(action);
                    state.SettingsChanged();
                    Finish();
                    return;
                }
                // A combination that is not allowed keeps the recorder listening: the hook stays
                // disabled and the timer keeps running, so the timeout can still end it.
                if (!combo.IsAllowed)
                {
                    button.Content = L.T("Mit Strg, Alt oder Win …");
                    return;
                }

                // Doppelbelegung lösen statt blockieren: die gewählte Kombination
                // gewinnt, sonst ließe sich eine belegte Taste nie wiedergeben.
                foreach (var other in s.Shortcuts.Where(p => p.Value == combo && p.Key != action)
                    .Select(p => p.Key).ToList())
                    s.Shortcuts.Remove(other);
                s.Shortcuts[action] = combo;
                state.SettingsChanged();
                Finish();
            }
            hook.ComboPressed += OnCombo;
            // Kein Tastendruck: den Knopf wieder freigeben.
            timer.Tick += (_, _) => Finish();
            timer.Start();
        };

        return button;
    }

    // Einmaliger Timer auf dem aktuellen Thread.
    private static DispatcherQueueTimer DispatcherQueueTimerFor(System.TimeSpan interval)
    {
        // Uses the calling thread's dispatcher queue, so this must run on the UI thread; ticks are
        // raised on that queue, which lets the handlers update controls directly.
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = interval;
        // Not repeating: each timer fires at most once, and Finish stops it early when a key
        // arrives first.
        timer.IsRepeating = false;
        return timer;
    }

    /// <summary>
    /// The insert page: clipboard behaviour after pasting and learning from corrections.
    /// </summary>
    public static UIElement Insert(AppState state)
    {
        var s = state.Settings;
        var (scroll, stack) = Ui.Page("Einfügen",
            "Der Text kommt über die Zwischenablage und Strg+V in das Fenster im Vordergrund, ohne Eintrag im "
            + "Zwischenablage-Verlauf. In Remote Desktop und Citrix wird er getippt (Pakete).");

        stack.Children.Add(Ui.Card("Zwischenablage nach dem Einfügen wiederherstellen",
            "Danach liegt wieder der vorherige Text in der Zwischenablage (Bilder in der Zwischenablage noch nicht).",
            Ui.Toggle(s.RestoreClipboard, on => { s.RestoreClipboard = on; state.SettingsChanged(); })));
        stack.Children.Add(Ui.Card("Ohne Textfeld den Text in der Zwischenablage lassen",
            "Auf dem Desktop oder der Taskleiste wird nichts eingefügt; der Text liegt dann in der Zwischenablage.",
            Ui.Toggle(s.ClipboardWithoutTextField, on => { s.ClipboardWithoutTextField = on; state.SettingsChanged(); })));

        stack.Children.Add(Ui.Header("Nach dem Einfügen"));
        // The code-editor toggle is created before the main toggle so the AutoLearn handler can
        // enable or disable it directly, without a refresh. Its own value is kept while it is
        // disabled.
        var inCode = Ui.Toggle(s.AutoLearnInCode, on => { s.AutoLearnInCode = on; state.SettingsChanged(); });
        inCode.IsEnabled = s.AutoLearn;
        stack.Children.Add(Ui.Card("Aus meinen Korrekturen lernen",
            "Korrigierst du direkt nach dem Einfügen ein Wort, schlägt RalviNor es fürs Wörterbuch vor. Gelesen wird nur "
            + "das Textfeld, in das RalviNor gerade geschrieben hat, nie ein Passwortfeld, und ohne Rückfrage wird nichts übernommen.",
            Ui.Toggle(s.AutoLearn, on =>
            {
                s.AutoLearn = on;
                inCode.IsEnabled = on;
                state.SettingsChanged();
            })));
        stack.Children.Add(Ui.Card("Auch in Code-Editoren und Terminals", null, inCode));

        return scroll;
    }

    /// <summary>
    /// Returns the same toggle disabled, keeping its value visible but unchangeable; it is used
    /// where a setting has no effect.
    /// </summary>
    private static ToggleSwitch Disable(ToggleSwitch toggle)
    {
        toggle.IsEnabled = false;
        return toggle;
    }

    /// <summary>
    /// The audio page: input device with ordered fallbacks, output device, ducking, background
    /// voices and sounds.
    /// </summary>
    public static UIElement Audio(AppState state, MainWindow window)
    {
        var s = state.Settings;
        var (scroll, stack) = Ui.Page("Audio");

        var inputs = AudioDevices.Inputs();
        // Shown inside the system-default entry; "keins" appears when no default device name is
        // returned.
        var systemInput = AudioDevices.DefaultName(DataFlow.Capture) ?? "keins";
        var inputChoices = new List<(string? Id, string Label)>
        {
            (null, "Systemstandard (" + systemInput + ")"),
        };
        inputChoices.AddRange(inputs.Select(d => ((string?)d.Id, d.Name)));
        // A saved device that is not currently connected is added with its stored name and a
        // "(nicht verbunden)" suffix, so the picker still shows the selection instead of losing
        // it.
        if (s.InputDeviceId != null && inputs.All(d => d.Id != s.InputDeviceId))
            inputChoices.Add((s.InputDeviceId, s.InputDeviceName + " (nicht verbunden)"));

        stack.Children.Add(Ui.Card("Mikrofon",
            inputs.Count == 0 ? "Kein Mikrofon gefunden." : null,
            Ui.Picker(inputChoices, s.InputDeviceId, id =>
            {
                s.InputDeviceId = id;
                // The name is stored together with the id so a disconnected device can still be
                // labelled later. Choosing the system default (null), or an id not found in the
                // list, keeps the previous name.
                s.InputDeviceName = inputs.FirstOrDefault(d => d.Id == id)?.Name ?? s.InputDeviceName;
                state.SettingsChanged();
                window.Refresh();   // die Ersatzliste darunter richtet sich danach
            }, 320)));

        // Der gewählte Eingang kann fehlen, dann weicht RalviNor der Reihe
        // nach auf die hier eingetragenen Eingänge und zuletzt auf den
        // Systemstandard aus.
        if (s.InputDeviceId != null)
        {
            var panel = new StackPanel { Spacing = 6 };
            // The fallback list is shown only when a specific input is chosen; with the system
            // default there is nothing to fall back from.
            for (var i = 0; i < s.FallbackInputs.Count; i++)
            {
                // The index is copied into a loop-local variable so each row's buttons act on
                // their own row.
                var index = i;
                var device = s.FallbackInputs[index];
                var connected = inputs.Any(d => d.Id == device.Id);
                panel.Children.Add(Ui.Row(
                    new TextBlock
                    {
                        Text = $"{index + 1}. {device.Name}{(connected ? "" : " " + L.T("(nicht verbunden)"))}",
                        VerticalAlignment = VerticalAlignment.Center, MinWidth = 280,
                    },
                    Ui.Button("↑", () =>
                    {
                        // The first row cannot move up; the tuple assignment swaps the two entries
                        // in place.
                        if (index == 0) return;
                        (s.FallbackInputs[index - 1], s.FallbackInputs[index]) =
                            (s.FallbackInputs[index], s.FallbackInputs[index - 1]);
                        state.SettingsChanged(); window.Refresh();
                    }, false),
                    Ui.Button("↓", () =>
                    {
                        // The last row cannot move down.
                        if (index == s.FallbackInputs.Count - 1) return;
                        (s.FallbackInputs[index + 1], s.FallbackInputs[index]) =
                            (s.FallbackInputs[index], s.FallbackInputs[index + 1]);
                        state.SettingsChanged(); window.Refresh();
                    }, false),
                    Ui.Button("Entfernen", () =>
                    {
                        // After removal, the captured indices of the rows below no longer match
                        // the list, so the refresh is needed before any further click.
                        s.FallbackInputs.RemoveAt(index);
                        state.SettingsChanged(); window.Refresh();
                    }, false)));
            }

            var add = new DropDownButton { Content = L.T("Hinzufügen") };
            var menu = new MenuFlyout();
            // Noch nicht eingetragene Eingänge.
            foreach (var device in inputs.Where(d => d.Id != s.InputDeviceId
                && s.FallbackInputs.All(f => f.Id != d.Id)))
            {
                var item = new MenuFlyoutItem { Text = device.Name };
                item.Click += (_, _) =>
                {
                    s.FallbackInputs.Add(new PreferredDevice(device.Id, device.Name));
                    state.SettingsChanged(); window.Refresh();
                };
                menu.Items.Add(item);
            }
            add.Flyout = menu;
            // The button is disabled when every connected device is already the primary input or a
            // fallback.
            add.IsEnabled = menu.Items.Count > 0;
            panel.Children.Add(add);

            stack.Children.Add(Ui.Block("Wenn es nicht verbunden ist, versuchen", panel,
                Ui.Paragraph("Danach nimmt RalviNor den Systemstandard.", null)));
        }

        // Unlike the input picker, a saved output that is not connected gets no extra entry.
        var outputs = AudioDevices.Outputs();
        var systemOutput = AudioDevices.DefaultName(DataFlow.Render) ?? "keins";
        var outputChoices = new List<(string? Id, string Label)>
        {
            (null, "Systemstandard (" + systemOutput + ")"),
        };
        outputChoices.AddRange(outputs.Select(d => ((string?)d.Id, d.Name)));

        stack.Children.Add(Ui.Card("Tonausgabe", "Nur für die Töne von RalviNor.",
            Ui.Picker(outputChoices, s.OutputDeviceId,
                id => { s.OutputDeviceId = id; state.SettingsChanged(); }, 320)));
        stack.Children.Add(Ui.Paragraph("Tipp: Bluetooth-Kopfhörer schalten beim Aufnehmen oft in einen schlechteren Modus. "
            + "Das eingebaute Mikrofon klingt dann meist besser.", new Thickness(2, 4, 0, 4)));

        stack.Children.Add(Ui.Card("Andere Wiedergabe während der Aufnahme leiser stellen",
            "Musik und Videos laufen dann mit 20 % weiter und werden danach zurückgestellt.",
            Ui.Toggle(s.LowerAudioWhileRecording, on => { s.LowerAudioWhileRecording = on; state.SettingsChanged(); })));

        stack.Children.Add(Ui.Card("Leise Stimmen im Hintergrund ignorieren",
            "Sprache, die viel leiser ist als deine eigene Stimme, etwa von jemandem ein paar Meter entfernt, wird vor der "
            + "Erkennung ausgeblendet. Stimmen, die gleichzeitig mit dir sprechen, lassen sich nicht trennen.",
            Ui.Toggle(s.IgnoreBackgroundVoices, on => { s.IgnoreBackgroundVoices = on; state.SettingsChanged(); })));

        stack.Children.Add(Ui.Card("Töne bei Start und Ende der Aufnahme",
            null,
            Ui.Toggle(s.PlaySounds, on => { s.PlaySounds = on; state.SettingsChanged(); })));
        // Changing the start sound saves it and plays it at once as a preview; the ▶ button
        // replays the sound currently stored.
        var sound = Ui.Picker(Enum.GetValues<StartSound>().Select(v => (v, SoundEffects.Label(v))),
            s.StartSound, value =>
            {
                s.StartSound = value; state.SettingsChanged();
                SoundEffects.PlayStart(s, value);
            }, 180);
        stack.Children.Add(Ui.Card("Startton", null,
            Ui.Row(sound, Ui.Button("▶", () => SoundEffects.PlayStart(s, s.StartSound), false))));
        return scroll;
    }

    /// <summary>Die Sprachen, die Diktat und Ausgabe zur Wahl stellen.</summary>
    private static readonly (string Code, string Label)[] Languages =
    [
        ("de", "Deutsch"), ("en", "Englisch"), ("fr", "Französisch"), ("es", "Spanisch"),
        ("it", "Italienisch"), ("nl", "Niederländisch"),
    ];

    /// <summary>
    /// The AI page: model and status, acceleration, battery boost, dictation language and
    /// per-category style options.
    /// </summary>
    public static UIElement Ai(AppState state)
    {
        var s = state.Settings;
        var (scroll, stack) = Ui.Page("KI",
            "Die KI-Überarbeitung läuft auf diesem PC: Sie setzt Satzzeichen, korrigiert Verhörer und schreibt im Stil "
            + "des Bereichs, in den du diktierst. Nichts davon verlässt den Rechner.");

        var model = new StackPanel { Spacing = 8 };
        // The hint is taken from state.EffectiveModel, not from the chosen s.Model.
        model.Children.Add(Ui.Line("Modell", ModelHint(state.EffectiveModel),
            Ui.Picker(new[] { CleanupModel.Auto, CleanupModel.Lektor, CleanupModel.LektorKompakt, CleanupModel.Off }
                .Select(m => (m, Settings.ModelLabel(m))), s.Model, value =>
            {
                s.Model = value;
                // On these pages, the model change is the only call that passes true to
                // SettingsChanged.
                state.SettingsChanged(true);
            }, 300)));
        // The status comes from the state and is rebuilt with the page when it changes; a failed
        // download or load can be retried from here.
        bool failed = state.ModelStatus.StartsWith("Download fehlgeschlagen") || state.ModelStatus.StartsWith("konnte")
            || state.ModelStatus.StartsWith("Modell fehlt");
        model.Children.Add(Ui.Line("Status: " + L.T(state.ModelStatus),
            state.LoadedDevice is { } device ? "Läuft auf: " + device : null,
            failed ? Ui.Button("Erneut versuchen", () => state.RetryModelsAsync(), false) : null));
        stack.Children.Add(Ui.Box(model));

        stack.Children.Add(AccelerationCard(state));

        stack.Children.Add(Ui.Card("Im Akkubetrieb auf beste Leistung schalten",
            "Während Aufnahme und Überarbeitung stellt RalviNor den Energiemodus kurz auf „Beste Leistung“ und danach zurück. "
            + "Nicht im Energiesparmodus.",
            Ui.Toggle(s.BoostOnBattery, on => { s.BoostOnBattery = on; state.SettingsChanged(); })));

        stack.Children.Add(Ui.Card("Diktiersprache",
            "Automatisch erkennt die Sprache jedes Diktats. Eine feste Sprache hilft, wenn kurze Diktate falsch erkannt werden.",
            Ui.Picker(new[] { ("auto", "Automatisch") }.Concat(Languages), s.Language, value =>
            {
                s.Language = value;
                state.SettingsChanged();
            }, 220)));

        // The layout only acts in categories that have one, as Options applies it.
        var email = Ui.Toggle(s.EmailLayout, on => { s.EmailLayout = on; state.SettingsChanged(); });
        stack.Children.Add(Ui.Card("E-Mails gliedern",
            "In E-Mail-Programmen Anrede, Absätze und Grußformel auf eigene Zeilen setzen.",
            state.Catalog.VisibleCategoryKeys(state.PackagesOn).Any(state.Catalog.HasLayout) ? email : Disable(email)));

        stack.Children.Add(Ui.Header("Stil je Bereich"));
        bool customStyle = state.Entitlements.IsEnabled(FeatureId.CustomStyleInstructions);
        bool translate = state.Entitlements.IsEnabled(FeatureId.OutputLanguage);
        if (!customStyle || !translate)
            stack.Children.Add(Ui.Paragraph("Eigener Stil und Ausgabesprache je Bereich gibt es mit Pro.", null));

        var catalog = state.Catalog;
        // One block per visible category; every local below belongs to that category's iteration.
        foreach (var category in catalog.VisibleCategoryKeys(state.PackagesOn))
        {
            // A missing entry starts from an empty CategoryOptions. The local is reassigned in
            // Change, and every handler builds its update with options with {...}, so edits made
            // one after another through different controls build on each other. Example: set the
            // output language to "en", then the format to Plain → the second change still carries
            // "en".
            var options = s.CategoryOptions.GetValueOrDefault(category) ?? new CategoryOptions();
            void Change(CategoryOptions changed)
            {
                // An entry with nothing set is removed, so the category follows its defaults again.
                if (changed == new CategoryOptions()) s.CategoryOptions.Remove(category);
                else s.CategoryOptions[category] = changed;
                options = changed;
                state.SettingsChanged();
            }

            var levels = Enum.GetValues<StyleLevel>()
                .Select(level => (level, catalog.LevelLabel(level, category, L.Language))).ToList();
            // The style level is stored in s.StyleLevels under level.Key(), not through Change, so
            // it is not part of CategoryOptions and does not affect its removal.
            var style = Ui.Segmented(levels, s.LevelFor(catalog, category), level =>
            {
                s.StyleLevels[category] = level.Key();
                state.SettingsChanged();
            });

            var output = Ui.Picker(new (string?, string)[] { (null, "Wie gesprochen") }
                .Concat(Languages.Select(l => ((string?)l.Code, l.Label))), options.OutputLanguage,
                value => Change(options with { OutputLanguage = value }), 200);
            // Without the OutputLanguage entitlement the picker is disabled but still shows the
            // stored value.
            output.IsEnabled = translate;

            var custom = new TextBox
            {
                Text = options.CustomStyle ?? "", PlaceholderText = L.T("z. B. „Kurze Sätze, duzen“"),
                MaxLength = PromptBuilder.CustomStyleLimit, Width = 300, IsEnabled = customStyle,
            };
            // Saved when the field is left, not on every key.
            custom.LostFocus += (_, _) =>
            {
                // The text is normalized before comparing, so leaving the field without a real
                // change does not save.
                var text = PromptBuilder.NormalizedCustomStyle(custom.Text);
                if (text != options.CustomStyle) Change(options with { CustomStyle = text });
            };

            var format = Ui.Picker(new (OutputFormat?, string)[]
                {
                    (null, "Wie der Bereich"), (OutputFormat.Rich, "Formatiert"), (OutputFormat.Plain, "Nur Text"),
                    (OutputFormat.PlainUppercase, "Nur Text, Großbuchstaben"),
                }, options.OutputFormat, value => Change(options with { OutputFormat = value }), 200);

            stack.Children.Add(Ui.Block(catalog.DisplayLabel(category, L.Language),
                style,
                Ui.Line("Ausgabesprache", "Übersetzt das Diktat in diese Sprache.", output),
                Ui.Line("Eigener Stil", "Eine kurze Anweisung an die KI, zusätzlich zum Stil.", custom),
                Ui.Line("Ausgabeformat", "Formatiert fügt Fett, Listen und Überschriften ein, wo das Fenster sie annimmt.", format)));
        }
        return scroll;
    }

    /// <summary>
    /// Builds the acceleration box. The GPU choice is offered only when a GPU is known; it is
    /// labelled with the best discrete GPU, or else the first GPU listed.
    /// </summary>
    private static UIElement AccelerationCard(AppState state)
    {
        var s = state.Settings;
        var panel = new StackPanel { Spacing = 8 };
        var gpuName = state.Hardware.BestDiscreteGpu?.Name
            ?? state.Hardware.Gpus.FirstOrDefault()?.Name;

        var choices = new List<(Acceleration, string)>
        {
            (Acceleration.Auto, "Automatisch (empfohlen)"),
            (Acceleration.CpuOnly, "Nur Prozessor"),
        };
        if (gpuName != null)
            choices.Add((Acceleration.Gpu, "Grafikkarte (" + gpuName + ")"));

        // The hint follows the stored setting. For Auto it depends on state.Tier.Device, the
        // device that Auto resolves to on this PC.
        var hint = s.Acceleration switch
        {
            Acceleration.CpuOnly => "Die KI rechnet immer auf dem Prozessor.",
            Acceleration.Gpu => "Über Vulkan. Auf manchen Grafikkarten schneller, auf integrierten oft langsamer als der "
                + "Prozessor. Bei einem Fehler übernimmt der Prozessor.",
            _ => state.Tier.Device == TierDevice.Gpu
                ? "Hier die Grafikkarte: NVIDIA-Karten ab 6 GB rechnen deutlich schneller als der Prozessor. "
                    + "Bei einem Fehler übernimmt der Prozessor."
                : "Hier der Prozessor. Automatisch nutzt RalviNor eine NVIDIA-Grafikkarte ab 6 GB; andere Grafikkarten "
                    + "folgen, sobald sie vermessen sind.",
        };
        panel.Children.Add(Ui.Line("Beschleunigung", hint,
            Ui.Picker(choices, s.Acceleration, value =>
            {
                s.Acceleration = value;
                state.SettingsChanged();
            }, 300)));

        // Shown only when state reports that the acceleration change needs a restart to take
        // effect.
        if (state.AccelerationNeedsRestart)
            panel.Children.Add(Ui.Paragraph("Wirksam nach dem nächsten Start von RalviNor.", null));

        // Shown only while the GPU is blocked; the button calls state.UnblockGpu.
        if (state.GpuBlocked)
            panel.Children.Add(Ui.Line(
                "Grafikkarte gesperrt",
                "Sie hat beim letzten Versuch nicht geantwortet; die KI läuft auf dem Prozessor.",
                Ui.Button("Erneut versuchen", state.UnblockGpu, false)));

        panel.Children.Add(Ui.Paragraph("Dieser PC: " + state.Hardware.Describe(true), null));

        var support = state.Support;
        // The support label and each reason pass through L.T; the reasons are joined with spaces
        // into one hint.
        panel.Children.Add(Ui.Line("Leistungsstufe: " + L.T(support.Label),
            string.Join(" ", support.Reasons.Select(L.T)),
            Ui.Button("Rechner-Check …",
                () => Links.Open(new Uri(Endpoints.Website, L.English ? "check" : "de/check")), false)));
        return Ui.Box(panel);
    }

    /// <summary>
    /// Only the two Lektor values have their own text; every other model, including Off and Auto,
    /// gets the rules-only description.
    /// </summary>
    private static string ModelHint(CleanupModel model) => model switch
    {
        CleanupModel.Lektor => "Am zuverlässigsten bei Befehlen wie „Formulier das um“ (Eval 95,9 %). "
            + "Auf einem aktuellen Notebook 1–2 s für kurze Diktate.",
        CleanupModel.LektorKompakt => "Etwa halb so viel Zeit und weniger Speicher als RalviNor Lektor, bei Diktaten in Tests "
            + "ebenso genau (Eval 96,5 %). Bei Befehlen wie „Formulier das ausführlicher“ schwächer.",
        _ => "Nur Regeln: Füllwörter und Großschreibung, keine Korrekturen, Listen oder Stil.",
    };

    /// <summary>
    /// The rows of the shortcut section in display order; each action gets exactly one recorder,
    /// and its binding is stored in s.Shortcuts under that action.
    /// </summary>
    private static readonly (ShortcutAction Action, string Title, string Detail)[] ShortcutRows =
    [
        (ShortcutAction.QuickHistory, "Schnellverlauf öffnen",
            "Suche über die letzten Diktate. Eingabe fügt den Text in die App ein, in der du schreibst, Strg+C kopiert ihn."),
        (ShortcutAction.InsertLast, "Letztes Diktat erneut einfügen",
            "Fügt das neueste Diktat noch einmal am Cursor ein."),
        (ShortcutAction.ReprocessLast, "Letzte Aufnahme neu verarbeiten",
            "Erkennt die letzte Aufnahme noch einmal. Der Ton liegt dafür nur im Arbeitsspeicher."),
        (ShortcutAction.AddToDictionary, "Markiertes ins Wörterbuch",
            "Falsch geschriebenes Wort markieren, Kurzbefehl drücken, richtige Schreibweise eingeben."),
    ];
}
