using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Forms;

/// <summary>
/// Position of a widget annotation on a page plus its on-state name.
/// </summary>
public sealed record FieldWidget(int Page, RectD Rect, string OnState);
