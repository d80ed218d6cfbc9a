/*
 * Builds, converts and rewrites PDF outline (bookmark) trees held as BookmarkNode lists. Trees
 * come from the existing text (large-font lines become headings), from highlight annotations, from
 * a fixed page step or from a tab-indented text format; Write turns any of them into the
 * document's outline. BuildToc draws table-of-contents pages with PdfSharp, inserts them in front,
 * adds link annotations and rewrites the outline with every target shifted by the TOC page count.
 * Pdfium reads go through PdfiumThread.Invoke, and PdfSharp edits go through PdfLow.Edit on byte
 * arrays.
 */
using System.Text;
using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

public static class Bookmarks
{
    /// <summary>Ersetzt das Outline durch genau den gegebenen Baum.</summary>
    public static byte[] Write(byte[] pdf, IReadOnlyList<BookmarkNode> roots) =>
        PdfLow.Edit(pdf, doc =>
        {
            // Clearing first leaves the outline holding only the given roots, in their order.
            doc.Outlines.Clear();
            foreach (var r in roots)
                Add(doc.Outlines, r, doc);
        });
    /// <summary>Jede n-te Seite als flache Liste „Seite k".</summary>
    public static List<BookmarkNode> EveryNth(int pageCount, int n, string template = "Seite {Seite}") =>
        [.. Enumerable.Range(0, pageCount).Where(i => i % Math.Max(1, n) == 0)
            .Select(i => new BookmarkNode
            {
                Title = Macros.Expand(template, new MacroContext { Page = i + 1, Pages = pageCount }),
                PageIndex = i,
            })];

    /// <summary>
    /// Baut einen Baum aus Zeilen, deren Schrift deutlich größer ist als der
    /// Zeilenwert des Textes. Die Größenklassen werden nach Höhe geordnet und so
    /// die Ebenen, in denen jede Überschrift unter der letzten der nächsthöheren angehängt.
    /// </summary>
    /// <remarks>
    /// Heuristik: eine Überschrift unterscheidet sich optisch von der
    /// Fließschrift, die Schrift ist größer, kurz, steht aber selbst für sich.
    /// Sie greift für sauberen Fließsatz, ein Dokument mit ausgezeichneter
    /// Struktur gibt sie her bes­ser.</remarks>
    public static List<BookmarkNode> FromHeadings(PdfiumDocument d, double factor = 1.18, int maxLevels = 3, int maxLength = 120)
    {
        // All Pdfium text access stays inside this one Invoke; the heading selection below works
        // only on the copied line tuples.
        var (lines, bodySize) = PdfiumThread.Invoke(() =>
        {
            var lines = new List<(int Page, double Top, double Size, string Text)>();
            var weight = new Dictionary<int, int>(); // 0,5-pt-Schritt → Zeichenzahl
            for (int p = 0; p < d.PageCount; p++)
                foreach (var (text, size, top) in Lines(d.GetText(p)))
                {
                    lines.Add((p, top, size, text));
                    // Sizes are bucketed in half-point steps: 10.3 pt gives round(20.6) = 21,
                    // which is read back below as 10.5 pt.
                    int key = (int)Math.Round(size * 2);
                    // Each bucket is weighted by its character count, not its line count, so many
                    // short large lines cannot outweigh the running text.
                    weight[key] = weight.GetValueOrDefault(key) + text.Length;
                }
            // Der Zeilenwert ist die Größe, mit der mit Abstand am meisten Schrift steht.
            double body = weight.Count == 0 ? 10 : weight.MaxBy(kv => kv.Value).Key / 2.0;
            // With no text at all the body size falls back to 10 pt.
            return (lines, body);
        });
        // A candidate must be at least factor times the body size (10 pt × 1.18 = 11.8 pt), 2 to
        // maxLength characters long after trimming, and contain at least two letters.
        var candidates = lines
            .Where(l => l.Size >= bodySize * factor && l.Text.Trim().Length >= 2 &&
                        l.Text.Trim().Length <= maxLength && l.Text.Count(char.IsLetter) >= 2)
            .ToList();

        // Die Ebenen ordnen, deren Schriftgröße größer ausfällt.
        var levels = candidates.Select(l => Math.Round(l.Size)).Distinct()
            .OrderByDescending(s => s).Take(maxLevels).ToList();

        var roots = new List<BookmarkNode>();
        var stack = new List<BookmarkNode>(new BookmarkNode[maxLevels]);
        foreach (var h in candidates)
        {
            // Sizes outside the maxLevels largest rounded classes get -1 and are dropped, so with
            // maxLevels 3 a fourth-largest heading size is ignored.
            int level = levels.IndexOf(Math.Round(h.Size));
            if (level < 0) continue;
            var node = new BookmarkNode { Title = h.Text.Trim(), PageIndex = h.Page, Y = h.Top + 2 };
            // Die nächstgrößere, davor stehende Ebene ist die Eltern-Ebene.
            BookmarkNode? parent = null;
            // The parent is the nearest shallower level that has a current node, so a level-2
            // heading directly after a level-0 heading becomes its child.
            for (int k = level - 1; k >= 0; k--) if (stack[k] != null) { parent = stack[k]; break; }
            if (parent == null) roots.Add(node); else parent.Children.Add(node);
            stack[level] = node;
            // Deeper slots are cleared so a later deeper heading cannot attach to a node from an
            // earlier section.
            for (int k = level + 1; k < maxLevels; k++) stack[k] = null!;
        }
        return roots;
    }

