using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

/// <summary>Page labels as the document prints them; they are written by <see cref="PageMarks.SetPageLabels"/>.</summary>
public static class PageLabels
{
    /// <summary>One label per page, "" where the document gives none. Runs on the PDFium thread.</summary>
    public static List<string> Detect(PdfiumDocument d) =>
        Enumerable.Range(0, d.PageCount).Select(i => d.PageLabel(i) ?? "").ToList();
}
