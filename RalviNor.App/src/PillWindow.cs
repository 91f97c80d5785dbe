namespace RalviNor.App;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalviNor.Core;
using WinRT.Interop;

/// The pill: a small always-on-top strip at the bottom of the display under the mouse that
/// says what dictation is doing - listening (with a level meter), paused, writing, or a short
/// message. It is shown without activation, so the window the text goes to keeps the focus.
internal sealed class PillWindow : Window {
    public enum Tone { Normal, Warning }

    /// How long a message stays when the caller gives no duration.
    static readonly TimeSpan MessageTime = TimeSpan.FromSeconds(2.5);
    const int MaxWidth = 520, Bars = 16;
    static readonly Windows.UI.Color Red = Windows.UI.Color.FromArgb(255, 0xE8, 0x3B, 0x3B);
    static readonly Windows.UI.Color Orange = Windows.UI.Color.FromArgb(255, 0xFF, 0x8C, 0x00);

    readonly DispatcherQueueTimer messageTimer;   // hides a message after its time
    readonly DispatcherQueueTimer flashTimer;     // blinks the label near the length limit
    readonly StackPanel root;
    readonly FontIcon icon;
    readonly ProgressRing busy;
    readonly TextBlock label;
    readonly StackPanel meter;
    DateTime shownAt;
    DateTime reservedUntil;
    bool visible;

    /// What the pill shows now; Hidden when it is not on screen.
    public PillMode CurrentMode { get; private set; } = PillMode.Hidden;

    /// How long the current mode has been on screen; zero while hidden.
    public TimeSpan ShownFor => CurrentMode == PillMode.Hidden ? TimeSpan.Zero : DateTime.Now - shownAt;

    /// Raised when the mode changes, including to and from Hidden.
    public event Action? ModeChanged;

    public PillWindow() {
        Title = "RalviNor";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        AppWindow.IsShownInSwitchers = false;   // never a window-picker or Alt+Tab target
        var presenter = OverlappedPresenter.Create();
        presenter.IsAlwaysOnTop = true;
        presenter.IsResizable = false; presenter.IsMaximizable = false; presenter.IsMinimizable = false;
        presenter.SetBorderAndTitleBar(true, false);   // rounded border, no caption bar
        AppWindow.SetPresenter(presenter);

        icon = new FontIcon { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        busy = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
        label = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2, MaxWidth = MaxWidth - 120,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        meter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < Bars; i++)
            meter.Children.Add(new Rectangle { Width = 3, Height = 2, RadiusX = 1.5, RadiusY = 1.5,
                VerticalAlignment = VerticalAlignment.Center, Fill = new SolidColorBrush(Red) });
        root = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(16, 10, 18, 10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(icon); root.Children.Add(busy); root.Children.Add(label); root.Children.Add(meter);
        Content = root;

        messageTimer = DispatcherQueue.CreateTimer();
        messageTimer.IsRepeating = false;
        messageTimer.Tick += (_, _) => { reservedUntil = DateTime.MinValue; Hide(); };
        flashTimer = DispatcherQueue.CreateTimer();
        flashTimer.Interval = TimeSpan.FromMilliseconds(500);
        flashTimer.Tick += (_, _) => label.Opacity = label.Opacity < 1 ? 1 : 0.45;
    }

    /// A short message that hides by itself. A reserved message is not replaced by another
    /// message, nor hidden, before its time is up; a recording still takes the pill over.
    public void ShowMessage(string text, Tone tone = Tone.Normal, TimeSpan? duration = null, bool reserved = false) {
        if (!reserved && CurrentMode == PillMode.Message && DateTime.Now < reservedUntil) return;
        var time = duration ?? MessageTime;
        reservedUntil = reserved ? DateTime.Now + time : DateTime.MinValue;
        Show(PillMode.Message, text, tone == Tone.Warning ? "\uE7BA" : "\uE946",
            tone == Tone.Warning ? new SolidColorBrush(Orange) : Ui.Secondary);
        messageTimer.Interval = time;
        messageTimer.Start();
    }

    /// Listening: a red dot and the level meter, or the command look for a command.
    public void ShowRecording(string text, bool command) {
        foreach (Rectangle bar in meter.Children.Cast<Rectangle>()) bar.Height = 2;
        Show(PillMode.Recording, text, command ? "\uE8AC" : "\uE91F", command
            ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] : new SolidColorBrush(Red));
    }

