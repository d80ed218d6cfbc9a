/*
 * Edits the objects on a PDF page through direct Pdfium calls. Objects lists each object with its
 * index, bounds, text, effective font size and fill colour, and HitTest picks one of them by
 * position. The editing methods (Move, Resize, Delete, ReplaceText, AddText, AddImage, AddShape,
 * AddQr) change or insert objects on the page handle from PdfiumDocument. Each one ends with
 * FPDFPage_GenerateContent and then d.FlushPages, because the changes have to be written back into
 * the page content before the document is flushed. The indexes used by the editing methods are the
 * Pdfium object indexes that Objects reports.
 */
using System.Runtime.InteropServices;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;
using static RalroVia.Core.Pdfium.Native;

namespace RalroVia.Core.Editing;

/// <summary>Bearbeitet Seitenobjekte (Text, Pfade, Bilder) direkt über Pdfium.</summary>
public static class PageEditor
{
    [DllImport("pdfium.dll", EntryPoint = "FPDFTextObj_GetText")]
    private static extern uint GetTextBytes(IntPtr textObj, IntPtr textPage, byte[] buffer, uint length);

    /// <summary>
    /// Objects that have no bounds are skipped, but each PageObject keeps its own Pdfium index i. A
    /// skipped object therefore leaves a gap and does not shift the indexes of later objects.
    /// </summary>
    public static List<PageObject> Objects(PdfiumDocument d, int page)
    {
        IntPtr p = d.Page(page), tp = d.TextPage(page);
        int n = FPDFPage_CountObjects(p);
        var list = new List<PageObject>(n);
        for (int i = 0; i < n; i++)
        {
            IntPtr o = FPDFPage_GetObject(p, i);
            if (FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) == 0) continue;
            var kind = (PageObjectKind)FPDFPageObj_GetType(o);
            string text = ""; double size = 0;
            if (kind == PageObjectKind.Text)
            {
                text = Utf16((buf, len) => GetTextBytes(o, tp, buf, len));
                if (FPDFTextObj_GetFontSize(o, out float fs) != 0)
                {
                    FsMatrix m;
                    FPDFPageObj_GetMatrix(o, out m);
                    // The effective size is the font size times the length of the matrix's
                    // vertical column. For example, fs = 1 with c = 0 and d = 12 gives 12.
                    size = fs * Math.Sqrt(m.C * m.C + m.D * m.D);
                }
            }
            // Packs alpha, red, green and blue from the high byte down. If Pdfium reports no fill
            // colour, the object counts as opaque black.
            uint abgr = FPDFPageObj_GetFillColor(o, out uint rr, out uint gg, out uint bb, out uint aa) != 0
                ? (aa << 24) | (rr << 16) | (gg << 8) | bb : 0xFF000000;
            list.Add(new PageObject(i, kind, RectD.FromPoints(l, b, r, t), text, size, abgr));
        }
        return list;
    }

    /// <summary>Bevorzugt Objekte, die keine Pfade sind, und darunter das kleinste treffende.</summary>
    public static PageObject? HitTest(IReadOnlyList<PageObject> objects, double x, double y, double tol = 1.5) =>
        objects.Where(o => o.Bounds.Inflate(tol).Contains(x, y))
               .OrderBy(o => o.Kind == PageObjectKind.Path ? 1 : 0)
               .ThenBy(o => o.Bounds.W * o.Bounds.H)
               .FirstOrDefault();

    /// <summary>Verschiebt die Objekte per Translationsmatrix.</summary>
    public static void Move(PdfiumDocument d, int page, IEnumerable<int> indexes, double dx, double dy)
    {
        // Each index is looked up on the current page. The matrix (1,0,0,1,dx,dy) is a pure
        // translation, so every object moves by the same dx and dy.
        IntPtr p = d.Page(page);
        foreach (int i in indexes)
        {
            IntPtr o = FPDFPage_GetObject(p, i);
            FPDFPageObj_Transform(o, 1, 0, 0, 1, dx, dy);
        }
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    /// <summary>Skaliert ein Objekt hart in das Zielrechteck (ohne das Seitenverhältnis zu wahren).</summary>
    public static void Resize(PdfiumDocument d, int page, int index, RectD from, RectD to)
    {
        IntPtr p = d.Page(page);
        IntPtr o = FPDFPage_GetObject(p, index);
        // Dividing by at least 0.01 keeps a zero-width or zero-height source from causing a
        // division by zero. For example, from (10,20,100×50) to (0,0,200×50) gives sx = 2 and sy =
        // 1.
        double sx = to.W / Math.Max(0.01, from.W), sy = to.H / Math.Max(0.01, from.H);
        // The object is first moved so that the source corner sits at the origin, then scaled,
        // then moved to the target corner. Scaling first would also scale the offset.
        FPDFPageObj_Transform(o, 1, 0, 0, 1, -from.X, -from.Y);
        FPDFPageObj_Transform(o, sx, 0, 0, sy, 0, 0);
        FPDFPageObj_Transform(o, 1, 0, 0, 1, to.X, to.Y);
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    public static void Delete(PdfiumDocument d, int page, IEnumerable<int> indexes)
    {
        IntPtr p = d.Page(page);
        // ToList resolves every handle before any object is removed, so a removal cannot change
        // which object a later index refers to. An object is destroyed only if Pdfium actually
        // removed it from the page.
        foreach (IntPtr o in indexes.OrderByDescending(i => i).Select(i => FPDFPage_GetObject(p, i)).ToList())
            if (FPDFPage_RemoveObject(p, o) != 0) FPDFPageObj_Destroy(o);
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    // ---- Text: bearbeiten ------------------------------------------------

    private static System.Text.Encoding? _cp1252;

    /// <summary>
    /// Built lazily. Code page 1252 needs the code-pages provider to be registered. The exception
    /// fallbacks make any unmappable character throw instead of being replaced, and IsWinAnsi
    /// relies on that.
    /// </summary>
    private static System.Text.Encoding Cp1252
    {
        get
        {
            if (_cp1252 != null) return _cp1252;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return _cp1252 = System.Text.Encoding.GetEncoding(1252,
                System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
        }
    }

    /// <summary>true, wenn der Text ganz in WinAnsi (Standardfonts) passt.</summary>
    private static bool IsWinAnsi(string text)
    {
        try { Cp1252.GetBytes(text); return true; } catch (System.Text.EncoderFallbackException) { return false; }
    }

    private static byte[]? _arial, _arialBold;

    /// <summary>
    /// The font bytes are cached separately for regular and bold. If the file is missing, null is
    /// stored, so the next call checks the file again. Without font bytes, or when the text fits
    /// WinAnsi, the standard Helvetica font is used and nothing is embedded.
    /// </summary>
    private static IntPtr EmbeddedArial(PdfiumDocument d, bool bold, bool unicode)
    {
        string path = Engine.Fonts.FontFile("Arial", bold, false);
        byte[]? bytes;
        if (!bold) bytes = _arial ??= System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        else bytes = _arialBold ??= System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        if (bytes == null || !unicode)
            return FPDFText_LoadStandardFont(d.Handle, Key(bold ? "Helvetica-Bold" : "Helvetica"));
        return FPDFText_LoadFont(d.Handle, bytes, (uint)bytes.Length, FPDF_FONT_TRUETYPE, 1);
    }

    /// <summary>
    /// Ersetzt den Text eines Text-Objekts. Kommen alle Zeichen des neuen Texts schon im alten vor,
    /// bleibt der Original-Font erhalten, sonst wird Arial (bzw. Helvetica bei WinAnsi) verwendet.
    /// </summary>
    public static bool ReplaceText(PdfiumDocument d, int page, int index, string newText)
    {
        // Text, size, matrix, colour, render mode and font are all read from the old object before
        // it is removed and destroyed.
        IntPtr p = d.Page(page), tp = d.TextPage(page);
        IntPtr old = FPDFPage_GetObject(p, index);
        string oldText = Utf16((buf, len) => GetTextBytes(old, tp, buf, len));
        FPDFTextObj_GetFontSize(old, out float size);
        FPDFPageObj_GetMatrix(old, out FsMatrix m);
        FPDFPageObj_GetFillColor(old, out uint cr, out uint cg, out uint cb, out uint ca);
        int render = FPDFTextObj_GetTextRenderMode(old);
        IntPtr srcFont = FPDFTextObj_GetFont(old);

        // Der Original-Font (meist ein Subset) taugt nur, wenn alle sichtbaren Zeichen
        // des neuen Texts bereits im alten Text vorkommen.
        bool useSame = srcFont != IntPtr.Zero
            && newText.Where(c => !char.IsWhiteSpace(c)).All(c => oldText.Contains(c));

        // Even when useSame is true, embed is computed, but it is only used for the fallback font.
        bool embed = !IsWinAnsi(newText);
        // For example, if the old text is "Hallo", the new text "Hall" keeps the original font,
        // while "Welt" switches fonts because 'W' is missing from the old text.
        IntPtr font = useSame ? srcFont : EmbeddedArial(d, false, embed);

        IntPtr nu = FPDFPageObj_CreateTextObj(d.Handle, font, (float)size);
        FPDFText_SetText(nu, newText);
        // An alpha of 0, which includes a failed colour read, is raised to 255 so the new text
        // does not come out invisible.
        FPDFPageObj_SetFillColor(nu, cr, cg, cb, ca == 0 ? 255u : ca);
        // A negative render mode is not applied, so the new object keeps Pdfium's default render
        // mode.
        if (render >= 0) FPDFTextObj_SetTextRenderMode(nu, render);
        // Copying the old matrix keeps the position, rotation and scaling, so the new text lands
        // where the old text was.
        FPDFPageObj_SetMatrix(nu, ref m);

        if (FPDFPage_RemoveObject(p, old) != 0) FPDFPageObj_Destroy(old);
        FPDFPage_InsertObject(p, nu);
        FPDFPage_GenerateContent(p);
        d.FlushPages();
        return useSame; // konnte der Original-Font den geänderten Text vollständig darstellen
    }

    /// <summary>Fügt neue Textzeilen ein (Standardfonts bei WinAnsi, sonst eingebettetes Arial).</summary>
    public static void AddText(PdfiumDocument d, int page, double x, double baseline, string text,
                               double size, Rgb color, bool bold = false)
    {
        IntPtr p = d.Page(page);
        // One font is chosen for all lines. A single non-WinAnsi character anywhere in the text
        // makes every line use embedded Arial.
        IntPtr font = EmbeddedArial(d, bold, !IsWinAnsi(text));
        double y = baseline;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            IntPtr o = FPDFPageObj_CreateTextObj(d.Handle, font, (float)size);
            FPDFText_SetText(o, line);
            // The Rgb components are scaled from 0–1 fractions to bytes, and alpha is always 255.
            FPDFPageObj_SetFillColor(o, (uint)(color.R * 255), (uint)(color.G * 255), (uint)(color.B * 255), 255);
            FPDFPageObj_Transform(o, 1, 0, 0, 1, x, y);
            FPDFPage_InsertObject(p, o);
            // The line spacing is 1.2 times the size, moving downwards. With size 10 and baseline
            // 700, the lines sit at 700, 688 and 676.
            y -= size * 1.2;
        }
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    public static void AddImage(PdfiumDocument d, int page, RectD rect, byte[] image)
    {
        IntPtr p = d.Page(page);
        using var src = new System.Drawing.Bitmap(new MemoryStream(image));
        // Cloning to Format32bppArgb gives a fixed 4-byte pixel layout that matches Pdfium bitmap
        // format 4 (BGRA) in memory.
        using var bmp = src.Clone(new System.Drawing.Rectangle(0, 0, src.Width, src.Height),
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // This bitmap wraps the locked GDI+ pixels, so it is used and destroyed inside the
            // try, before UnlockBits releases the memory.
            IntPtr fbm = FPDFBitmap_CreateEx(bmp.Width, bmp.Height, 4, bits.Scan0, bits.Stride);
            IntPtr io = FPDFPageObj_NewImageObj(d.Handle);
            IntPtr[] pages = { p };
            FPDFImageObj_SetBitmap(pages, 1, io, fbm);
            // The image object fills a unit square, so this matrix scales it to rect.W by rect.H
            // and places it at the rectangle's corner.
            FPDFImageObj_SetMatrix(io, rect.W, 0, 0, rect.H, rect.X, rect.Y);
            FPDFPage_InsertObject(p, io);
            FPDFBitmap_Destroy(fbm);
        }
        finally
        {
            bmp.UnlockBits(bits);
        }
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    public enum Shape { Rectangle, Ellipse, Line }

    public static void AddShape(PdfiumDocument d, int page, Shape shape, RectD r, Rgb stroke, Rgb? fill, double width)
    {
        IntPtr p = d.Page(page);
        IntPtr o;
        switch (shape)
        {
            case Shape.Rectangle:
                o = FPDFPageObj_CreateNewRect((float)r.X, (float)r.Y, (float)r.W, (float)r.H);
                break;
            case Shape.Line:
                o = FPDFPageObj_CreateNewPath((float)r.X, (float)r.Y);
                // A line runs diagonally across the rectangle, from the corner (X, Y) to the
                // opposite corner (Right, MaxY).
                FPDFPath_LineTo(o, (float)r.Right, (float)r.MaxY);
                break;
            default:
                double cx = r.X + r.W / 2, cy = r.Y + r.H / 2, rx = r.W / 2, ry = r.H / 2;
                // 0.5523 is the usual control-point factor for approximating a quarter circle with
                // a cubic Bezier. The four curves go counter-clockwise from the rightmost point
                // through top, left and bottom.
                const double k = 0.5523;
                o = FPDFPageObj_CreateNewPath((float)(cx + rx), (float)cy);
                FPDFPath_BezierTo(o, (float)(cx + rx), (float)(cy + ry * k), (float)(cx + rx * k), (float)(cy + ry), (float)cx, (float)(cy + ry));
                FPDFPath_BezierTo(o, (float)(cx - rx * k), (float)(cy + ry), (float)(cx - rx), (float)(cy + ry * k), (float)(cx - rx), (float)cy);
                FPDFPath_BezierTo(o, (float)(cx - rx), (float)(cy - ry * k), (float)(cx - rx * k), (float)(cy - ry), (float)cx, (float)(cy - ry));
                FPDFPath_BezierTo(o, (float)(cx + rx * k), (float)(cy - ry), (float)(cx + rx), (float)(cy - ry * k), (float)(cx + rx), (float)cy);
                FPDFPath_Close(o);
                break;
        }
        FPDFPageObj_SetStrokeColor(o, (uint)(stroke.R * 255), (uint)(stroke.G * 255), (uint)(stroke.B * 255), 255);
        FPDFPageObj_SetStrokeWidth(o, (float)width);
        if (fill is { } f && shape != Shape.Line)
            FPDFPageObj_SetFillColor(o, (uint)(f.R * 255), (uint)(f.G * 255), (uint)(f.B * 255), 255);
        // Fill mode 1 is used only when a fill colour was given and the shape is not a line.
        // Stroking is always on.
        FPDFPath_SetDrawMode(o, fill != null && shape != Shape.Line ? 1 : 0, 1);
        FPDFPage_InsertObject(p, o);
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }

    /// <summary>QR-Code als Vektor (je Modul ein Rechteck, schwarz auf weiß).</summary>
    public static void AddQr(PdfiumDocument d, int page, RectD r, string text)
    {
        IntPtr p = d.Page(page);
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        // The QR code is drawn as a square of side min(W, H) at the rectangle's corner. For
        // example, a 50×30 rectangle with 25 modules gives a 30-unit square with cells of 1.2.
        int n = modules.Count; double cell = Math.Min(r.W, r.H) / n;
        var bg = FPDFPageObj_CreateNewRect((float)r.X, (float)r.Y, (float)Math.Min(r.W, r.H), (float)Math.Min(r.W, r.H));
        FPDFPageObj_SetFillColor(bg, 255, 255, 255, 255);
        // The background is filled only, with no stroke, so no outline appears around the code.
        FPDFPath_SetDrawMode(bg, 1, 0);
        FPDFPage_InsertObject(p, bg);
        for (int row = 0; row < n; row++)
            for (int col = 0; col < n; col++)
                if (modules[row][col])
                {
                    // Rows are flipped because PDF y grows upwards, which puts row 0 at the top.
                    // Each cell is 0.02 larger than the grid step so neighbouring cells overlap
                    // slightly and no hairline gaps show.
                    var c = FPDFPageObj_CreateNewRect((float)(r.X + col * cell), (float)(r.Y + (n - 1 - row) * cell), (float)(cell + 0.02), (float)(cell + 0.02));
                    FPDFPageObj_SetFillColor(c, 0, 0, 0, 255); FPDFPath_SetDrawMode(c, 1, 0); FPDFPage_InsertObject(p, c);
                }
        FPDFPage_GenerateContent(p);
        d.FlushPages();
    }
}
