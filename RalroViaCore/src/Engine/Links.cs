using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Engine;

/// <summary>Link extraction and editing. URI links/actions are extracted natively by PDFium, then added as /Link annotations via the in-house annotation writer.</summary>
public static class Links
{
    /// <summary>Links based on URIs found in text → /Link annotation with URI action.</summary>
    public static (byte[] bytes, int added) LinkUrls(byte[] pdf)
    {
        // The whole document is opened once and shared by every page pass inside the PDFium call
        // below.
        using var d = PdfiumDocument.Open(pdf);
        // All PDFium work runs through PdfiumThread.Invoke; only the finished list of specs leaves
        // the callback.
        var specs = PdfiumThread.Invoke(() =>
        {
            var list = new List<AnnotSpec>();
            for (int i = 0; i < d.PageCount; i++)
            {
                // Existing links are read once per page, before any new ones are added, so only
                // links already in the file block a duplicate.
                var existing = d.Links(i);
                foreach (var wl in d.WebLinks(i))
                    foreach (var r in wl.Rects)
                    {
                        // An annotation link already exists at that location → do not duplicate.
                        if (existing.Any(e => e.Rect.Intersects(r))) continue;
                        // url may have been recognized as "www.x.com" → add the scheme.
                        string uri = wl.Url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + wl.Url : wl.Url;
                        // A web link that wraps across lines has several rects and becomes one
                        // annotation per rect, so the count is of rects rather than distinct URLs.
                        list.Add(new AnnotSpec { Subtype = AnnotSubtype.Link, Page = i, Rect = r, Uri = uri });
                    }
            }
            return list;
        });
        // With no specs the input array is returned unchanged and the writer is never run.
        return specs.Count == 0 ? (pdf, 0) : (AnnotWriter.Add(pdf, specs), specs.Count);
    }

    /// <summary>Deletes URI action links, leaving the text. → (bytes, number removed)</summary>
    public static (byte[] bytes, int removed) RemoveWebLinks(byte[] pdf)
    {
        int removed = 0;
        var bytes = PdfLow.Edit(pdf, doc =>
        {
            foreach (PdfPage page in doc.Pages)
            {
                var annots = PdfLow.Annots(page, false);
                // The loop runs backwards so RemoveAt does not shift the indexes still to be
                // visited.
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    var a = PdfLow.Dict(annots.Elements[i]);
                    // Only /Link annotations are checked; any other subtype or a non-dictionary
                    // entry is kept.
                    if (a == null || PdfLow.Str(a, "/Subtype") != "Link") continue;
                    var action = PdfLow.Dict(a.Elements["/A"]);
                    // Links whose /A action is not URI, such as page jumps, are kept.
                    if (action != null && PdfLow.Str(action, "/S") == "URI") { annots.Elements.RemoveAt(i); removed++; }
                }
            }
        });
        // The count is filled in by the edit callback, so it is read only after Edit returns.
        return (bytes, removed);
    }

    /// <summary>Adds a specific /Link annotation (page destination or URI).</summary>
    public static byte[] Add(byte[] pdf, int page, RectD rect, string uri, int destPage = -1, double? destY = null, bool visible = false)
        => AnnotWriter.Add(pdf, [new AnnotSpec { Subtype = AnnotSubtype.Link, Page = page, Rect = rect, Uri = uri, DestPage = destPage, DestY = destY, BorderVisible = visible, Color = new Rgb(0.18, 0.43, 0.88) }]);
}
