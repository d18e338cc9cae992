/*
 * A single modeless settings window that edits a shared VeilSettings object in place and reports
 * every edit to the main form through SettingsChangedByUser. A static field holds the one open
 * instance, so ShowFor raises it, CloseOpen closes it, and Reopen rebuilds it on the same tab. The
 * constructor builds seven tab pages, each a vertical scrolling panel filled by the small widget
 * factories at the end (Check, Slider, Choice, ColorRow, Heading, Note). The window is translated
 * only after every control exists. Each control is built with its saved value before its change
 * handler is attached, so building the window saves nothing.
 */
using System.Diagnostics;

using Valnovik.Common;

namespace VeilBasic;

/// <summary>
/// Settings (Veil E2 v2.0): privacy, protection, notifications,
/// appearance, chat tools, general, support.
/// </summary>
internal sealed class SettingsForm : Form
{
  /// <summary>
  /// The one live window, or null. ShowFor sets it, the FormClosed handler clears it, and Reopen
  /// and CloseOpen read it.
  /// </summary>
  private static SettingsForm _open;

  /// <summary>
  /// Builds the hidden-chats sentence from the current count: 0 gives the "none" text, 1 the
  /// singular, and 3 gives "3 chats are hidden." It is called when the page is built and again
  /// after Unhide all.
  /// </summary>
  private string HiddenText()
  {
    var count = _s.HiddenChatHashes.Count;
    return count switch { 0 => "No chats are hidden.", 1 => "1 chat is hidden.", _ => $"{count} chats are hidden." };
  }

  /// <summary>
  /// The owning main form, which receives change notices, language changes, diagnostics, erase
  /// requests and focus restoration.
  /// </summary>
  private readonly MainForm _main;
  /// <summary>
  /// The settings object that every handler writes to directly. This form never keeps a private
  /// copy.
  /// </summary>
  private readonly VeilSettings _s;
  /// <summary>
  /// The percentage label beside the Text size slider, rewritten whenever the slider moves.
  /// </summary>
  private Label _zoomValue;
  /// <summary>
  /// Holds the seven pages. SelectTab searches it and Reopen reads the selected page from it.
  /// </summary>
  private TabControl _tabs;

  /// <summary>
  /// Matches the title against both the displayed (possibly translated) page text and its English
  /// form from L.English, so callers may pass the English title in either language. A null title
  /// leaves the current tab. If several pages matched, the last one would win.
  /// </summary>
  private void SelectTab(string title)
  {
    if (title == null) return;
    foreach (TabPage page in _tabs.TabPages)
      if (page.Text is var text && (text == title || L.English(page, text) == title))
        _tabs.SelectedTab = page;
  }

  /// <summary>Raise an already-open Settings window instead of starting a second.</summary>
  internal static void ShowFor(MainForm main, VeilSettings settings, string tab = null)
  {
    // A window that is still alive is reused: it is restored from minimized, switched to the
    // requested tab and brought to the front, and no second copy is created.
    if (_open is { IsDisposed: false })
    {
      if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
      _open.SelectTab(tab);
      _open.Activate();
      return;
    }
    // The tab is selected before Show, so the window opens on the requested page rather than
    // flashing the first page.
    _open = new SettingsForm(main, settings);
    _open.SelectTab(tab);
    // Clearing the static on close lets the next ShowFor build a fresh window instead of touching
    // a disposed one.
    _open.FormClosed += (_, _) => _open = null;
    // The main form becomes the owner only while it is visible. When main is hidden, for example
    // when the app keeps running in the notification area, the window opens without an owner.
    _open.Show(main.Visible ? main : null);
  }

  /// <summary>Close the open window, if any.</summary>
  internal static void CloseOpen() => _open?.Close();

  /// <summary>Rebuild the open window, remembering the open tab.</summary>
  internal static void Reopen(MainForm main, VeilSettings settings)
  {
    // Does nothing unless a live window exists, so a rebuild never opens Settings that the user
    // had not opened.
    if (_open is not { IsDisposed: false }) return;
    var tab = _open._tabs.SelectedTab;
    // The English title is kept because the displayed text may change with the language. ShowFor's
    // SelectTab then matches it through L.English. Close fires FormClosed, which clears _open
    // before ShowFor builds the replacement.
    var english = tab != null ? L.English(tab, tab.Text) : null;
    _open.Close();
    ShowFor(main, settings, english);
  }

  /// <summary>
  /// Private, so windows are created only through ShowFor, which keeps the single-instance field
  /// correct.
  /// </summary>
  private SettingsForm(MainForm main, VeilSettings settings)
  {
    _main = main;
    _s = settings;
    SuspendLayout();

    // Declaring a 96-DPI design base with DPI scaling lets WinForms scale the fixed pixel sizes
    // used throughout (660×640 client, widths of 120, 260 and so on) on high-DPI screens.
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    Text = "Veil E2 Settings";
    Icon = AppIcon.ForWindow();
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = true;
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new Size(660, 640);

    // With L.Ar set, the whole form is mirrored. RightToLeftLayout is needed as well as
    // RightToLeft, or the tabs and flow panels would keep their left-to-right order.
    if (L.Ar) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }

