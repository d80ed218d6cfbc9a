/*
 * Compares two PDFs by extracting every word with its on-page box, diffing the word sequences of
 * all pages as one stream, and, when visual is set, rendering each page pair at 300 DPI to flag
 * pages whose pixels differ. Run returns a CompareResult. Annotate takes that result together with
 * the new PDF, adds highlight or caret annotations where changes were found, and inserts a
 * generated A4 summary page. Diff uses a full LCS table or, for very large inputs, a windowed
 * greedy match. It then groups runs of non-equal operations into TextChange entries whose
 * rectangles come from Merge.
 */
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

/// <summary>Compare 2 PDFs: einfacher Text-Diff (Wort-Level LCS) + visueller Seitenvergleich, sichtbare Ergebnisse hell markiert.</summary>
public static class Compare
{
    /// <summary>
    /// Page is the zero-based page index; Rect is the union of the word's non-empty glyph boxes.
    /// </summary>
    private sealed record Word(string Text, int Page, RectD Rect);

    /// <summary>
    /// Indexes t.Boxes by character position within t.Text, so it relies on Boxes having one entry
    /// per character of Text.
    /// </summary>
    private static List<Word> Words(PdfiumDocument d, int page)
    {
        var t = d.GetText(page); var words = new List<Word>();
        foreach (Match m in Regex.Matches(t.Text, @"[\p{L}\p{N}][\p{L}\p{N}\-.,/€%@]*"))
        {
            // Glyphs with zero width, such as spaces or control characters, are left out so they
            // do not stretch the word's rectangle.
            var boxes = Enumerable.Range(m.Index, m.Length).Select(i => t.Boxes[i]).Where(b => b.W > 0).ToList();
            // With no usable glyph box the rect stays default; Merge skips words whose
            // Rect.IsEmpty.
            var rect = boxes.Count == 0 ? default : boxes.Aggregate((a, b) => a.Union(b));
            // Only the text is trimmed: for "3,5." the word compares as "3,5", while its rect
            // still covers the final period.
            words.Add(new Word(m.Value.TrimEnd('.', ','), page, rect));
        }
        return words;
    }

    public static CompareResult Run(byte[] oldPdf, byte[] newPdf, bool visual = true)
    {
        using var a = PdfiumDocument.Open(oldPdf); using var b = PdfiumDocument.Open(newPdf);
        return PdfiumThread.Invoke(() =>
        {
            int pa = a.PageCount, pb = b.PageCount;
            // Words are collected per page in page order and flattened below, so a word that moves
            // across a page break still counts as equal.
            var wa = Enumerable.Range(0, pa).Select(p => Words(a, p)).ToList();
            var wb = Enumerable.Range(0, pb).Select(p => Words(b, p)).ToList();
            var changes = new List<TextChange>();
            var seqA = wa.SelectMany(x => x).ToList(); var seqB = wb.SelectMany(x => x).ToList();
            foreach (var c in Diff(seqA, seqB)) changes.Add(c);
            var visualPages = new List<int>();
            if (visual)
            {
                // Only page indices present in both files are rendered; extra pages show up only
                // through the page counts.
                for (int p = 0; p < Math.Min(pa, pb); p++)
                {
                    var ia = a.RenderPageAtDpi(p, 300); var ib = b.RenderPageAtDpi(p, 300);
                    // Different render sizes mean the page geometry changed, so the page is
                    // flagged without comparing pixels.
                    if (ia.Width != ib.Width || ia.Height != ib.Height) { visualPages.Add(p); continue; }
                    int diff = 0;
                    // Pixels are 4 bytes each; only the first three channels are compared, and a
                    // pixel counts when their summed absolute difference exceeds 90.
                    for (int i = 0; i < ia.Pixels.Length; i += 4)
                        if (Math.Abs(ia.Pixels[i] - ib.Pixels[i]) + Math.Abs(ia.Pixels[i + 1] - ib.Pixels[i + 1]) + Math.Abs(ia.Pixels[i + 2] - ib.Pixels[i + 2]) > 90) diff++;
                    // For a 2480 x 3508 render, 8,699,840 / 2000 = 4349, so more than 4349
                    // differing pixels flag the page.
                    if (diff > ia.Width * ia.Height / 2000) visualPages.Add(p);
                }
            }
            return new CompareResult(changes, visualPages, pa, pb);
        });
    }

