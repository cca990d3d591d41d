using Forms = System.Windows.Forms;

namespace TelveDor;

/// <summary>The tray icon: a left click opens the panel, the menu holds the rest.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon icon = new()
    {
        Icon = System.Drawing.SystemIcons.Application, Text = "callaNor", Visible = true,
    };
    private readonly Action open, settings, exit, signIn;

    /// <summary>Called after the AI is changed from the menu, so the status is checked again.</summary>
    public Action? onAIChange;

    public TrayIcon(Action open, Action settings, Action exit, Action signIn)
    {
        this.open = open;
        this.settings = settings;
        this.exit = exit;
        this.signIn = signIn;
        icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) open(); };
        Refresh();
    }

    public void Refresh()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => open());
        // The cloud build has the account alone, so there is nothing to choose.
        if (!Config.IsCloudBuild)
        {
            var ai = new Forms.ToolStripMenuItem("AI");
            foreach (var (id, name) in new[] {
                ("ollama", "Office server"), ("gemini", "Gemini"), ("grok", "Grok"), ("account", "callaNor account") })
                ai.DropDownItems.Add(new Forms.ToolStripMenuItem(name, null, (_, _) => Choose(id))
                { Checked = Config.Current.Provider == id });
            menu.Items.Add(ai);
        }
        menu.Items.Add("Settings", null, (_, _) => settings());
        var signInItem = menu.Items.Add("Sign in", null, (_, _) => signIn());
        // Sign-out can happen while the app runs, so this is decided each time the menu opens.
        menu.Opening += (_, _) => signInItem.Visible = Config.Current.NeedsSignIn;
        menu.Items.Add("Exit", null, (_, _) => exit());
        // The old menu isn't disposed: Refresh can run from one of its own clicks.
        icon.ContextMenuStrip = menu;
    }

    private void Choose(string provider)
    {
        Config.Current.Provider = provider;
        Config.Current.Save();
        Refresh();
        onAIChange?.Invoke();
    }

    public void SetStatus(bool ok)
        => icon.Text = $"callaNor: {AI.PlaceName}" + (ok ? " connected" : " not reachable");

    public void SetSignedOut() => icon.Text = "callaNor: signed out";

    public void Notify(string text) => icon.ShowBalloonTip(5000, "callaNor", text, Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
