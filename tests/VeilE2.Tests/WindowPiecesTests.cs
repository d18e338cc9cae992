/*
 * Shows the window pieces on real forms and checks their texts, events, keys, theme and layout,
 * alongside BrandFont, SingleInstance and Keyboard. Shown hosts a control on a 640 by 480 form and
 * waits until the form is visible. Visible lists the texts of the visible labels and buttons, so a
 * whole screen can be compared as one array. Protected calls a non-public Control handler such as
 * OnClick or OnKeyDown through reflection. Started and Elsewhere run work on another thread for
 * the single-instance test.
 */
using System.Reflection;
using Microsoft.Win32;
using Valnovik.Common;

namespace VeilE2.Tests;

/// <summary>The window pieces, shown on a real form under Xvfb.</summary>
public class WindowPiecesTests
{
    private static Form Shown(Control c)
    {
        Form form = new() { ClientSize = new Size(640, 480), ShowInTaskbar = false };
        form.Controls.Add(c);
        form.Show();
        Harness.Until(() => form.Visible);
        return form;
    }

    /// <summary>
    /// Texts come in the order App.All yields the controls, so the expected arrays depend on that
    /// order.
    /// </summary>
    private static string[] Visible(Control c) =>
        App.All(c).Where(x => x.Visible && x is Label or Button && x.Text.Length > 0).Select(x => x.Text).ToArray();

    private static void Protected(Control c, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [e]);

    // Another start is another thread here: the mutex is the same, but a thread that holds it may take it again
    // (and a waited-on Task may run inline on the waiting thread).
    private static Thread Started(Action a)
    {
        Thread t = new(() => a());
        t.Start();
        return t;
    }

    /// <summary>
    /// Runs f on a new thread, waits for it to finish and returns its result.
    /// </summary>
    private static T Elsewhere<T>(Func<T> f)
    {
        T result = default!;
        Started(() => result = f()).Join();
        return result;
    }

