/*
 * Pins the rules the windows depend on: notification wording and cutting, blur presets, colours
 * and themes, scheduled-message order, the config and source injected into the page, settings
 * repair, shortcuts, window placement, zoom and phone numbers. Each fact builds plain values,
 * calls static helpers or a settings object, and compares against exact expected values. Where one
 * VeilSettings instance is changed in place, as in the theme and placement facts, later asserts
 * depend on the calls made before them.
 */
using System.Text.Json;

namespace VeilE2.Tests;

// The rules the windows rest on, without a window.
public class LogicTests
{
    [Fact]
    public void Notifications_never_itemise_more_than_the_level_allows()
    {
        // A hidden chat gets the generic title and body even at the full level, and the hidden
        // level does the same for every chat.
        Assert.Equal(("WhatsApp", "New message"), NotificationText.For("full", "Ann", "hi", hiddenChat: true));
        Assert.Equal(("WhatsApp", "New message"), NotificationText.For("hidden", "Ann", "hi", false));
        // An unknown level is treated as sender-only: the sender's name as the title and a generic
        // body.
        Assert.Equal(("Ann", "New message"), NotificationText.For("bogus", "Ann", "hi", false));
        // At the full level a newline in the body becomes one space.
        Assert.Equal(("Ann", "line one line two"), NotificationText.For("full", "Ann", "line one\nline two", false));
        // A sender and a message of only whitespace count as missing, so even the full level falls
        // back to the generic pair.
        Assert.Equal(("WhatsApp", "New message"), NotificationText.For("full", " \n", "  ", false));
    }

    [Fact]
    public void Notification_text_is_cut_on_text_elements_drops_lone_surrogates_and_isolates_rtl()
    {
        // The e followed by a combining acute is two chars but one text element, so the cut drops
        // it whole instead of splitting it, leaving 58 letters and the ellipsis.
        var (title, _) = NotificationText.For("senderOnly", new string('a', 58) + "e\u0301bbb", null, false);
        Assert.Equal(new string('a', 58) + "…", title);
        // A high surrogate with no low surrogate after it is removed.
        Assert.Equal("ab", NotificationText.Title("a\uD83Db"));
        // Right-to-left text is wrapped in the Unicode first-strong-isolate and
        // pop-directional-isolate marks; text that is already wrapped gets no second pair, and
        // Latin text gets none.
        Assert.Equal("\u2068سارة\u2069", NotificationText.Title("سارة"));
        Assert.Equal("\u2068سارة\u2069", Bidi.Isolate("\u2068سارة\u2069"));
        Assert.Equal("Sara", Bidi.Isolate("Sara"));
        // The body has its own cap: 300 characters come back as 200.
        Assert.Equal(200, NotificationText.For("full", "A", new string('x', 300), false).Body.Length);
    }

    [Fact]
    public void Presets_are_detected_only_for_their_exact_categories()
    {
        // When blur is switched off, the preset is off whatever categories are stored.
        Assert.Equal("off", Presets.Active(false, Presets.Categories("maximum")));
        // The unknown id is ignored, so this set still matches the balanced preset exactly.
        Assert.Equal("balanced", Presets.Active(true, new[] { "status", "media", "avatars", "previews", "names", "bogus" }));
        Assert.Equal("maximum", Presets.Active(true, BlurCategories.Ids));
        Assert.Equal("custom", Presets.Active(true, new[] { "names" }));
        Assert.Equal("Custom", Presets.Title("custom"));
        // Clean drops unknown ids and duplicates and returns the rest in a fixed order, here
        // avatars before names.
        Assert.Equal(new[] { "avatars", "names" }, BlurCategories.Clean(new[] { "names", "x", "avatars", "names" }));
    }

