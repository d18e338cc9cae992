namespace VeilBasic;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Valnovik.Common;

/// <summary>
/// Slim status bar that sits centred near the floor of its parent and shows a short
/// note. It can carry one link that shows the named file in its folder. The bar hides
/// itself after a few seconds or when the link is clicked.
/// </summary>
internal sealed class ToastBar : Panel
{
    private readonly Label _text;
    private readonly LinkLabel _link;
    private readonly Timer _timer;
    private string? _file;

    public ToastBar()
    {
        _text = new Label { AutoSize = true, Margin = Padding.Empty, UseMnemonic = false };
        _link = new LinkLabel { AutoSize = true, Text = "Show in folder", Visible = false, Margin = new Padding(12, 0, 0, 0), UseMnemonic = false };
        // 4.5 seconds, counted from the last ShowNote.
        _timer = new Timer { Interval = 4_500 };

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16, 10, 16, 10);
        Visible = false;
        // Not selectable, so showing or clicking the bar cannot take keyboard focus from the page.
        SetStyle(ControlStyles.Selectable, false);

        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(Padding.Left, Padding.Top),
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
        };
        row.Controls.Add(_text);
        row.Controls.Add(_link);
        Controls.Add(row);

        // The bar closes whether or not Explorer could be started.
        _link.LinkClicked += (_, _) => { OpenFolder(); Hide(); };
        // Stopped first, so the hidden bar does not keep ticking.
        _timer.Tick += (_, _) => { _timer.Stop(); Hide(); };

        Restyle();
        ValnovikTheme.Changed += OnThemeChanged;
        // The theme event is static. Unsubscribing here stops it from keeping a disposed bar
        // reachable and calling into it.
        Disposed += (_, _) => ValnovikTheme.Changed -= OnThemeChanged;
        Disposed += (_, _) => _timer.Dispose();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // BeginInvoke throws on a control with no handle. A theme change before the handle exists
        // is skipped here.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        // Posted through the bar's own message loop, so Restyle runs on the bar's thread whatever
        // thread raised the event.
        BeginInvoke(new System.Action(Restyle));
    }

    private void Restyle()
    {
        BackColor = ValnovikTheme.IsDark ? Color.FromArgb(42, 57, 66) : Color.White;
        _text.ForeColor = Look.SurfaceText;
        _text.BackColor = BackColor;
        _link.BackColor = BackColor;
        _link.LinkColor = Look.GreenText;
        _link.ActiveLinkColor = Look.Green;
        // The only direct child is the flow row, which would otherwise keep its default background
        // behind the labels.
        foreach (Control child in Controls)
        {
            child.BackColor = BackColor;
        }
    }

    /// <summary>Show a note for a few seconds. With a path, the link goes there.</summary>
    internal void ShowNote(string text, string? file)
    {
        _file = file;
        _text.Text = text;
        _link.Visible = file is not null;
        Visible = true;
        BringToFront();
        // Stop then Start restarts the countdown, so a second note gets the full time rather than
        // what was left of the first.
        _timer.Stop();
        _timer.Start();
        // Placed after the text changes, so the new auto-sized width is the one that gets centred.
        PlaceInParent();
    }

    /// <summary>Sit centred against the floor of the parent.</summary>
    internal void PlaceInParent()
    {
        if (Parent is null)
        {
            return;
        }

        // When the parent is narrower or shorter than the bar, it pins to the top-left edge
        // instead of going negative.
        Left = Math.Max(0, (Parent.ClientSize.Width - Width) / 2);
        Top = Math.Max(0, Parent.ClientSize.Height - Height - Look.Dp(this, 16));
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        PlaceInParent();
    }

    // Mono's X11 driver reports the first showing at the place the window was made, undoing PlaceInParent.
    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        PlaceInParent();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen border = new(Color.FromArgb(60, Look.SurfaceSubtle));
        // Width - 1 and Height - 1 keep the right and bottom edges inside the control.
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    private void OpenFolder()
    {
        if (_file is null)
        {
            return;
        }

        try
        {
            using Process? explorer = Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = "/select,\"" + _file.Replace("\"", string.Empty) + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Explorer could not be started; the note simply closes.
        }
    }
}
