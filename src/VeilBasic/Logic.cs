using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VeilBasic;

// The notification body is fixed by a promise that it never itemises what happened, and never doubles as an unread counter.
public static class NotificationText
{
    public const string Body = "New message";
    public const string FallbackTitle = "WhatsApp";
    public const int MaxTitleLength = 60;

    public static (string Title, string Body) For(string? level, string? sender, string? message, bool hiddenChat)
    {
        // A hidden chat and the hidden level give the same generic notification, so its shape can't tell which chat it came from.
        if (hiddenChat || NotificationLevels.Normalize(level) == NotificationLevels.Hidden)
        {
            return (FallbackTitle, Body);
        }

        var title = Title(sender);
        // Normalize turns null or any unknown level into SenderOnly, so only an exact "full" shows
        // message text.
        if (NotificationLevels.Normalize(level) != NotificationLevels.Full)
        {
            return (title, Body);
        }

        var content = Clean(message).Trim();
        // A message that cleans down to nothing still gets the generic body, never an empty one;
        // message text is capped at 200.
        return (title, content.Length == 0 ? Body : Bidi.Isolate(Shorten(content, 200)));
    }

    // Contact names bypass the web app's own bidi isolation when they reach a Windows toast. Keep the
    // raw-string/XML concerns in MainForm, but isolate the display value before that XML is built.
    public static string Title(string? raw)
    {
        var title = Clean(raw).Trim();
        // A name that cleans down to nothing falls back to the fixed title.
        if (title.Length == 0)
        {
            return FallbackTitle;
        }

        // Shortened before isolating, so a right-to-left title can come out as 60 units plus the
        // two isolate marks, 62 in all.
        title = Shorten(title, MaxTitleLength);
        return Bidi.Isolate(title);
    }

    // A name is authored by someone else: surrogate halves that don't pair up are dropped, so nothing is left half of an emoji.
    private static string Clean(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }

        var builder = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (char.IsHighSurrogate(ch))
            {
                // A high surrogate is kept only with the low surrogate right after it; the i++
                // skips that low half.
                if (i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
                {
                    builder.Append(ch).Append(raw[i + 1]);
                    i++;
                }

                continue;
            }

            // A low surrogate that reaches here had no high half before it.
            if (char.IsLowSurrogate(ch))
            {
                continue;
            }

            // Control characters, such as a line feed, become spaces. Everything else stays what it is.
            builder.Append(char.IsControl(ch) ? ' ' : ch);
        }

        return builder.ToString();
    }

    // Cut on text elements, so a shortened message never ends in half an emoji or strands an accent on its own.
    private static string Shorten(string text, int max)
    {
        // Length counts UTF-16 units, so a text within max is kept whole without walking its text
        // elements.
        if (text.Length <= max)
        {
            return text;
        }

        // A text element is a grapheme cluster, so an emoji with its modifiers or a letter with
        // its combining accent counts as one.
        var info = new System.Globalization.StringInfo(text);
        var builder = new StringBuilder();
        for (var i = 0; i < info.LengthInTextElements; i++)
        {
            var element = info.SubstringByTextElements(i, 1);
            // The ellipsis takes one place: with max 60, at most 59 units of whole text elements
            // are kept, then "…", 60 in all.
            if (builder.Length + element.Length > max - 1)
            {
                break;
            }

            builder.Append(element);
        }

        // TrimEnd drops a space before the ellipsis, so the result can be shorter than max.
        return builder.ToString().TrimEnd() + "…";
    }
}

public static class Bidi
{
    public const char FirstStrongIsolate = '\u2068';
    public const char PopDirectionalIsolate = '\u2069';

    public static string Isolate(string? text)
    {
        // A text with no right-to-left characters gets no marks; null becomes "".
        if (string.IsNullOrEmpty(text) || !Valnovik.Common.TextDirection.ContainsRightToLeft(text))
        {
            return text ?? "";
        }

        // A text already wrapped in an isolate pair is returned as it is, so isolating twice
        // doesn't nest the marks.
        return text[0] == FirstStrongIsolate && text[^1] == PopDirectionalIsolate
            ? text
            : FirstStrongIsolate + text + PopDirectionalIsolate;
    }
}

