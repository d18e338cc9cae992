/*
 * The main window holds the browser host for the active account, the cover, the toast bar, the
 * menus and the tray icon, and ties them together through events. Each state change, resize and
 * the first showing go through ApplyState, which pushes the state into the cover, the title, the
 * tray, the badge, the licence item and the page. The browser host can be replaced: Restart
 * removes and disposes it and StartWeb builds and wires a new one, so every handler on _web has to
 * be attached in StartWeb. Keys reach RunShortcut both from ProcessCmdKey and from the page. A
 * user's close can become a minimize or a hide to the tray unless Quit set _quitting; a real close
 * remembers the placement and saves the settings.
 */
using Valnovik.Common;

namespace VeilBasic;

/// <summary>
/// The window: WhatsApp Web with the cover over it, the toast bar, the menus and the tray icon. Every change of
/// <see cref="PrivacyState"/> is applied here in one place (<see cref="ApplyState"/>).
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The one settings object shared with the settings window; each change is written through
    /// Program.SaveSettings.
    /// </summary>
    private readonly VeilSettings _settings;
    private readonly PrivacyState _state;
    private readonly CoverPanel _cover = new() { Dock = DockStyle.Fill };
    private readonly ToastBar _toast = new();
    private readonly MenuStrip _menu = new() { Dock = DockStyle.Top };
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// The plain icon for the form's whole life; ShowBadge draws copies from it and never disposes
    /// it.
    /// </summary>
    private readonly Icon _icon = AppIcon.ForWindow();
    /// <summary>
    /// Not readonly: Restart puts a new host here.
    /// </summary>
    private WebHost _web;
    /// <summary>
    /// _quitting makes OnFormClosing skip the minimize or hide; _fullScreen is this window's own
    /// full-screen flag.
    /// </summary>
    private bool _quitting, _fullScreen;
    private FormWindowState _beforeFullScreen;
    /// <summary>
    /// _badgeShown is the last badge text drawn, null for none; being null at first, an empty badge
    /// leaves the icon set in the constructor.
    /// </summary>
    private string _licenceMode = "", _badgeShown;
    private int _licenceDays;

    public MainForm(VeilSettings settings)
    {
        _settings = settings;
        _state = new PrivacyState(settings);
        SuspendLayout();
        Text = Program.Product.DisplayName;
        Icon = _icon;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // Sets the bounds and minimum size before any control is added.
        Place();

        _cover.PrimaryClicked += CoverPrimary;
        _cover.SecondaryClicked += CoverSecondary;
        _cover.RevealRequested += Reveal;
        // Added first, the toast bar is frontmost, above the cover and the page.
        Controls.Add(_toast);
        Controls.Add(_cover);
        BuildMenus();
        // Added after the cover, the menu is docked first, so the filling cover takes only the
        // space below it.
        Controls.Add(_menu);
        MainMenuStrip = _menu;
        BuildTray();
        // Also wires all page events; the browser itself only starts once the window is shown.
        StartWeb();
        L.Translate(this);
        ResumeLayout(true);

        _state.Changed += (_, _) => ApplyState();
        Resize += (_, _) => { ApplyState(); _toast.PlaceInParent(); };
        // The start runs through Run, so a failure lands in the crash log and does not escape an
        // async void.
        Shown += (_, _) => { ApplyState(); Run(_web.StartAsync); };
        // The tray icon is hidden before disposal, so it leaves the notification area with the
        // window.
        FormClosed += (_, _) => { _tray.Visible = false; _tray.Dispose(); _web.Dispose(); };
        // Applied once before the first showing, so the cover and title already fit the state.
        ApplyState();
    }

    internal PrivacyState State => _state;
    internal WebHost Web => _web;

    // ---- the browser host ----------------------------------------------

    /// <summary>The browser host for the active account; a switch of account disposes the old one first.</summary>
    private void StartWeb()
    {
        // An active id that matches no account falls back to the first one; an empty Accounts list
        // would make this throw.
        var account = _settings.Accounts.FirstOrDefault(a => a.Id == _settings.ActiveAccount) ?? _settings.Accounts[0];
        _web = new WebHost(_state, account);
        _web.View.TabIndex = 0;
        Controls.Add(_web.View);
        // Behind the cover and the toast bar, which must stay on top of the page.
        _web.View.SendToBack();
        _web.UnreadChanged += count => _state.SetUnread(count);
        _web.Toast += (text, file) => _toast.ShowNote(L.T(text), file);
        // Toggles only when the page's wish differs from the window's flag, so the two never
        // toggle back and forth.
        _web.FullScreenChanged += on => { if (on != _fullScreen) ToggleFullScreen(); };
        _web.ShortcutPressed += keys => RunShortcut(keys);
        // A stopped browser quits the app outright, skipping any keep-running behaviour.
        _web.BrowserStopped += Quit;
        _web.PdfWait += () => _toast.ShowNote(L.T("Opening the document…"), null);
        // The document opens in the user's own program, then the page's viewer is closed.
        _web.PdfArrived += path => { OpenDocument(path); _web.CloseDocViewer(); };
        _web.PdfFailed += () => _toast.ShowNote(L.T("The document couldn't be opened"), null);
        // Stored for LicenceItemText, which ApplyState shows on the licence item.
        _web.E2LicenceState += (mode, days) => { _licenceMode = mode; _licenceDays = days; ApplyState(); };
        HookWebPrivacy();
        HookWebChat();
    }

    // ---- applying the state --------------------------------------------

    private void ApplyState()
    {
        // Events from the page or timers can still arrive after the form is gone.
        if (IsDisposed) return;
        _cover.Locked = _state.Locked;
        // A minimized window always gets the minimized cover, whatever the state's cover is.
        _cover.Show(WindowState == FormWindowState.Minimized ? CoverMode.Minimized : _state.Cover switch
        {
            Cover.Hidden => CoverMode.Hidden,
            Cover.Loading => CoverMode.Loading,
            Cover.Offline => CoverMode.Offline,
            Cover.RuntimeMissing => CoverMode.RuntimeMissing,
            Cover.StartFailed => CoverMode.StartFailed,
            _ => CoverMode.None,
        }, L.T(_state.LoadMessage));
        // While the keyboard is blocked, Tab can't move into the page.
        _web.View.TabStop = !_state.BlocksKeyboard;
        // The title is built in English, so only its " unread" part is translated here.
        Text = _state.WindowTitle(Program.Product.DisplayName).Replace(" unread", L.T(" unread"));
        // The tray tooltip is cut to 63 characters.
        _tray.Text = Text.Length > 63 ? Text.Substring(0, 63) : Text;
        _tray.Visible = _settings.TrayIcon;
        ShowBadge(_state.BadgeText);
        _licenceItem.Text = LicenceItemText();
        ApplyPrivacy();
        // Last, so the page is synced after the cover and privacy settings are applied.
        _web.Sync();
    }

    /// <summary>The unread count, drawn onto the window icon (the taskbar shows it).</summary>
    private void ShowBadge(string text)
    {
        // Same text, including null twice, draws nothing new.
        if (text == _badgeShown) return;
        _badgeShown = text;
        var old = Icon;
        if (text is null) { Icon = _icon; }
        else
        {
            using var bitmap = _icon.ToBitmap();
            // The font is 32% of the icon's height, e.g. about 10 pixels on a 32-pixel icon; the
            // red ellipse is 2 pixels wider than the text and sits at the top right.
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, bitmap.Height * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var size = g.MeasureString(text, font);
                var r = new RectangleF(bitmap.Width - size.Width - 2, 0, size.Width + 2, size.Height);
                g.FillEllipse(Brushes.Firebrick, r);
                g.DrawString(text, font, Brushes.White, r.X + 1, r.Y);
            }
            var handle = bitmap.GetHicon();   // FromHandle's icon never frees it: keep a copy that owns its own
            using (var drawn = Icon.FromHandle(handle)) Icon = (Icon)drawn.Clone();
            // The clone no longer needs the handle, so it is freed at once; otherwise each badge
            // change would leave one icon handle behind.
            ValnovikNative.DestroyIcon(handle);
        }
        // The previous badge icon is disposed, never the plain _icon.
        if (!ReferenceEquals(old, _icon)) old?.Dispose();
    }

    // ---- the cover's buttons -------------------------------------------

    private void CoverPrimary()
    {
        // Switches on the mode the cover shows, which is Minimized when the window is minimized,
        // so then no button does anything.
        switch (_cover.Mode)
        {
            case CoverMode.Loading: _web.Reload(); break;
            case CoverMode.Offline: _web.Load(); break;
            case CoverMode.RuntimeMissing: Links.OpenExternally(VeilProduct.WebView2RuntimeUrl, this); break;
            case CoverMode.StartFailed: Restart(); break;
        }
    }

    private void CoverSecondary()
    {
        // On the loading cover the second button erases the data after a confirmation; with the
        // runtime missing it retries the start.
        if (_cover.Mode == CoverMode.Loading) EraseData(this);
        else if (_cover.Mode == CoverMode.RuntimeMissing) Run(_web.StartAsync);
    }

    /// <summary>A new browser host, after a failed start or for another account.</summary>
    private void Restart()
    {
        // The old view leaves the form and the old host is disposed before StartWeb replaces the
        // field.
        Controls.Remove(_web.View);
        _web.Dispose();
        StartWeb();
        ApplyState();
        Run(_web.StartAsync);
    }

    // ---- shortcuts -----------------------------------------------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        RunShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);

    /// <summary>The window's shortcuts, from the form and from the page; true when the key was one.</summary>
    private bool RunShortcut(Keys keys)
    {
        // Every key passes through PeekKeyDown first, including those that turn out not to be
        // shortcuts.
        PeekKeyDown(keys);
        // The quick-reply keys come before the shortcut table.
        if (QuickReplyKey(keys)) return true;
        switch (Shortcuts.Resolve((int)(keys & Keys.KeyCode), keys.HasFlag(Keys.Control), keys.HasFlag(Keys.Shift), keys.HasFlag(Keys.Alt)))
        {
            // While locked this case doesn't match, the default returns false and the key goes on
            // unhandled.
            case ShortcutAction.TogglePrivacy when !_state.Locked: _state.TogglePrivacy(); SaveSettings(); return true;
            case ShortcutAction.CoverNow: CoverOrReveal(); return true;
            case ShortcutAction.Reload: _web.Reload(); return true;
            case ShortcutAction.ActualSize: Zoom(ZoomSteps.Actual); return true;
            case ShortcutAction.ZoomIn: Zoom(ZoomSteps.In(_settings.Zoom)); return true;
            case ShortcutAction.ZoomOut: Zoom(ZoomSteps.Out(_settings.Zoom)); return true;
            case ShortcutAction.Settings: ShowSettings(); return true;
            case ShortcutAction.FullScreen: ToggleFullScreen(); return true;
            default: return false;
        }
    }

    private void Zoom(double zoom)
    {
        // Clamped before it is applied, saved and shown as a percentage.
        _settings.Zoom = ZoomSteps.Clamp(zoom);
        _web.SetZoom(_settings.Zoom);
        SaveSettings();
        _toast.ShowNote(L.F("Zoom {}", ZoomSteps.Percent(_settings.Zoom) + "%"), null);
    }

    private void ToggleFullScreen()
    {
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            // Remembered so leaving full screen brings back the same normal or maximized state.
            _beforeFullScreen = WindowState;
            _menu.Visible = false;
            // The border goes before maximizing, so the maximized window has no frame.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;   // a maximized window must be restored before it covers the taskbar
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            // The border comes back before the old state, so a window restored to maximized fits
            // its frame.
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _beforeFullScreen;
            _menu.Visible = true;
        }
    }

    // ---- what the settings window calls --------------------------------

    private async void ShowSettings()
    {
        // While locked, Settings opens only after Hello.VerifyAsync succeeds.
        if (_state.Locked && !await Hello.VerifyAsync(this, L.T("Veil E2 Settings"))) return;
        SettingsForm.ShowFor(this, _settings);
    }

    /// <summary>A setting changed in the settings window: saved, and everything that shows it follows.</summary>
    public void SettingsChangedByUser()
    {
        SaveSettings();
        // The settings window may have changed the zoom, so it is applied to the page again.
        _web.SetZoom(_settings.Zoom);
        ApplySettingsToWindow();
        _state.SettingsChanged();
    }

    /// <summary>The interface language changed: the window, its menus, WhatsApp Web and the settings window follow.</summary>
    public void LanguageChanged()
    {
        L.Translate(this);
        L.Translate(_tray.ContextMenuStrip);
        // Rebuilding the browser host is the step here that reaches WhatsApp Web.
        Restart();
        SettingsForm.Reopen(this, _settings);
    }

    /// <summary>Version, browser and the page's structure, never names or messages, to the clipboard.</summary>
    public async void CopyDiagnostics()
    {
        // Null when the page has no answer, shown as "not available".
        var page = await _web.DiagnosticsAsync();
        var text = string.Join(Environment.NewLine,
            $"{Program.Product.DisplayName} {Program.Product.Version}",
            $"WebView2 {_web.WebView2Version ?? "not started"}",
            $"Windows {Environment.OSVersion.Version}, {(Environment.Is64BitProcess ? "64" : "32")}-bit",
            $"State {_state.Load}, zoom {ZoomSteps.Percent(_settings.Zoom)}%, language {_settings.Language}",
            $"Page {page ?? "not available"}");
        // Setting the clipboard can fail, for example while another program holds it; that failure
        // becomes a note.
        try { Clipboard.SetText(text); _toast.ShowNote(L.T("Diagnostics copied"), null); }
        catch (Exception e) when (e is System.Runtime.InteropServices.ExternalException or ThreadStateException) { _toast.ShowNote(L.T("Couldn't copy the diagnostics"), null); }
    }

    /// <summary>Erases this PC's WhatsApp session, cache and media, once the user says yes.</summary>
    public async void EraseData(IWin32Window owner)
    {
        // No is the default button, so Enter alone erases nothing.
        if (MessageBox.Show(owner, L.T("Erase this PC's WhatsApp session, cache and media? You will have to link this PC again."),
                Program.Product.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, L.Boxes) != DialogResult.Yes)
            return;
        await _web.EraseAllDataAsync();
        _toast.ShowNote(L.T("Local data erased"), null);
    }

    /// <summary>Focus back to the page, or to the cover while nothing may be typed into the page.</summary>
    public void RestoreKeyboardFocus()
    {
        if (_state.BlocksKeyboard) { _cover.Focus(); return; }
        _web.View.Focus();
        _web.RestoreFocus();
    }

    private void SaveSettings() => Program.SaveSettings(_settings);

    // ---- closing -------------------------------------------------------

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user's close without Quit is turned into a minimize or hide; closes for any other
        // reason go straight through.
        if (!_quitting && e.CloseReason == CloseReason.UserClosing)
        {
            switch (CloseBehavior.Decide(_settings.KeepRunning, _settings.TrayIcon))
            {
                case CloseAction.Minimize: e.Cancel = true; WindowState = FormWindowState.Minimized; return;
                case CloseAction.HideToTray:
                    e.Cancel = true;
                    Hide();
                    // The tip about still running is shown only the first time, and the flag is
                    // saved at once.
                    if (!_settings.KeepRunningTipShown)
                    {
                        _settings.KeepRunningTipShown = true;
                        SaveSettings();
                        _tray.ShowBalloonTip(5000, Program.Product.DisplayName,
                            L.T("Veil E2 is still running here, so you keep getting notifications."), ToolTipIcon.Info);
                    }
                    return;
            }
        }
        // Full-screen bounds are not remembered, so the next start opens at the last normal
        // placement.
        if (!_fullScreen)
        {
            // RestoreBounds gives the normal size and place when the window is maximized or
            // minimized.
            var normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The scale is saved with the box, e.g. 1.5 when Dp turns 960 into 1440.
            WindowPlacement.Remember(_settings, new Box(normal.X, normal.Y, normal.Width, normal.Height), Look.Dp(this, 960) / 960.0,
                WindowState == FormWindowState.Maximized);
        }
        // Runs before the final save, so whatever it changes in the settings is written too.
        _state.WindowClosed();
        SaveSettings();
        base.OnFormClosing(e);
    }

    /// <summary>Quits, whatever closing the window would do.</summary>
    internal void Quit()
    {
        // Read in OnFormClosing, so this close can't be turned into a hide.
        _quitting = true;
        Close();
    }

    /// <summary>Where the window opens: remembered, kept on a screen that is still there, or the first-launch size.</summary>
    private void Place()
    {
        StartPosition = FormStartPosition.Manual;
        // The same ratio that OnFormClosing stores, e.g. 1.5, and that Resolve uses to scale the
        // remembered box.
        double scale = Look.Dp(this, 960) / 960.0;
        var areas = Screen.AllScreens.Select(s => new Box(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToList();
        // When nothing usable is remembered, Resolve gives null and the default size on the first
        // screen is used.
        var box = WindowPlacement.Resolve(_settings, areas, scale) ?? WindowPlacement.Default(areas[0], scale);
        // The minimum size is scaled too, e.g. MinWidth 500 becomes 750 at 1.5.
        MinimumSize = new Size((int)(WindowPlacement.MinWidth * scale), (int)(WindowPlacement.MinHeight * scale));
        Bounds = new Rectangle(box.X, box.Y, box.Width, box.Height);
        // Maximized only when a placement was remembered with that flag.
        if (_settings.HasWindowPlacement && _settings.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    // ---- small helpers -------------------------------------------------

    private void OpenDocument(string path)
    {
        // The process object is disposed right away; the document keeps running in its own
        // program.
        try { using var _ = Shell.Open(path); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            _toast.ShowNote(L.T("The document couldn't be opened"), null);
        }
    }

    /// <summary>
    /// Used for async work started from events: every exception is written to the crash log and
    /// none is thrown again.
    /// </summary>
    private static async void Run(Func<Task> work)
    {
        try { await work(); }
        catch (Exception e) { CrashLog.Write(e); }
    }
}
