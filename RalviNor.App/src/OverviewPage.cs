/*
 * Builds the dictation statistics page from the stats log: a period switch, headline tiles
 * compared with the preceding interval, a words-over-time bar chart, a weekday-by-hour heatmap
 * beside the most used apps, and a card of correction counts and average latencies. Build creates
 * the shell once. Its local Refill clears the content panel and runs Fill again, which filters the
 * entries to the interval from Intervals, wraps them in Summary objects and passes those to the
 * card builders. The chosen period is a static field read by Intervals, ComparisonLabel and
 * WordsChart, so it must be set before Refill runs.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalviNor.Core;
using Windows.Foundation;
using Color = Windows.UI.Color;

namespace RalviNor.App;

/// <summary>
/// The history of the dictations: how much the user said, how long that saves, which words the cleanup
/// changed or the dictionary corrected, and where the day went.
///
/// Everything is computed on demand from the log (<see cref="StatsStore"/>) and can be narrowed to a
/// period with the switch at the top.
/// </summary>
internal static class OverviewPage
{
    /// <summary>
    /// Returns the page element, which rebuilds its content whenever the period changes, the typing
    /// speed changes or the stats store reports a change.
    /// </summary>
    public static UIElement Build(AppState state)
    {
        var (page, body) = Ui.Page("Übersicht", "Wie viel du diktierst, wie viel Zeit du sparst und was RalviNor korrigiert.");

        // Only this panel is emptied and refilled, so the period switch above it keeps its state
        // across refills.
        var content = new StackPanel { Spacing = 14 };
        // The switch callback stores the new period in the static field first and then refills,
        // because Fill reads that field and not an argument.
        body.Children.Add(Ui.Segmented(new (Period, string)[]
        {
            (Period.Today, "Heute"), (Period.Week, "7 Tage"), (Period.Month, "30 Tage"), (Period.Year, "Jahr"), (Period.All, "Gesamt"),
        }, period, value => { period = value; Refill(); }));
        body.Children.Add(content);

        // A local function, so that the period switch, the store event and the typing-speed menu
        // (through the render argument of Fill) can all trigger the same clear-and-fill on the
        // same panel.
        void Refill()
        {
            // Fill only appends, so without this clear every refill would stack a second copy of
            // all the cards under the first.
            content.Children.Clear();
            Fill(state, content, Refill);
        }
        Refill();
        // The store event is not posted to any thread by this code, so OnChanged moves the refill
        // onto the page's dispatcher queue, because WinUI elements may only be changed from their
        // own UI thread.
        state.Stats.Changed += OnChanged;
        // Unsubscribing on unload stops the store's handler list from holding a reference to a
        // page that is no longer shown and refilling it.
        page.Unloaded += (_, _) => state.Stats.Changed -= OnChanged;
        return page;

        // TryEnqueue only queues the refill; it runs later on the UI thread, after the code that
        // raised the event has returned.
        void OnChanged() => page.DispatcherQueue.TryEnqueue(Refill);
    }

    /// <summary>
    /// Each value maps to a day count in Intervals; All has none, so it gets no lower bound and no
    /// previous interval.
    /// </summary>
    private enum Period { Today, Week, Month, Year, All }

    /// <summary>
    /// Static, so the chosen period is shared by every build of the page and survives leaving and
    /// reopening it while the app runs. It starts at the week view.
    /// </summary>
    private static Period period = Period.Week;

    /// <summary>Accent of the charts, taken from the system so the page follows the chosen color.</summary>
    private static Color Accent => (Color)Application.Current.Resources["SystemAccentColor"];

    /// <summary>The accent as it is used for fills: a vertical gradient from light to the full color.</summary>
    private static Brush AccentGradient => new LinearGradientBrush
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(0, 1),
        GradientStops =
        {
            new GradientStop { Color = (Color)Application.Current.Resources["SystemAccentColorLight1"], Offset = 0 },
            new GradientStop { Color = Accent, Offset = 1 },
        },
    };

    /// <summary>
    /// The interval the figures refer to and the one before it, so the overview can show how the day
    /// compares with the last. The month has no unit of its own, it is thirty days, which is how it
    /// reads too.
    /// </summary>
    private static (DateTime Start, DateTime End, DateTime? PreviousStart) Intervals(DateTime now)
    {
        // Intervals end at the midnight after today, so every entry of the current day, up to its
        // last second, falls inside the half-open range.
        var tomorrow = now.Date.AddDays(1);
        var days = period switch
        {
            Period.Today => 1,
            Period.Week => 7,
            Period.Month => 30,
            Period.Year => 365,
            _ => 0,
        };
        // For All the range starts at DateTime.MinValue and there is no previous interval, so the
        // tiles show no change arrows.
        if (days == 0) return (DateTime.MinValue, tomorrow, null);
        // For Week, start is six days before today's midnight, so the interval covers today plus
        // the six days before it. The previous interval is the seven days before that, ending
        // exactly where this one starts.
        var start = tomorrow.AddDays(-days);
        return (start, tomorrow, start.AddDays(-days));
    }

    /// <summary>
    /// Describes the previous interval built by Intervals. It is empty for All, but there Change
    /// receives no previous value, so Tile never shows the label.
    /// </summary>
    private static string ComparisonLabel => period switch
    {
        Period.Today => "ggü. gestern",
        Period.Week => "ggü. den 7 Tagen davor",
        Period.Month => "ggü. den 30 Tagen davor",
        Period.Year => "ggü. dem Jahr davor",
        _ => "",
    };

    /// <summary>
    /// Adds every card for the current period to the panel. The render callback is passed on so the
    /// typing-speed menu in the tiles can trigger a full refill.
    /// </summary>
    private static void Fill(AppState state, StackPanel content, Action render)
    {
        // With collection switched off, the hint is added but the page still renders, so figures
        // already in the log stay visible below it.
        if (!state.Settings.CollectStats)
            content.Children.Add(Ui.Paragraph("Die Statistik ist aus. Du schaltest sie unter Daten ein."));

        var all = state.Stats.Entries;
        var (start, end, previousStart) = Intervals(DateTime.Now);
        var current = new Summary(all.Where(e => e.Date >= start && e.Date < end).ToList());
        // The previous interval runs from its own start up to the current start, so no entry is
        // counted in both periods.
        var previous = previousStart is { } first ? new Summary(all.Where(e => e.Date >= first && e.Date < start).ToList()) : null;
        // Because current is a subset of the whole log, the empty state appears only when the log
        // has no entries at all; a period with no dictations still shows the cards with zeros.
        if (current.Dictations == 0 && all.Count == 0)
        {
            content.Children.Add(Empty());
            return;
        }

        content.Children.Add(Tiles(state, current, previous, render));
        content.Children.Add(WordsChart(current, start));

        // The shares are small lists but worth reading as text as well as visually, so they sit
        // next to each other and the page does not end in a long band.
        var shares = new Grid { ColumnSpacing = 14 };
        shares.ColumnDefinitions.Add(new ColumnDefinition());
        shares.ColumnDefinitions.Add(new ColumnDefinition());
        // The heatmap keeps the default column 0 and the app list moves to column 1, so the two
        // cards share the row in equal star-sized halves.
        var heatmap = Heatmap(current);
        var apps = TopApps(current);
        Grid.SetColumn(apps, 1);
        shares.Children.Add(heatmap);
        shares.Children.Add(apps);
        content.Children.Add(shares);

        content.Children.Add(CorrectionsCard(current));
    }

    /// <summary>
    /// The headline figures of the period. The saved time carries a drop-down with the typing speed it
    /// is compared with, because on its own the number is bare.
    /// </summary>
    private static Grid Tiles(AppState state, Summary current, Summary? previous, Action render)
    {
        // Read once here, so the tile values, the button label and the checked menu item all use
        // the same speed.
        var typingSpeed = state.Settings.TypingSpeedWpm;
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        var comparison = new DropDownButton
        {
            Content = L.T($"ggü. Tippen mit {typingSpeed} WpM"), FontSize = 11,
            Padding = new Thickness(6, 1, 4, 2), Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0), Foreground = Ui.Secondary,
        };
        ToolTipService.SetToolTip(comparison, L.T("Deine Tippgeschwindigkeit, mit der die gesparte Zeit berechnet wird"));
        var speeds = new MenuFlyout();
        // A radio group, so exactly one speed is shown as checked, namely the one matching the
        // setting when it is one of these values.
        foreach (var speed in new[] { 20, 30, 40, 50, 60, 80, 100 })
        {
            var item = new RadioMenuFlyoutItem { Text = L.T($"{speed} Wörter pro Minute"), IsChecked = speed == typingSpeed, GroupName = "typing" };
            // The new speed is saved to the settings and the whole content is rebuilt through
            // render, because the saved time and its change both depend on it.
            item.Click += (_, _) => { state.Settings.TypingSpeedWpm = speed; state.Settings.Save(); render(); };
            speeds.Items.Add(item);
        }
        comparison.Flyout = speeds;

        Border[] tiles =
        [
            Tile("Diktierte Wörter", current.Words.ToString("N0", L.Culture), "\uE8C1", Blue, Change(current.Words, previous?.Words)),
            Tile("Gesparte Zeit", Duration(current.SavedSeconds(typingSpeed)), "\uE916", Green, Change((int)current.SavedSeconds(typingSpeed), previous is null ? null : (int)previous.SavedSeconds(typingSpeed)), comparison),
            Tile("Diktate", current.Dictations.ToString("N0", L.Culture), "\uE720", Orange, Change(current.Dictations, previous?.Dictations)),
            Tile("Sprechtempo", current.SpeakingWpm > 0 ? $"{Math.Round(current.SpeakingWpm):N0} WpM" : "–", "\uEC4A", Purple, null),
            Tile("Korrekturen", current.Corrections.ToString("N0", L.Culture), "\uE73E", Teal, Change(current.Corrections, previous?.Corrections)),
            Tile("Snippets genutzt", current.Snippets.ToString("N0", L.Culture), "\uE710", Pink, null),
        ];
        // Index i goes to column i % 3 and row i / 3; the fifth tile (index 4), for example, lands
        // in column 1 of row 1.
        for (var i = 0; i < tiles.Length; i++)
        {
            Grid.SetColumn(tiles[i], i % 3);
            Grid.SetRow(tiles[i], i / 3);
            grid.Children.Add(tiles[i]);
        }
        return grid;
    }

    /// <summary>The change to the earlier interval, or null when there is nothing to compare with.</summary>
    private static double? Change(int current, int? previous) => previous is > 0 ? (double)(current - previous.Value) / previous.Value : null;

    /// <summary>
    /// One figure with its icon. <paramref name="change"/> is the relative change to the interval before
    /// it; it is shown as a green or orange arrow with a percentage, because a bare number does not say
    /// whether the user speaks faster than last week or slower. Null when there is nothing to compare
    /// with (no earlier dictations).
    /// </summary>
    private static Border Tile(string title, string value, string glyph, Color color, double? change, FrameworkElement? accessory = null)
    {
        var stack = new StackPanel { Spacing = 6 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(Icon(glyph, color));
        head.Children.Add(new TextBlock { Text = L.T(title), Foreground = Ui.Secondary, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock { Text = L.T(value), FontSize = 28, FontWeight = FontWeights.SemiBold });

        if (change is { } relative)
        {
            // Zero counts as up, so an unchanged figure shows a green "+0 %".
            var up = relative >= 0;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var brush = new SolidColorBrush(up ? Green : Orange);
            // The sign is written out separately and the magnitude is formatted from the absolute
            // value; −0.125 becomes "↘ −13 %".
            line.Children.Add(new TextBlock { Text = $"{(up ? "↗" : "↘")} {(up ? "+" : "−")}{Math.Abs(relative) * 100:N0} %", Foreground = brush, FontSize = 12 });
            line.Children.Add(new TextBlock { Text = ComparisonLabel, Foreground = Ui.Secondary, FontSize = 12 });
            stack.Children.Add(line);
        }

        if (accessory is not null)
        {
            accessory.HorizontalAlignment = HorizontalAlignment.Left;
            // The negative margin cancels the drop-down's own padding, so its text lines up with
            // the tile's other lines.
            accessory.Margin = new Thickness(-6, -2, 0, 0);
            stack.Children.Add(accessory);
        }

        var card = Card(stack);
        // The minimum height keeps the tiles even when some have a change line or accessory and
        // others do not.
        card.MinHeight = 112;
        return card;
    }

    private static Border Icon(string glyph, Color color) => new()
    {
        Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(color),
        Child = new FontIcon { Glyph = glyph, FontSize = 13, Foreground = new SolidColorBrush(Colors.White) },
    };

    /// <summary>Minutes or seconds in a readable form; a whole hour is where a raw number of minutes starts to be misleading.</summary>
    private static string Duration(double seconds)
    {
        // Seconds are truncated, not rounded: 45.9 shows as "45 s". Example for the longer form:
        // 3725 seconds gives 62 minutes, shown as "1 Std. 2 Min.".
        if (seconds < 60) return $"{(int)seconds} s";
        var minutes = (int)(seconds / 60);
        return minutes >= 60 ? $"{minutes / 60} Std. {minutes % 60} Min." : $"{minutes} Min.";
    }

    /// <summary>
    /// Uses the system card brushes from the app resources, so the cards follow the light or dark
    /// theme.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(16, 14, 16, 14),
        CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1),
        Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
    };

    private static TextBlock CardTitle(string text) => new() { Text = L.T(text), FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>
    /// Words per hour for one day, or per day over longer periods (per week beyond sixty days), as bars
    /// with a scale on the left.
    /// </summary>
    private static Border WordsChart(Summary current, DateTime start)
    {
        List<(string Short, string Long, int Words)> buckets;
        // Long stretches are bucketed by the week, not the day, so the chart never has to draw sixty or
        // three hundred and sixty-five bars that nobody can read.
        if (period == Period.Today)
        {
            // The hour buckets take an entry's hour only, which works because the Today interval
            // already limits the entries to one day.
            buckets = Enumerable.Range(0, 24)
                .Select(h => ($"{h}", $"{h}:00–{h + 1}:00", current.Entries.Where(e => e.Date.Hour == h).Sum(e => e.Words))).ToList();
        }
        else
        {
            // For All there is no fixed start, so the chart begins at the earliest logged entry,
            // or today when the interval has none.
            var first = period == Period.All
                ? (current.Entries.Count == 0 ? DateTime.Now.Date : current.Entries.Min(e => e.Date).Date)
                : start.Date;
            // Counts both ends: in the week view start is today minus six days, so days is 7. The
            // month gives 30, and the year gives 365, which switches to week buckets.
            var days = (int)(DateTime.Now.Date - first).TotalDays + 1;
            if (days > 60)
            {
                // Monday-based week buckets, up to and including the current week.
                var monday = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
                // The 0.01 makes sure the current week is counted even when it starts today. A
                // difference of 0 days gives 1 week, 7 days gives 2, and 363 days gives 52.
                var weeks = (int)Math.Ceiling((DateTime.Now.Date - monday).TotalDays / 7 + 0.01);
                buckets = Enumerable.Range(0, weeks).Select(w => monday.AddDays(7 * w))
                    .Select(week => (L.Date(week, "dd.MM."), "Woche ab " + L.Date(week, "d. MMMM"), current.Entries.Where(e => e.Date >= week && e.Date < week.AddDays(7)).Sum(e => e.Words))).ToList();
            }
            else
            {
                buckets = Enumerable.Range(0, days).Select(d => first.AddDays(d))
                    .Select(day => (L.Date(day, "dd.MM."), L.Date(day, "dddd, d. MMMM"), current.Entries.Where(e => e.Date.Date == day).Sum(e => e.Words))).ToList();
            }
        }
        // At least 1, so an empty period still has a nonzero scale and bar heights never divide by
        // zero.
        var peak = Math.Max(1, buckets.Max(b => b.Words));
        var max = NiceCeiling(Math.Max(1, peak));

        // Scale from the maximum, down through the middle, to zero; each value is where its own line
        // sits, so the labels are not pinned to the fixed rows of a Grid cell.
        const double height = 150;
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labels = new Grid();
        var lines = new Grid();
        Grid.SetColumn(lines, 1);
        // The three fractions are the bottom, middle and top of the scale; y is measured from the
        // top, so fraction 1.0 gives y = 0.
        foreach (var fraction in new[] { 0.0, 0.5, 1.0 })
        {
            var y = height - fraction * height;
            labels.Children.Add(new TextBlock
            {
                Text = ((int)(max * fraction)).ToString("N0", L.Culture), FontSize = 10, Foreground = Ui.Secondary,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, Math.Clamp(y - 7, 0, height - 14), 0, 0),
            });
            // The zero line at y = 150 is pulled to 149, so it stays inside the row instead of
            // being clipped.
            lines.Children.Add(new Rectangle { Height = 1, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, Math.Min(height - 1, y), 0, 0), Fill = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)) });
        }
        grid.Children.Add(labels);
        grid.Children.Add(lines);

        // Narrower gaps when there are many buckets, such as 53 weekly bars, so the bars keep some
        // width.
        var bars = new Grid { ColumnSpacing = buckets.Count > 40 ? 1 : 3 };
        var captions = new Grid();
        Grid.SetColumn(bars, 1);
        Grid.SetColumn(captions, 1);
        Grid.SetRow(captions, 1);
        // At most about eight captions: 30 day buckets give a caption on every 4th bar, and 24
        // hours give one on every 3rd.
        var every = Math.Max(1, (int)Math.Ceiling(buckets.Count / 8.0));
        for (var i = 0; i < buckets.Count; i++)
        {
            bars.ColumnDefinitions.Add(new ColumnDefinition());
            captions.ColumnDefinitions.Add(new ColumnDefinition());
            var (label, tooltip, words) = buckets[i];
            var bar = new Border
            {
                Height = words == 0 ? 0 : Math.Max(3, (double)words / max * height),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = AccentGradient,
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                MaxWidth = 48,
            };
            // The transparent background makes the whole column hit-testable, so the tooltip
            // appears over the full height and not only over the bar.
            var column = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
            column.Children.Add(bar);
            ToolTipService.SetToolTip(column, L.T($"{tooltip}: {words.ToString("N0", L.Culture)} Wörter"));
            Grid.SetColumn(column, i);
            bars.Children.Add(column);

            if (i % every == 0)
            {
                var text = new TextBlock { Text = L.T(label), FontSize = 10, Foreground = Ui.Secondary, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                Grid.SetColumn(text, i);
                // A caption spans the columns up to the next caption, but never beyond the last
                // bucket.
                Grid.SetColumnSpan(text, Math.Min(every, buckets.Count - i));
                captions.Children.Add(text);
            }
        }
        grid.Children.Add(bars);
        grid.Children.Add(captions);

        var stack = new StackPanel();
        stack.Children.Add(CardTitle(period == Period.Today ? "Wörter pro Stunde" : "Wörter pro Tag"));
        stack.Children.Add(grid);
        return Card(stack);
    }

    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times the value's power of ten: 340 becomes 500, 1 stays 1 and
    /// 1000 stays 1000.
    /// </summary>
    private static int NiceCeiling(int value)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1, value))));
        foreach (var step in new[] { 1, 2, 5, 10 })
            if (step * magnitude >= value) return (int)(step * magnitude);
        return value;
    }

    /// <summary>
    /// When during the day the user dictates: columns are hours, rows are weekdays, the color is the
    /// accent, stronger where more was dictated.
    /// </summary>
    private static Border Heatmap(Summary current)
    {
        var counts = new int[7, 24];
        // Entries from different weeks in the same weekday and hour add up in one cell.
        foreach (var entry in current.Entries) counts[((int)entry.Date.DayOfWeek + 6) % 7, entry.Date.Hour] += entry.Words;
        var peak = 1;
        foreach (var c in counts) peak = Math.Max(peak, c);

        var grid = new Grid { ColumnSpacing = 3, RowSpacing = 3 };
        // Column 0 holds the weekday letter, so hour h is drawn in column h + 1.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        for (var h = 0; h < 24; h++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        var days = L.English ? new[] { "M", "T", "W", "T", "F", "S", "S" } : new[] { "M", "D", "M", "D", "F", "S", "S" };
        var dayNames = new[] { "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag" };
        for (var d = 0; d < 7; d++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dayLabel = new TextBlock { Text = days[d], FontSize = 10, Foreground = Ui.Secondary, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(dayLabel, d);
            grid.Children.Add(dayLabel);
            for (var h = 0; h < 24; h++)
            {
                var words = counts[d, h];
                var cell = new Rectangle { Height = 12, RadiusX = 2, RadiusY = 2 };
                cell.Fill = words == 0
                    ? new SolidColorBrush(Color.FromArgb(28, 128, 128, 128))
                    : new SolidColorBrush(Accent) { Opacity = 0.25 + 0.75 * words / peak };
                ToolTipService.SetToolTip(cell, L.T($"{dayNames[d]}, {h}–{h + 1} Uhr: {words.ToString("N0", L.Culture)} Wörter"));
                Grid.SetRow(cell, d);
                Grid.SetColumn(cell, h + 1);
                grid.Children.Add(cell);
            }
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Hour labels sit in the eighth row, each spanning the six hours up to the next label.
        foreach (var h in new[] { 0, 6, 12, 18 })
        {
            var label = new TextBlock { Text = $"{h}", FontSize = 10, Foreground = Ui.Secondary, Margin = new Thickness(0, 2, 0, 0) };
            Grid.SetRow(label, 7);
            Grid.SetColumn(label, h + 1);
            Grid.SetColumnSpan(label, 6);
            grid.Children.Add(label);
        }

        var stack = new StackPanel();
        stack.Children.Add(CardTitle("Wann du diktierst"));
        stack.Children.Add(grid);
        return Card(stack);
    }

    /// <summary>The apps the user dictates into most, as horizontal bars.</summary>
    private static Border TopApps(Summary current)
    {
        // Groups by the app name of each entry, sums the words and keeps the six largest; apps
        // with equal sums keep the order in which their groups first appear.
        var apps = current.Entries.GroupBy(e => e.App).Select(g => (App: g.Key, Words: g.Sum(e => e.Words)))
            .OrderByDescending(a => a.Words).Take(6).ToList();
        // The first app has the most words after the sort, so its count sets the full bar width.
        var max = Math.Max(1, apps.Count > 0 ? apps[0].Words : 1);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(CardTitle("Meistgenutzte Apps"));
        if (apps.Count == 0) stack.Children.Add(Ui.Paragraph("Keine Diktate in diesem Zeitraum."));
        foreach (var (app, words) in apps)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            var icon = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(AppColor(app)),
                Child = new TextBlock { Text = app.Length > 0 ? app[..1].ToUpperInvariant() : "?", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            row.Children.Add(icon);

            var text = new Grid { RowSpacing = 4 };
            text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            text.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            text.ColumnDefinitions.Add(new ColumnDefinition());
            text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            text.Children.Add(new TextBlock { Text = app, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            var count = new TextBlock { Text = words.ToString("N0", L.Culture), FontSize = 12, Foreground = Ui.Secondary };
            Grid.SetColumn(count, 1);
            text.Children.Add(count);
            var bar = new Grid();
            // The bar is two star columns in the ratio words to (max − words): with a maximum of
            // 1000, an app with 300 words fills 30 %. The filled column never falls below 2 % of
            // the maximum, so small apps still show a sliver.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(words, max / 50.0), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, max - words), GridUnitType.Star) });
            // The rectangle sits in the default column 0, which is the filled share of the two
            // columns.
            bar.Children.Add(new Rectangle { Height = 4, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(Accent) { Opacity = 0.75 } });
            Grid.SetRow(bar, 1);
            Grid.SetColumnSpan(bar, 2);
            text.Children.Add(bar);

            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        return Card(stack);
    }

    /// <summary>A plain color per app, so the icon placeholders are told apart without long labels.</summary>
    private static Color AppColor(string app)
    {
        // Maps an app name to one of seven colors, so the same name gets the same color on every
        // refill and every run.
        Color[] palette = [Blue, Green, Orange, Purple, Teal, Pink, Brown];
        var hash = 0;
        // A fixed polynomial hash, unlike string.GetHashCode, whose result changes between process
        // runs in .NET. Overflow wraps around in the default unchecked context.
        foreach (var c in app) hash = hash * 31 + c;
        // Clearing the sign bit keeps the hash non-negative, so the modulo gives a valid palette
        // index.
        return palette[(hash & 0x7fffffff) % palette.Length];
    }

    private static Color Blue => Color.FromArgb(255, 10, 132, 255);
    private static Color Green => Color.FromArgb(255, 48, 209, 88);
    private static Color Orange => Color.FromArgb(255, 255, 159, 10);
    private static Color Purple => Color.FromArgb(255, 191, 90, 242);
    private static Color Teal => Color.FromArgb(255, 64, 200, 224);
    private static Color Pink => Color.FromArgb(255, 255, 55, 95);
    private static Color Brown => Color.FromArgb(255, 172, 142, 104);

    /// <summary>
    /// Shows the three correction sources side by side, each in the color of its own category, and
    /// below them the average speech recognition and cleanup times of the period.
    /// </summary>
    private static Border CorrectionsCard(Summary current)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(CardTitle("Korrekturen"));

        var figures = new Grid { ColumnSpacing = 24 };
        figures.ColumnDefinitions.Add(new ColumnDefinition());
        figures.ColumnDefinitions.Add(new ColumnDefinition());
        figures.ColumnDefinitions.Add(new ColumnDefinition());
        var ai = Figure("Durch die KI-Überarbeitung", current.AiChanged, "Füllwörter, Satzzeichen, Grammatik und Listen", Purple);
        var dictionary = Figure("Durch das Wörterbuch", current.DictionaryHits, "Begriffe in deiner Schreibweise", Brown);
        var user = Figure("Von dir nachträglich", current.UserCorrections, "Wörter, die du nach dem Einfügen geändert hast", Orange);
        Grid.SetColumn(dictionary, 1);
        Grid.SetColumn(user, 2);
        figures.Children.Add(ai);
        figures.Children.Add(dictionary);
        figures.Children.Add(user);
        stack.Children.Add(figures);

        // Guards the averages below against dividing by zero when the period has no dictations.
        if (current.Dictations > 0)
        {
            stack.Children.Add(new Rectangle { Height = 1, Fill = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"] });
            var latency = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            // Integer division, so the average is truncated to whole milliseconds.
            latency.Children.Add(Latency("Spracherkennung", current.Entries.Sum(e => e.TranscribeMs) / current.Dictations));
            latency.Children.Add(Latency("KI-Überarbeitung", current.Entries.Sum(e => e.CleanupMs) / current.Dictations));
            stack.Children.Add(latency);
        }

        return Card(stack);
    }

    private static StackPanel Figure(string title, int value, string detail, Color color)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(new TextBlock { Text = value.ToString("N0", L.Culture), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(color) });
        stack.Children.Add(new TextBlock { Text = L.T(title), FontSize = 13 });
        stack.Children.Add(new TextBlock { Text = L.T(detail), FontSize = 12, Foreground = Ui.Secondary, TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    /// <summary>
    /// Shows the value already averaged by the caller, prefixed with the average sign.
    /// </summary>
    private static StackPanel Latency(string title, int ms)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = L.T(title), FontSize = 12, Foreground = Ui.Secondary });
        stack.Children.Add(new TextBlock { Text = "Ø " + ms.ToString("N0", L.Culture) + " ms", FontSize = 12 });
        return stack;
    }

    /// <summary>
    /// Shown instead of every card when the log holds no entries at all.
    /// </summary>
    private static FrameworkElement Empty()
    {
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 60) };
        stack.Children.Add(new FontIcon { Glyph = "\uE9D2", FontSize = 36, Foreground = Ui.Secondary });
        stack.Children.Add(new TextBlock { Text = L.T("Noch keine Zahlen"), FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = L.T("Diktiere ein paar Mal, dann erscheinen hier deine Wörter, die gesparte Zeit und die Korrekturen."), Foreground = Ui.Secondary, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 420 });
        return stack;
    }

    /// <summary>An immutable snapshot of one interval; computed on demand, stored in nothing.</summary>
    private sealed record Summary(List<StatsStore.Entry> Entries)
    {
        public int Words => Entries.Sum(e => e.Words);
        public int Dictations => Entries.Count;
        public double AudioSeconds => Entries.Sum(e => e.AudioSeconds);
        public int AiChanged => Entries.Sum(e => e.AiChangedWords);
        public int DictionaryHits => Entries.Sum(e => e.DictionaryHits);
        public int UserCorrections => Entries.Sum(e => e.UserCorrections);
        public int Corrections => AiChanged + DictionaryHits + UserCorrections;
        public int Snippets => Entries.Count(e => e.Snippet);

        /// <summary>The speed the words were spoken in, compared with the typing speed someone enters here.</summary>
        public double SpeakingWpm => AudioSeconds > 0 ? Words / (AudioSeconds / 60) : 0;

        /// <summary>What the dictation saves over typing: the time words would have taken minus the time it actually took.</summary>
        public double SavedSeconds(int typingWpm) => typingWpm > 0
            ? Math.Max(Words / (double)typingWpm * 60 - AudioSeconds - Entries.Sum(e => e.TranscribeMs + e.CleanupMs) / 1000.0, 0)
            : 0;
    }
}
