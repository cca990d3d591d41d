using System.Diagnostics;
using System.Windows;

namespace TelveDor;

/// <summary>The cloud build's sign-in: an emailed code, or the link in the same email.</summary>
public partial class SignInWindow : Window
{
    public SignInWindow()
    {
        InitializeComponent();
        EmailBox.Text = Config.Current.AccountEmail;
    }

    async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (!email.Contains('@')) { StatusText.Text = "Enter your email"; return; }
        SendCodeButton.IsEnabled = false;
        StatusText.Text = "Sending…";
        try
        {
            StatusText.Text = await Cloud.SendCodeAsync(email);
            CodePanel.Visibility = Visibility.Visible;
            CodeBox.Focus();
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SendCodeButton.IsEnabled = true; }
    }

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var code = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { StatusText.Text = "Enter the 6-digit code from the email"; return; }
        SignInButton.IsEnabled = false;
        StatusText.Text = "Signing in…";
        // Once signed in, App closes this window.
        try { await Cloud.SignInAsync(EmailBox.Text.Trim(), code); StatusText.Text = "✓ Signed in"; }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SignInButton.IsEnabled = true; }
    }

    void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(Config.Current.AccountUrl.TrimEnd('/') + "/signup") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>The welcome panel after the emailed link signed the app in.</summary>
    public void ShowSignedIn()
    {
        FormPanel.Visibility = Visibility.Collapsed;
        WelcomePanel.Visibility = Visibility.Visible;
        WelcomeText.Text = "Signed in as " + Config.Current.AccountEmail;
        Activate();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
