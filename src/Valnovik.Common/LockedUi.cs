using System.ComponentModel;
using System.Diagnostics;

namespace Valnovik.Common;

/// <summary>Controls every Valnovik product shows the same way, whatever the product's own look.</summary>
public static class LockedUi
{
    public const string SupportAddress = "mailto:support@valnovik.com";

    /// <summary>A button that opens a new mail to VALNOVIK support in the user's mail program.</summary>
    public static Button SupportButton()
    {
        Button b = new() { Text = "Contact support", AutoSize = true, Padding = new Padding(10, 2, 10, 2), UseMnemonic = false };
        b.Click += (_, _) =>
        {
            try { using Process? mail = Shell.Open(SupportAddress); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException) { }  // no mail program
        };
        ValnovikTheme.StyleAccentButton(b);
        return b;
    }
}
