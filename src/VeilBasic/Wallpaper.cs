using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Valnovik.Common;

namespace VeilBasic;

/// <summary>The user's own chat wallpaper: a copy of their picture, as a JPEG no larger than the page needs.</summary>
internal static class Wallpaper
{
    private const int LongestSide = 2560;

    public static string FilePath => Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "wallpaper.jpg");

    /// <summary>Copies the picture in; false when it can't be read as a picture or can't be saved.</summary>
    public static bool Import(string sourcePath)
    {
        try
        {
            using var stream = File.OpenRead(sourcePath);
            using var source = Image.FromStream(stream);
            var scale = Math.Min(1, (double)LongestSide / Math.Max(source.Width, source.Height));
            int width = Math.Max(1, (int)Math.Round(source.Width * scale)), height = Math.Max(1, (int)Math.Round(source.Height * scale));
            using var picture = new Bitmap(width, height);
            using (var g = Graphics.FromImage(picture))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, width, height);
            }
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var quality = new EncoderParameters(1);
            quality.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var next = FilePath + ".new";
            picture.Save(next, jpeg, quality);
            File.Delete(FilePath);
            File.Move(next, FilePath);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }
}
