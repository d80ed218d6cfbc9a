using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

/// <summary>Page manipulation: insert, delete, extract, move, merge.</summary>
/// <remarks>Page-tree edits use PDFsharp; content detection and resizing use
/// PDFium.  Page identity during a reorder is made robust by tracking the page
/// object rather than its index.</remarks>
public static class PageOps
{
    private static PdfDocument Import(byte[] b) => PdfLow.Open(b, PdfDocumentOpenMode.Import);

    public static int Count(byte[] pdf)
    {
        using var d = Import(pdf);
        return d.PageCount;
    }

    /// <summary>Insert pages of another PDF (all by default) before page <paramref name="at"/>
    /// (at the end by default). PDFsharp clones the inserted pages, so the source can be disposed.</summary>
    public static byte[] Insert(byte[] pdf, byte[] other, IReadOnlyList<int>? otherPages = null, int at = int.MaxValue) =>
        PdfLow.Edit(pdf, doc =>
        {
            using var src = Import(other);
            IReadOnlyList<int> pages = otherPages
                ?? Enumerable.Range(0, src.PageCount).ToList();
            // Clamping lets an out-of-range position append or prepend; at is advanced so the
            // inserted pages keep their source order.
            at = Math.Clamp(at, 0, doc.PageCount);
            foreach (var i in pages) doc.InsertPage(at++, src.Pages[i]);
        });

    /// <summary>Insert blank pages of the given size.</summary>
    public static byte[] InsertBlank(byte[] pdf, int at, int count,
        double widthPt, double heightPt) =>
        PdfLow.Edit(pdf, doc =>
        {
            at = Math.Clamp(at, 0, doc.PageCount);
            for (var i = 0; i < count; i++)
            {
                var p = doc.InsertPage(at + i);
                p.Width = XUnit.FromPoint(widthPt);
                p.Height = XUnit.FromPoint(heightPt);
            }
        });

    public static byte[] Delete(byte[] pdf, IEnumerable<int> pages) =>
        PdfLow.Edit(pdf, doc =>
        {
            // Indexes are removed from highest to lowest so that each removal leaves the
            // still-pending, lower indexes unchanged; duplicates and out-of-range values are
            // dropped first.
            var remove = pages.Distinct().Where(p => p >= 0 && p < doc.PageCount)
                .OrderByDescending(p => p).ToList();
            // Rejects removing every page, leaving the input unchanged.
            if (remove.Count >= doc.PageCount)
                throw new InvalidOperationException("a document needs at least one page");
            foreach (var p in remove) doc.Pages.RemoveAt(p);
        });

    public static byte[] Extract(byte[] pdf, IEnumerable<int> pages)
    {
        using var src = Import(pdf);
        using var dst = new PdfDocument();
        foreach (var i in pages) dst.AddPage(src.Pages[i]);
        dst.Info.Title = src.Info.Title;
        return PdfLow.Save(dst);
    }

    /// <summary>Move a set of pages to an absolute target index.</summary>
    public static byte[] Move(byte[] pdf, IReadOnlyList<int> pages, int target)
    {
        var n = Count(pdf);
        var order = Enumerable.Range(0, n).ToList();
        // Selected pages keep their relative order; the target is an index into the list after
        // they have been taken out, clamped to its length.
        var sel = pages.Distinct().Where(p => p >= 0 && p < n).OrderBy(p => p).ToList();
        foreach (var p in sel) order.Remove(p);
        target = Math.Clamp(target, 0, order.Count);
        order.InsertRange(target, sel);
        return Reorder(pdf, order);
    }

