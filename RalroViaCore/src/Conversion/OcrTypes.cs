/*
 * Records for OCR results and settings: word text with a pixel box, per-page lines with render
 * scale and geometry, and options that default to de-DE, 300 DPI, no forcing and deskew on.
 */
using DocumentFormat.OpenXml.Packaging;
using System.Drawing.Imaging;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Conversion;

public sealed record OcrWord(string Text, RectD PixelBox);
public sealed record OcrPage(int Page, IReadOnlyList<IReadOnlyList<OcrWord>> Lines, double TextAngle,
    double Scale, PageGeometry Geometry);
public sealed record OcrOptions
{
    public string Language { get; init; } = "de-DE";
    public double Dpi { get; init; } = 300;
    public bool Force { get; init; }
    public bool Deskew { get; init; } = true;
}
