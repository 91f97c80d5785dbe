using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using RalviNor.App;
using System.Globalization;
using RalviNor.Core;
using RalviNor.Core.License;
using RalviNor.Core.Net;
using RalviNor.Cleanup;
using RalviNor.Core.Hardware;
using RalviNor.Speech;
using Velopack;

namespace RalviNor.App;

/// <summary>
/// Der Zustand der Anwendung: Pipeline mit lokalen Modellen, Gestenerkennung, Mikrofonaufnahme, Infobereich.
/// </summary>
internal sealed class AppState : IDisposable
{
    public enum Phase
    {
        Loading,
        Ready,
        Recording,
        Processing,
        Failed,
    }

    // MARK: Zustand

    static readonly TimeSpan MinimumRecording = TimeSpan.FromMilliseconds(250);
    /// <summary>Fernzugriffs-Programme, deren Fenster selbst ein Textfeld wäre.</summary>
    static readonly string[] remoteDesktopProcesses = ["mstsc", "msrdc", "msrdcw"];

    /// <summary>Prüfpfad: die Pille nach der Verarbeitung absichtlich hängen lassen.</summary>
    static readonly bool TestStuckPill = Environment.GetEnvironmentVariable("RALVINOR_TEST_STUCK_PILL") == "1";
    /// <summary>Nach dieser Zeit erinnert die Pille an ein pausiertes Diktat.</summary>
    static readonly TimeSpan PauseReminder = TimeSpan.FromMinutes(10);
    static readonly uint ContextSize = (uint)EnvInt("RALVINOR_CONTEXT", 4096);
    /// <summary>Erst nach dieser Zeit gilt eine Aufnahme als angekündigt (Ton, Pille).</summary>
    static readonly TimeSpan AnnounceDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>Prüfpfad: Tondatei statt Mikrofon.</summary>
    static readonly float[]? TestAudio = Environment.GetEnvironmentVariable("RALVINOR_TEST_AUDIO") is { Length: > 0 } audioFile
        ? Wav.Read(audioFile) : null;
    /// <summary>Prüfpfad: festes Zielprogramm statt des Vordergrundfensters.</summary>
    static readonly ForegroundApp? TestTarget = Environment.GetEnvironmentVariable("RALVINOR_TEST_TARGET") is { Length: > 0 } targetName
        ? new ForegroundApp(0, targetName, "") : null;

    /// <summary>Ob die Grafikkarte für die automatische Wahl nachgewiesen ist.</summary>
    public const bool GpuVerified = false;

    readonly DispatcherQueue dispatcher;
    readonly PillWindow pill;
    readonly AudioRecorder recorder = new();
    readonly System.Diagnostics.Stopwatch recordingClock = new();    // Zeit ab Tastendruck (Gestenerkennung)
    readonly DispatcherQueueTimer limitTimer;                        // prueft die Diktierlaengsgrenze
    readonly DispatcherQueueTimer chunkTimer;                        // verarbeitet den gesprochenen Anfang
    readonly DispatcherQueueTimer secondTapTimer;                    // welche Geste, siehe KeyboardHook
    readonly DispatcherQueueTimer announceTimer;                     // kündigt die Aufnahme verzögert an
    readonly DispatcherQueueTimer updatePrompt;
    readonly DispatcherQueueTimer pillWatch;                         // blendet eine hängende Pille aus
    readonly DispatcherQueueTimer pauseReminder;

    // Doppeltipp-Zustand: eine mit einem Tipp gestartete Aufnahme wird erst mit dem zweiten Tipp zur
    // Freihand-Aufnahme; bleibt er aus, wird sie verworfen (DropTap).
    bool awaitingSecondTap;
    bool announced = true;
    bool paused;
    /// <summary>Ob gerade ein Diktat in die aktuelle Notiz laeuft (Diktiertaste im Notizbuch).</summary>
    public bool DictatingIntoNote { get; private set; }
    /// <summary>Laesst das Notizbuch auf die Klappen-Diktiertaste reagieren.</summary>
    public System.Action<string>? NoteTextHandler { get; set; }
    ChunkedDictation? chunked;
    ForegroundApp? startTarget;                                      // das Fenster beim Druecken (Redigier-Falle)

    // MARK: Pipeline

    /// <summary>Ab 8 s wird ein langes Diktat schon während des Sprechens in Abschnitten verarbeitet.</summary>
    static readonly TimeSpan ChunkingStart = TimeSpan.FromSeconds(8);
    ParakeetRecognizer? speech;
    LlamaCleanupEngine? engine;
    CleanupModel? loadedModel;      // die zuletzt angeforderte Modellstufe
    int loads;                      // zählt die Ladevorgänge: ein überholtes Laden verwirft sein Ergebnis
    string? runningBackend;         // welcher Name im Verlauf und in der Statistik erscheint

    // Die gewählte Stufe, deren Modell noch geladen wird, während ein Vorgänger aushilft.
    (CleanupModel Model, ModelSpec Spec)? successor;
    // Was der laufende Vorwärm-Lauf vorbereitet, damit er nicht doppelt läuft.
    (string Request, LlamaCleanupEngine Engine, CancellationTokenSource Source)? warming;
    // Ob das Laufzeitpaket mit Vulkan geladen wurde; gilt bis zum Neustart.
    bool? nativeIsVulkan;

    KeyboardHook.Gesture gesture;
    long lastAutoStop;    // wann der Laengenwaechter die Aufnahme selbst beendet hat
    readonly CorrectionObserver corrections;
    ProjectHit? lastProject;
    long stopMs;
    string? lastText;

    public Settings Settings { get; }

    /// <summary>Die Diktat-Pipeline aus Erkennung, Regeln und KI-Überarbeitung.</summary>
    public DictationPipeline? Pipeline { get; private set; }

    public AppState(DispatcherQueue dispatcher, PillWindow pill)
    {
        this.dispatcher = dispatcher;
        this.pill = pill;
        Settings = Settings.Load();
        History.Secrecy = () => SecrecyApplies;
        History.VisibleDays = () => Entitlements.HistoryDays;
        History.Load();
        Stats.Load();
        Notes.Load();
        History.Prune(Settings);

        corrections = new CorrectionObserver(dispatcher);
        corrections.Found += OnCorrections;

        // Level and silence events come from the recorder's thread; they are moved to the
        // dispatcher and act only while recording.
        recorder.Level += level => dispatcher.TryEnqueue(() =>
        {
            if (State == Phase.Recording) pill.PushLevel(level);
        });
        recorder.Silent += () => dispatcher.TryEnqueue(() =>
        {
            if (State != Phase.Recording) return;
            // A silent microphone ends the recording without processing; the warning replaces the
            // usual cancel message.
            StopRecordingQuietly();
            pill.ShowMessage("Mikrofon antwortet nicht", PillWindow.Tone.Warning);
        });

        limitTimer = dispatcher.CreateTimer();
        limitTimer.Interval = TimeSpan.FromMilliseconds(250);
        limitTimer.Tick += (_, _) => CheckLimit();

        chunkTimer = dispatcher.CreateTimer();
        chunkTimer.Interval = TimeSpan.FromSeconds(1);
        chunkTimer.Tick += (_, _) => AdvanceChunks();

        Models.Changed += () =>
        {
            // Only downloads with a known size report a percentage; speech and voice detection
            // models update the speech status, all others the model status.
            foreach (var item in Models.Items.Where(i => i.Status == ModelSetup.Status.Downloading && i.Total > 0))
            {
                string status = $"wird geladen … {item.Percent} % ({ModelSetup.Size(item)})";
                if (item.Spec == ModelCatalog.Parakeet || item.Spec == ModelCatalog.SileroVad) SpeechStatus = status;
                else ModelStatus = status;
            }
            Changed();
        };

        secondTapTimer = dispatcher.CreateTimer();
        // The wait for a second tap is the hook's double-tap window plus 150 ms, so the hook
        // decides about the tap before this timer drops it.
        secondTapTimer.Interval = KeyboardHook.DoubleTapWindow + TimeSpan.FromMilliseconds(150);
        secondTapTimer.IsRepeating = false;
        secondTapTimer.Tick += (_, _) => DropTap();

        announceTimer = dispatcher.CreateTimer();
        announceTimer.Interval = AnnounceDelay;
        announceTimer.IsRepeating = false;
        announceTimer.Tick += (_, _) => Announce();

        updatePrompt = dispatcher.CreateTimer();
        updatePrompt.Interval = TimeSpan.FromSeconds(10);
        updatePrompt.IsRepeating = false;
        updatePrompt.Tick += (_, _) => PromptUpdate();

        pauseReminder = dispatcher.CreateTimer();
        pauseReminder.Interval = PauseReminder;
        pauseReminder.IsRepeating = false;
        pauseReminder.Tick += (_, _) =>
        {
            if (paused)
                pill.ShowPaused($"Seit {(int)PauseReminder.TotalMinutes} Minuten pausiert · {PauseKey} weiter · Esc verwerfen");
        };

        pillWatch = dispatcher.CreateTimer();
        pillWatch.Interval = TimeSpan.FromSeconds(1);
        pillWatch.Tick += (_, _) => CheckPill();
        pill.ModeChanged += () =>
        {
            // The watch runs only while the pill is visible, once per second.
            if (pill.CurrentMode == PillMode.Hidden) { pillWatch.Stop(); return; }
            if (!pillWatch.IsRunning) pillWatch.Start();
        };
    }

    // MARK: Lizenz

    public Phase State
    {
        get => state;
        private set
        {
            // Stromsparplan: nur während Aufnahme und Verarbeitung hochfahren, keine Dauerlast.
            if (value is Phase.Recording or Phase.Processing) PowerBoost.Begin(Settings);
            else if (state is Phase.Recording or Phase.Processing) PowerBoost.End();
            state = value;
        }
    }
    Phase state = Phase.Loading;

    /// <summary>Lizenzverwaltung. null bei Entwicklungslauf ohne Installation.</summary>
    public LicenseManager? License
    {
        get => license;
        set
        {
            license = value;
            // Setting null keeps the previous entitlements record; Entitlements then grants
            // everything.
            if (value is null) return;
            licensed = value.Status.Entitlements;
            ApplySettings();
            // Andere Quellen der Lizenz: der Ablauf während des Arbeitstages, der
            // Zähler-Takt, Trennung und Austausch des Geräteplatzes.
            value.Changed += () => dispatcher.TryEnqueue(() =>
            {
                // Unchanged entitlements only refresh the status; settings are applied again only
                // when something relevant changed.
                if (value.Status.Entitlements.Equals(licensed)) { Changed(); return; }
                licensed = value.Status.Entitlements;
                ApplySettings();
            });
        }
    }
    LicenseManager? license;

    /// <summary>
    /// Berechtigungen beim letzten Abgleich. Nicht jede Lizenzaenderung beruehrt das Diktat: ohne
    /// diesen Vergleich entstuende zu jedem Anlass unnoetige Arbeit.
    /// </summary>
    Entitlements? licensed;

    /// <summary>Aktuelle Berechtigungen. Ohne Verwaltung gibt es keine Sperren (Entwicklung, Tests).</summary>
    public Entitlements Entitlements => license?.Status.Entitlements ?? Entitlements.All;

    /// <summary>Ob ein mitgelieferter Wortschatz eingeschaltet ist und wirkt (Grundeinstellung pro Paket).</summary>
    public bool PackageOn(string package) => package switch
    {
        "medical" => Settings.MedicalOn,
        "legal" => Settings.LegalOn,
        "coding" => Settings.CodingOn,
        _ => false,
    } && PackageLicense.IsLicensed(package, Entitlements);

    /// <summary>Ob ein Paket seine Korrekturregeln anwenden darf.</summary>
    public bool RulesOn(string package)
        => PackageOn(package) && PackageLicense.HasRules(package, Entitlements) && package switch
        {
            "medical" => Settings.MedicalRules,
            "legal" => Settings.LegalRules,
            _ => false,
        };

    /// <summary>
    /// Ob der vertrauliche Betrieb gilt: Lizenz und ein vertraulicher Bereich. Vertraulich heißt dort, wo
    /// der Text Personen oder Fälle betrifft.
    /// </summary>
    public bool SecrecyApplies => Entitlements.IsEnabled(FeatureId.SecrecyMode) && (PackageOn("medical") || PackageOn("legal"));

    /// <summary>Ob der Fernbetrieb gilt: Lizenz und ein vertraulicher Bereich.</summary>
    public bool RemoteModeApplies => Entitlements.IsEnabled(FeatureId.RemoteMode) && (PackageOn("medical") || PackageOn("legal"));

    /// <summary>Die auswertbaren Woerterbuch-Zeilen: bis zur Obergrenze, der Rest bleibt gespeichert.</summary>
    public IReadOnlyList<DictionaryEntry> ActiveDictionary =>
        Entitlements.DictionaryLimit is int limit ? Settings.Dictionary.Take(limit).ToList() : Settings.Dictionary;

