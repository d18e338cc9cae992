// Stand-in for Microsoft's WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which needs Windows and the
// Edge runtime. It paints the address it shows, and hands its own key downs to AcceleratorKeyPressed.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    // Named as in Microsoft's control: WebHost reads it by reflection.
    private CoreWebView2Controller? _coreWebView2Controller;
    private Color _background = Color.White;
    private double _zoom = 1;

    public WebView2()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public double ZoomFactor { get => _zoom; set { _zoom = value; Invalidate(); } }

    public bool AllowExternalDrop { get; set; }

    public Color DefaultBackgroundColor { get => _background; set { _background = value; Invalidate(); } }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => EnsureCoreWebView2Async(environment, null);

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment, CoreWebView2ControllerOptions? controllerOptions)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        _coreWebView2Controller = new CoreWebView2Controller();
        CoreWebView2 = new CoreWebView2(this, environment, controllerOptions);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_background);
        var ink = _background.GetBrightness() < 0.5 ? Color.Gainsboro : Color.DimGray;
        TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "about:blank", Font, ClientRectangle, ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var kind = e.Alt ? CoreWebView2KeyEventKind.SystemKeyDown : CoreWebView2KeyEventKind.KeyDown;
        if (_coreWebView2Controller?.Press(kind, (uint)e.KeyCode) == true) e.Handled = true;
        else base.OnKeyDown(e);
    }
}
