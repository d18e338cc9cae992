using System.Globalization;

namespace VeilBasic;

/// <summary>
/// What the window should be showing. Pure data and transitions, no Windows.Forms, so
/// every privacy rule the app promises can be tested without a window.
/// </summary>
public sealed class PrivacyState
{
    public const string BlurSummary =
        "Chat list, photos and statuses are private; open chats stay readable";

    // Shown when the eye turns the blur back on after it was off.
    public const string BlurIsOnToast = "Blur is on";

    // Shown once, when the user first reveals an open chat and would otherwise not
    // know how to blur it again.
    public const string EyeTipToast =
        "Showing everything — click the eye again to blur. Drag it to move it.";

    private readonly VeilSettings _settings;

    public PrivacyState(VeilSettings settings) =>
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public VeilSettings Settings => _settings;

    public string LoadMessage { get; private set; } = "";

    /// <summary>Whether the round show/hide-rail-toggle button is on screen (it can be tucked away).</summary>
    public bool RailEyeShown { get; private set; } = true;

    /// <summary>Something changed and the window should apply <see cref="Cover"/> again.</summary>
    public event EventHandler Changed;

    /// <summary>
    /// The user asked the whole window to go dark. Immediate and deliberate: the
    /// thing WhatsApp's own side-screen does not do.
    /// </summary>
    public bool ContentHidden { get; private set; }

    /// <summary>
    /// Locked with the user's own password. Distinct from <see cref="ContentHidden"/>,
    /// which this gate also reuses so the two can never show at once.
    /// </summary>
    public bool Locked { get; private set; }

    /// <summary>
    /// The pointer is inside a blurred layer and that layer opted into revealing
    /// on hover. The hover-delay timer in the window decides when this becomes true.
    /// </summary>
    public bool Peeking { get; private set; }

    /// <summary>Whether hidden chats are currently shown instead of refused.</summary>
    public bool HiddenChatsRevealed { get; private set; }

    /// <summary>Where the WhatsApp Web page has got to.</summary>
    public LoadState Load { get; private set; }

    public int Unread { get; private set; }

    /// <summary>The user asked to show everything until they change their mind.</summary>
    public bool Clear { get; private set; }

    /// <summary>
    /// Whether the blur layers are actually being drawn. False when the blur is off
    /// or when the reveal-everything switch is on; this is the state the eye reads.
    /// </summary>
    public bool Blurring => _settings.PrivacyEnabled && !Clear;

    /// <summary>
    /// What fills the window right now. A lock or an explicit cover hides
    /// everything; otherwise the cover follows how far the page has loaded.
    /// </summary>
    public Cover Cover
    {
        get
        {
            // A lock or an explicit cover beats every load state, so a page that goes offline or
            // reloads never brings the window out from behind the cover.
            if (Locked || ContentHidden) return Cover.Hidden;
            return Load switch
            {
                LoadState.Loading => Cover.Loading,
                LoadState.Offline => Cover.Offline,
                LoadState.RuntimeMissing => Cover.RuntimeMissing,
                LoadState.StartFailed => Cover.StartFailed,
                _ => Cover.None,
            };
        }
    }

    /// <summary>True when the page must not be shown at all.</summary>
    public bool HidesContent => Cover == Cover.Hidden;

    /// <summary>
    /// True when focus must not land in the page: its inputs would take keystrokes
    /// that are meant for the cover or for WhatsApp's own lock screen.
    /// </summary>
    public bool BlocksKeyboard => HidesContent;

    /// <summary>Whether the click-to-peek layers should reveal while the pointer is over them.</summary>
    public bool Peek => (Clear || Peeking) && _settings.PrivacyEnabled;

    public void SetLocked(bool on)
    {
        // Setting the value it already has returns before Raise, so listeners see no Changed event
        // for a repeated call.
        if (Locked == on) return;
        Locked = on;
        // Locking drops a running peek and any revealed hidden chats. After unlocking, the window
        // comes back blurred rather than as it was before the lock.
        if (on)
        {
            Peeking = false;
            HiddenChatsRevealed = false;
        }
        Raise();
    }

    public void SetPeeking(bool on)
    {
        if (Peeking == on) return;
        // A peek cannot start while the content is hidden. Ending one is still allowed, so a peek
        // never stays stuck on.
        if (on && HidesContent) return;
        Peeking = on;
        Raise();
    }

    public void SetHiddenChatsRevealed(bool on)
    {
        if (HiddenChatsRevealed == on) return;
        HiddenChatsRevealed = on;
        Raise();
    }

    public void SetLoad(LoadState load, string message = "")
    {
        if (Load == load && LoadMessage == message) return;
        Load = load;
        // The stored message is never null. A null message compares unequal to a stored empty one,
        // so it raises once and then stores an empty string.
        LoadMessage = message ?? "";
        Raise();
    }

