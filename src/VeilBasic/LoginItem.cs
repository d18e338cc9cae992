using Microsoft.Win32;

namespace VeilBasic;

/// <summary>"Open Veil E2 when I sign in to Windows": a value under the current user's Run key, the quoted path of the exe.</summary>
internal static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Command => "\"" + Application.ExecutablePath + "\"";

    public static bool IsEnabled()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Program.Product.DisplayName) is string command && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Switches it on or off; the reason in words when Windows refused, else null.</summary>
    public static string? Set(bool on)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(Program.Product.DisplayName, Command);
            else key.DeleteValue(Program.Product.DisplayName, throwOnMissingValue: false);
            return null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return L.T("Windows didn't let Veil E2 change this:") + " " + e.Message;
        }
    }
}