    /// <summary>Die Kürzelliste nach der Lizenz: ohne den Bereich verstummen die Kürzel.</summary>
    IReadOnlyList<Snippet> ActiveSnippets =>
        Entitlements.IsEnabled(FeatureId.Snippets) ? Settings.Snippets : Array.Empty<Snippet>();

    /// <summary>Einmal am Tag die Änderungsübersicht zeigen, und nur ohne laufendes Diktat.</summary>
    void PromptUpdate()
    {
        // The overview appears at most once per day and only while idle; the day is saved before
        // showing it so a crash does not show it again.
        if (State != Phase.Ready || Settings.UpdatePromptDay == Today) return;
        if (Updates is not { State: Updates.Phase.Ready, Available: { } version }) return;
        Settings.UpdatePromptDay = Today;
        Settings.Save();
        Log.Write($"Update {version}: Fenster mit den Neuerungen");
        ReleaseNotesWindow.ShowUpdate(this);
    }

    /// <summary>Heutiges Datum im Tageszählformat, wie Verlauf und Statistik es nutzen.</summary>
    static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Automatische Updates.</summary>
    public Updates? Updates
    {
        get => updates;
        set
        {
            updates = value;
            if (value is null) return;
            value.Changed += Changed;
            value.Changed += () => dispatcher.TryEnqueue(NotifyUpdate);
        }
    }
    Updates? updates;
    string? notifiedUpdate;

    /// <summary>Meldet eine neu geladene Version einmal im Pill, ausserhalb von Diktat und Laden.</summary>
    void NotifyUpdate()
    {
        if (Updates is not { State: Updates.Phase.Ready, Available: { } version } || State != Phase.Ready) return;
        // The pill notice is shown once per version; the daily overview is scheduled separately.
        if (version != notifiedUpdate)
        {
            notifiedUpdate = version;
            pill.ShowMessage($"Update auf {version} bereit · Neustart über das RalviNor-Symbol",
                duration: TimeSpan.FromSeconds(5), reserved: true);
        }
        // Die Neuerungen einmal am Tag kurz danach zeigen.
        if (Settings.UpdatePromptDay != Today && Updates.NewNotes is not null) { updatePrompt.Stop(); updatePrompt.Start(); }
    }

    /// <summary>Die Originalaufnahme des letzten Diktats, für eine andere Einstellung.</summary>
    public float[]? LastRecording { get; private set; }
    public ForegroundApp? LastTarget { get; private set; }

    /// <summary>Änderung der Diktierdaten, für die Fenster.</summary>
    public event Action? StatusChanged;

    /// <summary>Ein abgeschlossenes Diktat, die Grundlage der Einführung und des Ratgebers.</summary>
    public event Action<Core.Help.DictationEvent>? Dictated;

    /// <summary>Der Arbeitsbereich, für die Fenster die ihn lesen oder ablegen.</summary>
    public Core.SharedFiles Shared => shared;
    readonly Core.SharedFiles shared = Core.SharedFiles.Locate(null);
    public HistoryStore History { get; } = new();
    public StatsStore Stats { get; } = new();
    /// <summary>Die lokale Notizablage.</summary>
    public Core.Notes.NoteStore Notes { get; } = new(AppPaths.Notes, msg => Log.Write(msg));

    /// <summary>Gemerkte Korrekturen aus dem Verlauf, Vorschläge zur Aufnahme ins Wörterbuch.</summary>
    public Core.CorrectionSuggestions Suggestions { get; } = new(Path.Combine(AppPaths.Data, "suggestions.json"));

    /// <summary>Die Projekte des Coding-Bereichs.</summary>
    public Core.ProjectStore Projects { get; } = new(AppPaths.Projects) { Log = msg => Log.Write(msg) };

    public Core.StyleCatalog Catalog { get; private set; } = Core.StyleCatalog.Empty;

    /// <summary>Mitgelieferte Fachwortschätze mit Ersetzungen und Kürzeln, pro Bereich nutzbar.</summary>
    public IReadOnlyDictionary<string, PackLexicon> PackLexicons { get; private set; } = new Dictionary<string, PackLexicon>();

    /// <summary>Wortschatzlisten, vom Backend geladen.</summary>
    public PackStore PackFiles { get; } = new(AppPaths.Packs);

    IReadOnlyList<Core.WordPack> allPacks = Array.Empty<Core.WordPack>();
    IReadOnlyList<DictionaryEntry> builtInDictionary = Array.Empty<DictionaryEntry>();
    IReadOnlyDictionary<string, IReadOnlyList<string>> sectionNames = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>Alle bekannten Fachwortschätze, für Fenster mit Wortschatz-Auswahl.</summary>
    public IReadOnlyList<Core.WordPack> AllPacks => allPacks;

    /// <summary>
    /// Die englische Schreibvariante. Ohne Einstellung gilt die Region des Rechners.
    /// </summary>
    public EnglishVariant EnglishVariant => Settings.EnglishVariant ?? EnglishVariants.Automatic(RegionInfo.CurrentRegion.TwoLetterISORegionName);

    public string SpeechStatus { get; private set; } = "lädt …";
    public string ModelStatus { get; private set; } = "lädt …";

    /// <summary>Die Modelle auf der Platte, Herkunft und Aktualisierung.</summary>
    public ModelSetup Models { get; } = new();
    public HardwareInfo Hardware { get; } = HardwareInfo.Read();

    // MARK: Pille und Pause

    /// <summary>Blendet eine Pille aus, die in einem Zustand hängen geblieben ist.</summary>
    void CheckPill()
    {
        // Whether a pill hangs is decided by PillCheck from mode, visible time and state.
        if (!PillCheck.ShouldHide(pill.CurrentMode, pill.ShownFor, State == Phase.Ready, State == Phase.Loading)) return;
        Log.Write($"Pille hing in {pill.CurrentMode} seit {pill.ShownFor.TotalSeconds:F0} s, ausgeblendet");
        pill.Hide();
    }

    /// <summary>Der Zustand der Pille, für die Diagnose.</summary>
    public string PillStatus => pill.Describe();

    /// <summary>Die Taste, die ein pausiertes Diktat fortsetzt.</summary>
    string PauseKey => Settings.KeyLabel(Settings.HandsFreeKey ?? Settings.Key);

    /// <summary>Pausiert ein Freihand-Diktat.</summary>
    public void OnPaused()
    {
        if (State != Phase.Recording || paused) return;
        Announce();
        paused = true;
        recorder.Pause();
        recordingClock.Stop();
        limitTimer.Stop();
        chunkTimer.Stop();
        // The recording clock stops during the pause, so neither the length limit nor the chunk
        // start count paused time.
        pauseReminder.Start();
        Log.Write($"Freihand pausiert nach {recordingClock.Elapsed.TotalSeconds:F1} s");
        pill.ShowPaused("Pausiert · " + PauseKey + " weiter · Esc verwerfen");
    }

    /// <summary>Setzt ein pausiertes Freihand-Diktat fort.</summary>
    public void OnResumed()
    {
        if (State != Phase.Recording || !paused) return;
        EndPause();
        recorder.Resume();
        recordingClock.Start();
        limitTimer.Start();
        // Command recordings get no chunk timer when resumed.
        if (gesture != KeyboardHook.Gesture.Command) chunkTimer.Start();
        Log.Write("Freihand fortgesetzt");
        pill.ShowRecording(LabelFor(gesture), false);
    }

    void EndPause()
    {
        paused = false;
        pauseReminder.Stop();
    }

    /// <summary>Die Statuszeile für den Infobereich.</summary>
    public string StatusLine => State switch
    {
        Phase.Loading => "Spracherkennung " + SpeechStatus,
        Phase.Failed => "Spracherkennung konnte nicht geladen werden",
        _ => EffectiveModel != CleanupModel.Off && engine is null
            ? "Bereit – KI-Überarbeitung " + ModelStatus
            : "Bereit – halte " + Settings.KeyPhrase(Settings.Key) + " zum Diktieren",
    };

    void Changed() => dispatcher.TryEnqueue(() => StatusChanged?.Invoke());

    /// <summary>
    /// Lädt beim Start die Spracherkennung (beim Erstlauf samt Download) und danach das Sprachmodell.
    /// </summary>
    public async Task LoadAsync()
    {
        Log.Write("Hardware: " + Hardware.Describe());
        Log.Write($"Automatische Wahl: {Tier.Model} auf {Tier.Device} ({Tier.Reason})");
        Log.Write($"Leistungsstufe: {Support.Label} ({string.Join(" ", Support.Reasons)})");
        CheckGpuCrash();

        Catalog = shared.Styles();
        sectionNames = shared.Sections();
        builtInDictionary = shared.BuiltInDictionary();
        PackFiles.Load();
        allPacks = WordLists();
        RebuildPacks();
        _ = UpdatePacksAsync();

        string models = AppPaths.Models;
        string parakeet = Path.Combine(models, ModelCatalog.Parakeet.Folder);
        string vad = Path.Combine(models, ModelCatalog.SileroVad.Files[0]);

        // Erstlauf: die Modelle laden.
        foreach (var spec in new[] { ModelCatalog.Parakeet, ModelCatalog.SileroVad })
            if (!Models.IsPresent(spec))
            {
                SpeechStatus = "wird geladen …";
                Changed();
                // The first run downloads the speech and voice detection models; a failed download
                // leaves the app in Failed until retried.
                if (!await Models.EnsureAsync(spec))
                {
                    SpeechStatus = "Download fehlgeschlagen: " + Models.Get(spec)?.Error;
                    State = Phase.Failed;
                    Changed();
                    pill.ShowMessage("Spracherkennung konnte nicht geladen werden, siehe Infobereich",
                        PillWindow.Tone.Warning, TimeSpan.FromSeconds(6));
                    return;
                }
            }

        // Half the logical processors for recognition, at least one; RALVINOR_STT_THREADS
        // overrides with a positive number.
        int threads = EnvInt("RALVINOR_STT_THREADS", Math.Max(1, Environment.ProcessorCount / 2));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            speech = await Task.Run(() => new ParakeetRecognizer(parakeet, vad, threads) { Log = msg => Log.Write("    " + msg) });
        }
        catch (Exception ex)
        {
            Log.Write($"Spracherkennung nicht geladen: {ex}");
            SpeechStatus = "konnte nicht geladen werden";
            State = Phase.Failed;
            Changed();
            pill.ShowMessage("Spracherkennung konnte nicht geladen werden, siehe Infobereich",
                PillWindow.Tone.Warning, TimeSpan.FromSeconds(6));
            return;
        }
        Log.Write($"Parakeet geladen in {clock.ElapsedMilliseconds} ms (Daten: {AppPaths.Data})");
        SpeechStatus = "bereit";
        // The state becomes Ready before the language model loads, so dictation with rules works
        // while it loads.
        State = Phase.Ready;

        // Bis das Sprachmodell geladen ist, arbeitet die Pipeline nur mit Regeln.
        Pipeline = new DictationPipeline(
            cleaner: null,
            prompts: shared.Prompts(),
            log: msg => Log.Write("pipeline: " + msg));

        Changed();
        // Eine nicht unterstützte Ausstattung gehört zur Begrüßung, einmalig.
        if (Support.Level == Core.Hardware.SystemSupport.Level.NotSupported
            && license is not null && Settings.Once("notSupported"))
            pill.ShowMessage($"{L.T("Dieser PC wird nicht unterstützt")}: {L.T(Support.Reasons[0])} "
                             + L.T("Details unter Einstellungen › KI."),
                             PillWindow.Tone.Warning, TimeSpan.FromSeconds(8), reserved: true);
        else
            pill.ShowMessage("Bereit · " + Settings.KeyLabel(Settings.Key) + " halten",
                             duration: TimeSpan.FromSeconds(3));