    public void SetContentHidden(bool on)
    {
        if (ContentHidden == on) return;
        ContentHidden = on;
        Raise();
    }

    /// <summary>Records the current unread count. Returns true exactly when that takes the count to zero, from above zero: the unread messages have been read.</summary>
    public bool SetUnread(int count)
    {
        // The result is true only on the step down to zero. For example, 3 then 0 gives true, but
        // 0 then 0 gives false, and so does -1 then 0. A negative count is stored as it is (see
        // BadgeText).
        int previous = Unread;
        if (previous != count)
        {
            Unread = count;
            Raise();
        }
        return count == 0 && previous > 0;
    }

    // -- The floating eye -------------------------------------------------

    /// <summary>
    /// What a click on the eye does: undo a reveal, or else turn the blur on or off.
    /// </summary>
    public void TogglePrivacy()
    {
        // While a reveal is on, a click only ends it and leaves PrivacyEnabled as it was.
        if (Clear) { Clear = false; Raise(); return; }
        _settings.PrivacyEnabled = !_settings.PrivacyEnabled;
        Raise();
    }

    /// <summary>Reveal everything until the user asks for the blur back. Returns the one-time tip when the user has not been told how to undo a reveal.</summary>
    public string? ToggleClear()
    {
        // From Blur off, this turns the blur on instead of revealing, and the caller gets
        // BlurIsOnToast rather than the tip.
        if (!_settings.PrivacyEnabled)
        {
            _settings.PrivacyEnabled = true;
            Clear = false;
            Raise();
            return BlurIsOnToast;
        }
        Clear = !Clear;
        // The tip comes back only on a change into a reveal while the flag is unset. The flag is
        // set here, so later reveals return null.
        string? tip = Clear && !_settings.FloatingEyeTipShown ? EyeTipToast : null;
        if (tip is not null) _settings.FloatingEyeTipShown = true;
        Raise();
        return tip;
    }

    /// <summary>
    /// The master blur switch, shown next to the eye instead of the eye itself.
    /// Turning it on undoes a reveal; turning it off blurs nothing at all.
    /// </summary>
    public void SetBlurSwitch(bool on)
    {
        // Both positions end a reveal, so the switch never leaves Clear set.
        if (on)
        {
            Clear = false;
            _settings.PrivacyEnabled = true;
        }
        else
        {
            Clear = false;
            _settings.PrivacyEnabled = false;
        }
        Raise();
    }

    /// <summary>Turns a preset off or onto its categories, which is what the privacy menu's presets do.</summary>
    public void ApplyPreset(string preset)
    {
        // Off only disables the blur. It keeps the stored categories and does not touch Clear.
        if (preset == Presets.Off) _settings.PrivacyEnabled = false;
        else
        {
            _settings.Categories = Presets.Categories(preset);
            _settings.PrivacyEnabled = true;
            Clear = false;
        }
        Raise();
    }

    /// <summary>A checkbox in the privacy menu's category list. Ticking any box asks for Custom.</summary>
    public void TapCategory(string id)
    {
        // Cleaned before the membership test and cleaned again before storing, so a duplicate or
        // unknown id never reaches the settings.
        List<string> now = BlurCategories.Clean(_settings.Categories);
        // Starting from Off, ticking a category is what the user is asking for:
        // its result is Custom and the blur must show it, not just store it.
        if (!_settings.PrivacyEnabled)
        {
            // Example: blur off with Strict's categories stored. Ticking one box leaves only that
            // box, not Strict plus that box.
            now.Clear();   // every box showed unticked
            if (!now.Contains(id)) now.Add(id);
            _settings.PrivacyEnabled = true;
        }
        else if (now.Contains(id)) now.Remove(id);
        else now.Add(id);
        _settings.Categories = BlurCategories.Clean(now);
        Raise();
    }

    /// <summary>Whether a category will be under the blur if the blur is on.</summary>
    public bool IsBlurring(string id) =>
        _settings.PrivacyEnabled && BlurCategories.Clean(_settings.Categories).Contains(id);

    /// <summary>
    /// This asks for the opposite of HidesContent. While locked with no explicit cover it asks for
    /// false, which is already the value, so nothing changes and the lock stays.
    /// </summary>
    public void CoverNow() => SetContentHidden(!HidesContent);

    /// <summary>
    /// Called when the window closes. Deliberately changes nothing.
    /// </summary>
    public void WindowClosed() { }

    public void SettingsChanged() => Raise();