    /// <summary>Reorder pages to the given logical order; pages may repeat.
    /// Used by Move, Duplicate, Swap and Reverse.</summary>
    public static byte[] Reorder(byte[] pdf, IReadOnlyList<int> order)
    {
        // The import-mode copy is the source for repeated pages, since pages are cloned from an
        // import document while the modify-mode document is the one rearranged.
        using var src = Import(pdf);
        // Edit a modifiable instance; repeated pages are cloned from the import.
        using var full = PdfLow.Open(pdf, PdfDocumentOpenMode.Modify);
        var seen = new HashSet<int>();
        var pages = new List<PdfPage?>();
        foreach (var p in order)
        {
            // The first occurrence of each index keeps the page object itself; later occurrences
            // are marked null so they are inserted as imported copies, since one page object
            // cannot sit twice in the page tree.
            if (seen.Add(p)) pages.Add(full.Pages[p]);
            else pages.Add(null);
        }
        // Remove unused pages, then insert missing ones in order at their final places.
        for (var i = full.PageCount - 1; i >= 0; i--)
            if (!order.Contains(i)) full.Pages.RemoveAt(i);
        // Placing pages front to back keeps every index below target final, so a page is only
        // moved forward into its slot and never disturbs earlier positions. Example: order [2,0,0]
        // moves page 2 to slot 0, leaves page 0 at slot 1 and inserts a copy at slot 2.
        for (var target = 0; target < order.Count; target++)
        {
            if (pages[target] is null)
                full.InsertPage(target, src.Pages[order[target]]);
            else
            {
                // Pages are found by reference because their indexes shift with every removal,
                // insertion and move.
                var at = IndexOf(full, pages[target]!);
                if (at != target) full.Pages.MovePage(at, target);
            }
        }
        return PdfLow.Save(full);
    }

    private static int IndexOf(PdfDocument d, PdfPage p)
    {
        for (var i = 0; i < d.PageCount; i++) if (ReferenceEquals(d.Pages[i], p)) return i;
        return -1;
    }

    /// <summary>Duplicate pages in place; the copy sits directly behind the original.</summary>
    public static byte[] Duplicate(byte[] pdf, IReadOnlyList<int> pages, int copies = 1)
    {
        var n = Count(pdf);
        var order = new List<int>();
        for (var i = 0; i < n; i++)
        {
            order.Add(i);
            // Every copy directly follows its original, so Reorder clones the later occurrences.
            if (pages.Contains(i)) for (var c = 0; c < copies; c++) order.Add(i);
        }
        return Reorder(pdf, order);
    }

    public static byte[] Swap(byte[] pdf, int a, int b)
    {
        var n = Count(pdf);
        var order = Enumerable.Range(0, n).ToList();
        (order[a], order[b]) = (order[b], order[a]);
        return Reorder(pdf, order);
    }

    public static byte[] Reverse(byte[] pdf, IReadOnlyList<int>? pages = null)
    {
        var n = Count(pdf);
        var order = Enumerable.Range(0, n).ToList();
        // Selected indexes are sorted and their order reversed in place, so unselected pages keep
        // their positions. Example: pages [1,3,4] of five give order [0,4,2,3,1].
        var sel = (pages ?? order).OrderBy(p => p).ToList();
        var rev = sel.AsEnumerable().Reverse().ToList();
        for (var i = 0; i < sel.Count; i++) order[sel[i]] = rev[i];
        return Reorder(pdf, order);
    }

    /// <summary>Replace pages with pages from another document, keeping their place.</summary>
    public static byte[] Replace(byte[] pdf, IReadOnlyList<int> pages, byte[] other,
        IReadOnlyList<int> otherPages) =>
        PdfLow.Edit(pdf, doc =>
        {
            using var src = Import(other);
            for (var i = 0; i < Math.Min(pages.Count, otherPages.Count); i++)
            {
                var at = pages[i];
                // The new page is inserted at the old position, which pushes the old page to at +
                // 1 where it is removed; pairs beyond the shorter of the two lists are ignored.
                doc.InsertPage(at, src.Pages[otherPages[i]]);
                doc.Pages.RemoveAt(at + 1);
            }
        });

    public static byte[] Rotate(byte[] pdf, IEnumerable<int> pages, int degrees) =>
        PdfLow.Edit(pdf, doc =>
        {
            foreach (var i in pages)
            {
                var p = doc.Pages[i];
                // Normalises to 0..359 even for negative input. Example: 90 + (-180) = -90, and
                // (-90 % 360 + 360) % 360 = 270.
                p.Rotate = ((p.Rotate + degrees) % 360 + 360) % 360;
            }
        });