    /// <summary>Eine Zeile aus dem Zeichenstrom, mit über die Buchstaben gemittelter Größe.</summary>
    public static List<(string Text, double Size, double Top)> Lines(PageText t)
    {
        // Text, FontSizes and Boxes are indexed together, so all three must be at least as long as
        // Text.
        var result = new List<(string, double, double)>();
        var sb = new StringBuilder();
        var sizes = new List<float>();
        double top = double.MinValue;
        void Flush()
        {
            var s = sb.ToString().Trim();
            if (s.Length > 0 && sizes.Count > 0)
                result.Add((s, sizes.OrderBy(x => x).ToList()[sizes.Count / 2], top));
            // The reset also returns top to MinValue; a line with no non-empty box keeps that as
            // its top.
            sb.Clear(); sizes.Clear(); top = double.MinValue;
        }
        for (int i = 0; i < t.Text.Length; i++)
        {
            char c = t.Text[i];
            // Any CR or LF ends a line, and an empty line yields no entry because Flush skips
            // empty text.
            if (c == '\n' || c == '\r') { Flush(); continue; }
            sb.Append(c);
            // Spaces und Zellen ohne Glyph verzerren den Median der Zeile.
            if (!char.IsWhiteSpace(c) && t.FontSizes[i] > 0) sizes.Add(t.FontSizes[i]);
            // The line's top is the largest MaxY among its character boxes.
            if (!t.Boxes[i].IsEmpty) top = Math.Max(top, t.Boxes[i].MaxY);
        }
        Flush();
        return result;
    }

    /// <summary>Je Hervorhebung ein Lesezeichen, Titel aus dem Kommentar oder dem markierten Text.</summary>
    public static List<BookmarkNode> FromHighlights(PdfiumDocument d) =>
        PdfiumThread.Invoke(() =>
        {
            var list = new List<BookmarkNode>();
            for (int p = 0; p < d.PageCount; p++)
                foreach (var a in d.Annotations(p).Where(x => x.Subtype == AnnotSubtype.Highlight).OrderByDescending(x => x.Rect.MaxY))
                {
                    var title = a.Contents.Trim();
                    if (title.Length == 0)
                        title = string.Join(" ", a.Quads.Select(q => d.BoundedText(p, q).Trim()));
                    if (title.Length == 0) continue;
                    // Long titles are cut to 117 characters plus an ellipsis, 118 in total.
                    if (title.Length > 120) title = title[..117] + "…";
                    list.Add(new BookmarkNode { Title = title.Replace('\n', ' ').Replace('\r', ' '), PageIndex = p, Y = a.Rect.MaxY + 2 });
                }
            return list;
        });

    /// <summary>Schreibt den Baum als Einrückung mit TAB. Mit Seite als letztem Wert, `Ebene↦Titel\tSeite`.</summary>
    public static string ExportText(IReadOnlyList<BookmarkNode> roots, bool withPages = true)
    {
        var sb = new StringBuilder();
        void Walk(BookmarkNode n, int depth)
        {
            sb.Append(new string('\t', depth)).Append(n.Title);
            // Pages are written 1-based, and a negative PageIndex writes no page column; a child
            // at depth 1 on index 4 becomes a tab, the title, a tab, then 5.
            if (withPages && n.PageIndex >= 0) sb.Append('\t').Append(n.PageIndex + 1);
            sb.Append('\n');
            foreach (var c in n.Children) Walk(c, depth + 1);
        }
        foreach (var r in roots) Walk(r, 0);
        return sb.ToString();
    }