public static class BlurCategories
{
    public static readonly IReadOnlyList<(string Id, string Title, string Detail)> All = new[]
    {
        ("names", "Names", "Contact and group names in the chat list and the chat header"),
        ("previews", "Previews", "Last-message previews in the chat list"),
        ("avatars", "Photos", "Profile pictures"),
        ("messages", "Messages", "Message text, captions and sender names in the open conversation"),
        ("media", "Media", "Photos, videos and stickers inside chats"),
        ("status", "Status", "Status updates (stories): previews in the Status tab and the story when opened"),
        ("typing", "Typing", "What you type, including the search field"),
    };

    public static IReadOnlyList<string> Ids => All.Select(c => c.Id).ToList();

    /// <summary>
    /// Unknown ids are dropped, duplicates removed and the rest put in ordinal order, so two lists
    /// with the same categories compare equal and serialise identically.
    /// </summary>
    public static List<string> Clean(IEnumerable<string>? ids) =>
        (ids ?? Array.Empty<string>()).Where(Ids.Contains).Distinct().OrderBy(i => i, StringComparer.Ordinal).ToList();
}

// Preset presentation and active-state detection stay pure; the settings tab only renders the results.
public static class Presets
{
    public const string Off = "off";
    public const string Balanced = "balanced";
    public const string Strict = "strict";
    public const string Maximum = "maximum";
    public static readonly IReadOnlyList<string> All = new[] { Off, Balanced, Strict, Maximum };

    public static string Title(string preset) => preset switch
    {
        Off => "Off",
        Balanced => "Balanced",
        Strict => "Strict",
        Maximum => "Maximum",
        _ => "Custom",
    };

    public static string Summary(string preset) => preset switch
    {
        Off => "Nothing is blurred",
        Balanced => "Chat list, photos and statuses are private; open chats stay readable",
        Strict => "Names, previews, photos, messages, media and statuses",
        Maximum => "Everything, including what you type",
        _ => "Your own choice of what is blurred",
    };

    public static List<string> Categories(string preset) =>
        BlurCategories.Clean(preset switch
        {
            Balanced => new[] { "names", "previews", "avatars", "media", "status" },
            Strict => new[] { "names", "previews", "avatars", "messages", "media", "status" },
            Maximum => BlurCategories.Ids,
            _ => Array.Empty<string>(),
        });

    // Detect only these exact named combinations; every other combination stays Custom.
    public static string Active(bool privacyEnabled, IEnumerable<string>? categories)
    {
        // With privacy off this reports Off, whatever categories are saved.
        if (!privacyEnabled)
        {
            return Off;
        }

        var current = BlurCategories.Clean(categories);
        foreach (var preset in new[] { Balanced, Strict, Maximum })
        {
            // Both sides have passed through BlurCategories.Clean, so the order and duplicates of
            // the saved list don't matter.
            if (Categories(preset).SequenceEqual(current))
            {
                return preset;
            }
        }

        // "custom" isn't in All; Title and Summary show it through their default arm.
        return "custom";
    }
}

public static class PeekKeys
{
    public const string Off = "off";
    public const string Control = "control";
    public const string Alt = "alt";
    public static readonly IReadOnlyList<string> All = new[] { Off, Control, Alt };

    /// <summary>
    /// Null and any unknown value become Control; "option" is accepted as Alt.
    /// </summary>
    public static string Normalize(string? k) => k is Off or Alt ? k : k == "option" ? Alt : Control;

    public static string Title(string? k) => Normalize(k) switch { Off => "Off", Alt => "Hold Alt", _ => "Hold Ctrl" };

