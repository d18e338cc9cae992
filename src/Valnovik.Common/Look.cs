using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Valnovik.Common;

/// <summary>The shared look of the Valnovik windows: pixel scaling, the surface and green colours, the eye mark.</summary>
public static class Look
{
    private static bool _noDeviceDpi;
    private static float? _screenDpi;

    /// <summary><paramref name="px"/> design pixels (at 96 DPI) in the control's own pixels.</summary>
    public static int Dp(Control c, int px) => (int)Math.Round(px * Dpi(c) / 96f);

    public static Color Surface => ValnovikTheme.IsDark ? Color.FromArgb(17, 27, 33) : Color.FromArgb(240, 242, 245);
    public static Color SurfaceText => ValnovikTheme.IsDark ? Color.FromArgb(233, 237, 239) : Color.FromArgb(17, 27, 33);
    public static Color SurfaceSubtle => ValnovikTheme.IsDark ? Color.FromArgb(134, 150, 160) : Color.FromArgb(102, 119, 129);
    public static Color Green => ValnovikTheme.IsDark ? Color.FromArgb(0, 168, 132) : Color.FromArgb(0, 128, 105);
    public static Color GreenBright => ValnovikTheme.IsDark ? Color.FromArgb(33, 192, 99) : Color.FromArgb(37, 211, 102);
    /// <summary>Green that reads as text (links) on <see cref="Surface"/>.</summary>
    public static Color GreenText => ValnovikTheme.IsDark ? Color.FromArgb(0, 168, 132) : Color.FromArgb(0, 128, 105);

    /// <summary>An eye in <paramref name="r"/>: open (lids and iris) or shut (a lowered lid with lashes).</summary>
    public static void DrawEye(Graphics g, RectangleF r, bool open, Color color)
    {
        float w = r.Width, h = r.Height, mid = r.Top + h / 2, lid = h * 0.45f;
        PointF left = new(r.Left, mid), right = new(r.Right, mid);
        using Pen pen = new(color, Math.Max(1f, w * 0.08f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (open)
        {
            g.DrawBezier(pen, left, new PointF(r.Left + w * 0.3f, mid - lid), new PointF(r.Right - w * 0.3f, mid - lid), right);
            g.DrawBezier(pen, left, new PointF(r.Left + w * 0.3f, mid + lid), new PointF(r.Right - w * 0.3f, mid + lid), right);
            float d = h * 0.36f;
            using SolidBrush iris = new(color);
            g.FillEllipse(iris, r.Left + (w - d) / 2, mid - d / 2, d, d);
            return;
        }
        g.DrawBezier(pen, left, new PointF(r.Left + w * 0.3f, mid + lid), new PointF(r.Right - w * 0.3f, mid + lid), right);
        float lash = h * 0.18f;
        foreach (float x in new[] { 0.3f, 0.5f, 0.7f })
        {
            float y = mid + 3 * x * (1 - x) * lid;  // on the lid
            g.DrawLine(pen, r.Left + w * x, y, r.Left + w * (x + (x - 0.5f) * 0.3f), y + lash);
        }
    }

    // Per-monitor DPI where the framework has it; Mono's WinForms predates DeviceDpi, so the screen's DPI there.
    private static float Dpi(Control c)
    {
        if (!_noDeviceDpi)
        {
            try { return DeviceDpi(c); }
            catch (MissingMethodException) { _noDeviceDpi = true; }
        }
        return _screenDpi ??= ScreenDpi();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DeviceDpi(Control c) => c.DeviceDpi;

    private static float ScreenDpi()
    {
        try
        {
            using Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX;
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or ExternalException) { return 96f; }  // no display
    }
}