    // einfacher LCS-Diff auf Wortlisten
    private static IEnumerable<TextChange> Diff(List<Word> x, List<Word> y)
    {
        int n = x.Count, m = y.Count;
        // Speicherbedingter Fallback: bei sehr großen Dokumenten Greedy-Diff
        var ops = new List<(int type, int xi, int yi)>(); // 0=equal 1=removed 2=added
        // The LCS table holds (n+1)(m+1) ints; two texts of 7000 words each give 49 million cells
        // and take the greedy path.
        if ((long)n * m > 40_000_000)
        {
            int i = 0, j = 0;
            while (i < n || j < m)
            {
                if (i < n && j < m && x[i].Text == y[j].Text) { ops.Add((0, i++, j++)); continue; }
                // einfachste Heuristik: suche in kleinem Fenster
                int found = -1, fj = -1;
                // For each distance w from 1 to 199, a match ahead in y is tried before one ahead
                // in x, and the first hit ends the search.
                for (int w = 1; w < 200 && found < 0; w++)
                {
                    if (j + w < m && i < n && x[i].Text == y[j + w].Text) { found = i; fj = j + w; }
                    else if (i + w < n && j < m && x[i + w].Text == y[j].Text) { found = i + w; fj = j; }
                }
                // With no match in the window, the current words are emitted as one removal and
                // one addition, which the grouping below turns into a replacement.
                if (found < 0) { if (i < n) ops.Add((1, i++, j)); if (j < m) ops.Add((2, i, j++)); continue; }
                while (i < found) ops.Add((1, i++, j));
                while (j < fj) ops.Add((2, i, j++));
            }
        }
        else
        {
            // L[i, j] is the LCS length of the suffixes x[i..] and y[j..]; row n and column m stay
            // zero as the base case.
            var L = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    L[i, j] = x[i].Text == y[j].Text ? L[i + 1, j + 1] + 1 : Math.Max(L[i + 1, j], L[i, j + 1]);
            int p = 0, q = 0;
            while (p < n || q < m)
            {
                if (p < n && q < m && x[p].Text == y[q].Text) { ops.Add((0, p++, q++)); continue; }
                // On a tie the addition is taken first, so inside a mixed run the added words come
                // before the removed ones.
                if (q < m && (p == n || L[p, q + 1] >= L[p + 1, q])) ops.Add((2, p, q++));
                else ops.Add((1, p++, q));
            }
        }
        // Operations zu zusammenhängenden Änderungen gruppieren
        for (int k = 0; k < ops.Count; k++)
        {
            if (ops[k].type == 0) continue;
            var rem = new List<Word>(); var add = new List<Word>();
            // These positions mark where the run starts in each sequence and locate pure
            // insertions or deletions.
            int allX = ops[k].xi, allY = ops[k].yi;
            while (k < ops.Count && ops[k].type != 0)
            {
                if (ops[k].type == 1) rem.Add(x[ops[k].xi]); else add.Add(y[ops[k].yi]);
                k++;
            }
            var kind = rem.Count > 0 && add.Count > 0 ? ChangeKind.Replaced : rem.Count > 0 ? ChangeKind.Deleted : ChangeKind.Inserted;
            // Without added words this is the page of the new word that follows the deletion, else
            // the last page, else 0 when y is empty.
            int newPage = add.Count > 0 ? add[0].Page : (allY < y.Count ? y[allY].Page : (y.Count > 0 ? y[^1].Page : 0));
            int oldPage = rem.Count > 0 ? rem[0].Page : (allX < x.Count ? x[allX].Page : (x.Count > 0 ? x[^1].Page : 0));
            // Markier-Quads je Zeile zusammenfassen – zwei Rects, wenn die Zeilen nicht zusammenhängen
            var quads = add.Count > 0 ? Merge(add.Where(w => w.Page == newPage).ToList()) : allY < y.Count ? new List<RectD> { new RectD(y[allY].Rect.X - 2, y[allY].Rect.Y, 2, y[allY].Rect.H) } : new List<RectD>();
            yield return new TextChange(kind, oldPage, newPage, string.Join(" ", rem.Select(w => w.Text)), string.Join(" ", add.Select(w => w.Text)), quads, Merge(rem));
        }
    }

    private static List<RectD> Merge(List<Word> words)
    {
        // Wörter in der gleichen Zeile zusammenfassen, Zeilenumbrüche bleiben zwei Rechtecke
        var result = new List<RectD>();
        // Lines are bucketed by page and Y / 4 rounded: Y 100 and 101 share bucket 25, but 101 and
        // 103 split into 25 and 26.
        foreach (var line in words.Where(w => !w.Rect.IsEmpty).GroupBy(w => (w.Page, Math.Round(w.Rect.Y / 4))))
            result.Add(line.Select(w => w.Rect).Aggregate((a, b) => a.Union(b)));
        return result;
    }