    /// <summary>
    /// Windows virtual-key codes: 0x11 is Ctrl, 0x12 is Alt; 0 means no key.
    /// </summary>
    public static int VirtualKey(string? k) => Normalize(k) switch { Off => 0, Alt => 0x12, _ => 0x11 };
}

// How much of a message a notification may show.
public static class NotificationLevels
{
    public const string Full = "full";
    public const string SenderOnly = "senderOnly";
    public const string Hidden = "hidden";
    public static readonly IReadOnlyList<string> All = new[] { Full, SenderOnly, Hidden };

    public static string Normalize(string? l) => l is Full or Hidden ? l : SenderOnly;

    public static string Title(string? l) => Normalize(l) switch { Full => "Name and message", Hidden => "Nothing (\"New message\")", _ => "Name only" };
}

// What the floating button does with a double click.
public static class PanicActions
{
    public const string Cover = "cover";
    public const string CoverAndHide = "coverAndHide";
    public const string Lock = "lock";
    public static readonly IReadOnlyList<string> All = new[] { Cover, CoverAndHide, Lock };
    /// <summary>
    /// Null and any unknown value become Cover.
    /// </summary>
    public static string Normalize(string? a) => a is CoverAndHide or Lock ? a : Cover;
    public static string Title(string? a) => Normalize(a) switch { CoverAndHide => "Cover and hide Veil E2", Lock => "Lock Veil E2", _ => "Cover the window" };
}

// Gradients are CSS `background` values; accents and bubbles are hex colours.
public static class Themes
{
    public static (string Accent, string Gradient, string Out, string In)? Values(string id) => id switch
    {
        "midnight" => ("#8EA2FF", "midnight", "#2E3B6E", "#1B2236"),
        "ocean" => ("#3BC9DB", "ocean", "#0F5C6E", "#14323D"),
        "rose" => ("#F783AC", "rose", "#6E2448", "#2E1B26"),
        "forest" => ("#69DB7C", "forest", "#1E5A34", "#16291E"),
        "graphite" => ("#C1C7CD", "graphite", "#3D434A", "#24272B"),
        _ => null,
    };

    // A named theme sets the accent, a gradient wallpaper and both bubble colours; "whatsapp" clears them back to the defaults.
    // "custom" keeps what's already there: it only changes the preset.
    public static void Apply(string id, VeilSettings s)
    {
        // The preset is stored even for an id that changes nothing else.
        s.ThemePreset = id;
        // Matches only when Values knows the id; "whatsapp" and "custom" give null and fall
        // through.
        if (Values(id) is var (accent, gradient, bubbleOut, bubbleIn))
        {
            s.AccentColor = accent;
            s.WallpaperKind = "gradient";
            s.WallpaperGradient = gradient;
            s.BubbleOutColor = bubbleOut;
            s.BubbleInColor = bubbleIn;
        }
        else if (id == "whatsapp")
        {
            // Empty strings fail HexColor.Parse, so ThemeConfig leaves these keys out.
            s.AccentColor = "";
            s.WallpaperKind = "default";
            s.BubbleOutColor = "";
            s.BubbleInColor = "";
        }
    }

    public static readonly IReadOnlyList<(string Id, string Title)> All = new[]
    {
        ("whatsapp", "WhatsApp"),
        ("midnight", "Midnight"),
        ("ocean", "Ocean"),
        ("rose", "Rose"),
        ("forest", "Forest"),
        ("graphite", "Graphite"),
        ("custom", "Custom"),
    };

