namespace RalroVia.Core.Conversion;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using PdfSharp.Pdf;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

/// <summary>
/// Full page rasterization: content is drawn by PDFium to a pixel grid, converted at pixel level
/// (grayscale, levels, Otsu threshold) or deskewed, and placed back as an image XObject covering the same page box.
/// This is the only way to turn color/grayscale into real black-and-white (text and vector art included).
/// </summary>
public static class Raster
{
    public static PageRaster Render(PdfiumDocument d, int page, double dpi, bool annotations = true)
        => PdfiumThread.Invoke(() =>
        {
            PageGeometry g = d.Geometry[page];
            double s = dpi / 72.0;
            int W = Math.Max(1, (int)Math.Round(g.BoxWidth * s)), H = Math.Max(1, (int)Math.Round(g.BoxHeight * s));
            int rot = g.Rotation;
            // PDFium renders clockwise while rotation by rot quarter-turns; compensate
            RenderedBitmap bmp = d.RenderTile(page, s, 0, 0, W, H, (4 - rot) & 3, annotations ? RenderOptions.Annotations : 0);
            return new PageRaster { Width = bmp.Width, Height = bmp.Height, Bgra = bmp.Pixels, Box = new RectD(g.Left, g.Bottom, g.BoxWidth, g.BoxHeight), Rotation = rot };
        });

    /// <summary>
    /// Rasterizes the specified pages per options, processes pixels, and returns PDF where these pages are full images,
    /// while other pages are unchanged.
    /// process: optional callback per page running after built-in processing.
    /// </summary>
    public static byte[] Rasterize(byte[] pdf, IReadOnlyCollection<int> pages, RasterOptions o, Func<int, PageRaster, PageRaster>? process = null)
    {
        Dictionary<int, PageRaster> rast = new();
        using (PdfiumDocument d = PdfiumDocument.Open(pdf))
        {
            foreach (int p in pages.Distinct().Where(p => p >= 0 && p < d.PageCount))
            {
                PageRaster r = Render(d, p, o.Dpi, !o.KeepAnnotations);
                // Enhance forces grayscale because AutoLevels and Otsu read only the first channel
                // (B) and assume all three channels are equal.
                if (o.Color != RasterColor.Color || o.Enhance) ToGray(r);
                if (o.Enhance) AutoLevels(r);
                if (o.Deskew)
                {
                    double a = EstimateSkew(r);
                    // Corrections below 0.15° are skipped. Resampling at that size would blur the
                    // page for no visible gain.
                    if (Math.Abs(a) >= 0.15) Rotate(r, -a);
                }
                // Thresholding runs after the rotation, so bilinear gray edges from the rotation
                // become pure black or white.
                if (o.Color == RasterColor.BlackWhite) Threshold(r, Otsu(r));
                if (process != null) r = process(p, r);
                rast[p] = r;
            }
        }
        return ReplacePages(pdf, rast, o);
    }

    /// <summary>
    /// Replaces respective pages with images (JPEG, RGB, 8-bit gray, or 1-bit gray when Color == BlackWhite),
    /// at box coordinates. Page content is replaced; unless annotations are kept, all annotations except links are removed
    /// and AcroForm is deleted (only fully rasterized documents).
    /// </summary>
    public static byte[] ReplacePages(byte[] pdf, IReadOnlyDictionary<int, PageRaster> images, RasterOptions o) =>
        PdfLow.Edit(pdf, doc =>
    {
        foreach ((int p, PageRaster r) in images)
        {
            PdfPage pg = doc.Pages[p];
            PdfDictionary img = Encode(doc, r, o);
            PdfDictionary res = new(doc);
            PdfDictionary xo = new(doc);
            // Page resources are replaced entirely, so the new content stream can only reference
            // this image.
            xo.Elements["/TALMERIORaster"] = img.Reference!;
            res.Elements["/XObject"] = xo;
            pg.Elements["/Resources"] = res;
            // The image unit square is scaled to the page box in user space. The box origin (X, Y)
            // is its lower-left corner.
            ContentBuilder cb = new ContentBuilder().Save().Cm(r.Box.W, 0, 0, r.Box.H, r.Box.X, r.Box.Y).Do("TALMERIORaster").Restore();
            PdfDictionary ct = PdfLow.Stream(doc, cb.Bytes());
            pg.Elements["/Contents"] = ct.Reference!;
            // The transparency group belonged to the old vector content and is dropped.
            pg.Elements.Remove("/Group");
            if (!o.KeepAnnotations)
            {
                PdfArray? annots = PdfLow.Array(pg.Elements["/Annots"]);
                if (annots != null)
                {
                    // The loop runs backwards so RemoveAt does not shift entries that have not yet
                    // been visited.
                    for (int i = annots.Elements.Count - 1; i >= 0; i--)
                    {
                        PdfDictionary? a = PdfLow.Dict(annots.Elements[i]);
                        if (a != null && PdfLow.Str(a, "/Subtype") != "Link") annots.Elements.RemoveAt(i); // keep internal links
                    }
                }
            }
        }
        // AcroForm is removed only when every page was rasterized; otherwise the fields on
        // unchanged pages would lose their dictionary.
        if (!o.KeepAnnotations && PdfLow.Dict(doc.Internals.Catalog.Elements["/AcroForm"]) != null
            && images.Count == doc.PageCount) doc.Internals.Catalog.Elements.Remove("/AcroForm"); // fields are destroyed - ban them
    });

