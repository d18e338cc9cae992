using System.Diagnostics;

namespace Valnovik.Common;

/// <summary>Hands a link, a mail address or a file to the desktop to open.</summary>
public static class Shell
{
    /// <summary>Windows opens it through the shell; elsewhere (Mono) the desktop's xdg-open does, given the target as
    /// one argument, its backslashes and quotes escaped.</summary>
    public static Process? Open(string target) => Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open",
            "\"" + target.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
}