    /// <summary>Liest den Baum aus <see cref="ExportText"/>. Die letzte TAB ist die Seitenzahl, sofern eine Ganzzahl folgt.</summary>
    public static List<BookmarkNode> ImportText(string text, int pageCount)
    {
        var roots = new List<BookmarkNode>();
        var stack = new List<BookmarkNode>();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Trim().Length == 0) continue;
            int depth = 0;
            while (depth < raw.Length && raw[depth] == '\t') depth++;
            var line = raw[depth..];
            int page = 0;
            var parts = line.Split('\t');
            // The last tab-separated part counts as a page only when the line has more than one
            // part and that part parses as an integer; otherwise the whole line is the title and
            // the page stays 0.
            if (parts.Length > 1 && int.TryParse(parts[^1].Trim(), out int pg))
            {
                // The 1-based number is converted to an index and held within the document, so 0
                // maps to the first page and too large a number to the last.
                page = Math.Clamp(pg - 1, 0, pageCount - 1);
                line = string.Join("\t", parts[..^1]);
            }
            var node = new BookmarkNode { Title = line.Trim(), PageIndex = page };

            // Depth is limited to one level below the last line, so three tabs after a single root
            // line still yield a child of that root.
            depth = Math.Min(depth, stack.Count);
            if (depth == 0) roots.Add(node); else stack[depth - 1].Children.Add(node);
            // After trimming, stack[k] holds the latest node at depth k, which later deeper lines
            // attach to.
            if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
            stack.Add(node);
        }
        return roots;
    }

    /// <summary>
    /// Ein Inhaltsverzeichnis als neue Seiten an den Anfang <b>und</b> als Lesezeichen.
    /// Die Einträge springen auf die um die TOC-Seiten verschobenen Zielseiten, je ein
    /// Eintrag zeichnet ein <see cref="AnnotSubtype.Link"/> und verweist mit einer expliziten Seite
    /// Nummer.
    /// </summary>
    public static byte[] BuildToc(byte[] pdf, IReadOnlyList<BookmarkNode> roots, string title)
    {
        Fonts.EnsureResolver();
        var flat = new List<(BookmarkNode N, int Depth)>();
        // Pre-order flattening gives the TOC the same order as the outline, with depth used for
        // indentation.
        void Walk(BookmarkNode n, int d) { flat.Add((n, d)); foreach (var c in n.Children) Walk(c, d + 1); }
        foreach (var r in roots) Walk(r, 0);
        const int perPage = 36;
        // At least one TOC page is made even with no entries; 80 entries at 36 per page need 3
        // pages.
        int tocPages = Math.Max(1, (int)Math.Ceiling(flat.Count / (double)perPage));
        var links = new List<AnnotSpec>();
        byte[] tocDoc;
        using (var doc = new PdfDocument())
        {
            var f = new PdfSharp.Drawing.XFont("Arial", 11);
            var bold = new PdfSharp.Drawing.XFont("Arial", 11, PdfSharp.Drawing.XFontStyleEx.Bold);
            var big = new PdfSharp.Drawing.XFont("Arial", 20, PdfSharp.Drawing.XFontStyleEx.Bold);
            int i = 0;
            for (int p = 0; p < tocPages; p++)
            {
                var pg = doc.AddPage();
                // The page size in points is A4.
                pg.Width = PdfSharp.Drawing.XUnit.FromPoint(595.28);
                pg.Height = PdfSharp.Drawing.XUnit.FromPoint(841.89);
                using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(pg);
                double y = 72;
                // Only the first page carries the 20 pt title, which moves the rows down 40 pt; it
                // still gets the full 36 rows.
                if (p == 0) { g.DrawString(title, big, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(64, y)); y += 40; }
                for (int row = 0; row < perPage && i < flat.Count; row++, i++)
                {
                    var (node, depth) = flat[i];
                    var font = depth == 0 ? bold : f;
                    double x = 64 + depth * 16;
                    // The printed number is the 1-based number of the target page after the TOC
                    // pages have been inserted in front.
                    string label = node.Title, page = (node.PageIndex + 1 + tocPages).ToString();
                    double pw = g.MeasureString(page, f).Width;
                    // The right edge is x = 531; each pass drops two characters and adds one
                    // ellipsis, so the label shrinks by one character until it fits or has 4
                    // characters left.
                    while (label.Length > 4 && g.MeasureString(label, font).Width > 531 - x - pw - 30)
                        label = label[..^2] + "…";
                    double w = g.MeasureString(label, font).Width;
                    g.DrawString(label, font, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(x, y));
                    // Eine Leitlinie aus Punkten bis zur Seitenzahl.
                    var dots = new StringBuilder();
                    double dw = g.MeasureString(" .", f).Width;
                    // Leader dots are repeated " ." strings from 6 pt after the label up to 6 pt
                    // before the page number.
                    for (double dx = x + w + 6; dx < 531 - pw - 6; dx += dw) dots.Append(" .");
                    g.DrawString(dots.ToString(), f, PdfSharp.Drawing.XBrushes.Gray, new PdfSharp.Drawing.XPoint(x + w + 4, y));
                    g.DrawString(page, f, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(531 - pw, y));
                    double H = pg.Height.Point;
                    links.Add(new AnnotSpec
                    {
                        Subtype = AnnotSubtype.Link, Page = p, DestPage = node.PageIndex - 1 + tocPages + 1, // absichtlich Seite+TOC
                        Rect = RectD.FromPoints(x, H - y - 4, 531, H - y + 12), DestY = node.Y,
                    });
                    // Rows are 18 pt apart, matching the 36-row page capacity.
                    y += 18;
                }
            }
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            tocDoc = ms.ToArray();
        }
        // Alle bestehenden Seiten werden um das Inhaltsverzeichnis verschoben, daher auch die Ziele
        // der Lesezeichen.
        byte[] pdfNew = AnnotWriter.Add(PageOps.Insert(pdf, tocDoc, null, 0), links);
        // Shift builds shifted copies, so the caller's tree is left unchanged.
        var shifted = roots.Select(r => Shift(r, tocPages)).ToList();
        // An entry for the TOC itself is placed first and points to its first page.
        shifted.Insert(0, new BookmarkNode { Title = title, PageIndex = 0 });
        return Write(pdfNew, shifted);
    }

    static BookmarkNode Shift(BookmarkNode n, int by)
    {
        // Copies Title, PageIndex, Y, Open and Uri into a new node and shifts the page index of
        // the whole subtree recursively.
        var c = new BookmarkNode { Title = n.Title, PageIndex = n.PageIndex + by, Y = n.Y, Open = n.Open, Uri = n.Uri };
        foreach (var k in n.Children) c.Children.Add(Shift(k, by));
        return c;
    }
    static void Add(PdfOutlineCollection into, BookmarkNode n, PdfDocument doc)
    {
        // The page index is held within the document, so out-of-range indices point to the first
        // or last page.
        int page = Math.Clamp(n.PageIndex, 0, doc.PageCount - 1);
        // An empty title is written as "-".
        var o = into.Add(n.Title.Length > 0 ? n.Title : "-", doc.Pages[page], n.Open);
        // A web-link bookmark opens its URI instead of going to a page.
        if (n.Uri.Length > 0)
        {
            var act = new PdfDictionary(doc);
            act.Elements["/S"] = new PdfName("/URI");
            act.Elements["/URI"] = new PdfString(n.Uri);
            o.Elements["/A"] = act;
            o.DestinationPage = null!;
        }
        else if (n.Y is double y) { o.PageDestinationType = PdfSharp.Pdf.PdfPageDestinationType.Xyz; o.Top = y; }
        foreach (var c in n.Children) Add(o.Outlines, c, doc);
    }

    /// <summary>Stellt den Zoomfaktor jedes Ziels um. Modus <c>fitpage</c>, <c>fitwidth</c>, <c>actual</c>.</summary>
    public static (byte[] Pdf, int Changed) SetZoom(byte[] pdf, string mode)
    {
        int changed = 0;
        var bytes = PdfLow.Edit(pdf, doc =>
        {
            // When the catalog has no /Outlines entry, nothing is changed and the count stays 0.
            var outlines = PdfLow.Dict(((PdfSharp.Pdf.PdfDictionary)doc.Internals.Catalog).Elements["/Outlines"]);
            if (outlines == null) return;
            void Walk(PdfDictionary? item)
            {
                int guard = 0;
                // Siblings are followed through /Next, and the guard stops after 100000 items per
                // sibling chain, so a looping chain cannot run forever.
                for (; item != null && guard++ < 100000; item = PdfLow.Dict(item.Elements["/Next"]))
                {
                    var dest = PdfLow.Array(item.Elements["/Dest"]);
                    // A destination is read from /Dest or, failing that, from the /D entry of a
                    // GoTo action.
                    if (dest == null && PdfLow.Dict(item.Elements["/A"]) is { } a && PdfLow.Str(a, "/S") == "GoTo")
                        dest = PdfLow.Array(a.Elements["/D"]);
                    if (dest != null && dest.Elements.Count >= 1)
                    {
                        var page = dest.Elements[0];
                        double top = 0;
                        var tail = dest.Elements.Skip(1).Select(PdfLow.Resolve).ToList();
                        string type = tail.Count > 0 && tail[0] is PdfSharp.Pdf.PdfName n ? n.Value : "";
                        // The old top is read from the third element after the name in an XYZ
                        // destination or the first in FitH/FitBH; any other type keeps top at 0.
                        if (type == "/XYZ" && tail.Count >= 3 && tail[2] is PdfReal xt) top = xt.Value;
                        else if (type == "/XYZ" && tail.Count >= 3 && tail[2] is PdfInteger it) top = it.Value;
                        else if ((type == "/FitH" || type == "/FitBH") && tail.Count >= 2 && tail[1] is PdfReal ft) top = ft.Value;
                        else if ((type == "/FitH" || type == "/FitBH") && tail.Count >= 2 && tail[1] is PdfInteger fi) top = fi.Value;

                        // Only the page reference is kept; the array is rebuilt with the new fit
                        // type.
                        dest.Elements.Clear();
                        dest.Elements.Add(page);
                        switch (mode)
                        {
                            case "fitpage": dest.Elements.Add(new PdfName("/Fit")); break;
                            case "fitwidth": dest.Elements.Add(new PdfName("/FitH")); dest.Elements.Add(new PdfReal(top)); break;
                            // Actual size writes left 0, the old top and zoom 1.
                            case "actual": dest.Elements.Add(new PdfName("/XYZ")); dest.Elements.Add(new PdfInteger(0)); dest.Elements.Add(new PdfReal(top)); dest.Elements.Add(new PdfReal(1)); break;
                            // Any other mode string writes XYZ with null left and zoom and only
                            // the top set.
                            default: dest.Elements.Add(new PdfName("/XYZ")); dest.Elements.Add(PdfNull.Value); dest.Elements.Add(new PdfReal(top)); dest.Elements.Add(PdfNull.Value); break;
                        }
                        changed++;
                    }
                    // Children are walked through /First for each item, so nested bookmarks are
                    // rewritten too.
                    Walk(PdfLow.Dict(item.Elements["/First"]));
                }
            }
            Walk(PdfLow.Dict(outlines.Elements["/First"]));
        });
        return (bytes, changed);
    }

    /// <summary>Alle Lesezeichen in Dokumentreihenfolge, Eltern vor ihren Kindern.</summary>
    public static IEnumerable<BookmarkNode> Flatten(IEnumerable<BookmarkNode> roots)
    {
        foreach (var r in roots)
        {
            // Yields lazily in pre-order, each parent before its subtree.
            yield return r;
            foreach (var c in Flatten(r.Children)) yield return c;
        }
    }

    /// <summary>Sortiert Lesezeichen rekursiv nach Seite und Position.</summary>
    public static void Sort(List<BookmarkNode> nodes)
    {
        // Sorts by page ascending, then by Y descending by comparing negated values; a missing Y
        // counts as 0, so on one page Y 700 comes before Y 300, which comes before a node without
        // Y.
        nodes.Sort((a, b) => a.PageIndex != b.PageIndex ? a.PageIndex.CompareTo(b.PageIndex)
            : (-a.Y ?? 0).CompareTo(-b.Y ?? 0));
        // Each level is sorted on its own, so children stay under their parents.
        foreach (var n in nodes) Sort(n.Children);
    }
}
