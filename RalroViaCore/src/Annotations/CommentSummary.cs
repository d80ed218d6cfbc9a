/*
 * Builds a standalone A4 report PDF that lists a document's markup annotations page by page and
 * returns it as bytes. All PDFium reads go through PdfiumThread.Invoke, and all drawing goes
 * through PdfSharp on a shared cursor `y` that moves down each page. NewPage swaps the active
 * XGraphics and resets `y`, so every height check against the 800pt bottom limit can start a fresh
 * page mid-card. PrettyDate and TextWrapLines format and wrap each entry's header and body.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Templates;

namespace RalroVia.Core.Annotations;

/// <summary>Generates a separate A4 "comments summary PDF" listing every markup annotation (popups excluded),
/// optionally with a 110pt-wide thumbnail of its page and a red box over each annotation rect, followed by
/// author/date/body text. A new page is started whenever the next entry would not fit.</summary>
public static class CommentSummary
{
    public sealed record Labels(string Title, string Page, string NoComments, string Created, Func<AnnotSubtype, string> TypeName);

    public static byte[] Build(PdfiumDocument source, string fileName, Labels labels, bool withThumbnails = true)
    {
        Fonts.EnsureResolver();
        // Gathers (page index, annotations) pairs in one PDFium call, dropping popups, non-markup
        // annotations and pages left with none, so the loop below only sees pages with something
        // to list.
        var allMarkup = PdfiumThread.Invoke(() => Enumerable.Range(0, source.PageCount)
            .Select(p => (p, list: source.Annotations(p).Where(a => a.IsMarkup && a.Subtype != AnnotSubtype.Popup).ToList()))
            .Where(x => x.list.Count > 0).ToList());

        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.Info.Title = labels.Title + " – " + fileName;
        var titleFont = new XFont("Arial", 9.5);
        var metaFont = new XFont("Arial", 10, XFontStyleEx.Bold);
        var bigFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var graySolid = new XSolidBrush(XColor.FromArgb(100, 106, 116));
        PdfPage? page = null;
        var g = (XGraphics?)null!;
        double y = 0;
        // Disposes the previous page's graphics, adds a 595x842pt page and resets `y` to the 50pt
        // top margin. It must run before `g` is first used.
        void NewPage()
        {
            g?.Dispose();
            page = doc.AddPage();
            page.Width = XUnit.FromPoint(595); page.Height = XUnit.FromPoint(842);
            g = XGraphics.FromPdfPage(page);
            y = 50;
        }
        NewPage();
        g!.DrawString(labels.Title, bigFont, XBrushes.Black, new XPoint(50, y + 14));
        y += 26;
        // Subtitle line with the file name and the creation time formatted with the current
        // culture's short "g" pattern.
        g.DrawString(fileName + " · " + labels.Created + " " + DateTime.Now.ToString("g"), titleFont, graySolid, new XPoint(50, y + 10));
        y += 26;
        if (allMarkup.Count == 0)
            g.DrawString(labels.NoComments, titleFont, XBrushes.Black, new XPoint(50, y + 10));

        foreach (var (p, list) in allMarkup)
        {
            double thumbW = withThumbnails ? 110 : 0;
            double scale = thumbW / source.Geometry[p].Width;
            // Thumbnail height keeps the page's aspect ratio. For a 595x842 page, thumbH =
            // 110*842/595 ≈ 155.7.
            double thumbH = thumbW * source.Geometry[p].Height / Math.Max(1, source.Geometry[p].Width);
            const double minEntryH = 40;
            // A card header needs room for the thumbnail or at least 40pt of text before the 800pt
            // limit, otherwise it starts on a new page.
            if (y + Math.Max(thumbH, minEntryH) > 800) NewPage();
            g!.DrawLine(new XPen(XColor.FromArgb(210, 214, 220), 0.6), 50, y, 545, y);
            y += 8;
            g.DrawString(labels.Page + " " + (p + 1), metaFont, XBrushes.Black, new XPoint(50, y + 10));
            y += 16;
            double textX = 50;
            double cardTop = y;
            if (withThumbnails)
            {
                // Renders the page with its annotation appearances, encodes the pixels as PNG and
                // loads them as an XImage for the thumbnail.
                var rb = PdfiumThread.Invoke(() => source.RenderPage(p, 330, RenderOptions.Annotations));
                using (var img = XImage.FromStream(new MemoryStream(Content.ImageXObject.Png(rb.Pixels, rb.Width, rb.Height))))
                g.DrawImage(img, 50, y, thumbW, thumbH);
                g.DrawRectangle(new XPen(XColor.FromArgb(160, 166, 176), 0.5), 50, y, thumbW, thumbH);
                var redPen = new XPen(XColor.FromArgb(224, 68, 62), 0.8);
                foreach (var ann in list)
                {
                    // ToDisplay's result is scaled by thumbW/page width and offset from the
                    // thumbnail's top-left. Each box is at least 2pt wide and tall, so tiny
                    // annotations stay visible.
                    var d = source.Geometry[p].ToDisplay(ann.Rect);
                    g.DrawRectangle(redPen, 50 + d.X * scale, y + d.Y * scale, Math.Max(2, d.W * scale), Math.Max(2, d.H * scale));
                }
                textX = 50 + thumbW + 14;
            }
            int idx = 1;
            // Higher MaxY first, so entries are numbered roughly top to bottom in PDF space.
            foreach (var ann in list.OrderByDescending(a => a.Rect.MaxY))
            {
                // Header such as "1. <type> · author · date". Author and date parts are omitted
                // when empty.
                string marker = $"{idx++}. {labels.TypeName(ann.Subtype)}" + (ann.Author.Length > 0 ? " · " + ann.Author : "") + (ann.Modified.Length > 0 ? " · " + PrettyDate(ann.Modified) : "");
                var lines = TextWrapLines(ann.Contents, 545 - textX, g!, titleFont);
                // Height an entry needs: 14 for the header, 12 per wrapped line and a 4pt gap.
                // Three lines need 54pt.
                double need = 14 + lines.Count * 12 + 4;
                // Entries that spill onto a new page start at the left margin, since the thumbnail
                // stays behind.
                if (y + need > 800) { NewPage(); textX = 50; cardTop = y; }
                // Color is read as 0xRRGGBB. For example, 0xFF8000 gives R=255, G=128, B=0, and 0
                // falls back to gray.
                var swatch = ann.Color != 0
                    ? XColor.FromArgb(255, (int)((ann.Color >> 16) & 0xFF), (int)((ann.Color >> 8) & 0xFF), (int)(ann.Color & 0xFF))
                    : XColors.Gray;
                g!.DrawRectangle(new XSolidBrush(swatch), textX, y + 3, 7, 7);
                g.DrawString(marker, metaFont, XBrushes.Black, new XPoint(textX + 11, y + 10));
                y += 14;
                foreach (var ln in lines) { g.DrawString(ln, titleFont, XBrushes.Black, new XPoint(textX + 11, y + 9)); y += 12; }
                y += 4;
            }
            // Moves the cursor below whichever is taller, the text column or the thumbnail, plus
            // an 8pt gap.
            y = Math.Max(y, cardTop + thumbH) + 8;
        }
        g?.Dispose();
        using var ms = new MemoryStream();
        // The false argument leaves the MemoryStream open so ToArray can read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Whitespace-only or empty text yields no lines. The wrap width takes 12pt off for the swatch
    /// indent, using the real font metrics.
    /// </summary>
    private static List<string> TextWrapLines(string text, double width, XGraphics g, XFont font)
        => string.IsNullOrWhiteSpace(text) ? [] : TextWrap.Wrap(text, width - 12, s => g.MeasureString(s, font).Width);

    /// <summary>
    /// Parses only the first 12 digits after "D:" (year through minute). Anything shorter or
    /// unparsable is returned unchanged.
    /// </summary>
    private static string PrettyDate(string pdf)
        => pdf.StartsWith("D:") && pdf.Length >= 14 && DateTime.TryParseExact(pdf[2..14], "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("g") : pdf;
}
