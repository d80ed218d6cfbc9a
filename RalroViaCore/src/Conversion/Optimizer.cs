using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Security;

namespace RalroVia.Core.Conversion;

/// <summary>
/// Makes a PDF smaller: images placed above <see cref="OptimizeOptions.DownsampleAboveDpi"/> are
/// resampled to the target resolution as JPEG, lossless photos are recompressed as JPEG where that
/// is smaller, identical images are stored once, and the parts the options name are dropped.
/// </summary>
public static class Optimizer
{
    public static (byte[] Result, OptimizeReport Report) Run(byte[] pdf, OptimizeOptions o)
    {
        int resampled = 0, recompressed = 0, duplicates = 0;
        var removed = new List<string>();
        var input = o.FlattenComments ? Flattening.FlattenAll(pdf) : pdf;
        if (o.FlattenComments) removed.Add("comments");
        // The parts the options name are dropped as the sanitizer drops them.
        var (cleaned, stages) = Sanitize.Run(input, new SanitizeOptions
        {
            Metadata = o.RemoveMetadata, Thumbnails = o.RemoveThumbnails, PrivateData = o.RemovePrivateData,
            Scripts = o.RemoveJavaScript, Attachments = o.RemoveAttachments, Bookmarks = o.RemoveBookmarks, FormFields = o.RemoveForms,
        });
        removed.AddRange(stages);
        var result = PdfLow.Edit(cleaned, doc =>
        {
            var objects = doc.Internals.GetAllObjects().OfType<PdfDictionary>().ToList();
            // Duplicates go first, so each image is resampled once.
            if (o.Deduplicate) duplicates = Deduplicate(objects);
            // Images: the highest resolution at which each one is drawn decides.
            var dpi = new Dictionary<PdfDictionary, double>(ReferenceEqualityComparer.Instance);
            foreach (PdfPage page in doc.Pages)
                try { Walk(ContentReader.ReadContent(page), PdfLow.Dict(page.Elements["/Resources"]), XMatrix.Identity, dpi, 0); }
                catch (ContentReaderException) { }
            foreach (var (img, at) in dpi)
            {
                if (ImagePixels.Decode(img) is not { Comps: 1 or 3 } px) continue;
                if (at > o.DownsampleAboveDpi)
                {
                    var k = o.TargetDpi / at;
                    int w = Math.Max(1, (int)Math.Round(px.W * k)), h = Math.Max(1, (int)Math.Round(px.H * k));
                    ImagePixels.Store(img, Jpeg(px.Data, px.W, px.H, px.Comps, w, h, o.JpegQuality), w, h, "/DeviceRGB", "/DCTDecode");
                    resampled++;
                }
                else if (PdfLow.Str(img, "/Filter") != "DCTDecode")
                {
                    var jpg = Jpeg(px.Data, px.W, px.H, px.Comps, px.W, px.H, o.JpegQuality);
                    if (jpg.Length < img.Stream.Length)
                    {
                        ImagePixels.Store(img, jpg, px.W, px.H, "/DeviceRGB", "/DCTDecode");
                        recompressed++;
                    }
                }
            }
        });
        return (result, new OptimizeReport(pdf.LongLength, result.LongLength, resampled, recompressed, duplicates, removed));
    }

