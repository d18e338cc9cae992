/*
 * Keeps everything outside the page in step with the privacy state in _state and the switches in
 * _settings. AddPrivacyStrip wires the pill, cover button and floating eye, and starts a
 * one-second watch. It installs the form as a message filter that notes each keyboard and mouse
 * input, and subscribes to power and session events; all of this is undone when the form closes.
 * Watch covers or locks on idle time and when the pointer leaves. Unlocking and showing hidden
 * chats pass through Windows Hello when App Lock is on. The panic hot key and the capture
 * exclusion belong to the window handle, so ApplySettingsToWindow applies them again for each new
 * handle.
 */
using Microsoft.Win32;
using Valnovik.Common;

namespace VeilBasic;

// Privacy and protection: the privacy menu, the pill and the cover button, the floating eye, the peek key,
// auto-hide, App Lock, the panic key and the screen-capture shield.
internal sealed partial class MainForm : IMessageFilter
{
    private const int PanicHotKeyId = 1;
    /// <summary>
    /// Win32 values: MOD_NOREPEAT stops a held key from firing the hot key again and again, and
    /// WDA_EXCLUDEFROMCAPTURE leaves the window out of screen captures.
    /// </summary>
    private const uint ModNoRepeat = 0x4000, WdaExcludeFromCapture = 0x11;
    private const int WmHotKey = 0x312;

    private readonly ToolStripMenuItem _privacyMenu = new();
    private readonly ToolStripButton _pill = new() { Alignment = ToolStripItemAlignment.Right };
    private readonly ToolStripButton _coverButton = new() { Alignment = ToolStripItemAlignment.Right };
    private readonly EyeButton _eye = new() { Visible = false };
    /// <summary>
    /// Watch runs every second for the whole life of the form.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 1000 };
    /// <summary>
    /// Runs only while a peek is on, checking ten times a second whether the key is still held.
    /// </summary>
    private readonly System.Windows.Forms.Timer _peekWatch = new() { Interval = 100 };
    /// <summary>
    /// Starting at construction lets the fallback idle time count from launch.
    /// </summary>
    private DateTime _lastInput = DateTime.UtcNow, _peekSince;
    private Keys _peekModifier;
    private bool _e2OnPage, _pointerInside, _unlocking;
    /// <summary>
    /// The enabled flag, modifiers and key last given to RegisterHotKey. Null means nothing is
    /// known to be registered, so the next apply always registers.
    /// </summary>
    private (bool, uint, uint)? _panicRegistered;

    private ToolStripMenuItem PrivacyMenu()
    {
        _privacyMenu.Text = L.T("Privacy");
        _privacyMenu.DropDownItems.Add(new ToolStripMenuItem());   // so the menu opens; filled as it opens
        // The items are rebuilt on each opening, so their check marks show the settings as they
        // are at that moment.
        _privacyMenu.DropDownOpening += (_, _) => FillPrivacyMenu();
        return _privacyMenu;
    }