    [Fact]
    public void Cover_shows_each_mode_with_its_texts_and_buttons()
    {
        using CoverPanel cover = new() { Dock = DockStyle.Fill };
        using Form form = Shown(cover);

        // Hidden shows its title and the reveal hint. With Locked set, it shows the unlock texts
        // instead.
        cover.Show(CoverMode.Hidden);
        Assert.Equal(["Content hidden", "Click anywhere or press Ctrl+Shift+H to reveal"], Visible(cover));
        cover.Locked = true;
        cover.Show(CoverMode.Hidden);
        Assert.Equal(["Veil E2 is locked", "Click anywhere to unlock with Windows Hello"], Visible(cover));

        cover.Show(CoverMode.Loading);
        Assert.Equal(["Connecting to WhatsApp…"], Visible(cover));
        ((System.Windows.Forms.Timer)typeof(CoverPanel).GetField("_slowTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(cover)!).Interval = 50;
        Harness.Until(() => Visible(cover).Length > 1);
        Assert.Equal(["Connecting to WhatsApp…", "Taking longer than usual.", "Reload", "Start fresh (sign in again)…"], Visible(cover));

        cover.Show(CoverMode.Offline, "No internet");
        Assert.Equal(["Can't reach WhatsApp", "No internet", "Veil E2 will reconnect automatically when you're back online.", "Try again"], Visible(cover));
        cover.Show(CoverMode.RuntimeMissing);
        // Skip(3) leaves only the last two texts, the runtime link button and Try again.
        Assert.Equal(["Get the WebView2 Runtime", "Try again"], Visible(cover).Skip(3));
        cover.Show(CoverMode.StartFailed, "Boom");
        Assert.Equal(["Veil E2 couldn't show WhatsApp Web", "Boom", "Try again"], Visible(cover));
        // Minimized keeps the panel visible but shows no text, while None hides the panel.
        cover.Show(CoverMode.Minimized);
        Assert.True(cover.Visible);
        Assert.Empty(Visible(cover));
        cover.Show(CoverMode.None);
        Assert.False(cover.Visible);
    }

    [Fact]
    public void Cover_follows_the_theme()
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        using CoverPanel cover = new() { Dock = DockStyle.Fill };
        using Form form = Shown(cover);
        cover.Show(CoverMode.Hidden);
        Color light = cover.BackColor;
        int changed = 0;
        EventHandler count = (_, _) => changed++;
        ValnovikTheme.Changed += count;
        object? was = Registry.GetValue(@"HKEY_CURRENT_USER\" + key, "AppsUseLightTheme", null);
        try
        {
            // Sets AppsUseLightTheme to 0 under the current user's Personalize key and refreshes.
            // The cover moves to Look.Surface and Changed fires once.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("AppsUseLightTheme", 0);
            ValnovikTheme.Refresh();  // what Windows' UserPreferenceChanged runs
            Harness.Until(() => cover.BackColor != light);
            Assert.True(ValnovikTheme.IsDark);
            Assert.Equal(1, changed);
            Assert.Equal(Look.Surface, cover.BackColor);
            Assert.NotEqual(light, cover.BackColor);
        }
        finally
        {
            // Restores the old value, or deletes it if there was none, and refreshes so that later
            // tests see the original theme.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
                if (was is null) k.DeleteValue("AppsUseLightTheme", false); else k.SetValue("AppsUseLightTheme", was);
            ValnovikTheme.Refresh();
            ValnovikTheme.Changed -= count;
        }
        Harness.Until(() => cover.BackColor == light);
        Assert.Equal(light, cover.BackColor);
    }

    [Fact]
    public void Cover_swallows_keys_while_hidden()
    {
        using CoverPanel cover = new() { Dock = DockStyle.Fill };
        using Form form = Shown(cover);
        // Press runs OnKeyDown and returns the args, so SuppressKeyPress can be read.
        KeyEventArgs Press(Keys k) { KeyEventArgs e = new(k); Protected(cover, "OnKeyDown", e); return e; }

        cover.Show(CoverMode.Hidden);
        // While Hidden, plain and Ctrl keys are swallowed but Ctrl+Shift+H passes through. Under
        // Offline, keys pass.
        Assert.True(Press(Keys.A).SuppressKeyPress);
        Assert.True(Press(Keys.Control | Keys.A).SuppressKeyPress);
        Assert.False(Press(Keys.Control | Keys.Shift | Keys.H).SuppressKeyPress);
        cover.Show(CoverMode.Offline);
        Assert.False(Press(Keys.A).SuppressKeyPress);
    }

    [Fact]
    public void Cover_raises_its_three_events_on_a_click()
    {
        using CoverPanel cover = new() { Dock = DockStyle.Fill };
        using Form form = Shown(cover);
        List<string> raised = [];
        cover.PrimaryClicked += () => raised.Add("primary");
        cover.SecondaryClicked += () => raised.Add("secondary");
        cover.RevealRequested += () => raised.Add("reveal");
        Button Named(string text) => App.All(cover).OfType<Button>().Single(b => b.Visible && b.Text == text);

        cover.Show(CoverMode.RuntimeMissing);
        Named("Get the WebView2 Runtime").PerformClick();
        Named("Try again").PerformClick();
        // The two buttons raise Primary and Secondary. A label click or panel click raises
        // RevealRequested only under Hidden, which gives four entries in all.
        Protected(App.All(cover).OfType<Label>().First(l => l.Visible), "OnClick", EventArgs.Empty);  // not hidden: nothing
        cover.Show(CoverMode.Hidden);
        Protected(App.All(cover).OfType<Label>().First(l => l.Visible), "OnClick", EventArgs.Empty);
        Protected(cover, "OnClick", EventArgs.Empty);
        Assert.Equal(["primary", "secondary", "reveal", "reveal"], raised);
    }

    [Fact]
    public void Toast_bar_shows_a_note_centred_at_the_bottom_and_hides_itself()
    {
        using ToastBar toast = new();
        using Form form = Shown(toast);
        LinkLabel link = App.All(toast).OfType<LinkLabel>().Single();

        // A note with a path shows the Show in folder link. The bar is centred across the form,
        // with its bottom 16 px above the client area's bottom.
        toast.ShowNote("Saved to Downloads", "/tmp/chat.pdf");
        Harness.Until(() => toast.Visible && link.Visible);
        Assert.Equal("Show in folder", link.Text);
        Assert.Contains("Saved to Downloads", Visible(toast));
        Assert.Equal((form.ClientSize.Width - toast.Width) / 2, toast.Left);
        Assert.Equal(form.ClientSize.Height - 16, toast.Bottom);

        // A note without a path hides the link, and the bar then hides itself.
        toast.ShowNote("Copied", null);
        Harness.Until(() => !link.Visible);
        Harness.Until(() => !toast.Visible);
    }

    [Fact]
    public void BrandFont_without_font_resources_swaps_nothing()
    {
        // With no "font." resources, Load leaves Available false. Apply then keeps the very same
        // Font object, and Swap returns null.
        Assert.DoesNotContain(typeof(BrandFont).Assembly.GetManifestResourceNames(), n => n.StartsWith("font."));
        BrandFont.Load();
        Assert.False(BrandFont.Available);
        using Form form = new() { Font = new Font("Segoe UI", 9f) };
        Font before = form.Font;
        BrandFont.Apply(form);
        Assert.Same(before, form.Font);
        Assert.Null(BrandFont.Swap(before));
    }

    [Fact]
    public void Single_instance_refuses_a_second_claim_brings_the_first_forward_and_quits_on_request()
    {
        // The last argument carries a fresh Guid, so each run claims a name that no other run
        // holds.
        ProductInfo product = new("Test", "Test", "test", "1", "VeilE2.Tests." + Guid.NewGuid().ToString("N"));
        using Form form = new() { ShowInTaskbar = false };
        _ = form.Handle;  // running, but not shown
        SingleInstance first = SingleInstance.Claim(product)!;
        Assert.NotNull(first);
        // The first instance answers requests on the form and quits by disposing itself, which is
        // why IsRunning is false after AskToQuit.
        first.BringForwardOnRequest(form, quit: first.Dispose);

        Assert.True(Elsewhere(() => SingleInstance.IsRunning(product)));
        // The refused second claim brings the form forward, so the form becomes visible.
        Assert.Null(Elsewhere(() => SingleInstance.Claim(product)));
        Harness.Until(() => form.Visible);

        bool quit = false;
        // AskToQuit runs on its own thread while this thread waits in Harness.Until.
        Thread asking = Started(() => quit = SingleInstance.AskToQuit(product, TimeSpan.FromSeconds(5)));
        Harness.Until(() => !asking.IsAlive);
        Assert.True(quit);
        Assert.False(Elsewhere(() => SingleInstance.IsRunning(product)));
    }

    [Fact]
    public void Keyboard_describes_and_judges_hot_keys()
    {
        // Modifiers 7 read as Ctrl+Alt+Shift and key 86 as V, while 0x87 is named F24.
        Assert.Equal("Ctrl+Alt+Shift+V", Keyboard.Describe(7, 86));
        Assert.Equal("Alt+F24", Keyboard.Describe(Keyboard.Alt, 0x87));

        Assert.True(Keyboard.Usable(Keyboard.Ctrl | Keyboard.Alt, 'V'));
        Assert.False(Keyboard.Usable(Keyboard.Shift, 'V'));         // Shift alone would steal typing
        Assert.False(Keyboard.Usable(Keyboard.Ctrl, 0x88));         // past F24
        Assert.False(Keyboard.Usable(Keyboard.Ctrl | 0x4000, 'V'));  // MOD_NOREPEAT and others are not ours to pass
    }
}
