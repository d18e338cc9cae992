namespace Valnovik.Common;

/// <summary>The small messages the windows show.</summary>
public static class ValnovikDialogs
{
    /// <summary>A note with one OK button: the product in the caption, a heading, the text under it, and its icon.</summary>
    public static void Note(IWin32Window? owner, string title, string heading, string text, TaskDialogIcon icon) =>
        MessageBox.Show(owner, heading + "\n\n" + text, title, MessageBoxButtons.OK, icon.MessageBoxIcon);
}
