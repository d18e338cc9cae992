/*
 * Holds the app's logic that sits outside the window: the settings record and its repair, the
 * close and keyboard-shortcut decisions, window placement across monitors, zoom steps, and
 * unwrapping a JSON string result. VeilSettings is the shared state, and Normalize pulls its
 * values back inside the ranges that WindowPlacement.Resolve and ZoomSteps expect.
 * WindowPlacement.Remember stores sizes divided by the display scale and Resolve multiplies them
 * back, so both calls need the same kind of scale value. Nothing here depends on Windows.Forms.
 */
using System.Globalization;
using System.Text.Json;
using Valnovik.Common;

namespace VeilBasic;

public static class ScriptResult
{
    /// <summary>
    /// Returns text only when the whole input is a single JSON string value. "\"hi\"" gives hi,
    /// while 42, null, an object, blank input or malformed JSON all give null.
    /// </summary>
    public static string? AsString(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() : null;
        }
        catch (JsonException)
        {
            // Malformed input is treated like a non-string result rather than passed on as an
            // exception.
            return null;
        }
    }
}

/// <summary>
/// Property initialisers give each value its default. Normalize pulls values that came in out of
/// range back inside.
/// </summary>
public sealed class VeilSettings
{
    /// <summary>
    /// These are the default quick replies for each language. Normalize swaps one list for the
    /// other only while the stored replies still match the other language's defaults exactly.
    /// </summary>
    public static readonly string[] QuickEn = ["On my way!", "I'll call you back shortly.", "Thank you!"];
    public static readonly string[] QuickAr = ["أنا في الطريق!", "سأعاود الاتصال بك بعد قليل.", "شكرًا لك!"];

