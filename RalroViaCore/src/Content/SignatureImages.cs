using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Content;

/// <summary>Signature images as PNGs with a transparent background, cut to what is drawn: typed
/// in a handwriting font, taken from a picture, or drawn with the pen.</summary>
public static class SignatureImages
{
    static readonly string[] Handwriting =
    [
        "Segoe Script", "Segoe Print", "Ink Free", "Lucida Handwriting", "Brush Script MT", "Bradley Hand ITC",
        "Freestyle Script", "Mistral", "Vladimir Script", "Edwardian Script ITC", "Monotype Corsiva", "Kristen ITC", "Gabriola",
    ];

    public static (int W, int H) Size(byte[] png) => ImageXObject.Size(png);

    /// <summary>The handwriting fonts of the list above that are installed.</summary>
    public static IEnumerable<string> InstalledHandwritingFonts()
    {
        using var fonts = new InstalledFontCollection();
        // Matching ignores case; the result keeps the order of the list above.
        var have = fonts.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Handwriting.Where(have.Contains).ToList();
    }

    /// <summary>text in fontFamily at size pixels.</summary>
    public static byte[] FromText(string text, string fontFamily, Rgb ink, int size)
    {
        using var font = new Font(fontFamily, size, FontStyle.Regular, GraphicsUnit.Pixel);
        SizeF box;
        // A throwaway 1×1 bitmap supplies a Graphics for measuring before the real size is known.
        using (var probe = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(probe)) box = g.MeasureString(text, font);
        // The bitmap is never smaller than 1×1, even for text that measures zero.
        using var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(box.Width)), Math.Max(1, (int)Math.Ceiling(box.Height)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(Color(ink)))
        {
            g.Clear(System.Drawing.Color.Transparent);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(text, font, brush, 0, 0);
        }
        return Png(bmp);
    }

    /// <summary>A picture at most size pixels high; with removeWhite its light background turns transparent.</summary>
    public static byte[] FromImage(byte[] image, bool removeWhite, int size)
    {
        using var src = Image.FromStream(new MemoryStream(image));
        // k never exceeds 1, so small pictures are not enlarged; an 800-pixel-high picture with
        // size 200 gives k = 0.25.
        double k = Math.Min(1, (double)size / Math.Max(1, src.Height));
        using var bmp = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, bmp.Width, bmp.Height);
        }
        if (removeWhite)
        {
            var px = Pixels(bmp, out var data);
            for (int i = 0; i < px.Length; i += 4)
                if (px[i] > 215 && px[i + 1] > 215 && px[i + 2] > 215) px[i + 3] = 0;
            // The edited buffer must be copied back before UnlockBits, or the change is lost.
            Marshal.Copy(px, 0, data.Scan0, px.Length);
            bmp.UnlockBits(data);
        }
        return Png(bmp);
    }

    /// <summary>Pen strokes (pixels, y down) drawn at twice their size with round ends.</summary>
    public static byte[] FromStrokes(IReadOnlyList<IReadOnlyList<PointD>> strokes, Rgb ink, double width)
    {
        var all = strokes.SelectMany(s => s).ToList();
        // Strokes that are all empty count as none and throw; empty strokes among others are
        // skipped when drawing.
        if (all.Count == 0) throw new ArgumentException("No strokes.", nameof(strokes));
        const float k = 2;
        // A margin of twice the pen width surrounds the extreme points; e.g. x from 10 to 30 with
        // width 3 gives x0 = 4 and a bitmap 64 pixels wide.
        double m = width * 2, x0 = all.Min(p => p.X) - m, y0 = all.Min(p => p.Y) - m;
        using var bmp = new Bitmap((int)Math.Ceiling((all.Max(p => p.X) + m - x0) * k), (int)Math.Ceiling((all.Max(p => p.Y) + m - y0) * k), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        using (var pen = new Pen(Color(ink), (float)width * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.Clear(System.Drawing.Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var s in strokes.Where(s => s.Count > 0))
            {
                var pts = s.Select(p => new PointF((float)(p.X - x0) * k, (float)(p.Y - y0) * k)).ToArray();
                // A single tap still leaves a dot.
                if (pts.Length == 1) pts = [pts[0], new PointF(pts[0].X + 0.5f, pts[0].Y)];
                g.DrawLines(pen, pts);
            }
        }
        return Png(bmp);
    }

    /// <summary>
    /// Ink channels must lie within 0 to 1, since FromArgb rejects values outside 0–255.
    /// </summary>
    static Color Color(Rgb c) => System.Drawing.Color.FromArgb((int)Math.Round(c.R * 255), (int)Math.Round(c.G * 255), (int)Math.Round(c.B * 255));

    static byte[] Pixels(Bitmap bmp, out BitmapData data)
    {
        data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var px = new byte[data.Stride * bmp.Height];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        return px;
    }

    /// <summary>The PNG of the part of bmp that is not transparent.</summary>
    static byte[] Png(Bitmap bmp)
    {
        var px = Pixels(bmp, out var data);
        // l and t start past the far edge and r and b at -1, so r stays -1 when no pixel has any
        // alpha.
        int stride = data.Stride, l = bmp.Width, t = bmp.Height, r = -1, b = -1;
        bmp.UnlockBits(data);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                if (px[y * stride + x * 4 + 3] != 0) { l = Math.Min(l, x); t = Math.Min(t, y); r = Math.Max(r, x); b = Math.Max(b, y); }
        // A fully transparent bitmap is saved whole rather than cropped to an empty rectangle.
        using var cut = r < 0 ? new Bitmap(bmp) : bmp.Clone(new Rectangle(l, t, r - l + 1, b - t + 1), PixelFormat.Format32bppArgb);
        using var ms = new MemoryStream();
        cut.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