        await LoadModelAsync();
    }

    // MARK: Leistung

    /// <summary>Was der Rechner mitbringt, Grundlage der automatischen Wahl.</summary>
    public TierChoice Tier => PerformanceTier.Choose(Hardware.Summary, GpuVerified);

    /// <summary>
    /// Ob der Rechner unterstützt wird. Nicht unterstützt heißt nicht gesperrt.
    /// </summary>
    public SystemSupport.Assessment Support => SystemSupport.Assess(Tier, Environment.OSVersion.Version.Build,
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64);

    /// <summary>
    /// Die wirklich genutzte Modellstufe: die Wahl in den Einstellungen, oder die automatische.
    /// </summary>
    public CleanupModel EffectiveModel => Settings.Model == CleanupModel.Auto
        ? CleanupModels.FromTier(Tier.Model)
        : Settings.Model;

    /// <summary>Ob das Sprachmodell auf eine Grafikkarte gelegt wird.</summary>
    public bool UseGpu => !GpuBlocked && Hardware.Gpus.Count > 0 && Settings.Acceleration switch
    {
        Acceleration.Auto => Tier.Device == TierDevice.Gpu,
        Acceleration.Gpu => true,
        _ => false,
    };

    /// <summary>Womit das Sprachmodell zuletzt geladen wurde: Grafikkarte oder Prozessor.</summary>
    public string? LoadedDevice { get; private set; }

    /// <summary>Ob das Laufzeitpaket anders geladen ist als es der Einstellung entspricht.</summary>
    public bool AccelerationNeedsRestart => nativeIsVulkan is { } vulkan && vulkan != UseGpu;

    /// <summary>Markiert einen laufenden Grafikkartenversuch; bleibt er nach einem Absturz liegen, wird die Karte gesperrt.</summary>
    static string GpuPendingFile => Path.Combine(AppPaths.Data, "gpu-pending");

    static string GpuBlockedFile => Path.Combine(AppPaths.Data, "gpu-blocked");

    /// <summary>
    /// Ob diese Grafikkarte gesperrt ist: ein Hänger, mit stillem Rückfall auf den Prozessor.
    /// Die Sperre hängt am Gerät.
    /// </summary>
    public bool GpuBlocked => File.Exists(GpuBlockedFile) && File.ReadAllText(GpuBlockedFile).Trim() == Hardware.Fingerprint;

    /// <summary>Hebt eine Grafikkartensperre auf.</summary>
    public void UnblockGpu()
    {
        // A missing file counts as already unblocked; IOException is ignored so the UI call always
        // completes.
        try { File.Delete(GpuBlockedFile); } catch (IOException) { }
        Changed();
    }

    /// <summary>Ist der letzte Grafikkartenversuch nicht zurückgekehrt, wird die Karte gesperrt.</summary>
    void CheckGpuCrash()
    {
        // A pending marker at startup means the previous GPU attempt never returned, so the card
        // is blocked by writing its fingerprint.
        if (!File.Exists(GpuPendingFile)) return;
        Log.Write("Die Grafikkarte hat beim letzten Start nicht geantwortet: KI läuft wieder auf dem Prozessor");
        try
        {
            File.WriteAllText(GpuBlockedFile, Hardware.Fingerprint);
            File.Delete(GpuPendingFile);
        }
        catch (IOException) { }
    }

    /// <summary>Wiederholt ein fehlgeschlagenes Laden oder einen Download.</summary>
    public async Task RetryModelsAsync()
    {
        // A failed speech load restarts the whole startup; a pending successor retries its
        // download; otherwise the language model is loaded again.
        if (State == Phase.Failed)
        {
            State = Phase.Loading;
            Changed();
            await LoadAsync();
        }
        else if (successor is { } pending)
            await DownloadSuccessorAsync(pending.Model, pending.Spec);
        else
            await LoadModelAsync();
    }

    /// <summary>Ob die nötigen Modelle auf der Platte liegen (beim Sprachmodell genügt ein Vorgänger).</summary>
    public bool ModelsPresent
    {
        get
        {
            if (!Models.IsPresent(ModelCatalog.Parakeet) || !Models.IsPresent(ModelCatalog.SileroVad)) return false;
            // A tier without its own model file counts as present.
            if (ModelSetup.SpecFor(EffectiveModel) is not { } spec || Models.IsPresent(spec)) return true;
            return CleanupModels.Predecessor(EffectiveModel) is (ModelSpec older, _) && Models.IsPresent(older);
        }
    }

    /// <summary>
    /// Missing, unparsable, zero or negative values fall back to the default.
    /// </summary>
    static int EnvInt(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out int value) && value > 0 ? value : fallback;

    /// <summary>
    /// Lädt das Sprachmodell neu: beim Start und wenn sich <see cref="EffectiveModel"/> ändert. Fehlt das
    /// Modell der gewählten Stufe, hilft ein vorhandener Vorgänger aus, bis der Download fertig ist.
    /// </summary>
    public async Task LoadModelAsync()
    {
        var target = EffectiveModel;
        // Nothing to do when the requested tier is already loaded, or when the tier is Off and
        // therefore needs no engine at all.
        if (loadedModel == target && (engine is not null || target == CleanupModel.Off)) return;

        // The old engine is kept in a local so the field and the pipeline stop pointing at it
        // before it is disposed further down; a dictation reading engine never finds one that is
        // already disposed.
        var previous = engine;
        // Prefix warming of the old engine is cancelled first, because it would otherwise keep
        // computing prefixes for a model that is about to be disposed.
        warming?.Source.Cancel();
        engine = null;
        loadedModel = target;
        runningBackend = null;
        successor = null;
        // Each load takes a new number; after every await the load compares its number with loads
        // and gives up when a newer load has started, so an outdated model never replaces the
        // current engine.
        int mine = ++loads;
        // Until the new model is ready, the pipeline runs with rules only, so dictations keep
        // working while loading.
        Pipeline = new DictationPipeline(
            cleaner: null,
            prompts: shared.Prompts(),
            log: msg => Log.Write("pipeline: " + msg));
        previous?.Dispose();

        string? file = Settings.ModelFile(target);
        if (file is null)
        {
            ModelStatus = "aus (nur Regeln)";
            Changed();
            return;
        }

        string? env = Environment.GetEnvironmentVariable("RALVINOR_LLM") is { Length: > 0 } custom ? custom : null;
        string resolved = env ?? Path.Combine(AppPaths.Models, file);

        (ModelSpec Spec, string Backend)? fallback = null;
        // A predecessor model fills in only when no override path is set, the chosen file is
        // missing and the older model is on disk; otherwise the normal download path below
        // applies.
        if (env is null && !File.Exists(resolved)
            && CleanupModels.Predecessor(target) is (ModelSpec olderSpec, string olderName) && Models.IsPresent(olderSpec))
            fallback = (olderSpec, olderName);

        // The predecessor is loaded now, and the chosen tier is remembered as successor and
        // downloaded in the background; DownloadSuccessorAsync switches over once it is finished.
        if (fallback is { } taken && ModelSetup.SpecFor(target) is { } spec)
        {
            resolved = Path.Combine(AppPaths.Models, taken.Spec.Files[0]);
            successor = (target, spec);
            Log.Write($"{spec.Label} fehlt, bis zum Ende des Downloads {CleanupModels.HistoryName(taken.Backend)}");
            _ = DownloadSuccessorAsync(target, spec);
        }
        else if (!File.Exists(resolved) && ModelSetup.SpecFor(target) is { } modelSpec)
        {
            ModelStatus = "wird geladen …";
            Changed();
            // On a failed download loadedModel is cleared so the next call of LoadModelAsync tries
            // again instead of returning early at the first check.
            if (!await Models.EnsureAsync(modelSpec)) { ModelStatus = "Download fehlgeschlagen: " + Models.Get(modelSpec)?.Error; loadedModel = null; Changed(); return; }
            // After the download awaits, the chosen tier or a newer load may have replaced this
            // one; returning keeps this older call from loading a file nobody asked for.
            if (EffectiveModel != target || mine != loads) return;
        }
        if (!File.Exists(resolved))
        {
            ModelStatus = "Modell fehlt: " + file;
            Log.Write($"Sprachmodell fehlt: {resolved}");
            Changed();
            return;
        }

        ModelStatus = "lädt …";
        Changed();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        DateTime loadStarted = DateTime.UtcNow;
        try
        {
            int threads = Math.Max(1, Environment.ProcessorCount / 2);

            // Das Laufzeitpaket wird einmal pro Start gewählt.
            bool vulkan = nativeIsVulkan ?? UseGpu;
            nativeIsVulkan = vulkan;
            // A GPU is used only when the runtime was loaded with Vulkan and the current settings
            // still want the GPU; a discrete card is preferred, otherwise the first one listed.
            HardwareInfo.Gpu? gpu = vulkan && UseGpu ? Hardware.BestDiscreteGpu ?? Hardware.Gpus[0] : null;
            Func<LlamaModel> open = () =>
            {
                LlamaModel.ConfigureBackend(vulkan, msg => Log.Write("llama: " + msg));
                if (gpu is not null)
                {
                    // Der Versuch wird vorher vermerkt: hängt er, sperrt der nächste Start die Karte.
                    LlamaModel? model = null;
                    try
                    {
                        // The marker file is written before the GPU is touched. If the process
                        // hangs or crashes during the attempt, the file stays behind and
                        // CheckGpuCrash blocks this card at the next start.
                        File.WriteAllText(GpuPendingFile, Hardware.Fingerprint);
                        model = new LlamaModel(resolved, gpuLayers: 99, threads, ContextSize,
                            AppPaths.PrefixCache, kvCacheInVram: null, backend: $"vulkan:{gpu.Name}@{gpu.Driver}");
                        // Eine echte Antwort belegt, dass die Karte rechnet.
                        model.Complete("Repeat the input.", "", "ok", maxTokens: 4, default);
                        File.Delete(GpuPendingFile);
                        return model;
                    }
                    catch (Exception failure)
                    {
                        // On any failure the marker is removed, because the attempt returned, and
                        // the load falls back to the CPU below; gpu is cleared so LoadedDevice
                        // reports the processor. A GPU model that loaded but failed its answer is
                        // released first.
                        model?.Dispose();
                        try { File.Delete(GpuPendingFile); } catch (IOException) { }
                        Log.Write($"Grafikkarte nicht nutzbar ({failure.GetType().Name}: {failure.Message}), KI auf dem Prozessor");
                        gpu = null;
                    }
                }
                var cpu = new LlamaModel(resolved, gpuLayers: 0, threads, ContextSize, AppPaths.PrefixCache, kvCacheInVram: null, backend: "cpu");
                // The CPU model also runs one short completion, so a broken model fails here
                // inside the try rather than on the first dictation, and is released there.
                try { cpu.Complete("Repeat the input.", "", "ok", maxTokens: 4, default); }
                catch { cpu.Dispose(); throw; }
                return cpu;
            };
            var llm = await Task.Run(open);
            // A model that finished loading after the tier changed or a newer load began is
            // disposed here and never assigned, because another LoadModelAsync now owns the engine
            // field.
            if (EffectiveModel != target || mine != loads) { llm.Dispose(); return; }
            engine = new LlamaCleanupEngine(llm);
            Pipeline = new DictationPipeline(engine, shared.Prompts(), log: msg => Log.Write("pipeline: " + msg), commandCleaner: null);
            LoadedDevice = gpu is null ? "Prozessor" : $"Grafikkarte ({gpu.Name})";
            // With a predecessor in use, history and statistics show the predecessor's name rather
            // than the chosen tier.
            runningBackend = fallback?.Backend ?? target.ToString();
            ModelStatus = fallback is null ? "bereit" : "bereit, vorerst mit " + CleanupModels.HistoryName(fallback.Value.Backend);
            Log.Write($"{llm.DisplayName} geladen in {clock.ElapsedMilliseconds} ms, {threads} Threads, " +
                      $"Kontext {ContextSize}, auf: {LoadedDevice}{(llm.IsHybrid ? ", Hybridmodell (Präfix ganz zurückladen, ohne Vorlesen und Lookup)" : "")}" +
                      $"{(llm.ThinkingOff ? ", ohne Denken (leerer Think-Block)" : "")}" +
                      $"{(Settings.Model == CleanupModel.Auto ? $" (automatisch: {Tier.Reason})" : "")}");
            Changed();
            _ = WarmAsync(engine);
            // Alte Modelle nur nach einem regulären Laden wegräumen, nie mit Aushilfe oder Umgebungsvariable.
            if (fallback is null && env is null) _ = RemoveRetiredAsync(loadStarted);
        }
        catch (Exception ex)
        {
            ModelStatus = "konnte nicht geladen werden";
            Log.Write($"Sprachmodell nicht geladen: {ex}");
            Changed();
        }
    }

    /// <summary>Lädt das Modell der gewählten Stufe nach und wechselt danach darauf.</summary>
    async Task DownloadSuccessorAsync(CleanupModel model, ModelSpec spec)
    {
        if (!await Models.EnsureAsync(spec))
        {
            Changed();
            return;
        }
        // Die Stufe muss während des Ladens noch die gewünschte sein, und der Download noch der erwartete.
        if (EffectiveModel != model || loadedModel != model || successor?.Spec != spec) return;
        // loadedModel is cleared because LoadModelAsync would otherwise return at once, seeing the
        // same tier already marked as loaded with an engine.
        loadedModel = null;
        await LoadModelAsync();
    }

    /// <summary>
    /// Löscht die nicht mehr genutzten Modelle und ihre Präfix-Zustände.
    /// </summary>
    async Task RemoveRetiredAsync(DateTime loadStarted)
    {
        // Im Entwicklungslauf nur mit eigenem Datenverzeichnis.
        if (AppPaths.IsDevelopmentBuild && Environment.GetEnvironmentVariable("RALVINOR_DATA_DIR") is null or "") return;
        try
        {
            var removed = await Models.RemoveRetiredAsync();
            if (removed.Count == 0) return;
            int states = await Task.Run(() => CleanupModels.RemovePrefixStates(AppPaths.PrefixCache, loadStarted));
            Log.Write($"Alte Modelle gelöscht: {string.Join(", ", removed)}, dazu {states} Präfix-Zustände");
        }
        catch (Exception ex) { Log.Write("Alte Modelle nicht gelöscht: " + ex.Message); }
    }

    /// <summary>
    /// Berechnet die Prompt-Präfixe im Voraus, damit das erste Diktat diese Kosten nicht trägt.
    /// </summary>
    async Task WarmAsync(LlamaCleanupEngine target)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Die Bereiche nach Häufigkeit der bisherigen Nutzung zuerst, je Sprache.
        var usage = History.Items.GroupBy(i => i.Category ?? "")
            .ToDictionary(g => g.Key, g => g.Count());
        var categories = Catalog.VisibleCategoryKeys(PackagesOn)
            .OrderByDescending(c => usage.GetValueOrDefault(c)).ToList();
        // The command prompt is always warmed first, with empty request text, since only its
        // prefix matters.
        var prompts = new List<PromptMessages> { Pipeline!.Prompts.CommandMessages(new CommandRequest("", "")) };
        // Each category is warmed for German, English and no language hint, in that order, so the
        // most used categories in German are ready first.
        foreach (var language in new string?[] { "de", "en", null })
            foreach (string category in categories)
                prompts.Add(PrefixFor(category, language, Options(category, null)));
        // Dazu der Präfix für verhörtes Englisch in deutschen Diktaten.
        if (Settings.Language != "en")
            foreach (string category in categories)
            {
                var options = Options(category, null);
                prompts.Add(PrefixFor("de", options.Resolved("de"), misheard: true));
            }
        // Different categories or languages can give identical prompts; duplicates are removed so
        // each prefix is computed once.
        prompts = prompts.DistinctBy(p => (p.System, p.UserPrefix)).ToList();

        string request = string.Join('\u0001', prompts.Select(p => p.System + '\u0002' + p.UserPrefix));
        // The same request against the same engine is already being warmed; starting it again
        // would compute the same prefixes twice.
        if (warming is { } running && running.Request == request && ReferenceEquals(running.Engine, target)) return;
        // A different request replaces the running one: it is cancelled and the new source is
        // stored before the await, so a later call sees this run.
        warming?.Source.Cancel();
        var cancel = new CancellationTokenSource();
        warming = (request, target, cancel);

        try
        {
            var result = await target.WarmAsync(prompts, cancel.Token);
            Log.Write($"{prompts.Count} Präfixe bereit in {clock.ElapsedMilliseconds} ms " +
                      $"({result.Computed} berechnet, {result.Present} vorhanden" +
                      (result.Interrupted > 0 ? $", {result.Interrupted}× für ein Diktat unterbrochen)" : ")"));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Log.Write($"Vorwärmen nach {clock.ElapsedMilliseconds} ms abgebrochen: neue Einstellungen");
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Write("Vorwärmen fehlgeschlagen: " + ex.Message);
            // warming is cleared only when it still refers to this run, so a failure here does not
            // erase the record of a newer warm run.
            if (ReferenceEquals(warming?.Source, cancel)) warming = null;
        }
    }

    /// <summary>Der Präfix eines Bereichs und einer Sprache, so wie er vorgewärmt wird.</summary>
    PromptMessages PrefixFor(string category, string? language, PipelineOptions options) => PrefixFor(
        language, options.Resolved(language));

    /// <summary>Der Präfix nach der aufgelösten Sprache. Mit <paramref name="misheard"/> der Präfix für
    /// verhörtes Englisch.</summary>
    PromptMessages PrefixFor(string? language, PipelineOptions options, bool misheard = false) =>
        Pipeline!.Prompts.CleanupMessages(new CleanupRequest
        {
            MisheardEnglish = misheard,
            Transcript = "",
            AppName = options.AppName,
            StyleInstruction = options.StyleInstruction,
            Dictionary = options.Dictionary.Select(e => e.Term).ToArray(),
            LanguageCode = language,
            CustomStyle = options.CustomStyle,
            OutputLanguageCode = options.OutputLanguage,
            Terms = options.Packs.IsEmpty && options.Project.IsEmpty ? [] : null,
            Specialty = options.Specialty,
        });

    /// <summary>Die gerade aktiven Wortschatz-Pakete.</summary>
    public IReadOnlySet<string> PackagesOn
    {
        get
        {
            var on = new HashSet<string>();
            foreach (var package in LicenseStatus.PackageOrder)
                if (PackageOn(package)) on.Add(package);
            return on;
        }
    }

    /// <summary>Die geladenen Wortlisten; ohne geladene Listen in Entwicklung oder ohne Lizenz die mitgelieferten.</summary>
    IReadOnlyList<Core.WordPack> WordLists() =>
        PackFiles.Packs.Count == 0 && (AppPaths.IsDevelopmentBuild || license is null)
            ? Core.WordPack.LoadDirectory(shared.PacksDirectory)
            : PackFiles.Packs;

    /// <summary>Lädt die aktuellen Wortschatzlisten vom Backend.</summary>
    public async Task UpdatePacksAsync(bool force = false)
    {
        var on = PackagesOn.Where(p => PackageLicense.HasWordLists(p, Entitlements)).ToHashSet();
        // Nothing is fetched without licensed word lists, without a licence manager, or in the
        // test path.
        if (on.Count == 0 || license is null || TestTarget is not null) return;
        if (!force)
        {
            if (!Settings.PacksAutoUpdate) return;
            // Automatic checks run at most once per day; a forced check skips both conditions.
            if (Settings.PacksLastCheck is { } last && DateTimeOffset.Now - last < TimeSpan.FromDays(1)) return;
        }
        bool changed = await PackFiles.CheckAsync(on);
        // The check time is saved only after a check without problems, so a failed check is
        // repeated next time.
        if (PackFiles.Problem is null)
        {
            Settings.PacksLastCheck = DateTimeOffset.Now;
            Settings.Save();
        }
        // Unchanged lists only refresh the status; changed lists rebuild the lexicons through
        // ApplySettings.
        if (!changed) { Changed(); return; }
        allPacks = WordLists();
        ApplySettings();
    }

    /// <summary>
    /// Was die Lizenz neu freischaltet, lädt sofort, statt auf den nächsten Tagesabgleich zu warten.
    /// </summary>
    void LoadMissingPacks()
    {
        var have = PackFiles.Packs.Select(p => p.Package).ToHashSet();
        if (PackagesOn.Any(p => PackageLicense.HasWordLists(p, Entitlements) && !have.Contains(p)))
            _ = UpdatePacksAsync(force: true);
    }

    /// <summary>
    /// Setzt die Fachwortschätze der aktiven Pakete zusammen, ausgenommen die abgeschalteten
    /// Teilbereiche.
    /// </summary>
    public void RebuildPacks()
    {
        var on = PackagesOn.Where(p => PackageLicense.HasWordLists(p, Entitlements)).ToHashSet();
        PackLexicons = PackCatalog.Lexicons(allPacks.Where(p => on.Contains(p.Package)
            && !Settings.DisabledLists.Contains(PackCatalog.Area(p.Id))), EnglishVariant);
    }

    /// <summary>Die Sprachgruppe der Regeln: Englisch, Deutsch (auch ohne Hinweis), sonst alle übrigen.</summary>
    static string DictationLanguage(string? code) => code switch
    {
        "en" => "en",
        "de" or null => "de",
        _ => "*",
    };

    /// <summary>Nach Aenderungen in den Einstellungen die abgeleiteten Werte nachziehen (Tastenkuerzel, Modell, Wortschaetze).</summary>
    public void SettingsChanged(bool modelMayHaveChanged = false)
    {
        Settings.Save();
        Autostart.Apply(Settings.StartWithWindows);
        ApplySettings(modelMayHaveChanged);
    }

    void ApplySettings(bool modelMayHaveChanged = false)
    {
        // Missing lists are fetched only for installed runs with a licence manager.
        if (license is not null && !AppPaths.IsDevelopmentBuild) LoadMissingPacks();
        RebuildPacks();
        History.Prune(Settings);
        ApplyKeys();
        // A possible model change reloads, which warms by itself; otherwise only the prefixes are
        // warmed again for the new settings.
        if (modelMayHaveChanged) _ = LoadModelAsync(); else if (engine is not null) _ = WarmAsync(engine);
        Changed();
    }

    public KeyboardHook? Keys { get; set; }

    public void ApplyKeys()
    {
        if (Keys is null) return;
        bool fullRate = Entitlements.IsEnabled(FeatureId.CustomHotkeys);
        Keys.DictationKey = Settings.VirtualKey(Settings.Key);
        Keys.Shortcuts = Settings.ShortcutMap;
        // Hands-free and command keys need the CustomHotkeys feature; without it they are cleared.
        Keys.HandsFreeKey = fullRate && Settings.HandsFreeKey is { } free ? (uint)Settings.VirtualKey(free) : null;
        Keys.TapStartsHandsFree = Settings.TapStartsHandsFree;
        Keys.CommandKey = fullRate && Settings.CommandKey is { } command ? (uint)Settings.VirtualKey(command) : null;
    }

    // MARK: Bereich und Optionen

    /// <summary>Der Bereich eines Fensters: eigene Zuordnung, Fernbetrieb oder Katalog.</summary>
    public string CategoryFor(ForegroundApp app)
    {
        string process = app.Process.ToLowerInvariant();
        // Process names are compared lower-case, so the mapping matches regardless of case.
        if (Settings.AppCategories.GetValueOrDefault(process) is { } chosen)
        {
            // Eine Zuordnung in ein Paket, das nicht aktiv ist, entfällt.
            if (Catalog.Categories.GetValueOrDefault(chosen)?.Package is not { } package || PackagesOn.Contains(package))
                return chosen;
        }
        // Im Fernbetrieb gilt der eine aktive vertrauliche Bereich.
        if (Catalog.IsRemoteClient(app.BundleId) && RemoteModeApplies
            && PackageOn("medical") != PackageOn("legal"))
            return PackageOn("medical") ? "medical" : "legal";
        return Catalog.CategoryFor(app.BundleId, app.Title);
    }

    public Core.PipelineOptions Options(string category, ForegroundApp? app, StyleLevel? levelOverride = null)
    {
        var access = Entitlements;
        var overrides = Settings.CategoryOptions.GetValueOrDefault(category);
        StyleLevel level = levelOverride ?? Settings.LevelFor(Catalog, category);

        bool email = Settings.EmailLayout && Catalog.HasLayout(category);

        // Coding-Bereich: Projektwortschatz, englische Prompts und Bezeichner gelten nur hier.
        bool coding = PackageOn("coding");
        var codingTool = app is null ? null : Catalog.CodingToolFor(app.BundleId);
        bool englishPrompts = coding && access.IsEnabled(FeatureId.PromptTranslation)
            && codingTool switch
            {
                StyleCatalog.CodingTool.Editor => Settings.EnglishPromptsInEditors,
                StyleCatalog.CodingTool.Terminal => Settings.EnglishPromptsInTerminals,
                _ => false,
            };

        string? projectId = coding && codingTool is not null && app is not null ? ProjectIdFor(app) : null;
        var rulesOn = new HashSet<string>();
        // No package rules apply in the code category.
        if (category != "code")
            foreach (string package in PackageLicense.RulesFeature.Keys)
                if (RulesOn(package)) rulesOn.Add(package);
        EnglishVariant variant = EnglishVariant;
        var bySetup = PipelineOptions.LanguageSetup.All(PackLexicons, rulesOn, shared.Specialties(), sectionNames, variant);
        // Rules group: en, de (also when unknown), otherwise the shared group for all other
        // languages.
        var setup = bySetup[DictationLanguage(LanguageHint)];
        return new PipelineOptions
        {
            UseLlm = EffectiveModel != CleanupModel.Off,
            Dictionary = projectId is not null && access.IsEnabled(FeatureId.ProjectProfiles)
                ? [.. Projects.Dictionary(projectId), .. ActiveDictionary]
                : ActiveDictionary,
            Snippets = projectId is not null && access.IsEnabled(FeatureId.ProjectProfiles)
                ? ProjectStore.Merged(Projects.Snippets(projectId), ActiveSnippets)
                : ActiveSnippets,
            Project = projectId is not null && access.IsEnabled(FeatureId.RepoVocabulary)
                ? Projects.Vocabulary(projectId)
                : PackLexicon.Empty,
            AppName = Catalog.PromptLabel(category),
            StyleInstruction = Catalog.Instruction(category, level, email),
            EmailLayout = email,
            CustomStyle = access.IsEnabled(FeatureId.CustomStyleInstructions)
                ? PromptBuilder.NormalizedCustomStyle(overrides?.CustomStyle) : null,
            OutputLanguage = englishPrompts ? "en" : access.IsEnabled(FeatureId.OutputLanguage) ? overrides?.OutputLanguage : null,
            KeepIdentifiers = englishPrompts,
            Packs = setup.Packs,
            Rules = rulesOn,
            Specialty = setup.Specialty,
            Casing = coding && access.IsEnabled(FeatureId.CasingCommands),
            Shell = coding && access.IsEnabled(FeatureId.TerminalMode) && Settings.TerminalMode
                && codingTool == StyleCatalog.CodingTool.Terminal && app is not null && !Catalog.ShowsAgent(app.Title),
            Headings = setup.Headings,
            HeadingsNotAfter = setup.HeadingsNotAfter,
            ByLanguage = bySetup,
            RulesLanguage = LanguageHint ?? "de",
            DictationLanguage = Settings.Language != "auto" ? Settings.Language : null,
            EnglishVariant = variant,
            IgnoreBackgroundVoices = Settings.IgnoreBackgroundVoices,
            BuiltInDictionary = builtInDictionary,
        };
    }

    /// <summary>Das Projekt des Fensters, mit dem letzten Treffer zwischengespeichert.</summary>
    string? ProjectIdFor(ForegroundApp app)
    {
        if (!PackageOn("coding") || (!Entitlements.IsEnabled(FeatureId.RepoVocabulary) && !Entitlements.IsEnabled(FeatureId.ProjectProfiles))) return null;
        // The cached hit is reused for the same window and title, unless its project has been
        // removed meanwhile; a cached miss is also reused.
        if (lastProject is { } hit && hit.Window == app.Window && hit.Title == app.Title
            && (hit.Id is null || Projects.Project(hit.Id) is not null))
            return hit.Id;
        string? root = ProjectLocator.Locate(app.Title, Projects.Projects.Select(p => p.Path),
            EditorWorkspaces.Recent());
        var project = root is null ? null : Projects.Register(root);
        // A log line is written only when the project changes.
        if (project?.Id != lastProject?.Id)
            Log.Write(project is null ? "Kein Projekt im Fenstertitel" : $"Projekt: {project.Name} ({project.Terms} Begriffe)");
        lastProject = new ProjectHit(app.Window, app.Title, project?.Id);
        return project?.Id;
    }

    sealed record ProjectHit(nint Window, string Title, string? Id);

    // MARK: Notizen

    public void ToggleNoteDictation()
    {
        if (State == Phase.Recording)
        {
            // While recording, the note key only stops a note dictation; an ordinary recording is
            // left alone.
            if (DictatingIntoNote) OnFinished();
            return;
        }
        if (State != Phase.Ready) return;
        DictatingIntoNote = true;
        OnStarted(KeyboardHook.Gesture.HandsFree);
        // If the recording could not start, note mode is cleared again so the next normal
        // dictation does not go into the note.
        if (State != Phase.Recording) DictatingIntoNote = false;
        Changed();
    }

    void IntoNote(Core.DictationResult result, double seconds, bool limitReached, string timing)
    {
        // An empty result adds no empty note.
        if (result.FinalText.Length == 0) { pill.ShowMessage("Nichts erkannt"); return; }
        if (NoteTextHandler is { } into) into(result.FinalText); else Notes.Add(result.FinalText);
        Log.Write($"Diktat in eine Notiz: {result.FinalText.Length} Zeichen · {seconds:F1} s Audio{timing}" +
                  Log.Dictated(("roh", result.RawText), ("final", result.FinalText)));
        // Zaehlung wie fuer ein eingefuegtes Diktat, mit dem Bereich Notizen
        Stats.Add(new StatsStore.Entry(DateTime.Now, TextTransforms.WordCount(result.FinalText), seconds,
            L.T("Notizen"), result.SnippetUsed, 0, result.DictionaryHits, result.TranscribeMs,
            result.CleanupMs, 0), Settings);
        // Note dictations count against the weekly quota like pasted ones; without a licence
        // manager nothing is counted.
        int blocked = license is { } manager
            ? (int)manager.Quota.Record(WordQuota.CountedWords(result.FinalText), Entitlements.WeeklyWords, DateTimeOffset.Now) : 0;
        if (blocked is not 0) Changed();
        if (blocked is 2) pill.ShowMessage("Wochenlimit erreicht. Mit Pro unbegrenzt.", PillWindow.Tone.Warning);
        else if (limitReached) pill.ShowMessage(UpgradeHints.LengthLimitReached(Entitlements.IsEnabled(FeatureId.LongDictation)), PillWindow.Tone.Warning);
        else pill.Hide();
    }

    // MARK: Gesten

    /// <summary>Beginn einer Aufnahme, oder der zweite Tipp, der sie zur Freihand-Aufnahme macht.</summary>
    public void OnStarted(KeyboardHook.Gesture started)
    {
        // Kurz nach dem Stopp durch die Längengrenze löst die gehaltene Taste keine neue Aufnahme aus.
        if (Environment.TickCount64 - lastAutoStop < 1500) return;

        if (State == Phase.Loading) { Log.Write("Taste während des Ladens (" + SpeechStatus + ")"); pill.ShowMessage("Spracherkennung lädt noch …"); Keys?.Reset(); return; }
        if (State == Phase.Failed) { pill.ShowMessage("Spracherkennung nicht verfügbar, siehe Infobereich", PillWindow.Tone.Warning); Keys?.Reset(); return; }

        // Zweiter Tipp: die Aufnahme laeuft schon und wird zur Freihand-Aufnahme.
        if (State == Phase.Recording && awaitingSecondTap && started == KeyboardHook.Gesture.HandsFree)
        {
            awaitingSecondTap = false;
            secondTapTimer.Stop();
            gesture = started;
            // Before the announce delay the pill is not shown yet, so the label cannot just be
            // changed; Announce shows it with the hands-free label.
            if (announced) pill.SetRecordingLabel(LabelFor(started));
            else Announce();
            return;
        }
        // Statt des zweiten Tipps kam eine andere Geste: die angetippte Aufnahme verwerfen.
        if (State == Phase.Recording && awaitingSecondTap) DropTap();
        if (State != Phase.Ready) { Log.Write($"Taste ignoriert ({State})"); Keys?.Reset(); return; }
        // Der Befehlsmodus gehört zum Pro-Umfang.
        if (started == KeyboardHook.Gesture.Command && !Entitlements.IsEnabled(FeatureId.CommandMode))
        {
            pill.ShowMessage("Den Befehlsmodus gibt es mit Pro.", PillWindow.Tone.Warning); Keys?.Reset(); return;
        }
        // Das Wochenkontingent; ohne Verwaltung gibt es keine Sperre.
        if (license is not null && !license.Quota.CanStart(Entitlements.WeeklyWords, DateTimeOffset.Now))
        { pill.ShowMessage("Wochenlimit erreicht. Mit Pro unbegrenzt.", PillWindow.Tone.Warning); Keys?.Reset(); return; }

        // Die Korrekturbeobachtung des vorigen Diktats endet mit dem nächsten.
        corrections.Finish("nächstes Diktat");

        gesture = started;

        // The recorder is started before the state changes; if no microphone works, the state
        // stays Ready and the key handler is reset.
        try { recorder.Start(Settings.InputDeviceId, Settings.FallbackInputs.Select(d => d.Id)); }
        catch (Exception ex)
        {
            Log.Write("Aufnahme nicht möglich: " + ex.Message);
            pill.ShowMessage("Kein Mikrofon gefunden.", PillWindow.Tone.Warning);
            Keys?.Reset();
            return;
        }
        State = Phase.Recording;
        recordingClock.Restart();
        limitTimer.Start();
        // The window at key press is kept for chunk processing and warming; the paste target is
        // read again when the key is released.
        startTarget = ForegroundApp.Current();
        chunked = null;

        // Den Präfix der Geste schon beim Drücken vorbereiten.
        WarmFor(started, startTarget);

        // Der gesprochene Anfang wird schon verarbeitet, solange gesprochen wird.
        if (started != KeyboardHook.Gesture.Command) chunkTimer.Start();

        // The recording starts silently: sound, ducking and pill come only after AnnounceDelay, so
        // a quick tap that is dropped leaves no trace.
        announced = false;
        announceTimer.Start();
        Changed();
    }

    /// <summary>Kündigt die Aufnahme an: Ton, leiseres Audio und Pille.</summary>
    void Announce()
    {
        announceTimer.Stop();
        // A recording that has ended, was already announced, or is a tap still waiting for its
        // second tap is not announced; the second tap announces it itself.
        if (State != Phase.Recording || announced || awaitingSecondTap) return;
        announced = true;
        if (Settings.LowerAudioWhileRecording) AudioDucker.Lower();
        SoundEffects.PlayStart(Settings);
        pill.ShowRecording(DictatingIntoNote ? "In die Notiz · Stopp zum Beenden" : LabelFor(gesture),
            gesture == KeyboardHook.Gesture.Command);
    }

    /// <summary>Die Diktiertaste wurde in einem Administratorfenster gedrückt und kam nicht an.</summary>
    public void OnMissedInElevatedWindow()
    {
        Log.Write("Diktiertaste in " + ForegroundApp.Current().Process + " nicht erkannt: läuft als Administrator");
        pill.ShowMessage("Das Programm läuft als Administrator. Dort erkennt RalviNor die Diktiertaste nicht.",
            PillWindow.Tone.Warning, TimeSpan.FromSeconds(4));
    }

    static string KindTag(KeyboardHook.Gesture kind) => kind == KeyboardHook.Gesture.HandsFree ? " Freihand" : "";

    static string LabelFor(KeyboardHook.Gesture gesture) => gesture switch
    {
        KeyboardHook.Gesture.HandsFree => "Freihand · Taste zum Beenden",
        KeyboardHook.Gesture.Command => "Befehl",
        _ => "Höre zu",
    };

    /// <summary>Wechsel einer laufenden Aufnahme in den Befehlsmodus.</summary>
    public void OnSwitchedToCommand()
    {
        if (State != Phase.Recording) return;
        if (!Entitlements.IsEnabled(FeatureId.CommandMode))
        {
            StopRecordingQuietly();
            pill.ShowMessage("Den Befehlsmodus gibt es mit Pro.", PillWindow.Tone.Warning);
            return;
        }
        gesture = KeyboardHook.Gesture.Command;
        CancelChunks();
        if (announced) pill.SetCommand();
    }

    /// <summary>Bricht eine Aufnahme ab; eine noch nicht angekündigte still.</summary>
    public void OnCancelled()
    {
        if (State != Phase.Recording) return;
        // A tap still waiting for its second tap is dropped quietly.
        if (awaitingSecondTap) { DropTap(); return; }
        bool wasPaused = paused;
        bool wasAnnounced = announced;
        StopRecordingQuietly();
        // An unannounced recording is cancelled without a message, as the user saw nothing start.
        if (!wasAnnounced)
        {
            Log.Write($"Aufnahme nach {recordingClock.Elapsed.TotalMilliseconds:F0} ms still abgebrochen (Tastenkürzel)");
            return;
        }
        if (wasPaused) Log.Write("Pausiertes Diktat verworfen");
        pill.ShowMessage(wasPaused ? "Verworfen" : "Abgebrochen");
    }

    /// <summary>Ein kurzer Tipp: auf den zweiten warten.</summary>
    public void OnTapped()
    {
        if (State != Phase.Recording) return;
        awaitingSecondTap = true;
        secondTapTimer.Start();
    }

    /// <summary>Kein zweiter Tipp: die angetippte Aufnahme still verwerfen.</summary>
    void DropTap()
    {
        secondTapTimer.Stop();
        // The timer can tick after the second tap was handled; then there is nothing to drop.
        if (!awaitingSecondTap) return;
        awaitingSecondTap = false;
        if (State != Phase.Recording) return;
        StopRecordingQuietly();
        pill.Hide();
    }

    /// <summary>Der Startpunkt des Vorlesens während der Aufnahme.</summary>
    static readonly TimeSpan ReadAheadStart = TimeSpan.FromSeconds(1);
    volatile bool readingAhead;

    /// <summary>Der gesprochene Anfang wird schon verarbeitet, solange das Diktat noch lauft.</summary>
    void AdvanceChunks()
    {
        // Command recordings never use chunks; the timer stops itself so it does not keep ticking.
        if (State != Phase.Recording || gesture == KeyboardHook.Gesture.Command) { chunkTimer.Stop(); return; }
        if (speech is null || Pipeline is null) return;

        // During the first 8 seconds only a read-ahead runs; from then on the recording is
        // processed in chunks while the speaker continues.
        if (recordingClock.Elapsed < ChunkingStart)
        {
            // Vor den Abschnitten wird schon vorgelesen.
            ReadAhead(SamplesSoFar(), startTarget ?? ForegroundApp.Current());
            return;
        }
        // The chunked dictation is created once per recording, at the first tick after 8 seconds,
        // with the options of the window at key press.
        chunked ??= StartChunks(startTarget ?? ForegroundApp.Current());
        chunked.AdvanceAsync(SamplesSoFar());
    }

    /// <summary>Die Aufnahme bis jetzt. Der Prüfpfad speist sie schrittweise aus der Tondatei.</summary>
    float[] SamplesSoFar()
    {
        if (TestAudio is not { } simulated) return recorder.RecordedSamples();
        // The test audio is revealed at 16000 samples per second of elapsed time; after 2.5 s that
        // is 40000 samples, capped at the file length.
        int available = (int)(recordingClock.Elapsed.TotalSeconds * Wav.SampleRate);
        return simulated[..Math.Min(simulated.Length, available)];
    }

    /// <summary>
    /// Erkennt den bisherigen Anfang und lässt das Modell den Prompt schon während des Diktats vorausberechnen.
    /// </summary>
    void ReadAhead(float[] samples, ForegroundApp target)
    {
        // One read-ahead at a time, and only with at least one second of audio, 16000 samples, and
        // a loaded model, pipeline and recogniser.
        if (readingAhead || samples.Length < ReadAheadStart.TotalSeconds * Wav.SampleRate
            || engine is not { } model || Pipeline is not { } pipeline || speech is not { } recognizer) return;
        var options = Options(CategoryFor(target), target);
        string? hint = Settings.Language == "auto" ? null : Settings.Language;
        // The flag is set on the dispatcher thread before the task starts and cleared by the task
        // in finally, so the next tick may start another read-ahead.
        readingAhead = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // The read-ahead result is only used to precompute the prompt; the final
                // transcript is made again at the end.
                var (raw, _) = recognizer.Transcribe(samples, options.IgnoreBackgroundVoices, false);
                if (pipeline.ReadAheadMessages(raw, options, hint) is { } pair)
                    await model.ReadAheadAsync(pair.System, pair.UserPrefix, pair.User);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write("Vorlesen: " + ex.Message); }
            finally { readingAhead = false; }
        });
    }

    /// <summary>Der Präfix der gerade begonnenen Geste wird geladen, während gesprochen wird.</summary>
    void WarmFor(KeyboardHook.Gesture started, ForegroundApp target)
    {
        if (engine is not { } model || Pipeline is not { } pipeline) return;
        // The command prompt needs no category; a dictation warms the prefix of the window's
        // category in the expected language, German when unknown.
        var prompt = started == KeyboardHook.Gesture.Command
            ? pipeline.Prompts.CommandMessages(new CommandRequest("", ""))
            : PrefixFor(CategoryFor(target), LanguageHint ?? "de", Options(CategoryFor(target), target));
        _ = Task.Run(async () =>
        {
            try { await model.LoadPrefixAsync(prompt); }
            catch (Exception ex) when (ex is not ObjectDisposedException) { Log.Write("Vorwärmen: " + ex.Message); }
            catch (ObjectDisposedException) { }
        });
    }

    /// <summary>Die voraussichtliche Diktiersprache: die eingestellte, sonst die des letzten Diktats.</summary>
    string? LanguageHint => Settings.Language != "auto" ? Settings.Language
        : History.Items.Select(item => item.LanguageCode).FirstOrDefault(code => code is not null);

    ChunkedDictation StartChunks(ForegroundApp target)
    {
        Log.Write("Langes Diktat: Abschnitte werden während des Sprechens verarbeitet");
        return new ChunkedDictation(Pipeline!, speech!,
            Options(CategoryFor(target), target),
            log: msg => Log.Write("    " + msg));
    }

    void CancelChunks()
    {
        chunkTimer.Stop();
        chunked?.Cancel();   // beendet auch eine noch laufende Erkennung
        chunked = null;
    }

    /// <summary>Die Aufnahme beenden, ohne etwas zu melden: für Abläufe, die ihre eigene Meldung haben.</summary>
    void StopRecordingQuietly()
    {
        EndPause();
        awaitingSecondTap = false;
        secondTapTimer.Stop();
        announceTimer.Stop();
        // Marking it as announced stops a late timer tick, or a later Announce call, from showing
        // a pill for a recording that has ended.
        announced = true;   // kam die Ansage noch nicht, kommt sie auch nicht mehr
        limitTimer.Stop();
        // Chunks are cancelled before the recorder stops, so no chunk keeps recognising audio of a
        // dropped recording.
        CancelChunks(); recorder.Stop();
        AudioDucker.Restore();
        DictatingIntoNote = false;
        State = Phase.Ready;
        Changed();
    }

    /// <summary>Die Aufnahme bis zur Diktierlaengsgrenze; davor warnt das Pill.</summary>
    void CheckLimit()
    {
        // The timer stops itself once the recording has ended by any other path.
        if (State != Phase.Recording) { limitTimer.Stop(); return; }
        var phase = DictationLimit.PhaseAt(recordingClock.Elapsed, Entitlements);
        if (phase.Kind is DictationLimit.Kind.Stop)
        {
            // The stop time is kept for the 1500 ms guard in OnStarted, and the keyboard hook is
            // reset so the still held key counts as released.
            lastAutoStop = Environment.TickCount64;
            Keys?.Reset();
            Log.Write($"Aufnahme an der Längengrenze beendet ({Entitlements.MaxDictationSeconds} s)");
            OnFinished(limitReached: true);
        }
        else if (phase.Kind is DictationLimit.Kind.Countdown)
            pill.SetRecordingLabel(DictationLimit.Format(phase.Seconds), flash: true);
    }

    /// <summary>
    /// The public handler awaits the finish so exceptions surface in the async void method.
    /// </summary>
    public async void OnFinished() { await FinishAsync(limitReached: false); }
    void OnFinished(bool limitReached) => FinishAsync(limitReached);

    async Task FinishAsync(bool limitReached)
    {
        // Guards against a second finish, for example the length limit and a key release arriving
        // together.
        if (State != Phase.Recording) return;
        EndPause();
        limitTimer.Stop();
        chunkTimer.Stop();
        awaitingSecondTap = false;
        secondTapTimer.Stop();
        // Fertige Abschnitte werden übernommen, der Rest wird erkannt.
        var chunks = gesture == KeyboardHook.Gesture.Command ? null : chunked;
        chunked = null;
        var released = System.Diagnostics.Stopwatch.StartNew();
        var elapsed = recordingClock.Elapsed;
        State = Phase.Processing;

        // Stopping the recorder runs on a background thread while sound and pill react at once;
        // the wait for the audio comes after.
        var stopped = Task.Run(recorder.Stop);

        // The end sound plays only for a recording whose start was announced; a quick press ends
        // as silently as it began.
        var announcedForEnd = announced;
        announceTimer.Stop();   // kam die Ansage noch nicht, kommt sie auch nicht mehr
        announced = true;
        AudioDucker.Restore();
        if (announcedForEnd) SoundEffects.PlayEnd(Settings);

        pill.ShowProcessing(gesture == KeyboardHook.Gesture.Command ? "Überarbeite …" : "Schreibe …");

        var audio = await stopped;
        stopMs = released.ElapsedMilliseconds;
        // In the test path the file replaces the recorded audio in full.
        if (TestAudio is { } testAudio) audio = testAudio;
        // Recordings under 250 ms are dropped without a message; chunks already started are
        // cancelled.
        if (elapsed < MinimumRecording)
        {
            chunks?.Cancel();
            DictatingIntoNote = false;
            State = Phase.Ready; pill.Hide(); Changed(); return;
        }

        // The paste target is the window in front at release time, which may differ from the
        // window at key press.
        var target = ForegroundApp.Current();   // beim Freigeben, für das Einfügen
        LastRecording = audio;
        LastTarget = target;
        await ProcessAsync(audio, target, gesture, limitReached, chunks, released);
    }

    /// <summary>Eine Aufnahme erneut verarbeiten, als normales Diktat.</summary>
    public async Task ReprocessAsync(float[] samples, ForegroundApp target)
    {
        if (State != Phase.Ready) return;
        await ProcessAsync(samples, target, KeyboardHook.Gesture.Dictation, limitReached: false);
    }

    async Task ProcessAsync(float[] samples, ForegroundApp target, KeyboardHook.Gesture kind, bool limitReached,
        ChunkedDictation? chunks = null, System.Diagnostics.Stopwatch? released = null)
    {
        State = Phase.Processing;
        Changed();
        bool command = kind == KeyboardHook.Gesture.Command;
        // Commands always work on a selection in the target window, never into a note.
        bool intoNote = DictatingIntoNote && !command;
        pill.ShowProcessing(command ? "Überarbeite …" : "Schreibe …");

        var total = System.Diagnostics.Stopwatch.StartNew();
        // Audio length at 16000 samples per second: 48000 samples give 3.0 s.
        double seconds = samples.Length / (double)Wav.SampleRate;
        try
        {
            // Fertige Abschnitte mitnehmen, die Erkennung vervollständigen, dann zusammenführen.
            if (chunks is { SectionCount: > 0 })
            {
                string sectionCategory = CategoryFor(startTarget ?? target);
                var joined = await chunks.FinishAsync(samples);
                if (joined.FinalText.Length == 0) { pill.ShowMessage("Nichts erkannt"); return; }
                if (intoNote)
                {
                    IntoNote(joined, seconds, limitReached,
                        $" in {chunks.SectionCount} Abschnitten · Warten auf die KI {joined.CleanupMs} ms");
                    return;
                }
                var joinedText = InsertionFor(joined, target, sectionCategory);
                bool joinedDone = await InsertAsync(joinedText, target);
                long joinedMs = total.ElapsedMilliseconds;
                Log.Write($"{target.Process} [{sectionCategory}]{KindTag(kind)} {seconds:F1} s Audio in {chunks.SectionCount} Abschnitten · Rest-STT {joined.TranscribeMs} ms · Warten auf die KI {joined.CleanupMs} ms{ModelTimings()} · gesamt {joinedMs} ms{SinceRelease(released)}{MemoryNote()}" +
                          Log.Dictated(("roh", joined.RawText), ("final", joined.FinalText)));
                var joinedItem = Record(joined, target, sectionCategory, kind, seconds, joined.UsedLlm);
                if (joinedDone)
                    WatchCorrections(joinedText.Plain, target, sectionCategory, joinedItem);
                if (joinedDone) Dictated?.Invoke(new(joined.RawText, joinedText.Plain, kind == KeyboardHook.Gesture.HandsFree, false));
                AfterInsert(joined, joinedText, joinedDone, limitReached, () => PackageTip(joined, sectionCategory, target), released?.Elapsed ?? total.Elapsed, target);
                return;
            }
            // Chunks without a finished section are cancelled, and the whole recording is
            // recognised at once below.
            chunks?.Cancel();

            // Im Befehlsmodus die Markierung schon während der Erkennung kopieren; nicht im Fernzugriff
            // und nur mit KI-Überarbeitung.
            Task<string?>? selectionCopy = command && !Catalog.IsRemoteClient(target.BundleId) && Pipeline?.Cleaner is not null
                ? ClipboardText.CopySelectionAsync() : null;

            // Die Erkennung auf einem Hintergrundfaden.
            bool ignoreBackground = Settings.IgnoreBackgroundVoices;
            var (raw, transcribeMs) = await Task.Run(() => speech!.Transcribe(samples, ignoreBackground, true));
            if (raw.Length == 0)
            {
                Log.Write($"{target.Process}: {seconds:F1} s Audio, nichts erkannt");
                pill.ShowMessage("Nichts erkannt");
                return;
            }

            string category = CategoryFor(target);
            var options = Options(category, target);
            var pipeline = Pipeline!;
            string? hintLanguage = LanguageHint;
            if (command)
            {
                await RunCommandAsync(raw, (int)transcribeMs, options, target, pipeline, seconds, total, selectionCopy);
                return;
            }

            // The engine's call counter before cleanup; a higher count after it shows the model
            // really ran, even if its result was then rejected.
            int calls = engine?.Calls ?? 0;
            var result = await pipeline.CleanupAsync(raw, (int)transcribeMs, options, hintLanguage);
            // Ob das Modell tatsächlich gerechnet hat, zeigt der Aufrufzähler.
            bool modelUsed = (engine?.Calls ?? 0) > calls;

            if (intoNote)
            {
                IntoNote(result, seconds, limitReached,
                    $" · STT {transcribeMs} ms · KI {result.CleanupMs} ms ({(!modelUsed ? "Regeln" : result.UsedLlm ? engine!.DisplayName : "Modell verworfen, Regeln")})");
                return;
            }

            var text = InsertionFor(result, target, category);
            bool inserted = await InsertAsync(text, target);
            long totalMs = total.ElapsedMilliseconds;

            // Three cases: rules only, the model's text, or the model ran but its text was
            // discarded and rules were used.
            string backendLabel = !modelUsed ? "Regeln" : result.UsedLlm ? engine!.DisplayName : "Modell verworfen, Regeln";
            Log.Write($"{target.Process} [{category}]{KindTag(kind)} {seconds:F1} s Audio · STT {transcribeMs} ms · KI {result.CleanupMs} ms ({backendLabel}){(modelUsed ? ModelTimings() : "")} · gesamt {totalMs} ms{SinceRelease(released)} · Mikrofon: {recorder.DeviceName}{MemoryNote()}" +
                      Log.Dictated(("roh", raw), ("final", result.FinalText)));

            var item = Record(result, target, category, kind, seconds, modelUsed);
            if (inserted) WatchCorrections(text.Plain, target, category, item);
            if (inserted) Dictated?.Invoke(new(raw, text.Plain, kind == KeyboardHook.Gesture.HandsFree, false));
            AfterInsert(result, text, inserted, limitReached, () => PackageTip(result, category, target), released?.Elapsed ?? total.Elapsed, target);
        }
        catch (Exception ex)
        {
            Log.Write($"Fehler bei der Verarbeitung: {ex}");
            pill.ShowMessage("Fehler, siehe Protokoll", PillWindow.Tone.Warning);
        }
        finally
        {
            // Note mode ends here whatever path was taken, including exceptions and early returns.
            if (intoNote) DictatingIntoNote = false;
            State = Phase.Ready;
            Changed();
            // Prüfpfad: eine hängende Pille nachstellen.
            if (TestStuckPill) pill.ShowProcessing("Schreibe …");
            // Eine wartende Update-Meldung erst nach dem Diktat zeigen.
            Task.Delay(2500).ContinueWith(_ => dispatcher.TryEnqueue(NotifyUpdate));
        }
    }

    /// <summary>Meldung, wenn nach der Verarbeitung nichts einzufügen blieb.</summary>
    void NothingToInsert(ForegroundApp target)
    {
        Log.Write($"{target.Process}: nichts einzufügen (leerer Text)");
        pill.ShowMessage("Nichts erkannt");
    }

    /// <summary>
    /// Die Messwerte des letzten Modellaufrufs für das Protokoll.
    /// </summary>
    string ModelTimings()
    {
        var metrics = engine?.Model.Last;
        if (metrics is null) return "";
        // Average time per forward step; zero steps give zero instead of a division by zero.
        long msPerStep = metrics.ForwardPasses > 0 ? metrics.GenerateMs / metrics.ForwardPasses : 0;
        return $" [Präfix {metrics.RestoreMs} ms · Einlesen {metrics.PromptTokens - metrics.CachedTokens} Tokens {metrics.PromptMs} ms · Erzeugen {metrics.GeneratedTokens} Tokens {metrics.GenerateMs} ms in {metrics.ForwardPasses} Schritten à {msPerStep} ms, Entwurf {metrics.AcceptedTokens}/{metrics.DraftedTokens}{(metrics.Copied > 0 ? $", {metrics.Copied} aus der Vorab-Überarbeitung" : "")}{(metrics.Speculated ? ", vorab fertig" : "")}]";
    }

    /// <summary>Der Speicherbedarf des Prozesses für das Protokoll.</summary>
    static string MemoryNote()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // Sizes in decimal gigabytes: 1500000000 bytes show as 1.5 GB.
        return $" · Speicher {process.WorkingSet64 / 1_000_000_000.0:F1} GB (Spitze {process.PeakWorkingSet64 / 1_000_000_000.0:F1} GB, privat {process.PrivateMemorySize64 / 1_000_000_000.0:F1} GB)";
    }

    /// <summary>Die Wartezeit ab dem Loslassen der Taste.</summary>
    string SinceRelease(System.Diagnostics.Stopwatch? released)
        => released is null ? "" : $" (ab Loslassen {released.ElapsedMilliseconds} ms, davon Aufnahme beenden {stopMs} ms)";

    HistoryItem Record(Core.DictationResult result, ForegroundApp target, string category, KeyboardHook.Gesture kind, double seconds, bool modelUsed)
    {
        var item = new HistoryItem
        {
            RawText = result.RawText, FinalText = result.FinalText,
            AppName = target.DisplayName, BundleID = target.Process,
            Category = category,
            AudioSeconds = seconds, TranscribeMs = result.TranscribeMs, CleanupMs = result.CleanupMs,
            Kind = kind == KeyboardHook.Gesture.HandsFree ? DictationKind.HandsFree
                 : kind == KeyboardHook.Gesture.Command ? DictationKind.Command
                 : DictationKind.Dictation,
            UsedLLM = result.UsedLlm,
            Backend = !modelUsed ? null : runningBackend ?? EffectiveModel.ToString(),
            LanguageCode = result.LanguageCode,
            SnippetUsed = result.SnippetUsed,
            DictionaryHits = result.DictionaryHits,
            AiChangedWords = result.UsedLlm ? TextTransforms.ChangedWordCount(result.RawText, result.FinalText) : 0,
        };
        lastText = item.FinalText;
        History.Add(item, Settings);
        // Befehle zählen nicht in der Statistik.
        if (kind != KeyboardHook.Gesture.Command)
            Stats.Add(new StatsStore.Entry(item.Date, item.WordCount, seconds, item.AppName,
                item.SnippetUsed, item.AiChangedWords, item.DictionaryHits, item.TranscribeMs, item.CleanupMs, 0), Settings);
        return item;
    }

    // MARK: Korrekturbeobachtung

    DateTime watchedDate;   // Eintragsdatum des gerade beobachteten Diktats (für die Statistik)

    /// <summary>
    /// Beobachtet die Nachkorrekturen des Nutzers am eingefügten Text.
    /// </summary>
    void WatchCorrections(string text, ForegroundApp target, string category, HistoryItem item)
    {
        // Learning in the code category needs its own setting.
        if (!Settings.AutoLearn || (category == "code" && !Settings.AutoLearnInCode)) return;
        // Nicht im Prüfpfad, nicht im Fernzugriff und nicht ohne Fenster.
        if (TestTarget is not null || Catalog.IsRemoteClient(target.BundleId) || target.Window == 0) return;
        // The process id lets the observer follow the target window's process.
        Native.GetWindowThreadProcessId(target.Window, out uint pid);
        watchedDate = item.Date;
        corrections.Start(text, (int)pid, item.Id, item.AppName);
    }

    /// <summary>
    /// Zählt gefundene Korrekturen und merkt Ersetzungen als Vorschläge fürs Wörterbuch vor.
    /// </summary>
    void OnCorrections(Core.CorrectionDiff.Finding finding, Guid? historyId, string appName)
    {
        Log.Write($"Korrekturen: {finding.ChangedWords} Wörter geändert, {finding.Replacements.Count} Vorschläge");
        Stats.AddUserCorrections(watchedDate, finding.ChangedWords);
        if (historyId is { } id) History.AddUserCorrections(id, finding.ChangedWords);
        foreach (var pair in finding.Replacements)
            Suggestions.Add(pair.New, pair.Old, appName, Settings.Dictionary);
    }

    /// <summary>Nimmt einen Vorschlag ins Wörterbuch auf.</summary>
    public void AcceptSuggestion(Core.CorrectionSuggestion suggestion)
    {
        WordsPages.Merge(Settings.Dictionary, [Suggestions.Accept(suggestion)]);
        SettingsChanged();
        pill.ShowMessage("Ins Wörterbuch aufgenommen: " + suggestion.Term);
    }

    /// <summary>
    /// Der Befehlsmodus: die Sprechanweisung auf den markierten Text anwenden und ihn ersetzen.
    /// </summary>
    async Task RunCommandAsync(string instruction, int transcribeMs, PipelineOptions options, ForegroundApp target,
        DictationPipeline pipeline, double seconds, System.Diagnostics.Stopwatch total, Task<string?>? selectionCopy = null)
    {
        if (Catalog.IsRemoteClient(target.BundleId))
        { pill.ShowMessage("Der Befehlsmodus geht nicht in Remote Desktop und Citrix.", PillWindow.Tone.Warning); return; }
        if (pipeline.Cleaner is null)
        { pill.ShowMessage("Der Befehlsmodus braucht die KI-Überarbeitung (Einstellungen › KI).", PillWindow.Tone.Warning); return; }

        string? selection = selectionCopy is not null ? await selectionCopy : await ClipboardText.CopySelectionAsync();
        if (string.IsNullOrWhiteSpace(selection))
        { pill.ShowMessage("Keine Markierung gefunden. Nichts eingefügt.", PillWindow.Tone.Warning); return; }

        // Grobe Schätzung der Antwortlänge für die Fortschrittsanzeige.
        int expected = Math.Max(16, selection.Length / 4);
        DispatcherQueueTimer progress = dispatcher.CreateTimer();
        progress.Interval = TimeSpan.FromMilliseconds(300);
        progress.Tick += (_, _) =>
        {
            if (Pipeline?.CommandCleaner?.GeneratedSoFar is { } tokens and > 0)
                pill.SetRecordingLabel($"Überarbeite … {Math.Min(99, tokens * 100 / expected)} %");
        };
        progress.Start();
        Core.DictationResult result;
        try { result = await pipeline.CommandAsync(instruction, selection, transcribeMs, options); }
        finally { progress.Stop(); }

        Log.Write($"Befehl in {target.Process}: Anweisung {TextTransforms.WordCount(instruction)} Wörter · {selection.Length} Zeichen markiert · KI {result.CleanupMs} ms{ModelTimings()}" +
                  Log.Dictated(("befehl", instruction), ("final", result.FinalText)));

        // Ein unveränderter Text sähe eingefügt aus wie ein Fehler: stattdessen ein Hinweis.
        if (result.CommandUnchanged || result.FinalText.Length == 0)
        { pill.ShowMessage("Text unverändert. Versuch eine andere Anweisung.", PillWindow.Tone.Warning); return; }

        // Die Markierung liegt noch: den überarbeiteten Text darüber einfügen.
        bool done = await PasteOrKeepAsync(
            new Core.InsertionText(result.FinalText, null, null), target, "markierter Text", remote: false);
        // Die Anweisung ist die Eingabe, der überarbeitete Text das Ergebnis.
        Record(result with { RawText = instruction }, target, CategoryFor(target), KeyboardHook.Gesture.Command, seconds, modelUsed: true);
        if (done) Dictated?.Invoke(new(instruction, result.FinalText, false, true));
        if (done) pill.ShowMessage($"Überarbeitet · {total.Elapsed.TotalSeconds:F1} s", duration: TimeSpan.FromSeconds(1.5));
    }

    // MARK: Einfügen

    /// <summary>Die Ausgabeart: je Bereich einstellbar, sonst nach dem Katalog.</summary>
    public OutputFormat OutputFormatFor(string category)
        => Settings.CategoryOptions.GetValueOrDefault(category)?.OutputFormat ?? Catalog.OutputFormat(category);

    /// <summary>Was in diesem Fenster eingefügt wird.</summary>
    InsertionText InsertionFor(Core.DictationResult result, ForegroundApp target, string category)
    {
        bool remote = Catalog.IsRemoteClient(target.BundleId);
        var text = InsertionText.From(result, OutputFormatFor(category), remote, target.BundleId);
        // Im Fernzugriff gerade Anführungszeichen.
        if (remote) text = text.WithStraightQuotes();
        // Leerzeichen nach dem Satzende überall außer im Terminal.
        return Catalog.CodingToolFor(target.BundleId) == StyleCatalog.CodingTool.Terminal ? text
            : text.WithSpaceAfterSentence();
    }

    /// <summary>Fügt den Text in das Zielfenster ein.</summary>
    public async Task<bool> InsertAsync(string text, ForegroundApp target)
        => await InsertAsync(new Core.InsertionText(text, null, null), target);

    /// <summary>
    /// Fügt ein: im Fernzugriff getippt oder eingefügt, ohne Textfeld und in Administratorfenstern nur
    /// in die Zwischenablage, sonst per Strg+V.
    /// </summary>
    public async Task<bool> InsertAsync(Core.InsertionText text, ForegroundApp target)
    {
        // Empty text counts as not inserted; AfterInsert then reports that nothing was recognised.
        if (text.Plain.Length == 0) return false;
        // The test path reports success without touching the clipboard or keyboard.
        if (TestTarget is not null) return true;                         // im Prüfpfad wird nichts eingefügt

        // Fernzugriff (Remote Desktop und Citrix): je nach Einstellung getippt oder eingefügt.
        if (Catalog.IsRemoteClient(target.BundleId))
        {
            if ((target.IsCitrix ? Settings.CitrixMethod : Settings.RemoteDesktopMethod) == InsertMethod.Type)
            {
                Log.Write("Einfügen: getippt in " + target.Process);
                await Native.TypeAsync(text.Plain);
                return true;
            }
            return await PasteOrKeepAsync(text, target, "Fernzugriff", remote: true);
        }
        // Ohne Textfeld (Desktop, Taskleiste) nur in die Zwischenablage.
        if (Settings.ClipboardWithoutTextField && target.HasNoTextTarget)
        {
            Log.Write($"Einfügen: kein Textfeld (Desktop oder Taskleiste, {target.Process}), Text in der Zwischenablage");
            return await KeepWithoutTextFieldAsync(text);
        }
        var focus = await FocusedField.ReadAsync();
        // Nimmt das fokussierte Feld sicher keinen Text an, ebenfalls nur in die Zwischenablage.
        if (Settings.ClipboardWithoutTextField && focus.Accepts == false)
        {
            Log.Write($"Einfügen: kein Textfeld in {target.Process} ({focus.Description}), Text in der Zwischenablage");
            return await KeepWithoutTextFieldAsync(text);
        }
        // Ein Administratorfenster nimmt keine simulierten Tasten an.
        if (ForegroundApp.Current().IsElevatedAbove)
        {
            Log.Write($"{target.Process} läuft als Administrator: Text nur in die Zwischenablage");
            await ClipboardText.SetAsync(text);
            pill.ShowMessage("Das Programm läuft als Administrator. Der Text liegt in der Zwischenablage (Strg+V).",
                             PillWindow.Tone.Warning, TimeSpan.FromSeconds(4));
            return false;
        }
        return await PasteOrKeepAsync(text, target, focus.Description);
    }

    /// <summary>Legt den Text in die Zwischenablage, wenn es kein Textfeld gibt.</summary>
    async Task<bool> KeepWithoutTextFieldAsync(Core.InsertionText text)
    {
        await ClipboardText.SetAsync(text);
        pill.ShowMessage("Kein Textfeld: Der Text liegt in der Zwischenablage (Strg+V)",
                         duration: TimeSpan.FromSeconds(3));
        return false;
    }

    /// <summary>Fügt per Strg+V ein; misslingt das, bleibt der Text in der Zwischenablage.</summary>
    async Task<bool> PasteOrKeepAsync(Core.InsertionText text, ForegroundApp target, string focus, bool remote = false)
    {
        Log.Write($"Einfügen: Strg+V in {target.Process} ({focus}), Zwischenablage {(Settings.RestoreClipboard ? "wird wiederhergestellt" : "bleibt beim Text")}");
        if (await ClipboardText.PasteAsync(text, Settings.RestoreClipboard, remote))
            return true;
        // When paste fails the text is put on the clipboard again; if even that fails the message
        // points to the history.
        bool kept = await ClipboardText.SetAsync(text);
        pill.ShowMessage(kept
            ? "Einfügen nicht möglich. Der Text liegt in der Zwischenablage (Strg+V)."
            : "Einfügen nicht möglich: Die Zwischenablage ist belegt. Der Text steht im Verlauf.",
            PillWindow.Tone.Warning, TimeSpan.FromSeconds(4));
        return false;
    }

    void AfterInsert(Core.DictationResult result, Core.InsertionText text, bool inserted, bool limitReached,
        Func<string?> tip, TimeSpan took, ForegroundApp target)
    {
        // Das Diktat gegen das Wochenkontingent zählen, danach genau eine Meldung.
        int blocked = license is not null && result.FinalText.Length > 0
            ? (int)license.Quota.Record(WordQuota.CountedWords(result.FinalText), Entitlements.WeeklyWords, DateTimeOffset.Now) : 0;
        if (blocked is not 0) Changed();
        // Exactly one message is shown, in this order: weekly limit, failed translation, length
        // limit, trial notice, package tip, inserted.
        if (blocked is 2)
            pill.ShowMessage("Wochenlimit erreicht. Mit Pro unbegrenzt.", PillWindow.Tone.Warning);
        else if (result.TranslationFailed)
            pill.ShowMessage("Übersetzung nicht möglich, der Text wurde wie gesprochen eingefügt.", PillWindow.Tone.Warning);
        else if (limitReached)
            pill.ShowMessage(UpgradeHints.LengthLimitReached(Entitlements.IsEnabled(FeatureId.LongDictation)), PillWindow.Tone.Warning);
        // Ein einmaliger Hinweis zur Testphase, nur nach erfolgreichem Einfügen.
        else if (inserted && license is not null &&
                 UpgradeHints.TrialNotice(license.Status, DateTimeOffset.Now, Settings.Once) is { } notice)
            pill.ShowMessage(notice, PillWindow.Tone.Normal, TimeSpan.FromSeconds(4));
        else if (inserted && tip() is { } hint)
            ShowTip(hint);
        else if (inserted)
            pill.ShowMessage($"Eingefügt · {took.TotalSeconds:F1} s", duration: TimeSpan.FromSeconds(1.5));
        else if (text.Plain.Length == 0)
            NothingToInsert(target);
    }

    /// <summary>Der einmalige Hinweis zu einem Paket.</summary>
    string? PackageTip(Core.DictationResult result, string category, ForegroundApp target) =>
        Core.PackageTips.For(result, category, RulesOn("medical"), RulesOn("legal"),
            Catalog.IsRemoteClient(target.BundleId),
            (target.IsCitrix ? Settings.CitrixMethod : Settings.RemoteDesktopMethod) == InsertMethod.Type,
            Settings.Once);

    /// <summary>Ein Hinweis nach dem Einfügen, etwas länger sichtbar.</summary>
    void ShowTip(string tip) => pill.ShowMessage(tip, duration: TimeSpan.FromSeconds(6), reserved: true);

    /// <summary>Eine kurze Rückmeldung (für die Taskleistenprüfung).</summary>
    public void Announce(string text) => pill.ShowMessage(text);

    /// <summary>
    /// Ob "Erneut bereinigen" aus dem Verlauf möglich ist: mit geladenem Modell und
    /// ohne laufendes Diktat.
    /// </summary>
    public bool CanCleanUpAgain => engine is not null && Pipeline is not null && State == Phase.Ready;

    /// <summary>
    /// Schickt das Rohdiktat eines Verlaufseintrags noch einmal durch die Überarbeitung, wahlweise mit
    /// anderer Stufe, und ersetzt den Eintrag. Nicht für Befehle.
    /// </summary>
    public async Task<HistoryItem?> CleanUpAgainAsync(HistoryItem item, StyleLevel? level = null)
    {
        // Commands and busy states return null; the entry is only changed for a non-empty result.
        if (item.Kind == DictationKind.Command || !CanCleanUpAgain) return null;
        string category = item.Category ?? "other";
        State = Phase.Processing;
        Changed();
        try
        {
            var result = await Pipeline!.CleanupAsync(item.RawText, item.TranscribeMs, Options(category, null, level), item.LanguageCode);
            if (result.FinalText.Length == 0) return null;
            item.FinalText = result.FinalText;
            item.UsedLLM = result.UsedLlm;
            item.CleanupMs = result.CleanupMs;
            item.Backend = result.UsedLlm ? runningBackend ?? EffectiveModel.ToString() : null;
            item.AiChangedWords = result.UsedLlm ? TextTransforms.ChangedWordCount(item.RawText, result.FinalText) : 0;
            History.Update(item);
            Log.Write($"Erneut bereinigt [{category}]" + (level is { } l ? $" als {l}" : "") + $" in {result.CleanupMs} ms");
            return item;
        }
        catch (Exception ex) { Log.Write("Erneut bereinigen fehlgeschlagen: " + ex.Message); return null; }
        finally { State = Phase.Ready; Changed(); }
    }

    /// <summary>Der letzte Text im Verlauf (so wie er eingefügt wurde), für "Letztes einfügen".</summary>
    public string? LastDictation => History.LastText(Settings, lastText);

    /// <summary>Fügt den letzten Text erneut in das Zielfenster ein.</summary>
    public async Task InsertLastAsync()
    {
        string? text = LastDictation;
        if (text is null) { pill.ShowMessage("Noch kein Diktat im Verlauf"); return; }
        // Without the feature the last text is only copied.
        if (!Entitlements.IsEnabled(FeatureId.LastTextAgain))
        { await ClipboardText.SetAsync(text); pill.ShowMessage("Kopiert. Erneut einfügen gibt es mit Pro."); return; }
        await InsertAsync(text, ForegroundApp.Current());
    }

    /// <summary>Kopiert den letzten Text in die Zwischenablage.</summary>
    public async Task CopyLastAsync()
    {
        string? text = LastDictation;
        if (text is null) { pill.ShowMessage("Noch kein Diktat im Verlauf"); return; }
        await ClipboardText.SetAsync(text);
        pill.ShowMessage("Kopiert");
    }

    /// <summary>Bereinigt die letzte Aufnahme mit der aktuellen Einstellung neu.</summary>
    public async Task ReprocessLastAsync()
    {
        if (LastRecording is not { } audio) { pill.ShowMessage("Keine Aufnahme im Speicher"); return; }
        await ReprocessAsync(audio, ForegroundApp.Current());
    }

    // MARK: Prüfmodus

    /// <summary>Verarbeitet eine Tondatei wie ein Diktat oder einen Befehl.</summary>
    public async Task SimulateAsync(string wavFile, bool command = false)
    {
        while (State == Phase.Loading) await Task.Delay(200);
        // Waits until the model is loaded, or its status says it is missing or failed, or speech
        // recognition failed to load; with tier Off no wait.
        while (EffectiveModel != CleanupModel.Off && engine is null && State != Phase.Failed
               && !ModelStatus.StartsWith("Modell fehlt") && !ModelStatus.StartsWith("konnte")
               && !ModelStatus.StartsWith("Download fehlgeschlagen"))
            await Task.Delay(200);

        Log.Write("Simulation (" + (command ? "Befehl" : "Diktat") + ") mit " + wavFile);
        var target = TestTarget ?? ForegroundApp.Current();
        LastRecording = Wav.Read(wavFile);
        await ProcessAsync(LastRecording, target,
            command ? KeyboardHook.Gesture.Command : KeyboardHook.Gesture.Dictation, limitReached: false);
    }

    /// <summary>Spielt eine Tondatei in Echtzeit ab, mit Vorlesen und Abschnitten wie beim Sprechen.</summary>
    public async Task SimulateRealtimeAsync(string wavFile)
    {
        while (State == Phase.Loading) await Task.Delay(200);
        while (EffectiveModel != CleanupModel.Off && engine is null && State != Phase.Failed
               && !ModelStatus.StartsWith("Modell fehlt") && !ModelStatus.StartsWith("konnte")
               && !ModelStatus.StartsWith("Download fehlgeschlagen"))
            await Task.Delay(200);

        float[] samples = Wav.Read(wavFile);
        var target = TestTarget ?? ForegroundApp.Current();
        startTarget = target;
        Log.Write($"Simulation in Echtzeit ({samples.Length / (double)Wav.SampleRate:F1} s) mit {wavFile}");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        ChunkedDictation? chunks = null;
        // Feeds one second at a time at the real pace: read-ahead before 8 s, chunks from then on,
        // like the live recording.
        for (int second = 1; second * Wav.SampleRate < samples.Length; second++)
        {
            var wait = TimeSpan.FromSeconds(second) - clock.Elapsed;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            if (second < ChunkingStart.TotalSeconds)
                ReadAhead(samples[..(second * Wav.SampleRate)], target);
            else
            {
                chunks ??= StartChunks(target);
                chunks.AdvanceAsync(samples[..(second * Wav.SampleRate)]);
            }
        }
        // Waits out the rest of the file so processing starts when speaking would have ended.
        var rest = TimeSpan.FromSeconds(samples.Length / (double)Wav.SampleRate) - clock.Elapsed;
        if (rest > TimeSpan.Zero) await Task.Delay(rest);
        LastRecording = samples;
        await ProcessAsync(samples, target, KeyboardHook.Gesture.Dictation, limitReached: false, chunks);
    }

    public void Dispose()
    {
        // Audio volume and the power plan are restored first, before the models are disposed.
        AudioDucker.Restore();
        PowerBoost.Restore();
        recorder.Dispose();
        speech?.Dispose();
        engine?.Dispose();
    }
}

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Velopack-Starthook zuerst: Installation, Update, Deinstallation!
        VelopackApp.Build()
            .SetArgs(args)
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(_ => Updates.OnUninstall())
            .Run();

        XamlGeneratedProgram.XamlGeneratedMain();
    }
}
