/*
 * Runs a single feedback form window. The user picks a kind, writes a message, can give an e-mail
 * address and chooses whether to attach a diagnostic report, then sends it through
 * Feedback.SendAsync. Show keeps at most one window alive through a static field that is cleared
 * when the window closes. BuildForm creates every control and wires its events: the kind selector,
 * the checkbox and the two text boxes call UpdatePrivacyText and UpdateSendState, which keep the
 * disclosure text and the send button in step. The report is built lazily once and reused by the
 * preview, the upload and the e-mail fallback.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using RalviNor.Core.Net;
using Windows.UI;
using WinRT.Interop;

namespace RalviNor.App;

internal sealed class FeedbackWindow : Window
{
    /// <summary>
    /// The currently open instance, or null; the Closed handler in Show resets it so the next Show
    /// builds a fresh window.
    /// </summary>
    private static FeedbackWindow? open;

    private readonly AppState state;
    /// <summary>
    /// Starts as the enum's default value and changes only through the segmented control's
    /// callback.
    /// </summary>
    private Feedback.Kind kind;
    /// <summary>
    /// True when the checkbox differs from the default for the current kind, which is checked for
    /// Bug and unchecked otherwise. For example, with Wish selected and the user ticking the box,
    /// the Checked handler sets it to true, so later kind switches stop overriding the checkbox.
    /// </summary>
    private bool diagnosticsTouched;
    /// <summary>
    /// Cache for Report(); null until the report is first needed.
    /// </summary>
    private string? report;

    /// <summary>
    /// Assigned in BuildForm, which the constructor calls, so these fields are never read as null
    /// afterwards.
    /// </summary>
    private TextBlock prompt = null!;
    private CheckBox attach = null!;
    private HyperlinkButton view = null!;
    private TextBlock privacy = null!;
    private TextBox text = null!;
    private TextBox email = null!;
    private TextBlock emailError = null!;
    private StackPanel failure = null!;
    private TextBlock failureText = null!;
    private Button cancel = null!;
    private Button send = null!;

    public static void Show(AppState state)
    {
        if (open == null)
        {
            open = new FeedbackWindow(state);
            open.Closed += (_, _) => open = null;
        }
        // Brings an already open window to the front instead of creating a second one.
        open.Activate();
    }

    private FeedbackWindow(AppState state)
    {
        this.state = state;
        Title = L.T("Feedback senden");
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        // Sizes are given in 96-DPI units and scaled. At 144 DPI, Scale returns 1.5 and the window
        // becomes 840 x 990 pixels.
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(560 * Scale()), (int)(660 * Scale())));
        BuildForm();
    }

    private double Scale()
    {
        uint dpi = Native.GetDpiForWindow(WindowNative.GetWindowHandle(this));
        // 96 DPI is the 100% baseline; a result of 0 falls back to no scaling.
        return dpi > 0 ? dpi / 96.0 : 1.0;
    }

    private void BuildForm()
    {
        Grid root = new() { Padding = new Thickness(24, 20, 24, 20), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        StackPanel stack = new() { Spacing = 12 };
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        stack.Children.Add(new TextBlock { Text = L.T("Feedback senden"), FontSize = 22, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(Ui.Paragraph("Schreib uns, was nicht funktioniert hat oder was du dir wünschst. Jede Nachricht wird gelesen."));

        prompt = new TextBlock { Text = L.T("Was ist passiert, und was hast du erwartet?"), FontWeight = FontWeights.SemiBold, FontSize = 13 };
        attach = new CheckBox { Content = L.T("Diagnosebericht anhängen"), IsChecked = true };
        view = new HyperlinkButton { Content = L.T("Ansehen …"), VerticalAlignment = VerticalAlignment.Center };
        // Left empty here; UpdatePrivacyText fills it at the end of the form setup.
        privacy = Ui.Paragraph("");
        privacy.FontSize = 12;

        stack.Children.Add(Ui.Segmented(
            [
                (Feedback.Kind.Bug, "Problem"),
                (Feedback.Kind.Wish, "Idee oder Wunsch"),
                (Feedback.Kind.Other, "Sonstiges")
            ],
            kind, value =>
            {
                // kind must be set before IsChecked changes below. The Checked and Unchecked
                // handlers fire on that programmatic change and compute diagnosticsTouched from
                // kind, so the new kind makes them store false again.
                kind = value;
                prompt.Text = value == Feedback.Kind.Bug ? "Was ist passiert, und was hast du erwartet?" : "Deine Nachricht";
                // Once the user has set the checkbox by hand, switching kinds no longer changes
                // it.
                if (!diagnosticsTouched)
                {
                    attach.IsChecked = value == Feedback.Kind.Bug;
                }
                UpdatePrivacyText();
            }));

        text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, MaxHeight = 260 };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        StackPanel question = new() { Spacing = 4 };
        question.Children.Add(prompt);
        question.Children.Add(text);
        stack.Children.Add(question);

        email = new TextBox
        {
            PlaceholderText = L.T("E-Mail für Rückfragen (optional)"),
            Text = state.Settings.FeedbackEmail
        };
        emailError = new TextBlock
        {
            Text = L.T("Bitte prüfe die E-Mail-Adresse."),
            FontSize = 12,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed),
            Visibility = Visibility.Collapsed
        };
        stack.Children.Add(email);
        stack.Children.Add(emailError);

        // Both handlers recompute the flag from scratch, so toggling back to the kind's default
        // clears it again.
        attach.Checked += (_, _) => { diagnosticsTouched = kind != Feedback.Kind.Bug; UpdatePrivacyText(); };
        attach.Unchecked += (_, _) => { diagnosticsTouched = kind == Feedback.Kind.Bug; UpdatePrivacyText(); };
        view.Click += async (_, _) => await ShowReportAsync();
        stack.Children.Add(Ui.Row(attach, view));
        stack.Children.Add(privacy);
        // Handlers only run on later changes, so the initial text is set explicitly.
        UpdatePrivacyText();

        failure = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        failureText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color(255, 159, 10)) };
        HyperlinkButton mail = new() { Content = L.T("Stattdessen per E-Mail senden …"), Padding = new Thickness(0) };
        // Reads the message and checkbox at click time, not when the form was built.
        mail.Click += (_, _) => SendByEmail(text.Text, attach.IsChecked == true);
        failure.Children.Add(failureText);
        failure.Children.Add(mail);
        stack.Children.Add(failure);

        cancel = new Button { Content = L.T("Abbrechen") };
        cancel.Click += (_, _) => Close();
        // Starts disabled; only UpdateSendState enables it, on edits to either text box.
        send = new Button { Content = L.T("Senden"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], IsEnabled = false, MinWidth = 90 };
        text.TextChanged += (_, _) => UpdateSendState();
        email.TextChanged += (_, _) => UpdateSendState();
        send.Click += async (_, _) => await SendAsync();

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        buttons.Children.Add(cancel);
        buttons.Children.Add(send);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = root;

        // Focus is deferred to Loaded because the box cannot take focus before it is in the visual
        // tree.
        text.Loaded += (_, _) => text.Focus(FocusState.Programmatic);
    }

    private static Color Color(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);

    private void UpdatePrivacyText()
    {
        // IsChecked is a nullable bool, so an indeterminate (null) state counts as unchecked.
        bool includes = attach.IsChecked == true;
        view.IsEnabled = includes;
        privacy.Text = L.T(includes
            ? "Geht an feedback-server.example: deine Nachricht, die App-Version, die E-Mail-Adresse, falls angegeben, und der Diagnosebericht mit Windows-Version, Prozessor, Arbeitsspeicher, Einstellungen und RalviNor-Protokoll der letzten 24 Stunden. Kein diktierter Text, kein Audio, kein Verlauf."
            : "Geht an feedback-server.example: deine Nachricht, die App-Version und die E-Mail-Adresse, falls angegeben. Sonst nichts.");
    }

    private void UpdateSendState()
    {
        bool emailOk = Feedback.EmailIsValid(email.Text);
        emailError.Visibility = emailOk ? Visibility.Collapsed : Visibility.Visible;
        // A message of only spaces trims to length 0 and keeps the button disabled even with a
        // valid address.
        send.IsEnabled = text.Text.Trim().Length > 0 && emailOk;
    }

    /// <summary>
    /// Built on first use and then reused, so the preview, the upload and the e-mail file all show
    /// the same text even if state changes later.
    /// </summary>
    private string Report() => report ??= DiagnosticReport.Create(state);

    private async Task ShowReportAsync()
    {
        TextBox box = new()
        {
            AcceptsReturn = true,
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11,
            Height = 420,
            Width = 620,
            Text = Report()
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        // WinUI 3 desktop dialogs need the XamlRoot of a visible element to know where to show.
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = L.T("Diagnosebericht"),
            Content = box,
            CloseButtonText = L.T("Fertig"),
            DefaultButton = ContentDialogButton.Close
        };
        // Raises the dialog's width limit so the 620-wide report box fits.
        dialog.Resources["ContentDialogMaxWidth"] = 700.0;
        await dialog.ShowAsync();
    }

    private void SendByEmail(string message, bool withReport)
    {
        string subject = "RalviNor für Windows: Feedback";
        // Any kind other than Bug or Wish falls through to the third label.
        string body = (kind == Feedback.Kind.Bug ? "Problem" : kind == Feedback.Kind.Wish ? "Idee oder Wunsch" : "Sonstiges") + "\n\n" + message;
        if (withReport)
        {
            // Fixed name in the temp folder, so each send overwrites the previous file.
            string reportPath = Path.Combine(Path.GetTempPath(), "RalviNor-Diagnosebericht.txt");
            // If writing fails with an IOException, the body gets no attachment hint and Explorer
            // is not opened, but the mail draft still opens below.
            try
            {
                File.WriteAllText(reportPath, Report());
                body += $"\n\n(Diagnosebericht bitte anhängen: {reportPath})";
                // Opens Explorer with the file selected so the user can drag it into the mail; a
                // mailto link cannot carry attachments.
                Process.Start("explorer.exe", $"/select,\"{reportPath}\"");
            }
            catch (IOException)
            {
            }
        }

        // The body is cut to 1,800 characters before escaping to keep the mailto link short. A
        // 2,500-character body keeps only its first 1,800, and escaping can still make the link
        // longer than that.
        Process.Start(new ProcessStartInfo
        {
            FileName = $"mailto:kontakt@feedback-server.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body.Length > 1_800 ? body[..1_800] : body)}",
            UseShellExecute = true
        });
    }

    private async Task SendAsync()
    {
        // Both buttons are disabled during the request so it cannot be sent twice and the window
        // cannot be closed mid-send.
        send.IsEnabled = false;
        cancel.IsEnabled = false;
        send.Content = new ProgressRing { Width = 16, Height = 16, IsActive = true };
        failure.Visibility = Visibility.Collapsed;

        // The report is generated only when the checkbox is ticked; otherwise diagnostics stays
        // null.
        string? diagnostics = attach.IsChecked == true ? Report() : null;
        try
        {
            await Feedback.SendAsync(LicenseManager.Http, new Feedback.Message(kind, text.Text, email.Text, diagnostics), $"{LicenseManager.DisplayVersion} (Windows)", DiagnosticReport.OsVersion);
            // The address is remembered only after a successful send, trimmed of spaces.
            state.Settings.FeedbackEmail = email.Text.Trim();
            state.Settings.Save();
            Log.Write($"Feedback gesendet ({Feedback.KindName(kind)}, Diagnosebericht: {(diagnostics == null ? "nein" : "ja")})");
            // The thank-you text mentions follow-up questions only when an address was entered.
            ShowSent(email.Text.Trim().Length > 0);
        }
        catch (Feedback.SendFailure error)
        {
            Log.Write($"Feedback nicht gesendet: {error.Reason}");
            // Offline and RateLimited get their own messages; every other failure reason shares
            // the generic one.
            failureText.Text = error.Reason switch
            {
                Feedback.Failure.Offline => "Der Server ist nicht erreichbar. Prüfe die Internetverbindung oder sende das Feedback per E-Mail.",
                Feedback.Failure.RateLimited => "Zu viele Nachrichten in kurzer Zeit. Bitte später erneut versuchen oder per E-Mail senden.",
                _ => "Der Server hat das Feedback nicht angenommen. Bitte sende es per E-Mail."
            };
            failure.Visibility = Visibility.Visible;
            send.Content = L.T("Senden");
            cancel.IsEnabled = true;
            // Re-enables sending through validation rather than unconditionally, so an input that
            // has become invalid keeps the button off.
            UpdateSendState();
        }
    }

    /// <summary>
    /// Replaces the whole window content, so the form and its buttons are gone and only Close
    /// remains.
    /// </summary>
    private void ShowSent(bool withEmail)
    {
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 14, Padding = new Thickness(30) };
        stack.Children.Add(new FontIcon { Glyph = "\uE930", FontSize = 44, Foreground = new SolidColorBrush(Color(48, 209, 88)) });
        stack.Children.Add(new TextBlock { Text = L.T("Danke!"), FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = withEmail ? "Dein Feedback ist angekommen. Bei Rückfragen melden wir uns bei dir." : "Dein Feedback ist angekommen.",
            Foreground = Ui.Secondary,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 380
        });
        Button close = new() { Content = L.T("Schließen"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        Content = stack;
    }
}
