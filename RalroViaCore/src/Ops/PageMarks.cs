/*
 * Stamps watermarks, backgrounds, headers, footers and Bates numbers onto chosen zero-based pages
 * of a PDF byte array through PdfLow.Edit, and can later strip them again. Each drawing call goes
 * through Draw, which captures the content stream PdfSharp adds and wraps it in a marked-content
 * block carrying a marker property named by Tag. RemoveAll searches the start of every page stream
 * for that same marker, so Draw's prolog layout and Tag's names must stay in step. Upright turns
 * the graphics so placement happens in the page's displayed orientation. SetPageLabels replaces
 * the catalog's page label tree.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Ops;

/// <summary>
/// Safe pagination artifacts marked as artifacts. Watermarks draw over body text,
/// headers and footers draw over document margins. Backgrounds remain isolated on
/// the page beneath existing content so they cannot cover the document.
/// </summary>
public static class PageMarks
{
    /// <summary>
    /// Gives the marker name for a kind; Draw writes it and RemoveAll searches for it, and any kind
    /// besides the three listed maps to HeaderFooter.
    /// </summary>
    private static string Tag(MarkKind k) => k switch
    {
        MarkKind.Watermark => "Watermark",
        MarkKind.Background => "Background",
        MarkKind.Bates => "Bates",
        _ => "HeaderFooter",
    };

    /// <summary>
    /// Scales opacity and each parsed channel by 255 and rounds, so opacity 0.5 gives alpha
    /// Math.Round(127.5) = 128 under round-half-even.
    /// </summary>
    private static XColor Color(string hex, double opacity = 1) =>
        XColor.FromArgb((int)Math.Round(opacity * 255), (int)Math.Round(Rgb.FromHex(hex).R * 255),
            (int)Math.Round(Rgb.FromHex(hex).G * 255), (int)Math.Round(Rgb.FromHex(hex).B * 255));

    /// Draw marked content onto a page. Overlays append; backgrounds prepend so existing
    /// content stays top, and an opaque background cannot cover reviewable content.
    private static void Draw(PdfPage page, MarkKind kind, bool behind, Action<XGraphics, double, double> draw)
    {
        // Recording the stream count lets the code tell afterwards whether the graphics object
        // actually added a stream.
        var before = page.Contents.Elements.Count;
        using (var g = XGraphics.FromPdfPage(page, behind
            ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append))
        {
            var w = page.Width.Point; var h = page.Height.Point;
            draw(g, w, h);
        }
        var contents = page.Contents;
        // If no stream was added there is nothing to wrap.
        if (contents.Elements.Count <= before) return;
        // Prepend inserts the new stream first and Append adds it last, so the index follows the
        // drawing mode.
        var newIdx = behind ? 0 : contents.Elements.Count - 1;
        var dict = PdfLow.Dict(contents.Elements[newIdx]);
        if (dict is not null && dict.Stream is not null)
        {
            // Decode the new content stream, wrap it as an artifact, and store it unfiltered.
            var raw = dict.Stream.TryUncompress() ? dict.Stream.Value : dict.Stream.Value;
            // Both HeaderFooter and Bates get Subtype Header, while the marker property keeps them
            // apart; the prolog sits at the very start of the stream, inside the 200 bytes
            // RemoveAll inspects.
            var open = System.Text.Encoding.ASCII.GetBytes(
                $"/Artifact <</Type /Pagination /Subtype /{(kind == MarkKind.Background ? "Background" : kind == MarkKind.Watermark ? "Watermark" : "Header")} /TALMERIOMark /{Tag(kind)}>> BDC\n");
            var close = System.Text.Encoding.ASCII.GetBytes("\nEMC\n");
            var all = new byte[open.Length + raw.Length + close.Length];
            open.CopyTo(all, 0); raw.CopyTo(all, open.Length); close.CopyTo(all, open.Length + raw.Length);
            // The stored bytes are the uncompressed content plus plain-text wrapper, so the filter
            // entries are dropped to keep readers from decoding them again.
            dict.Stream.Value = all;
            dict.Elements.Remove("/Filter");
            dict.Elements.Remove("/DecodeParms");
        }
    }

    // A rotated page must not distort the marks. All marks use the physical media box
    // and the page's explicit rotation, and are placed in the rotated (upright) space.
    private static (double W, double H, int T) Frame(PdfPage page)
        => (page.MediaBox.Width, page.MediaBox.Height, (page.Rotate / 90) & 3);
    /// <summary>
    /// For quarter turns the width and height swap, so a 595x842 media box with Rotate 90 returns
    /// (842, 595). Frame's &amp; 3 folds any multiple of 90, including negatives, into 0–3: -90
    /// gives 3 and 450 gives 1.
    /// </summary>
    private static (double W, double H) Upright(XGraphics g, PdfPage page)
    {
        var (w, h, t) = Frame(page);
        switch (t)
        {
            case 1: g.TranslateTransform(0, h); g.RotateTransform(-90); return (h, w);
            case 2: g.TranslateTransform(w, h); g.RotateTransform(180); return (w, h);
            case 3: g.TranslateTransform(w, 0); g.RotateTransform(90); return (h, w);
            default: return (w, h);
        }
    }

    /// <summary>
    /// The watermark text is expanded per page with a 1-based page number and the document's full
    /// page count, whatever subset is drawn.
    /// </summary>
    public static byte[] AddWatermark(byte[] pdf, IEnumerable<int> pages, WatermarkOptions o, string filePath = "") =>
        PdfLow.Edit(pdf, doc =>
        {
            Fonts.EnsureResolver();
            // A missing image file falls back to drawing text.
            XImage? img = o.ImagePath is not null && File.Exists(o.ImagePath) ? XImage.FromFile(o.ImagePath) : null;
            var font = new XFont(o.Font, o.FontSize, o.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            var total = doc.PageCount;
            foreach (var idx in pages)
            {
                var page = doc.Pages[idx];
                var text = Macros.Expand(o.Text, new MacroContext { Page = idx + 1, Pages = total, FilePath = filePath, Title = doc.Info.Title, Author = doc.Info.Author });
                Draw(page, o.Behind ? MarkKind.Background : MarkKind.Watermark, o.Behind, (g, _, _) =>
                {
                    var (w, h) = Upright(g, page);
                    double tw, th;
                    var f = font;
                    if (img is not null)
                    {
                        // The image width is a fraction of the upright width, or else its natural
                        // width, and the height keeps the pixel aspect ratio; Max(1, …) avoids
                        // dividing by zero.
                        tw = o.ScaleToPage > 0 ? w * o.ScaleToPage : img.PointWidth;
                        th = tw * img.PixelHeight / Math.Max(1, img.PixelWidth);
                    }
                    else
                    {
                        if (o.ScaleToPage > 0)
                        {
                            var unit = g.MeasureString(text, font);
                            // Resizes the font so the text spans ScaleToPage of the width: size 40
                            // measuring 200pt on a 600pt page at 0.5 gives 40*300/200 = 60,
                            // clamped to 4–600.
                            var fsize = o.FontSize * w * o.ScaleToPage / Math.Max(1.0, unit.Width);
                            f = new XFont(o.Font, Math.Clamp(fsize, 4.0, 600.0), o.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                        }
                        var m = g.MeasureString(text, f);
                        tw = m.Width; th = m.Height;
                    }
                    // The centre is inset 20pt from the chosen edge; OffsetY is subtracted, so a
                    // positive offset moves the mark up.
                    var cx = o.HAlign switch { HAlign.Left => tw / 2 + 20, HAlign.Right => w - tw / 2 - 20, _ => w / 2 } + o.OffsetX;
                    var cy = o.VAlign switch { VAlign.Top => th / 2 + 20, VAlign.Bottom => h - th / 2 - 20, _ => h / 2 } - o.OffsetY;
                    // Translating to the centre before rotating makes the mark pivot about its own
                    // middle, which is why it is drawn at -tw/2, -th/2.
                    g.TranslateTransform(cx, cy);
                    // Negated because y points down in XGraphics space, so a positive Angle turns
                    // the mark counterclockwise as seen.
                    g.RotateTransform(-o.Angle);
                    if (img is not null) g.DrawImage(img, -tw / 2, -th / 2, tw, th);
                    else
                    {
                        var brush = new XSolidBrush(Color(o.Color, o.Opacity));
                        g.DrawString(text, f, brush, new XRect(-tw / 2, -th / 2, tw, th), XStringFormats.Center);
                    }
                });
            }
            // The image is shared by every page's drawing, so it is released only after the loop.
            img?.Dispose();
        });

    /// Stretch an image (or fill a solid color) behind existing content on each page.
    public static byte[] AddBackground(byte[] pdf, IEnumerable<int> pages, string color, string? imagePath, double opacity = 1) =>
        PdfLow.Edit(pdf, doc =>
        {
            // An image is stretched to the full upright page, ignoring its aspect ratio; without
            // one a solid rectangle in the given color and opacity fills the page.
            XImage? img = imagePath is not null && File.Exists(imagePath) ? XImage.FromFile(imagePath) : null;
            foreach (var idx in pages)
            {
                var page = doc.Pages[idx];
                // Always drawn behind existing content.
                Draw(page, MarkKind.Background, true, (g, _, _) =>
                {
                    var (w, h) = Upright(g, page);
                    if (img is not null) g.DrawImage(img, 0, 0, w, h);
                    else g.DrawRectangle(new XSolidBrush(Color(color, opacity)), 0, 0, w, h);
                });
            }
            img?.Dispose();
        });

    // Number of lines in a template, at least one.
    internal static int LineCount(string s) => Math.Max(1, s.Replace("\r\n", "\n").Split('\n').Length);

    /// Header/footer/Bates over a set of pages.
    public static byte[] AddHeaderFooter(byte[] pdf, IReadOnlyList<int> pages, HeaderFooterOptions o, string filePath = "", bool bates = false) =>
        PdfLow.Edit(pdf, doc =>
        {
            Fonts.EnsureResolver();
            var font = new XFont(o.Font, o.FontSize, o.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            var brush = new XSolidBrush(Color(o.Color));
            for (int i = 0; i < pages.Count; i++)
            {
                var idx = pages[i];
                var page = doc.Pages[idx];
                // Numbers count by position in the list, not by page index: StartNumber 5 over
                // three pages gives pages 5, 6, 7 of 7, and Bates numbers run from BatesStart the
                // same way.
                var ctx = new MacroContext
                {
                    Page = o.StartNumber + i,
                    Pages = o.StartNumber + pages.Count - 1,
                    FilePath = filePath, Title = doc.Info.Title, Author = doc.Info.Author,
                    Bates = o.BatesStart + i, BatesDigits = o.BatesDigits, BatesPrefix = o.BatesPrefix, BatesSuffix = o.BatesSuffix,
                };
                // Headers and footers are always appended above existing content.
                Draw(page, bates ? MarkKind.Bates : MarkKind.HeaderFooter, false, (g, _, _) =>
                {
                    var (w, h) = Upright(g, page);
                    // Header text starts one font size above MarginTop.
                    var top = o.MarginTop - o.FontSize;
                    void Put(string template, XStringFormat fmt, double y)
                    {
                        // Blank templates draw nothing.
                        if (string.IsNullOrWhiteSpace(template)) return;
                        var lines = Macros.Expand(template, ctx).Replace("\r\n", "\n").Split('\n');
                        // Each line uses a 1.2× font-size box spanning the left and right margins,
                        // aligned by fmt.
                        var lh = o.FontSize * 1.2;
                        for (int li = 0; li < lines.Length; li++)
                            g.DrawString(lines[li], font, brush,
                                new XRect(o.MarginLeft, y + li * lh, w - o.MarginLeft - o.MarginRight, lh), fmt);
                    }
                    // Lifts multi-line footers so the last line starts at h - MarginBottom: three
                    // lines at size 10 on an 842pt page with a 30pt margin start at 788, then 800
                    // and 812.
                    double Bottom(string s) => h - o.MarginBottom - (LineCount(s) - 1) * o.FontSize * 1.2;
                    Put(o.HeaderLeft, XStringFormats.TopLeft, top);
                    Put(o.HeaderCenter, XStringFormats.TopCenter, top);
                    Put(o.HeaderRight, XStringFormats.TopRight, top);
                    Put(o.FooterLeft, XStringFormats.TopLeft, Bottom(o.FooterLeft));
                    Put(o.FooterCenter, XStringFormats.TopCenter, Bottom(o.FooterCenter));
                    Put(o.FooterRight, XStringFormats.TopRight, Bottom(o.FooterRight));
                });
            }
        });

    /// <summary>Remove every pagination artifact of a kind that was added by these marks, on all pages.</summary>
    public static (byte[] Pdf, int Removed) RemoveAll(byte[] pdf, MarkKind kind)
    {
        var removed = 0;
        // The trailing ">>" anchors the match to the end of the marker property value.
        var marker = System.Text.Encoding.ASCII.GetBytes("/TALMERIOMark /" + Tag(kind) + ">>");
        var bytes = PdfLow.Edit(pdf, doc =>
        {
            foreach (PdfPage page in doc.Pages)
            {
                var c = page.Contents;
                // Walking backwards keeps removals from shifting indices not yet visited.
                for (int i = c.Elements.Count - 1; i >= 0; i--)
                {
                    var d = PdfLow.Dict(c.Elements[i]);
                    // Only ours, identified by the artifact property marker in the
                    // stream's prolog; other artifacts are left alone.
                    if (d is null || d.Stream is null) continue;
                    var raw = d.Stream.TryUncompress() ? d.Stream.Value : d.Stream.Value;
                    // Only the first 200 bytes are searched, which is where Draw puts its prolog.
                    var head = Math.Min(raw.Length, 200);
                    if (IndexOf(raw, head, marker) < 0) continue;
                    // The count totals removed streams across all pages.
                    c.Elements.RemoveAt(i); removed++;
                }
            }
        });
        return (bytes, removed);
    }

    /// <summary>
    /// A plain byte search limited to the first len bytes, returning -1 when the needle is longer
    /// than that.
    /// </summary>
    private static int IndexOf(byte[] hay, int len, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= len; i++)
        {
            bool ok = true;
            for (int j = 0; j < needle.Length; j++) if (hay[i + j] != needle[j]) { ok = false; break; }
            if (ok) return i;
        }
        return -1;
    }

    /// <summary>Set page labels (roman/alpha/decimal), each range starting at a given page.</summary>
    public static byte[] SetPageLabels(byte[] pdf, IReadOnlyList<(int StartPage, string Style, string Prefix, int Start)> ranges) =>
        PdfLow.Edit(pdf, doc =>
        {
            // The Nums array alternates a page key with a label dictionary and must be ordered by
            // key, hence the sort.
            var nums = new PdfArray(doc);
            foreach (var (startPage, style, prefix, start) in ranges.OrderBy(r => r.StartPage))
            {
                nums.Elements.Add(new PdfInteger(startPage));
                var lbl = new PdfDictionary(doc);
                // An empty style omits /S, so that range shows only its prefix; /St is omitted at
                // its default of 1.
                if (style.Length > 0) lbl.Elements["/S"] = new PdfName("/" + style);
                if (prefix.Length > 0) lbl.Elements["/P"] = PdfLow.Text(prefix);
                if (start != 1) lbl.Elements["/St"] = new PdfInteger(start);
                nums.Elements.Add(lbl);
            }
            var tree = new PdfDictionary(doc);
            // Assigning to the catalog replaces any existing page label tree.
            tree.Elements["/Nums"] = nums;
            ((PdfDictionary)doc.Internals.Catalog).Elements["/PageLabels"] = tree;
        });
}
