/*
 * Wraps one PDFium document opened from an in-memory copy of the file bytes, and provides page
 * geometry, tile and full-page rendering, saving, annotations, form fields, bookmarks, links,
 * attachments, signatures and text extraction. Most page-level calls go through Page(), which
 * keeps a small most-recently-used list of page handles; TextPage() attaches a text handle to the
 * node that Page() has just moved to the front. The form-fill environment is created lazily, and
 * the page list is flushed first so that each cached page is both passed to the form on load and
 * passed to it again before closing. When PDFium lacks an annotation's colour, or the file has an
 * explicit border width, the values come from a second parse of the original bytes with PdfSharp,
 * cached per page. Dispose releases the pages, the form, the document and the native byte buffer,
 * in that order.
 */
using System.Runtime.InteropServices;
using System.Text;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Pdfium;

public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// PDFium document handle. Dispose sets it to 0, which also turns a second Dispose into a
    /// no-op.
    /// </summary>
    nint _doc;
    /// <summary>
    /// Native buffer that holds the file bytes PDFium reads from. It is 0 for a document made by
    /// CreateNew, and then Dispose frees nothing here.
    /// </summary>
    nint _data;
    /// <summary>
    /// Byte length of the opened file, used only as the initial capacity hint when saving.
    /// </summary>
    readonly int _length;
    public int PageCount { get; }
    public IReadOnlyList<PageGeometry> Geometry => _geometry;
    internal nint Handle => _doc;
    /// <summary>
    /// The constructor fills this for every page, and RefreshGeometry overwrites single entries.
    /// </summary>
    readonly PageGeometry[] _geometry;

    /// <summary>
    /// Upper bound on open page handles: loading a thirteenth page closes the least recently used
    /// one.
    /// </summary>
    const int PageCacheSize = 12;
    /// <summary>
    /// The front node is the most recently used. Text stays 0 until TextPage loads a text handle
    /// for that page, and ClosePage frees both handles together.
    /// </summary>
    readonly LinkedList<(int Index, nint Page, nint Text)> _pages = new();
    /// <summary>
    /// Extracted text keyed by page index, held apart from the page list so it survives page
    /// eviction. GetText empties it once it holds more than 64 entries, and ForgetText empties it
    /// on demand.
    /// </summary>
    readonly Dictionary<int, PageText> _textCache = new();

    /// <summary>
    /// Reads the geometry of every page up front, loading and closing each page once, so
    /// construction time grows with the page count.
    /// </summary>
    PdfiumDocument(nint doc, nint data, int length)
    {
        _doc = doc; _data = data; _length = length;
        PageCount = Native.FPDF_GetPageCount(doc);
        _geometry = new PageGeometry[PageCount];
        for (int i = 0; i < PageCount; i++) _geometry[i] = ReadGeometry(i);
    }

    /// <summary>
    /// Runs on PdfiumThread. A missing or wrong password surfaces as PdfPasswordException, and any
    /// other load failure as PdfOpenException.
    /// </summary>
    public static unsafe PdfiumDocument Open(byte[] bytes, string? password = null)
        => PdfiumThread.Invoke(() =>
        {
            // At least one byte is allocated so an empty array still yields a valid pointer. On
            // success the buffer is kept, because the loaded document reads from it until Dispose
            // frees it.
            nint p = (nint)NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, p, bytes.Length);
            // The password is passed as NUL-terminated UTF-8 bytes, and null passes no password at
            // all.
            byte[]? pwd = password is null ? null : Encoding.UTF8.GetBytes(password + "\0");
            nint doc = Native.FPDF_LoadMemDocument64(p, (nuint)bytes.Length, pwd);
            // On failure the buffer is freed here, because no instance will exist to free it
            // later.
            if (doc == 0)
            {
                uint err = Native.FPDF_GetLastError();
                NativeMemory.Free((void*)p);
                // Error 4 is the password case, and the message records whether any password was
                // supplied.
                if (err == 4) throw new PdfPasswordException(password is null ? "password required" : "wrong password");
                throw new PdfOpenException(err switch { 2 => "file not found", 3 => "not a PDF or damaged", 5 => "unsupported security", 6 => "page error", _ => "unknown error " + err });
            }
            // The managed bytes and the password are kept for the PdfSharp fallback in FromSource.
            return new PdfiumDocument(doc, p, bytes.Length) { _source = bytes, _password = password };
        });

    /// <summary>
    /// A blank document has no native buffer and no source bytes, so FromSource always returns null
    /// for it and Dispose frees only the document.
    /// </summary>
    public static PdfiumDocument CreateNew() => PdfiumThread.Invoke(() => new PdfiumDocument(Native.FPDF_CreateNewDocument(), 0, 0));

    /// <summary>
    /// Opens the file without a password and disposes it at once. Only PdfPasswordException maps to
    /// true; any other open failure propagates to the caller.
    /// </summary>
    public static bool NeedsPassword(byte[] bytes)
    {
        try { using var d = Open(bytes); return false; }
        catch (PdfPasswordException) { return true; }
    }

    /// <summary>
    /// Loads page i outside the page cache and closes it again. If the page cannot load, a fixed
    /// 612×792-point box with no rotation is used.
    /// </summary>
    PageGeometry ReadGeometry(int i)
    {
        nint page = Native.FPDF_LoadPage(_doc, i);
        if (page == 0) return new PageGeometry(0, 0, 612, 792, 0);
        try { return ReadGeometry(page); } finally { Native.FPDF_ClosePage(page); }
    }

    /// <summary>
    /// Prefers the CropBox, then the MediaBox. Only when both are absent does it use PDFium's page
    /// width and height, swapped when the rotation is an odd quarter-turn.
    /// </summary>
    static PageGeometry ReadGeometry(nint page)
    {
        // Masking with 3 keeps the quarter-turn count in 0..3.
        int rot = Native.FPDFPage_GetRotation(page) & 3;
        if (Native.FPDFPage_GetCropBox(page, out float l, out float b, out float r, out float t) == 0
            && Native.FPDFPage_GetMediaBox(page, out l, out b, out r, out t) == 0)
        {
            float w = Native.FPDF_GetPageWidthF(page);
            float h = Native.FPDF_GetPageHeightF(page);
            if (rot % 2 == 1) (w, h) = (h, w);
            return new PageGeometry(0, 0, w, h, rot);
        }

        // Some producers write CropBox wider than MediaBox (or rectangles in
        // non-normalised order); render and view must agree, so intersect a
        // normalised MediaBox.
        if (Native.FPDFPage_GetMediaBox(page, out float mx, out float my, out float mr, out float mt) != 0)
        {
            // The MediaBox is normalised with Min/Max before clipping, so a reversed MediaBox
            // still clips correctly. Example: CropBox 0,0,700,900 against MediaBox 0,0,612,792
            // becomes 0,0,612,792.
            l = Math.Max(l, Math.Min(mx, mr));
            b = Math.Max(b, Math.Min(my, mt));
            r = Math.Min(r, Math.Max(mx, mr));
            t = Math.Min(t, Math.Max(my, mt));
        }
        // A reversed box is straightened after clipping, so width and height are never negative.
        if (r < l) (l, r) = (r, l);
        if (t < b) (b, t) = (t, b);
        // A box under one point in either direction counts as unusable and is replaced by the
        // page-size fallback.
        if (r - l < 1 || t - b < 1)
        {
            float w = Native.FPDF_GetPageWidthF(page);
            float h = Native.FPDF_GetPageHeightF(page);
            if (rot % 2 == 1) (w, h) = (h, w);
            return new PageGeometry(0, 0, w, h, rot);
        }
        return new PageGeometry(l, b, r, t, rot);
    }

    /// <summary>
    /// Linear search over at most 12 nodes, and a hit moves to the front. TextPage relies on this:
    /// after Page returns, the requested page's node is always First.
    /// </summary>
    internal nint Page(int index)
    {
        for (var n = _pages.First; n != null; n = n.Next)
            if (n.Value.Index == index)
            {
                if (!ReferenceEquals(n, _pages.First)) { _pages.Remove(n); _pages.AddFirst(n); }
                return n.Value.Page;
            }
        // A load failure throws rather than returning 0, so callers never receive a zero page
        // handle. When a form environment exists, the new page is passed to FORM_OnAfterLoadPage,
        // matching the close-side call in ClosePage.
        nint page = Native.FPDF_LoadPage(_doc, index);
        if (page == 0) throw new PdfOpenException($"page {index + 1} cannot be loaded");
        if (_form != 0) Native.FORM_OnAfterLoadPage(page, _form);
        _pages.AddFirst((index, page, 0));
        // Eviction runs after insertion, so the list never exceeds PageCacheSize. A handle
        // returned earlier can be closed by any later Page call that evicts it.
        while (_pages.Count > PageCacheSize)
        {
            var last = _pages.Last!.Value;
            _pages.RemoveLast(); ClosePage(last);
        }
        return page;
    }

    /// <summary>
    /// Returns the page's text handle, loading it on first use and storing it in the same cache
    /// node, so it closes together with the page.
    /// </summary>
    internal nint TextPage(int index)
    {
        nint page = Page(index);
        var node = _pages.First!;
        if (node.Value.Text != 0) return node.Value.Text;
        nint tp = Native.FPDFText_LoadPage(page);
        // The node holds a value tuple, so the whole Value is replaced to record the new text
        // handle.
        node.Value = (index, page, tp);
        return tp;
    }

    /// <summary>
    /// The text handle is closed before the page it came from, and the form is told before the page
    /// itself closes.
    /// </summary>
    void ClosePage((int, nint, nint) p)
    {
        if (p.Item3 != 0) Native.FPDFText_ClosePage(p.Item3);
        if (_form != 0) Native.FORM_OnBeforeClosePage(p.Item2, _form);
        Native.FPDF_ClosePage(p.Item2);
    }

    /// <summary>
    /// Closes every cached page and its text handle. It runs before the form is created and before
    /// saving, and pages reload on the next Page call. The text cache is left as it is.
    /// </summary>
    internal void FlushPages()
    {
        foreach (var p in _pages) ClosePage(p);
        _pages.Clear();
    }

    /// <summary>
    /// Re-reads geometry from the cached page handle rather than a fresh load, and stores it for
    /// later renders.
    /// </summary>
    public PageGeometry RefreshGeometry(int index)
    {
        var page = Page(index);
        _geometry[index] = ReadGeometry(page);
        return _geometry[index];
    }

    // ── rendering ──

    /// <summary>Renders page tile: scale = pixels per PDF point; tile origin in pixels.</summary>
    public RenderedBitmap RenderTile(int pageIndex, double scale, int tileX, int tileY, int tileW, int tileH,
                                     int viewRotation = 0, RenderOptions options = RenderOptions.Annotations)
    {
        // The | is evaluated before &&, so the form check runs at most once per document and only
        // when annotations or form fields are to be drawn. Reading Form creates the environment
        // when the document declares a form type.
        if (!_formChecked && options.HasFlag(RenderOptions.Annotations) | options.HasFlag(RenderOptions.FormFields))
        {
            _formChecked = true;
            if (Native.FPDF_GetFormType(_doc) != Native.FORMTYPE_NONE) _ = Form;
        }
        var g = _geometry[pageIndex];
        // Full page size in pixels at this scale: 612×792 points at scale 2 gives 1224×1584. For a
        // quarter-turn view rotation the two are swapped.
        int baseW = (int)Math.Round(g.Width * scale);
        int baseH = (int)Math.Round(g.Height * scale);
        if (viewRotation % 2 == 1) (baseW, baseH) = (baseH, baseW);

        // Tile sizes below 1 are raised to 1, so the buffer and the bitmap are never empty.
        tileW = Math.Max(1, tileW); tileH = Math.Max(1, tileH);
        var pixels = new byte[tileW * tileH * 4];
        // The managed array is pinned so PDFium writes BGRA pixels straight into it, with a stride
        // of four bytes per pixel. It is unpinned only after the bitmap is destroyed.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            nint bmp = Native.FPDFBitmap_CreateEx(tileW, tileH, Native.FPDFBitmap_BGRA, handle.AddrOfPinnedObject(), tileW * 4);
            try
            {
                // The background is either the checkerboard or opaque white, and PDFium paints the
                // page over it.
                if (options.HasFlag(RenderOptions.TransparencyGrid))
                    Checker(pixels, tileW, tileH, tileX, tileY);
                else
                    Native.FPDFBitmap_FillRect(bmp, 0, 0, tileW, tileH, 0xFFFFFFFF);

                int flags = 0;
                if (options.HasFlag(RenderOptions.Annotations)) flags |= Native.FPDF_ANNOT;
                if (options.HasFlag(RenderOptions.Grayscale)) flags |= Native.FPDF_GRAYSCALE;
                if (options.HasFlag(RenderOptions.Printing)) flags |= Native.FPDF_PRINTING;
                if (options.HasFlag(RenderOptions.LcdText)) flags |= Native.FPDF_LCD_TEXT;

                nint page = Page(pageIndex);
                // The page is drawn at full size and shifted by the tile origin, so only the
                // tile's window lands in the bitmap. A tile at (512, 0) draws the page starting at
                // x = -512.
                Native.FPDF_RenderPageBitmap(bmp, page, -tileX, -tileY, baseW, baseH, viewRotation & 3, flags);
                // Form widgets are drawn in a second pass, only once a form environment exists,
                // with the same offset, size, rotation and flags.
                if (_form != 0)
                {
                    if (options.HasFlag(RenderOptions.FormFields) || options.HasFlag(RenderOptions.Annotations))
                        Native.FPDF_FFLDraw(_form, bmp, page, -tileX, -tileY, baseW, baseH,
                                         viewRotation & 3, flags);
                }
            }
            finally { Native.FPDFBitmap_Destroy(bmp); }
        }
        finally { handle.Free(); }

        // Dark paper is applied to the finished BGRA bytes, after PDFium is done with the buffer.
        if (options.HasFlag(RenderOptions.DarkPaper)) DarkPaper(pixels);
        return new RenderedBitmap(tileW, tileH, pixels);
    }

    /// <summary>Full-page render at a target pixel width.</summary>
    public RenderedBitmap RenderPage(int pageIndex, int pixelWidth, RenderOptions options = RenderOptions.Annotations,
                                     int viewRotation = 0)
    {
        // The scale makes the width as viewed equal pixelWidth, and Math.Max avoids dividing by
        // zero. Example: a 612×792 page with viewRotation 1 and pixelWidth 792 uses scale 1 and
        // renders 792×612.
        var g = _geometry[pageIndex];
        double vw = viewRotation % 2 == 1 ? g.Height : g.Width;
        double scale = pixelWidth / Math.Max(1.0, vw);
        int bw = (int)Math.Round(g.Width * scale), bh = (int)Math.Round(g.Height * scale);
        if (viewRotation % 2 == 1) (bw, bh) = (bh, bw);
        return RenderTile(pageIndex, scale, 0, 0, bw, bh, viewRotation, options);
    }

    /// <summary>Full-page render at a DPI.</summary>
    public RenderedBitmap RenderPageAtDpi(int pageIndex, double dpi,
                                          RenderOptions options = RenderOptions.Annotations)
    {
        var g = _geometry[pageIndex];
        // There are 72 PDF points per inch, so 144 dpi gives scale 2. This path always renders
        // unrotated.
        double scale = dpi / 72;
        return RenderTile(pageIndex, scale, 0, 0, (int)Math.Round(g.Width * scale), (int)Math.Round(g.Height * scale), 0, options);
    }

    static void Checker(byte[] px, int w, int h, int ox, int oy)
    {
        // 8-px modular checker sampled against view/document origin (ox,oy) so
        // the pattern is stationary while panning. Light grey 80%.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Cells alternate between grey 204 and white 255. Pixel (3, 0) with origin (8, 0)
                // falls in cell column 1 and row 0, an odd sum, so it is white.
                byte v = (((x + ox) / 8 + (y + oy) / 8) % 2 == 0) ? (byte)204 : (byte)255;
                int i = (y * w + x) * 4;
                px[i] = px[i + 1] = px[i + 2] = v; px[i + 3] = 255;
            }
    }

    internal static void DarkPaper(byte[] px)
    {
        // Map: content black→#E8E8E8, white→#1B1B1B.
        for (int i = 0; i < px.Length; i += 4)
        {
            int b = px[i], gr = px[i + 1], r = px[i + 2];
            // The luma weights sum to 256, so the shift keeps the result in 0..255.
            int luma = (r * 77 + gr * 150 + b * 29) >> 8;
            // Black (luma 0) maps to 232 and white (luma 255) to 232 − 205 = 27, the two ends
            // named above. Greys fall linearly in between.
            int v = 232 - luma * 205 / 255;
            // The same offset is added to all three channels, which keeps colour differences, and
            // alpha is untouched. Pure red has luma 76, target 171 and offset 95, and becomes 255,
            // 95, 95 after clamping.
            int d = v - luma;
            px[i] = (byte)Math.Clamp(b + d, 0, 255);
            px[i + 1] = (byte)Math.Clamp(gr + d, 0, 255);
            px[i + 2] = (byte)Math.Clamp(r + d, 0, 255);
        }
    }

    // ── save ──

    public unsafe byte[] Save(bool incremental = false, bool removeSecurity = false)
    {
        // All cached page and text handles are closed before writing.
        FlushPages();
        // Initial capacity is the opened file's length, or 4096 for new documents.
        using var ms = new MemoryStream(Math.Max(_length, 4096));
        // PDFium calls back with each block. The callback copies the block into the stream and
        // returns 1 to report success.
        WriteBlockDelegate write = (_, data, size) => { ms.Write(new ReadOnlySpan<byte>((void*)data, (int)size)); return 1; };
        var fw = new FpdfFileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
        // Mode 1 is an incremental save, 2 is a full rewrite and 3 is a full rewrite that removes
        // the security; removing the security takes precedence over incremental.
        int mode = incremental ? Native.FPDF_INCREMENTAL : Native.FPDF_NO_INCREMENTAL;
        if (removeSecurity) mode = Native.FPDF_REMOVE_SECURITY;
        bool ok = Native.FPDF_SaveAsCopy(_doc, ref fw, mode) != 0;
        // Only a function pointer reaches native code, so the delegate must stay alive until the
        // save call has returned.
        GC.KeepAlive(write);
        if (!ok) throw new IOException("PDFium could not save the document");
        return ms.ToArray();
    }

    /// <summary>
    /// OR-ing with 3 sets the two lowest permission bits in the returned value.
    /// </summary>
    public uint Permissions => Native.FPDF_GetDocPermissions(_doc) | 3;
    /// <summary>The file's own /P, whichever password opened it; the two lowest bits set as above.</summary>
    public uint UserPermissions => Native.FPDF_GetDocUserPermissions(_doc) | 3;
    public int FormType => Native.FPDF_GetFormType(_doc);
    public int SecurityRevision => Native.FPDF_GetSecurityHandlerRevision(_doc);
    /// <summary>
    /// Returns 0 when PDFium cannot report a version.
    /// </summary>
    public int FileVersion => Native.FPDF_GetFileVersion(_doc, out int v) == 0 ? 0 : v;

    public string? Meta(string tag) => Native.Utf16(
        (buf, len) => Native.FPDF_GetMetaText(_doc, Native.Key(tag)!, buf, len));

    public string? PageLabel(int index) => Native.Utf16(
        (buf, len) => Native.FPDF_GetPageLabel(_doc, index, buf, len));

    public unsafe void Dispose()
    {
        // Runs on PdfiumThread. Page and form handles are released before the document, and the
        // native byte buffer only after the document is closed, because the loaded document reads
        // from it.
        PdfiumThread.Invoke(() =>
        {
            // Idempotent: a second call sees _doc == 0 and returns.
            if (_doc == 0) return;
            FlushPages(); CloseForm(); Native.FPDF_CloseDocument(_doc); _doc = 0;
            if (_data != 0) { NativeMemory.Free((void*)_data); _data = 0; }
        });
    }

    // Form environment is created lazily: most documents have no form.
    nint _form, _formInfo;
    /// <summary>
    /// Set by the first render that asks for annotations or form fields, so RenderTile queries the
    /// form type at most once.
    /// </summary>
    bool _formChecked;

    internal unsafe nint Form
    {
        get
        {
            // If no environment exists yet, cached pages are flushed first, so no open page ever
            // missed FORM_OnAfterLoadPage.
            if (_form != 0) return _form;
            FlushPages();
            // The fill-info block is 1024 zeroed bytes with only the version field set, so every
            // callback slot is null. CloseForm frees it.
            _formInfo = Marshal.AllocHGlobal(1024);
            new Span<byte>((void*)_formInfo, 1024).Clear();
            Marshal.WriteInt32(_formInfo, 1); // FORMFILLINFO_STRUCT = 1 (no XFA)
            _form = Native.FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
            return _form;
        }
    }

    /// <summary>
    /// True when the document declares a form type, or else when any of the first 50 pages carries
    /// an annotation of subtype 20, the subtype Fields() collects.
    /// </summary>
    public bool HasForm => Native.FPDF_GetFormType(_doc) != Native.FORMTYPE_NONE || FieldCountQuick() > 0;
    /// <summary>
    /// Loads pages through the page cache, so a scan can evict pages that other callers loaded. It
    /// returns 1 at the first match, so the result is not a real total.
    /// </summary>
    int FieldCountQuick()
    {
        for (int i = 0; i < Math.Min(PageCount, 50); i++)
        {
            nint page = Page(i);
            for (int n = Native.FPDFPage_GetAnnotCount(page), k = 0; k < n; k++)
            {
                nint a = Native.FPDFPage_GetAnnot(page, k);
                int sub = Native.FPDFAnnot_GetSubtype(a);
                Native.FPDFPage_CloseAnnot(a);
                if (sub == 20) return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Exits the environment before freeing the info block it was created with. Both handles are
    /// zeroed, so a repeated call does nothing.
    /// </summary>
    void CloseForm()
    {
        if (_form != 0) { Native.FPDFDOC_ExitFormFillEnvironment(_form); _form = 0; }
        if (_formInfo != 0) { Marshal.FreeHGlobal(_formInfo); _formInfo = 0; }
    }

    /// <summary>
    /// Reads a string entry of the annotation dictionary by key through the Utf16 helper.
    /// </summary>
    static string? AnnotString(nint a, string key) =>
        Native.Utf16((buf, len) => Native.FPDFAnnot_GetStringValue(a, Native.Key(key)!, buf, len));

    /// <summary>Annotation colour; falls back to the colour arrays in the source document.</summary>
    uint AnnotColor(nint annot, int type, int page, int index)
    {
        // Packs the components as ARGB: a=255, r=255, g=0, b=0 gives 0xFFFF0000. The result is 0
        // when neither PDFium nor the source parse has the colour.
        uint r, g, b, a;
        if (Native.FPDFAnnot_GetColor(annot, type, out r, out g, out b, out a) != 0)
            return a << 24 | r << 16 | g << 8 | b;
        var src = FromSource(page, index);
        return src is { } s ? (type == Native.FPDFANNOT_COLORTYPE_Color ? s.Color : s.Interior) : 0;
    }

    float AnnotBorder(nint annot, int page, int index)
    {
        // Unlike colours, the source /BS /W width wins when present and non-negative. Next comes
        // PDFium's border width, and 1 if PDFium reports none.
        var src = FromSource(page, index);
        if (src is { } s && s.Width >= 0) return s.Width;
        return Native.FPDFAnnot_GetBorder(annot, out _, out _, out float w) == 0 ? 1 : w;
    }

    (uint Color, uint Interior, float Width)? FromSource(int page, int index)
    {
        // Documents without source bytes, such as those from CreateNew, skip the fallback.
        if (_source == null) return null;
        _colorCache ??= new();
        // Each page is parsed at most once, and its list is stored even when parsing fails, so a
        // failed page is never parsed again.
        if (!_colorCache.TryGetValue(page, out var list))
        {
            list = [];
            try
            {
                // Opened in Import mode with the same password PDFium was given.
                using var ms = new MemoryStream(_source, false);
                using var doc = _password == null
                    ? PdfSharp.Pdf.IO.PdfReader.Open(ms, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)
                    : PdfSharp.Pdf.IO.PdfReader.Open(ms, _password, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                // Each /Annots entry adds one tuple in array order. The caller's annotation index
                // is then used directly as a position in that list.
                if (page < doc.PageCount)
                    if (PdfLow.Array(doc.Pages[page].Elements["/Annots"]) is { } arr)
                        foreach (var el in arr.Elements)
                        {
                            var d = PdfLow.Resolve(el) as PdfSharp.Pdf.PdfDictionary;
                            // The width is -1 when /BS or /W is missing or not a number, which
                            // makes AnnotBorder fall through to PDFium.
                            float w = PdfLow.Dict(d?.Elements["/BS"]) is { } bs && PdfLow.Resolve(bs.Elements["/W"]) is { } wn
                                ? wn is PdfSharp.Pdf.PdfReal wr ? (float)wr.Value : wn is PdfSharp.Pdf.PdfInteger wi ? wi.Value : -1 : -1;
                            list.Add((ToArgb(d?.Elements["/C"]), ToArgb(d?.Elements["/IC"]), w));
                        }
            }
            catch { }
            // Reached even after a parse error, with whatever entries were added before it.
            _colorCache[page] = list;
        }
        // An index past the end of the list returns null.
        return index < list.Count ? list[index] : null;
    }

    /// <summary>
    /// Converts a colour array of 1 (grey), 3 (RGB) or 4 (CMYK) numbers to opaque ARGB; any other
    /// length, including a missing or empty array, gives 0. CMYK 0,1,1,0 gives R = 255, G = 0, B =
    /// 0, which is 0xFFFF0000.
    /// </summary>
    static uint ToArgb(PdfSharp.Pdf.PdfItem? item)
    {
        if (PdfLow.Array(item) is not { } arr) return 0;
        var v = arr.Elements.Select(e => PdfLow.Resolve(e) switch { PdfSharp.Pdf.PdfReal r => r.Value, PdfSharp.Pdf.PdfInteger i => i.Value, _ => 0.0 }).ToArray();
        // Scales a 0..1 component to 0..255, rounding and clamping values out of range.
        uint B(double x) => (uint)Math.Clamp(Math.Round(x * 255), 0, 255);
        return v.Length switch
        {
            1 => 0xFF000000u | B(v[0]) << 16 | B(v[0]) << 8 | B(v[0]),
            3 => 0xFF000000u | B(v[0]) << 16 | B(v[1]) << 8 | B(v[2]),
            4 => 0xFF000000u | B((1 - v[0]) * (1 - v[3])) << 16 | B((1 - v[1]) * (1 - v[3])) << 8 | B((1 - v[2]) * (1 - v[3])),
            _ => 0,
        };
    }

    byte[]? _source; string? _password;
    /// <summary>
    /// Keyed by page index, and each list mirrors that page's /Annots array.
    /// </summary>
    Dictionary<int, List<(uint Color, uint Interior, float BorderWidth)>>? _colorCache;

    // ── metadata: annotations, form fields, bookmarks ──

    public List<AnnotInfo> Annotations(int pageIndex)
    {
        var list = new List<AnnotInfo>();
        nint page = Page(pageIndex);
        // An annotation that fails to open is skipped but keeps its index, so Index stays aligned
        // with PDFium's annotation order.
        for (int n = Native.FPDFPage_GetAnnotCount(page), i = 0; i < n; i++)
        {
            nint a = Native.FPDFPage_GetAnnot(page, i);
            if (a == 0) continue;
            // The annotation handle is closed even if reading throws.
            try { list.Add(ReadAnnot(page,pageIndex, i, a)); } finally { Native.FPDFPage_CloseAnnot(a); }
        }
        return list;
    }

    /// <summary>
    /// Builds an AnnotInfo from an open annotation handle. The index i is used both in the result
    /// and for the PdfSharp fallback lookup.
    /// </summary>
    unsafe AnnotInfo ReadAnnot(nint page, int pageIndex, int i, nint a)
    {
        var sub = (AnnotSubtype)Native.FPDFAnnot_GetSubtype(a);
        Native.FPDFAnnot_GetRect(a, out var fr);
        var quads = new List<RectD>();
        for (nuint c = Native.FPDFAnnot_CountAttachmentPoints(a), k = 0; k < c; k++)
            if (Native.FPDFAnnot_GetAttachmentPoints(a, k, out FsQuadPointsF q) != 0)
            {
                // Each quad is reduced to its axis-aligned bounding box, so a rotated quad widens
                // to its bounds.
                double x0 = Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4)), x1 = Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4));
                double y0 = Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4)), y1 = Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4));
                quads.Add(RectD.FromPoints(x0, y0, x1, y1));
            }

        var ink = new List<List<PointD>>();
        if (sub == AnnotSubtype.Ink)
            for (uint p = Native.FPDFAnnot_GetInkListCount(a), k = 0; k < p; k++)
            {
                // Two calls: the first, with a null buffer, returns the point count and the second
                // fills the array. An empty path still adds an empty list.
                uint n = Native.FPDFAnnot_GetInkListPath(a, k, null, 0);
                var pts = new FsPointF[n];
                if (n > 0) Native.FPDFAnnot_GetInkListPath(a, k, pts, n);
                ink.Add([.. pts.Select(x => new PointD(x.X, x.Y))]);
            }
        var verts = new List<PointD>();
        if (sub is AnnotSubtype.Polygon or AnnotSubtype.PolyLine)
        {
            uint n = Native.FPDFAnnot_GetVertices(a, null, 0);
            var pts = new FsPointF[n];
            if (n > 0) Native.FPDFAnnot_GetVertices(a, pts, n);
            verts = [.. pts.Select(x => new PointD(x.X, x.Y))];
        }
        (PointD, PointD)? line = null;
        if (sub == AnnotSubtype.Line && Native.FPDFAnnot_GetLine(a, out FsPointF s, out FsPointF e) != 0)
            line = (new PointD(s.X, s.Y), new PointD(e.X, e.Y));

        // Opacity is fully opaque when /CA is absent.
        float op = Native.FPDFAnnot_GetNumberValue(a, Native.Key("CA")!, out float v) != 0 ? v : 1f;
        float bw = AnnotBorder(a, pageIndex, i);
        // -1 means no in-reply-to target and no popup parent.
        int irt = -1, popupP = -1;
        nint irtAnnot = Native.FPDFAnnot_GetLinkedAnnot(a, Native.Key("IRT")!);
        // The linked annotation is turned into its index on the same page and then closed.
        if (irtAnnot != 0) { irt = Native.FPDFPage_GetAnnotIndex(page, irtAnnot); Native.FPDFPage_CloseAnnot(irtAnnot); }
        if (sub == AnnotSubtype.Popup)
        {
            nint p = Native.FPDFAnnot_GetLinkedAnnot(a, Native.Key("Parent")!);
            if (p != 0) { popupP = Native.FPDFPage_GetAnnotIndex(page, p); Native.FPDFPage_CloseAnnot(p); }
        }
        return new AnnotInfo
        {
            Page = pageIndex, Index = i, Subtype = sub,
            Rect = RectD.FromPoints(fr.Left, fr.Bottom, fr.Right, fr.Top),
            Contents = AnnotString(a, "Contents"), Author = AnnotString(a, "T"),
            Subject = AnnotString(a, "Subj"), Modified = AnnotString(a, "M"),
            Name = AnnotString(a, "NM"), Icon = AnnotString(a, "Name"),
            State = AnnotString(a, "State"), StateModel = AnnotString(a, "StateModel"),
            Intent = AnnotString(a, "IT"),
            Color = AnnotColor(a, Native.FPDFANNOT_COLORTYPE_Color, pageIndex, i), InteriorColor = AnnotColor(a, Native.FPDFANNOT_COLORTYPE_InteriorColor, pageIndex, i), Opacity = op,
            BorderWidth = bw, Flags = Native.FPDFAnnot_GetFlags(a),
            InReplyTo = irt, PopupParent = popupP,
            Quads = quads, Ink = ink, Vertices = verts, LineStart = line?.Item1, LineEnd = line?.Item2,
        };
    }

    // ── flatten helpers ──

    public bool IsPageEmpty(int pageIndex)
    {
        // A page is non-empty if it has any annotation, any object larger than 0.5 point in both
        // directions, or any object of type 1 whatever its size. Objects that report no bounds are
        // ignored.
        nint page = Page(pageIndex);
        if (Native.FPDFPage_GetAnnotCount(page) > 0) return false;
        for (int n = Native.FPDFPage_CountObjects(page), i = 0; i < n; i++)
        {
            nint o = Native.FPDFPage_GetObject(page, i);
            if (Native.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) == 0) continue;
            if (r - l > 0.5f && t - b > 0.5f) return false;
            if (Native.FPDFPageObj_GetType(o) == 1) return false;
        }
        return true;
    }
    public List<(int Type, RectD Bounds)> PageObjects(int pageIndex)
    {
        // Returns the type and bounds of each page object that reports bounds. Others are skipped,
        // so list positions are not object indices.
        nint page = Page(pageIndex);
        int n = Native.FPDFPage_CountObjects(page);
        var list = new List<(int, RectD)>(n);
        for (int i = 0; i < n; i++)
        {
            nint o = Native.FPDFPage_GetObject(page, i);
            if (Native.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) == 0) continue;
            list.Add((Native.FPDFPageObj_GetType(o), RectD.FromPoints(l, b, r, t)));
        }
        return list;
    }

    // ── form fields ──

    public List<FieldInfo> Fields()
    {
        // Forces the form environment into existence, which flushes cached pages first.
        nint form = Form;
        var list = new List<FieldInfo>();
        // Walks every page through the page cache, so afterwards only the last 12 pages stay
        // loaded.
        for (int p = 0; p < PageCount; p++)
        {
            nint page = Page(p);
            for (int n = Native.FPDFPage_GetAnnotCount(page), i = 0; i < n; i++)
            {
                nint a = Native.FPDFPage_GetAnnot(page, i);
                if (a == 0) continue;
                try
                {
                    // Only annotations of subtype 20 become fields. The continue still runs the
                    // finally block, which closes the handle.
                    if (Native.FPDFAnnot_GetSubtype(a) != 20) continue;
                    Native.FPDFAnnot_GetRect(a, out var r);
                    var type = (FieldType)Native.FPDFAnnot_GetFormFieldType(form, a);
                    var opts = new List<string>(); var sel = new List<int>();
                    for (int c = Native.FPDFAnnot_GetOptionCount(form, a), k = 0; k < c; k++)
                    {
                        // A separate copy of k for the label lambda to capture.
                        int oi = k;
                        opts.Add(Native.Utf16((b, l) => Native.FPDFAnnot_GetOptionLabel(form, a, oi, b, l)) ?? "");
                        if (Native.FPDFAnnot_IsOptionSelected(form, a, k) != 0) sel.Add(k);
                    }
                    // Checked is queried only for checkbox and radio types and is false for all
                    // others.
                    list.Add(new FieldInfo
                    {
                        Page = p, AnnotIndex = i,
                        Name = Native.Utf16((b, l) => Native.FPDFAnnot_GetFormFieldName(form, a, b, l)) ?? "",
                        AlternateName = Native.Utf16((b, l) => Native.FPDFAnnot_GetFormFieldAlternateName(form, a, b, l)),
                        Type = type,
                        Value = Native.Utf16((b, l) => Native.FPDFAnnot_GetFormFieldValue(form, a, b, l)),
                        Flags = Native.FPDFAnnot_GetFormFieldFlags(form, a),
                        Rect = RectD.FromPoints(r.Left, r.Bottom, r.Right, r.Top),
                        Options = opts, Selected = sel,
                        Checked = type is FieldType.Checkbox or FieldType.RadioButton && Native.FPDFAnnot_IsChecked(form, a) != 0,
                        ExportValue = Native.Utf16((b, l) => Native.FPDFAnnot_GetFormFieldExportValue(form, a, b, l)),
                        ControlIndex = Native.FPDFAnnot_GetFormControlIndex(form, a),
                        CalculateScript = Native.Utf16((b, l) => Native.FPDFAnnot_GetFormAdditionalActionJavaScript(form, a, 15, b, l)),
                    });
                }
                finally { Native.FPDFPage_CloseAnnot(a); }
            }
        }
        return list;
    }

    // ── bookmarks ──

    public List<BookmarkNode> Bookmarks()
    {
        // seen is shared across the whole tree, so a bookmark reached twice is listed only once.
        var roots = new List<BookmarkNode>();
        var seen = new HashSet<nint>();
        Walk(0, roots, 0);
        return roots;

        void Walk(nint parent, List<BookmarkNode> into, int depth)
        {
            if (depth > 32) return;   // malformed docs could contain cycles
            nint b = Native.FPDFBookmark_GetFirstChild(_doc, parent);
            // Besides the seen set, at most 100 000 siblings are read at each level.
            for (int guard = 0; b != 0 && guard++ < 100_000; )
            {
                if (!seen.Add(b)) break;       // cycle guard
                // Open is true only when the child count is positive.
                var n = new BookmarkNode
                {
                    Title = Native.Utf16((buf, len) => Native.FPDFBookmark_GetTitle(b, buf, len)) ?? "",
                    Open = Native.FPDFBookmark_GetCount(b) > 0,
                };
                // With no direct destination the bookmark's action is tried: a destination taken
                // from the action sets PageIndex and Y, and a URI action sets Uri.
                nint dest = Native.FPDFBookmark_GetDest(_doc, b);
                if (dest == 0)
                {
                    nint act = Native.FPDFBookmark_GetAction(b);
                    if (act != 0)
                    {
                        dest = Native.FPDFAction_GetDest(_doc, act);
                        if (Native.FPDFAction_GetType(act) == 3) // URI action
                            n.Uri = Ascii((buf, len) => Native.FPDFAction_GetURIPath(_doc, act, buf, len));
                    }
                }
                if (dest != 0)
                {
                    // Y is set only when the destination carries a y coordinate.
                    n.PageIndex = Native.FPDFDest_GetDestPageIndex(_doc, dest);
                    if (Native.FPDFDest_GetLocationInPage(dest, out _, out int hasY, out _, out _, out float y, out _) != 0 && hasY != 0)
                        n.Y = y;
                }
                into.Add(n);
                // Children are walked depth-first before moving on to the next sibling.
                Walk(b, n.Children, depth + 1);
                b = Native.FPDFBookmark_GetNextSibling(_doc, b);
            }
        }
    }

    // Byte-string getters (URIs, signature sub-filter and time).
    static string Ascii(Func<byte[]?, uint, uint> call)
    {
        // The first call sizes the buffer and the second fills it. A zero size yields the empty
        // string; otherwise the bytes are decoded as UTF-8 and trailing NULs are removed.
        uint n = call(null, 0);
        if (n == 0) return "";
        var buf = new byte[n]; call(buf, n);
        return Encoding.UTF8.GetString(buf).TrimEnd('\0');
    }

    // ── links ──

    public List<LinkInfo> Links(int pageIndex)
    {
        var list = new List<LinkInfo>();
        nint page = Page(pageIndex);
        // The enumeration advances start by itself, and links without a rectangle are skipped.
        for (int start = 0; Native.FPDFLink_Enumerate(page, ref start, out nint link) != 0;)
        {
            if (Native.FPDFLink_GetAnnotRect(link, out var r) == 0) continue;
            int target = -1; double? y = null; string uri = "";
            nint dest = Native.FPDFLink_GetDest(_doc, link);
            nint act = Native.FPDFLink_GetAction(link);
            // A direct destination wins. Otherwise an action of type 1 supplies a destination and
            // type 3 a URI; any other action leaves target at -1 and uri empty.
            if (dest == 0 && act != 0)
            {
                uint t = Native.FPDFAction_GetType(act);
                if (t == 1) dest = Native.FPDFAction_GetDest(_doc, act);
                else if (t == 3) uri = Ascii((buf, n) => Native.FPDFAction_GetURIPath(_doc, act, buf, n)) ?? "";
            }
            if (dest != 0)
            {
                target = Native.FPDFDest_GetDestPageIndex(_doc, dest);
                if (Native.FPDFDest_GetLocationInPage(dest, out _, out int has, out _, out _, out float yy, out _) != 0 && has != 0)
                    y = yy;
            }
            // The last argument is always -1 here.
            list.Add(new LinkInfo(pageIndex, RectD.FromPoints(r.Left, r.Bottom, r.Right, r.Top), target, y, uri, -1));
        }
        return list;
    }

    // ── attachments ──

    public List<AttachmentInfo> Attachments()
    {
        var list = new List<AttachmentInfo>();
        // An attachment that cannot be opened is skipped, but the index passed on is PDFium's, so
        // AttachmentData(i) still refers to the same entry.
        for (int n = Native.FPDFDoc_GetAttachmentCount(_doc), i = 0; i < n; i++)
        {
            nint att = Native.FPDFDoc_GetAttachment(_doc, i);
            if (att == 0) continue;
            string? name = Native.Utf16((b, l) => Native.FPDFAttachment_GetName(att, b, l));
            // Calling with a null buffer only reports the size.
            Native.FPDFAttachment_GetFile(att, null, 0, out uint size);
            list.Add(new AttachmentInfo(i, name, size));
        }
        return list;
    }

    public byte[] AttachmentData(int index)
    {
        nint att = Native.FPDFDoc_GetAttachment(_doc, index);
        // A missing attachment yields an empty array, the same as an empty file.
        if (att == 0) return [];
        Native.FPDFAttachment_GetFile(att, null, 0, out uint n);
        var buf = new byte[n];
        if (n > 0) Native.FPDFAttachment_GetFile(att, buf, n, out _);
        return buf;
    }

    // ── signatures ──

    public List<SignatureRaw> Signatures()
    {
        var list = new List<SignatureRaw>();
        // Each variable-size field is read with two calls: the first, with a null buffer, gets the
        // size, and the second fills the buffer when that size is positive.
        for (int n = Native.FPDF_GetSignatureCount(_doc), i = 0; i < n; i++)
        {
            nint s = Native.FPDF_GetSignatureObject(_doc, i);
            if (s == 0) continue;
            uint rn = Native.FPDFSignatureObj_GetByteRange(s, null, 0);
            var range = new int[rn];
            if (rn > 0) Native.FPDFSignatureObj_GetByteRange(s, range, rn);
            uint cn = Native.FPDFSignatureObj_GetContents(s, null, 0);
            var contents = new byte[cn];
            if (cn > 0) Native.FPDFSignatureObj_GetContents(s, contents, cn);
            string? filter = Ascii((b, l) => Native.FPDFSignatureObj_GetSubFilter(s, b, l));
            string? reason = Native.Utf16((b, l) => Native.FPDFSignatureObj_GetReason(s, b, l));
            string? time = Ascii((b, l) => Native.FPDFSignatureObj_GetTime(s, b, l));
            list.Add(new SignatureRaw(i, range, contents, filter, reason, time));
        }
        return list;
    }

    // ── text ──

    public PageText GetText(int pageIndex)
    {
        // A cached result is returned as it is, even after pages have been flushed.
        if (_textCache.TryGetValue(pageIndex, out var cached)) return cached;
        nint tp = TextPage(pageIndex);
        int n = Math.Max(0, Native.FPDFText_CountChars(tp));
        // One extra slot holds the terminator that FPDFText_GetText writes. The string is built
        // from the first n chars only.
        var chars = new char[n + 1];
        if (n > 0) Native.FPDFText_GetText(tp, 0, n, chars);
        var boxes = new RectD[n];
        var sizes = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Loose boxes come first and tight char boxes are the fallback. A char whose boxes are
            // both missing or of zero width keeps the default rectangle.
            if (Native.FPDFText_GetLooseCharBox(tp, i, out FsRectF r) != 0 && r.Right > r.Left)
                boxes[i] = RectD.FromPoints(r.Left, r.Bottom, r.Right, r.Top);
            else if (Native.FPDFText_GetCharBox(tp, i, out double l, out double right, out double btm, out double top) != 0
                     && right > l)
                boxes[i] = RectD.FromPoints(l, btm, right, top);
            sizes[i] = (float)Native.FPDFText_GetFontSize(tp, i);
        }
        var text = new string(chars, 0, n);
        var pt = new PageText { PageIndex = pageIndex, Text = text, Boxes = boxes, FontSizes = sizes };
        // Once the cache already holds more than 64 pages it is emptied before the new entry is
        // added, so it never exceeds 65 entries.
        if (_textCache.Count > 64) _textCache.Clear();
        _textCache[pageIndex] = pt;
        return pt;
    }

    /// <summary>
    /// Clears only the text cache; text handles held in the page cache are left open.
    /// </summary>
    internal void ForgetText() => _textCache.Clear();

    /// <summary>Logical reading text: CRLF/CR become LF.</summary>
    public string PageTextString(int pageIndex) => GetText(pageIndex).Text.Replace("\r\n", "\n").Replace('\r', '\n');

    public List<SearchHit> Find(int pageIndex, string query, bool matchCase, bool wholeWord)
    {
        var list = new List<SearchHit>();
        // A null or empty query returns no hits without touching the page.
        if (string.IsNullOrEmpty(query)) return list;
        nint tp = TextPage(pageIndex);
        // Bit value 1 asks for case matching and 2 for whole-word matching.
        uint flags = (matchCase ? 1u : 0u) | (wholeWord ? 2u : 0u);
        nint s = Native.FPDFText_FindStart(tp, query, flags, 0);
        if (s == 0) return list;
        try
        {
            // Search result indices are used as positions in the extracted text to cut out the
            // context snippet.
            var pt = GetText(pageIndex);
            while (Native.FPDFText_FindNext(s) != 0)
            {
                int start = Native.FPDFText_GetSchResultIndex(s);
                int count = Native.FPDFText_GetSchCount(s);
                var rects = new List<RectD>();
                int n = Native.FPDFText_CountRects(tp, start, count);
                for (int i = 0; i < n; i++)
                    if (Native.FPDFText_GetRect(tp, i, out double l, out double t, out double r, out double b) != 0)
                        rects.Add(RectD.FromPoints(l, b, r, t));
                // Up to 30 characters on each side, clamped to the text, with line breaks turned
                // into spaces. A hit at 10 of length 5 takes characters 0 up to 45.
                int a = Math.Max(0, start - 30);
                int d = Math.Min(pt.Text.Length, start + count + 30);
                var ctx = pt.Text.Substring(a, d - a).Replace('\r', ' ').Replace('\n', ' ');
                list.Add(new SearchHit(pageIndex, start, count, rects, ctx));
            }
        }
        finally { Native.FPDFText_FindClose(s); }
        return list;
    }

    public List<RectD> RangeRects(int pageIndex, int start, int count)
    {
        nint tp = TextPage(pageIndex);
        var rects = new List<RectD>();
        // One rectangle for each entry PDFium counts for the range; a rectangle that fails to read
        // is skipped.
        int n = Native.FPDFText_CountRects(tp, start, count);
        for (int i = 0; i < n; i++)
            if (Native.FPDFText_GetRect(tp, i, out double l, out double t, out double r, out double b) != 0)
                rects.Add(RectD.FromPoints(l, b, r, t));
        return rects;
    }

    public string BoundedText(int pageIndex, RectD r)
    {
        nint tp = TextPage(pageIndex);
        // The rectangle is passed as left X, top MaxY, right Right and bottom Y. The first call
        // reports the length, and the second fills a buffer one slot larger whose trailing NULs
        // are trimmed.
        int n = Native.FPDFText_GetBoundedText(tp, r.X, r.MaxY, r.Right, r.Y, null, 0);
        if (n <= 0) return "";
        var buf = new char[n + 1];
        Native.FPDFText_GetBoundedText(tp, r.X, r.MaxY, r.Right, r.Y, buf, n);
        return new string(buf, 0, n).TrimEnd('\0');
    }

    public List<WebLink> WebLinks(int pageIndex)
    {
        var list = new List<WebLink>();
        // Finds URLs in the page text rather than in link annotations, so it needs the text
        // handle.
        nint links = Native.FPDFLink_LoadWebLinks(TextPage(pageIndex));
        if (links == 0) return list;
        try
        {
            int n = Native.FPDFLink_CountWebLinks(links);
            for (int i = 0; i < n; i++)
            {
                int len = Native.FPDFLink_GetURL(links, i, null, 0);
                // At least one slot, so a zero-length URL still gets a valid buffer. Trailing NULs
                // are trimmed afterwards.
                var buf = new char[Math.Max(1, len)];
                Native.FPDFLink_GetURL(links, i, buf, len);
                string url = new(buf);
                url = url.TrimEnd('\0');
                var rects = new List<RectD>();
                int m = Native.FPDFLink_CountRects(links, i);
                for (int j = 0; j < m; j++)
                    if (Native.FPDFLink_GetRect(links, i, j, out double l, out double t, out double r, out double b) != 0)
                        rects.Add(RectD.FromPoints(l, b, r, t));
                list.Add(new WebLink(pageIndex, url, rects));
            }
        }
        finally { Native.FPDFLink_CloseWebLinks(links); }
        return list;
    }

    public int WordCount(int pageIndex)
    {
        // Counts runs of letters or digits: "a-b 12" gives 3.
        var t = GetText(pageIndex).Text;
        int n = 0; bool inWord = false;
        foreach (char c in t)
        {
            bool word = char.IsLetterOrDigit(c);
            if (word && !inWord) n++;
            inWord = word;
        }
        return n;
    }

    public string AllText()
    {
        // Pages are joined with a form-feed character, and each page's line endings are normalised
        // to LF.
        var sb = new StringBuilder();
        for (int i = 0; i < PageCount; i++)
        {
            if (i > 0) sb.Append('\f');
            sb.Append(PageTextString(i));
        }
        return sb.ToString();
    }
}
