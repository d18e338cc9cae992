namespace VeilBasic;

/// <summary>
/// What closing the window does.
/// </summary>
public enum CloseAction
{
    /// <summary>Close the app.</summary>
    Quit,
    /// <summary>Stay running in the notification area.</summary>
    HideToTray,
    /// <summary>Minimise to taskbar.</summary>
    Minimize,
}

/// <summary>What the main form is doing.</summary>
public enum LoadState
{
    /// <summary>
    /// Start waits until the state leaves this one.
    /// </summary>
    Loading,
    Ready,
    Offline,
    RuntimeMissing,
    StartFailed,
}

/// <summary>What a keyboard gesture decided about the cursor.</summary>
public enum KeyboardMove
{
    /// <summary>
    /// The gesture leaves the pointer alone; nothing is saved or given back.
    /// </summary>
    None,
    /// <summary>Entering from the keyboard: save the pointer, warp it to the window, hide it.</summary>
    SaveCursorAndTake,
    /// <summary>Leaving from the keyboard: put the pointer back where Tab found it.</summary>
    GiveBack,
}

/// <summary>What to do with a link clicked inside the window.</summary>
public enum LinkAction
{
    Allow,
    OpenInBrowser,
    SaveFile,
    Ignore,
}
