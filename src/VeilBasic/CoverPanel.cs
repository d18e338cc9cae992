using System.Drawing.Drawing2D;
using Valnovik.Common;
using Timer = System.Windows.Forms.Timer;

namespace VeilBasic;

/// <summary>
/// What the cover is doing. <see cref="None"/> means no cover is shown; <see cref="Hidden"/> also covers the
/// password lock (see <see cref="CoverPanel.Locked"/>).
/// </summary>
internal enum CoverMode
{
    None,
    Hidden,
    Loading,
    Offline,
    RuntimeMissing,
    StartFailed,
    Minimized,
}

/// <summary>
/// Draw the cover state from first principles instead of shipping a screenshot of itself.
///
/// A screenshot would have to be maintained once per DPI, once per theme and once per language, and would go
/// stale the day the shield icon changed — so it is code.
/// </summary>
internal sealed class CoverPanel : Panel
{
    /// <summary>The 88px mark above the cover's text, drawn in code so it follows the DPI and the theme.</summary>
    private sealed class Art : Control
    {
        private Bitmap? _icon;

        public Art()
        {
            // The mark never takes focus, but ClickAnywhere still wires its Click.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
            TabStop = false;
            Margin = new Padding(0);
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        internal ArtKind Kind { get; set; } = ArtKind.AppIcon;

        /// <summary>
        /// The paint clears to the parent's colour, so a change of that colour needs a repaint.
        /// </summary>
        protected override void OnParentBackColorChanged(EventArgs e)
        {
            base.OnParentBackColorChanged(e);
            Invalidate();
        }

        protected override Size DefaultSize => new(88, 88);

        protected override void OnPaint(PaintEventArgs e)
        {
            int side = Look.Dp(this, 88);
            if (Width != side || Height != side) { Size = new(side, side); return; }  // resized; the next paint draws
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent?.BackColor ?? Look.Surface);
            Rectangle r = new(0, 0, side, side);
            switch (Kind)
            {
                case ArtKind.Shield:
                    using (LinearGradientBrush disc = new(r, Look.GreenBright, Look.Green, 45f))
                    {
                        // The 4px inset keeps the anti-aliased rim inside the control.
                        g.FillEllipse(disc, 4, 4, side - 8, side - 8);
                        // The eye fills the middle of the disc. At 88px the inset is 23.76,
                        // leaving a 40.48px square.
                        float inset = side * 0.27f;
                        Look.DrawEye(g, new RectangleF(inset, inset, side - 2f * inset, side - 2f * inset), true, Color.White);
                    }
                    break;
                case ArtKind.Problem:
                    using (SolidBrush disc = new(Color.FromArgb(70, Look.SurfaceSubtle))) { g.FillEllipse(disc, 8, 8, side - 16, side - 16); }
                    using (Font f = new("Segoe UI Semibold", side * 0.42f, GraphicsUnit.Pixel))
                    using (StringFormat sf = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (SolidBrush mark = new(Look.SurfaceSubtle))
                    { g.DrawString("!", f, mark, new RectangleF(0, 0, side, side), sf); }
                    break;
                default:  // AppIcon: the real window icon, not a redraw of it
                    // Loaded once per size. OnDpiChangedAfterParent drops it so the next paint
                    // loads one at the new side.
                    _icon ??= LoadIcon(side);
                    if (_icon is not null) { g.DrawImage(_icon, r); }
                    break;
            }
        }

        private static Bitmap? LoadIcon(int side)
        {
            using System.Drawing.Icon? i = Valnovik.Common.AppIcon.Get(Math.Min(256, Math.Max(32, side)));
            // The Icon is disposed when this method returns. Only the bitmap copy is kept.
            return i?.ToBitmap();
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);  // base rescales this control's own pixel properties
            _icon?.Dispose();
            _icon = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _icon?.Dispose(); }
            base.Dispose(disposing);
        }
    }

    private enum ArtKind { AppIcon, Shield, Problem }

    /// <summary>The cover's main button (Reload / Try again / Get the runtime). Raised to the shell, which
    /// decides what it does.</summary>
    internal event Action? PrimaryClicked;
    /// <summary>The cover's second button (Start fresh / Try again), only shown where it is meaningful.</summary>
    internal event Action? SecondaryClicked;
    /// <summary>The user asked to see the hidden window — a click anywhere on the cover, or something dragged
    /// over it, while in <see cref="CoverMode.Hidden"/>.</summary>
    internal event Action? RevealRequested;

    private readonly Art _art = new();
    private readonly Label _title = new();
    private readonly Label _message = new();
    private readonly Label _note = new();
    private readonly ProgressBar _progress;
    private readonly Button _primary = new();
    private readonly Button _secondary = new();
    private readonly FlowLayoutPanel _stack;
    private CoverMode _mode;
    private string _detail;
    private bool _filledLocked;

    /// <summary>Whether the <see cref="CoverMode.Hidden"/> cover shows the locked message. <see cref="Show"/>
    /// re-fills the cover when this changed since the last fill.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal bool Locked { get; set; }

    private System.Windows.Forms.Timer? _slowTimer;
    private bool _slow;  // this Loading spell outlived the patience threshold

    /// <summary>
    /// The timer fires once. It is stopped first so it doesn't repeat, and a tick that arrives
    /// after the cover left Loading changes nothing.
    /// </summary>
    private void SlowTick(object? sender, EventArgs e)
    {
        _slowTimer?.Stop();
        if (_mode != CoverMode.Loading) { return; }
        _slow = true;
        Fill();
    }

    internal CoverMode Mode => _mode;

    public CoverPanel()
    {
        _stack = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Anchor = AnchorStyles.None, Margin = Padding.Empty };

        // With mnemonics off, an ampersand in a detail text shows as itself instead of underlining
        // the next letter.
        _message.UseMnemonic = _note.UseMnemonic = _title.UseMnemonic = _primary.UseMnemonic = _secondary.UseMnemonic = false;

        _title.AutoSize = _message.AutoSize = _note.AutoSize = true;
        _title.Margin = new(0, 12, 0, 4);
        _message.Margin = new(0, 0, 0, 4);
        _note.Margin = new(0, 2, 0, 0);
        _message.TextAlign = ContentAlignment.MiddleCenter;
        _title.TextAlign = ContentAlignment.MiddleCenter;
        _note.TextAlign = ContentAlignment.MiddleCenter;
        _progress = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Margin = new Padding(0, 14, 0, 6) };

        _primary.AutoSize = _secondary.AutoSize = true;
        _primary.AutoSizeMode = _secondary.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _primary.Margin = new(0, 14, 0, 0);
        _secondary.Margin = new(0, 8, 0, 0);
        _primary.Padding = _secondary.Padding = new(14, 3, 14, 3);

        _primary.Click += (_, _) => PrimaryClicked?.Invoke();
        _secondary.Click += (_, _) => SecondaryClicked?.Invoke();

        _detail = "";
        // The cover can take focus, so it receives the keys OnKeyDown filters while Hidden.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        DoubleBuffered = true;
        Visible = false;
        AccessibleRole = AccessibleRole.Pane;
        // Only the panel exists at this point. The grid added at the end is wired by
        // OnControlAdded, which recurses into the stack, filled by then.
        ClickAnywhere(this);

        _title.Font = new("Segoe UI Semibold", 15f);
        _note.Font = new(Font.FontFamily, 9f);

        Restyle();
        ValnovikTheme.Changed += OnThemeChanged;
        // The theme event is static. Unsubscribing on dispose stops it keeping this panel alive
        // and restyling a disposed control.
        Disposed += (_, _) => ValnovikTheme.Changed -= OnThemeChanged;
        Disposed += (_, _) => _slowTimer?.Dispose();

        // A grid so the block is centred on whatever size this panel is.
        TableLayoutPanel sheet = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        sheet.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The two equal 12% rows share the spare height around the auto-sized middle row, which
        // keeps the block centred vertically.
        sheet.RowStyles.Add(new(SizeType.Percent, 12f));
        sheet.RowStyles.Add(new(SizeType.AutoSize));
        sheet.RowStyles.Add(new(SizeType.Percent, 12f));
        foreach (Control c in new Control[] { _art, _title, _message, _progress, _note, _primary, _secondary })
        {
            // Anchor None inside the top-down flow centres each item across the column's width.
            c.Anchor = AnchorStyles.None;
            _stack.Controls.Add(c);
        }
        sheet.Controls.Add(_stack, 0, 1);
        Controls.Add(sheet);
    }

    /// <summary>Puts the cover into <paramref name="mode"/> (<see cref="CoverMode.None"/> hides it) and
    /// re-fills its text only when something it shows changed.</summary>
    internal void Show(CoverMode mode, string detail = "")
    {
        // Visible is compared too, so showing the same mode again after the panel was hidden some
        // other way still brings it back.
        if (_mode == mode && _detail == detail && Visible == (mode != CoverMode.None) && _filledLocked == Locked) { return; }
        _filledLocked = Locked;
        // Leaving Loading cancels the slow-connection timer. Entering Loading from another mode
        // restarts the 20-second count. Showing Loading again keeps the count already running.
        if (mode != CoverMode.Loading)
        {
            _slowTimer?.Stop();
            _slow = false;
        }
        else if (_mode != CoverMode.Loading)
        {
            _slow = false;
            if (_slowTimer is null) { _slowTimer = new Timer { Interval = 20000 }; }
            // Removing the handler before adding it keeps exactly one handler, however often
            // Loading is entered.
            _slowTimer.Tick -= SlowTick;
            _slowTimer.Tick += SlowTick;
            _slowTimer.Stop();
            _slowTimer.Start();
        }
        _mode = mode;
        _detail = detail;
        Fill();
        Visible = mode != CoverMode.None;
        // Brought to the front so it paints over its siblings.
        if (Visible) { BringToFront(); }
    }

    private void Fill()
    {
        _progress.Visible = _mode == CoverMode.Loading;
        // Every optional part is reset first, and each case turns on only what it uses.
        _primary.Visible = _secondary.Visible = false;
        _note.Visible = true;
        _message.Visible = true;
        _art.Kind = _mode switch
        {
            CoverMode.Hidden => ArtKind.Shield,
            CoverMode.Offline or CoverMode.RuntimeMissing or CoverMode.StartFailed => ArtKind.Problem,
            _ => ArtKind.AppIcon,
        };
        _art.Invalidate();
        _title.Text = "";
        _message.Text = "";
        _note.Text = "";
        switch (_mode)
        {
            case CoverMode.Hidden:
                if (Locked)
                {
                    _title.Text = "Veil E2 is locked";
                    _message.Text = "Click anywhere to unlock with Windows Hello";
                }
                else
                {
                    _title.Text = "Content hidden";
                    _message.Text = "Click anywhere or press Ctrl+Shift+H to reveal";
                }
                _note.Visible = false;
                break;
            case CoverMode.Loading:
                _title.Text = "";
                _message.Text = "Connecting to WhatsApp…";
                // The note and both buttons appear only after SlowTick has set _slow.
                _note.Visible = _slow;
                if (_slow)
                {
                    _note.Text = "Taking longer than usual.";
                    _primary.Text = "Reload";
                    _secondary.Text = "Start fresh (sign in again)…";
                    _primary.Visible = _secondary.Visible = true;
                }
                break;
            case CoverMode.Offline:
                _title.Text = "Can't reach WhatsApp";
                _message.Text = _detail;
                _note.Text = "Veil E2 will reconnect automatically when you're back online.";
                _primary.Text = "Try again";
                _primary.Visible = true;
                break;
            case CoverMode.RuntimeMissing:
                _title.Text = "Veil E2 needs the Microsoft Edge WebView2 Runtime";
                _message.Text = "It's the part of Windows that shows websites inside apps. It is free from Microsoft, and it only takes a minute to install.";
                _note.Text = "Choose the Evergreen Bootstrapper on Microsoft's page, run it, then come back and try again.";
                _primary.Text = "Get the WebView2 Runtime";
                _secondary.Text = "Try again";
                _primary.Visible = _secondary.Visible = true;
                break;
            case CoverMode.StartFailed:
                _title.Text = "Veil E2 couldn't show WhatsApp Web";
                _message.Text = _detail;
                _note.Visible = false;
                _primary.Text = "Try again";
                _primary.Visible = true;
                break;
            case CoverMode.Minimized:
                _title.Text = "";
                _message.Text = "";
                _note.Visible = false;
                break;
        }
        // Empty labels are hidden so their margins leave no gaps in the stack.
        _title.Visible = _title.Text.Length > 0;
        _message.Visible = _message.Text.Length > 0;
        // A maximum width with height 0 makes an auto-sized label wrap at that width and grow
        // downward.
        _message.MaximumSize = new Size(Look.Dp(this, 420), 0);
        _note.MaximumSize = new Size(Look.Dp(this, 420), 0);
        _title.MaximumSize = new Size(Look.Dp(this, 480), 0);
        _progress.Size = new Size(Look.Dp(this, 160), Look.Dp(this, 6));
    }

    /// <summary>While <see cref="CoverMode.Hidden"/>, keys other than Ctrl+Shift combinations are swallowed.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Ctrl+Shift combinations still pass, so the reveal shortcut named on the cover keeps
        // working.
        if (_mode == CoverMode.Hidden && (!e.Control || !e.Shift)) { e.SuppressKeyPress = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// While Hidden every key counts as input, so arrows and Tab reach OnKeyDown instead of moving
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => _mode == CoverMode.Hidden || base.IsInputKey(keyData);

    /// <summary>Every clickable surface in the panel reveals the window in <see cref="CoverMode.Hidden"/>.</summary>
    private void ClickAnywhere(Control c)
    {
        c.Click += (_, _) => { if (_mode == CoverMode.Hidden) { RevealRequested?.Invoke(); } };

        c.AllowDrop = true;
        // Dragging anything over the hidden cover asks for a reveal and refuses the drop.
        c.DragEnter += (_, e) => { e.Effect = DragDropEffects.None; if (_mode == CoverMode.Hidden) { RevealRequested?.Invoke(); } };

        foreach (Control child in c.Controls) { ClickAnywhere(child); }
    }

    // A child added later gets the same reveal wiring.
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control is { }) { ClickAnywhere(e.Control); }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a created handle. It also runs Restyle on the panel's thread,
        // whichever thread raised the event.
        if (IsDisposed || !IsHandleCreated) { return; }
        BeginInvoke(Restyle);
    }

    /// <summary>Colors that follow the app theme; re-run on every theme change.</summary>
    private void Restyle()
    {
        BackColor = Look.Surface;
        _title.ForeColor = Look.SurfaceText;
        _message.ForeColor = Look.SurfaceSubtle;
        _note.ForeColor = Look.SurfaceSubtle;
        _art.Invalidate();
        // Both buttons go back to the system look before the primary gets the accent, so a theme
        // switch leaves no stale accent on either.
        foreach (Button b in new[] { _primary, _secondary }) { b.UseVisualStyleBackColor = true; b.FlatStyle = FlatStyle.Standard; }
        ValnovikTheme.StyleAccentButton(_primary);
    }
}
