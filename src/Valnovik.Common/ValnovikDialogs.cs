namespace Valnovik.Common;

/// <summary>The small messages the windows show.</summary>
public static class ValnovikDialogs
{
    /// <summary>A note with one OK button: the product in the caption, a heading, the text under it, and its icon.
    /// A right-to-left heading makes the note read right to left.</summary>
    public static void Note(IWin32Window? owner, string title, string heading, string text, TaskDialogIcon icon) =>
        MessageBox.Show(owner, heading + "\n\n" + text, title, MessageBoxButtons.OK, icon.MessageBoxIcon, MessageBoxDefaultButton.Button1,
            TextDirection.ContainsRightToLeft(heading) ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
}
