using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace RalviNor.App;

/// <summary>
/// What the Main that WinUI generates for an App.xaml does; this app builds its interface in code
/// and has no App.xaml, so Program.Main calls this after the Velopack hook.
/// </summary>
internal static class XamlGeneratedProgram
{
    public static void XamlGeneratedMain()
    {
        // The Windows App SDK runtime that ships with the app is made ready before the first WinUI call.
        System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Awaits in the interface code continue on the UI thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}

/// <summary>
/// The application: it creates the state, the pill, the keyboard hook, the licence, the updates and
/// the icon in the notification area, and joins them. Windows open from the icon and by themselves
/// (first run, release notes).
/// </summary>
internal sealed class App : Application, IXamlMetadataProvider
{
    static DispatcherQueue? ui;

    AppState? state;
    KeyboardHook? keys;
    LicenseManager? license;
    TrayIconWithContextMenu? tray;
    System.Drawing.Icon? trayIcon;
    MainWindow? main;
    bool quitting;

    public App()
    {
        ui = DispatcherQueue.GetForCurrentThread();
        // The controls' styles and theme brushes (AccentButtonStyle, TextFillColorSecondaryBrush …).
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // The app lives in the notification area: closing its last window does not end it.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
    }

    /// <summary>Runs the work on the UI thread and completes when it has.</summary>
    public static Task OnUiThread(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        // A queue that is shutting down takes nothing; the caller then sees a cancelled task.
        if (ui is null || !ui.TryEnqueue(async () =>
            {
                try { await work(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }))
            done.SetCanceled();
        return done.Task;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        L.Apply(Settings.Load().AppLanguage);

        // What a crash left behind: lowered volume and a switched power mode.
        AudioDucker.RestoreAfterCrash();
        PowerBoost.RestoreLeftover();
        PowerBoost.WatchPowerSource();

        var pill = new PillWindow();
        var state = this.state = new AppState(dispatcher, pill);

        license = new LicenseManager(Environment.GetCommandLineArgs().Skip(1).ToArray());
        // The installed word lists are read first: setting the licence fetches only lists that are missing.
        state.PackFiles.Load();
        state.License = license;
        license.Start();

        var updates = new Updates { AutoCheck = () => state.Settings.CheckForUpdates };
        state.Updates = updates;
        updates.RestartRequested += () => dispatcher.TryEnqueue(() =>
        {
            if (updates.State != Updates.Phase.Ready) return;
            updates.RestartNow();
            Quit();
        });
        // A version downloaded earlier is put in place at this start, before anything else runs.
        if (updates.ApplyAtStart is { } waiting)
        {
            Log.Write($"Update {waiting} wird beim Start eingespielt");
            updates.RestartNow();
            Quit();
            return;
        }
        updates.Start();

        // The first start after an update shows what it brought, once per version.
        var settings = state.Settings;
        string current = updates.CurrentVersion;
        if (settings.LastRunVersion != current)
        {
            bool updated = settings.LastRunVersion is not null;
            if (updated) settings.UpdatedFrom = settings.LastRunVersion;
            settings.LastRunVersion = current;
            settings.Save();
            if (updated && settings.NotesSeenFor != current && ReleaseNotesWindow.ShowInstalled(state, updated: true))
            {
                settings.NotesSeenFor = current;
                settings.Save();
            }
        }

        keys = new KeyboardHook(dispatcher);
        state.Keys = keys;
        state.ApplyKeys();
        keys.Started += state.OnStarted;
        keys.Finished += state.OnFinished;
        keys.Cancelled += state.OnCancelled;
        keys.Tapped += state.OnTapped;
        keys.SwitchedToCommand += state.OnSwitchedToCommand;
        keys.Paused += state.OnPaused;
        keys.Resumed += state.OnResumed;
        keys.MissedInElevatedWindow += state.OnMissedInElevatedWindow;
        keys.ShortcutPressed += OnShortcut;

        // The small help buttons next to the settings that have a context entry in the guide.
        Ui.HelpFor = title => HelpWindow.ContextKeys.TryGetValue(title, out var key) ? HelpWindow.ContextButton(state, key) : null;

        CreateTray(dispatcher);

        if (!state.ModelsPresent) SetupWindow.Show(state);
        try { await state.LoadAsync(); }
        catch (Exception e) { Log.Write("Start fehlgeschlagen: " + e); }
    }

    async void OnShortcut(ShortcutAction action)
    {
        switch (action)
        {
            case ShortcutAction.QuickHistory: QuickPanels.ToggleHistory(state!); break;
            case ShortcutAction.InsertLast: await state!.InsertLastAsync(); break;
            case ShortcutAction.ReprocessLast: await state!.ReprocessLastAsync(); break;
            // The selection, copied from the window in front, is the misheard word.
            case ShortcutAction.AddToDictionary: QuickPanels.ShowQuickAdd(state!, await ClipboardText.CopySelectionAsync() ?? ""); break;
        }
    }

    void CreateTray(DispatcherQueue dispatcher)
    {
        var state = this.state!;
        PopupMenuItem Item(string text, Action click) =>
            new(L.T(text), (_, _) => dispatcher.TryEnqueue(() => click()));

        var restart = Item("Neu starten und Update einspielen", () => state.Updates?.RequestRestart());
        trayIcon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        tray = new TrayIconWithContextMenu("RalviNor")
        {
            Icon = trayIcon.Handle,
            ToolTip = L.T(state.StatusLine),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    Item("RalviNor öffnen", OpenMain),
                    Item("Modelle erneut laden", () => _ = state.RetryModelsAsync()),
                    restart,
                    Item("Letztes Diktat kopieren", () => _ = state.CopyLastAsync()),
                    new PopupMenuSeparator(),
                    Item("Anleitung", () => HelpWindow.ShowOrOnline(state)),
                    Item("Feedback senden …", () => FeedbackWindow.Show(state)),
                    new PopupMenuSeparator(),
                    Item("Beenden", Quit),
                },
            },
        };
        restart.Enabled = false;
        // The tooltip and the restart entry follow the state.
        state.StatusChanged += () =>
        {
            if (tray is null) return;
            tray.UpdateToolTip(L.T(state.StatusLine));
            restart.Enabled = state.Updates?.State == Updates.Phase.Ready;
        };
        tray.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp) dispatcher.TryEnqueue(OpenMain);
        };
        // Explorer's restart removes every notification-area icon and announces itself: the icon is put back.
        tray.MessageWindow.TaskbarCreated += (_, _) => dispatcher.TryEnqueue(() =>
        {
            if (tray is null) return;
            tray.TryRemove();
            tray.Create();
        });
        tray.Create();
    }

    /// <summary>Opens the one main window, or brings it to the front.</summary>
    void OpenMain()
    {
        if (main is null)
        {
            main = new MainWindow(state!);
            main.Closed += (_, _) => main = null;
            main.Open("overview");
        }
        main.Activate();
    }

    void Quit()
    {
        if (quitting) return;
        quitting = true;
        keys?.Dispose();
        license?.Stop();
        tray?.Dispose();
        tray = null;
        trayIcon?.Dispose();
        state?.Dispose();
        Exit();
    }

    // The XAML metadata of the controls, as the generated provider of an App.xaml offers it.
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? controls;
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Controls => controls ??= new();

    public IXamlType GetXamlType(Type type) => Controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Controls.GetXmlnsDefinitions();
}
