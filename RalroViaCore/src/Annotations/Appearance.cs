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
    /// The matrix (A..F) that maps an upright W × H frame onto rect, whose lower-left corner is the
    /// origin, so that the frame reads upright on a page turned by rotation quarter turns clockwise.
    /// </summary>
    public static (double A, double B, double C, double D, double E, double F, double W, double H) TextFrame(RectD rect, int rotation)
    {
        double w = rect.W, h = rect.H;
        return (rotation & 3) switch
        {
            1 => (0, 1, -1, 0, w, 0, h, w),
            2 => (-1, 0, 0, -1, w, h, w, h),
            3 => (0, -1, 1, 0, 0, h, h, w),
            _ => (1, 0, 0, 1, 0, 0, w, h),
        };
    }
}
