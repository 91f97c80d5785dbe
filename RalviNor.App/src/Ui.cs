/*
 * Builds WinUI settings pages from static factory helpers: Page returns a scroll viewer to show
 * plus the stack panel that callers fill via Add with headers, paragraphs, cards, blocks, columns
 * and pickers. Every visible string passes through L.T, while HelpFor receives the untranslated
 * title. Title asks HelpFor while each row is built, so it has to be assigned before any rows are
 * built; rows built earlier stay without help buttons. Theme brushes are looked up in
 * Application.Current.Resources on each access, so a running application with these resources is
 * required. WrapPanel is a separate panel that places children left to right and breaks into new
 * lines.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalviNor.App;

/// <summary>Baut die Oberfläche im Stil der Windows-Einstellungen: große Überschrift, Absätze und
/// Einträge in sauberen, runden Kärtchen statt Tabellenzellen.</summary>
internal static class Ui
{
    /// <summary>
    /// Called by Title with the raw title key; returning null gives a plain label. The returned
    /// button is added as a child of that row, so it should be a new element for each call.
    /// </summary>
    public static Func<string, Button>? HelpFor;

    /// <summary>
    /// A property rather than a field, so the brush is fetched from the resources each time an
    /// element is created.
    /// </summary>
    public static Brush Secondary => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
    private static Brush CardBackground => (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
    private static Brush CardBorder => (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];

    /// <summary>Hängt ein Element unten an ein Panel an, etwa an die Liste einer <see cref="Page"/>.</summary>
    public static void Add(this Panel panel, UIElement child) => panel.Children.Add(child);

    /// <summary>Eine scrollbare Seite mit großer Überschrift und beschreibender Einleitung.</summary>
    public static (ScrollViewer scroll, StackPanel panel) Page(string title, string? summary = null)
    {
        // MaxWidth keeps text lines from growing across very wide windows.
        var panel = new StackPanel { Spacing = 6, Padding = new Thickness(36, 28, 36, 36), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A 12 bottom margin without a summary, 4 with one; the paragraph then adds its own 12, so
        // content starts after the same gap either way.
        panel.Children.Add(new TextBlock { Text = L.T(title), FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, summary is null ? 12 : 4) });
        if (summary is not null)
            panel.Children.Add(Paragraph(summary, new Thickness(0, 0, 0, 12)));
        // The panel is returned as well because callers append to it, while the scroll viewer is
        // what gets placed in the window.
        return (new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, panel);
    }

    /// <summary>Dezente Zwischenüberschrift innerhalb einer Seite.</summary>
    public static TextBlock Header(string text) =>
        new() { Text = L.T(text), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 18, 0, 4) };

    /// <summary>Absatz/Beschreibung ohne Kärtchen.</summary>
    public static TextBlock Paragraph(string text, Thickness? margin = null) =>
        new() { Text = L.T(text), TextWrapping = TextWrapping.Wrap, Foreground = Secondary, FontSize = 13, Margin = margin ?? new Thickness(2, 0, 0, 0) };

    /// <summary>Titel einer Einstellungszeile – mit Hilfe-Knopf für Wörter, die niemand von sich aus kennt.</summary>
    private static FrameworkElement Title(string title, Windows.UI.Text.FontWeight? weight = null)
    {
        var label = new TextBlock { Text = L.T(title), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // Only Block passes a weight; plain rows keep the default.
        if (weight is { } w) label.FontWeight = w;
        // Looked up by the untranslated title so the help text does not depend on the current
        // language.
        var help = HelpFor?.Invoke(title);
        if (help is null) return label;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        row.Children.Add(label);
        row.Children.Add(help);
        return row;
    }

    /// <summary>Eine einzelne Einstellungszeile in einem Kärtchen.</summary>
    public static Border Card(string title, string? description, FrameworkElement? control) =>
        Box(Line(title, description, control));

    /// <summary>Eine Einstellungszeile ohne Rahmen – zum Stapeln innerhalb eines <see cref="Block"/>.</summary>
    public static Grid Line(string title, string? description, FrameworkElement? control)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(Title(title));
        if (description is not null)
            text.Children.Add(new TextBlock { Text = L.T(description), TextWrapping = TextWrapping.Wrap, Foreground = Secondary, FontSize = 12 });

        // The star column takes the remaining width so long titles wrap, while the auto column is
        // sized to the control and is never pushed out.
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);

        if (control is not null)
        {
            // Overrides any alignment the caller set, so the control lines up with the text
            // column.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    /// <summary>Ein Kärtchen mit Überschrift, das mehrere Einstellungszeilen gruppiert.</summary>
    public static Border Block(string? title, params UIElement[] content)
    {
        var stack = new StackPanel { Spacing = 8 };
        if (title is not null)
            stack.Children.Add(Title(title, FontWeights.SemiBold));
        // Children are added in the given order below the optional title.
        foreach (var child in content) stack.Children.Add(child);
        return Box(stack);
    }

    /// <summary>
    /// The shared card look used by Card and Block.
    /// </summary>
    public static Border Box(UIElement child) => new()
    {
        Child = child,
        Background = CardBackground,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(16, 12, 16, 12),
    };

    /// <summary>Ein Ein-/Aus-Schalter für Wahl-Einstellungen.</summary>
    public static ToggleSwitch Toggle(bool value, Action<bool> changed)
    {
        var toggle = new ToggleSwitch { IsOn = value, OnContent = L.T("Ein"), OffContent = L.T("Aus"), MinWidth = 0 };
        // The handler is attached after IsOn was set in the initializer, so the initial value does
        // not call changed.
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return toggle;
    }

    public static ComboBox Picker<T>(IEnumerable<(T value, string label)> items, T selected, Action<T> changed, double width = 260)
    {
        // Materialized once so the ComboBox index and the list index stay in step.
        var list = items.ToList();
        var box = new ComboBox { MinWidth = width, MaxWidth = 420 };
        foreach (var (_, label) in list) box.Items.Add(L.T(label));
        // FindIndex returns -1 when no item matches; Math.Max turns that into 0, so the first
        // entry is shown. Example: items (A, B) with selected C show A, but changed is not called,
        // so the caller's value stays C until the user picks.
        box.SelectedIndex = Math.Max(0, list.FindIndex(i => EqualityComparer<T>.Default.Equals(i.value, selected)));
        // SelectedIndex can become -1 when the selection is cleared; the guard avoids indexing the
        // list with it.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) changed(list[box.SelectedIndex].value); };
        return box;
    }

    public static Button Button(string text, Action click, bool accent = false)
    {
        var button = new Button { Content = L.T(text) };
        // Accent buttons take the platform's AccentButtonStyle from the resources.
        if (accent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Ordnet Einträge spaltenweise an – gedacht für lange Listen wie Diktier-, Such- und Ersetzungswörter,
    /// die in einer Spalte quer durch die ganze Seite liefen.</summary>
    public static Grid Columns(IReadOnlyList<UIElement> items, int columns = 2)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Spaltenweise fortlaufend befüllen: erst die linke Spalte von oben nach unten, dann die nächste.
        var rows = (items.Count + columns - 1) / columns;
        // Example: 5 items in 2 columns give rows = (5 + 1) / 2 = 3; item k goes to row k % 3 and
        // column k / 3, so items 0–2 fill the left column and 3–4 the right one. With no items
        // rows is 0 and nothing is placed.
        for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var k = 0; k < items.Count; k++)
        {
            // The cast needs each item to be a FrameworkElement; other elements throw here.
            var element = (FrameworkElement)items[k];
            Grid.SetRow(element, k % rows);
            Grid.SetColumn(element, k / rows);
            grid.Children.Add(element);
        }
        return grid;
    }

    /// <summary>Wählt eine von wenigen Wahlmöglichkeiten – hell und fett das gewählte Feld, damit klar ist, was gilt.</summary>
    public static Border Segmented<T>(IReadOnlyList<(T value, string label)> items, T selected, Action<T> changed)
    {
        // Shared by Show and all click handlers, which read it after the loop has filled it.
        var buttons = new List<(T value, Button button)>();

        void Show(T value)
        {
            // Restyles every button, so exactly the ones equal to value look selected.
            foreach (var (v, button) in buttons)
            {
                var on = EqualityComparer<T>.Default.Equals(v, value);
                // Unselected buttons get transparent background and border so only the strip's
                // backdrop shows.
                button.Background = on ? (Brush)Application.Current.Resources["ControlFillColorDefaultBrush"] : new SolidColorBrush(Colors.Transparent);
                button.BorderBrush = on ? (Brush)Application.Current.Resources["ControlStrokeColorDefaultBrush"] : new SolidColorBrush(Colors.Transparent);
                button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (value, label) in items)
        {
            var button = new Button
            {
                Content = L.T(label),
                MinWidth = 72,
                Padding = new Thickness(12, 4, 12, 5),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
            };
            // Show runs before changed, so the highlight moves even if changed throws; clicking
            // the already selected button calls changed again.
            button.Click += (_, _) => { Show(value); changed(value); };
            buttons.Add((value, button));
            strip.Children.Add(button);
        }
        // Sets the initial look without calling changed; if selected matches no item, no button is
        // highlighted.
        Show(selected);
        return new Border
        {
            Child = strip,
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources["ControlAltFillColorSecondaryBrush"],
            Margin = new Thickness(0, 0, 0, 4),
        };
    }

    /// <summary>Weist auf eine Pro-Funktion hin – und bietet an, Pro anzusehen, statt sie nur zu sperren.</summary>
    public static Border ProNotice(string text, Action open, string button = "Pro ansehen …")
    {
        var grid = new Grid { ColumnSpacing = 10 };
        // Three columns: icon (auto), text (star, wraps), button (auto).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var star = new FontIcon { Glyph = "\uE72E", FontSize = 14, Foreground = new SolidColorBrush(Colors.Orange), VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Text = L.T(text), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        // The button text goes through L.T inside Button, so callers pass the untranslated label.
        var action = Button(button, open);
        action.VerticalAlignment = VerticalAlignment.Center;

        Grid.SetColumn(label, 1);
        Grid.SetColumn(action, 2);
        // The icon has no column set and so stays in column 0.
        grid.Children.Add(star);
        grid.Children.Add(label);
        grid.Children.Add(action);

        // The background is orange with alpha 0x1A of 0xFF, a light tint behind the notice.
        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0xFF, 0x8C, 0x00)),
        };
    }

    /// <summary>Eine waagerechte Reihe von Knöpfen (Hinzufügen/Entfernen/Export/Import …).</summary>
    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>Fragt “wirklich …?” – antwortet <c>true</c> nur beim <paramref name="ok"/>-Knopf, nicht bei “Abbrechen”.</summary>
    public static async Task<bool> Confirm(XamlRoot root, string title, string text, string ok = "OK")
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.T(title),
            Content = new TextBlock { Text = L.T(text), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = L.T(ok),
            CloseButtonText = L.T("Abbrechen"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Closing with Abbrechen or Escape yields a result other than Primary and so false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}

/// <summary>Zeilen, die bei schmaler Fensterbreite umbrechen statt die rechte Spalte (Schalter, Pfade) abzuschneiden.</summary>
internal sealed class WrapPanel : Panel
{
    /// <summary>
    /// Used both as the gap between items in a line and as the gap between lines.
    /// </summary>
    public double Spacing { get; init; } = 8;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // x is the next free position in the current line, y the top of that line, width the
        // widest line end seen.
        double x = 0, y = 0, lineHeight = 0, width = 0;
        foreach (var child in Children)
        {
            // Children get the full width and unlimited height, so each reports its natural size.
            child.Measure(new Windows.Foundation.Size(available.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            // The x > 0 check keeps a child wider than the panel on its own line instead of
            // leaving an empty line before it. Example: width 200, spacing 8, children 120 and
            // 100: the first ends at 120, x becomes 128, and 128 + 100 > 200 moves the second to y
            // = 120's line height + 8.
            if (x > 0 && x + size.Width > available.Width) { y += lineHeight + Spacing; x = lineHeight = 0; }
            // Measured before adding Spacing, so trailing spacing does not widen the result.
            width = Math.Max(width, x + size.Width);
            x += size.Width + Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return new Windows.Foundation.Size(width, y + lineHeight);
    }

    /// <summary>
    /// Repeats the measure walk with the final width and the children's DesiredSize; if that width
    /// differs from the measured one, lines may break at other places than measured.
    /// </summary>
    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        double x = 0, y = 0, lineHeight = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > final.Width) { y += lineHeight + Spacing; x = lineHeight = 0; }
            child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return final;
    }
}
