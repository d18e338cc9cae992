/*
 * Runs the Chat menu, the tray notifications, quick replies, hidden chats, scheduled messages and
 * the numbers (accounts), driven by the menus and by the page's events wired in HookWebChat.
 * _notificationId links a tray balloon to the page notification it shows, so a click on the
 * balloon can open that chat. Hidden-chat fingerprints and scheduled messages live in _settings
 * and are saved after each change. Switching or adding a number saves the new active id and calls
 * Restart, which builds a new browser host for that account.
 */
using System.Globalization;

namespace VeilBasic;

// Notifications, the chat tools and the accounts.
internal sealed partial class MainForm
{
    /// <summary>
    /// Built once; its items are cleared and rebuilt on every opening, so the quick replies, the
    /// numbers and the checked number always match the current settings.
    /// </summary>
    private readonly ToolStripMenuItem _chatMenu = new();
    private string _notificationId;

    private ToolStripMenuItem ChatMenu()
    {
        _chatMenu.Text = L.T("Chat");
        // A placeholder, so the menu has a drop-down to open; DropDownOpening clears it before
        // adding the real items.
        _chatMenu.DropDownItems.Add(new ToolStripMenuItem());
        _chatMenu.DropDownOpening += (_, _) =>
        {
            var items = _chatMenu.DropDownItems;
            items.Clear();
            items.Add(SubMenu("Quick replies", QuickReplyItems()));
            items.Add(Item("Hide this chat", null, HideThisChat));
            items.Add(Item("Schedule a message…", null, Schedule));
            items.Add(Item("Scheduled messages", null, ShowScheduled));
            items.Add(new ToolStripSeparator());
            // Each account becomes an item that switches to it, and only the active one is
            // checked; the separator and "Add a number…" go after them.
            var numbers = SubMenu("Numbers", _settings.Accounts.Select(a =>
                (ToolStripItem)new ToolStripMenuItem(a.Name, null, (_, _) => SwitchAccount(a.Id)) { Checked = a.Id == _settings.ActiveAccount }).ToArray());
            numbers.DropDownItems.Add(new ToolStripSeparator());
            numbers.DropDownItems.Add(Item("Add a number…", null, AddAccount));
            items.Add(numbers);
        };
        _tray.BalloonTipClicked += (_, _) =>
        {
            BringForward();
            // Null when the balloon stood for something other than a chat notification, such as a
            // scheduled message, so the click only brings the window forward.
            if (_notificationId is { } id) _web.ClickNotification(id);
        };
        return _chatMenu;
    }

    private void HookWebChat()
    {
        _web.NotificationReceived += Notify;
        _web.HideChat += _ => HideThisChat();
        _web.ToolClicked += RunTool;
    }

    // ---- notifications ----------------------------------------------------

    private void Notify(NotifyMessage n)
    {
        // The pause is compared with local time, so a NotificationsPausedUntil in the future drops
        // every notification until then.
        if (!_settings.NotificationsEnabled || _settings.NotificationsPausedUntil > DateTime.Now) return;
        if (Visible && WindowState != FormWindowState.Minimized && ActiveForm == this) return;   // the user is looking at it
        // The title and body come from the content setting, the sender, the text and whether the
        // chat is hidden.
        var (title, body) = NotificationText.For(_settings.NotificationContent, n.Sender, n.Text, n.Hidden);
        // Set before the balloon shows, so a click refers to this message and not to an earlier
        // one.
        _notificationId = n.Id;
        ShowNotification(title, L.T(body));
    }

    private void ShowNotification(string title, string body)
    {
        // The title is translated here; the body arrives finished, because a scheduled message's
        // label is the user's own text and must not be translated.
        _tray.BalloonTipTitle = L.T(title);
        _tray.BalloonTipText = body;
        _tray.ShowBalloonTip(5000);
        if (_settings.NotificationSound) Sounds.Play("notify");
    }

    // ---- quick replies, hiding a chat ---------------------------------------

    private ToolStripItem[] QuickReplyItems() => _settings.QuickReplies.Select((text, i) =>
        (ToolStripItem)Item(text, i < 9 ? "Ctrl+Alt+" + (i + 1) : null, () => InsertQuickReply(text))).ToArray();

    /// <summary>Ctrl+Alt+1 to 9 type the first nine quick replies.</summary>
    private bool QuickReplyKey(Keys keys)
    {
        // D1 to D9 are consecutive key codes, so Ctrl+Alt+3 gives index 2; any other key gives an
        // index outside 0 to 8.
        int index = (int)(keys & Keys.KeyCode) - (int)Keys.D1;
        // Declined while locked, with any other set of modifiers (Ctrl+Alt+Shift fails the
        // equality), or when there are fewer replies than the key asks for; then the key goes on
        // to the other shortcuts.
        if (_state.Locked || (keys & Keys.Modifiers) != (Keys.Control | Keys.Alt) || index is < 0 or > 8 || index >= _settings.QuickReplies.Count) return false;
        InsertQuickReply(_settings.QuickReplies[index]);
        return true;
    }

    private async void InsertQuickReply(string text)
    {
        // A false result is shown to the user as no open chat.
        if (!await _web.InsertTextAsync(text)) _toast.ShowNote(L.T("Open a chat first"), null);
    }

    /// <summary>The open chat out of the list: only its fingerprint is kept.</summary>
    private async void HideThisChat()
    {
        // Anything other than a three-part result means no chat is open, and nothing is changed.
        if (await _web.CurrentChatAsync() is not var (fingerprint, _, _)) { _toast.ShowNote(L.T("Open a chat first"), null); return; }
        // Hiding the same chat twice keeps one fingerprint.
        if (!_settings.HiddenChatHashes.Contains(fingerprint)) _settings.HiddenChatHashes.Add(fingerprint);
        SaveSettings();
        // Called after saving, so everything that follows the settings picks up the new hidden
        // list.
        _state.SettingsChanged();
        _toast.ShowNote(L.T("Chat hidden. Settings › Chat tools brings it back."), null);
    }