    // ----- crop and resize --------------------------------------------------

    /// <summary>Set or remove the visible crop box of each page.
    /// <paramref name="boxFor"/> maps a page index to its crop box, or to null
    /// to remove it.</summary>
    public static byte[] Crop(byte[] pdf, IEnumerable<int> pages,
        Func<int, RectD?> boxFor) =>
        PdfLow.Edit(pdf, doc =>
        {
            foreach (var i in pages)
            {
                var p = doc.Pages[i];
                var box = boxFor(i);
                if (box is { } b)
                    p.CropBox = new PdfRectangle(
                        new XPoint(b.X, b.Y), new XPoint(b.Right, b.MaxY));
                else
                    p.Elements.Remove("/CropBox");
            }
        });

    /// <summary>Remove margins given in points against each page's media box.</summary>
    public static byte[] CropMargins(byte[] pdf, IEnumerable<int> pages,
        double left, double top, double right, double bottom)
    {
        using var d = PdfiumDocument.Open(pdf);
        var geo = d.Geometry.ToArray();
        return Crop(pdf, pages, p =>
        {
            var g = geo[p];
            // Margins are given in the rotated (displayed) page space, so map
            // them back into the unrotated box frame first.
            var (w, s, e, n) = g.Rotation switch
            {
                1 => (top, left, bottom, right),
                2 => (right, top, left, bottom),
                3 => (bottom, right, top, left),
                _ => (left, bottom, right, top),
            };
            var box = new RectD(g.Left + w, g.Bottom + s,
                g.BoxWidth - w - e, g.BoxHeight - s - n);
            // A crop smaller than 10 points on either side returns null, which removes any
            // existing crop box instead of setting an unusable one.
            return box.W > 10 && box.H > 10 ? box : null;
        });
    }

