/*
 * Builds the window's menu bar and the tray icon's menu out of two helpers, Item and SubMenu,
 * which translate each caption and turn a click into a plain Action. BuildMenus adds the Privacy
 * and Chat menus, a View menu for reload, zoom and full screen, and a menu named after the
 * product, and then hands off to AddPrivacyStrip. BuildTray gives the tray icon a short menu of
 * window commands. The licence caption follows the licence mode and days the form holds.
 */
using Valnovik.Common;

namespace VeilBasic;

// The menu bar, the tray icon and the Veil E2 menu's commands.
internal sealed partial class MainForm
{
    private readonly ToolStripMenuItem _licenceItem = new();

    private void BuildMenus()
    {
        _menu.Items.Add(PrivacyMenu());
        _menu.Items.Add(ChatMenu());
        _menu.Items.Add(SubMenu("View",
            Item("Reload", "F5", () => _web.Reload()),
            Item("Zoom in", "Ctrl++", () => Zoom(ZoomSteps.In(_settings.Zoom))),
            Item("Zoom out", "Ctrl+-", () => Zoom(ZoomSteps.Out(_settings.Zoom))),
            Item("Actual size", "Ctrl+0", () => Zoom(ZoomSteps.Actual)),
            Item("Full screen", "F11", ToggleFullScreen)));
        // The licence item is a bare field rather than one made by Item, so its click is wired
        // here and no caption is set on it at this point.
        _licenceItem.Click += (_, _) => ShowLicence();
        _menu.Items.Add(SubMenu(Program.Product.DisplayName,
            Item("Settings…", "Ctrl+,", ShowSettings),
            _licenceItem,
            Item("Copy Diagnostics", null, CopyDiagnostics),
            Item("Erase local data…", null, () => EraseData(this)),
            new ToolStripSeparator(),
            Item("WhatsApp help", null, () => Links.OpenExternally(VeilProduct.WhatsAppHelpUrl, this)),
            Item("About Veil E2", null, ShowAbout),
            new ToolStripSeparator(),
            Item("Quit", null, Quit)));
        // Runs after the menus are added, so the right-aligned cover button and pill join a strip
        // that already holds every menu.
        AddPrivacyStrip();
    }

    private void BuildTray()
    {
        _tray.Icon = _icon;
        _tray.ContextMenuStrip = new ContextMenuStrip();
        _tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[]
        {
            Item("Open Veil E2", null, BringForward),
            Item("Cover window", null, CoverOrReveal),
            Item("Settings…", null, ShowSettings),
            new ToolStripSeparator(),
            Item("Quit", null, Quit),
        });
        _tray.DoubleClick += (_, _) => BringForward();
    }

    /// <summary>
    /// Show comes first because Panic can hide the window into the tray, and a minimized window is
    /// restored before Activate so it actually comes forward.
    /// </summary>
    private void BringForward()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The day count is formatted with the invariant culture. For example, mode "trial" with 3 days
    /// gives "Licence… (trial, 3 days left)", and an empty or unknown mode gives plain "Licence…".
    /// </summary>
    private string LicenceItemText() => _licenceMode switch
    {
        "trial" => L.F("Licence… (trial, {} days left)", _licenceDays.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        "expired" => L.T("Licence… (trial ended)"),
        "active" => L.T("Licence… (active)"),
        _ => L.T("Licence…"),
    };

    /// <summary>The page's own licence screen; where the page can't show it, the state the page last told.</summary>
    private async void ShowLicence()
    {
        // A true result means the page showed its own screen, so nothing more is needed.
        if (await _web.ShowLicenceAsync()) return;
        // An empty _licenceMode means the page has not yet reported a state. Otherwise the item's
        // caption is reused without the ellipsis, e.g. "Licence (active)".
        ValnovikDialogs.Note(this, Program.Product.DisplayName, L.T("Licence"),
            _licenceMode.Length == 0 ? L.T("The licence screen is shown once WhatsApp Web has loaded.") : LicenceItemText().Replace("…", ""),
            TaskDialogIcon.Warning);
    }

    private void ShowAbout() => MessageBox.Show(this, L.T(VeilProduct.AboutText) + "\n\n" + L.F("Version {}", Program.Product.Version),
        L.T("About Veil E2"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.Boxes);

    private static ToolStripMenuItem SubMenu(string text, params ToolStripItem[] items)
    {
        var menu = new ToolStripMenuItem(L.T(text));
        menu.DropDownItems.AddRange(items);
        return menu;
    }

    /// <summary>
    /// ShortcutKeyDisplayString only writes the key beside the item and does not bind it, so these
    /// keys work only where the form handles them.
    /// </summary>
    private static ToolStripMenuItem Item(string text, string shortcut, Action click)
    {
        var item = new ToolStripMenuItem(L.T(text)) { ShortcutKeyDisplayString = shortcut };
        item.Click += (_, _) => click();
        return item;
    }
}
