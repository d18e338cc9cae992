using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Valnovik.Common;

/// <summary>The product's mark as an icon, drawn in code at the size asked for: a green disc with an open eye.</summary>
public static class AppIcon
{
    /// <summary>The icon of the product's windows.</summary>
    public static Icon ForWindow() => Get(32) ?? SystemIcons.Application;

    /// <summary>The mark at <paramref name="sizePx"/> (16..256) pixels, or null for another size; the caller disposes it.</summary>
    public static Icon? Get(int sizePx)
    {
        if (sizePx is < 16 or > 256) return null;
        using Bitmap bmp = new(sizePx, sizePx, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float pad = sizePx / 16f, side = sizePx - 2 * pad, inset = sizePx * 0.27f;
            using (LinearGradientBrush disc = new(new RectangleF(0, 0, sizePx, sizePx), Color.FromArgb(37, 211, 102), Color.FromArgb(0, 128, 105), 45f))
                g.FillEllipse(disc, pad, pad, side, side);
            Look.DrawEye(g, new RectangleF(inset, inset, sizePx - 2 * inset, sizePx - 2 * inset), true, Color.White);
        }
        return FromBitmap(bmp);
    }

    // One 32-bit image in an .ico, the form every Icon constructor reads (a PNG inside is Vista+ only).
    private static Icon FromBitmap(Bitmap bmp)
    {
        int s = bmp.Width, mask = (s + 31) / 32 * 4 * s, pixels = s * s * 4;
        using MemoryStream ms = new();
        using BinaryWriter w = new(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)1);                       // ICONDIR: an icon, one image
        w.Write((byte)(s & 0xFF)); w.Write((byte)(s & 0xFF)); w.Write((short)0);        // 256 is written as 0
        w.Write((short)1); w.Write((short)32); w.Write(40 + pixels + mask); w.Write(22);
        w.Write(40); w.Write(s); w.Write(s * 2); w.Write((short)1); w.Write((short)32);  // BITMAPINFOHEADER, colour + mask
        w.Write(0); w.Write(pixels + mask); w.Write(0L); w.Write(0L);
        for (int y = s - 1; y >= 0; y--)                                                // bottom-up BGRA
            for (int x = 0; x < s; x++) w.Write(bmp.GetPixel(x, y).ToArgb());
        w.Write(new byte[mask]);                                                        // alpha decides; the mask shows all
        w.Flush();
        ms.Position = 0;
        return new Icon(ms);
    }
}
