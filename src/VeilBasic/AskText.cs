/*
 * Shows a modal box with a prompt, a text box filled with the initial text, and OK and Cancel
 * buttons, then returns the box's text only when the box was closed with OK.
 */
namespace VeilBasic;

/// <summary>A small box that asks for one line of text.</summary>
internal static class AskText
{
    /// <summary>The text the user confirmed with OK, or null when they cancelled.</summary>
    public static string? Ask(IWin32Window? owner, string title, string prompt, string? initial)
    {
        using Form form = new()
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12), RightToLeft = L.Ar ? RightToLeft.Yes : RightToLeft.No,
        };
        // A maximum width of 360 with height 0 wraps a long prompt to the text box's width and
        // lets it grow downward; UseMnemonic off shows an ampersand as typed.
        Label label = new() { Text = prompt, AutoSize = true, MaximumSize = new Size(360, 0), UseMnemonic = false, Margin = new Padding(0, 0, 0, 6) };
        TextBox box = new() { Text = initial ?? "", Width = 360, Margin = new Padding(0, 0, 0, 12) };
        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // In a right-to-left flow the first control added sits at the far right, so Cancel ends up
        // rightmost with OK to its left.
        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        buttons.Controls.AddRange([cancel, ok]);
        FlowLayoutPanel column = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        column.Controls.AddRange([label, box, buttons]);
        form.Controls.Add(column);
        // Enter presses OK and Esc presses Cancel, and each button's DialogResult closes the box
        // with that result.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        L.Translate(form);
        // Closing the box from its title bar also gives Cancel, so that returns null too. The text
        // is read before the using block disposes the form.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
