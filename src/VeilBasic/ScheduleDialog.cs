/*
 * Collects a phone number, a send time, a label and a message text, and builds a ScheduledMessage
 * from them. The caller shows the dialog and, once it closes with OK, calls Message with an
 * account to get the result. Captions are written in English and translated all at once at the end
 * of the constructor. The Schedule button closes the dialog only after Accept's checks pass;
 * Cancel closes it through its own DialogResult.
 */
namespace VeilBasic;

/// <summary>Chat › Schedule a message…: the number, when, a label and the text.</summary>
internal sealed class ScheduleDialog : Form
{
    private readonly TextBox _phone = new() { Width = 300 };
    private readonly DateTimePicker _when = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Width = 300 };
    private readonly TextBox _label = new() { Width = 300 };
    private readonly TextBox _text = new() { Width = 300, Height = 90, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };

    public ScheduleDialog(string phone)
    {
        Text = "Schedule a message";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _phone.Text = phone;
        // The time defaults to one hour from now, shown to the minute by the custom format.
        _when.Value = DateTime.Now.AddHours(1);

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        // The two-column grid fills row by row, one caption and its box per row. The four rows
        // take indices 0 to 3, so the buttons go below the boxes in column 1, row 4.
        foreach (var (caption, box) in new (string, Control)[] { ("Phone number", _phone), ("When", _when), ("Label", _label), ("Message", _text) })
        {
            // UseMnemonic is off so an ampersand in a translated caption shows as written.
            grid.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 6, 8, 0), UseMnemonic = false });
            grid.Controls.Add(box);
        }
        // Schedule has no DialogResult of its own, so a click only runs Accept, which may leave
        // the dialog open.
        var ok = new Button { Text = "Schedule", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Accept();
        // Flowing right to left, Cancel, added first, sits at the far right with Schedule to its
        // left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        grid.Controls.Add(buttons, 1, 4);
        Controls.Add(grid);
        AcceptButton = ok;
        CancelButton = cancel;
        // Runs after every control is added, so every caption is translated.
        L.Translate(this);
    }

    private void Accept()
    {
        // A null result means the number was rejected, and the dialog stays open.
        if (Phone.Normalize(_phone.Text) is null)
        {
            MessageBox.Show(this, L.T("Type the number with its country code, for example +44 7700 900123."), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A message of only spaces or line breaks counts as empty.
        if (_text.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, L.T("Type the message to send."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Setting DialogResult closes the modal dialog with OK.
        DialogResult = DialogResult.OK;
    }

    /// <summary>The message as the user set it, saved under the given account.</summary>
    public ScheduledMessage Message(string account) => new()
    {
        Phone = Phone.Normalize(_phone.Text)!,
        FireAt = _when.Value,
        Label = _label.Text.Trim(),
        Text = _text.Text.Trim(),
        Account = account,
    };
}
