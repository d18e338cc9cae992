/*
 * Drives the main window through App and checks what each user action leaves behind: the tray
 * balloon, the scripts run in the page, the toast text, and the settings as read back from disk
 * with Program.LoadSettings. Several tests set up an answer for a page script or a modal dialog
 * first and only then trigger the action, because the action waits on that answer.
 */
namespace VeilE2.Tests;

/// <summary>Notifications, the chat tools and the accounts in the main window.</summary>
public class ChatTests
{
    /// <summary>
    /// This is the script the window runs to learn which chat is open. The tests answer it with a
    /// JSON string that itself holds JSON, carrying the chat's fingerprint and, where needed, its
    /// phone.
    /// </summary>
    private const string CurrentChat = "JSON.stringify(window.__veil.currentChat())";

    /// <summary>
    /// Returns the first control of type T anywhere in the form's tree that passes the filter, or
    /// the first of any kind when no filter is given. First throws when nothing matches, so a
    /// changed dialog fails the test here.
    /// </summary>
    private static T Find<T>(Form f, Func<T, bool>? which = null) where T : Control => App.All(f).OfType<T>().First(which ?? (_ => true));

    [Fact]
    public void Notifications_itemise_only_as_allowed_and_a_click_opens_the_chat_unless_paused()
    {
        using var app = new App(s => s.NotificationContent = "full");
        var tray = app.Get<NotifyIcon>("_tray");
        app.Main.Hide();
        // With content set to "full", a message not marked hidden shows its sender as the balloon
        // title and its text as the balloon text.
        app.Post(new { type = "notify", id = "n1", sender = "Ann", text = "Lunch?", hidden = false });
        Assert.Equal(("Ann", "Lunch?"), (tray.BalloonTipTitle, tray.BalloonTipText));
        // A message marked hidden falls back to the generic title and text, even though the
        // content setting is "full".
        app.Post(new { type = "notify", id = "n2", sender = "Bob", text = "secret", hidden = true });
        Assert.Equal(("WhatsApp", "New message"), (tray.BalloonTipTitle, tray.BalloonTipText));
        // NotifyIcon gives no public way to raise a balloon click, so its non-public handler is
        // called by reflection. The click acts on the last notification shown, n2.
        typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(tray, [EventArgs.Empty]);
        Assert.True(app.Main.Visible);
        Assert.Contains(PrivacyScripts.ClickNotification("n2"), app.Core.ExecutedScripts);

        app.Main.Hide();
        app.Settings.NotificationsPausedUntil = DateTime.Now.AddHours(1);   // Do Not Disturb
        app.Post(new { type = "notify", id = "n3", sender = "Cy", text = "hi", hidden = false });
        // While notifications are paused, the third message leaves the balloon as n2 set it, so
        // its sender never appears.
        Assert.Equal("WhatsApp", tray.BalloonTipTitle);
    }

    [Fact]
    public void Quick_replies_are_typed_into_the_open_chat_or_say_a_chat_is_needed()
    {
        using var app = new App();
        // The shortcut counts as handled even with no chat open. The page has no answer yet for
        // the insert script, so the window reports that a chat is needed.
        Assert.True(app.Key(Keys.Control | Keys.Alt | Keys.D2));
        Harness.Until(() => app.Toast == "Open a chat first");
        // From here on, the insert script answers true, as it does when a chat is open.
        app.Main.Web.Environment.AnswerScript("__veil.insertText(", "true");
        Assert.False(app.Key(Keys.Control | Keys.Alt | Keys.D9));   // only three replies
        app.Get<ToolStripMenuItem>("_chatMenu").ShowDropDown();
        // The chat menu's first entry is the quick-replies submenu, and its first item types the
        // first reply.
        var replies = (ToolStripMenuItem)app.Get<ToolStripMenuItem>("_chatMenu").DropDownItems[0];
        replies.DropDownItems[0].PerformClick();
        Harness.Until(() => app.Core.ExecutedScripts.Contains(PrivacyScripts.InsertText("On my way!")));
    }