    private static PdfDictionary Encode(PdfDocument doc, PageRaster r, RasterOptions o)
    {
        int W = r.Width, H = r.Height;
        if (o.Color == RasterColor.BlackWhite)
        {
            int stride = (W + 7) / 8;
            byte[] bits = new byte[stride * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (r.Bgra[(y * W + x) * 4] >= 128) bits[y * stride + x / 8] |= (byte)(0x80 >> (x & 7));
            PdfDictionary bw = Flate(doc, bits);
            Image(bw, W, H, "/DeviceGray", 1);
            return bw;
        }
        // Enhance output is grayscale even in color mode, so it is stored as 8-bit gray rather
        // than RGB.
        bool gray = o.Color == RasterColor.Gray || o.Enhance;
        if (o.JpegQuality > 0)
        {
            byte[] jpg = ImageXObject.Jpeg(r.Bgra, W, H, o.JpegQuality);
            var jd = new PdfDictionary(doc);
            jd.CreateStream(jpg);
            Image(jd, W, H, "/DeviceRGB", 8);
            jd.Elements["/Filter"] = new PdfName("/DCTDecode");
            doc.Internals.AddObject(jd);
            return jd;
        }
        if (gray)
        {
            byte[] g = new byte[W * H];
            for (int i = 0; i < g.Length; i++) g[i] = r.Bgra[i * 4];
            PdfDictionary gd = Flate(doc, g);
            Image(gd, W, H, "/DeviceGray", 8);
            return gd;
        }
        return ImageXObject.FromBgra(doc, r.Bgra, W, H, W * 4);
    }

    private static void Image(PdfDictionary d, int w, int h, string cs, int bpc)
    {
        d.Elements["/Type"] = new PdfName("/XObject");
        d.Elements["/Subtype"] = new PdfName("/Image");
        d.Elements["/Width"] = new PdfInteger(w);
        d.Elements["/Height"] = new PdfInteger(h);
        d.Elements["/ColorSpace"] = new PdfName(cs);
        d.Elements["/BitsPerComponent"] = new PdfInteger(bpc);
    }

    private static PdfDictionary Flate(PdfDocument doc, byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(data);
        var d = new PdfDictionary(doc);
        d.CreateStream(ms.ToArray());
        d.Elements["/Filter"] = new PdfName("/FlateDecode");
        doc.Internals.AddObject(d);
        return d;
    }

    /// <summary>Grayscale replacing all channels with same value (Rec.601).</summary>
    public static void ToGray(PageRaster r)
    {
        byte[] b = r.Bgra;
        for (int i = 0; i < b.Length; i += 4)
        {
            // The Rec.601 weights are scaled to 256ths (29 + 150 + 77 = 256), so white
            // (255,255,255) stays 255 after the shift. The bytes are in B, G, R order, so blue
            // gets 29 and red gets 77.
            byte g = (byte)((b[i] * 29 + b[i + 1] * 150 + b[i + 2] * 77) >> 8);
            b[i] = b[i + 1] = b[i + 2] = g;
            b[i + 3] = 255;
        }
    }

    /// <summary>
    /// Levels: black point at the darkest 1 % of pixels, white point just below the paper peak;
    /// lighter pixels are clipped to white.
    /// </summary>
    public static void AutoLevels(PageRaster r)
    {
        int[] h = new int[256];
        byte[] b = r.Bgra;
        for (int i = 0; i < b.Length; i += 4) h[b[i]]++;
        int total = b.Length / 4, acc = 0, black = 0, white = 255;
        // Black is the first level at which the cumulative count passes 1 % of the pixels. If that
        // never happens, black stays 0.
        for (int v = 0; v < 256; v++) { acc += h[v]; if (acc > total / 100) { black = v; break; } }
        int peak = 128;
        // The search only looks at 128..255 because the paper is assumed to be the brightest
        // dominant tone. On a tie the lower value wins.
        for (int v = 128; v < 256; v++) if (h[v] > h[peak]) peak = v;
        // On a page with less than 1 % ink the black point found above lies in the paper, which
        // would turn the whole page black; it is kept 30 levels below the white point instead.
        black = Math.Min(black, peak - 38);
        // The white point stays at least 30 levels above black, so a flat or dark page cannot
        // collapse the ramp.
        white = Math.Max(black + 30, peak - 8);
        byte[] lut = new byte[256];
        // This linear stretch maps black to 0 and white to 255. For black 20 and white 220, v =
        // 120 gives 100 * 255 / 200 = 127. Max(1, ...) guards against division by zero, and the
        // clamp clips the values beyond both points.
        for (int v = 0; v < 256; v++) lut[v] = (byte)Math.Clamp((v - black) * 255 / Math.Max(1, white - black), 0, 255);
        for (int i = 0; i < b.Length; i += 4) b[i] = b[i + 1] = b[i + 2] = lut[b[i]];
    }

    /// <summary>Otsu threshold level.</summary>
    public static int Otsu(PageRaster r)
    {
        long[] h = new long[256];
        byte[] b = r.Bgra;
        for (int i = 0; i < b.Length; i += 4) h[b[i]]++;
        long total = b.Length / 4;
        double sum = 0;
        for (int i = 0; i < 256; i++) sum += i * h[i];
        double sumB = 0, best = 0;
        long wB = 0;
        int arg = 128;
        for (int t = 0; t < 256; t++)
        {
            wB += h[t];
            // The loop skips levels below the first populated bin and stops once the foreground is
            // empty. If every pixel has the same value, the result stays at the default of 128.
            if (wB == 0) continue;
            long wF = total - wB;
            if (wF == 0) break;
            sumB += t * h[t];
            double mB = sumB / wB, mF = (sum - sumB) / wF;
            // This is the between-class variance without normalization. The scale is the same for
            // every t, so the argmax is unaffected, and the double cast prevents overflow from the
            // long product.
            double var = (double)wB * wF * (mB - mF) * (mB - mF);
            if (var > best) { best = var; arg = t; }
        }
        return arg;
    }

    public static void Threshold(PageRaster r, int t)
    {
        byte[] b = r.Bgra;
        for (int i = 0; i < b.Length; i += 4)
            b[i] = b[i + 1] = b[i + 2] = b[i] > t ? (byte)255 : (byte)0;
    }

    /// <summary>
    /// Skew angle in degrees (positive = content is counterclockwise; correct with <see cref="Rotate"/> with negative angle).
    /// Searching for the angle where projection profile on y axis has high contrast (dark pixels concentrated on several lines).
    /// </summary>
    public static double EstimateSkew(PageRaster r)
    {
        // analyze ~800 px wide copy
        int s = Math.Max(1, r.Width / 800);
        int W = r.Width / s, H = r.Height / s;
        List<(int x, int y)> dark = new();
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (r.Bgra[(y * s * r.Width + x * s) * 4] < 110) dark.Add((x, y));
        // Fewer than 200 dark samples give too weak a profile to judge skew from, so the method
        // reports no skew.
        if (dark.Count < 200) return 0;
        double Score(double deg)
        {
            double rad = deg * Math.PI / 180, sn = Math.Sin(rad), cs = Math.Cos(rad);
            int[] hist = new int[H * 2 + W];
            int off = W;
            foreach ((int x, int y) in dark)
            {
                // The hist index is the y coordinate rotated by deg and offset by W. Rotated
                // values range from about -W to H + W, and the array size of 2H + W covers that
                // range for small angles; the bounds check drops anything outside.
                int ry = (int)Math.Round(y * cs - x * sn) + off;
                if (ry >= 0 && ry < hist.Length) hist[ry]++;
            }
            double v = 0;
            // The sum of squared differences between neighbouring bins is largest when dark pixels
            // pile up into narrow rows, which happens when text lines are level.
            for (int i = 1; i < hist.Length; i++) { double dlt = hist[i] - hist[i - 1]; v += dlt * dlt; }
            return v; // contrast - reward for sharp edges of lines
        }
        // The angle stays 0 unless another angle scores strictly better, which prevents spurious
        // tiny corrections on pages with no text lines.
        double best = 0, bestScore = Score(0);
        for (double a = -6; a <= 6.001; a += 0.5)
        {
            double sc = Score(a);
            if (sc > bestScore) { bestScore = sc; best = a; }
        }
        double fine = best;
        // A fine pass runs in 0.1° steps around the best coarse angle, keeping the coarse best
        // score as the bar. The result therefore stays within ±6.5°.
        for (double a = best - 0.5; a <= best + 0.5001; a += 0.1)
        {
            double sc = Score(a);
            if (sc > bestScore) { bestScore = sc; fine = a; }
        }
        return fine;
    }

    /// <summary>Rotates image content around its center; edges are filled with white.</summary>
    public static void Rotate(PageRaster r, double degrees)
    {
        using var src = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        BitmapData sd = src.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(r.Bgra, 0, sd.Scan0, r.Bgra.Length);
        src.UnlockBits(sd);
        using var dst = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(dst))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.TranslateTransform(r.Width / 2f, r.Height / 2f);
            g.RotateTransform((float)degrees);
            g.TranslateTransform(-r.Width / 2f, -r.Height / 2f);
            g.DrawImage(src, 0, 0, r.Width, r.Height);
        }
        BitmapData dd = dst.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(dd.Scan0, r.Bgra, 0, r.Bgra.Length);
        dst.UnlockBits(dd);
    }

    /// <summary>Textual PDF with skew correction: each page is measured on a raster and its content rotated in the PDF (text remains text).</summary>
    public static (byte[] Pdf, Dictionary<int, double> Angles) Deskew(byte[] pdf, IReadOnlyCollection<int> pages, double dpi = 100)
    {
        Dictionary<int, double> angles = new();
        using (PdfiumDocument d = PdfiumDocument.Open(pdf))
            foreach (int p in pages)
            {
                PageRaster r = Render(d, p, dpi, false);
                ToGray(r);
                double a = EstimateSkew(r);
                if (Math.Abs(a) >= 0.15) angles[p] = a;
            }
        // When no page needs correction, the input bytes are returned unchanged and no second
        // document is opened.
        if (angles.Count == 0) return (pdf, angles);
        using var doc = PdfiumDocument.Open(pdf);
        byte[] outPdf = PdfiumThread.Invoke(() =>
        {
            foreach ((int p, double a) in angles)
            {
                IntPtr pg = doc.Page(p);
                PageGeometry g = doc.Geometry[p];
                double rad = a * Math.PI / 180, c = Math.Cos(rad), s = Math.Sin(rad);
                double cx = g.Left + g.BoxWidth / 2f, cy = g.Bottom + g.BoxHeight / 2f;
                // This is a rotation by angle a about the box centre (cx, cy): the translation
                // term equals c − R·c, so the centre stays fixed.
                var m = new FsMatrix((float)c, (float)s, (float)-s, (float)c, (float)(cx - c * cx + s * cy), (float)(cy - s * cx - c * cy));
                var clip = new FsRectF(g.Left, g.Top, g.Right, g.Bottom);
                Native.FPDFPage_TransFormWithClip(pg, ref m, ref clip);
            }
            return doc.Save(false, false);
        });
        return (outPdf, angles);
    }
}