    public static readonly IReadOnlyList<(string Id, string Title, string Css)> Gradients = new[]
    {
        ("aurora", "Aurora", "linear-gradient(160deg,#0b3d3a 0%,#0a2a43 55%,#1d1240 100%)"),
        ("midnight", "Midnight", "linear-gradient(160deg,#141a33 0%,#0b1020 60%,#05070f 100%)"),
        ("ocean", "Ocean", "linear-gradient(160deg,#06323f 0%,#0b3d4f 50%,#062a3a 100%)"),
        ("rose", "Rose", "linear-gradient(160deg,#3a1022 0%,#2a0f1c 55%,#160812 100%)"),
        ("forest", "Forest", "linear-gradient(160deg,#10301e 0%,#0b1f14 60%,#06120b 100%)"),
        ("graphite", "Graphite", "linear-gradient(160deg,#25282c 0%,#16181b 60%,#0d0e10 100%)"),
        ("sunset", "Sunset", "linear-gradient(160deg,#4a1d0f 0%,#3b1530 55%,#1a1030 100%)"),
    };

    public static readonly IReadOnlyList<(string Id, string Title)> Fonts = new[]
    {
        ("default", "WhatsApp default"),
        ("system", "Segoe UI"),
        ("rounded", "Segoe UI Variable (rounded)"),
        ("serif", "Georgia (serif)"),
        ("mono", "Consolas (monospace)"),
        ("custom", "Other installed font…"),
    };

    // Only the built-in families keep their fallback stacks. A custom one is always re-rendered as a single quoted family.
    public static string? FontCss(string? choice, string? custom) => choice switch
    {
        "system" => "\"Segoe UI\", sans-serif",
        "rounded" => "\"Segoe UI Variable Display\", \"Segoe UI\", sans-serif",
        "serif" => "Georgia, \"Times New Roman\", serif",
        "mono" => "Consolas, \"Cascadia Mono\", monospace",
        "custom" when !string.IsNullOrWhiteSpace(custom) => "\"" + (custom ?? "").Trim().Replace("\"", "") + "\", \"Segoe UI\", sans-serif",
        _ => null,
    };
}

// Hex parsing and legibility are pure for the same reason the blur settings are: wrong semantics wouldn't fail tests, they'd
// paint black-on-black bubbles in the user's chats.
public static class HexColor
{
    public static (double R, double G, double B)? Parse(string? s)
    {
        var t = (s ?? "").Trim();
        if (t.StartsWith('#')) t = t.Substring(1);
        if (t.Length == 3) t = string.Concat(t.Select(c => $"{c}{c}")); // "#FAB" means the same as "#FFAABB"
        // Six hex digits fit in 24 bits, so v is never negative.
        if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, null, out var v)) return null;
        // Each channel scaled to 0..1: "#FFAABB" gives (1.0, 0.667, 0.733).
        return ((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }

    // WCAG relative luminance of the background: light backgrounds get dark text, dark ones near-white text.
    public static string TextOn(string background)
    {
        // sRGB channel to linear light: 0.5 becomes about 0.214.
        static double Lin(double x) => x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        var rgb = Parse(background);
        // A colour that doesn't parse gets light text.
        if (rgb == null) return "#E9EDEF";
        var (r, g, b) = rgb.Value;
        var luminance = 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
        // "#808080" has a luminance of about 0.216, under 0.4, so it gets the light text.
        return luminance > 0.4 ? "#111B21" : "#F1F4F6"; // same colours as WhatsApp's own themes use
    }
}

// Normalises the person's own input into the international digits that web.whatsapp.com/send?phone accepts:
// digits only, an "00" prefix dropped, and a length of 7 to 15 digits.
public static class Phone
{
    public static string? Normalize(string? s)
    {
        // Only ASCII digits survive, so spaces, "+", dashes and brackets go: "00 12 345 6789"
        // becomes "0012345678" then, without "00", "12345678".
        var digits = new string((s ?? "").Where(char.IsAsciiDigit).ToArray());
        // Only the international-dialling "00" prefix is dropped; a single leading "0" is left as it is.
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        return digits.Length is >= 7 and <= 15 ? digits : null;
    }

    // The phone-composition URL, with an optional prefilled text.
    public static string ChatUrl(string digits, string? text = null) =>
        "https://web.whatsapp.com/send?phone=" + digits + (string.IsNullOrEmpty(text) ? "" : "&text=" + Uri.EscapeDataString(text));
}