    public void ShowPaused(string text) => Show(PillMode.Paused, text, "\uE769", Ui.Secondary);

    public void ShowProcessing(string text) => Show(PillMode.Processing, text, null, null);

    /// Changes the text of a running recording or of the processing pill (command mode's progress);
    /// flash blinks it (the countdown to the length limit).
    public void SetRecordingLabel(string text, bool flash = false) {
        if (CurrentMode is not (PillMode.Recording or PillMode.Processing)) return;
        label.Text = L.T(text);
        if (flash && !flashTimer.IsRunning) flashTimer.Start();
        else if (!flash) StopFlash();
        Place();
    }

    /// The running recording became a command.
    public void SetCommand() {
        if (CurrentMode != PillMode.Recording) return;
        ShowRecording("Befehl", command: true);
    }

    /// One meter reading, 0 to 1: the bars move left and the newest enters on the right.
    public void PushLevel(float level) {
        if (CurrentMode != PillMode.Recording) return;
        var bars = meter.Children.Cast<Rectangle>().ToList();
        for (int i = 0; i < bars.Count - 1; i++) bars[i].Height = bars[i + 1].Height;
        bars[^1].Height = 2 + Math.Clamp(level, 0, 1) * (meter.Height - 2);
    }

    /// Hides the pill, except a reserved message before its time.
    public void Hide() {
        if (CurrentMode == PillMode.Message && DateTime.Now < reservedUntil) return;
        messageTimer.Stop();
        StopFlash();
        busy.IsActive = false;
        if (visible) AppWindow.Hide();
        visible = false;
        SetMode(PillMode.Hidden);
    }

    /// The pill's state for the diagnostic report.
    public string Describe() => CurrentMode == PillMode.Hidden
        ? "Pille: ausgeblendet"
        : $"Pille: {CurrentMode} seit {ShownFor.TotalSeconds:F0} s, „{label.Text}“";

    void Show(PillMode mode, string text, string? glyph, Brush? color) {
        messageTimer.Stop();
        StopFlash();
        label.Text = L.T(text);
        icon.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
        if (glyph is not null) { icon.Glyph = glyph; icon.Foreground = color; }
        busy.IsActive = mode == PillMode.Processing;
        busy.Visibility = mode == PillMode.Processing ? Visibility.Visible : Visibility.Collapsed;
        meter.Visibility = mode == PillMode.Recording ? Visibility.Visible : Visibility.Collapsed;
        Place();
        // Shown without activation, so the focus stays in the window the text goes to.
        if (!visible) AppWindow.Show(false);
        visible = true;
        SetMode(mode);
    }

    void SetMode(PillMode mode) {
        if (mode == CurrentMode) return;
        CurrentMode = mode;
        shownAt = DateTime.Now;
        ModeChanged?.Invoke();
    }

    void StopFlash() {
        flashTimer.Stop();
        label.Opacity = 1;
    }

    /// Sizes the window to its content and puts it at the bottom centre of the display under
    /// the mouse. Sizes are in 96-DPI units and scaled to the window's DPI.
    void Place() {
        double scale = Native.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        if (scale <= 0) scale = 1;
        root.Measure(new Windows.Foundation.Size(MaxWidth, double.PositiveInfinity));
        var size = new Windows.Graphics.SizeInt32((int)(Math.Max(200, root.DesiredSize.Width) * scale),
            (int)(Math.Max(44, root.DesiredSize.Height) * scale));
        Native.GetCursorPos(out var cursor);
        var area = DisplayArea.GetFromPoint(new(cursor.X, cursor.Y), DisplayAreaFallback.Primary).WorkArea;
        AppWindow.MoveAndResize(new(area.X + (area.Width - size.Width) / 2,
            area.Y + area.Height - size.Height - (int)(48 * scale), size.Width, size.Height));
    }
}
