/*
 * Drives the real main window end to end: App rebuilds start-up from the settings file, the
 * language and MainForm, and reaches private members by reflection. Tests send keys through
 * ProcessCmdKey, messages through the web view as if from WhatsApp Web, and dialog answers through
 * the harness. They then check the form, the settings object and the settings file written back.
 * Each test disposes its App because it shares state with the others: the settings file, the
 * static language, the open forms and the consent answer.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Windows.Security.Credentials.UI;

namespace VeilE2.Tests;

/// <summary>The main window as Program joins it: the settings file, the language, MainForm shown, the page loaded.</summary>
internal sealed class App : IDisposable
{
    /// <summary>
    /// This is the same object handed to MainForm, so changing it in a test changes what the window
    /// does next.
    /// </summary>
    public readonly VeilSettings Settings;
    public readonly MainForm Main;

    /// <summary>
    /// before runs after loading but ahead of the language and the form; with load false the
    /// constructor returns before the page is ready, and with fresh false the previous App's
    /// settings file is kept.
    /// </summary>
    public App(Action<VeilSettings>? before = null, bool load = true, bool fresh = true)
    {
        var file = Path.Combine(Harness.Root, "data", "VeilE2", "settings.json");   // in the test run's data folder
        // Without the file, LoadSettings starts from defaults.
        if (fresh && File.Exists(file)) File.Delete(file);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Resources are read from the manifest resources of the assembly that defines Resources.
        Resources.Open = name => typeof(Resources).Assembly.GetManifestResourceStream(name);
        Settings = Program.LoadSettings();
        Settings.LockDefaultApplied = true;
        before?.Invoke(Settings);
        L.Language = Settings.Language;
        Main = new MainForm(Settings);
        Main.Show();
        if (load) Harness.Until(() => Main.State.Load == LoadState.Ready);
    }

    public CoreWebView2 Core => Main.Web.View.CoreWebView2;
    public PrivacyState State => Main.State;
    /// <summary>
    /// Get reads a private instance field by name; a wrong name throws on the null result.
    /// </summary>
    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Main);
    /// <summary>
    /// Call finds a method by name, public or not, and invokes it; an overloaded name makes
    /// GetMethod throw.
    /// </summary>
    public object Call(string method, params object[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(Main, args);
    /// <summary>
    /// Only items directly under each top menu are searched, by exact text; First throws when none
    /// matches.
    /// </summary>
    public ToolStripMenuItem Menu(string text) =>
        Main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text == text);
    /// <summary>
    /// The answer is registered ahead of the action that opens the dialog, and it clicks the first
    /// button whose text matches.
    /// </summary>
    public static void Press(string button) => Harness.AnswerDialog(answer: d => All(d).OfType<Button>().First(b => b.Text == button).PerformClick());
    /// <summary>
    /// Key passes an empty Message with the keys and returns whether ProcessCmdKey handled them.
    /// </summary>
    public bool Key(Keys keys) => (bool)Call("ProcessCmdKey", new Message(), keys);
    public void Post(object message) => Core.DeliverWebMessage(Harness.WhatsApp, JsonSerializer.Serialize(message));
    /// <summary>
    /// The visible labels of the one toast bar, joined by spaces, or empty while the bar is hidden;
    /// Single throws if there isn't exactly one bar.
    /// </summary>
    public string Toast => All(Main).OfType<ToastBar>().Single() is { Visible: true } t ? string.Join(" ", All(t).OfType<Label>().Where(l => l.Visible).Select(l => l.Text)) : "";
    public CoverMode Cover => All(Main).OfType<CoverPanel>().Single().Mode;
    /// <summary>
    /// Depth first, with each control ahead of its own descendants.
    /// </summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(k => All(k).Prepend(k));
    public static Form? Open<TForm>() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is TForm && f.Visible);

    public void Dispose()
    {
        // Other forms are disposed first, then the main window is quit and disposed, and the
        // consent answer is cleared so the next test doesn't inherit it.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Main).ToList()) f.Dispose();
        Main.Quit();
        Main.Dispose();
        UserConsentVerifier.Answer = null;
    }
}

public class MainFormTests
{
    [Fact]
    public void Start_opens_where_the_placement_says_with_the_loading_cover_then_the_page()
    {
        Rectangle closedAt;
        using (var app = new App(load: false))
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            // With load false, the bounds are checked before the page is ready, against the
            // default placement on the primary work area at scale 1.
            Assert.Equal(WindowPlacement.Default(new Box(area.X, area.Y, area.Width, area.Height), 1), new Box(app.Main.Left, app.Main.Top, app.Main.Width, app.Main.Height));
            Assert.Equal(CoverMode.Loading, app.Cover);
            Harness.Until(() => app.Cover == CoverMode.None);
            app.Main.Bounds = closedAt = new Rectangle(20, 30, 900, 700);
        }
        // The second App keeps the file, so the bounds set before disposal must have been saved on
        // the way out.
        using (var app = new App(fresh: false))
            Assert.Equal(closedAt, app.Main.Bounds);
    }

    [Fact]
    public void The_cover_buttons_load_again_fetch_the_runtime_and_restart()
    {
        using var app = new App();
        // The primary action is the first button three containers deep in the cover panel; what it
        // does follows the load state.
        var primary = App.All(app.Main).OfType<CoverPanel>().Single().Controls[0].Controls[0].Controls.OfType<Button>().First();
        app.State.SetLoad(LoadState.Offline, "No network");
        Assert.Equal(CoverMode.Offline, app.Cover);
        primary.PerformClick();
        Harness.Until(() => app.State.Load == LoadState.Ready);
        app.State.SetLoad(LoadState.RuntimeMissing);
        primary.PerformClick();
        // With the runtime missing, the button opens the download URL instead of reloading.
        Harness.Until(() => Harness.Opened().Contains(VeilProduct.WebView2RuntimeUrl));
        var before = app.Main.Web;
        app.State.SetLoad(LoadState.StartFailed, "broken");
        primary.PerformClick();
        Harness.Until(() => app.State.Load == LoadState.Ready);
        // After a start failure it builds a new web host, so Main.Web is a different object.
        Assert.NotSame(before, app.Main.Web);
    }

    [Fact]
    public void Shortcuts_from_the_window_and_the_page_zoom_reload_open_settings_and_go_full_screen()
    {
        using var app = new App();
        Assert.True(app.Key(Keys.Control | Keys.Oemplus));
        // One zoom step changes the setting and the browser's zoom together and is written to the
        // file at once.
        Assert.Equal((1.1, 1.1), (app.Settings.Zoom, app.Main.Web.View.ZoomFactor));
        Assert.Equal(1.1, Program.LoadSettings().Zoom);
        app.Key(Keys.Control | Keys.D0);
        Assert.Equal(1.0, app.Main.Web.View.ZoomFactor);
        // The page's own key presses reach the same shortcuts.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(app.Main.Web.View, [new KeyEventArgs(Keys.F11)]);
        // F11 from the web view makes the window borderless, and F11 from the form restores the
        // frame.
        Assert.Equal(FormBorderStyle.None, app.Main.FormBorderStyle);
        app.Key(Keys.F11);
        Assert.Equal(FormBorderStyle.Sizable, app.Main.FormBorderStyle);
        // A second press doesn't open a second settings window.
        app.Key(Keys.Control | Keys.Oemcomma);
        app.Key(Keys.Control | Keys.Oemcomma);
        Assert.Single(Application.OpenForms.OfType<SettingsForm>());
        // A combination that no shortcut uses returns false.
        Assert.False(app.Key(Keys.Control | Keys.Alt | Keys.P));
    }

    [Fact]
    public void The_settings_window_changes_the_setting_and_the_window()
    {
        using var app = new App();
        app.Key(Keys.Control | Keys.Oemcomma);
        var settings = App.Open<SettingsForm>()!;
        // The zoom track bar is picked out by its minimum of 14; 24 gives zoom 1.2 in both the
        // setting and the browser.
        App.All(settings).OfType<TrackBar>().Single(t => t.Minimum == 14).Value = 24;
        Assert.Equal((1.2, 1.2), (app.Settings.Zoom, app.Main.Web.View.ZoomFactor));
        App.All(settings).OfType<CheckBox>().Single(c => c.Text == "Show Veil E2 in the notification area").Checked = false;
        Assert.False(app.Get<NotifyIcon>("_tray").Visible);
        Assert.False(Program.LoadSettings().TrayIcon);
        App.All(settings).OfType<CheckBox>().Single(c => c.Text.StartsWith("Show unread")).Checked = false;
        app.Post(new { type = "badge", count = 4 });
        // With unread display off, the badge message sets nothing.
        Assert.Null(app.Get<string>("_badgeShown"));
    }

    [Fact]
    public void Settings_presets_and_categories_show_the_blur_as_it_is()
    {
        using var app = new App();
        SettingsForm.ShowFor(app.Main, app.Settings, "Privacy");
        CheckBox Box(string text) => App.All(App.Open<SettingsForm>()!).OfType<CheckBox>().Single(c => c.Text == text);
        Box("Privacy Blur").Checked = false;   // the switch, as Off, shows every box unticked
        Box("Names").Checked = false;
        Box("Privacy Blur").Checked = true;
        // Switching back on brings back the stored categories, which match the strict preset with
        // Names ticked, so unticking Names while Off changed nothing.
        Assert.Equal((Presets.Strict, true), (Presets.Active(app.Settings.PrivacyEnabled, app.Settings.Categories), Box("Names").Checked));
        App.All(App.Open<SettingsForm>()!).OfType<Button>().Single(b => b.Text == "Off").PerformClick();
        Assert.False(Box("Privacy Blur").Checked);
        Box("Typing").Checked = true;   // every box showed unticked: only this one is blurred
        Assert.Equal(("typing", true), (string.Join(",", app.Settings.Categories), Box("Privacy Blur").Checked));
    }

    [Fact]
    public void Closing_follows_close_behavior_and_quit_always_quits()
    {
        using var app = new App();
        // With the default settings, closing hides the window instead of disposing it and records
        // that the tip was shown.
        app.Main.Close();
        Assert.False(app.Main.Visible || app.Main.IsDisposed);
        Assert.True(app.Settings.KeepRunningTipShown);
        app.Call("BringForward");
        app.Settings.TrayIcon = false;
        app.Main.Close();   // minimized (which Xvfb, with no window manager, can't show)
        Assert.True(app.Main.Visible);
        app.Settings.KeepRunning = false;
        // With KeepRunning off, the close really ends the form.
        app.Main.Close();
        Assert.True(app.Main.IsDisposed);
    }

    [Fact]
    public void Unread_reaches_the_title_badge_and_tray_and_the_title_is_the_fallback()
    {
        using var app = new App();
        app.Core.SetDocumentTitle("(2) WhatsApp");
        // The count is first read from the number in brackets in the page title.
        Harness.Until(() => app.Main.Text == "Veil E2 — 2 unread");
        app.Post(new { type = "badge", count = 7 });
        Assert.Equal(("Veil E2 — 7 unread", "7"), (app.Get<NotifyIcon>("_tray").Text, app.Get<string>("_badgeShown")));
        app.Core.SetDocumentTitle("(1) WhatsApp");   // the page's own count wins once it has spoken
        // DoEvents lets the title change run; the title stays at 7 because the badge count now
        // overrides the title.
        Application.DoEvents();
        Assert.Equal("Veil E2 — 7 unread", app.Main.Text);
    }

    [Fact]
    public void Downloads_and_document_pdfs_are_told_in_toasts()
    {
        using var app = new App();
        app.Core.DeliverDownload("notes.txt", "text/plain", [1, 2]);
        Harness.Until(() => app.Toast.StartsWith("Saved to Veil E2 Show in folder"));
        app.Post(new { type = "pdf-ask" });
        Assert.Equal("Opening the document…", app.Toast);
        // The saved PDF keeps its quoted name, is opened from disk, and the in-page viewer is
        // closed by script.
        app.Core.DeliverDownload("say \"hi\".pdf", "application/pdf", [1]);
        Harness.Until(() => app.Core.ExecutedScripts.Contains("window.__veilDesk && window.__veilDesk.closeDocViewer()"));
        Harness.Until(() => Harness.Opened().Split('\n').Any(p => p.EndsWith("say \"hi\".pdf") && File.Exists(p)));
        app.Post(new { type = "pdf-fail" });
        // pdf-fail replaces the waiting toast with the failure message.
        Assert.Equal("The document couldn't be opened", app.Toast);
    }

    [Fact]
    public void Menus_show_the_licence_screen_help_and_about()
    {
        using var app = new App();
        app.Post(new { type = "e2-licence-state", id = 1, mode = "trial", days = 2 });
        // The licence state message puts the mode and the days left in the menu text.
        Assert.Equal("Licence… (trial, 2 days left)", app.Get<ToolStripMenuItem>("_licenceItem").Text);
        // The environment is given the licence script's result before the item is clicked.
        app.Main.Web.Environment.AnswerScript("SOLTEBEXLicence.show) ?", "\"shown\"");
        app.Get<ToolStripMenuItem>("_licenceItem").PerformClick();
        Harness.Until(() => app.Core.ExecutedScripts.Any(s => s.Contains("SOLTEBEXLicence.show")));
        app.Menu("WhatsApp help").PerformClick();
        Harness.Until(() => Harness.Opened().Contains(VeilProduct.WhatsAppHelpUrl));
        SettingsForm.ShowFor(app.Main, app.Settings, "Support");
        App.All(App.Open<SettingsForm>()!).OfType<Button>().Single(b => b.Text == "Contact support").PerformClick();
        Harness.Until(() => Harness.Opened().Contains("mailto:support@valnovik.com"));
        string about = null;
        // The message box's text is read from its private field by reflection and the box is
        // closed, so the menu click returns.
        Harness.AnswerDialog(answer: d => { about = d.Text + ": " + d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(d); d.Close(); });
        app.Menu("About Veil E2").PerformClick();
        Assert.Equal("About Veil E2: " + VeilProduct.AboutText + "\n\nVersion 2.0.50", about);
    }

    [Fact]
    public void Copy_diagnostics_copies_the_version_and_state_and_nothing_of_the_chats()
    {
        using var app = new App();
        // A sender name is posted first, so the last assert shows the copied text leaves it out.
        app.Post(new { type = "notify", id = "n1", sender = "Ann", text = "Lunch?", hidden = false });
        app.Menu("Copy Diagnostics").PerformClick();
        Harness.Until(() => app.Toast == "Diagnostics copied");
        var text = Clipboard.GetText();
        Assert.StartsWith("Veil E2 2.0.50", text);
        Assert.Contains("State Ready", text);
        Assert.DoesNotContain("Ann", text);
    }

    [Fact]
    public void Erase_local_data_asks_first_then_erases_and_says_so()
    {
        using var app = new App();
        var cookies = app.Core.CookieManager;
        cookies.AddOrUpdateCookie(cookies.CreateCookie("wa", "session", "web.whatsapp.com", "/"));
        // The No answer is registered before the menu opens the confirmation, and the cookie
        // survives.
        App.Press("No");
        app.Menu("Erase local data…").PerformClick();
        Assert.Contains(cookies.Cookies, c => c.Name == "wa");
        App.Press("Yes");
        app.Menu("Erase local data…").PerformClick();
        Harness.Until(() => app.Toast == "Local data erased");
        Assert.DoesNotContain(cookies.Cookies, c => c.Name == "wa");
    }

    [Fact]
    public void Choosing_arabic_in_settings_turns_the_windows_right_to_left_and_english_turns_them_back()
    {
        using var app = new App();
        Form Settings() => App.Open<SettingsForm>()!;
        string Tab() => App.All(Settings()).OfType<TabControl>().Single().SelectedTab.Text;
        void Choose(string language) => App.All(Settings()).OfType<ComboBox>().Single(b => b.Items.Contains("English")).SelectedItem = language;
        // The language is static, so finally puts English back even when an assert fails.
        try
        {
            app.Key(Keys.Control | Keys.Oemcomma);
            SettingsForm.ShowFor(app.Main, app.Settings, "General");
            // Choosing Arabic turns the settings window and the main window right to left and
            // translates their text in place.
            Choose("العربية");
            Assert.Equal((RightToLeft.Yes, "إعدادات Veil E2", "عام"), (Settings().RightToLeft, Settings().Text, Tab()));
            Assert.Equal((RightToLeft.Yes, "الخصوصية"), (app.Main.RightToLeft, app.Main.MainMenuStrip.Items[0].Text));
            app.State.CoverNow();
            Assert.Contains("المحتوى مخفي", App.All(app.Main).OfType<CoverPanel>().Single().Controls.Cast<Control>().SelectMany(App.All).Select(c => c.Text));
            // A tab chosen after the switch shows the Arabic name too.
            SettingsForm.ShowFor(app.Main, app.Settings, "Protection");
            Assert.Equal("الحماية", Tab());
            Choose("English");
            Assert.Equal((RightToLeft.No, "Protection", RightToLeft.No, "Privacy"), (Settings().RightToLeft, Tab(), app.Main.RightToLeft, app.Main.MainMenuStrip.Items[0].Text));
            // Translating to Arabic and back to English restores the original item text.
            var box = new ComboBox { Items = { "Picture" } };
            L.Language = "ar";
            L.Translate(box);
            L.Language = "en";
            L.Translate(box);
            Assert.Equal("Picture", box.Items[0]);
        }
        finally { L.Language = "en"; }
    }
}