// Scheduling is local and lives here rather than in the overlay: save/load must round-trip across a restart, and a message that
// only ever exists in memory would be silently lost the first time the process is killed before it happens.
public sealed class ScheduledMessage
{
    /// <summary>
    /// A new id is 32 hex digits, with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Phone { get; set; } = "";
    public DateTime FireAt { get; set; }
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public string Account { get; set; } = "";      // the profile this was saved under
    public bool Notified { get; set; }

    // Pure on purpose: the current time comes in as an argument, so callers and tests agree on what is due.
    public static IReadOnlyList<ScheduledMessage> Due(IEnumerable<ScheduledMessage> list, DateTime now) =>
        list.Where(m => !m.Notified && m.FireAt <= now).OrderBy(m => m.FireAt).ToList();
}

public sealed class Account
{
    public string Id { get; set; } = "main";   // also names the WebView2 profile folder, so it must stay path-safe
    public string Name { get; set; } = "Main";
    /// <summary>
    /// Other ids keep only ASCII letters, digits and '-': "a/b c" gives "number-abc".
    /// </summary>
    public string ProfileName => Id == "main" ? "Default" : "number-" + new string(Id.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
}

public readonly record struct ProbeResult(bool OnWhatsApp, bool HasPrivacy, bool HasBridge)
{
    public bool Healthy => HasPrivacy && HasBridge;
}

public static class PrivacyScripts
{
    public const string Origin = "https://web.whatsapp.com";
    public const string HomeUrl = Origin + "/";
    // The position must be a *valid token*, not a bare comment, so the script still parses before the value is filled in.
    public const string ConfigMarker = "/*VEIL_CONFIG*/null";
    public const string CssMarker = "/*VEIL_CSS*/''";
    public const string WallMarker = "/*VEIL_WALL*/null";