    /// <summary>Follows q/Q and cm through a content stream and its forms; an image drawn with
    /// matrix m covers |m·(1,0)| × |m·(0,1)| points.</summary>
    static void Walk(CSequence seq, PdfDictionary? res, XMatrix ctm, Dictionary<PdfDictionary, double> dpi, int depth)
    {
        var stack = new Stack<XMatrix>();
        foreach (var item in seq)
        {
            if (item is CSequence inner) { Walk(inner, res, ctm, dpi, depth); continue; }
            if (item is not COperator op) continue;
            switch (op.Name)
            {
                case "q": stack.Push(ctm); break;
                case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                case "cm" when op.Operands.Count == 6:
                    var v = op.Operands.Cast<CObject>().Select(c => c is CReal r ? r.Value : c is CInteger i ? i.Value : 0).ToArray();
                    ctm.Prepend(new XMatrix(v[0], v[1], v[2], v[3], v[4], v[5]));
                    break;
                case "Do" when op.Operands.Count == 1 && op.Operands[0] is CName name
                    && PdfLow.Dict(PdfLow.Dict(res?.Elements["/XObject"])?.Elements[name.Name]) is { Stream: not null } x:
                    if (PdfLow.Str(x, "/Subtype") == "Image")
                    {
                        double wPt = Math.Sqrt(ctm.M11 * ctm.M11 + ctm.M12 * ctm.M12), hPt = Math.Sqrt(ctm.M21 * ctm.M21 + ctm.M22 * ctm.M22);
                        if (wPt <= 0 || hPt <= 0) break;
                        var at = Math.Max(x.Elements.GetInteger("/Width") * 72 / wPt, x.Elements.GetInteger("/Height") * 72 / hPt);
                        dpi[x] = Math.Max(at, dpi.GetValueOrDefault(x));
                    }
                    else if (PdfLow.Str(x, "/Subtype") == "Form" && depth < 12)
                    {
                        var m = PdfLow.ReadFloats(x.Elements["/Matrix"]);
                        var fm = ctm;
                        if (m.Length == 6) fm.Prepend(new XMatrix(m[0], m[1], m[2], m[3], m[4], m[5]));
                        try { Walk(ContentReader.ReadContent(x.Stream.UnfilteredValue), PdfLow.Dict(x.Elements["/Resources"]) ?? res, fm, dpi, depth + 1); }
                        catch (ContentReaderException) { }
                    }
                    break;
            }
        }
    }

    /// <summary>Samples (gray or RGB) scaled to w × h and written as a JPEG.</summary>
    static byte[] Jpeg(byte[] data, int sw, int sh, int comps, int w, int h, int quality)
    {
        var bgra = new byte[sw * sh * 4];
        for (int i = 0, s = 0; i < sw * sh; i++, s += comps)
        {
            bgra[i * 4] = data[s + (comps == 3 ? 2 : 0)];
            bgra[i * 4 + 1] = data[s + (comps == 3 ? 1 : 0)];
            bgra[i * 4 + 2] = data[s];
            bgra[i * 4 + 3] = 255;
        }
        using var src = ImageXObject.ToBitmap(bgra, sw, sh);
        if (w == sw && h == sh) return ImageXObject.Jpeg(src, quality);
        using var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var wrap = new ImageAttributes();
            // Clamped edges keep the border pixels from fading into the transparent outside.
            wrap.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, sw, sh, GraphicsUnit.Pixel, wrap);
        }
        return ImageXObject.Jpeg(dst, quality);
    }

    /// <summary>Points every reference to a byte-identical image at its first copy; the copies are
    /// then unreachable and not written.</summary>
    static int Deduplicate(List<PdfDictionary> objects)
    {
        var total = 0;
        // Twin images with twin soft masks only match once their masks are shared, hence the rounds.
        for (var found = Round(objects); found > 0; found = Round(objects)) total += found;
        return total;
    }

    static int Round(List<PdfDictionary> objects)
    {
        var first = new Dictionary<string, PdfReference>();
        var map = new Dictionary<PdfReference, PdfReference>();
        foreach (var d in objects)
        {
            if (d.Reference is null || d.Stream is null || PdfLow.Str(d, "/Subtype") != "Image") continue;
            // The dictionary's entries take part, so images that differ only in their masks or
            // colour spaces stay apart.
            var keys = string.Join(" ", d.Elements.Keys.Order().Select(k => k + "=" + d.Elements[k]));
            var key = keys + Convert.ToHexString(SHA256.HashData(d.Stream.Value));
            if (!first.TryAdd(key, d.Reference)) map[d.Reference] = first[key];
        }
        if (map.Count == 0) return 0;
        objects.RemoveAll(d => d.Reference is { } r && map.ContainsKey(r));
        void Relink(PdfItem? item)
        {
            if (item is PdfDictionary dict)
                foreach (var k in dict.Elements.Keys)
                {
                    if (dict.Elements[k] is PdfReference r && map.TryGetValue(r, out var to)) dict.Elements[k] = to;
                    else Relink(dict.Elements[k]);
                }
            else if (item is PdfArray arr)
                for (var i = 0; i < arr.Elements.Count; i++)
                {
                    if (arr.Elements[i] is PdfReference r && map.TryGetValue(r, out var to)) arr.Elements[i] = to;
                    else Relink(arr.Elements[i]);
                }
        }
        foreach (var d in objects) Relink(d);
        return map.Count;
    }
}
