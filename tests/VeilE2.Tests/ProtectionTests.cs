/*
 * Drives the main window through App, using Get, Call, Key and Post to reach named controls and
 * methods, press keys and post page messages. Results are read back from four places: the state,
 * the cover, scripts pushed to the page (app.Core.ExecutedScripts) and the settings reloaded from
 * disk with Program.LoadSettings. Each test sets the consent answer through
 * UserConsentVerifier.Answer before an action that may prompt. Harness.Until waits for work that
 * finishes after the call returns, such as the consent prompt.
 */
using System.Reflection;
using Windows.Security.Credentials.UI;

namespace VeilE2.Tests;

/// <summary>Privacy and protection in the main window.</summary>
public class ProtectionTests
{
    /// <summary>
    /// Prefix of every script that pushes privacy state into the page. Tests match it together with
    /// a JSON fragment such as "\"peek\":true" or "\"hiddenOn\":false".
    /// </summary>
    private const string Push = "window.__veil && window.__veil.set(";

    [Fact]
    public void The_privacy_menu_sets_blur_presets_and_categories_and_the_page_follows()
    {
        using var app = new App();
        var menu = app.Get<ToolStripMenuItem>("_privacyMenu");
        menu.ShowDropDown();
        ToolStripMenuItem Item(string text) => menu.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        // Maximum selects every category id, and Names then clicks names off. Show everything
        // pushes peek to the page and gives the eye tip toast. The reloaded settings lack names,
        // so the menu's changes are saved.
        Item("Maximum").PerformClick();
        Assert.Equal(BlurCategories.Clean(BlurCategories.Ids), app.Settings.Categories);
        menu.ShowDropDown();
        Item("Names").PerformClick();
        menu.ShowDropDown();
        Item("Show everything").PerformClick();
        Assert.Contains(app.Core.ExecutedScripts, s => s.StartsWith(Push) && s.Contains("\"peek\":true"));
        Assert.Equal(PrivacyState.EyeTipToast, app.Toast);
        Assert.DoesNotContain("names", Program.LoadSettings().Categories);
    }

    [Fact]
    public void The_cover_button_and_ctrl_shift_h_cover_a_click_reveals_and_a_locked_cover_asks_hello()
    {
        using var app = new App();
        app.Get<ToolStripButton>("_coverButton").PerformClick();
        // The cover button covers the content and its text turns to "Reveal content". Ctrl+Shift+H
        // then uncovers, covers again, and Reveal uncovers.
        Assert.Equal((CoverMode.Hidden, "Reveal content"), (app.Cover, app.Get<ToolStripButton>("_coverButton").Text));
        app.Key(Keys.Control | Keys.Shift | Keys.H);
        Assert.Equal(CoverMode.None, app.Cover);
        app.Key(Keys.Control | Keys.Shift | Keys.H);
        app.Call("Reveal");
        Assert.False(app.State.HidesContent);

        // Once locked, Reveal goes through the consent prompt. A Canceled answer leaves the lock
        // in place, and a Verified answer lifts both the lock and the cover.
        app.State.SetLocked(true);
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Canceled;
        app.Call("Reveal");
        // Gives the canceled prompt a turn to complete before the lock is checked.
        Harness.Until(() => true);
        Assert.True(app.State.Locked);
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Verified;
        app.Call("Reveal");
        Harness.Until(() => !app.State.HidesContent);
    }