    // ---- scheduled messages -------------------------------------------------

    private async void Schedule()
    {
        // The open chat's number fills in the dialog; with no open chat the dialog starts empty.
        var phone = await _web.CurrentChatAsync() is var (_, number, _) ? number : null;
        using var dialog = new ScheduleDialog(phone ?? "");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Tagged with the active account, so only that number's list and its due checks ever see
        // it.
        _settings.ScheduledMessages.Add(dialog.Message(_settings.ActiveAccount));
        SaveSettings();
        _toast.ShowNote(L.T("Message scheduled"), null);
    }

    /// <summary>Checked every second: a due message is announced and its chat opened with the text in; the user presses send.</summary>
    private void SendDue()
    {
        // While the browser is down or the page isn't ready, due messages stay unmarked and fire
        // on a later check.
        if (!_web.IsAlive || _state.Load != LoadState.Ready) return;
        var due = ScheduledMessage.Due(_settings.ScheduledMessages.Where(m => m.Account == _settings.ActiveAccount), DateTime.Now);
        foreach (var m in due)
        {
            // Marked so the next check a second later doesn't fire it again; the save happens
            // once, after the loop.
            m.Notified = true;
            _notificationId = null;   // a click on this one opens no earlier chat notification
            ShowNotification("Scheduled message", m.Label.Length > 0 ? m.Label : L.T("Press send to deliver it"));
            // Only opens the chat with the text filled in; nothing is sent without the user.
            _web.Open(Phone.ChatUrl(m.Phone, m.Text));
        }
        if (due.Count > 0) SaveSettings();
    }

    private void ShowScheduled()
    {
        using var form = new Form { Text = "Scheduled messages", ClientSize = new Size(460, 300), StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var remove = new Button { Text = "Remove", Dock = DockStyle.Bottom, Height = 32 };
        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.Cancel };
        void Fill()
        {
            list.Items.Clear();
            // Messages already announced and those of other numbers are left out, soonest first.
            foreach (var m in _settings.ScheduledMessages.Where(m => !m.Notified && m.Account == _settings.ActiveAccount).OrderBy(m => m.FireAt))
                list.Items.Add(new ScheduledItem(m));
            remove.Enabled = list.Items.Count > 0;
        }
        remove.Click += (_, _) =>
        {
            if (list.SelectedItem is not ScheduledItem item) return;
            // The item holds the same object that is in the settings list, so this removes that
            // entry.
            _settings.ScheduledMessages.Remove(item.Message);
            SaveSettings();
            // Refilled so the list and the Remove button's enabled state match what is left.
            Fill();
        };
        Fill();
        // The list is added first, so it fills the space the two bottom-docked buttons leave;
        // Close, added last, sits at the very bottom.
        form.Controls.Add(list);
        form.Controls.Add(remove);
        form.Controls.Add(close);
        form.CancelButton = close;
        // Run after the English texts are set, so the title and both buttons are translated.
        L.Translate(form);
        form.ShowDialog(this);
    }

    private sealed record ScheduledItem(ScheduledMessage Message)
    {
        /// <summary>
        /// For example "+4912345  Birthday": the number gets a plus sign, and the label is shown in
        /// place of the text when there is one.
        /// </summary>
        public override string ToString() =>
            $"{Message.FireAt.ToString("g", CultureInfo.CurrentCulture)}  +{Message.Phone}  {(Message.Label.Length > 0 ? Message.Label : Message.Text)}";
    }

    // ---- tools in the page, accounts ---------------------------------------

    /// <summary>A tool clicked in the page runs the same command as its menu.</summary>
    private void RunTool(string tool)
    {
        switch (tool)
        {
            case "settings": ShowSettings(); break;
            case "privacy": _privacyMenu.ShowDropDown(); break;
            case "cover": CoverOrReveal(); break;
            case "quick-replies":
                // A new menu each time; its disposal is posted with BeginInvoke, so it doesn't
                // happen inside its own Closed handler.
                var menu = new ContextMenuStrip();
                menu.Items.AddRange(QuickReplyItems());
                menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
                menu.Show(Cursor.Position);
                break;
            case "schedule": Schedule(); break;
            case "scheduled": ShowScheduled(); break;
            case "licence": ShowLicence(); break;
        }
    }

    private void SwitchAccount(string id)
    {
        // Choosing the number that is already active restarts nothing.
        if (id == _settings.ActiveAccount) return;
        _settings.ActiveAccount = id;
        SaveSettings();
        Restart();
    }

    private void AddAccount()
    {
        var name = AskText.Ask(this, "Add a number", "A name for this number, for example Work:", "")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The id names the browser profile's folder, so it keeps only letters, digits and dashes.
        var stem = new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // The lowered name with anything but ASCII letters and digits turned into dashes, e.g. "My
        // Work!" becomes "my-work"; an empty result, or "main", becomes "number".
        if (stem.Length == 0 || stem == "main") stem = "number";
        var id = stem;
        // The first id taken gets a suffix from 2 up: "work", then "work-2", then "work-3".
        for (int n = 2; _settings.Accounts.Exists(a => a.Id == id); n++) id = stem + "-" + n;
        _settings.Accounts.Add(new Account { Id = id, Name = name });
        // SwitchAccount saves the new list together with the new active id, then restarts the
        // browser host.
        SwitchAccount(id);
    }
}
