namespace RalroVia.Core.Pdfium;

/// <summary>URI link detected on a page.</summary>
public sealed record WebLink(int PageIndex, string Url, IReadOnlyList<RectD> Rects);
