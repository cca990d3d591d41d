using Microsoft.Win32;

namespace TelveDor;

/// <summary>"Start with Windows": the TelveDor value under the current user's Run key.</summary>
internal static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("TelveDor") != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue("TelveDor", $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue("TelveDor", false);
        }
    }
}