    [Fact]
    public void The_eye_shows_everything_or_toggles_the_open_chat_moves_and_panics()
    {
        // With the floating eye tip already marked as shown, the eye is visible. A click shows
        // everything, and the eye lights up with the label for blurring again.
        using var app = new App(s => s.FloatingEyeTipShown = true);
        var eye = app.Get<EyeButton>("_eye");
        Assert.True(eye.Visible);
        app.Call("EyeClicked");
        Assert.Equal((true, "Blur everything again"), (eye.Highlighted, eye.AccessibleName));

        // The e2-hide-state message reports a chat on screen. The answered script then reports the
        // chat as hidden, so the next click toggles the open chat instead of showing everything.
        app.Post(new { type = "e2-hide-state", id = 1, list = false, chat = false, screen = true });
        app.Main.Web.Environment.AnswerScript("h.tap?h.tap()", "\"{\\\"list\\\":false,\\\"chat\\\":true}\"");
        app.Call("EyeClicked");
        Harness.Until(() => app.State.ChatHidden);
        Assert.Equal("Show the open chat", eye.AccessibleName);

        // Moving the eye to the left edge and calling EyeMoved saves FloatingEyeX as 0.
        eye.Location = new Point(0, eye.Top);
        app.Call("EyeMoved");
        Assert.Equal(0, Program.LoadSettings().FloatingEyeX);

        // A double click panics: the content is covered and the eye is hidden.
        typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(eye, [EventArgs.Empty]);
        Assert.Equal(CoverMode.Hidden, app.Cover);
        Assert.False(eye.Visible);
    }