    _tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(10, 6) };
    _tabs.TabPages.Add(PrivacyPage());
    _tabs.TabPages.Add(ProtectionPage());
    _tabs.TabPages.Add(NotificationsPage());
    _tabs.TabPages.Add(AppearancePage());
    _tabs.TabPages.Add(ChatToolsPage());
    _tabs.TabPages.Add(GeneralPage());
    _tabs.TabPages.Add(SupportPage());
    Controls.Add(_tabs);

    ResumeLayout(true);
    // Runs last, after ResumeLayout, so it reaches every label, button and tab that the page
    // builders created.
    L.Translate(this);
  }


  // ---------- Privacy ----------

  private TabPage PrivacyPage()
  {
    var page = NewTab("Privacy", out var panel);
    // Guard shared by the main switch, the preset buttons and the category boxes.
    // RefreshPresetState sets it while it writes Checked values, so the CheckedChanged handlers
    // those writes fire return early instead of saving again or recursing.
    var refreshing = false;
    // The handler only saves the switch. The second handler attached further down redraws the
    // category boxes afterwards, because handlers run in the order they were attached.
    var privacyRow = Check("Privacy Blur", _s.PrivacyEnabled, v =>
    {
      if (refreshing) return;   // a preset or a category already saved the switch
      _s.PrivacyEnabled = v;
      Changed();
    }, "Blur what people around you could read on your screen. Ctrl+Shift+P toggles it anywhere in Veil E2.");
    panel.Controls.Add(privacyRow);

    panel.Controls.Add(Heading("Preset"));
    var presetBox = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
    // The summary names whichever preset matches the current switch and categories. It is
    // recomputed in RefreshPresetState after every change.
    var presetNote = Note(Presets.Summary(Presets.Active(_s.PrivacyEnabled, _s.Categories)));
    var catChecks = new List<(string, CheckBox)>();
    foreach (var preset in Presets.All)
    {
      var button = new Button
      {
        Text = Presets.Title(preset), AutoSize = true, Padding = new Padding(8, 2, 8, 2), UseMnemonic = false,
        Margin = new Padding(0, 0, 6, 0)
      };
      button.Click += (_, _) =>
      {
        // Off only clears the switch and keeps Categories, so turning the blur back on restores
        // the earlier selection. Every other preset replaces the categories and switches the blur
        // on.
        if (preset == Presets.Off) _s.PrivacyEnabled = false;
        else
        {
          _s.Categories = Presets.Categories(preset);
          _s.PrivacyEnabled = true;
        }
        RefreshPresetState();
        Changed();
      };
      presetBox.Controls.Add(button);
    }
    panel.Controls.Add(presetBox);
    panel.Controls.Add(presetNote);

    // A local function, so the preset buttons attached above can call it. By the time any button
    // is clicked, catChecks has been filled by the loop below.
    void RefreshPresetState()
    {
      // While the flag is set, the Checked writes below re-enter the category and switch handlers,
      // which return at once. Without it, each write would save and redraw again.
      refreshing = true;
      foreach (var (id, box) in catChecks)
        box.Checked = _s.PrivacyEnabled && BlurCategories.Clean(_s.Categories).Contains(id);
      presetNote.Text = Presets.Summary(Presets.Active(_s.PrivacyEnabled, _s.Categories));
      FindCheck(privacyRow).Checked = _s.PrivacyEnabled;
      refreshing = false;
    }
    // Only a user toggle reaches RefreshPresetState here. Programmatic writes happen inside the
    // refresh with the flag set.
    FindCheck(privacyRow).CheckedChanged += (_, _) => { if (!refreshing) RefreshPresetState(); };   // the switch, as Off does, shows the boxes as the blur is

    panel.Controls.Add(Heading("What is blurred"));
    foreach (var (id, caption, detail) in BlurCategories.All)
    {
      // A box shows ticked only when the blur is on and its id survives BlurCategories.Clean, so
      // with the blur off every box starts unticked whatever Categories holds.
      var box = Check(caption, _s.PrivacyEnabled && BlurCategories.Clean(_s.Categories).Contains(id), on =>
      {
        if (refreshing) return;
        var current = BlurCategories.Clean(_s.Categories);
        // Clearing first means that ticking one box while the blur is off leaves only that
        // category, not the old hidden selection plus this one.
        if (!_s.PrivacyEnabled) current.Clear();   // every box showed unticked
        if (on && !current.Contains(id)) current.Add(id);
        if (!on) current.Remove(id);
        _s.Categories = BlurCategories.Clean(current);
        // Ticking any category switches the blur on. Unticking does not switch it off, even when
        // the last category is removed.
        if (on) _s.PrivacyEnabled = true;
        RefreshPresetState();
        Changed();
      }, detail);
      catChecks.Add((id, FindCheck(box)));
      panel.Controls.Add(box);
    }

    panel.Controls.Add(Heading("Strength"));
    // The stored strength is a double and is rounded for the slider. The slider then writes back
    // whole pixels between 2 and 30.
    panel.Controls.Add(Slider("Blur", 2, 30, (int)Math.Round(_s.BlurStrength), v => $"{v} px",
      v => { _s.BlurStrength = v; Changed(); }));

    panel.Controls.Add(Heading("Revealing"));
    panel.Controls.Add(Check("Reveal an item when the pointer rests on it", _s.RevealOnHover,
      v => { _s.RevealOnHover = v; Changed(); }));
    // With step 50 the track runs 0 to 20 and writes multiples of 50. A stored 275 is shown and
    // saved as 250 ms once the slider moves, because integer division drops the remainder.
    panel.Controls.Add(Slider("After", 0, 1000, (int)Math.Round(_s.HoverDelay), v => $"{v} ms",
      v => { _s.HoverDelay = v; Changed(); }, step: 50));
    panel.Controls.Add(Check("Smooth fade", _s.Animations,
      v => { _s.Animations = v; Changed(); }));
    panel.Controls.Add(Choice("Peek key", PeekKeys.All, PeekKeys.Title, _s.PeekKey,
      v => { _s.PeekKey = v; Changed(); },
      "Hold it (on its own) to see everything for a moment; let go and it's blurred again."));
    panel.Controls.Add(Check("Floating eye button in the window", _s.FloatingEye,
      v => { _s.FloatingEye = v; Changed(); }));
    panel.Controls.Add(Note("Resting the pointer on a blurred item reveals it after a short delay, so passing over " +
      "it doesn't flash content. The floating eye shows everything until you click it again or close the " +
      "window; drag it to move it, right-click it for more. You can also cover the window with Ctrl+Shift+H " +
      "or the Cover window button. Minimized windows are covered too, so the taskbar never shows a readable " +
      "preview."));
    return page;
  }

  // ---------- Notifications ----------

  private TabPage NotificationsPage()
  {
    var page = NewTab("Notifications", out var panel);
    // Declared before the notifications handler that uses it and assigned just below. The handler
    // checks for null before touching it.
    CheckBox sound = null;

    panel.Controls.Add(Check("Show notifications for new messages", _s.NotificationsEnabled, v =>
    {
      _s.NotificationsEnabled = v;
      // The sound box is usable only while notifications are on, both at build time (below) and
      // after each toggle.
      if (sound != null) sound.Enabled = v;
      Changed();
    }));
    var soundRow = Check("Play sound", _s.NotificationSound, v => { _s.NotificationSound = v; Changed(); },
      "Notifications arrive with the window closed, minimized or behind other apps.");
    sound = FindCheck(soundRow);
    // Matches the greyed state to the saved setting when the page opens. The toggle handler keeps
    // it in step afterwards.
    sound.Enabled = _s.NotificationsEnabled;
    panel.Controls.Add(soundRow);
    panel.Controls.Add(Choice("Show", NotificationLevels.All, NotificationLevels.Title,
      _s.NotificationContent, v => { _s.NotificationContent = v; Changed(); },
      "A message from a hidden chat never shows its name or text."));

    panel.Controls.Add(Heading("Do Not Disturb"));
    var dndRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
    Label dndState = null;
    dndRow.Controls.Add(dndState = new Label { AutoSize = true, Margin = new Padding(0, 6, 12, 0), UseMnemonic = false });
    void RefreshDnd()
    {
      // A pause time that has already passed reads as Off, so an expired value left in settings is
      // not shown as active. A live one shows as, for example, "Paused until Tue 14:30".
      dndState.Text = _s.NotificationsPausedUntil is { } until && until > DateTime.Now
        ? $"Paused until {until:ddd HH:mm}" : "Off";
    }
    RefreshDnd();
    // Each hours value picks a case below: a positive number is that many hours from now, a
    // negative number means tomorrow morning, and zero ends the pause.
    foreach (var (caption, hours) in new[]
             { ("1 hour", 1.0), ("4 hours", 4.0), ("Until tomorrow", -1.0), ("Turn off", 0.0) })
    {
      var button = new Button
      {
        Text = caption, AutoSize = true, Padding = new Padding(6, 1, 6, 1), UseMnemonic = false
      };
      button.Click += (_, _) =>
      {
        // A double compared with constant patterns. For "Until tomorrow" (−1), the end is 08:00 on
        // the next calendar day, computed from midnight today rather than from now.
        DateTime? until = hours switch
        {
          0 => null,
          < 0 => DateTime.Today.AddDays(1).AddHours(8),
          _ => DateTime.Now.AddHours(hours)
        };
        _s.NotificationsPausedUntil = until;
        RefreshDnd();
        Changed();
      };
      dndRow.Controls.Add(button);
    }
    panel.Controls.Add(dndRow);

    panel.Controls.Add(Heading("Badges"));
    panel.Controls.Add(Check("Show unread count on the taskbar button", _s.TaskbarBadge,
      v => { _s.TaskbarBadge = v; Changed(); }));
    panel.Controls.Add(Check("Show Veil E2 in the notification area", _s.TrayIcon,
      v => { _s.TrayIcon = v; Changed(); }));

    // Windows settings are reachable from here.
    var notifications = new Button
    {
      Text = "Open Windows notification settings…", AutoSize = true, Margin = new Padding(0, 18, 0, 0),
      Padding = new Padding(8, 2, 8, 2), UseMnemonic = false
    };
    // An ms-settings URI opened through the shell, which opens the notifications page of Windows
    // Settings.
    notifications.Click += (_, _) => OpenShell("ms-settings:notifications");
    panel.Controls.Add(notifications);
    return page;
  }

  // ---------- General ----------

  private TabPage GeneralPage()
  {
    var page = NewTab("General", out var panel);

    panel.Controls.Add(Check("Keep running when the window is closed", _s.KeepRunning, on =>
    {
      _s.KeepRunning = on;
      Changed();
    }, "You keep getting notifications; click the Veil E2 icon in the notification area to come back."));

    var loginError = new Label
    {
      AutoSize = true, ForeColor = Color.Firebrick, UseMnemonic = false, Visible = false,
      MaximumSize = new Size(500, 0), Margin = new Padding(24, 0, 0, 4)
    };
    // The box starts from the real sign-in state reported by LoginItem, not from a value stored in
    // VeilSettings.
    var login = LoginItem.IsEnabled();
    CheckBox loginBox = null;
    // If LoginItem.Set fails, the box is set back to the real state. That write raises
    // CheckedChanged again and the nested call resets the error label, which is why the outer call
    // writes the error only afterwards.
    var loginRow = Check("Open Veil E2 when I sign in to Windows", login, on =>
    {
      var error = LoginItem.Set(on);
      // The write raises CheckedChanged only when the state differs from what the user clicked. In
      // that case the nested run finishes before the error text below is written.
      if (loginBox != null) loginBox.Checked = LoginItem.IsEnabled();   // before the error, which a reset would clear
      loginError.Text = error ?? "";
      loginError.Visible = error != null;
    });
    loginBox = FindCheck(loginRow);
    panel.Controls.Add(loginRow);
    panel.Controls.Add(loginError);

    panel.Controls.Add(Heading("Downloads"));
    var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
    folderRow.Controls.Add(new Label
      { Text = "Saved to", AutoSize = true, Margin = new Padding(0, 6, 8, 0), UseMnemonic = false });
    var where = new Label
    {
      // Shows the folder resolved by WebHost.DownloadFolder, not the raw stored setting, so the
      // label always names the folder that will be used.
      Text = WebHost.DownloadFolder(_s), AutoSize = true, MaximumSize = new Size(300, 0),
      AutoEllipsis = true, ForeColor = ValnovikTheme.SubtleText, Margin = new Padding(0, 6, 8, 0), UseMnemonic = false
    };
    folderRow.Controls.Add(where);
    var change = new Button
    {
      Text = "Change…", AutoSize = true, Padding = new Padding(6, 1, 6, 1),
      UseMnemonic = false
    };
    change.Click += (_, _) =>
    {
      using var dialog = new FolderBrowserDialog
      {
        Description = "Where should downloads go?", UseDescriptionForTitle = true,
        SelectedPath = WebHost.DownloadFolder(_s)
      };
      // Cancel keeps the current folder and raises no change notice.
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      _s.DownloadFolder = dialog.SelectedPath;
      where.Text = WebHost.DownloadFolder(_s);
      Changed();
    };
    var useDefault = new Button
    {
      Text = "Downloads", AutoSize = true, Padding = new Padding(6, 1, 6, 1),
      UseMnemonic = false
    };
    // Clears the stored folder, then asks WebHost again for the folder it now resolves, so the
    // label shows the actual result rather than an empty value.
    useDefault.Click += (_, _) => { _s.DownloadFolder = ""; where.Text = WebHost.DownloadFolder(_s); Changed(); };
    var openFolder = new Button
    {
      Text = "Open folder", AutoSize = true, Padding = new Padding(6, 1, 6, 1), UseMnemonic = false
    };
    openFolder.Click += (_, _) =>
    {
      try
      {
        // The folder is created before opening, so a saved path that does not exist yet still
        // opens. Creation failures are ignored, and OpenShell below absorbs any failure to open.
        Directory.CreateDirectory(WebHost.DownloadFolder(_s));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
      // Resolved again after the create attempt, so it is the same path the create step used.
      OpenShell(WebHost.DownloadFolder(_s));
    };
    folderRow.Controls.Add(change);
    folderRow.Controls.Add(useDefault);
    folderRow.Controls.Add(openFolder);
    panel.Controls.Add(folderRow);
    panel.Controls.Add(Check("Ask where to save each file", _s.AskWhereToSave,
      on => { _s.AskWhereToSave = on; Changed(); }));

    panel.Controls.Add(Heading("Display"));
    // Ids are "en" and "ar". The titles are written in each language's own script, so they are not
    // run through translation.
    panel.Controls.Add(Choice("Language", new[] { "en", "ar" }, id => id == "ar" ? "العربية" : "English", _s.Language, v =>
    {
      // L.Language is set along with the stored choice before Normalize and LanguageChanged run,
      // so both see the new language.
      _s.Language = L.Language = v;
      _s.Normalize();   // the default quick replies in the new language
      _main.LanguageChanged();
      Changed();
    }));
    var textRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
    textRow.Controls.Add(new Label
      { Text = "Text size", AutoSize = true, Margin = new Padding(0, 8, 8, 0), UseMnemonic = false });
    // The track stores zoom × 20 as an integer, so 14 to 30 maps to 0.70 to 1.50. A saved zoom of
    // 1.1 becomes 22. The value is clamped so an out-of-range saved zoom cannot throw.
    var slider = new TrackBar
    {
      Minimum = 14, Maximum = 30,
      TickFrequency = 2, SmallChange = 1, LargeChange = 2, Width = 260, AutoSize = false, Height = 32,
      Value = Math.Clamp((int)Math.Round(_s.Zoom * 20), 14, 30)
    };
    _zoomValue = new Label
      { Text = ZoomSteps.Percent(_s.Zoom) + "%", AutoSize = true, Margin = new Padding(8, 8, 0, 0), UseMnemonic = false };
    slider.ValueChanged += (_, _) =>
    {
      // Converts back by dividing by 20 (for example 25 becomes 1.25) and passes the result
      // through ZoomSteps.Clamp before saving. The label shows the saved value, not the raw track
      // position.
      _s.Zoom = ZoomSteps.Clamp(slider.Value / 20.0);
      _zoomValue.Text = ZoomSteps.Percent(_s.Zoom) + "%";
      Changed();
    };
    textRow.Controls.Add(slider);
    textRow.Controls.Add(_zoomValue);
    panel.Controls.Add(textRow);

    panel.Controls.Add(Heading("Troubleshooting"));
    var copyDiag = new Button
    {
      Text = "Copy Diagnostics", AutoSize = true,
      Padding = new Padding(8, 2, 8, 2), UseMnemonic = false
    };
    copyDiag.Click += (_, _) => _main.CopyDiagnostics();
    panel.Controls.Add(copyDiag);
    panel.Controls.Add(Note("Page structure only — never names or messages."));

    panel.Controls.Add(Heading("Erase local data"));
    panel.Controls.Add(Note("Removes this PC's WhatsApp session, cache and media. To unlink properly, use " +
      "WhatsApp's own Log out first."));
    var erase = new Button
    {
      Text = "Erase…", AutoSize = true,
      Padding = new Padding(8, 2, 8, 2), UseMnemonic = false
    };
    erase.Click += (_, _) => _main.EraseData(this);
    panel.Controls.Add(erase);

    panel.Controls.Add(Heading("About"));
    panel.Controls.Add(Note($"Version {Program.Product.Version}  ·  Connects to web.whatsapp.com  ·  " +
      VeilProduct.NotAffiliated));
    return page;
  }

  // ---------- Protection ----------

  private TabPage ProtectionPage()
  {
    var page = NewTab("Protection", out var panel);

    panel.Controls.Add(Heading("Auto-hide"));
    panel.Controls.Add(Check("When I switch to another app", _s.ShieldOnDeactivate,
      on => { _s.ShieldOnDeactivate = on; Changed(); }));
    panel.Controls.Add(Check("When the pointer leaves the window", _s.ShieldOnMouseExit,
      on => { _s.ShieldOnMouseExit = on; Changed(); }));
    panel.Controls.Add(Check("When I'm away from the PC", _s.ShieldOnIdle,
      on => { _s.ShieldOnIdle = on; Changed(); }));
    // Step 15 makes the track run 1 to 40. The label splits seconds into minutes and seconds at 60
    // or more, so 90 shows as "1 min 30 s". The Arabic branch uses the same arithmetic with Arabic
    // units.
    panel.Controls.Add(Slider("After", 15, 600, _s.IdleSeconds,
      v => L.Ar ? (v >= 60 ? $"{v / 60} د {v % 60} ث" : $"{v} ث")
                : (v >= 60 ? $"{v / 60} min {v % 60} s" : $"{v} s"),
      v => { _s.IdleSeconds = v; Changed(); }, step: 15));
    panel.Controls.Add(Note("The chats are covered; a click brings them back."));

    panel.Controls.Add(Heading("Screen shield"));
    panel.Controls.Add(Check("Invisible to screenshots, recordings and shared screens", _s.HideFromCapture,
      on => { _s.HideFromCapture = on; Changed(); },
      "Veil E2's window shows as blank (or black on older Windows 10) in screenshots, screen recordings, " +
      "and Teams or Zoom screen sharing."));

    panel.Controls.Add(Heading("App Lock with Windows Hello"));
    // An async handler. The checkbox shows the user's click at once, while Hello availability and
    // verification are awaited before anything is saved.
    var lockRow = Check("Lock Veil E2 behind Windows Hello", _s.LockEnabled, async on =>
    {
      // Turning the lock on first requires that Windows Hello be available, then a successful
      // Hello check. Turning it off needs neither check.
      if (on && !await Hello.AvailableAsync())
      {
        ValnovikDialogs.Note(this, Program.Product.DisplayName, L.T("Windows Hello isn't set up on this PC"),
          L.T("Set up a PIN, face or fingerprint in Windows Settings › Accounts › " +
              "Sign-in options, then switch App Lock on."),
          TaskDialogIcon.Warning);
        // The request is downgraded to off instead of returning, so LockEnabled is saved as false
        // and the box is unticked below.
        on = false;
      }
      else if (on && !await Hello.VerifyAsync(this, "Turn on App Lock"))
        on = false;
      _s.LockEnabled = on;
      // Unticking re-enters this handler with on false, which saves false again and raises one
      // more change notice. The Checked test stops a further loop.
      if (!on && _lockBox != null && _lockBox.Checked) _lockBox.Checked = false;
      Changed();
    }, "Face, fingerprint or PIN: nobody else can open your chats.");
    // Saved in a field so the async handler above can reach the checkbox after its awaits.
    _lockBox = FindCheck(lockRow);
    panel.Controls.Add(lockRow);
    panel.Controls.Add(Check("Lock when Veil E2 starts", _s.LockOnLaunch,
      on => { _s.LockOnLaunch = on; Changed(); }));
    panel.Controls.Add(Check("Lock when the PC sleeps or is locked", _s.LockOnSleep,
      on => { _s.LockOnSleep = on; Changed(); }));
    panel.Controls.Add(Check("Lock after I'm away", _s.LockAfterIdle,
      on => { _s.LockAfterIdle = on; Changed(); }));
    panel.Controls.Add(Slider("After", 1, 60, _s.LockIdleMinutes,
      v => L.Ar ? $"{v} د" : $"{v} min",
      v => { _s.LockIdleMinutes = v; Changed(); }));

    panel.Controls.Add(Heading("Panic key"));
    panel.Controls.Add(Check("Hide everything from anywhere on the PC", _s.PanicEnabled,
      on => { _s.PanicEnabled = on; Changed(); }));
    var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(24, 0, 0, 4) };
    var chip = new Label
    {
      Text = Keyboard.Describe(_s.PanicModifiers, _s.PanicKey), AutoSize = true, BorderStyle = BorderStyle.FixedSingle,
      Padding = new Padding(8, 3, 8, 3), Margin = new Padding(0, 2, 8, 0), UseMnemonic = false
    };
    var change = new Button
    {
      Text = "Change…", AutoSize = true, Padding = new Padding(6, 1, 6, 1),
      UseMnemonic = false
    };
    change.Click += (_, _) =>
    {
      // AskText returns null on cancel, which leaves the shortcut unchanged. It is pre-filled with
      // the current description.
      var text = AskText.Ask(this, "Panic key", "Type the shortcut, for example Ctrl+Alt+V or Ctrl+Shift+F12.",
        chip.Text);
      if (text == null) return;
      // On a parse failure the old modifiers and key stay saved and the chip text is left alone.
      if (!TryParseShortcut(text, out var mods, out var vk))
      {
        ValnovikDialogs.Note(this, Program.Product.DisplayName, L.T("That shortcut can't be used"),
          L.T("Use Ctrl, Alt or the Windows key with a letter, a digit or an F key."),
          TaskDialogIcon.Warning);
        return;
      }
      // Modifiers and key are saved together, and the chip is redrawn from the parsed values
      // rather than from the typed text.
      _s.PanicModifiers = mods;
      _s.PanicKey = vk;
      chip.Text = Keyboard.Describe(mods, vk);
      Changed();
    };
    keyRow.Controls.Add(chip);
    keyRow.Controls.Add(change);
    panel.Controls.Add(keyRow);
    panel.Controls.Add(Choice("It", PanicActions.All, PanicActions.Title, _s.PanicAction,
      v => { _s.PanicAction = v; Changed(); },
      "\"Lock Veil E2\" needs App Lock switched on; otherwise the window is covered."));
    return page;
  }

  /// <summary>
  /// Set while the Protection page is built, and used by the lock handler to untick its own box.
  /// </summary>
  private CheckBox _lockBox;

  /// <summary>"Ctrl+Alt+H" -> the Win32 flags RegisterHotKey uses.</summary>
  private static bool TryParseShortcut(string text, out uint mods, out uint vk)
  {
    // Both outputs start at zero, so a string with only empty parts (for example "+") reaches
    // Keyboard.Usable with no key at all.
    mods = 0;
    vk = 0;
    // Splits on '+' and drops blank pieces, so " Ctrl + + Alt+V " reads as Ctrl, Alt, V. If
    // several keys appear, the last one wins.
    foreach (var part in text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
    {
      // Upper-casing makes the names case-insensitive and turns a typed 'v' into 'V'. Win32
      // virtual-key codes for letters and digits equal their upper-case ASCII codes, so 'V' gives
      // 0x56.
      var key = part.ToUpperInvariant();
      // A lone "F" is handled by the single-letter branch and becomes the F letter key. "F1" to
      // "F24" map to 0x70 to 0x87, so F12 gives 0x7B, while "F25" or any unknown word rejects the
      // whole shortcut.
      if (key is "CTRL" or "CONTROL") mods |= Keyboard.Ctrl;
      else if (key == "ALT") mods |= Keyboard.Alt;
      else if (key == "SHIFT") mods |= Keyboard.Shift;
      else if (key is "WIN" or "WINDOWS") mods |= Keyboard.Win;
      else if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) vk = key[0];
      else if (key.StartsWith('F') && int.TryParse(key[1..], out var number) && number is >= 1 and <= 24)
        vk = (uint)(0x70 + number - 1);
      else return false;
    }
    // Parsing succeeded. Whether the combination is accepted is then decided by Keyboard.Usable.
    return Keyboard.Usable(mods, vk);
  }

  // ---------- Appearance ----------

  private TabPage AppearancePage()
  {
    var page = NewTab("Appearance", out var panel);

    // The combo offers theme ids and shows their titles. Choosing one hands the id to
    // Themes.Apply, which writes into the settings.
    panel.Controls.Add(Choice("Theme", Themes.All.Select(t => t.Id).ToList(), id => Themes.All.First(t => t.Id == id).Title,
      _s.ThemePreset, v => { Themes.Apply(v, _s); Changed(); },
      "Midnight, Ocean, Rose, Forest and Graphite set the colours below together. WhatsApp keeps WhatsApp's " +
      "own look."));

    // Editing any of these three colours by hand marks the theme as "custom".
    panel.Controls.Add(ColorRow("Accent colour", _s.AccentColor,
      v => { _s.AccentColor = v; _s.ThemePreset = "custom"; Changed(); }));
    panel.Controls.Add(ColorRow("My bubbles", _s.BubbleOutColor,
      v => { _s.BubbleOutColor = v; _s.ThemePreset = "custom"; Changed(); }));
    panel.Controls.Add(ColorRow("Their bubbles", _s.BubbleInColor,
      v => { _s.BubbleInColor = v; _s.ThemePreset = "custom"; Changed(); }));

    panel.Controls.Add(Heading("Chat wallpaper"));
    var kinds = new[] { "default", "gradient", "solid", "image" };
    Control wallpaper = null;
    // The row is kept in a variable so the handler can reach its own combo box and change the
    // selection back.
    panel.Controls.Add(wallpaper = Choice("Wallpaper",
      kinds,
      k => k switch
      {
        "gradient" => "Gradient",
        "solid" => "Colour",
        "image" => "Picture",
        _ => "WhatsApp's own"
      },
      _s.WallpaperKind,
      v =>
      {
        // "image" is accepted only when a wallpaper file already exists or a new one is picked.
        // Otherwise the combo returns to the saved kind, found by Array.IndexOf, or index 0 if
        // that kind is unknown. Controls[0].Controls[1] is the combo inside the label row that
        // Choice builds.
        if (v == "image" && !File.Exists(Wallpaper.FilePath) && !PickPicture())
        {
          // Back to the kind still in use; choosing it again is harmless.
          ((ComboBox)wallpaper.Controls[0].Controls[1]).SelectedIndex = Math.Max(0, Array.IndexOf(kinds, _s.WallpaperKind));
          return;
        }
        _s.WallpaperKind = v;
        Changed();
      }));
    panel.Controls.Add(Choice("Gradient", Themes.Gradients.Select(g => g.Id).ToList(),
      id => Themes.Gradients.First(g => g.Id == id).Title, _s.WallpaperGradient,
      v =>
      {
        _s.WallpaperGradient = v;
        Changed();
      }));
    // The Default button sends an empty value, which this setter replaces with a fixed colour, so
    // the stored wallpaper colour is never left empty.
    panel.Controls.Add(ColorRow("Colour", _s.WallpaperColor,
      v => { _s.WallpaperColor = v.Length == 0 ? "#0B141A" : v; Changed(); }));
    var pickPicture = new Button
    {
      Text = "Choose a picture…", AutoSize = true, Padding = new Padding(6, 1, 6, 1),
      Margin = new Padding(24, 2, 0, 4), UseMnemonic = false
    };
    pickPicture.Click += (_, _) =>
    {
      if (PickPicture())
      {
        _s.WallpaperKind = "image";
        Changed();
      }
    };
    panel.Controls.Add(pickPicture);
    // The dim fraction is stored as 0.00 to 0.85 and shown as a percentage. With step 5 the track
    // runs 0 to 17, so a stored 0.42 becomes 40%.
    panel.Controls.Add(Slider("Dim", 0, 85, (int)Math.Round(_s.WallpaperDim * 100), v => $"{v}%",
      v => { _s.WallpaperDim = v / 100.0; Changed(); }, step: 5));

    panel.Controls.Add(Heading("Font"));
    panel.Controls.Add(Choice("Font", Themes.Fonts.Select(f => f.Id).ToList(),
      id => Themes.Fonts.First(f => f.Id == id).Title, _s.FontChoice, v =>
      {
        // Choosing "custom" first asks for a font name. If the dialog is cancelled or the name is
        // blank, the handler returns before FontChoice is saved.
        if (v == "custom")
        {
          var name = AskText.Ask(this, "Font", "The name of a font installed on this PC:", _s.CustomFontName);
          // On this path the stored choice stays as it was, even though the combo now shows the
          // custom entry.
          if (string.IsNullOrWhiteSpace(name)) return;
          _s.CustomFontName = name;
        }
        _s.FontChoice = v;
        Changed();
      }));

    panel.Controls.Add(Heading("Custom CSS"));
    var css = new TextBox
    {
      Multiline = true, Width = 520, Height = 70, ScrollBars = ScrollBars.Vertical, Text = _s.CustomCss,
      Font = new Font("Consolas", 9F), Margin = new Padding(0, 0, 0, 4)
    };
    // CSS is saved only when focus leaves the box and the text has actually changed, so typing
    // does not send a change notice for every key.
    css.Leave += (_, _) =>
    {
      if (css.Text != _s.CustomCss)
      {
        _s.CustomCss = css.Text;
        Changed();
      }
    };
    panel.Controls.Add(css);
    panel.Controls.Add(Note("For people who know CSS: added to WhatsApp Web's page.", new Padding(0, 0, 0, 6)));
    return page;
  }

  /// <summary>Open a wallpaper picture; false when cancelled or unreadable.</summary>
  private bool PickPicture()
  {
    // Both outcomes of the picker are covered: false on cancel or a failed import, true after a
    // successful import.
    using var dialog = new OpenFileDialog
    {
      Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files|*.*",
      Title = "Choose a wallpaper picture"
    };
    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
    // Wallpaper.Import decides whether the file is usable. When it refuses, the previous wallpaper
    // file is kept.
    if (!Wallpaper.Import(dialog.FileName))
    {
      ValnovikDialogs.Note(this, Program.Product.DisplayName, L.T("Couldn't use that picture"),
        L.T("Try a JPG or PNG file."), TaskDialogIcon.Warning);
      return false;
    }
    // A new tick count is stored on every successful import, so the stamp changes even when the
    // file path stays the same.
    _s.WallpaperImageStamp = DateTime.Now.Ticks;
    return true;
  }

  /// <summary>A colour row: swatch, Choose…, Default.</summary>
  private Control ColorRow(string label, string value, Action<string> set)
  {
    // The row is a label 120 wide, a swatch, then Choose… and Default. Each button updates the
    // swatch and then passes the new hex to the caller's setter.
    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
    row.Controls.Add(new Label
      { Text = label, AutoSize = false, Width = 120, Height = 26, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
    Panel swatch = new() { Width = 26, Height = 20, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 8, 0) };
    // HexColor.Parse returns components that are scaled by 255 here. When it returns no match, the
    // swatch becomes Transparent.
    void Show(string v) =>
      swatch.BackColor = HexColor.Parse(v) is var (r, g, b) ? Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255)) : Color.Transparent;
    Show(value);
    var choose = new Button
      { Text = "Choose…", AutoSize = true, Padding = new Padding(6, 1, 6, 1), UseMnemonic = false };
    choose.Click += (_, _) =>
    {
      // A transparent swatch, meaning no parsable colour, opens the dialog on SeaGreen. Otherwise
      // the dialog starts at the current colour.
      using var dialog = new ColorDialog
        { FullOpen = true, Color = swatch.BackColor == Color.Transparent ? Color.SeaGreen : swatch.BackColor };
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      // Formats as #RRGGBB in upper-case hex, so R 255, G 128, B 0 becomes "#FF8000". Alpha is
      // dropped.
      var hex = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
      Show(hex);
      set(hex);
    };
    var reset = new Button
      { Text = "Default", AutoSize = true, Padding = new Padding(6, 1, 6, 1), UseMnemonic = false };
    // Sends an empty string, so each caller's setter decides what Default means. The wallpaper row
    // replaces it with its fixed colour.
    reset.Click += (_, _) => { Show(""); set(""); };
    row.Controls.Add(swatch);
    row.Controls.Add(choose);
    row.Controls.Add(reset);
    return row;
  }

  // ---------- Chat tools ----------

  private TabPage ChatToolsPage()
  {
    var page = NewTab("Chat tools", out var panel);

    panel.Controls.Add(Heading("Quick replies"));
    panel.Controls.Add(Note("One per line. Chat › Quick replies types them into the open chat (Ctrl+Alt+1 to 9); you press send.", new Padding(0, 0, 0, 4)));
    var replies = new TextBox
    {
      Multiline = true, Width = 520, Height = 120, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
      Text = string.Join("\r\n", _s.QuickReplies)
    };
    replies.Leave += (_, _) =>
    {
      // Saved on leave. Carriage returns are removed, the text is split on newlines, each line is
      // trimmed and blank lines are dropped, so "Hi\r\n\r\n  Bye " becomes ["Hi", "Bye"]. A change
      // notice is sent even when nothing differs.
      _s.QuickReplies = replies.Text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
      Changed();
    };
    panel.Controls.Add(replies);

    panel.Controls.Add(Heading("Hidden chats"));
    var hiddenNote = Note(HiddenText());
    panel.Controls.Add(hiddenNote);
    var unhide = new Button
    {
      Text = "Unhide all", AutoSize = true,
      Padding = new Padding(6, 1, 6, 1), Margin = new Padding(24, 0, 0, 4), UseMnemonic = false, Enabled = _s.HiddenChatHashes.Count > 0
    };
    // Clears the stored chat fingerprints, then refreshes the count sentence and greys the button,
    // since there is nothing left to unhide.
    unhide.Click += (_, _) =>
    {
      _s.HiddenChatHashes.Clear();
      hiddenNote.Text = HiddenText();
      unhide.Enabled = false;
      Changed();
    };
    panel.Controls.Add(unhide);
    panel.Controls.Add(Note("Chat › Hide this chat takes the open chat out of the list. Only a fingerprint of its " +
      "name is kept, never the name.", new Padding(24, 0, 0, 6)));

    panel.Controls.Add(Heading("Scheduled messages"));
    // The count is read once when the page is built. The note is not refreshed while the window
    // stays open.
    var count = _s.ScheduledMessages.Count;
    panel.Controls.Add(Note(count == 0
      ? "None waiting. Chat › Schedule a message… adds one."
      : $"{count} waiting. See them in Chat › Scheduled messages."));
    return page;
  }

  // ---------- Support ----------

  private TabPage SupportPage()
  {
    var page = NewTab("Support", out var panel);

    // One row holds the symbol, the heading from Wording.SupportHeading and the button from
    // LockedUi.SupportButton.
    var heart = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
    heart.Controls.Add(new Label
    {
      Text = "♥", Font = new Font("Segoe UI Symbol", 20F), ForeColor = Color.FromArgb(224, 62, 122), AutoSize = true,
      UseMnemonic = false, Margin = new Padding(0, 0, 8, 0)
    });
    heart.Controls.Add(new Label
    {
      Text = Wording.SupportHeading(Program.Product), Font = new Font("Segoe UI Semibold", 12F), AutoSize = true,
      UseMnemonic = false, Margin = new Padding(0, 8, 24, 0)
    });
    heart.Controls.Add(LockedUi.SupportButton());
    panel.Controls.Add(heart);

    panel.Controls.Add(Note("Questions, ideas or something not working? VALNOVIK would like to hear from you."));

    panel.Controls.Add(Heading("Not on Windows"));
    // A static explanatory note with no setting attached.
    panel.Controls.Add(Note("Veil E2 for Windows has every feature of Veil E2 for Mac. A few Mac-only touches work differently here: Windows Hello instead of Touch ID, the taskbar badge instead of the Dock badge, and covers that are solid (Windows can't blur what's under a window).", new Padding(0, 0, 0, 6)));
    return page;
  }

  // ---------- Widgets ----------

  private void Changed() => _main.SettingsChangedByUser();

  /// <summary>
  /// Every page is a tab holding one top-down, non-wrapping, auto-scrolling panel. Builders add
  /// controls to the panel in display order, and long pages scroll.
  /// </summary>
  private static TabPage NewTab(string title, out FlowLayoutPanel panel)
  {
    var tab = new TabPage(title) { UseVisualStyleBackColor = true, Padding = Padding.Empty };
    panel = new FlowLayoutPanel
    {
      Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
      Padding = new Padding(20, 16, 20, 12)
    };
    tab.Controls.Add(panel);
    return tab;
  }

  private static Label Heading(string text) => new()
  {
    Text = text, AutoSize = true, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 18, 0, 4),
    UseMnemonic = false
  };

  /// <summary>
  /// The 500-pixel maximum width with a height of 0 lets the label wrap onto as many lines as it
  /// needs. The default margin indents the note by 24 to sit under a checkbox's text.
  /// </summary>
  private static Label Note(string text, Padding? margin = null) => new()
  {
    Text = text, AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = ValnovikTheme.SubtleText,
    Margin = margin ?? new Padding(24, 0, 0, 6), UseMnemonic = false
  };

  /// <summary>
  /// Returns a row, not the checkbox, so help text can sit under it. The checkbox must stay the
  /// first child because FindCheck casts Controls[0].
  /// </summary>
  private static Control Check(string text, bool value, Action<bool> set, string help = null)
  {
    var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
      Margin = new Padding(0, 4, 0, 2) };
    // Checked is set in the initializer before the handler is attached below, so building the row
    // never calls the setter.
    var check = new CheckBox { Text = text, AutoSize = true, Checked = value, UseMnemonic = false, Margin = Padding.Empty };
    // Every later change calls the setter, including programmatic changes. That is why callers
    // such as the privacy page guard against re-entry.
    check.CheckedChanged += (_, _) => set(check.Checked);
    row.Controls.Add(check);
    // The left margin of 22 aligns the help text with the checkbox's caption rather than with its
    // box.
    if (help != null) row.Controls.Add(Note(help, new Padding(22, 0, 0, 2)));
    return row;
  }

  /// <summary>The checkbox inside a Check() row.</summary>
  private static CheckBox FindCheck(Control row) => (CheckBox)row.Controls[0];

  /// <summary>
  /// The track works in units of step: min, max and value are divided by step, and readings are
  /// multiplied back. A value outside the range is clamped first, so the track never receives an
  /// out-of-range Value.
  /// </summary>
  private static Control Slider(string label, int min, int max, int value, Func<int, string> show,
    Action<int> set, int step = 1)
  {
    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(24, 0, 0, 4) };
    row.Controls.Add(new Label
      { Text = label, AutoSize = false, Width = 70, Height = 30, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
    // Minimum and Maximum are assigned before Value in the initializer, so the clamped value
    // always falls inside the new range.
    var bar = new TrackBar
    {
      Minimum = min / step, Maximum = max / step, Value = Math.Clamp(value, min, max) / step,
      Width = 240, AutoSize = false, Height = 30, TickStyle = TickStyle.None, AccessibleName = label
    };
    var text = new Label { Text = show(bar.Value * step), AutoSize = true, Margin = new Padding(6, 7, 0, 0), UseMnemonic = false };
    // The label and the setter both receive the same scaled value. The label is updated first.
    bar.ValueChanged += (_, _) =>
    {
      text.Text = show(bar.Value * step);
      set(bar.Value * step);
    };
    row.Controls.Add(bar);
    row.Controls.Add(text);
    return row;
  }

  /// <summary>
  /// The ids list and the combo items run in parallel: item i shows title(ids[i]), and a selection
  /// maps back through ids[SelectedIndex].
  /// </summary>
  private static Control Choice(string label, IReadOnlyList<string> ids, Func<string, string> title,
    string value, Action<string> set, string help = null)
  {
    var frame = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
      Margin = new Padding(0, 4, 0, 2) };
    // Label beside the combo.
    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    row.Controls.Add(new Label
      { Text = label, AutoSize = false, Width = 120, Height = 26, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
    // DropDownList allows picking only from the listed items, so every index maps to an id.
    var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    foreach (var id in ids) box.Items.Add(title(id));
    // An unknown saved value shows the first item. The saved value itself stays until the user
    // picks something.
    box.SelectedIndex = Math.Max(0, ids.ToList().IndexOf(value));
    // Attached after the initial selection, so opening the page never saves. Any later index
    // change, including one set by code, calls the setter.
    box.SelectedIndexChanged += (_, _) => set(ids[box.SelectedIndex]);
    row.Controls.Add(box);
    frame.Controls.Add(row);
    // The help text is indented by 120, the label width, so it sits under the combo box.
    if (help != null) frame.Controls.Add(Note(help, new Padding(120, 0, 0, 2)));
    return frame;
  }

  /// <summary>
  /// Opens a URI, file or folder with its default handler through the shell. Launch failures of the
  /// two caught kinds are ignored, and the Process handle is disposed straight away.
  /// </summary>
  private static void OpenShell(string target)
  {
    // UseShellExecute is required for URIs such as ms-settings: and for folder paths. Without it,
    // Process.Start treats the target as an executable.
    try { using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
  }

  /// <summary>
  /// The base handler runs first, so FormClosed subscribers, including the one in ShowFor that
  /// clears _open, run before focus returns to the main form.
  /// </summary>
  protected override void OnFormClosed(FormClosedEventArgs e)
  {
    base.OnFormClosed(e);
    // Gives keyboard focus back to the main form once this window is gone.
    _main.RestoreKeyboardFocus();
  }
}
