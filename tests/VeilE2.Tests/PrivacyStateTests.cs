/*
 * Tests PrivacyState on its own, built from default VeilSettings with no window attached. The
 * state covers the cover choice made from load, lock and manual cover, the eye and peek rules,
 * blur presets and categories, and the unread title and badge. Each test changes the state only
 * through its Set, Toggle, Apply and Tap calls and then reads the derived properties back, so the
 * order of the calls is the scenario under test.
 */
namespace VeilE2.Tests;

public class PrivacyStateTests
{
    [Fact]
    public void Cover_and_lock_win_over_loading_and_hide_the_eye()
    {
        var state = new PrivacyState(new VeilSettings());
        // Counts Changed events. The six expected at the end are SetLoad(Ready), the two CoverNow
        // calls, both SetLocked calls and the first Offline load. The repeated SetLoad(Offline,
        // "gone") changes nothing, so it adds no event.
        var raised = 0;
        state.Changed += (_, _) => raised++;
        // A fresh state sits under the Loading cover until SetLoad(Ready) is called.
        Assert.Equal(Cover.Loading, state.Cover);
        state.SetLoad(LoadState.Ready);
        Assert.Equal(Cover.None, state.Cover);
        Assert.True(state.EyeVisible);
        state.CoverNow();
        Assert.Equal((Cover.Hidden, "Reveal content", "Reveal content"), (state.Cover, state.CoverItemText, state.CoverButtonText));
        Assert.False(state.EyeVisible);
        // CoverNow toggles, so this second call takes the manual cover off again. The Hidden cover
        // seen after SetLocked(true) therefore comes from the lock.
        state.CoverNow();
        state.SetLocked(true);
        Assert.Equal((Cover.Hidden, "Unlock…", "Unlock"), (state.Cover, state.CoverItemText, state.CoverButtonText));
        // Going Offline while locked keeps the Hidden cover. The Offline cover and its message
        // only show once the lock is lifted.
        state.SetLoad(LoadState.Offline, "gone");
        Assert.Equal(Cover.Hidden, state.Cover);
        state.SetLocked(false);
        Assert.Equal((Cover.Offline, "gone"), (state.Cover, state.LoadMessage));
        state.SetLoad(LoadState.Offline, "gone");
        Assert.Equal(6, raised);
    }

    [Fact]
    public void Locking_ends_a_peek_and_hides_revealed_chats_and_a_cover_ends_show_everything()
    {
        var state = new PrivacyState(new VeilSettings());
        state.SetLoad(LoadState.Ready);
        state.SetPeeking(true);
        state.SetHiddenChatsRevealed(true);
        Assert.True(state.Peek);
        // Locking clears both peeking and revealed hidden chats, and a peek asked for while locked
        // is refused.
        state.SetLocked(true);
        Assert.False(state.Peeking || state.HiddenChatsRevealed);
        state.SetPeeking(true);
        Assert.False(state.Peeking);
        state.SetLocked(false);

        // The first switch to show-everything returns the eye tip toast. CoverNow turns Clear off
        // again, and later switches return null because the tip is given only once.
        Assert.Equal(PrivacyState.EyeTipToast, state.ToggleClear());
        Assert.Equal(("Showing all", "Blur everything again"), (state.PillText, state.ClearItemText));
        state.CoverNow();
        Assert.False(state.Clear);
        state.CoverNow();
        Assert.Null(state.ToggleClear());   // on again
        Assert.Null(state.ToggleClear());   // the tip is told once
    }

    [Fact]
    public void The_eye_toggles_blur_and_presets_and_categories_follow()
    {
        var s = new VeilSettings();
        var state = new PrivacyState(s);
        Assert.Equal("Strict", state.PillText);
        // With the blur switched off, the pill reads "Blur off" and the clear item is disabled.
        // ToggleClear then turns the blur back on in the settings and returns BlurIsOnToast
        // instead of the eye tip.
        state.TogglePrivacy();
        Assert.Equal(("Blur off", false), (state.PillText, state.ClearItemEnabled));
        Assert.Equal(PrivacyState.BlurIsOnToast, state.ToggleClear());
        Assert.True(s.PrivacyEnabled);

        state.ApplyPreset("off");
        state.TapCategory("typing");   // from Off, a tap turns the blur on with that category alone
        Assert.True(s.PrivacyEnabled && state.IsBlurring("typing") && !state.IsBlurring("names"));
        // Taps toggle one category each: from Off, typing gives [typing], then media gives
        // [typing, media], and typing again leaves [media]. A set that matches no preset reads as
        // Custom.
        state.TapCategory("media");
        state.TapCategory("typing");
        Assert.Equal(["media"], s.Categories);
        Assert.Equal(("Custom", "Your own choice of what is blurred"), (state.PillText, state.Summary));
        state.ApplyPreset("balanced");
        Assert.Equal(PrivacyState.BlurSummary, state.Summary);
        state.SetBlurSwitch(false);
        Assert.False(state.IsBlurring("names"));
    }

    [Fact]
    public void Unread_count_reaches_the_title_and_badge_and_the_eye_follows_the_open_chat()
    {
        var s = new VeilSettings();
        var state = new PrivacyState(s);
        // 120 unread shows in full in the title but as "99+" on the badge. A count of -1 gives a
        // dot, and with TaskbarBadge off there is no badge at all.
        Assert.False(state.SetUnread(120));
        Assert.Equal(("Veil E2 — 120 unread", "99+"), (state.WindowTitle("Veil E2"), state.BadgeText));
        Assert.True(state.SetUnread(0));
        Assert.Equal(("Veil E2", null), (state.WindowTitle("Veil E2"), state.BadgeText));
        state.SetUnread(-1);
        Assert.Equal("•", state.BadgeText);
        s.TaskbarBadge = false;
        Assert.Null(state.BadgeText);

        state.SetLoad(LoadState.Ready);
        // The label is "Show the open chat" only when e2 is true, a chat is on screen and the E2
        // chat hide is on. Otherwise it is "Show everything".
        Assert.Equal((false, "Show everything"), state.EyeLook(e2: true));
        state.SetChatOnScreen(true);
        state.SetE2Hide(list: false, chat: true);
        Assert.Equal((false, "Show the open chat"), state.EyeLook(e2: true));
        Assert.Equal((false, "Show everything"), state.EyeLook(e2: false));
        s.FloatingEye = false;
        Assert.False(state.EyeVisible);
        state.SetRailEyeShown(false);           // with the rail eye tucked away, the floating one is the way back
        Assert.True(state.EyeVisible);
    }
}