    [Fact]
    public void Hide_this_chat_keeps_the_open_chats_fingerprint_from_the_menu_and_the_page()
    {
        using var app = new App();
        app.Main.Web.Environment.AnswerScript(CurrentChat, "\"{\\\"fingerprint\\\":\\\"f1\\\"}\"");
        app.Post(new { type = "hide-chat" });
        // Hiding through a page message stores the fingerprint and pushes the new hidden list back
        // into the page.
        Harness.Until(() => app.Settings.HiddenChatHashes.Contains("f1"));
        Harness.Until(() => app.Core.ExecutedScripts.Any(s => s.Contains("\"hidden\":[\"f1\"]")));
        // Hiding again through the menu still reports success, but the saved list keeps a single
        // entry, so a repeated fingerprint is not added twice.
        app.Call("HideThisChat");
        Harness.Until(() => app.Toast.StartsWith("Chat hidden"));
        Assert.Equal(["f1"], Program.LoadSettings().HiddenChatHashes);
    }

    [Fact]
    public void A_scheduled_message_is_saved_then_opened_in_its_chat_when_due_and_can_be_removed()
    {
        using var app = new App();
        app.Main.Web.Environment.AnswerScript(CurrentChat, "\"{\\\"fingerprint\\\":\\\"f\\\",\\\"phone\\\":\\\"447700900123\\\"}\"");
        Harness.AnswerDialog(answer: d =>
        {
            // A time a minute in the past makes the message due at once, so the next Watch call
            // acts on it.
            Find<DateTimePicker>(d).Value = DateTime.Now.AddMinutes(-1);
            Find<TextBox>(d, t => t.Multiline).Text = "Happy birthday";
            Find<Button>(d, b => b.Text == "Schedule").PerformClick();
        });
        app.Call("Schedule");
        Harness.Until(() => app.Settings.ScheduledMessages.Count == 1);
        Assert.Equal(("447700900123", "main"), (app.Settings.ScheduledMessages[0].Phone, app.Settings.ScheduledMessages[0].Account));
        // Watch navigates to the due message's chat with its text filled in, and the message is
        // saved as notified.
        app.Call("Watch");
        Harness.Until(() => app.Core.Source == Phone.ChatUrl("447700900123", "Happy birthday"));
        Assert.True(Program.LoadSettings().ScheduledMessages[0].Notified);

        app.Settings.ScheduledMessages.Add(new ScheduledMessage { Phone = "1234567", FireAt = DateTime.Now.AddDays(1), Account = "main" });
        // Selects the first scheduled message and presses the dialog's first button; the count
        // then drops from two to one.
        Harness.AnswerDialog(answer: d => { Find<ListBox>(d).SelectedIndex = 0; Find<Button>(d).PerformClick(); d.Close(); });
        app.Call("ShowScheduled");
        Assert.Single(app.Settings.ScheduledMessages);
    }

    [Fact]
    public void Tools_in_the_page_run_the_menu_commands()
    {
        using var app = new App();
        app.Post(new { type = "tool", tool = "settings" });
        Assert.NotNull(App.Open<SettingsForm>());
        app.Post(new { type = "tool", tool = "cover" });
        Assert.Equal(CoverMode.Hidden, app.Cover);
    }

    [Fact]
    public void Adding_a_number_switches_to_its_own_profile_and_back()
    {
        using var app = new App();
        // The typed name "Work phone" becomes the id "work-phone", and its profile name is that id
        // prefixed with "number-". The main account uses the Default profile.
        Harness.AnswerDialog(answer: d => { Find<TextBox>(d).Text = "Work phone"; Find<Button>(d, b => b.Text == "OK").PerformClick(); });
        app.Call("AddAccount");
        Assert.Equal("work-phone", app.Settings.ActiveAccount);
        Harness.Until(() => app.State.Load == LoadState.Ready && app.Core?.Profile.ProfileName == "number-work-phone");
        app.Call("SwitchAccount", "main");
        Harness.Until(() => app.Core?.Profile.ProfileName == "Default");
        Assert.Equal(["main", "work-phone"], Program.LoadSettings().Accounts.Select(a => a.Id));
    }
}
