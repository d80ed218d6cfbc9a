/*
 * Turns a list of image files into one PDF byte array, one page per image frame. Build passes each
 * input through Frames, which splits multi-page images into per-frame PNGs (or hands a lone JPEG
 * through as-is) along with its resolution. AddPage optionally recodes each frame with Recode,
 * converts its pixel size to points from that resolution, and then either sizes the page to the
 * image plus margins or fits and centres the image on a named paper size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Conversion;

/// <summary>
/// One image (or a multi-frame image — TIFF, the main scan format) per page, sized by its
/// own resolution then fitted to the chosen paper, with optional JPEG recompression/grayscale.
/// Single-frame JPEG data is passed through unchanged, everything else goes through PNG.
/// </summary>
public static class ImagesToPdf
{
    public sealed record Options
    {
        public string PageSize { get; init; } = "image"; // image = page sized to the bitmap
        public double MarginPt { get; init; } = 14;
        public int JpegQuality { get; init; } /* 0 = keep original encoding */ = 0;
        public bool Grayscale { get; init; }
    }

    public static byte[] Build(IReadOnlyList<byte[]> images, Options o)
    {
        Fonts.EnsureResolver();
        using var doc = new PdfDocument();
        foreach (var image in images)
        {
            foreach (var frame in Frames(image))
                AddPage(doc, frame, o);
        }
        return PdfLow.Save(doc, true);
    }

    public static IEnumerable<(byte[] Png, double Dpix, double Dpiy)> Frames(byte[] data)
    {
        using var bmp = Image.FromStream(new MemoryStream(data));
        int frames = 1;
        // Formats without a page dimension can throw here, so they are treated as one frame.
        try { frames = bmp.GetFrameCount(FrameDimension.Page); }
        catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.ExternalException) { frames = 1; }
        // In this case the Png member actually carries the original JPEG bytes; XImage reads
        // either format.
        if (frames <= 1 && ImageXObject.IsJpeg(data))
        {
            yield return (data, bmp.HorizontalResolution, bmp.VerticalResolution);
            yield break;
        }
        for (int f = 0; f < frames; f++)
        {
            // Selecting a frame on a single-frame image is skipped; frame 0 is already active.
            if (frames > 1) bmp.SelectActiveFrame(FrameDimension.Page, f);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            yield return (ms.ToArray(), bmp.HorizontalResolution, bmp.VerticalResolution);
        }
    }

    private static void AddPage(PdfDocument doc, (byte[] Png, double Dpix, double Dpiy) frame, Options o)
    {
        byte[] png = frame.Png;
        if (o.Grayscale || o.JpegQuality > 0)
            png = Recode(png, o.JpegQuality > 0 ? o.JpegQuality : 85, o.Grayscale);
        using var img = XImage.FromStream(new MemoryStream(png));
        // A resolution of 1 dpi or less counts as 96 dpi. For example, 2480 px at 300 dpi gives
        // 2480*72/300 = 595.2 pt.
        double dpix = frame.Dpix > 1 ? frame.Dpix : 96, dpiy = frame.Dpiy > 1 ? frame.Dpiy : 96;
        double wPt = img.PixelWidth * 72.0 / dpix, hPt = img.PixelHeight * 72.0 / dpiy;

        double pw = wPt + 2 * o.MarginPt, ph = hPt + 2 * o.MarginPt;
        // If no entry matches, such as the default "image", FirstOrDefault yields a default whose
        // Name is null, so the page keeps the image-plus-margin size.
        var paper = Ops.PageOps.PaperSizes.FirstOrDefault(p => p.Name == o.PageSize);

        var page = doc.AddPage();
        if (paper.Name != null)
        {
            pw = paper.W; ph = paper.H;
            // An image wider than tall swaps the paper's width and height.
            if (wPt > hPt) (pw, ph) = (ph, pw);
        }
        page.Width = XUnit.FromPoint(pw);
        page.Height = XUnit.FromPoint(ph);
        using var gfx = XGraphics.FromPdfPage(page);
        double availW = pw - 2 * o.MarginPt, availH = ph - 2 * o.MarginPt;
        // The scale keeps the aspect ratio and may exceed 1 for small images. For example, a
        // 595.2×841.9 pt image on 595×842 paper with 14 pt margins gets min(567/595.2, 814/841.9)
        // ≈ 0.953.
        double scale = paper.Name != null ? Math.Min(availW / wPt, availH / hPt) : 1.0;
        double dw = wPt * scale, dh = hPt * scale;
        gfx.DrawImage(img, (pw - dw) / 2, (ph - dh) / 2, dw, dh);
    }

    /// <summary>Rewrites the frame as JPEG at the requested quality, optionally in gray-scale.</summary>
    public static byte[] Recode(byte[] data, int quality, bool gray)
    {
        using var src = new Bitmap(new MemoryStream(data));
        // JPEG has no alpha, so frames are flattened onto a white 24-bit canvas and transparent
        // areas turn white.
        using var dst = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
        dst.SetResolution(src.HorizontalResolution, src.VerticalResolution);
        using (var g = Graphics.FromImage(dst))
        {
            g.Clear(Color.White);
            if (gray)
            {
                // Each output channel becomes 0.299R + 0.587G + 0.114B, the same luma for R, G and
                // B, while alpha is kept.
                var cm = new ColorMatrix(new float[][]
                {
                    new float[]{0.299f,0.299f,0.299f,0,0}, new float[]{0.587f,0.587f,0.587f,0,0},
                    new float[]{0.114f,0.114f,0.114f,0,0}, new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1}
                });
                using var ia = new ImageAttributes();
                ia.SetColorMatrix(cm);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height,
                    GraphicsUnit.Pixel, ia);
            }
            else g.DrawImage(src, 0, 0, src.Width, src.Height);
        }
        var enc = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        using var ms = new MemoryStream();
        dst.Save(ms, enc, ep);
        return ms.ToArray();
    }
}