    [Fact]
    public void Colours_parse_and_pick_legible_text_and_themes_apply_together()
    {
        // Three-digit shorthand doubles each digit: F becomes FF, 255/255 = 1.0, and A becomes AA,
        // 170/255 = 2/3.
        Assert.Equal((1.0, 2 / 3.0, 0.0), HexColor.Parse("#FA0"));
        // A non-hex digit and a four-digit length are both rejected with null.
        Assert.Null(HexColor.Parse("#12345G"));
        Assert.Null(HexColor.Parse("#1234"));
        // TextOn picks dark text on a light background and light text on a dark one; an
        // unparseable colour gets the light fallback.
        Assert.Equal("#111B21", HexColor.TextOn("#FFFFFF"));
        Assert.Equal("#F1F4F6", HexColor.TextOn("#1B2236"));
        Assert.Equal("#E9EDEF", HexColor.TextOn("nope"));

        var s = new VeilSettings();
        Themes.Apply("ocean", s);
        Assert.Equal(("#3BC9DB", "gradient", "ocean", "#0F5C6E"), (s.AccentColor, s.WallpaperKind, s.WallpaperGradient, s.BubbleOutColor));
        // Switching to custom only records the preset name and keeps the colours the previous
        // theme left.
        Themes.Apply("custom", s);
        Assert.Equal(("custom", "#3BC9DB"), (s.ThemePreset, s.AccentColor));
        // The whatsapp theme empties the colour overrides and resets the wallpaper kind to
        // default.
        Themes.Apply("whatsapp", s);
        Assert.Equal(("", "default", ""), (s.AccentColor, s.WallpaperKind, s.BubbleInColor));

        // The custom name is trimmed and its quotes removed before it is quoted again ahead of the
        // fallbacks; a blank name, or any choice other than custom, gives null.
        Assert.Equal("\"My Font\", \"Segoe UI\", sans-serif", Themes.FontCss("custom", " My \"Font\" "));
        Assert.Null(Themes.FontCss("custom", "  "));
        Assert.Null(Themes.FontCss("default", "x"));
    }

    [Fact]
    public void Scheduled_messages_are_due_once_in_time_order()
    {
        var now = new DateTime(2026, 1, 2, 10, 0, 0);
        var late = new ScheduledMessage { FireAt = now.AddMinutes(-1) };
        var early = new ScheduledMessage { FireAt = now.AddHours(-1) };
        var done = new ScheduledMessage { FireAt = now.AddHours(-2), Notified = true };
        var future = new ScheduledMessage { FireAt = now.AddSeconds(1) };
        // Due skips messages already notified and any still in the future, even by one second, and
        // returns the rest earliest first, whatever the input order.
        Assert.Equal(new[] { early, late }, ScheduledMessage.Due(new[] { late, done, future, early }, now));
    }

    [Fact]
    public void Privacy_config_carries_only_valid_theme_values_and_the_wallpaper_css()
    {
        var s = new VeilSettings { AccentColor = "#zzz", BubbleOutColor = "#FFFFFF", WallpaperKind = "solid", WallpaperColor = "#123456", Language = "ar" };
        var config = PrivacyScripts.SettingsConfig(s);
        var theme = (SortedDictionary<string, object?>)config["theme"]!;
        // An accent that doesn't parse is left out of the theme rather than sent as it is.
        Assert.False(theme.ContainsKey("accent"));
        // bubbleOutText is derived: TextOn of the white bubble gives the dark text colour.
        Assert.Equal("#111B21", theme["bubbleOutText"]);
        Assert.Equal("#123456", theme["wallColor"]);
        Assert.Equal("ar", config["lang"]);
        Assert.Equal(220, config["dur"]);
        Assert.Equal("#123456", PrivacyScripts.WallCss(s));

        // An unknown gradient name gives no wallpaper CSS.
        s.WallpaperKind = "gradient"; s.WallpaperGradient = "nope";
        Assert.Null(PrivacyScripts.WallCss(s));
        s.WallpaperKind = "image";
        // An image wallpaper takes its base64 from the loader: an empty result gives no CSS, and
        // any other result gives a cover-sized JPEG data URL.
        Assert.Null(PrivacyScripts.WallCss(s, () => ""));
        Assert.Equal("center / cover no-repeat url(\"data:image/jpeg;base64,QUJD\")", PrivacyScripts.WallCss(s, () => "QUJD"));

        // Neither the shield's countdown nor a peek changes the signature that re-installs the scripts.
        var state = new PrivacyState(s);
        var before = PrivacyScripts.Signature(s);
        // The shield shows up only in LiveConfig, which is built from the state rather than from
        // the signed settings.
        state.CoverNow();
        Assert.Equal(before, PrivacyScripts.Signature(s));
        Assert.Equal(true, PrivacyScripts.LiveConfig(state)["shield"]);
    }

