using Valnovik.Common;

namespace VeilBasic;

/// <summary>Opens a link in the user's own browser or mail program.</summary>
internal static class Links
{
    /// <summary>Only web and mail links are handed on; any other scheme could start a program.</summary>
    public static void OpenExternally(string uri, IWin32Window? owner)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https" or "mailto")) return;
        try { using var process = Shell.Open(u.AbsoluteUri); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            MessageBox.Show(owner, L.T("Veil E2 couldn't open the link in your browser."), Program.Product.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.Boxes);
        }
    }
}