    private void Raise()
    {
        // A reveal never outlives a cover or lock. This runs on every change, before any listener
        // reads the state, so the blur is back when the content returns.
        if (Clear && HidesContent) Clear = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // -- What the window reads on screen -------------------------------

    /// <summary>What the eye says on its button, and therefore what a screen reader announces.</summary>
    public string PillText =>
        Clear ? "Showing all"
        : _settings.PrivacyEnabled ? PresetText()
        : "Blur off";

    /// <summary>Which preset the user has effectively chosen, for the menu and the preset strip.</summary>
    public string Summary => PresetSummary();

    /// <summary>The text of the privacy menu item that reveals everything until told otherwise.</summary>
    public string ClearItemText => !Clear ? "Show everything" : "Blur everything again";

    /// <summary>
    /// Only offered while the blur is on. From Blur off, ToggleClear would turn the blur on
    /// instead.
    /// </summary>
    public bool ClearItemEnabled => _settings.PrivacyEnabled;

    /// <summary>The menu item and the Hide content button on the start screen.</summary>
    public string CoverItemText => !Locked ? HidesContent ? "Reveal content" : "Hide content now" : "Unlock…";

    /// <summary>What the Hide content button on the start screen says.</summary>
    public string CoverButtonText => Locked ? "Unlock" : HidesContent ? "Reveal content" : "Cover window";

    /// <summary>
    /// What the eye's button is called. Naming it for what the user will do by
    /// clicking it, because the old fixed word "Hide" was wrong while hiding: clicking
    /// it then revealed everything.
    /// </summary>
    public string EyeAccessibleName => Blurring ? "Show everything" : "Blur everything again";

    /// <summary>Whether the eye is on screen at all: it hides with the cover and shows again when content returns.</summary>
    public bool EyeVisible => (_settings.FloatingEye || !RailEyeShown) && Cover == Cover.None;

    /// <summary>
    /// Both are set together only through SetE2Hide.
    /// </summary>
    public bool ListHidden { get; private set; }
    public bool ChatHidden { get; private set; }

    /// <summary>The window's state in one call, so it can check for a change without reading both values.</summary>
    public void SetE2Hide(bool list, bool chat)
    {
        if (ListHidden == list && ChatHidden == chat) return;
        ListHidden = list;
        ChatHidden = chat;
        Raise();
    }

    /// <summary>The eye's name when a chat is on screen, where it toggles that chat.</summary>
    public string ChatEyeAccessibleName => ChatHidden ? "Show the open chat" : "Hide the open chat";

    /// <summary>Set when the user opens a chat, so the eye can switch name: on the list it toggles the list, in a chat it toggles that chat.</summary>
    public bool? ChatOnScreen { get; private set; }

    /// <summary>Called with the chat open or closed, so the eye can switch name.</summary>
    public void SetChatOnScreen(bool? onScreen)
    {
        if (ChatOnScreen == onScreen) return;
        ChatOnScreen = onScreen;
        Raise();
    }

    /// <summary>
    /// The eye for the current window: its highlight and its name. This is in one place,
    /// because the window can ask after either one on its own and both are decided here
    /// against the state the eye was last shown.
    /// </summary>
    public (bool Highlighted, string Name) EyeLook(bool e2) =>
        e2 && ChatOnScreen == true ? (!ChatHidden, ChatEyeAccessibleName)
        : (!Blurring, EyeAccessibleName);

    public void SetRailEyeShown(bool shown)
    {
        if (RailEyeShown == shown) return;
        RailEyeShown = shown;
        Raise();
    }

    /// <summary>
    /// A zero or negative count shows just the app name. Example: 4 gives "Veil E2 — 4 unread" when
    /// given that name.
    /// </summary>
    public string WindowTitle(string appName) =>
        Unread <= 0 ? appName : $"{appName} — {Unread} unread";

    /// <summary>What the taskbar count should read, or null when it should read nothing.</summary>
    public string? BadgeText
    {
        get
        {
            if (!_settings.TaskbarBadge) return null;
            // 150 shows "99+" and 7 shows "7", with invariant digits. Zero shows nothing and a
            // negative count shows a dot.
            if (Unread > 99) return "99+";
            if (Unread > 0) return Unread.ToString(CultureInfo.InvariantCulture);
            return Unread < 0 ? "•" : null;
        }
    }

    // -- The privacy menu, what the window writes back ------------------

    /// <summary>
    /// What the panel shows for the summary and highlights in the list: which preset
    /// the user has actually chosen, not the strength of the layer underneath it. An
    /// unknown set of categories reads as Custom, and the blur being off wins over it.
    /// </summary>

    private string PresetText() => Presets.Active(true, _settings.Categories) is { } active && active != "custom" ? Presets.Title(active) : "Custom";

    /// <summary>
    /// While revealing, the summary describes the reveal instead of the preset underneath it.
    /// </summary>
    private string PresetSummary() => Clear
        ? "Showing everything until you click the eye again or close the window"
        : Presets.Summary(Presets.Active(_settings.PrivacyEnabled, _settings.Categories));
}