    [Fact]
    public void Privacy_source_fills_its_markers_escaped_and_refuses_a_script_without_them()
    {
        // Each marker comment stands where a value is spliced in: the config as JSON, and the CSS
        // and wall as JSON strings.
        const string js = "var c = /*VEIL_CONFIG*/null, css = /*VEIL_CSS*/'', wall = /*VEIL_WALL*/null;";
        var source = PrivacyScripts.PrivacySource(js, "</style><script>", new Dictionary<string, object?> { ["on"] = true }, "#000");
        Assert.Equal("var c = {\"on\":true}, css = \"\\u003C/style\\u003E\\u003Cscript\\u003E\", wall = \"#000\";", source);
        // A source without the markers throws instead of being returned unfilled.
        Assert.Throws<InvalidOperationException>(() => PrivacyScripts.PrivacySource("var c = null;", "", new Dictionary<string, object?>()));

        var scripts = PrivacyScripts.DocumentStartScripts("bridge()", js, "", new VeilSettings());
        // Every document-start script is wrapped in a check that lets it run only in the top frame
        // on the WhatsApp Web origin; the bridge is the second script.
        Assert.All(scripts, s => Assert.StartsWith("if (window === window.top && location.origin === \"https://web.whatsapp.com\") {\n", s));
        Assert.Contains("bridge()", scripts[1]);
    }

    [Fact]
    public void The_probe_is_read_only_on_whatsapp()
    {
        // The probe is a JSON string holding an origin and two type names; object maps to true and
        // undefined to false, and Healthy needs both.
        Assert.Equal(new ProbeResult(true, true, false), PrivacyScripts.ParseProbe(JsonSerializer.Serialize("https://web.whatsapp.com,object,undefined")));
        Assert.True(PrivacyScripts.ParseProbe(JsonSerializer.Serialize("https://web.whatsapp.com,object,object")).Healthy);
        // Any other origin, a JSON null, or text that isn't JSON gives the default result.
        Assert.Equal(default, PrivacyScripts.ParseProbe(JsonSerializer.Serialize("https://evil.example,object,object")));
        Assert.Equal(default, PrivacyScripts.ParseProbe("null"));
        Assert.Equal(default, PrivacyScripts.ParseProbe("not json"));
    }

    [Fact]
    public void Normalize_repairs_a_damaged_settings_file()
    {
        var s = new VeilSettings
        {
            Categories = ["names", "bogus"], BlurStrength = double.NaN, HoverDelay = 5000, PeekKey = "option", IdleSeconds = 1,
            PanicAction = "explode", NotificationContent = "everything", QuickReplies = null!, HiddenChatHashes = null!,
            Accounts = [new Account { Id = "work" }], ActiveAccount = "gone", Zoom = 9, FloatingEyeX = double.PositiveInfinity,
            FloatingEyeY = -3, WindowWidth = -1, HasWindowPlacement = true, Language = "ar", ScheduledMessages = null!,
        }.Normalize();
        // An unknown category is dropped, a NaN blur resets to 8, a hover delay of 5000 comes down
        // to 1000, an unknown peek key becomes alt and an idle time of 1 rises to 15.
        Assert.Equal(["names"], s.Categories);
        Assert.Equal((8.0, 1000.0, "alt", 15), (s.BlurStrength, s.HoverDelay, s.PeekKey, s.IdleSeconds));
        Assert.Equal(("cover", "senderOnly"), (s.PanicAction, s.NotificationContent));
        Assert.Empty(s.QuickReplies);
        // Null lists become empty, and an empty hidden-chat salt is replaced with a generated one.
        Assert.NotEmpty(s.HiddenChatSalt);
        // A list without main gets main first, and an active account that isn't in the list falls
        // back to main.
        Assert.Equal(["main", "work"], s.Accounts.Select(a => a.Id));
        // A zoom of 9 is cut to 2.0; the eye's infinite X becomes 1.0 and its negative Y becomes
        // 0.0.
        Assert.Equal(("main", 2.0, 1.0, 0.0), (s.ActiveAccount, s.Zoom, s.FloatingEyeX, s.FloatingEyeY));
        // A negative width invalidates the whole saved placement.
        Assert.False(s.HasWindowPlacement);
        // A null reply list stays empty, but a fresh Arabic settings object gets the Arabic
        // default replies.
        Assert.Equal(VeilSettings.QuickAr, new VeilSettings { Language = "ar" }.Normalize().QuickReplies);
    }

