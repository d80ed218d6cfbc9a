/*
 * Searches PDF page text for literal or regex matches and burns redactions into a PDF through
 * pdfium. Find turns a search into page-numbered matches with their line rectangles. Apply groups
 * areas by page. For each page it deletes every page object touching a rect and rebuilds those
 * objects' regions as image patches cut from a render with the rect pixels blacked out. It then
 * removes touching annotations, draws fill boxes with optional overlay text, and regenerates the
 * content. After saving, it reopens the output and reports any extractable text still inside the
 * areas.
 */
using System.Text.RegularExpressions;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

public static class Redaction
{
    public sealed record Pattern(string Id, string Regex);

    /// <summary>
    /// Start and Length index into the page's extracted text; Rects are the highlight rectangles
    /// for the matched characters.
    /// </summary>
    public sealed record Match(int Page, int Start, int Length, string Text, IReadOnlyList<RectD> Rects);

    /// <summary>
    /// Built-in detectors. For example, taxid accepts "12 345 678 901" with or without the spaces,
    /// and creditcard accepts 13 to 16 digits, each optionally followed by a space or hyphen.
    /// </summary>
    public static readonly Pattern[] Patterns =
    [
        new("iban", @"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]{4}){3,7}(?:[ ]?[A-Z0-9]{1,3})?\b"),
        new("email", @"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b"),
        new("phone", @"(?<!\w)(?:\+\d{1,3}[ \-/]?|0)(?:\(?\d{2,5}\)?[ \-/]?)\d{3,}(?:[ \-]?\d{1,5})?(?!\w)"),
        new("date", @"\b(?:0?[1-9]|[12]\d|3[01])\.(?:0?[1-9]|1[0-2])\.(?:19|20)?\d{2}\b"),
        new("taxid", @"\b\d{2} ?\d{3} ?\d{3} ?\d{3}\b"),
        new("vatid", @"\bDE ?\d{9}\b"),
        new("creditcard", @"\b(?:\d[ \-]?){13,16}\b"),
    ];

    public static List<Match> Find(PdfiumDocument d, string pattern, bool regex, bool matchCase, bool wholeWord)
    {
        // Case-insensitivity applies in both regex and literal mode.
        var opts = matchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
        // In regex mode the pattern is used as given and wholeWord is ignored. Literal mode
        // escapes it and wraps it in \b only for whole words. The two-second timeout makes a
        // runaway pattern throw instead of hanging.
        var rx = regex
            ? new Regex(pattern, opts, TimeSpan.FromSeconds(2))
            : new Regex((wholeWord ? @"\b" : "") + Regex.Escape(pattern) + (wholeWord ? @"\b" : ""), opts,
                TimeSpan.FromSeconds(2));
        return PdfiumThread.Invoke(() =>
        {
            var list = new List<Match>();
            for (int p = 0; p < d.PageCount; p++)
            {
                var pt = d.GetText(p);
                foreach (System.Text.RegularExpressions.Match m in rx.Matches(pt.Text))
                {
                    // Zero-length matches, such as those from "a*", cover no characters to locate.
                    if (m.Length == 0) continue;
                    // The end index is inclusive: Index 10 with Length 4 asks for characters 10 to
                    // 13.
                    var rects = pt.LineRects(m.Index, m.Index + m.Length - 1);
                    // Matches with no rectangles are dropped, and kept rectangles are inflated by
                    // 0.6.
                    if (rects.Count > 0)
                        list.Add(new Match(p, m.Index, m.Length, m.Value, rects.Select(r => r.Inflate(0.6)).ToList()));
                }
            }
            return list;
        });
    }

    /// <summary>
    /// Render resolution; the scale becomes 300/72, about 4.17 pixels per point.
    /// </summary>
    public const double Dpi = 300;

