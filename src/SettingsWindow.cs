/*
 * Lets the user pick where text requests go (an office Ollama server, Gemini, Grok or a web
 * account), enter keys, addresses and interface options, and, in the cloud build, see account
 * usage and billing. The constructor copies Config.Current into the controls. WatchForChanges then
 * hooks routed change events so any edit restarts a 500 ms timer, whose tick writes every control
 * back through SaveAll. RefreshAsync checks the connection for the selected provider, and while a
 * check runs the refreshing counter makes SaveAll put itself off, because the Gemini and Grok
 * checks place typed values in the shared config for a moment. Account sign-in goes through Cloud
 * in two steps, first sending a code and then signing in with it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelveDor;

public partial class SettingsWindow : Window
{
    static readonly Brush Gray = Brushes.Gray;
    /// <summary>
    /// Shared brush used for the border of the highlighted plan card and the background of plan
    /// buttons that are not the current plan.
    /// </summary>
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(47, 111, 235));

    /// <summary>
    /// Count of connection checks in progress. SaveAll reschedules itself instead of writing while
    /// it is above zero. It is a counter rather than a flag so that overlapping checks, such as the
    /// Loaded check plus a Refresh click, keep saves off until the last one ends.
    /// </summary>
    int refreshing;
    /// <summary>
    /// Stays false until the window has loaded and the dispatcher is idle, so change events raised
    /// while the constructor fills the boxes never schedule a save.
    /// </summary>
    bool ready;
    /// <summary>
    /// Taken from the latest Cloud.Info passed to ShowSignedIn. Calls without info leave it
    /// unchanged.
    /// </summary>
    string dashboardUrl = "";

    /// <summary>
    /// Debounce timer: each change restarts it, so SaveAll runs once, 500 ms after the last edit.
    /// The Tick handler stops it, so it fires only once per burst of edits.
    /// </summary>
    readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public SettingsWindow()
    {
        InitializeComponent();

        var c = Config.Current;
        GeminiKeyBox.Password = c.GeminiKey;
        // Index 1 only for that exact model string. Any other value, including an empty one,
        // selects the first item. SaveAll later reads the model back from the selected item's Tag.
        GeminiModelBox.SelectedIndex = c.GeminiModel == "gemini-3.8-flash" ? 1 : 0;
        ProviderOllama.Content = $"Office server ({c.Model})";
        GrokKeyBox.Password = c.GrokKey;
        GrokModelBox.Text = c.GrokModel;
        AccountUrlBox.Text = c.AccountUrl;
        AccountEmailBox.Text = c.AccountEmail;
        // A non-empty stored token counts as signed in. No server check happens here;
        // RefreshCoreAsync confirms the token once the window loads with the account provider
        // selected.
        ShowSignedIn(c.AccountToken.Length > 0);
        (c.Provider switch
        {
            "gemini" => ProviderGemini, "grok" => ProviderGrok, "account" => ProviderAccount, _ => ProviderOllama,
        }).IsChecked = true;

        UrlBox.Text = c.OllamaUrl;
        ModelBox.Text = c.Model;

        // Index 1 only for "caret". SaveAll reads the Tag back and falls back to "mouse" when
        // nothing is selected.
        OpenAtBox.SelectedIndex = c.OpenAt == "caret" ? 1 : 0;
        RestoreBox.IsChecked = c.RestoreClipboard;
        // The startup option is read from Startup itself, not from the config.
        StartupBox.IsChecked = Startup.Enabled;

        // Each item carries the language Id in its Tag, which SaveAll reads back.
        foreach (var l in OutputLanguage.All)
            ExplainLanguageBox.Items.Add(new ComboBoxItem { Content = l.Label, Tag = l.Id });
        // If the configured language is not in OutputLanguage.All, FindIndex returns -1 and
        // nothing is selected. SaveAll then keeps the existing ExplainLanguageId, because the Tag
        // test fails.
        ExplainLanguageBox.SelectedIndex = Array.FindIndex(OutputLanguage.All, l => l.Id == c.ExplainLanguage.Id);
        // One check box per language, ticked when its Id is in EnabledLanguages. SaveAll rebuilds
        // the list from these Tags.
        foreach (var l in OutputLanguage.All)
            LanguageBoxes.Children.Add(new CheckBox
            {
                Content = l.Label, Tag = l.Id,
                IsChecked = c.EnabledLanguages.Contains(l.Id),
                Width = 130, Margin = new Thickness(0, 2, 0, 2),
            });

        // CloudOnly attaches its billing loader to Loaded before the line below attaches the
        // refresh, so on Loaded the billing request starts first.
        if (Config.IsCloudBuild) CloudOnly();
        Loaded += async (_, _) => await RefreshAsync();
        // Hooked after every control is filled. Saves also stay off until ready is set at idle,
        // after Loaded.
        WatchForChanges();
    }

    // Online build: plans and payment happen on the website, in the Billing tab.
    // The app keeps only the account, so there are no model settings here to break.
    void CloudOnly()
    {
        // The cloud build hides every provider, key and address control, leaving only the account
        // view.
        foreach (var h in new UIElement[] { ProviderLabel, ProviderRow, OllamaFields,
                    GeminiFields, GrokFields, AccountUrlLabel, AccountUrlBox, SignedOutPanel, ModelTip })
            h.Visibility = Visibility.Collapsed;
        AccountFields.Visibility = CloudAccountPanel.Visibility = Visibility.Visible;
        SignedInPanel.Visibility = Visibility.Collapsed;
        AccountNote.Text = "Plans and payments are on your account page. Your text isn't saved.";
        CheckRow.Visibility = Visibility.Collapsed;
        AccountTab.Header = "Account";
        BillingTab.Visibility = Visibility.Visible;
        // Passes no info, so ShowCloudAccount starts from the stored email until MeAsync returns
        // the full profile.
        ShowSignedIn(true);
        Loaded += async (_, _) => await LoadBillingAsync();
    }

    bool IsGemini => ProviderGemini.IsChecked == true;
    bool IsGrok => ProviderGrok.IsChecked == true;
    bool IsAccount => ProviderAccount.IsChecked == true;
    /// <summary>
    /// When none of Gemini, Grok or Account is checked, the result is "ollama", which matches the
    /// default in the constructor's switch.
    /// </summary>
    string SelectedProvider => IsGemini ? "gemini" : IsGrok ? "grok" : IsAccount ? "account" : "ollama";

    void Provider_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events raised while the XAML is still loading can arrive before these fields are
        // assigned, so the handler does nothing until all four panels exist.
        if (OllamaFields == null || GeminiFields == null || GrokFields == null || AccountFields == null) return;
        AccountFields.Visibility = IsAccount ? Visibility.Visible : Visibility.Collapsed;
        OllamaFields.Visibility = SelectedProvider == "ollama" ? Visibility.Visible : Visibility.Collapsed;
        GeminiFields.Visibility = IsGemini ? Visibility.Visible : Visibility.Collapsed;
        GrokFields.Visibility = IsGrok ? Visibility.Visible : Visibility.Collapsed;
        // Any earlier connection status belonged to the previous provider, so it is cleared.
        StatusText.Text = "";
    }

    // Signed-in state: the email, the server plan, and a link to their dashboard.
    void ShowSignedIn(bool signedIn, Cloud.Info? info = null)
    {
        if (info != null) dashboardUrl = info.DashboardUrl;
        // The cloud build has its own profile view, and the signedIn flag is not used there.
        if (Config.IsCloudBuild) { ShowCloudAccount(info); return; }
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedInText.Text = "Signed in as " + Config.Current.AccountEmail;
        // The plan line is empty without info. With info, it shows the plan name and end date as
        // day, short month and year, plus a second line when UsageText is not empty.
        PlanText.Text = info == null ? "" : $"{info.PlanName} plan, until {info.PeriodEnd:d MMM yyyy}"
            + (info.UsageText.Length > 0 ? "\n" + info.UsageText : "");
    }

    void ShowCloudAccount(Cloud.Info? info)
    {
        SignedOutPanel.Visibility = SignedInPanel.Visibility = Visibility.Collapsed;
        // Uses the server's email when it is present and non-empty; otherwise uses the stored
        // email.
        var email = info?.Email is { Length: > 0 } e ? e : Config.Current.AccountEmail;
        var who = info?.Name ?? "";
        // With a name, the name is the headline and the email sits below it. Without a name, the
        // email is the headline and the second line is hidden.
        NameText.Text = who.Length > 0 ? who : email;
        EmailText.Text = who.Length > 0 ? email : "";
        EmailText.Visibility = who.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The avatar is the headline's first character in upper case, or empty when both name and
        // email are empty.
        AvatarText.Text = NameText.Text.Length > 0 ? NameText.Text[..1].ToUpperInvariant() : "";
        PlanPill.Visibility = info == null ? Visibility.Collapsed : Visibility.Visible;
        PlanPillText.Text = info?.PlanName ?? "";
        // Without info, the note is empty. For state "free", or when there is any message, the
        // message is shown. Otherwise a future PeriodEnd gives "Free trial until …" for "trial"
        // and "Renews or ends on …" for any other state, and a past PeriodEnd gives nothing. For
        // example, "active" with no message and an end date next month shows the renewal line.
        var note = info is null ? "" : info.State is "free" || info.Message.Length > 0 ? info.Message
            : info.PeriodEnd > DateTime.Now
                ? (info.State == "trial" ? "Free trial until " : "Renews or ends on ") + info.PeriodEnd.ToString("d MMM yyyy") : "";
        AccountMessage.Text = note;
        AccountMessage.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Without info, both bars show Cloud.Limit.Empty.
        SetBar(FiveHourUsed, FiveHourLeft, FiveHourFill, FiveHourReset, FiveHourPct, info?.FiveHour ?? Cloud.Limit.Empty);
        SetBar(WeekUsed, WeekLeft, WeekFill, WeekReset, WeekPct, info?.Week ?? Cloud.Limit.Empty);
    }

    /// <summary>
    /// Splits a grid into two star columns by Fraction. For example, 0.25 gives 0.25* and 0.75*, so
    /// the coloured fill covers a quarter of the track and the text reads "25% used".
    /// </summary>
    static void SetBar(ColumnDefinition used, ColumnDefinition left, Border fill,
                       TextBlock reset, TextBlock pct, Cloud.Limit l)
    {
        used.Width = new GridLength(l.Fraction, GridUnitType.Star);
        left.Width = new GridLength(1 - l.Fraction, GridUnitType.Star);
        fill.Background = new SolidColorBrush(Cloud.UsageColor(l.Fraction));
        // Math.Round defaults to round-half-to-even, so a fraction of 0.125 shows as 12%.
        pct.Text = $"{Math.Round(l.Fraction * 100):0}% used";
        // A null ResetsAt shows "Not started". A full bar shows "Back at" and the time, and any
        // other bar shows "Resets" and the time.
        reset.Text = l.ResetsAt == null ? "Not started"
            : (l.Fraction >= 1 ? "Back at " : "Resets ") + Cloud.Clock(l.ResetsAt.Value);
    }

    /// <summary>
    /// Checks only for an '@'. The typed address goes into the shared config before the request.
    /// The button stays disabled until the request ends, whether it succeeds or fails.
    /// </summary>
    async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var email = AccountEmailBox.Text.Trim();
        if (!email.Contains('@')) { StatusText.Text = "Enter your email"; return; }
        Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        SendCodeButton.IsEnabled = false;
        StatusText.Text = "Sending…";
        try
        {
            // The status shows the text returned by SendCodeAsync. The code step opens only if
            // that call does not throw.
            StatusText.Text = await Cloud.SendCodeAsync(email);
            ShowCodeStep(true);
            CodeBox.Focus();
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SendCodeButton.IsEnabled = true; }
    }

    void ChangeEmail_Click(object sender, RoutedEventArgs e) => ShowCodeStep(false);

    /// <summary>
    /// The code panel and the send-code row are never shown together. The email box is locked while
    /// a code is pending, so the email sent with the code stays the same. Leaving the step clears
    /// the code.
    /// </summary>
    void ShowCodeStep(bool on)
    {
        CodePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        SendCodeRow.Visibility = SendCodeHint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        AccountEmailBox.IsEnabled = !on;
        if (!on) CodeBox.Text = "";
    }

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = AccountEmailBox.Text.Trim();
        // Non-digits are stripped, so "123 456" and "123-456" both count as six digits.
        var code = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { StatusText.Text = "Enter the 6-digit code from the email"; return; }
        Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        SignInButton.IsEnabled = false;
        StatusText.Text = "Signing in…";
        try
        {
            var info = await Cloud.SignInAsync(email, code);
            ShowCodeStep(false);
            // Passes the returned info, so the plan line fills in straight away.
            ShowSignedIn(true, info);
            StatusText.Text = "✓ Signed in";
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SignInButton.IsEnabled = true; }
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await Cloud.SignOutAsync();
        // The cloud build leaves its view unchanged after sign-out.
        if (Config.IsCloudBuild) return;
        ShowSignedIn(false);
        StatusText.Text = "Signed out";
    }

    // Account creation happens on the website.
    void OpenWebsite(string path)
    {
        var baseUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) || !u.Scheme.StartsWith("http"))
        { StatusText.Text = "Enter the callaNor website address first"; return; }
        try { Process.Start(new ProcessStartInfo(baseUrl + "/" + path) { UseShellExecute = true }); }
        catch { }
    }

    void CreateAccount_Click(object sender, RoutedEventArgs e) => OpenWebsite("signup");
    void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        // In the cloud build, the dashboard opens through Cloud with a leading-slash path;
        // otherwise it opens as a plain link.
        if (Config.IsCloudBuild) { OpenSignedIn("/dashboard"); return; }
        OpenWebsite("dashboard");
    }

    // Opens the website already signed in.
    async void OpenSignedIn(string path)
    {
        // async void, so errors are caught here and shown in the status line instead of escaping
        // the handler.
        try { await Cloud.OpenWebsiteAsync(path); }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
    }

    // --- Billing tab -------------------------------------------------------

    static string Tk(int n) => n.ToString("N0") + " Tk";

    /// <summary>
    /// Wrapping text block that uses the system text colour unless a brush is given.
    /// </summary>
    static TextBlock Label(string text, double size = 12, bool bold = false, Brush? fg = null) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = fg ?? SystemColors.ControlTextBrush, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The tint behind the text is the text colour at alpha 38 of 255, about 15% opacity.
    /// </summary>
    static Border Pill(string text, Color color) => new()
    {
        CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
        Background = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B)),
        Child = new TextBlock
        {
            Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(color),
        },
    };

    /// <summary>
    /// An outlined card is transparent with a 1-pixel border, which is the accent colour when
    /// highlighted. A filled card has zero border thickness, so its border brush is not seen.
    /// </summary>
    static Border Card(UIElement child, bool outline = false, bool highlight = false) => new()
    {
        CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10),
        Margin = new Thickness(0, 0, 0, 8),
        Background = outline ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(10, 0, 0, 0)),
        BorderBrush = highlight ? Accent : new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)),
        BorderThickness = new Thickness(outline ? 1 : 0),
        Child = child,
    };

    /// <summary>
    /// The signed-out message is matched exactly. On a match, Cloud.Forget is called and the panel
    /// is left as it was; any other error replaces the panel with a red description.
    /// </summary>
    async Task LoadBillingAsync()
    {
        try { ShowBilling(await Cloud.BillingAsync()); }
        catch (Exception ex)
        {
            if (ex.Message == "You're signed out. Sign in to keep using callaNor.") { Cloud.Forget(); return; }
            BillingPanel.Children.Clear();
            BillingPanel.Children.Add(Label(OllamaClient.Describe(ex), fg: Brushes.Firebrick));
        }
    }

    /// <summary>
    /// Rebuilds the whole panel on each call: the plan card, then the plan choices if there are
    /// any, then the payments heading and list.
    /// </summary>
    void ShowBilling(Cloud.BillingInfo b)
    {
        var kids = BillingPanel.Children;
        kids.Clear();

        var plan = new StackPanel();
        plan.Children.Add(Label("Current plan", 11, true, Gray));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        row.Children.Add(Label(b.PlanName, 18, true));
        // A badge only for these three states. "active" and any other state get none.
        if (b.State is "trial" or "business" or "free")
        {
            var text = b.State switch { "trial" => "Trial", "business" => "Team", _ => "Free" };
            row.Children.Add(Pill(text, Color.FromRgb(47, 111, 235)));
        }
        plan.Children.Add(row);
        var detail = b.State switch
        {
            "trial" => b.Ends is { } t ? $"Free trial until {t:d MMM yyyy}. Choose a plan to keep writing after that." : "Free trial",
            "business" => "Your team " + b.Team + " pays for this seat. Your team owner manages billing.",
            "active" => b.Ends is { } e ? $"Until {e:d MMM yyyy}. Renew early and the new days are added on top." : "",
            _ => b.Message.Length > 0 ? b.Message : "Choose a plan below to write more.",
        };
        // "active" without an end date gives an empty detail, so no line is added.
        if (detail.Length > 0) plan.Children.Add(Label(detail, 12, false, Gray));
        kids.Add(Card(plan));

        // Choosing or renewing a plan opens a bKash or Nagad payment on the website.
        if (b.Plans.Count > 0)
        {
            kids.Add(Label(b.State == "active" ? "Change plan" : "Upgrade", 11, true, Gray));
            foreach (var p in b.Plans)
            {
                var item = new DockPanel { Margin = new Thickness(0) };
                // The current plan shows "Renew" in the default style. Every other plan shows
                // "Choose" in the accent colour.
                var btn = new Button
                {
                    Content = p.Current ? "Renew" : "Choose",
                    Padding = new Thickness(14, 3, 14, 3), VerticalAlignment = VerticalAlignment.Center,
                };
                if (!p.Current) { btn.Background = Accent; btn.Foreground = Brushes.White; }
                // The foreach variable is new on each pass, so each button opens its own plan's
                // Path.
                btn.Click += (_, _) => OpenSignedIn(p.Path);
                // Docked children must be added before the fill child, so the button goes in first
                // and the text takes the rest of the row.
                DockPanel.SetDock(btn, Dock.Right);
                item.Children.Add(btn);

                var text = new StackPanel();
                text.Children.Add(Label(p.Name, 13, true));
                // For example, Monthly 500, Yearly 5000 and discount 17 give "500 Tk / month ·
                // 5,000 Tk / year (save 17%)", grouped by the current culture. The "save" part
                // appears only when the discount is above zero.
                text.Children.Add(Label(
                    $"{Tk(p.Monthly)} / month · {Tk(p.Yearly)} / year" + (p.YearlyDiscount > 0 ? $" (save {p.YearlyDiscount}%)" : ""),
                    11, false, Gray));
                item.Children.Add(text);
                kids.Add(Card(item, true, p.Current));
            }
            kids.Add(new TextBlock
            {
                Text = "Payment opens on the callaNor website (bKash / Nagad). The plan starts once the payment is confirmed.",
                FontSize = 11, Foreground = Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            });
        }

        // The link is docked right and added first, so the label fills the space that is left.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var all = new TextBlock { FontSize = 11 };
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("All on the website"));
        link.Click += (_, _) => OpenSignedIn("/dashboard");
        all.Inlines.Add(link);
        DockPanel.SetDock(all, Dock.Right);
        head.Children.Add(all);
        head.Children.Add(Label("Payments", 11, true, Gray));
        kids.Add(head);
        // With no payments, the method ends here and no list card is added.
        if (b.Payments.Count == 0) { kids.Add(Label("No payments yet.", 12, false, Gray)); return; }

        var list = new StackPanel();
        for (int i = 0; i < b.Payments.Count; i++)
        {
            var p = b.Payments[i];
            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(new TextBlock
            {
                Text = Tk(p.Amount), FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right,
            });
            (string status, Color color) = p.Status switch
            {
                "approved" => ("Paid", Color.FromRgb(30, 158, 80)),
                "pending" => ("Checking", Color.FromRgb(227, 139, 0)),
                "rejected" => ("Not accepted", Color.FromRgb(217, 48, 37)),
                _ => (p.Status, Colors.Gray),
            };
            right.Children.Add(Pill(status, color));
            DockPanel.SetDock(right, Dock.Right);
            line.Children.Add(right);

            var left = new StackPanel();
            left.Children.Add(Label(p.Plan + (p.What.Length > 0 ? " · " + p.What : "") + (p.Yearly ? " · Yearly" : " · Monthly"), 12, true));
            left.Children.Add(Label($"{p.Date:d MMM yyyy}" + (p.Ends is { } e ? $" · until {e:d MMM yyyy}" : ""), 11, false, Gray));
            line.Children.Add(left);
            list.Children.Add(line);
            // Separators go only between rows, never after the last one.
            if (i < b.Payments.Count - 1) list.Children.Add(new Separator { Margin = new Thickness(0) });
        }
        kids.Add(Card(list));
    }

    async Task RefreshAsync()
    {
        refreshing++;
        // The count stays above zero across the await, so any save that comes due while a
        // connection check runs is put off until every check has ended.
        try { await RefreshCoreAsync(); }
        finally { refreshing--; }
    }

    /// <summary>
    /// Checks only the selected provider, and each branch returns on its own.
    /// </summary>
    async Task RefreshCoreAsync()
    {
        if (IsAccount)
        {
            // The typed address is stored first. Without a token, the user only gets a prompt and
            // no request is sent.
            Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
            if (Config.Current.AccountToken.Length == 0)
            { StatusText.Text = Config.Current.AccountUrl.Length == 0 ? "Enter the website address and sign in" : "Sign in with your callaNor account"; return; }
            try
            {
                var info = await Cloud.MeAsync();
                ShowSignedIn(true, info);
                StatusText.Text = Config.IsCloudBuild ? "" : "✓ Connected";
            }
            catch (Exception ex)
            {
                // Exact match on the signed-out message. The cloud build forgets the session and
                // returns with the status unchanged. Other builds clear and save the token, show
                // the signed-out panel, and then describe the error.
                if (ex.Message == "You're signed out. Sign in to keep using callaNor.")
                {
                    if (Config.IsCloudBuild) { Cloud.Forget(); return; }
                    Config.Current.AccountToken = "";
                    Config.Current.Save();
                    ShowSignedIn(false);
                }
                StatusText.Text = OllamaClient.Describe(ex);
            }
            return;
        }

        if (IsGemini)
        {
            // Test the key the user is typing, without saving a half-finished one.
            var c = Config.Current;
            // The typed key and model go into the shared config only for the check and are put
            // back afterwards. While a check runs, SaveAll cannot write during the await,
            // which keeps the restore from undoing a save.
            var oldKey = c.GeminiKey; var oldModel = c.GeminiModel; var oldProvider = c.Provider;
            // The provider is switched as well for the check, and it is restored with the key and
            // model.
            c.Provider = "gemini";
            c.GeminiKey = GeminiKeyBox.Password.Trim();
            c.GeminiModel = (GeminiModelBox.SelectedItem as ComboBoxItem)?.Tag as string ?? oldModel;
            // An empty key gives a prompt without any network call.
            StatusText.Text = c.GeminiKey.Length == 0 ? "Enter an API key"
                : (await CloudClient.Gemini.IsReachableAsync()) ? "✓ Gemini connected" : "Check the key or your internet connection";
            c.Provider = oldProvider; c.GeminiKey = oldKey; c.GeminiModel = oldModel;
            return;
        }

        if (IsGrok)
        {
            var c = Config.Current;
            var oldKey = c.GrokKey; var oldModel = c.GrokModel;
            // Unlike the Gemini branch, the provider is not switched here, and an empty model box
            // keeps the stored model.
            c.GrokKey = GrokKeyBox.Password.Trim();
            c.GrokModel = GrokModelBox.Text.Trim().Length > 0 ? GrokModelBox.Text.Trim() : oldModel;
            StatusText.Text = c.GrokKey.Length == 0 ? "Enter an API key"
                : (await CloudClient.Grok.IsReachableAsync()) ? "✓ Grok connected" : "Check the key, credits or internet connection";
            c.GrokKey = oldKey; c.GrokModel = oldModel;
            return;
        }

        // The Ollama address is written to the config and not restored, so the check uses and
        // keeps the typed address.
        Config.Current.OllamaUrl = UrlBox.Text.Trim();
        // The typed model is put back after ItemsSource changes, so a new model list does not
        // replace what the user typed.
        var keep = ModelBox.Text;
        try
        {
            var models = await OllamaClient.InstalledModelsAsync();
            ModelBox.ItemsSource = models;
            ModelBox.Text = keep;
            StatusText.Text = models.Count == 0 ? "No models installed. Run ollama pull gemma3:12b" : "✓ Ollama connected";
        }
        catch (Exception ex)
        {
            ModelBox.ItemsSource = null;
            ModelBox.Text = keep;
            StatusText.Text = OllamaClient.Describe(ex);
        }
    }

    /// <summary>
    /// Goes through RefreshAsync so that the refreshing counter covers manual checks too.
    /// </summary>
    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    // --- saving ------------------------------------------------------------

    void WatchForChanges()
    {
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveAll(); };

        // Registered on the window, so bubbling events from any descendant arrive here, including
        // the language boxes added in code. Radio buttons raise the same Checked event, so
        // changing provider also schedules a save.
        AddHandler(CheckBox.CheckedEvent, new RoutedEventHandler(OnSettingChanged));
        AddHandler(CheckBox.UncheckedEvent, new RoutedEventHandler(OnSettingChanged));
        // Replacing ModelBox's items during a check raises selection and text events too;
        // SaveAll's refreshing guard deals with these.
        AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnSettingChanged));
        AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnSettingChanged));
        AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnSettingChanged));

        // Save whatever is still pending if they close the window mid typing.
        Closing += (_, _) => { if (saveTimer.IsEnabled) { saveTimer.Stop(); SaveAll(); } };

        // Set at ApplicationIdle, after Loaded, so events from the first layout are ignored.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => ready = true, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Copies every control into Config.Current, saves it, then updates startup and the app status.
    /// During a check, it restarts the timer and tries again 500 ms later.
    /// </summary>
    void SaveAll()
    {
        // Reloading a provider's settings changes the boxes themselves, and the text
        // events that fires must not go back round and write them out again.
        if (refreshing > 0) { saveTimer.Start(); return; }

        var c = Config.Current;
        c.OllamaUrl = UrlBox.Text.Trim();
        if (ModelBox.Text.Trim().Length > 0) c.Model = ModelBox.Text.Trim();
        c.Provider = SelectedProvider;
        c.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        c.GrokKey = GrokKeyBox.Password.Trim();
        if (GrokModelBox.Text.Trim().Length > 0) c.GrokModel = GrokModelBox.Text.Trim();
        c.GeminiKey = GeminiKeyBox.Password.Trim();
        c.GeminiModel = (GeminiModelBox.SelectedItem as ComboBoxItem)?.Tag as string ?? c.GeminiModel;

        c.OpenAt = (OpenAtBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "mouse";
        c.RestoreClipboard = RestoreBox.IsChecked == true;
        if ((ExplainLanguageBox.SelectedItem as ComboBoxItem)?.Tag is string ex) c.ExplainLanguageId = ex;

        var languages = new List<string>();
        foreach (var box in LanguageBoxes.Children.OfType<CheckBox>())
            if (box.IsChecked == true && box.Tag is string id) languages.Add(id);
        // At least one language is always kept. With no boxes ticked, the list becomes just "en".
        c.EnabledLanguages = languages.Count > 0 ? languages : new List<string> { "en" };

        c.Save();

        // Startup failures are ignored, and the config is already saved by this point.
        try { Startup.Enabled = StartupBox.IsChecked == true; } catch { }
        ((App)Application.Current).RefreshStatusAsync();
        SavedNote.Text = "✓ Saved";

        // A new timer on each save puts the default note back 1.5 seconds later.
        var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        back.Tick += (_, _) => { back.Stop(); SavedNote.Text = "Changes are saved automatically."; };
        back.Start();
    }

    void OnSettingChanged(object s, RoutedEventArgs e)
    {
        // Changes before the window is ready are ignored.
        if (!ready) return;
        // Stop then Start resets the countdown, so typing "abc" quickly produces a single save 500
        // ms after the "c".
        saveTimer.Stop();
        saveTimer.Start();
    }
}
