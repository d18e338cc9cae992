using System.Runtime.InteropServices;

namespace VeilBasic;

/// <summary>What Windows itself knows about the user's folders.</summary>
internal static class Native
{
    private static Guid _downloads = new("374DE290-123F-4565-9164-39C4925E467B");   // FOLDERID_Downloads

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out string path);

    /// <summary>The user's Downloads folder, wherever it has been moved to; ~/Downloads where Windows can't say.</summary>
    public static string DownloadsFolder()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            try
            {
                if (SHGetKnownFolderPath(ref _downloads, 0, IntPtr.Zero, out var path) == 0 && path.Length > 0) return path;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