    public bool PrivacyEnabled { get; set; } = true;
    /// <summary>
    /// Starts on the Strict preset's categories, with the blur on.
    /// </summary>
    public List<string> Categories { get; set; } = Presets.Categories(Presets.Strict);
    public double BlurStrength { get; set; } = 8;
    public bool RevealOnHover { get; set; } = true;
    public double HoverDelay { get; set; } = 150;
    public bool Animations { get; set; } = true;
    public string PeekKey { get; set; } = PeekKeys.Control;
    public string CustomCss { get; set; } = "";
    public bool ShieldOnDeactivate { get; set; } = true;
    public bool ShieldOnMouseExit { get; set; }
    public bool ShieldOnIdle { get; set; } = true;
    public int IdleSeconds { get; set; } = 90;
    public bool HideFromCapture { get; set; } = true;
    public bool LockOnLaunch { get; set; } = true;
    public bool LockOnSleep { get; set; } = true;
    public bool LockAfterIdle { get; set; } = true;
    public int LockIdleMinutes { get; set; } = 5;
    public bool LockEnabled { get; set; }
    public bool LockDefaultApplied { get; set; }
    public bool PanicEnabled { get; set; } = true;
    public uint PanicModifiers { get; set; } = 7;
    public uint PanicKey { get; set; } = 86;
    public string PanicAction { get; set; } = PanicActions.Cover;
    public string NotificationContent { get; set; } = NotificationLevels.SenderOnly;
    public DateTime? NotificationsPausedUntil { get; set; }
    public string ThemePreset { get; set; } = "whatsapp";
    /// <summary>#RRGGBB override of the WhatsApp green, ignored unless valid.</summary>
    public string AccentColor { get; set; } = "";
    public string WallpaperKind { get; set; } = "default";
    public string WallpaperColor { get; set; } = "#0B141A";
    public string WallpaperGradient { get; set; } = "aurora";
    public double WallpaperImageStamp { get; set; }
    public double WallpaperDim { get; set; } = 0.25;
    public string BubbleOutColor { get; set; } = "";
    public string BubbleInColor { get; set; } = "";
    public string FontChoice { get; set; } = "default";
    public string CustomFontName { get; set; } = "";
    public List<string> QuickReplies { get; set; } = [.. QuickEn];
    public List<string> HiddenChatHashes { get; set; } = [];
    public string HiddenChatSalt { get; set; } = "";
    public List<ScheduledMessage> ScheduledMessages { get; set; } = [];
    public string DownloadFolder { get; set; } = "";
    public bool AskWhereToSave { get; set; }
    public List<Account> Accounts { get; set; } = [new()];
    public string ActiveAccount { get; set; } = "main";
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotificationSound { get; set; } = true;
    public bool TaskbarBadge { get; set; } = true;
    public bool TrayIcon { get; set; } = true;
    public bool KeepRunning { get; set; } = true;
    public bool FloatingEyeTipShown { get; set; }
    public bool KeepRunningTipShown { get; set; }
    public bool FloatingEye { get; set; } = true;
    /// <summary>
    /// An Arabic UI culture starts in Arabic; every other culture gets English.
    /// </summary>
    public string Language { get; set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";

    // The eye: a small button that toggles the blur, draggable anywhere.
    // Proportions of the WebView, so the eye keeps its place through a resize.
    public double FloatingEyeX { get; set; } = 1;
    public double FloatingEyeY { get; set; } = 0.42;

    // Where the window sits, for the next launch.
    public bool HasWindowPlacement { get; set; }
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    // How big the text and the picture appear. 1 is the real size.
    public double Zoom { get; set; } = 1;

    /// <summary>Fixes what a damaged or hand-edited file left wrong.</summary>
    public VeilSettings Normalize()
    {
        Categories = BlurCategories.Clean(Categories);
        // For example, 50 becomes 30, 1 becomes 2, and NaN or infinity becomes 8.
        BlurStrength = double.IsFinite(BlurStrength) ? Math.Clamp(BlurStrength, 2, 30) : 8;
        HoverDelay = double.IsFinite(HoverDelay) ? Math.Clamp(HoverDelay, 0, 1000) : 150;
        PeekKey = PeekKeys.Normalize(PeekKey);
        // Ints need no finiteness check: 5 becomes 15 and 7200 becomes 3600.
        IdleSeconds = Math.Clamp(IdleSeconds, 15, 3600);
        LockIdleMinutes = Math.Clamp(LockIdleMinutes, 1, 240);
        PanicAction = PanicActions.Normalize(PanicAction);
        NotificationContent = NotificationLevels.Normalize(NotificationContent);
        WallpaperDim = double.IsFinite(WallpaperDim) ? Math.Clamp(WallpaperDim, 0, 0.85) : 0.25;
        QuickReplies ??= [];
        // Blank entries are dropped once a null list has been replaced by an empty one.
        QuickReplies.RemoveAll(string.IsNullOrWhiteSpace);
        // Only an untouched default list is translated. If the user edited even one reply, the
        // sequence no longer matches and the list is kept.
        if (QuickReplies.SequenceEqual(Language == "ar" ? QuickEn : QuickAr))
            QuickReplies = [.. Language == "ar" ? QuickAr : QuickEn];
        HiddenChatHashes ??= [];
        // A random salt is made only when none is stored, so an existing salt is never replaced
        // here.
        if (string.IsNullOrEmpty(HiddenChatSalt)) HiddenChatSalt = Guid.NewGuid().ToString();
        ScheduledMessages ??= [];
        Accounts ??= [];
        // When no account has the Id main, a new default account is put at the front of the list.
        if (!Accounts.Exists(a => a.Id == "main")) Accounts.Insert(0, new());
        // An ActiveAccount that names no account in the list falls back to main.
        if (!Accounts.Exists(a => a.Id == ActiveAccount)) ActiveAccount = "main";
        Zoom = ZoomSteps.Clamp(Zoom);
        // The eye position stays a fraction from 0 to 1. A non-finite value returns to its default
        // of 1 across and 0.42 down.
        FloatingEyeX = Fraction(FloatingEyeX, 1);
        FloatingEyeY = Fraction(FloatingEyeY, 0.42);
        // A negative stored size drops the remembered placement, so Resolve returns null. A zero
        // size is left for Resolve, which raises it to the minimum.
        if (WindowWidth < 0 || WindowHeight < 0) HasWindowPlacement = false;
        return this;
    }

    private static double Fraction(double value, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : fallback;
}

public static class CloseBehavior
{
    /// <summary>
    /// With keep-running off the window always quits, whatever the tray setting. With it on, the
    /// window hides to the tray only when the tray icon is enabled, and otherwise minimises.
    /// </summary>
    public static CloseAction Decide(bool keepRunning, bool trayIcon) =>
        !keepRunning ? CloseAction.Quit
        : !trayIcon ? CloseAction.Minimize
        : CloseAction.HideToTray;
}

/// <summary>What a keyboard shortcut asks the window to do.</summary>
public enum ShortcutAction
{
    None,
    TogglePrivacy,
    CoverNow,
    Reload,
    ActualSize,
    ZoomIn,
    ZoomOut,
    Settings,
    FullScreen,
}

/// <summary>
/// The window's keyboard shortcuts, independent of Windows.Forms so the rules can
/// be tested apart from the window and from WebView2 (which takes the keyboard
/// first and never offers the event to the form when it acts).
/// </summary>
public static class Shortcuts
{
    // Windows virtual-key codes, kept here too so this file stays free of Forms.
    private const int VkP = 0x50, VkH = 0x48, VkR = 0x52;
    private const int VkD0 = 0x30, VkNumpad0 = 0x60;
    private const int VkAdd = 0x6B, VkSubtract = 0x6D;
    private const int VkF5 = 0x74, VkF11 = 0x7A;
    private const int VkOemPlus = 0xBB, VkOemComma = 0xBC, VkOemMinus = 0xBD;

    /// <summary>
    /// The action a key press asks for, or <see cref="ShortcutAction.None"/>.
    /// Alt is never a shortcut: Alt+= and friends belong to other programs.
    /// </summary>
    public static ShortcutAction Resolve(int virtualKey, bool ctrl, bool shift, bool alt)
    {
        // Any press with Alt gives None before anything else is checked.
        if (alt) return ShortcutAction.None;
        // Ctrl+Shift+P and Ctrl+Shift+H are tested first. Every other Ctrl+Shift key falls through
        // to the Ctrl table below.
        if (ctrl && shift)
        {
            if (virtualKey == VkP) return ShortcutAction.TogglePrivacy;
            if (virtualKey == VkH) return ShortcutAction.CoverNow;
        }
        // Inside the Ctrl table, Shift cancels every key except plus, so Ctrl+Shift+= still zooms
        // in. Any key not listed, including F5 and F11, gives None while Ctrl is held.
        if (ctrl)
            return virtualKey switch
            {
                VkR => shift ? ShortcutAction.None : ShortcutAction.Reload,
                VkD0 or VkNumpad0 => shift ? ShortcutAction.None : ShortcutAction.ActualSize,
                VkAdd or VkOemPlus => ShortcutAction.ZoomIn,
                VkSubtract or VkOemMinus => shift ? ShortcutAction.None : ShortcutAction.ZoomOut,
                VkOemComma => shift ? ShortcutAction.None : ShortcutAction.Settings,
                _ => ShortcutAction.None,
            };
        // Bare F5 and F11 act only when neither Ctrl nor Shift is held.
        if (!shift && virtualKey == VkF5) return ShortcutAction.Reload;
        if (!shift && virtualKey == VkF11) return ShortcutAction.FullScreen;
        return ShortcutAction.None;
    }
}

/// <summary>The product's names, texts and links.</summary>
public static class VeilProduct
{
    public static readonly ProductInfo Info = new(
        "Veil E2", "VeilE2", "veil-e2", "2.0.50", "I5VF-D3CW-6B3A-J2KD");

    public const string LicenceAppId = "veil-e2";
    public const string DownloadsSubfolder = "Veil E2";
    public const string Tagline = "A WhatsApp Web privacy screen";
    public const string NotAffiliated = "Not affiliated with WhatsApp or Meta.";

    public const string AboutText =
        "Veil E2, the second edition of Veil: a WhatsApp Web privacy screen for Windows. It shows WhatsApp Web and blurs what people around you could read. Your chats go only to web.whatsapp.com, never to VALNOVIK. Translation runs on this PC.\n\n" + NotAffiliated;

    public const string WhatsAppHelpUrl = "https://faq.whatsapp.com/";
    public const string WebView2RuntimeUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
}

/// <summary>A rectangle in screen pixels.</summary>
public readonly record struct Box(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are one past the last pixel: a box at X 10 with Width 5 has Right 15.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>The part both boxes share, or an empty box when they do not touch.</summary>
    public Box Overlap(Box other)
    {
        // For example, (0,0,100,100) and (50,50,100,100) share (50,50,50,50).
        int left = Math.Max(X, other.X);
        int top = Math.Max(Y, other.Y);
        int right = Math.Min(Right, other.Right);
        int bottom = Math.Min(Bottom, other.Bottom);
        // Boxes that only touch along an edge, or do not meet at all, give the default all-zero
        // box.
        if (right <= left || bottom <= top) return default;
        return new Box(left, top, right - left, bottom - top);
    }
}

/// <summary>Where the window opens, kept on a screen that is still there.</summary>
public static class WindowPlacement
{
    public const int DefaultWidth = 1240;
    public const int DefaultHeight = 820;
    public const int MinWidth = 780;
    public const int MinHeight = 540;
    private const int MinVisibleWidth = 160;
    private const int MinVisibleHeight = 60;

    /// <summary>
    /// The remembered bounds, moved onto the work area that shows most of them, or
    /// centred on the first work area when none shows enough. Null when nothing was remembered.
    /// </summary>
    public static Box? Resolve(VeilSettings settings, IReadOnlyList<Box> workAreas, double scale)
    {
        // Returns null when no placement was remembered or no work area is known.
        if (!settings.HasWindowPlacement || workAreas.Count == 0) return null;
        // A non-finite scale, or one below 0.5, is taken as 1.
        if (!double.IsFinite(scale) || scale < 0.5) scale = 1;

        int minWidth = (int)Math.Round(MinWidth * scale);
        int minHeight = (int)Math.Round(MinHeight * scale);
        // Stored sizes are unscaled, so they are raised to the minimum first and then scaled. At
        // scale 1.5, a stored 1000 gives 1500 and a stored 500 gives 780 × 1.5 = 1170.
        int width = Math.Max(minWidth, (int)Math.Round(Math.Max(settings.WindowWidth, MinWidth) * scale));
        int height = Math.Max(minHeight, (int)Math.Round(Math.Max(settings.WindowHeight, MinHeight) * scale));
        var wanted = new Box(settings.WindowX, settings.WindowY, width, height);

        Box? best = null;
        long bestArea = 0;
        foreach (Box area in workAreas)
        {
            Box shared = wanted.Overlap(area);
            long size = (long)shared.Width * shared.Height;
            // A screen is chosen only if it shares the largest area with the window and shows at
            // least 160 by 60 pixels of it. On a tie, the earlier work area stays chosen.
            if (size > bestArea && shared.Width >= MinVisibleWidth && shared.Height >= MinVisibleHeight)
            {
                bestArea = size;
                best = area;
            }
        }

        if (best is Box screen)
        {
            // The window shrinks to fit the chosen screen, and then its corner is clamped so the
            // whole window lies on that screen. Math.Max keeps the clamp's upper bound no lower
            // than its lower bound.
            width = Math.Min(width, screen.Width);
            height = Math.Min(height, screen.Height);
            int x = Math.Clamp(wanted.X, screen.X, Math.Max(screen.X, screen.Right - width));
            int y = Math.Clamp(wanted.Y, screen.Y, Math.Max(screen.Y, screen.Bottom - height));
            return new Box(x, y, width, height);
        }

        // When no screen shows enough, the window is centred on the first work area. At
        // 0,0,1920,1040, a 1240 by 820 window lands at 340,110.
        Box first = workAreas[0];
        width = Math.Min(width, first.Width);
        height = Math.Min(height, first.Height);
        return new Box(first.X + (first.Width - width) / 2, first.Y + (first.Height - height) / 2, width, height);
    }

    /// <summary>The first-launch size, centred on the work area.</summary>
    public static Box Default(Box workArea, double scale)
    {
        // At scale 1.25 the size is 1550 by 1025, cut down to the work area if larger, and then
        // centred.
        if (!double.IsFinite(scale) || scale < 0.5) scale = 1;
        int width = Math.Min((int)Math.Round(DefaultWidth * scale), workArea.Width);
        int height = Math.Min((int)Math.Round(DefaultHeight * scale), workArea.Height);
        return new Box(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height);
    }

    /// <summary>Stores the normal bounds, with the size in unscaled pixels.</summary>
    public static void Remember(VeilSettings settings, Box normalBounds, double scale, bool maximized)
    {
        if (!double.IsFinite(scale) || scale < 0.5) scale = 1;
        // Empty or negative bounds are ignored, so they never overwrite a stored placement.
        if (normalBounds.Width <= 0 || normalBounds.Height <= 0) return;
        settings.HasWindowPlacement = true;
        settings.WindowX = normalBounds.X;
        settings.WindowY = normalBounds.Y;
        // The size is divided by the scale, but the position is stored as given. At 1.5, a
        // 1500-pixel width is stored as 1000, and Resolve multiplies it back.
        settings.WindowWidth = (int)Math.Round(normalBounds.Width / scale);
        settings.WindowHeight = (int)Math.Round(normalBounds.Height / scale);
        settings.WindowMaximized = maximized;
    }
}

/// <summary>The zoom levels the window allows.</summary>
public static class ZoomSteps
{
    /// <summary>
    /// Min and Max bound every zoom, and the slider range of 0.7 to 1.5 lies inside them.
    /// </summary>
    public const double Min = 0.5;
    public const double Max = 2;
    public const double Step = 0.1;
    public const double Actual = 1;
    public const double SliderMin = 0.7;
    public const double SliderMax = 1.5;

    /// <summary>
    /// NaN or infinity resets to actual size instead of being clamped.
    /// </summary>
    public static double Clamp(double zoom) =>
        double.IsFinite(zoom) ? Math.Clamp(zoom, Min, Max) : Actual;

    /// <summary>
    /// Rounding to hundredths keeps repeated steps on clean values such as 1.1 and 1.2 instead of
    /// letting binary error build up. In(2) and Out(0.5) stay at their limits.
    /// </summary>
    public static double In(double zoom) => Clamp(Math.Round((Clamp(zoom) + Step) * 100) / 100);

    public static double Out(double zoom) => Clamp(Math.Round((Clamp(zoom) - Step) * 100) / 100);

    /// <summary>
    /// For example, Percent(1.1) gives 110.
    /// </summary>
    public static int Percent(double zoom) => (int)Math.Round(Clamp(zoom) * 100);
}
