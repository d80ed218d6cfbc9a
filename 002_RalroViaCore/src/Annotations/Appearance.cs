using PdfSharp.Pdf;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>Pieces of appearance streams: standard fonts and upright frames on rotated pages.</summary>
public static class Appearance
{
    /// <summary>A Type1 standard font dictionary (WinAnsi) for a /Resources /Font entry.</summary>
    public static PdfItem StandardFont(PdfDocument doc, string baseFont)
    {
        var f = new PdfDictionary(doc);
        f.Elements["/Type"] = new PdfName("/Font");
        f.Elements["/Subtype"] = new PdfName("/Type1");
        f.Elements["/BaseFont"] = new PdfName("/" + baseFont);
        f.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        return f;
    }

    /// <summary>
    /// The matrix (A..F) that maps an upright W × H frame, origin at its lower-left corner, onto rect
    /// in page space (an appearance whose BBox is rect), so that the frame reads upright on a page
    /// turned by rotation quarter turns clockwise.
    /// </summary>
    public static (double A, double B, double C, double D, double E, double F, double W, double H) TextFrame(RectD rect, int rotation)
    {
        double w = rect.W, h = rect.H, x = rect.X, y = rect.Y;
        return (rotation & 3) switch
        {
            1 => (0, 1, -1, 0, x + w, y, h, w),
            2 => (-1, 0, 0, -1, x + w, y + h, w, h),
            3 => (0, -1, 1, 0, x, y + h, h, w),
            _ => (1, 0, 0, 1, x, y, w, h),
        };
    }
}