    public static (byte[] pdf, RedactionReport) Apply(byte[] pdf, IReadOnlyList<RedactionArea> areas)
    {
        int removedObjects = 0, removedAnnots = 0;
        byte[] result;
        using (var d = PdfiumDocument.Open(pdf))
        {
            result = PdfiumThread.Invoke(() =>
            {
                // All areas of one page are handled together, so ApplyPage renders each page at
                // most once.
                foreach (var g in areas.GroupBy(a => a.Page))
                {
                    nint page = d.Page(g.Key);
                    // If a page has only empty rects, it is skipped entirely and no boxes are
                    // drawn on it.
                    var rects = g.SelectMany(a => a.Rects).Where(r => !r.IsEmpty).ToList();
                    if (rects.Count == 0) continue;

                    // Boxes are drawn after objects are collected and deleted, so the new boxes
                    // are never removed. GenerateContent writes the object changes into the page
                    // before Save.
                    removedObjects += ApplyPage(d, page, rects);
                    removedAnnots += RemoveAnnotations(page, rects);
                    foreach (var a in g) DrawBoxes(d, page, a);
                    Native.FPDFPage_GenerateContent(page);
                }
                return d.Save();
            });
        }

        // verification pass: re-open output, collect extractable text remaining in areas (except own overlay text)
        var leftovers = new List<(int, string)>();
        using (var check = PdfiumDocument.Open(result))
        {
            PdfiumThread.Invoke(() =>
            {
                foreach (var a in areas)
                    foreach (var r in a.Rects)
                    {
                        // Each rect is queried shrunk by 0.5.
                        var s = check.BoundedText(a.Page, r.Inflate(-0.5)).Trim();
                        // Overlay text drawn by DrawBoxes is removed here so it is not reported as
                        // a leftover.
                        if (a.OverlayText.Length > 0) s = s.Replace(a.OverlayText, "").Trim();
                        if (s.Length > 0) leftovers.Add((a.Page, s));
                    }
            });
        }
        // The first report count is the number of areas, not rectangles.
        return (result, new RedactionReport(areas.Count, removedObjects, removedAnnots, leftovers));
    }

    /// <summary>
    /// Strict overlap test: edges that only meet do not count. An object spanning 0 to 10 does not
    /// touch a rect starting at X 10.
    /// </summary>
    static bool Touches(float l, float b, float r, float t, List<RectD> rects)
        => rects.Any(x => l < x.Right && x.X < r && b < x.MaxY && x.Y < t);

    // Rasterise → delete the touched objects → image patches of the removed
    // objects' regions inserted via pdfium.
    static int ApplyPage(PdfiumDocument d, nint page, List<RectD> rects)
    {
        float ml, mb, mr, mt;
        // --- 1) collect page objects hit by the rects ---
        int n = Native.FPDFPage_CountObjects(page);
        var doomed = new List<(nint o, RectD b)>();
        for (int i = 0; i < n; i++)
        {
            nint o = Native.FPDFPage_GetObject(page, i);
            // Objects whose bounds cannot be read are left in place.
            if (Native.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) == 0) continue;
            if (!Touches(l, b, r, t, rects)) continue;
            doomed.Add((o, RectD.FromPoints(l, b, r, t)));
        }
        // With nothing hit, the page is neither rendered nor changed.
        if (doomed.Count == 0) return 0;

        // --- 2) rasterise (rotation 0 + MediaBox crop) ---
        int rot = Native.FPDFPage_GetRotation(page);
        Native.FPDFPage_GetMediaBox(page, out ml, out mb, out mr, out mt);
        // The crop box is restored later only if one existed.
        bool haveCrop = Native.FPDFPage_GetCropBox(page, out float cl, out float cb, out float cr, out float ct) != 0;
        // Rendering unrotated, with the crop box set to the MediaBox, makes pixel (0,0) the
        // MediaBox's top-left corner.
        Native.FPDFPage_SetRotation(page, 0);
        Native.FPDFPage_SetCropBox(page, ml, mb, mr, mt);
        const double scale = Dpi / 72.0;
        float boxW = mr - ml, boxH = mt - mb;
        // For a 595 x 842 pt page: W = ceil(2479.17) = 2480 and H = ceil(3508.33) = 3509.
        int W = Math.Max(1, (int)Math.Ceiling(boxW * scale));
        int H = Math.Max(1, (int)Math.Ceiling(boxH * scale));
        var img = new byte[W * H * 4];
        // The buffer is pinned so pdfium renders straight into the managed array.
        var h = System.Runtime.InteropServices.GCHandle.Alloc(img, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Format 4 is BGRA, with a stride of W*4 matching the array layout.
            nint bmp = Native.FPDFBitmap_CreateEx(W, H, 4, h.AddrOfPinnedObject(), W * 4);
            // Pre-filling with white keeps transparent page areas white in the patches.
            Native.FPDFBitmap_FillRect(bmp, 0, 0, W, H, 0xFFFFFFFF);
            Native.FPDF_RenderPageBitmap(bmp, page, 0, 0, W, H, 0, 0);
            Native.FPDFBitmap_Destroy(bmp);
        }
        finally { h.Free(); }
        Native.FPDFPage_SetRotation(page, rot);
        if (haveCrop) Native.FPDFPage_SetCropBox(page, cl, cb, cr, ct);