    // bridge.js posts through window.veilNative; this backs it with the WebView2 `chrome.webview` message channel.
    public const string NativeShim = @"(() => {
  'use strict';
  // Veil for Windows: bridge.js posts through window.veilNative, backed here by WebView2.
  if (window.veilNative || !window.chrome || !window.chrome.webview) return;
  const webview = window.chrome.webview;
  Object.defineProperty(window, 'veilNative', {
    value: Object.freeze({ postMessage(text) { try { webview.postMessage(String(text)); } catch (_) {} } }),
    writable: false,
    configurable: false,
  });
})();";

    // Finishes running `filter` transitions as soon as the document is visible again, so a backgrounded window never
    // comes back with a blur still half-way through its animation.
    public const string SettleOnShow = @"(() => {
  if (window.__veilSettle) return;
  window.__veilSettle = true;
  document.addEventListener('visibilitychange', () => {
    if (document.visibilityState !== 'visible' || !document.getAnimations) return;
    for (const a of document.getAnimations()) {
      if (a.transitionProperty === 'filter') { try { a.finish(); } catch (_) {} }
    }
  }, true);
})();";

    public const string CurrentChat = "window.__veil ? JSON.stringify(window.__veil.currentChat()) : null";
    public const string Probe = "[location.origin, typeof window.__veil, typeof window.__veilBridge].join(',')";
    public const string SaveFocus = "window.__veil && window.__veil.saveFocus()";
    public const string RestoreFocus = "window.__veil && window.__veil.restoreFocus()";
    public const string Diagnostics = "window.__veil ? window.__veil.diagnostics() : null";

    /// <summary>
    /// Ordinal sorted keys give a fixed key order, so Signature yields the same string whenever the
    /// settings are the same.
    /// </summary>
    public static SortedDictionary<string, object?> SettingsConfig(VeilSettings s) => new(StringComparer.Ordinal)
    {
        ["on"] = s.PrivacyEnabled,
        ["cats"] = BlurCategories.Clean(s.Categories),
        ["hover"] = s.RevealOnHover,
        ["blur"] = s.BlurStrength,
        ["delay"] = s.HoverDelay,
        // 0 switches the transitions off.
        ["dur"] = s.Animations ? 220 : 0,
        ["css"] = s.CustomCss ?? "",
        ["theme"] = ThemeConfig(s),
        ["hidden"] = s.HiddenChatHashes ?? new List<string>(),
        ["hiddenSalt"] = s.HiddenChatSalt ?? "",
        ["fab"] = s.FloatingEye,
        ["lock"] = s.LockEnabled,
        ["sound"] = s.NotificationSound,
        ["lang"] = s.Language == "ar" ? "ar" : "en",
    };

    // Only the theme values that are set and valid are handed to the script; everything else keeps WhatsApp's own look.
    public static SortedDictionary<string, object?> ThemeConfig(VeilSettings s)
    {
        var theme = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        // The colour goes through as stored, short "#FAB" form included.
        if (HexColor.Parse(s.AccentColor) != null) theme["accent"] = s.AccentColor;

        // A "default" wallpaper sends no wallpaper keys at all, dim included.
        if (s.WallpaperKind != "default")
        {
            // Invariant culture keeps the stamp's text the same in every locale; the key changes
            // whenever any wallpaper input does.
            theme["wallKey"] = $"{s.WallpaperKind}|{s.WallpaperGradient}|{s.WallpaperColor}|{s.WallpaperImageStamp.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            theme["dim"] = s.WallpaperDim;
            if (s.WallpaperKind == "solid" && HexColor.Parse(s.WallpaperColor) != null) theme["wallColor"] = s.WallpaperColor;
        }

        if (HexColor.Parse(s.BubbleOutColor) != null) { theme["bubbleOut"] = s.BubbleOutColor; theme["bubbleOutText"] = HexColor.TextOn(s.BubbleOutColor); } // text colour rides along so it can't be left half-applied
        if (HexColor.Parse(s.BubbleInColor) != null) { theme["bubbleIn"] = s.BubbleInColor; theme["bubbleInText"] = HexColor.TextOn(s.BubbleInColor); }

        // An unknown choice or a blank custom name gives null, and no font key.
        if (Themes.FontCss(s.FontChoice, s.CustomFontName) is { } font) theme["font"] = font;

        return theme;
    }

    // imageBase64 is lazy on purpose: only an image wallpaper needs the picture read and encoded.
    public static string? WallCss(VeilSettings s, Func<string?>? imageBase64 = null) => s.WallpaperKind switch
    {
        "solid" when HexColor.Parse(s.WallpaperColor) != null => s.WallpaperColor,
        "gradient" => (Themes.Gradients.FirstOrDefault(g => g.Id == s.WallpaperGradient).Css) is { } css ? css : null, // unknown id: no wallpaper
        "image" when imageBase64 != null && imageBase64() is { Length: > 0 } b => "center / cover no-repeat url(\"data:image/jpeg;base64," + b + "\")",
        _ => null,
    };
    public static SortedDictionary<string, object?> LiveConfig(PrivacyState state)
    {
        // SettingsConfig builds a new dictionary each call, so these added keys never reach
        // Signature.
        var config = SettingsConfig(state.Settings);
        config["shield"] = state.HidesContent;
        config["peek"] = state.Peek;
        config["hiddenOn"] = !state.HiddenChatsRevealed;
        return config;
    }

    // `peek` stays out on purpose: it's held ~5s, and a signature that changed on every press would re-apply the whole script per expiry.
    // `shield` stays out too: the countdown flips it once a second and must not re-run the whole script. `hiddenOn` stays out for the same reason.
    public static string Signature(VeilSettings s) => Json(SettingsConfig(s));

    // ASCII-escaped on purpose: values land in a <script> tag, and anything that could terminate that tag or open an HTML
    // comment (`</script>` written raw by a user's note, a CDATA marker) has to come out as plain text before it's embedded.
    public static string Json(object? value) => JsonSerializer.Serialize(value);

    public static string PrivacySource(string privacyJs, string privacyCss, IDictionary<string, object?> config, string? wallCss = null)
    {
        // Both markers must be present; the wallpaper marker may be absent, and its Replace then
        // does nothing.
        if (string.IsNullOrEmpty(privacyJs) || !privacyJs.Contains(ConfigMarker, StringComparison.Ordinal) ||
            !privacyJs.Contains(CssMarker, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("privacy.js doesn't have the places for its settings and stylesheet.");
        }

        return privacyJs
            .Replace(ConfigMarker, Json(config), StringComparison.Ordinal)
            .Replace(CssMarker, Json(privacyCss ?? ""), StringComparison.Ordinal)
            .Replace(WallMarker, wallCss == null ? "null" : Json(wallCss), StringComparison.Ordinal);
    }

    // Injected scripts load in every frame, embedded ones included, so each one re-checks that it runs in WhatsApp's own top frame.
    public static string ForWhatsAppTopFrame(string script) =>
        "if (window === window.top && location.origin === " + Json(Origin) + ") {\n" + script + "\n}\n";

    /// <summary>
    /// The shim comes first so window.veilNative exists before bridge.js runs, the same order as at
    /// document start.
    /// </summary>
    public static string BridgeNow(string bridgeJs) => ForWhatsAppTopFrame(NativeShim) + ForWhatsAppTopFrame(bridgeJs);

    public static string PrivacyNow(string privacyJs, string privacyCss, PrivacyState state, string? wallCss = null) =>
        ForWhatsAppTopFrame(PrivacySource(privacyJs, privacyCss, LiveConfig(state), wallCss));

    // Throws if blurring can't be installed, so a missing building block shows as a clear error instead of an unprotected, nearly blank window.
    public static IReadOnlyList<string> DocumentStartScripts(string bridgeJs, string privacyJs, string privacyCss, VeilSettings settings, string? wallCss = null) => new[]
    {
        ForWhatsAppTopFrame(NativeShim),
        ForWhatsAppTopFrame(bridgeJs),
        ForWhatsAppTopFrame(PrivacySource(privacyJs, privacyCss, SettingsConfig(settings), wallCss)),
        ForWhatsAppTopFrame(SettleOnShow),
    };

    /// <summary>
    /// null becomes the script literal null; anything else goes in as a JSON string.
    /// </summary>
    public static string SetWall(string? wallCss) => "window.__veil && window.__veil.setWall(" + (wallCss == null ? "null" : Json(wallCss)) + ")";
    public static string InsertText(string text) => "window.__veil ? window.__veil.insertText(" + Json(text) + ") : false";
    public static string PushExpression(IDictionary<string, object?> liveConfig) => "window.__veil && window.__veil.set(" + Json(liveConfig) + ")";

    public static ProbeResult ParseProbe(string? executeScriptResult)
    {
        var value = ScriptResult.AsString(executeScriptResult);
        if (value is null)
        {
            // default is all false: not on WhatsApp, nothing installed.
            return default;
        }

        if (!value.StartsWith(Origin + ",", StringComparison.Ordinal))
        {
            return default;
        }

        var parts = value[(Origin.Length + 1)..].Split(',');
        // Anything but exactly two parts after the origin counts as not on WhatsApp.
        return parts.Length == 2 ? new ProbeResult(true, parts[0] == "object", parts[1] == "object") : default;
    }

    public static string ClickNotification(string id) => "window.__veilBridge && window.__veilBridge.click(" + Json(id) + ")";
    // Blob content out as a native download, through a temporary hidden link that is clicked and removed again.
    public static string DownloadBlob(string blobUrl) =>
        "(() => { const a = document.createElement('a'); a.href = " + Json(blobUrl) + "; a.download = ''; a.style.display = 'none'; (document.body || document.documentElement).appendChild(a); a.click(); a.remove(); })()";
}
