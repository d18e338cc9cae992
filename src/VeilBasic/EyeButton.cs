using Valnovik.Common;

namespace VeilBasic;

/// <summary>The floating eye: a round button over the page that can be dragged anywhere on it.</summary>
internal sealed class EyeButton : Control
{
    private readonly System.Windows.Forms.Timer _click = new() { Interval = SystemInformation.DoubleClickTime };
    private Point _down;
    private bool _dragging;
    private bool _highlighted;

    /// <summary>Raised after a drag, once the eye has been let go at its new place.</summary>
    public event Action? Moved;

    public EyeButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        Size = new Size(40, 40);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        _click.Tick += (_, _) => { _click.Stop(); base.OnClick(EventArgs.Empty); };
    }

    /// <summary>Lit while everything shows, so it is plain that the blur is off.</summary>
    public bool Highlighted
    {
        get => _highlighted;
        set { if (_highlighted != value) { _highlighted = value; Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Look.Surface);
        using (var disc = new SolidBrush(_highlighted ? Look.GreenBright : Look.Green)) g.FillEllipse(disc, 1, 1, Width - 3, Height - 3);
        float inset = Width * 0.25f;
        Look.DrawEye(g, new RectangleF(inset, inset, Width - 2 * inset, Height - 2 * inset), !_highlighted, Color.White);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _down = e.Location; _dragging = false; }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && Parent is { } parent &&
            (_dragging || Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) > 4))
        {
            _dragging = true;
            Location = new Point(Math.Clamp(Left + e.X - _down.X, 0, Math.Max(0, parent.ClientSize.Width - Width)),
                Math.Clamp(Top + e.Y - _down.Y, 0, Math.Max(0, parent.ClientSize.Height - Height)));
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging) Moved?.Invoke();
    }

    // A drag is not a click, nor is a right click; a click waits until it can't be the start of a double click.
    protected override void OnClick(EventArgs e)
    {
        if (!_dragging && e is MouseEventArgs { Button: MouseButtons.Left }) _click.Start();
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        _click.Stop();
        base.OnDoubleClick(e);
    }
}