    /// <summary>Smallest crop box around all visible content on a page, in
    /// crop-box coordinates.  Rendered at 600 dpi and scanned for
    /// non-white pixels.</summary>
    public static RectD? ContentBounds(PdfiumDocument d, int page, double padPt = 6)
    {
        const double dpi = 600;
        var bmp = PdfiumThread.Invoke(() =>
            d.RenderPageAtDpi(page, dpi, RenderOptions.Annotations));
        var minX = int.MaxValue; var minY = int.MaxValue;
        var maxX = -1; var maxY = -1;
        for (var y = 0; y < bmp.Height; y++)
            for (var x = 0; x < bmp.Width; x++)
            {
                var i = (y * bmp.Width + x) * 4;
                // A pixel counts as content when any of its first three channels is below 245, so
                // near-white noise and anti-aliasing halos are ignored.
                if (bmp.Pixels[i] < 245 || bmp.Pixels[i + 1] < 245 || bmp.Pixels[i + 2] < 245)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        // maxX stays -1 only if no pixel qualified, which means a blank page and no crop box.
        if (maxX < 0) return null;
        // Pixels -> points, then into page coordinates for use as a crop box.
        var g = d.Geometry[page];
        // Points per pixel. Example: a 612 pt wide page at 600 dpi renders 5100 px wide, giving s
        // = 0.12.
        var s = g.Width / bmp.Width;
        var box = new RectD(
            Math.Max(0, minX * s - padPt),
            Math.Max(0, minY * s - padPt),
            Math.Min(g.Width, (maxX - minX + 1) * s + 2 * padPt),
            Math.Min(g.Height, (maxY - minY + 1) * s + 2 * padPt));
        return g.ToPage(box);
    }

    /// <summary>Crop every page to its detected content.  Like every other crop
    /// operation this only sets the CropBox; nothing is rasterised or rewritten.</summary>
    public static byte[] AutoCrop(byte[] pdf, IEnumerable<int> pages)
    {
        Dictionary<int, RectD?> boxes;
        using var d = PdfiumDocument.Open(pdf);
        boxes = pages.ToDictionary(p => p, p => ContentBounds(d, p));
        return Crop(pdf, boxes.Keys, p => boxes[p]);
    }

    /// <summary>Add white margins around pages; negative values trim instead.</summary>
    public static byte[] AddMargins(byte[] pdf, IEnumerable<int> pages,
        double left, double top, double right, double bottom) =>
        PdfLow.Edit(pdf, doc =>
        {
            foreach (var i in pages)
            {
                var p = doc.Pages[i];
                // Margins follow the displayed orientation, not the stored frame.
                var (l, b, r, t) = (p.Rotate / 90 & 3) switch
                {
                    1 => (top, left, bottom, right),
                    2 => (right, top, left, bottom),
                    3 => (bottom, right, top, left),
                    _ => (left, bottom, right, top),
                };
                var m = p.MediaBox;
                p.MediaBox = new PdfRectangle(
                    new XPoint(m.X1 - l, m.Y1 - b), new XPoint(m.X2 + r, m.Y2 + t));
                // An existing crop box is grown by the same amounts; otherwise it would keep
                // hiding the added margins.
                if (p.Elements.ContainsKey("/CropBox"))
                {
                    var c = p.CropBox;
                    p.CropBox = new PdfRectangle(
                        new XPoint(c.X1 - l, c.Y1 - b), new XPoint(c.X2 + r, c.Y2 + t));
                }
            }
        });

    /// <summary>Resize pages to the given paper size.  Page content is
    /// transformed with its vector rendering preserved: nothing is rasterised.</summary>
    public static byte[] Resize(byte[] pdf, IEnumerable<int> pages, double widthPt,
        double heightPt, bool scaleContent = true, bool keepOrientation = true)
    {
        var d = PdfiumDocument.Open(pdf);
        try
        {
            // All work on the PDFium document, including the save, runs on the PDFium thread.
            return PdfiumThread.Invoke(() =>
            {
                foreach (var i in pages)
                {
                    var p = d.Page(i);
                    var g = d.Geometry[i];
                    var w = widthPt; var h = heightPt;
                    // Swaps the target size when its landscape or portrait form differs from the
                    // page's displayed form.
                    if (keepOrientation &&
                        (g.Width > g.Height) != (w > h)) (w, h) = (h, w);
                    // For rotated pages the target paper has to be rotated back
                    // into page space before the transform is computed.
                    var tw = g.Rotation % 2 == 1 ? h : w;
                    var th = g.Rotation % 2 == 1 ? w : h;
                    var scale = scaleContent
                        ? Math.Min(tw / g.BoxWidth, th / g.BoxHeight) : 1;
                    // Centres the scaled box on the new paper and moves its lower-left corner to
                    // the origin. Example: a 612 by 792 box on a 595.28 by 841.89 sheet scales by
                    // 0.9727, giving tx = 0 and ty = 35.7.
                    var tx = (tw - g.BoxWidth * scale) / 2 - g.Left * scale;
                    var ty = (th - g.BoxHeight * scale) / 2 - g.Bottom * scale;
                    var m = new FsMatrix((float)scale, 0, 0, (float)scale,
                        (float)tx, (float)ty);
                    var clip = new FsRectF(0, (float)th, (float)tw, 0);
                    Native.FPDFPage_TransFormWithClip(p, ref m, ref clip);
                    // Annotations are moved with the same matrix so that they stay over the
                    // content they belong to.
                    Native.FPDFPage_TransformAnnots(p, scale, 0, 0, scale, tx, ty);
                    Native.FPDFPage_SetMediaBox(p, 0, 0, (float)tw, (float)th);
                    Native.FPDFPage_SetCropBox(p, 0, 0, (float)tw, (float)th);
                }
                // Save through PDFium so the transformed pages are written.
                return d.Save(removeSecurity: false);
            });
        }
        finally { d.Dispose(); }
    }

    /// <summary>One source document that contributes pages to a merge.</summary>
    /// <param name="Pages">null = all pages, in order.</param>
    public sealed record MergeItem(string Name, byte[] Bytes, IReadOnlyList<int>? Pages = null);

    /// <summary>Merge many PDFs into one.  <paramref name="bookmarkPerFile"/>
    /// adds an outline entry for each source that contributes pages.</summary>
    /// <remarks>PDFsharp imports a copy of each added page, so the sources may
    /// be closed freely.  The title is taken from the first source's name.</remarks>
    public static byte[] Merge(IReadOnlyList<MergeItem> items, bool bookmarkPerFile)
    {
        Fonts.EnsureResolver();
        using var target = new PdfDocument();
        foreach (var it in items)
        {
            using var src = Import(it.Bytes);
            var start = target.PageCount;
            var pages = it.Pages ?? Enumerable.Range(0, src.PageCount).ToList();
            foreach (var i in pages) target.AddPage(src.Pages[i]);
            // Sources that add no pages get no bookmark, so each entry always points at a real
            // first page.
            if (bookmarkPerFile && pages.Count > 0)
                target.Outlines.Add(Path.GetFileNameWithoutExtension(it.Name),
                    target.Pages[start], true);
        }
        if (items.Count > 0) target.Info.Title = Path.GetFileNameWithoutExtension(items[0].Name);
        return PdfLow.Save(target);
    }

    /// <summary>Split into one document per group of page indices.</summary>
    public static List<byte[]> Split(byte[] pdf, IReadOnlyList<IReadOnlyList<int>> groups) =>
        groups.Where(g => g.Count > 0).Select(g => Extract(pdf, g)).ToList();

    /// <summary>Group page indices so each group's extracted size stays under the limit.
    /// A single page larger than the limit still gets its own group.</summary>
    public static List<List<int>> GroupsBySize(byte[] pdf, long maxBytes)
    {
        var n = Count(pdf);
        var groups = new List<List<int>>();
        var current = new List<int>();
        for (var i = 0; i < n; i++)
        {
            current.Add(i);
            // Every addition re-extracts the whole group to measure its real size; a group of one
            // is never measured, so a single large page still forms its own group.
            if (current.Count > 1 && Extract(pdf, current).LongLength > maxBytes)
            {
                current.RemoveAt(current.Count - 1);
                groups.Add(current);
                // The page that pushed the size over the limit starts the next group.
                current = [i];
            }
        }
        if (current.Count > 0) groups.Add(current);
        return groups;
    }

    /// <summary>Top-level bookmark groups in document order, each with the page
    /// indexes it spans (from its first page to the page before the next group).</summary>
    public static List<(string Title, List<int> Pages)> GroupsByBookmarks(PdfiumDocument d)
    {
        var top = PdfiumThread.Invoke(() => d.Bookmarks())
            .Where(b => b.PageIndex >= 0).OrderBy(b => b.PageIndex).ToList();
        var result = new List<(string, List<int>)>();
        if (top.Count == 0) return result;
        // Pages before the first bookmark are collected in a leading group of their own.
        if (top[0].PageIndex > 0)
            result.Add(("Anfang", Enumerable.Range(0, top[0].PageIndex).ToList()));
        for (var i = 0; i < top.Count; i++)
        {
            var start = top[i].PageIndex;
            var end = i + 1 < top.Count ? top[i + 1].PageIndex - 1 : d.PageCount - 1;
            // Bookmarks that point to the same page produce an empty span, and that span is
            // skipped.
            if (end >= start)
                result.Add((top[i].Title, Enumerable.Range(start, end - start + 1).ToList()));
        }
        return result;
    }

    public static readonly (string Name, double W, double H)[] PaperSizes =
    [
        ("A3", 841.89, 1190.55), ("A4", 595.28, 841.89), ("A5", 419.53, 595.28),
        ("A6", 297.64, 419.53), ("B5", 498.9, 708.66), ("Letter", 612, 792),
        ("Legal", 612, 1008), ("Tabloid", 792, 1224), ("DIN lang", 311.81, 623.62),
    ];
}