    [Fact]
    public void Shortcuts_resolve_and_alt_is_never_one()
    {
        // Resolve takes a virtual-key code and three modifier flags; the key that toggles privacy
        // resolves to nothing once the last flag is set or the second is cleared.
        Assert.Equal(ShortcutAction.TogglePrivacy, Shortcuts.Resolve(0x50, true, true, false));
        Assert.Equal(ShortcutAction.CoverNow, Shortcuts.Resolve(0x48, true, true, false));
        Assert.Equal(ShortcutAction.None, Shortcuts.Resolve(0x52, true, true, false));
        Assert.Equal(ShortcutAction.Reload, Shortcuts.Resolve(0x74, false, false, false));
        Assert.Equal(ShortcutAction.ZoomIn, Shortcuts.Resolve(0xBB, true, true, false));
        Assert.Equal(ShortcutAction.ZoomOut, Shortcuts.Resolve(0x6D, true, false, false));
        Assert.Equal(ShortcutAction.ActualSize, Shortcuts.Resolve(0x60, true, false, false));
        Assert.Equal(ShortcutAction.Settings, Shortcuts.Resolve(0xBC, true, false, false));
        Assert.Equal(ShortcutAction.FullScreen, Shortcuts.Resolve(0x7A, false, false, false));
        Assert.Equal(ShortcutAction.None, Shortcuts.Resolve(0x50, true, true, true));
        Assert.Equal(ShortcutAction.None, Shortcuts.Resolve(0x50, true, false, false));
    }

    [Fact]
    public void Window_placement_stays_on_a_screen_that_is_still_there()
    {
        var screens = new[] { new Box(0, 0, 1920, 1040), new Box(1920, 0, 1280, 984) };
        var s = new VeilSettings();
        Assert.Null(WindowPlacement.Resolve(s, screens, 1));
        // Centred: 340 = (1920 − 1240) / 2 and 110 = (1040 − 820) / 2.
        Assert.Equal(new Box(340, 110, 1240, 820), WindowPlacement.Default(screens[0], 1));

        // Remember divides by the scale, so 1600 × 1200 at scale 2 is stored as 800 × 600.
        WindowPlacement.Remember(s, new Box(2500, 500, 1600, 1200), 2, maximized: true);
        Assert.Equal((800, 600, true), (s.WindowWidth, s.WindowHeight, s.WindowMaximized));
        // At scale 2 the size is 1600 × 1200 again, too big for the second screen, so the window
        // is cut to that screen's area.
        Assert.Equal(new Box(1920, 0, 1280, 984), WindowPlacement.Resolve(s, screens, 2));   // shrunk and moved onto the second screen
        // At 1.25 the size is 1000 × 750, and the window is pulled in to end at the screen's right
        // edge, 2200 + 1000 = 3200, and its bottom, 234 + 750 = 984.
        Assert.Equal(new Box(2200, 234, 1000, 750), WindowPlacement.Resolve(s, screens, 1.25));

        s.WindowX = 9000;   // that screen is gone: centred on the first
        // 460 = (1920 − 1000) / 2 and 145 = (1040 − 750) / 2.
        Assert.Equal(new Box(460, 145, 1000, 750), WindowPlacement.Resolve(s, screens, 1.25));
    }

    [Fact]
    public void Zoom_steps_round_and_stay_in_range()
    {
        // Steps of 0.1 are rounded and kept within 0.5 to 2.0: 0.55 steps down to the floor, 2.0
        // can't go higher, and NaN resets to 1.0.
        Assert.Equal(1.1, ZoomSteps.In(1.0));
        Assert.Equal(0.5, ZoomSteps.Out(0.55));
        Assert.Equal(2.0, ZoomSteps.In(2.0));
        Assert.Equal(1.0, ZoomSteps.Clamp(double.NaN));
        Assert.Equal(130, ZoomSteps.Percent(1.3));
    }

    [Fact]
    public void Phone_normalizes_international_digits_and_builds_the_chat_url()
    {
        // Plus signs, spaces, brackets and dashes are stripped; a leading 00 is dropped as an
        // international prefix, while a single leading 0 is kept.
        Assert.Equal("4915123456789", Phone.Normalize("+49 (151) 234-567 89"));
        Assert.Equal("4915123456789", Phone.Normalize("0049 151 23456789"));
        Assert.Equal("0151234567", Phone.Normalize("0151234567"));
        // Five digits are too few and sixteen too many; both give null.
        Assert.Null(Phone.Normalize("12345"));
        Assert.Null(Phone.Normalize("1234567890123456"));
        // The text is percent-encoded, with the space as %20 and the ampersand as %26.
        Assert.Equal("https://web.whatsapp.com/send?phone=4912345678&text=hi%20%26%20bye", Phone.ChatUrl("4912345678", "hi & bye"));
        // The slashes and dots of the id are removed before the prefix is added.
        Assert.Equal("number-work2", new Account { Id = "work/../2" }.ProfileName);
    }
}
