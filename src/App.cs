using System;
using System.Threading.Tasks;
using System.Windows;

namespace TelveDor;

public partial class App : Application {
    private System.Threading.Mutex? single;
    private HotkeyMonitor? hotkey;
    private TrayIcon? tray;
    private ChatWindow? panel;
    private SettingsWindow? settings;
    private SignInWindow? signIn;
    private System.Windows.Threading.DispatcherTimer? statusTimer;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // "Local\\" scopes the mutex to the current Windows session, so each signed-in user gets
        // one instance. Keeping it in a field holds it for the app's lifetime.
        single = new System.Threading.Mutex(true, "Local\\TelveDor.SingleInstance", out bool first);
        // Shutdown only queues the exit, so the return is needed to keep the rest of startup from
        // running.
        if (!first) { Shutdown(); return; }

        panel = new ChatWindow();
        FocusTracker.Warm();
        tray = new TrayIcon(
            () => {
                // Checked on every click rather than once at startup, because sign-out can happen
                // while the app runs.
                if (Config.Current.NeedsSignIn) { ShowSignIn(); return; }
                panel.ShowPanel(FocusTracker.FromMouse());
            },
            OpenSettings,
            Shutdown,
            ShowSignIn);
        tray.onAIChange = () => _ = RefreshStatusAsync();

        hotkey = new HotkeyMonitor(() => {
            if (Config.Current.NeedsSignIn) { ShowSignIn(); return; }
            panel.Toggle();
        }) {
            OnEscape = panel.CloseFromOutsideEsc
        };
        // A failed shortcut does not stop the app; the tray icon remains the way in.
        if (!hotkey.Start()) {
            Notify("Couldn't enable the Ctrl Ctrl shortcut. Open callaNor from the tray icon.");
        }

        Cloud.SignedIn += () => {
            // Web link sign-in: welcome panel where the app is open. Email sign-in has
            // its own confirmation on the sign-in window, so it just closes here.
            if (Cloud.LastSignInViaLink) {
                if (signIn != null) signIn.ShowSignedIn();
                else Notify($"Signed in as {Config.Current.AccountEmail}. Press Ctrl twice in any app to start writing.");
            } else signIn?.Close();
            tray?.Refresh();
            _ = RefreshStatusAsync();
        };
        Cloud.SignedOut += () => {
            if (!Config.IsCloudBuild) return;   // BYOK keeps no account; nothing to do
            panel?.HideIfOpen();                // close the writing panel first: the user is not allowed to write
            settings?.Close();                  // nor to adjust settings
            ShowSignIn();                       // and put up the sign-in window in its place
            _ = RefreshStatusAsync();
        };
        if (Config.Current.NeedsSignIn) {
            ShowSignIn();
        } else if (Config.IsCloudBuild) {
            _ = CheckAccountAsync();    // after sign-out, a cached token may still look valid: prove it
        } else {
            _ = CheckOllamaAsync();
        }
        statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        statusTimer.Start();
        // Run once now so the tray does not wait the first 20 seconds for a status.
        _ = RefreshStatusAsync();
    }

    public async Task RefreshStatusAsync() {
        // While signed out no server call is made, and the panel keeps its last status.
        if (Config.Current.NeedsSignIn) { tray?.SetSignedOut(); return; }
        var ok = await AI.IsReachableAsync();
        tray?.SetStatus(ok);
        panel?.SetServerStatus(ok);
    }

    protected override void OnExit(ExitEventArgs e) {
        hotkey?.Dispose();
        tray?.Dispose();
        // The mutex goes last, so a second instance cannot start while this one's hotkey and tray
        // icon are still in place.
        single?.Dispose();
        base.OnExit(e);
    }

    public void Notify(string text) => tray?.Notify(text);

    /// <summary>
    /// Opens the sign-in window unless it is already on screen.
    /// </summary>
    internal void ShowSignIn() {
        if (signIn == null) {
            signIn = new SignInWindow();
            // A closed WPF window cannot be shown again, so clearing the field makes the next call
            // build a fresh one.
            signIn.Closed += (_, _) => signIn = null;
        }
        signIn.Topmost = true;       // the sign-in window must never get lost behind another window
        signIn.Show();
        signIn.Activate();
    }

    /// <summary>
    /// Start check. If the server turned the account away, the stored sign-in is
    /// forgotten. An offline network is not an account failure and is not treated
    /// like one, which is why the message is compared rather than caught as a type.
    /// </summary>
    private async Task CheckAccountAsync() {
        try { await Cloud.MeAsync(); }
        catch (Exception ex) {
            if (ex.Message == "You're signed out. Sign in to keep using callaNor.") {
                Cloud.Forget();
            }
        }
    }

    internal void OpenSettings() {
        if (Config.Current.NeedsSignIn) { ShowSignIn(); return; }
        if (settings == null) {
            settings = new SettingsWindow();
            settings.Closed += (_, _) => settings = null;
        }
        settings.Topmost = true;     // same as the sign-in window: never lose the settings behind another window
        settings.Show();
        settings.Activate();
    }

    private async Task CheckOllamaAsync() {
        // Other providers have no local service to probe here.
        if (Config.Current.Provider != "ollama") return;
        try { await OllamaClient.InstalledModelsAsync(); }
        catch (Exception ex) { Notify(OllamaClient.Describe(ex)); }
    }
}
