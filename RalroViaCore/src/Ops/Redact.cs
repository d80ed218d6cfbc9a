using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RalroVia.Core.Ops;

/// <summary>One redaction box: page (1-based), rectangles (PDF points, top-left
/// origin, y-down — the viewer's) and the fill colour of the black-out bar.</summary>
public sealed record RedactionArea(
    int Page, IReadOnlyList<RectD> Rects, Rgb Fill, string OverlayText = "");

/// <summary>What a destructive apply did: counts of removed content and, importantly,
/// any draw calls that could not be removed — a warning, not a silent success.</summary>
public sealed record RedactionReport(
    int Areas, int ObjectsRemoved, int AnnotationsRemoved,
    IReadOnlyList<(int Page, string Why)> Leftovers)
{
    /// <summary>No apply-time leftovers.</summary>
    public bool Clean => Leftovers.Count == 0;
}