    [Fact]
    public void A_right_click_or_a_double_click_on_the_eye_leaves_the_blur()
    {
        using var app = new App();
        var eye = app.Get<EyeButton>("_eye");
        var click = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
        // Waits twice the system double-click time, so that any single click still pending has had
        // time to act.
        void Wait() { var end = DateTime.UtcNow.AddMilliseconds(2 * SystemInformation.DoubleClickTime); Harness.Until(() => DateTime.UtcNow > end); }
        // The right click must not show everything, and a left click followed by a double click
        // counts as the double click. Neither pushes a peek to the page.
        click.Invoke(eye, [new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)]);
        Wait();
        click.Invoke(eye, [left]);
        typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(eye, [EventArgs.Empty]);
        Wait();
        Assert.DoesNotContain(app.Core.ExecutedScripts, s => s.StartsWith(Push) && s.Contains("\"peek\":true"));
        // The double click covered the content, so it is uncovered first. A lone left click then
        // turns Clear on after its delay.
        app.State.SetContentHidden(false);
        click.Invoke(eye, [left]);
        Harness.Until(() => app.State.Clear);
    }

    [Fact]
    public void The_peek_key_held_alone_shows_everything_until_let_go()
    {
        using var app = new App();
        // With Shift held as well, Ctrl does not start a peek. Ctrl alone starts one, and with
        // PeekKey set to "off" Ctrl does nothing.
        app.Key(Keys.ControlKey | Keys.Control | Keys.Shift);
        Assert.False(app.State.Peeking);
        app.Key(Keys.ControlKey | Keys.Control);
        Assert.True(app.State.Peek);
        Harness.Until(() => !app.State.Peeking, 2);   // no key is held down here
        app.Settings.PeekKey = "off";
        app.Key(Keys.ControlKey | Keys.Control);
        Assert.False(app.State.Peeking);
    }

    [Fact]
    public void Idle_and_the_pointer_leaving_cover_and_long_idle_locks()
    {
        using var app = new App(s => { s.ShieldOnMouseExit = true; s.LockEnabled = true; s.LockOnLaunch = false; });
        var input = typeof(MainForm).GetField("_lastInput", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Watch judges idleness from _lastInput: 100 seconds idle covers without locking, while
        // six minutes also locks.
        input.SetValue(app.Main, DateTime.UtcNow.AddSeconds(-100));
        app.Call("Watch");
        Assert.Equal((true, false), (app.State.ContentHidden, app.State.Locked));
        input.SetValue(app.Main, DateTime.UtcNow.AddMinutes(-6));
        app.Call("Watch");
        Assert.True(app.State.Locked);

        app.State.SetLocked(false);
        app.State.SetContentHidden(false);
        input.SetValue(app.Main, DateTime.UtcNow);
        // With fresh input, _pointerInside set and the cursor moved outside the window, Watch
        // covers the content because ShieldOnMouseExit is on.
        typeof(MainForm).GetField("_pointerInside", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(app.Main, true);
        Cursor.Position = new Point(app.Main.Right + 50, app.Main.Bottom + 50);
        app.Call("Watch");
        Assert.True(app.State.ContentHidden);
    }

    [Fact]
    public void App_lock_locks_at_start_and_when_the_session_locks_and_hides_revealed_chats()
    {
        using var app = new App(s => { s.LockEnabled = true; s.LockOnLaunch = true; }, load: false);
        // LockOnLaunch starts the window covered and locked, even with load off. After a verified
        // Reveal, RevealHiddenChats reveals hidden chats under the same Verified answer.
        Assert.Equal((CoverMode.Hidden, true), (app.Cover, App.All(app.Main).OfType<CoverPanel>().Single().Locked));
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Verified;
        app.Call("Reveal");
        Harness.Until(() => !app.State.Locked);
        app.Call("RevealHiddenChats");
        Harness.Until(() => app.State.HiddenChatsRevealed);
        app.Key(Keys.Control | Keys.Oemcomma);
        Assert.NotNull(App.Open<SettingsForm>());
        // A session lock locks again, hides revealed chats and closes the open settings form.
        app.Call("OnSessionSwitch", null!, new Microsoft.Win32.SessionSwitchEventArgs(Microsoft.Win32.SessionSwitchReason.SessionLock));
        Harness.Until(() => app.State.Locked);
        Assert.False(app.State.HiddenChatsRevealed);
        Assert.Null(App.Open<SettingsForm>());
    }

    [Fact]
    public void While_locked_settings_asks_hello_and_the_menus_do_nothing()
    {
        using var app = new App(s => { s.LockEnabled = true; s.LockOnLaunch = true; });
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Canceled;
        // While locked, Ctrl+, asks for consent first and opens nothing when Canceled. The privacy
        // menu, chat menu and pill are disabled, and Key returns false for both shortcuts.
        app.Key(Keys.Control | Keys.Oemcomma);
        Assert.Null(App.Open<SettingsForm>());
        Assert.False(app.Get<ToolStripMenuItem>("_privacyMenu").Enabled || app.Get<ToolStripMenuItem>("_chatMenu").Enabled || app.Get<ToolStripButton>("_pill").Enabled);
        Assert.False(app.Key(Keys.Control | Keys.Alt | Keys.D1) || app.Key(Keys.Control | Keys.Shift | Keys.P));
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Verified;
        app.Key(Keys.Control | Keys.Oemcomma);
        Assert.NotNull(App.Open<SettingsForm>());
    }

    [Fact]
    public void The_panic_key_runs_the_panic_action()
    {
        using var app = new App(s => s.PanicAction = "coverAndHide");
        // The message with id 1, delivered straight to WndProc, runs the coverAndHide panic
        // action: the content is covered and the window is hidden.
        var hotKey = Message.Create(app.Main.Handle, 0x312, (IntPtr)1, IntPtr.Zero);
        typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app.Main, [hotKey]);
        Assert.True(app.State.ContentHidden);
        Assert.False(app.Main.Visible);
        app.Settings.PanicAction = "lock";   // without App Lock, it covers
        app.State.SetContentHidden(false);
        app.Call("Panic");
        Assert.Equal((true, false), (app.State.ContentHidden, app.State.Locked));
    }

    [Fact]
    public void A_hidden_row_click_reveals_hidden_chats_through_hello_when_locked()
    {
        using var app = new App(s => { s.LockEnabled = true; s.LockOnLaunch = false; });
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Canceled;
        // A hidden-row click asks for consent even though the window is not locked at launch,
        // because LockEnabled is on. Canceled keeps hidden chats hidden, while Verified reveals
        // them and pushes hiddenOn false to the page.
        app.Post(new { type = "hidden-row", fingerprint = "ab" });
        Harness.Until(() => true);
        Assert.False(app.State.HiddenChatsRevealed);
        UserConsentVerifier.Answer = () => UserConsentVerificationResult.Verified;
        app.Post(new { type = "hidden-row", fingerprint = "ab" });
        Harness.Until(() => app.State.HiddenChatsRevealed);
        Assert.Contains(app.Core.ExecutedScripts, s => s.StartsWith(Push) && s.Contains("\"hiddenOn\":false"));
    }
}
