/*
 * Declares the managed entry points into the native PDFium library, and the numeric flag and mode
 * values passed to them, grouped by area: documents, pages, rendering, text, page objects,
 * annotations, forms, bookmarks, attachments and signatures. Every handle crosses as nint, and
 * each call goes straight to native code with no checks or cleanup. Callers therefore own the
 * open/close pairing: load the document, then pages, then per-page handles such as text pages, and
 * close them in reverse. Many string getters follow a size-query-then-fill pattern returning
 * UTF-16LE bytes, which Utf16 wraps. Key builds the NUL-terminated byte strings that tag and key
 * parameters expect.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace RalroVia.Core.Pdfium;

/// <summary>
/// Raw P/Invoke bindings to the PDFium C API (pdfium.dll).
/// </summary>
internal static class Native
{
    /// <summary>
    /// Every import below names this one library, so a single native binary must be loadable at run
    /// time under this name.
    /// </summary>
    private const string Dll = "pdfium.dll";

    // Bitmap format
    public const int FPDF_ANNOT = 0x01;
    /// <summary>
    /// These render flags are distinct powers of two, so they combine with bitwise OR; for example
    /// FPDF_ANNOT | FPDF_LCD_TEXT gives 0x03 for the flags argument of the render calls.
    /// </summary>
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_GRAYSCALE = 0x08;
    public const int FPDF_REVERSE_BYTE_ORDER = 0x10;
    public const int FPDF_PRINTING = 0x0800;

    /// <summary>
    /// Format codes for FPDFBitmap_CreateEx: both use four bytes per pixel, and BGRA keeps a real
    /// alpha channel while BGRx leaves the fourth byte unused.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;
    public const int FPDFBitmap_BGRx = 3;

    // Doc flags
    public const int FPDF_INCREMENTAL = 1;
    /// <summary>
    /// Save modes for the flags argument of FPDF_SaveAsCopy, given as single values rather than
    /// OR-ed bits.
    /// </summary>
    public const int FPDF_NO_INCREMENTAL = 2;
    public const int FPDF_REMOVE_SECURITY = 3;

    // Text search flags
    public const int FPDF_MATCHCASE = 0x00000001;
    /// <summary>
    /// Bit flags for FPDFText_FindStart; pass 0 for a case-insensitive substring search, or OR both
    /// for a case-sensitive whole-word search.
    /// </summary>
    public const int FPDF_MATCHWHOLEWORD = 0x00000002;

    // PageObject types (public/fpdf_edit.h)
    public const int FPDF_PAGEOBJ_TEXT = 1;
    /// <summary>
    /// Values that FPDFPageObj_GetType returns; a form object (5) holds nested objects that are
    /// read through FPDFFormObj_CountObjects and FPDFFormObj_GetObject.
    /// </summary>
    public const int FPDF_PAGEOBJ_PATH = 2;
    public const int FPDF_PAGEOBJ_IMAGE = 3;
    public const int FPDF_PAGEOBJ_SHADING = 4;
    public const int FPDF_PAGEOBJ_FORM = 5;

    /// <summary>
    /// Fill rules for the fillMode argument of FPDFPath_SetDrawMode; NONE leaves the path unfilled,
    /// so it shows only when stroking is also enabled.
    /// </summary>
    public const int FPDF_FILLMODE_NONE = 0;
    public const int FPDF_FILLMODE_ALTERNATE = 1;
    public const int FPDF_FILLMODE_WINDING = 2;

    /// <summary>
    /// Font file kinds for the fontType argument of FPDFText_LoadFont.
    /// </summary>
    public const int FPDF_FONT_TYPE1 = 1;
    public const int FPDF_FONT_TRUETYPE = 2;

    // Rendering
    public const int FLAT_NORMALDISPLAY = 0;
    /// <summary>
    /// Flag argument of FPDFPage_Flatten, choosing whether annotations are flattened for screen
    /// display or for print.
    /// </summary>
    public const int FLAT_PRINT = 1;

    public const int FPDF_TEXTRENDERMODE_FILL = 0;
    /// <summary>
    /// Render mode 3 neither fills nor strokes the glyphs, per the PDF text render mode table,
    /// while the characters stay in the page content.
    /// </summary>
    public const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;

    // Library
    [DllImport(Dll)] public static extern void FPDF_InitLibrary();
    /// <summary>
    /// Pairs with FPDF_InitLibrary; every document and other handle from the library should be
    /// closed before this is called.
    /// </summary>
    [DllImport(Dll)] public static extern void FPDF_DestroyLibrary();

    // Documents
    [DllImport(Dll)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, byte[]? password);
    /// <summary>
    /// Returns zero on failure, after which FPDF_GetLastError gives the reason; the data block must
    /// stay valid and unmoved until FPDF_CloseDocument, and password is a NUL-terminated byte
    /// string (such as Key builds) or null.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDF_CreateNewDocument();
    [DllImport(Dll)] public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Dll)] public static extern uint FPDF_GetLastError();
    [DllImport(Dll)] public static extern int FPDF_GetPageCount(nint doc);
    /// <summary>
    /// Returns nonzero on success and fills the page width and height in points without loading the
    /// page.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDF_GetPageSizeByIndexF(nint doc, int index, out FsSizeF size);
    [DllImport(Dll)] public static extern uint FPDF_GetDocPermissions(nint doc);
    [DllImport(Dll)] public static extern uint FPDF_GetDocUserPermissions(nint doc);
    [DllImport(Dll)] public static extern int FPDF_GetSecurityHandlerRevision(nint doc);
    [DllImport(Dll)] public static extern int FPDF_GetFileVersion(nint doc, out int version);
    /// <summary>
    /// Tag is a NUL-terminated byte string such as Key("Title"); the result is a byte count of
    /// UTF-16LE text including its terminator, the shape Utf16 expects.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDF_GetMetaText(nint doc, byte[] tag, byte[] buffer, uint buflen);
    [DllImport(Dll)] public static extern uint FPDF_GetPageLabel(nint doc, int index, byte[] buffer, uint buflen);
    /// <summary>
    /// Any callback delegate inside the write struct must stay reachable until this call returns,
    /// or the native side calls into a collected delegate.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDF_SaveAsCopy(nint doc, ref FpdfFileWrite fileWrite, int flags);

    // Form type
    public const int FORMTYPE_NONE = 0;
    /// <summary>
    /// A result equal to FORMTYPE_NONE means the document has no interactive form, so no form fill
    /// environment is needed for it.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDF_GetFormType(nint doc);

    // Pages
    [DllImport(Dll)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Dll)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Dll)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Dll)] public static extern float FPDF_GetPageHeightF(nint page);
    /// <summary>
    /// Rotation is in quarter turns, 0 to 3, so 1 means 90 degrees clockwise.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Dll)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
    [DllImport(Dll)] public static extern nint FPDFPage_New(nint doc, int index, double width, double height);
    [DllImport(Dll)] public static extern void FPDFPage_Delete(nint doc, int index);
    /// <summary>
    /// Edits made through page objects are written into the page content stream only when this
    /// runs, so it must come after editing and before saving.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Dll)] public static extern int FPDFPage_Flatten(nint page, int flag);
    /// <summary>
    /// Boxes come out as left, bottom, right, top in PDF points (1/72 inch), with the origin at the
    /// lower left.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPage_GetMediaBox(nint page, out float l, out float b, out float r, out float t);
    [DllImport(Dll)] public static extern int FPDFPage_GetCropBox(nint page, out float l, out float b, out float r, out float t);
    [DllImport(Dll)] public static extern void FPDFPage_SetMediaBox(nint page, float l, float b, float r, float t);
    [DllImport(Dll)] public static extern void FPDFPage_SetCropBox(nint page, float l, float b, float r, float t);
    [DllImport(Dll)] public static extern int FPDFPage_TransFormWithClip(nint page, ref FsMatrix matrix, ref FsRectF clip);
    /// <summary>
    /// The six doubles form the PDF affine matrix, mapping x to a*x + c*y + e and y to b*x + d*y +
    /// f.
    /// </summary>
    [DllImport(Dll)] public static extern void FPDFPage_TransformAnnots(nint page, double a, double b, double c, double d, double e, double f);

    // Page import / Nup
    [DllImport(Dll)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] indices, uint length, int index);
    /// <summary>
    /// Returns a new document holding the source pages tiled nx by ny onto sheets of size w by h
    /// points; the caller closes it with FPDF_CloseDocument.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDF_ImportNPagesToOne(nint src, float w, float h, nuint nx, nuint ny);

    // XObjects
    [DllImport(Dll)] public static extern nint FPDF_NewXObjectFromPage(nint dest, nint src, int srcPage);
    [DllImport(Dll)] public static extern void FPDF_CloseXObject(nint xobject);
    [DllImport(Dll)] public static extern nint FPDF_NewFormObjectFromXObject(nint xobject);

    // Bitmaps
    [DllImport(Dll)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    /// <summary>
    /// Nonzero alpha yields a BGRA bitmap, zero a BGRx one.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Dll)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    /// <summary>
    /// Color is 0xAARRGGBB, so 0xFFFFFFFF fills opaque white; rendering onto a new bitmap usually
    /// starts with such a fill.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    /// <summary>
    /// Rows lie stride bytes apart, so in a 4-byte format with stride 400 the pixel at x=3, y=2
    /// starts at offset 2*400 + 3*4 = 812.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Dll)] public static extern int FPDFBitmap_GetWidth(nint bitmap);
    [DllImport(Dll)] public static extern int FPDFBitmap_GetHeight(nint bitmap);
    [DllImport(Dll)] public static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Dll)] public static extern int FPDFBitmap_GetFormat(nint bitmap);

    // Rendering
    [DllImport(Dll)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(Dll)] public static extern void FPDF_RenderPageBitmapWithMatrix(nint bitmap, nint page, ref FsMatrix matrix, ref FsRectF clip, int flags);
    /// <summary>
    /// hdc is a Windows GDI device context handle rather than a bitmap.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDF_RenderPage(nint hdc, nint page, int x, int y, int w, int h, int rotate, int flags);

    // Text
    [DllImport(Dll)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Dll)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Dll)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Dll)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    /// <summary>
    /// Unlike FPDFText_GetRect, the box comes back in left, right, bottom, top order.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(Dll)] public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FsRectF rect);
    [DllImport(Dll)] public static extern double FPDFText_GetFontSize(nint textPage, int index);
    [DllImport(Dll)] public static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y, double xTol, double yTol);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern int FPDFText_GetText(nint textPage, int start, int count, [In, Out] char[]? result);
    [DllImport(Dll)] public static extern int FPDFText_CountRects(nint textPage, int start, int count);
    [DllImport(Dll)] public static extern int FPDFText_GetRect(nint textPage, int index, out double left, out double top, out double right, out double bottom);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern int FPDFText_GetBoundedText(nint textPage, double left, double top, double right, double bottom, [In, Out] char[]? buffer, int buflen);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern nint FPDFText_FindStart(nint textPage, string findWhat, uint flags, int start);
    [DllImport(Dll)] public static extern int FPDFText_FindNext(nint handle);
    [DllImport(Dll)] public static extern int FPDFText_GetSchResultIndex(nint handle);
    [DllImport(Dll)] public static extern int FPDFText_GetSchCount(nint handle);
    [DllImport(Dll)] public static extern void FPDFText_FindClose(nint handle);
    [DllImport(Dll)] public static extern nint FPDFText_GetTextObject(nint textPage, int index);

    // Links
    [DllImport(Dll)] public static extern nint FPDFLink_LoadWebLinks(nint textPage);
    [DllImport(Dll)] public static extern int FPDFLink_CountWebLinks(nint linkPage);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern int FPDFLink_GetURL(nint linkPage, int index, [In, Out] char[]? buffer, int buflen);
    [DllImport(Dll)] public static extern int FPDFLink_CountRects(nint linkPage, int index);
    [DllImport(Dll)] public static extern int FPDFLink_GetRect(nint linkPage, int index, int rect, out double left, out double top, out double right, out double bottom);
    [DllImport(Dll)] public static extern void FPDFLink_CloseWebLinks(nint linkPage);

    // PageObjects
    [DllImport(Dll)] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(Dll)] public static extern nint FPDFPage_GetObject(nint page, int index);
    /// <summary>
    /// Inserting hands ownership of the object to the page; after FPDFPage_RemoveObject the caller
    /// owns it again and must insert it elsewhere or call FPDFPageObj_Destroy.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPage_InsertObject(nint page, nint obj);
    [DllImport(Dll)] public static extern int FPDFPage_RemoveObject(nint page, nint obj);
    [DllImport(Dll)] public static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(Dll)] public static extern int FPDFPageObj_GetType(nint obj);
    [DllImport(Dll)] public static extern int FPDFPageObj_GetBounds(nint obj, out float l, out float b, out float r, out float t);
    [DllImport(Dll)] public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(Dll)] public static extern int FPDFPageObj_GetMatrix(nint obj, out FsMatrix m);
    [DllImport(Dll)] public static extern int FPDFPageObj_SetMatrix(nint obj, ref FsMatrix m);
    /// <summary>
    /// Color components range 0 to 255, alpha included.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Dll)] public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Dll)] public static extern int FPDFPageObj_SetStrokeColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Dll)] public static extern int FPDFPageObj_SetStrokeWidth(nint obj, float w);

    // Page objects - creation
    [DllImport(Dll)] public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
    [DllImport(Dll)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(Dll)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
    [DllImport(Dll)] public static extern int FPDFPath_MoveTo(nint path, float x, float y);
    [DllImport(Dll)] public static extern int FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(Dll)] public static extern int FPDFPath_Close(nint path);
    /// <summary>
    /// For a filled and stroked path with the nonzero rule, pass FPDF_FILLMODE_WINDING with a
    /// nonzero stroke argument.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);

    // Image objects
    [DllImport(Dll)] public static extern nint FPDFPageObj_NewImageObj(nint doc);
    /// <summary>
    /// The pages array may be null with count 0; the bitmap's pixels are copied into the image
    /// object.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFImageObj_SetBitmap(nint[]? pages, int count, nint imageObj, nint bitmap);
    /// <summary>
    /// Images are drawn into a unit square, so a matrix of 200, 0, 0, 100, 50, 60 places a 200 by
    /// 100 point image with its lower-left corner at (50, 60).
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFImageObj_SetMatrix(nint imageObj, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// As with saving, any callback delegate in the access struct must stay reachable for the
    /// length of the call.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFImageObj_LoadJpegFileInline(nint[]? pages, int count, nint imageObj, ref FpdfFileAccess access);
    /// <summary>
    /// Returns a new bitmap owned by the caller, to be freed with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFImageObj_GetRenderedBitmap(nint doc, nint page, nint imageObj);

    // Image inspection (for detection & compression)
    [DllImport(Dll)] public static extern nint FPDFImageObj_GetBitmap(nint imageObj);
    [DllImport(Dll)] public static extern int FPDFImageObj_GetImagePixelSize(nint imageObj, out uint w, out uint h);
    /// <summary>
    /// A null buffer returns the size of the raw, still-encoded stream, sized for the second call.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFImageObj_GetImageDataRaw(nint imageObj, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern uint FPDFImageObj_GetImageFilter(nint imageObj, int index, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern int FPDFImageObj_GetImageFilterCount(nint imageObj);

    // Text objects
    [DllImport(Dll)] public static extern nint FPDFPageObj_NewTextObj(nint doc, byte[]? font, float size);
    [DllImport(Dll)] public static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern int FPDFText_SetText(nint textObj, string text);
    /// <summary>
    /// cid nonzero loads the font as a CID font; a font handle from here or
    /// FPDFText_LoadStandardFont is freed with FPDFFont_Close.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFText_LoadFont(nint doc, byte[] data, uint size, int fontType, int cid);
    [DllImport(Dll)] public static extern nint FPDFText_LoadStandardFont(nint doc, byte[] font);
    [DllImport(Dll)] public static extern void FPDFFont_Close(nint font);
    [DllImport(Dll)] public static extern int FPDFTextObj_GetFontSize(nint textObj, out float size);
    [DllImport(Dll)] public static extern int FPDFTextObj_SetFontSize(nint textObj, float size);
    [DllImport(Dll)] public static extern int FPDFTextObj_SetTextRenderMode(nint textObj, int mode);
    [DllImport(Dll)] public static extern int FPDFTextObj_GetTextRenderMode(nint textObj);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern uint FPDFTextObj_GetText(nint textObj, nint textPage, [In, Out] char[]? buffer, uint length);
    [DllImport(Dll)] public static extern nint FPDFTextObj_GetFont(nint textObj);
    [DllImport(Dll)] public static extern nuint FPDFFont_GetFamilyName(nint font, byte[] buffer, nuint length);
    [DllImport(Dll)] public static extern int FPDFFont_GetIsEmbedded(nint font);

    // Form XObjects
    [DllImport(Dll)] public static extern int FPDFFormObj_CountObjects(nint form);
    /// <summary>
    /// Used to walk the children of an object whose type is FPDF_PAGEOBJ_FORM; children can
    /// themselves be forms, so full traversal recurses.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFFormObj_GetObject(nint form, uint index);

    // Annotations
    [DllImport(Dll)] public static extern int FPDFPage_GetAnnotCount(nint page);
    /// <summary>
    /// Each annotation handle from here or FPDFPage_CreateAnnot must be closed with
    /// FPDFPage_CloseAnnot; removal works by index instead.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Dll)] public static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(Dll)] public static extern int FPDFPage_RemoveAnnot(nint page, int index);
    [DllImport(Dll)] public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetSubtype(nint annot);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetRect(nint annot, out FsRectF rect);
    [DllImport(Dll)] public static extern int FPDFAnnot_SetRect(nint annot, ref FsRectF rect);
    public const int FPDFANNOT_COLORTYPE_Color = 0;
    public const int FPDFANNOT_COLORTYPE_InteriorColor = 1;
    [DllImport(Dll)] public static extern int FPDFAnnot_GetColor(nint annot, int type, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Dll)] public static extern int FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);
    /// <summary>
    /// key is a NUL-terminated byte string such as Key("Contents"); the result counts UTF-16LE
    /// bytes including the terminator, which suits Utf16.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetStringValue(nint annot, byte[] key, byte[]? buffer, uint buflen);
    [DllImport(Dll, CharSet = CharSet.Unicode)]
    public static extern int FPDFAnnot_SetStringValue(nint annot, byte[] key, string value);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetNumberValue(nint annot, byte[] key, out float value);
    [DllImport(Dll)] public static extern int FPDFAnnot_HasKey(nint annot, byte[] key);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetFlags(nint annot);
    [DllImport(Dll)] public static extern int FPDFAnnot_SetFlags(nint annot, int flags);
    [DllImport(Dll)] public static extern nuint FPDFAnnot_CountAttachmentPoints(nint annot);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetAttachmentPoints(nint annot, nuint index, out FsQuadPointsF quad);
    /// <summary>
    /// A null buffer with length 0 returns the vertex count, so the array can be sized before a
    /// second call; the ink list path works the same way.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetVertices(nint annot, [In, Out] FsPointF[]? buffer, uint length);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetInkListCount(nint annot);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetInkListPath(nint annot, uint index, [In, Out] FsPointF[]? buffer, uint length);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetLine(nint annot, out FsPointF start, out FsPointF end);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetBorder(nint annot, out float hr, out float vr, out float width);
    [DllImport(Dll)] public static extern nint FPDFAnnot_GetLinkedAnnot(nint annot, byte[] key);
    [DllImport(Dll)] public static extern int FPDFPage_GetAnnotIndex(nint page, nint annot);
    [DllImport(Dll)] public static extern nint FPDFAnnot_GetLink(nint annot);
    [DllImport(Dll)] public static extern nint FPDFAnnot_GetFileAttachment(nint annot);

    // Form fill environment (fpdf_formfill.h / fpdf_annot.h)
    [DllImport(Dll)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint formInfo);
    [DllImport(Dll)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
    /// <summary>
    /// Each page shown with form fields needs this after loading and FORM_OnBeforeClosePage before
    /// closing.
    /// </summary>
    [DllImport(Dll)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(Dll)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    /// <summary>
    /// Draws form fields onto a bitmap already rendered with FPDF_RenderPageBitmap, using the same
    /// box, rotation and flags.
    /// </summary>
    [DllImport(Dll)] public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int x, int y, int w, int h, int rotate, int flags);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);
    /// <summary>
    /// Field names, values and labels come back as UTF-16LE byte counts including the terminator,
    /// matching Utf16.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetFormFieldName(nint form, nint annot, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetFormFieldValue(nint form, nint annot, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetFormFieldAlternateName(nint form, nint annot, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetFormFieldFlags(nint form, nint annot);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetOptionCount(nint form, nint annot);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetOptionLabel(nint form, nint annot, int index, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern int FPDFAnnot_IsOptionSelected(nint form, nint annot, int index);
    [DllImport(Dll)] public static extern int FPDFAnnot_IsChecked(nint form, nint annot);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetFormFieldExportValue(nint form, nint annot, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern int FPDFAnnot_GetFormControlIndex(nint form, nint annot);
    [DllImport(Dll)] public static extern uint FPDFAnnot_GetFormAdditionalActionJavaScript(nint form, nint annot, int ev, byte[]? buffer, uint buflen);

    // Form edit interaction (for fill-text-field etc.)
    [DllImport(Dll)] public static extern int FORM_SetFocusedAnnot(nint form, nint annot);
    [DllImport(Dll)] public static extern int FORM_SelectAllText(nint form, nint page);
    [DllImport(Dll)] public static extern void FORM_ReplaceSelection(nint form, nint page, [MarshalAs(UnmanagedType.LPWStr)] string text);
    [DllImport(Dll)] public static extern int FORM_ForceToKillFocus(nint form);
    [DllImport(Dll)] public static extern int FORM_OnLButtonDown(nint form, nint page, int modifier, double x, double y);
    [DllImport(Dll)] public static extern int FORM_OnLButtonUp(nint form, nint page, int modifier, double x, double y);
    [DllImport(Dll)] public static extern int FORM_SetIndexSelected(nint form, nint page, int index, int selected);
    [DllImport(Dll)] public static extern void FPDF_SetFormFieldHighlightColor(nint form, int fieldType, uint color);
    [DllImport(Dll)] public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);

    // Bookmarks / outlines
    [DllImport(Dll)] public static extern nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark);
    [DllImport(Dll)] public static extern nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark);
    [DllImport(Dll)] public static extern uint FPDFBookmark_GetTitle(nint bookmark, byte[]? buffer, uint buflen);
    /// <summary>
    /// A negative count marks a closed entry, and its size is the absolute value.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFBookmark_GetCount(nint bookmark);
    /// <summary>
    /// Zero here can mean the bookmark uses an action, in which case FPDFBookmark_GetAction and
    /// FPDFAction_GetDest reach the destination.
    /// </summary>
    [DllImport(Dll)] public static extern nint FPDFBookmark_GetDest(nint doc, nint bookmark);
    [DllImport(Dll)] public static extern nint FPDFBookmark_GetAction(nint bookmark);
    [DllImport(Dll)] public static extern nint FPDFAction_GetDest(nint doc, nint action);
    [DllImport(Dll)] public static extern uint FPDFAction_GetType(nint action);
    /// <summary>
    /// The URI is a NUL-terminated byte string, not UTF-16, so Utf16 does not apply to it.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFAction_GetURIPath(nint doc, nint action, byte[]? buffer, uint buflen);
    [DllImport(Dll)] public static extern int FPDFDest_GetDestPageIndex(nint doc, nint dest);
    [DllImport(Dll)] public static extern int FPDFDest_GetLocationInPage(nint dest, out int hasX, out int hasY, out int hasZoom, out float x, out float y, out float zoom);

    /// <summary>
    /// startPos begins at 0 and is advanced by each call; loop while the result is nonzero.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFLink_Enumerate(nint page, ref int startPos, out nint link);
    [DllImport(Dll)] public static extern int FPDFLink_GetAnnotRect(nint link, out FsRectF rect);
    [DllImport(Dll)] public static extern nint FPDFLink_GetDest(nint doc, nint link);
    [DllImport(Dll)] public static extern nint FPDFLink_GetAction(nint link);
    [DllImport(Dll)] public static extern nint FPDFLink_GetLinkAtPoint(nint page, double x, double y);

    // Attachments
    [DllImport(Dll)] public static extern int FPDFDoc_GetAttachmentCount(nint doc);
    [DllImport(Dll)] public static extern nint FPDFDoc_GetAttachment(nint doc, int index);
    [DllImport(Dll)] public static extern uint FPDFAttachment_GetName(nint att, byte[]? buffer, uint buflen);
    /// <summary>
    /// A null buffer with buflen 0 reports the file size in outLen, which sizes the second call.
    /// </summary>
    [DllImport(Dll)] public static extern int FPDFAttachment_GetFile(nint att, byte[]? buffer, uint buflen, out uint outLen);

    // Signatures
    [DllImport(Dll)] public static extern int FPDF_GetSignatureCount(nint doc);
    [DllImport(Dll)] public static extern nint FPDF_GetSignatureObject(nint doc, int index);
    [DllImport(Dll)] public static extern uint FPDFSignatureObj_GetContents(nint sig, byte[]? buffer, uint length);
    /// <summary>
    /// The buffer and length count ints, and the values come in pairs of byte offset and byte
    /// length.
    /// </summary>
    [DllImport(Dll)] public static extern uint FPDFSignatureObj_GetByteRange(nint sig, int[]? buffer, uint length);
    [DllImport(Dll)] public static extern uint FPDFSignatureObj_GetSubFilter(nint sig, byte[]? buffer, uint length);
    [DllImport(Dll)] public static extern uint FPDFSignatureObj_GetReason(nint sig, byte[]? buffer, uint length);
    [DllImport(Dll)] public static extern uint FPDFSignatureObj_GetTime(nint sig, byte[]? buffer, uint length);

    // Utilities
    public static string Utf16(Func<byte[]?, uint, uint> call)
    {
        uint n = call(null, 0);
        // A count of 2 or less can hold at most the terminator, so the text is empty.
        if (n <= 2) return "";
        var buf = new byte[n];
        call(buf, n);
        // strip trailing UTF-16 NUL
        int len = (int)n - 2;
        while (len > 0 && buf[len - 1] == 0 && buf[len - 2] == 0) len -= 2;
        // For "abcd", n is 10; len starts at 8, bytes 6 and 7 hold 'd' and 0, so the loop stops
        // and 4 chars are decoded. Only whole zero code units are trimmed.
        return System.Text.Encoding.Unicode.GetString(buf, 0, Math.Max(0, len));
    }

    /// <summary>
    /// Builds the NUL-terminated single-byte strings used for tags, keys and standard font names.
    /// </summary>
    public static byte[] Key(string s)
    {
        // The extra element stays zero, giving the terminator the native side reads up to.
        var b = new byte[s.Length + 1];
        // The byte cast keeps only the low 8 bits of each UTF-16 unit, so ASCII names such as
        // "Title" pass through unchanged.
        for (int i = 0; i < s.Length; i++) b[i] = (byte)s[i];
        return b;
    }
}