        // --- 3) blank pixels in the rects, delete the objects, insert patches ---
        (int px, int py) ToPixel(double ux, double uy) => ((int)Math.Round((ux - ml) * scale), (int)Math.Round((mt - uy) * scale));
        // ToPixel flips y from the MediaBox top; (ml, mt) maps to (0,0).
        foreach (var r in rects)
        {
            // The rect's top edge (MaxY) gives the smaller pixel row, so (x0, y0) is the
            // upper-left corner of the pixel area.
            var (x0, y0) = ToPixel(r.X, r.MaxY);
            var (x1, y1) = ToPixel(r.Right, r.Y);
            // Loops are clamped to the bitmap; x1 and y1 are exclusive.
            for (int yy = Math.Max(0, y0); yy < Math.Min(H, y1); yy++)
                for (int xx = Math.Max(0, x0); xx < Math.Min(W, x1); xx++)
                {
                    int o = (yy * W + xx) * 4;
                    // Opaque black: B, G and R are zero and alpha is 255.
                    img[o] = img[o + 1] = img[o + 2] = 0; img[o + 3] = 0xFF;
                }
        }
        // Removed objects are no longer owned by the page, so they are destroyed here.
        foreach (var (o, _) in doomed)
        {
            Native.FPDFPage_RemoveObject(page, o);
            Native.FPDFPageObj_Destroy(o);
        }
        // Each removed object's bounds are clipped to the MediaBox and merged, then re-inserted as
        // image cut from the blacked render. Content outside the rects survives only as pixels.
        foreach (var r in Merge(doomed.Select(x => x.b.Intersect(new RectD(ml, mb, boxW, boxH))).Where(r => !r.IsEmpty).ToList()))
        {
            var (x0, y0) = ToPixel(r.X, r.MaxY);
            var (x1, y1) = ToPixel(r.Right, r.Y);
            // Rounding can reach past the bitmap, so corners are clamped before cropping.
            x0 = Math.Clamp(x0, 0, W); x1 = Math.Clamp(x1, 0, W);
            y0 = Math.Clamp(y0, 0, H); y1 = Math.Clamp(y1, 0, H);
            int pw = x1 - x0, ph = y1 - y0;
            if (pw <= 0 || ph <= 0) continue;
            var crop = new byte[pw * ph * 4];
            for (int yy = 0; yy < ph; yy++)
                System.Buffer.BlockCopy(img, ((y0 + yy) * W + x0) * 4, crop, yy * pw * 4, pw * 4);
            // The patch's lower-left corner is (ml + x0/scale, mt - y1/scale), sized in points.
            InsertImage(d, page, crop, pw, ph, ml + x0 / scale, mt - y1 / scale, pw / scale, ph / scale);
        }
        return doomed.Count;
    }

    /// <summary>
    /// Repeatedly unions any pair where the first, grown by 1, intersects the second, restarting
    /// after each union. Boxes spanning 0 to 10 and 10.5 to 20 merge because the 0.5 gap is under
    /// 1. The input list is modified and returned.
    /// </summary>
    static List<RectD> Merge(List<RectD> rects)
    {
        bool any = true;
        while (any)
        {
            any = false;
            for (int i = 0; i < rects.Count && !any; i++)
                for (int j = i + 1; j < rects.Count; j++)
                    if (rects[i].Inflate(1).Intersects(rects[j])) { rects[i] = rects[i].Union(rects[j]); rects.RemoveAt(j); any = true; break; }
        }
        return rects;
    }

    internal static void InsertImage(PdfiumDocument d, nint page, byte[] bgra, int w, int h, double x, double y, double pw, double ph)
    {
        nint img = Native.FPDFPageObj_NewImageObj(d.Handle);
        var h2 = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Alpha 0 creates a BGRx bitmap, so the fourth byte of each pixel is ignored.
            nint bmp = Native.FPDFBitmap_Create(w, h, 0);
            nint buf = Native.FPDFBitmap_GetBuffer(bmp);
            int st = Native.FPDFBitmap_GetStride(bmp);
            // Rows are copied separately because pdfium's stride may exceed w*4.
            for (int r = 0; r < h; r++)
                System.Runtime.InteropServices.Marshal.Copy(bgra, r * w * 4, buf + r * st, w * 4);
            Native.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp);
            Native.FPDFBitmap_Destroy(bmp);
        }
        finally { h2.Free(); }
        // An image object maps the unit square, so this matrix scales it to pw x ph at (x, y).
        Native.FPDFImageObj_SetMatrix(img, pw, 0, 0, ph, x, y);
        Native.FPDFPage_InsertObject(page, img);
    }

    static int RemoveAnnotations(nint page, List<RectD> rects)
    {
        int removed = 0;
        // Iterating backwards keeps the remaining indices valid after RemoveAnnot.
        for (int i = Native.FPDFPage_GetAnnotCount(page) - 1; i >= 0; i--)
        {
            nint a = Native.FPDFPage_GetAnnot(page, i);
            if (a == 0) continue;
            int sub = Native.FPDFAnnot_GetSubtype(a);
            Native.FPDFAnnot_GetRect(a, out FsRectF r);
            Native.FPDFPage_CloseAnnot(a);
            bool isRedact = sub == 28; // FPDF_ANNOT_REDACT
            // Left/Right and Bottom/Top may be reversed, so they are normalised. Redact
            // annotations are removed anywhere on the page but not counted.
            if (isRedact || Touches(Math.Min(r.Left, r.Right), Math.Min(r.Bottom, r.Top),
                                  Math.Max(r.Left, r.Right), Math.Max(r.Bottom, r.Top), rects))
            {
                Native.FPDFPage_RemoveAnnot(page, i);
                if (!isRedact) removed++;
            }
        }
        return removed;
    }

    static void DrawBoxes(PdfiumDocument d, nint page, RedactionArea a)
    {
        foreach (var r in a.Rects)
        {
            // Fill components in the 0 to 1 range are scaled to 255; draw mode 2 fills without a
            // stroke.
            nint box = Native.FPDFPageObj_CreateNewRect((float)r.X, (float)r.Y, (float)r.W, (float)r.H);
            Native.FPDFPageObj_SetFillColor(box, (uint)(a.Fill.R * 255), (uint)(a.Fill.G * 255), (uint)(a.Fill.B * 255), 255);
            Native.FPDFPath_SetDrawMode(box, 2, 0);
            Native.FPDFPage_InsertObject(page, box);

            if (a.OverlayText.Length > 0)
            {
                nint font = Native.FPDFText_LoadStandardFont(d.Handle, Native.Key("Helvetica"));
                // Font size is at most 10 and at most 70% of the rect height.
                double fs = Math.Min(10, r.H * 0.7);
                nint txt = Native.FPDFPageObj_CreateTextObj(d.Handle, font, (float)fs);
                Native.FPDFText_SetText(txt, a.OverlayText);
                // Dark fills, such as black summing to 0, get white text; light fills get black
                // text.
                bool dark = a.Fill.R + a.Fill.G + a.Fill.B < 1.5;
                Native.FPDFPageObj_SetFillColor(txt, dark ? 255u : 0, dark ? 255u : 0, dark ? 255u : 0, 255);
                double w = WinAnsi.Measure(a.OverlayText, fs, false);
                // Horizontal centering keeps at least a 1 pt inset; vertical centering treats 0.72
                // of the font size as the text height.
                Native.FPDFPageObj_Transform(txt, 1, 0, 0, 1,
                    r.X + Math.Max(1, (r.W - w) / 2), r.Y + (r.H - fs * 0.72) / 2);
                Native.FPDFPage_InsertObject(page, txt);
                Native.FPDFFont_Close(font);
            }
        }
    }
}