    public static byte[] Annotate(byte[] newPdf, CompareResult r, string oldName, string newName, string author, CompareLabels? labels = null)
    {
        var labels_ = labels ?? new CompareLabels();
        var ann = new List<AnnotSpec>();
        foreach (var ch in r.Changes)
        {
            // Insertions and replacements are highlighted in green over the added words on the
            // change's new page.
            if (ch.Kind is ChangeKind.Inserted or ChangeKind.Replaced && ch.NewRects.Count > 0)
                ann.Add(new AnnotSpec
                {
                    Subtype = AnnotSubtype.Highlight, Page = ch.NewPage, Quads = ch.NewRects, Color = new Rgb(.55, .9, .55),
                    Author = author, Contents = ch.Kind == ChangeKind.Replaced ? $"{labels_.ReplacedNote}: „{ch.OldText}“ → „{ch.NewText}“" : $"{labels_.InsertedNote}: „{ch.NewText}“", Subject = ch.Kind == ChangeKind.Replaced ? labels_.ReplacedNote : labels_.InsertedNote,
                });
            else if (ch.Kind == ChangeKind.Deleted && ch.NewRects.Count > 0)
                ann.Add(new AnnotSpec { Subtype = AnnotSubtype.Caret, Page = ch.NewPage, Rect = new RectD(ch.NewRects[0].X - 4, ch.NewRects[0].Y, 8, Math.Max(8, ch.NewRects[0].H)), Color = Rgb.Red, Author = author, Contents = $"{labels_.DeletedNote}: „{ch.OldText}“", Subject = labels_.DeletedNote });
        }
        // Without annotations the new PDF bytes pass through unchanged.
        var withAnnots = ann.Count > 0 ? AnnotWriter.Add(newPdf, ann) : newPdf;
        // Änderungsübersicht als neue Seite am Ende
        Fonts.EnsureResolver();
        using var doc = new PdfDocument();
        var sum = doc.AddPage();
        // A4 portrait in points.
        sum.Width = XUnit.FromPoint(595.28); sum.Height = XUnit.FromPoint(841.89);
        using (var g = XGraphics.FromPdfPage(sum))
        {
            var f = new XFont("Arial", 16, XFontStyleEx.Bold);
            var f2 = new XFont("Arial", 9.5);
            var fb = new XFont("Arial", 9.5, XFontStyleEx.Bold);
            // y is the baseline measured from the top; each text line advances it by 14 points.
            double y = 60;
            g.DrawString(labels_.Title, f, XBrushes.Black, 50, y); y += 26;
            g.DrawString(labels_.Old + ": " + oldName + "   (" + r.OldPages + " " + labels_.Pages + ")", f2, XBrushes.Black, 50, y); y += 14;
            g.DrawString(labels_.New + ": " + newName + "   (" + r.NewPages + " " + labels_.Pages + ")", f2, XBrushes.Black, 50, y); y += 14;
            g.DrawString($"{labels_.Changes}: {r.Changes.Count}  ({labels_.Inserted} {r.Changes.Count(c => c.Kind == ChangeKind.Inserted)}, {labels_.Deleted} {r.Changes.Count(c => c.Kind == ChangeKind.Deleted)}, {labels_.Replaced} {r.Changes.Count(c => c.Kind == ChangeKind.Replaced)})", fb, XBrushes.Black, 50, y); y += 14;
            // Pages are printed one-based, at most 40 of them.
            if (r.VisuallyChangedPages.Count > 0) { g.DrawString($"{labels_.Visual}: " + string.Join(", ", r.VisuallyChangedPages.Take(40).Select(p => (p + 1).ToString())), f2, XBrushes.Black, 50, y); y += 14; }
            y += 10;
            // Lists at most 48 changes and stops early once y passes 800, near the bottom of the
            // 841.89-point page.
            foreach (var c in r.Changes.Take(48))
            {
                string t = c.Kind switch { ChangeKind.Inserted => "+ " + c.NewText, ChangeKind.Deleted => "− " + c.OldText, _ => "~ " + c.OldText + " → " + c.NewText };
                // Long entries are cut to 107 characters plus an ellipsis.
                if (t.Length > 110) t = t[..107] + "…";
                g.DrawString($"{labels_.Page} {c.NewPage + 1}", fb, XBrushes.Gray, 50, y);
                g.DrawString(t, f2, c.Kind == ChangeKind.Deleted ? XBrushes.DarkRed : c.Kind == ChangeKind.Inserted ? XBrushes.DarkGreen : XBrushes.DarkBlue, 90, y);
                y += 14;
                if (y > 800) break;
            }
            // The labels_.More format string receives the number of changes beyond the first 48,
            // and y is capped at 815 to stay on the page.
            if (r.Changes.Count > 48) g.DrawString(string.Format(labels_.More, r.Changes.Count - 48), f2, XBrushes.Gray, 50, Math.Min(y, 815));
        }
        byte[] sumPdf = PdfLow.Save(doc, true);
        return PageOps.Insert(withAnnots, sumPdf, null);
    }
}
