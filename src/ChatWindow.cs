using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TelveDor;

/// <summary>
/// The writing panel: the user writes, the AI writes it in the chosen language, and Insert
/// puts it into the window that had focus.
/// </summary>
public partial class ChatWindow : Window
{
    private const int INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2;
    private const ushort VK_CONTROL = 0x11, VK_V = 0x56;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }

    // Pad holds the room of the union's larger mouse member.
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public int Type; public KEYBDINPUT Ki; public long Pad; }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    // The conversation while the panel stays open, so "shorter" refines the last reply.
    private readonly List<object> conversation = new();
    private FocusTarget target;
    private CancellationTokenSource? running;

    public ChatWindow()
    {
        InitializeComponent();
        // Closing only hides, so the panel can open again.
        Closing += (_, e) => { e.Cancel = true; HideIfOpen(); };
    }

    private OutputLanguage ChosenLanguage
        => (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as OutputLanguage ?? OutputLanguage.All[0];

    internal void ShowPanel(FocusTarget at)
    {
        target = at;
        // Settings may have changed the languages; the last choice stays when it still can.
        var keep = ChosenLanguage.Id;
        var enabled = OutputLanguage.All.Where(l => Config.Current.EnabledLanguages.Contains(l.Id)).ToList();
        LanguageBox.Items.Clear();
        foreach (var l in enabled) LanguageBox.Items.Add(new ComboBoxItem { Content = l.Label, Tag = l });
        LanguageBox.SelectedIndex = Math.Max(0, enabled.FindIndex(l => l.Id == keep));
        PlaceText.Text = AI.PlaceName;
        PlaceAt(at.Point);
        Show();
        Activate();
        InputBox.Focus();
        AI.WarmUp();
    }

    // The point is in screen pixels; the panel stays inside that screen's work area.
    private void PlaceAt(Point px)
    {
        var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)px.X, (int)px.Y)).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        double w = Width * dpi.DpiScaleX, h = Height * dpi.DpiScaleY;
        Left = Math.Clamp(px.X, area.Left, Math.Max(area.Left, area.Right - w)) / dpi.DpiScaleX;
        Top = Math.Clamp(px.Y + 8, area.Top, Math.Max(area.Top, area.Bottom - h)) / dpi.DpiScaleY;
    }

    public void Toggle()
    {
        if (IsVisible) { HideIfOpen(); return; }
        ShowPanel(Config.Current.OpenAt == "caret" ? FocusTracker.FromCaret() : FocusTracker.FromMouse());
    }

    public void HideIfOpen()
    {
        running?.Cancel();
        conversation.Clear();
        Hide();
    }

    public void CloseFromOutsideEsc() => HideIfOpen();

    public void SetServerStatus(bool ok)
    {
        StatusDot.Fill = ok ? Brushes.SeaGreen : Brushes.Firebrick;
        StatusDot.ToolTip = ok ? $"{AI.PlaceName} is reachable" : $"Can't reach {AI.PlaceName}";
    }

    private async void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; HideIfOpen(); }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; await InsertAsync(); }
        // Shift+Enter is left to the text box as a new line.
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && InputBox.IsKeyboardFocused)
        { e.Handled = true; await WriteAsync("rewrite"); }
    }

    private async void Write_Click(object sender, RoutedEventArgs e) => await WriteAsync("rewrite");
    private async void Explain_Click(object sender, RoutedEventArgs e) => await WriteAsync("explain");
    private async void Insert_Click(object sender, RoutedEventArgs e) => await InsertAsync();

    private async Task WriteAsync(string kind)
    {
        var text = InputBox.Text.Trim();
        var explain = kind == "explain";
        // Explain explains the reply, or the text when there is no reply yet.
        var subject = explain && ReplyBox.Text.Trim().Length > 0 ? ReplyBox.Text.Trim() : text;
        if (subject.Length == 0) return;

        // A new request cancels the running one.
        running?.Cancel();
        var cts = running = new CancellationTokenSource();
        List<object> messages;
        if (explain)
            messages = new()
            {
                new { role = "system", content = $"Explain this text in {Config.Current.ExplainLanguage.Label}: what it says and how it sounds. Keep it short." },
                new { role = "user", content = subject },
            };
        else
        {
            // A question whose reply failed or was cancelled stays unanswered: it is dropped.
            if (conversation.Count % 2 == 1) conversation.RemoveAt(conversation.Count - 1);
            conversation.Add(new { role = "user", content = text });
            messages = new() { new { role = "system", content =
                $"Write the user's text in {ChosenLanguage.Label}, clear and natural, keeping its meaning. " +
                "When they ask for a change (shorter, more polite), change your last reply. Reply with the text alone." } };
            messages.AddRange(conversation);
        }

        var output = explain ? (Action<string>)(s => ExplainText.Text = s) : s => ReplyBox.Text = s;
        var sb = new StringBuilder();
        ShowError(null);
        output("");
        ExplainText.Visibility = explain ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            await AI.StreamAsync(messages, t => { if (!cts.IsCancellationRequested) output(sb.Append(t).ToString()); }, cts.Token, kind);
            if (explain || cts.IsCancellationRequested) return;
            conversation.Add(new { role = "assistant", content = sb.ToString() });
            // Selected, so typing a refinement replaces the text.
            InputBox.SelectAll();
        }
        // A cancelled request shows nothing: the user has moved on.
        catch (Exception ex) { if (!cts.IsCancellationRequested) ShowError(ex); }
    }

    private void ShowError(Exception? ex)
    {
        ErrorText.Inlines.Clear();
        if (ex == null) return;
        ErrorText.Inlines.Add(new Run(OllamaClient.Describe(ex)));
        if (ex is PlanException plan)
        {
            var link = new Hyperlink(new Run("Buy a plan"));
            link.Click += (_, _) => Process.Start(new ProcessStartInfo(plan.Url) { UseShellExecute = true });
            ErrorText.Inlines.Add(new Run(" "));
            ErrorText.Inlines.Add(link);
        }
    }

    private async Task InsertAsync()
    {
        var text = ReplyBox.Text;
        if (text.Trim().Length == 0) return;
        HideIfOpen();
        ReplyBox.Text = InputBox.Text = "";
        var before = Config.Current.RestoreClipboard && Clipboard.ContainsText() ? Clipboard.GetText() : null;
        SetForegroundWindow(target.Window);
        Clipboard.SetText(text);
        var keys = new[]
        {
            KeyInput(VK_CONTROL, 0), KeyInput(VK_V, 0), KeyInput(VK_V, KEYEVENTF_KEYUP), KeyInput(VK_CONTROL, KEYEVENTF_KEYUP),
        };
        SendInput((uint)keys.Length, keys, Marshal.SizeOf<INPUT>());
        if (before == null) return;
        // The app pastes when it gets the keys, so the old text comes back a moment later.
        await Task.Delay(500);
        Clipboard.SetText(before);
    }

    private static INPUT KeyInput(ushort vk, int flags)
        => new() { Type = INPUT_KEYBOARD, Ki = new KEYBDINPUT { Vk = vk, Flags = (uint)flags } };
}
