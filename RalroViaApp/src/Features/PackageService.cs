using System.Drawing;
using System.Drawing.Imaging;

namespace RalroVia.App;

/// <summary>Image packaging for uploads.</summary>
public static class PackageService
{
    /// <summary>The PNG as a 24-bit BMP of <paramref name="w"/> × <paramref name="h"/> pixels on white (BMP has no transparency).</summary>
    public static byte[] Bmp(byte[] png, int w, int h)
    {
        using var src = Image.FromStream(new MemoryStream(png));
        using var bmp = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, bmp.Width, bmp.Height);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Bmp);
        return ms.ToArray();
    }
}
