using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Editing;

/// <summary>
/// One object on a page.
/// <see cref="FillArgb"/> carries the object's fill colour as an ARGB value.
/// </summary>
public sealed record PageObject(
    int Index,
    PageObjectKind Kind,
    RectD Bounds,
    string? Text,
    double FontSize,
    uint FillArgb);