    /// <summary>The pill, the cover button and the eye, with what makes them work.</summary>
    private void AddPrivacyStrip()
    {
        _pill.Click += (_, _) => BeginInvoke(new Action(_privacyMenu.ShowDropDown));   // once the strip has ended the click
        _coverButton.Click += (_, _) => CoverOrReveal();
        _menu.Items.Add(_coverButton);
        _menu.Items.Add(_pill);
        _eye.Click += (_, _) => EyeClicked();
        _eye.DoubleClick += (_, _) => Panic();
        _eye.Moved += EyeMoved;
        // A right click on the eye rebuilds the privacy menu and drops it down at the pointer.
        _eye.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) { FillPrivacyMenu(); _privacyMenu.DropDown.Show(_eye, e.Location); } };
        Controls.Add(_eye);

        _watch.Tick += (_, _) => Watch();
        _watch.Start();
        _peekWatch.Tick += (_, _) => PeekWatch();
        Application.AddMessageFilter(this);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // SystemEvents is static, so handlers left attached would keep the closed form reachable
        // and call into it.
        FormClosed += (_, _) =>
        {
            Application.RemoveMessageFilter(this);
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            _watch.Dispose();
            _peekWatch.Dispose();
        };
        // BeginInvoke defers the check until activation has settled, so ActiveForm is null only
        // when focus left for another program.
        Deactivate += (_, _) => BeginInvoke(new Action(() =>
        {
            // Only a switch to another program covers; the program's own windows don't.
            if (_settings.ShieldOnDeactivate && ActiveForm is null && _state.Load == LoadState.Ready) _state.SetContentHidden(true);
        }));
        // Locks before the page loads, so the first thing shown is the cover.
        if (_settings.LockEnabled && _settings.LockOnLaunch) _state.SetLocked(true);
        Shown += async (_, _) =>
        {
            // App Lock starts on where Windows Hello is set up, once; switching it off later sticks.
            if (_settings.LockDefaultApplied) return;
            // The flag is saved whether or not Hello turns out to be available, so a PC without
            // Hello is not checked again on each start.
            _settings.LockDefaultApplied = true;
            if (await Hello.AvailableAsync()) _settings.LockEnabled = true;
            SaveSettings();
        };
    }

    private void HookWebPrivacy()
    {
        // Any hide-state message proves the page's own script is running; _e2OnPage then changes
        // how the eye looks and what its click does.
        _web.E2HideState += (list, chat, screen) => { _e2OnPage = true; _state.SetE2Hide(list, chat); _state.SetChatOnScreen(screen); };
        _web.RailEyeShown += shown => _state.SetRailEyeShown(shown);
        _web.HiddenRowClicked += _ => RevealHiddenChats();
    }

    /// <summary>Whatever the privacy state shows outside the page and the cover.</summary>
    private void ApplyPrivacy()
    {
        // While locked, the pill, the Privacy menu and the Chat menu are all disabled, leaving
        // only the cover's reveal path.
        _pill.Enabled = _privacyMenu.Enabled = _chatMenu.Enabled = !_state.Locked;
        _pill.Text = L.T(_state.PillText);
        _pill.ToolTipText = L.T(_state.Summary);
        _coverButton.Text = L.T(_state.CoverButtonText);
        var (highlighted, name) = _state.EyeLook(_e2OnPage);
        _eye.Highlighted = highlighted;
        _eye.AccessibleName = L.T(name);
        _eye.Visible = _state.EyeVisible;
        // The eye is placed and raised only when shown, so it sits above the web view it floats
        // over.
        if (_eye.Visible) { PlaceEye(); _eye.BringToFront(); }
    }

    private void FillPrivacyMenu()
    {
        var items = _privacyMenu.DropDownItems;
        items.Clear();
        items.Add(Check("Privacy Blur", _settings.PrivacyEnabled, () => _state.SetBlurSwitch(!_settings.PrivacyEnabled), "Ctrl+Shift+P"));
        items.Add(new ToolStripSeparator());
        // A preset is checked only when it equals the one Presets.Active reports for the current
        // switch and categories.
        var active = Presets.Active(_settings.PrivacyEnabled, _settings.Categories);
        foreach (var preset in Presets.All)
            items.Add(Check(Presets.Title(preset), preset == active, () => _state.ApplyPreset(preset)));
        items.Add(new ToolStripMenuItem(L.T(_state.Summary)) { Enabled = false });
        items.Add(new ToolStripSeparator());
        foreach (var (id, title, _) in BlurCategories.All)
            items.Add(Check(title, _state.IsBlurring(id), () => _state.TapCategory(id)));
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem(L.T(_state.ClearItemText), null, (_, _) => ShowEverything()) { Enabled = _state.ClearItemEnabled });
        items.Add(Item(_state.CoverItemText, "Ctrl+Shift+H", CoverOrReveal));
        // One item switches between revealing hidden chats, which may ask Windows Hello, and
        // hiding them again.
        items.Add(_state.HiddenChatsRevealed
            ? Item("Hide hidden chats again", null, () => _state.SetHiddenChatsRevealed(false))
            : Item("Show hidden chats…", null, RevealHiddenChats));
    }

    /// <summary>
    /// Every click runs its action and then saves the settings at once. The shortcut is only
    /// displayed next to the item.
    /// </summary>
    private ToolStripMenuItem Check(string text, bool on, Action click, string shortcut = null) =>
        new(L.T(text), null, (_, _) => { click(); SaveSettings(); }) { Checked = on, ShortcutKeyDisplayString = shortcut };

    private void ShowEverything()
    {
        // ToggleClear may hand back a tip, which is shown as a note; the settings are saved either
        // way.
        if (_state.ToggleClear() is { } tip) _toast.ShowNote(L.T(tip), null);
        SaveSettings();
    }

    // ---- covering, locking, unlocking --------------------------------------

    /// <summary>Ctrl+Shift+H and the cover button: cover, or reveal (unlock when locked).</summary>
    private void CoverOrReveal()
    {
        if (_state.HidesContent) Reveal();
        else _state.CoverNow();
    }

    /// <summary>A click on the cover: reveal it, or ask Windows Hello first when locked.</summary>
    private async void Reveal()
    {
        // When not locked, revealing just removes the cover.
        if (!_state.Locked) { _state.SetContentHidden(false); return; }
        // Guards against a second Hello prompt if the cover is clicked again while the first one
        // is still awaited.
        if (_unlocking) return;
        _unlocking = true;
        try
        {
            // A failed or cancelled check leaves the window locked and covered.
            if (!await Hello.VerifyAsync(this, L.T("Unlock Veil E2"))) return;
            _state.SetLocked(false);
            _state.SetContentHidden(false);
            // When idle time falls back to this program's own input, resetting it here keeps the
            // next Watch tick from locking again straight away.
            _lastInput = DateTime.UtcNow;
        }
        finally { _unlocking = false; }
    }

    private void Lock()
    {
        // Does nothing unless App Lock is on, so sleep, idle or panic never lock a window that has
        // no way to unlock.
        if (!_settings.LockEnabled) return;
        _state.SetLocked(true);
        SettingsForm.CloseOpen();   // an open Settings window is no way past the lock
    }

    private async void RevealHiddenChats()
    {
        if (_state.HiddenChatsRevealed) return;
        // Without App Lock, hidden chats are shown with no Hello prompt.
        if (_settings.LockEnabled && !await Hello.VerifyAsync(this, L.T("Show hidden chats"))) return;
        _state.SetHiddenChatsRevealed(true);
    }

    /// <summary>The panic key and the eye's double click.</summary>
    internal void Panic()
    {
        // The Lock case applies only when App Lock is on; otherwise it falls to default and just
        // covers. For example, PanicAction Lock with the lock switched off only covers the window.
        switch (PanicActions.Normalize(_settings.PanicAction))
        {
            case PanicActions.Lock when _settings.LockEnabled:
                Lock();
                break;
            case PanicActions.CoverAndHide:
                _state.SetContentHidden(true);
                // The window is hidden only when the tray icon exists to bring it back; otherwise
                // it is minimized to the taskbar.
                if (_settings.TrayIcon) Hide(); else WindowState = FormWindowState.Minimized;
                break;
            default:
                _state.SetContentHidden(true);
                break;
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // BeginInvoke runs Lock on the window's thread, because these events may be raised on
        // another thread.
        if (e.Mode == PowerModes.Suspend && _settings.LockOnSleep) BeginInvoke(new Action(Lock));
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // The same LockOnSleep switch also covers locking the Windows session.
        if (e.Reason == SessionSwitchReason.SessionLock && _settings.LockOnSleep) BeginInvoke(new Action(Lock));
    }

    // ---- idle, the pointer, the peek key -----------------------------------

    /// <summary>Time away: the system's idle time where user32 tells it, else the time since this program's last input.</summary>
    private TimeSpan Idle => ValnovikNative.IdleMilliseconds() is { } ms ? TimeSpan.FromMilliseconds(ms) : DateTime.UtcNow - _lastInput;

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false lets every message go on to its control; the filter only notes the time.
        if (m.Msg is >= 0x100 and <= 0x109 or >= 0x200 and <= 0x20E) _lastInput = DateTime.UtcNow;   // keyboard and mouse
        return false;
    }

    private void Watch()
    {
        SendDue();
        var idle = Idle;
        // Locking wins over covering. With LockIdleMinutes 5, five minutes away locks; otherwise,
        // with IdleSeconds 30, thirty seconds away only covers, and only once the page is Ready.
        if (_settings.LockEnabled && _settings.LockAfterIdle && idle >= TimeSpan.FromMinutes(_settings.LockIdleMinutes)) Lock();
        else if (_settings.ShieldOnIdle && idle >= TimeSpan.FromSeconds(_settings.IdleSeconds) && _state.Load == LoadState.Ready)
            _state.SetContentHidden(true);

        // A hidden window counts as outside. Only the step from inside to outside covers, so the
        // cover is not set again on every tick while the pointer stays away.
        bool inside = Visible && Bounds.Contains(Cursor.Position);
        if (_pointerInside && !inside && _settings.ShieldOnMouseExit && _state.Load == LoadState.Ready) _state.SetContentHidden(true);
        _pointerInside = inside;
    }

    /// <summary>The peek key held on its own shows everything until it is let go, for five seconds at most.</summary>
    private void PeekKeyDown(Keys keys)
    {
        // A modifier pressed on its own arrives as its key plus its own flag, e.g.
        // ControlKey|Control, so a combination such as Ctrl+Shift does not match.
        var modifier = PeekKeys.Normalize(_settings.PeekKey) switch { PeekKeys.Control => Keys.Control, PeekKeys.Alt => Keys.Alt, _ => Keys.None };
        var key = modifier == Keys.Control ? Keys.ControlKey : Keys.Menu;
        // An ongoing peek ignores repeated key-downs, so holding the key cannot stretch the peek
        // past five seconds.
        if (modifier == Keys.None || keys != (key | modifier) || _state.Peeking) return;
        _peekModifier = modifier;
        _peekSince = DateTime.UtcNow;
        _state.SetPeeking(true);
        _peekWatch.Start();
    }

    private void PeekWatch()
    {
        // The peek ends at the first check after the modifier is let go or five seconds have
        // passed.
        if ((ModifierKeys & _peekModifier) != 0 && DateTime.UtcNow - _peekSince < TimeSpan.FromSeconds(5)) return;
        _peekWatch.Stop();
        _state.SetPeeking(false);
    }

    // ---- the floating eye ---------------------------------------------------

    private async void EyeClicked()
    {
        // The chat is toggled through the page only when its script is present, a chat is on
        // screen and the page answers with the new state; every other case shows everything.
        if (_e2OnPage && _state.ChatOnScreen == true && await _web.ToggleChatAsync() is var (list, chat))
            _state.SetE2Hide(list, chat);
        else
            ShowEverything();
    }

    /// <summary>
    /// The eye is kept within the web view, not the whole window.
    /// </summary>
    private Rectangle EyeArea => _web.View.Bounds;

    private void PlaceEye()
    {
        var area = EyeArea;
        _eye.Size = new Size(Look.Dp(this, 40), Look.Dp(this, 40));
        // The stored X and Y are fractions of the free space. For example, an area 800 wide with a
        // 40-wide eye and X 0.5 gives 380 from the area's left; an area narrower than the eye puts
        // it at the left edge.
        _eye.Location = new Point(area.X + (int)Math.Round(_settings.FloatingEyeX * Math.Max(0, area.Width - _eye.Width)),
            area.Y + (int)Math.Round(_settings.FloatingEyeY * Math.Max(0, area.Height - _eye.Height)));
    }

    private void EyeMoved()
    {
        var area = EyeArea;
        // This is the reverse of PlaceEye. Max(1) avoids dividing by zero, and the clamp keeps the
        // fraction within 0 to 1 when the eye has been dragged outside the area.
        _settings.FloatingEyeX = Math.Clamp((_eye.Left - area.X) / (double)Math.Max(1, area.Width - _eye.Width), 0, 1);
        _settings.FloatingEyeY = Math.Clamp((_eye.Top - area.Y) / (double)Math.Max(1, area.Height - _eye.Height), 0, 1);
        SaveSettings();
    }

    // ---- what the settings decide for the window ----------------------------

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A new handle carries no hot key registration, so forgetting the old one forces
        // ApplySettingsToWindow to register again.
        _panicRegistered = null;
        ApplySettingsToWindow();
    }

    /// <summary>The panic key and the screen-capture shield, registered again whenever they change.</summary>
    private void ApplySettingsToWindow()
    {
        // Before a handle exists nothing can be applied; OnHandleCreated calls this again once one
        // does.
        if (!IsHandleCreated) return;
        ValnovikNative.SetWindowDisplayAffinity(Handle, _settings.HideFromCapture ? WdaExcludeFromCapture : 0);
        var wanted = (_settings.PanicEnabled, _settings.PanicModifiers, _settings.PanicKey);
        // Display affinity is set on every call, but the hot key is touched only when enabled,
        // modifiers or key changed.
        if (_panicRegistered == wanted) return;
        // Unregisters only when the last recorded state had the key enabled, then registers the
        // new combination.
        if (_panicRegistered is { Item1: true }) ValnovikNative.UnregisterHotKey(Handle, PanicHotKeyId);
        if (wanted.PanicEnabled) ValnovikNative.RegisterHotKey(Handle, PanicHotKeyId, wanted.PanicModifiers | ModNoRepeat, wanted.PanicKey);
        _panicRegistered = wanted;
    }

    protected override void WndProc(ref Message m)
    {
        // The panic hot key is handled here and not passed on; all other messages go to the base
        // window procedure.
        if (m.Msg == WmHotKey && (int)m.WParam == PanicHotKeyId) { Panic(); return; }
        base.WndProc(ref m);
    }
}
