/*
 * Converts selected PDF pages into a DOCX byte array by rebuilding text flow from word positions.
 * Convert reads words with PdfPig and renders with Pdfium from the same bytes. Per page,
 * GroupLines and Lines turn words into rows ordered top to bottom, Paragraphs splits the rows into
 * blocks, and Join merges each block into one string, which becomes a heading-styled or explicitly
 * sized Word paragraph. Pages without words can become a rendered PNG instead. AddStyles defines
 * the Heading1 and Heading2 ids that those paragraphs reference, and the single section takes its
 * page size from the first exported page.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Drawing.Pictures;
using PdfPigDoc = UglyToad.PdfPig.PdfDocument;

namespace RalroVia.Core.Conversion;

/// <summary>PDF → DOCX. Text und Bilder kommen aus der PDF; die Layoutlogik
/// (Zeilen, Absätze, Überschriften) ist eigene.</summary>
public static class WordExport
{
    public static byte[] Convert(byte[] pdf, IReadOnlyList<int> pages, WordExportOptions o, IProgress<int>? progress = null)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body());
            AddStyles(main);
            var body = main.Document.Body!;
            using var pigDoc = PdfPigDoc.Open(pdf);
            using var d = PdfiumDocument.Open(pdf, password: null);
            var done = 0;
            // Defaults reach the section properties only when pages is empty; 595 × 20 gives 11900
            // twips.
            double pageW = 595, pageH = 842;
            foreach (var p in pages)
            {
                // PdfPig numbers pages from 1, while pages holds 0-based indices that Pdfium takes
                // unchanged.
                var pg = pigDoc.GetPage(p + 1);
                if (done == 0) { pageW = pg.Width; pageH = pg.Height; }
                var words = pg.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
                // A page-break paragraph goes before every exported page except the first.
                if (done > 0 && o.PageBreaks)
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));

                if (words.Count == 0)
                {
                    // A page without words counts as a scan; without the option it adds nothing
                    // but still counts toward progress.
                    if (o.ImagesForScans) AddPageImage(main, body, d, p, pageW);
                }
                else
                {
                    var lines = Lines(words);
                    var mainSize = lines.GroupBy(l => Math.Round(l.Size))
                        .OrderByDescending(g => g.Sum(l => l.Text.Length)).First().Key;
                    foreach (var para in Paragraphs(lines))
                    {
                        var size = para.Average(l => l.Size);
                        var bold = para.All(l => l.Bold);
                        var text = Join(para);
                        // Überschriften: genug größer als der Fließtext, kurz, höchstens drei Zeilen.
                        string? style = null;
                        if (o.DetectHeadings && para.Count <= 3 && text.Length < 160)
                        {
                            // With mainSize 11: Heading1 from 17.6, Heading2 from 13.75, or from
                            // 12.1 when every line is bold.
                            if (size >= mainSize * 1.6) style = "Heading1";
                            else if (size >= mainSize * 1.25 || (bold && size >= mainSize * 1.1)) style = "Heading2";
                        }
                        var pProps = new ParagraphProperties();
                        if (style != null) pProps.Append(new ParagraphStyleId { Val = style });
                        var run = new Run(new Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                        // Headings take size and bold from their style; other paragraphs carry
                        // them explicitly.
                        if (style == null)
                        {
                            // Word font sizes are half-points: 10.8 pt becomes 21.6, rounded to
                            // "22".
                            var rp = new RunProperties(new FontSize { Val = ((int)Math.Round(size * 2)).ToString() });
                            if (bold) rp.PrependChild(new Bold());
                            run.PrependChild(rp);
                        }
                        body.Append(new Paragraph(pProps, run));
                    }
                }
                done++;
                progress?.Report(done);
            }
            // Seitengröße pro Abschnitt – sonst ist alles Letter
            body.Append(new SectionProperties(
                new PageSize { Width = (uint)Math.Round(pageW * 20), Height = (uint)Math.Round(pageH * 20) },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U } // 2 cm in twips
            ));
            main.Document.Save();
        }
        // Read only after the inner using block has disposed the package, so the package content
        // is written to ms.
        return ms.ToArray();
    }

    // ---- Layout: Wörter → Zeilen → Absätze

    private sealed record Line(double Top, double Bottom, double Left, double Size, bool Bold, string Text);

    /// <summary>
    /// Builds one Line per row from GroupLines and returns them sorted by Top descending. PDF y
    /// grows upward, so this is top-to-bottom reading order.
    /// </summary>
    private static List<Line> Lines(List<UglyToad.PdfPig.Content.Word> words)
    {
        var lines = new List<Line>();
        foreach (var row in GroupLines(words))
        {
            var ws = row.OrderBy(w => w.BoundingBox.Left).ToList();
            var sb = new StringBuilder();
            for (var i = 0; i < ws.Count; i++)
            {
                if (i > 0)
                {
                    var gap = ws[i].BoundingBox.Left - ws[i - 1].BoundingBox.Right;
                    // Uses the next word's first letter size, or 10 if it has no letters; at 10 pt
                    // a gap above 25 becomes a tab.
                    var sp = ws[i].Letters.Count > 0 ? ws[i].Letters[0].PointSize : 10;
                    sb.Append(gap > sp * 2.5 ? '\t' : ' ');    // Tabellen bleiben als Tab lesbar
                }
                sb.Append(ws[i].Text);
            }
            var letters = ws.SelectMany(w => w.Letters).ToList();
            var size = letters.Count > 0 ? letters.Average(l => l.PointSize) : 10;
            // Bold needs a strict majority: with 5 letters, 5 / 2 is 2 in integer division, so 3
            // bold letters are required.
            var bold = letters.Count > 0 && letters.Count(l =>
                (l.FontName ?? "").Contains("Bold", StringComparison.OrdinalIgnoreCase) ||
                (l.FontDetails?.IsBold ?? false)) > letters.Count / 2;
            // Bounding-Box = Vereinigung der Wörter: die Vereinigung liegt an der
            // tiefsten Glyphe und gibt einen konsistenteren Nenner fuer die
            // Spacing-Entscheidung.
            lines.Add(new Line(
                ws.Max(w => w.BoundingBox.Top), ws.Min(w => w.BoundingBox.Bottom),
                ws.Min(w => w.BoundingBox.Left), size, bold, sb.ToString()));
        }
        return lines.OrderByDescending(l => l.Top).ToList();
    }

    /// <summary>Wörter werden zeilenweise nach Grundlinie gruppiert.</summary>
    private static IEnumerable<List<UglyToad.PdfPig.Content.Word>> GroupLines(List<UglyToad.PdfPig.Content.Word> words)
    {
        // Words are processed from the highest Bottom down. A row's baseline and height come from
        // its first word, and a word starts a new row when its Bottom differs from that baseline
        // by more than half the larger of the two heights. Example: baseline 700 with height 10,
        // next Bottom 694 with height 10, difference 6 > 5, so it starts a new row.
        var sorted = words.OrderByDescending(w => w.BoundingBox.Bottom).ToList();
        var cur = new List<UglyToad.PdfPig.Content.Word>();
        double baseline = double.NaN, height = 0;
        foreach (var w in sorted)
        {
            // Heights are floored at 1 so tiny or zero-height boxes still get a tolerance.
            var h = Math.Max(1, w.BoundingBox.Height);
            if (cur.Count > 0 && Math.Abs(w.BoundingBox.Bottom - baseline) > Math.Max(height, h) * 0.5)
            {
                yield return cur;
                cur = new List<UglyToad.PdfPig.Content.Word>();
            }
            if (cur.Count == 0) { baseline = w.BoundingBox.Bottom; height = h; }
            cur.Add(w);
        }
        if (cur.Count > 0) yield return cur;
    }

    /// <summary>Zeilen → Absätze. Neuer Absatz bei: deutlich größerem Zeilenabstand
    /// als üblich (>~0.9 Zeilenhöhe), Größen-/Stilwechsel, linken Einzug, kurze Zeile mit Punkt.</summary>
    private static IEnumerable<List<Line>> Paragraphs(List<Line> lines)
    {
        // Lines arrive top to bottom; each is compared with the last line of the current block.
        var cur = new List<Line>();
        foreach (var l in lines)
        {
            if (cur.Count > 0)
            {
                var prev = cur[^1];
                var gap = prev.Bottom - l.Top;           // >0 wenn ein Stück tiefer (PDF aufwärts)
                var sizeChange = Math.Abs(prev.Size - l.Size) > 1.2;
                // With sizes of 11, prev.Bottom 690 and l.Top 676 give a gap of 14 > 9.9, so a new
                // paragraph starts.
                var bigGap = gap > Math.Max(prev.Size, l.Size) * 0.9;
                // Indent is measured against the block's first line and is checked only once the
                // block has at least two lines, so a first-line indent stays in the paragraph.
                var indent = l.Left - cur[0].Left > prev.Size * 2 && cur.Count > 1;
                // A line under 45 characters ending in a period ends the block, even if the next
                // line continues it.
                var shortEnd = prev.Text.Length < 45 && prev.Text.TrimEnd().EndsWith('.');
                if (sizeChange || bigGap || indent || shortEnd || prev.Bold != l.Bold)
                {
                    yield return cur;
                    cur = new List<Line>();
                }
            }
            cur.Add(l);
        }
        if (cur.Count > 0) yield return cur;
    }

    /// <summary>Zeilenumbrüche im Absatz zusammenkleben; Trennstriche am Zeilenende
    /// nur auflösen wenn die nächste Zeile klein anfängt (sonst ist da ein echter
    /// Bindestrich wie "e-report" oder "2022-2023").</summary>
    private static string Join(List<Line> para)
    {
        var sb = new StringBuilder();
        foreach (var l in para)
        {
            // Lines are trimmed, so tabs at row edges are dropped while inner tabs remain.
            var t = l.Text.Trim();
            if (sb.Length > 0)
            {
                // The hyphen is removed only between a letter and a lowercase start: "2022-" +
                // "2023" keeps it, joined with a space.
                if (sb[^1] == '-' && t.Length > 0 && char.IsLower(t[0])
                    && sb.Length > 1 && char.IsLetter(sb[^2]))
                    sb.Length--;                          // "Ge-" + "schichte" → "Geschichte"
                else
                    sb.Append(' ');
            }
            sb.Append(t);
        }
        return sb.ToString();
    }

    // ---- Minimal-Styleset: Normal + Heading1 + Heading2

    private static void AddStyles(MainDocumentPart main)
    {
        var sp = main.AddNewPart<StyleDefinitionsPart>();
        var s = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri" },
                    new FontSize { Val = "22" },            // 11 pt
                    new Languages { Val = "de-DE" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "120", Line = "264", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle()) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });
        // Sizes are half-points: 32 is 16 pt and 26 is 13 pt. The outline levels 0 and 1 let Word
        // treat these paragraphs as headings.
        foreach (var (id, name, size) in new[] { ("Heading1", "heading 1", "32"), ("Heading2", "heading 2", "26") })
            s.Append(new Style(
                new StyleName { Val = name },
                new BasedOn { Val = "Normal" }, new NextParagraphStyle { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "120" },
                    new OutlineLevel { Val = id == "Heading1" ? 0 : 1 }),
                new StyleRunProperties(new Bold(), new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "1F3864" },
                    new FontSize { Val = size })) { Type = StyleValues.Paragraph, StyleId = id });
        sp.Styles = s;
    }

    private static void AddPageImage(MainDocumentPart main, Body body, PdfiumDocument d, int page, double pageW)
    {
        // Renders at 150 dpi including annotations; the call is routed through
        // PdfiumThread.Invoke.
        var r = PdfiumThread.Invoke(() => d.RenderPageAtDpi(page, 150, RenderOptions.Annotations));
        var png = ImageXObject.Png(r.Pixels, r.Width, r.Height);    // PNG-Encoder aus Core.Content
        var part = main.AddImagePart(ImagePartType.Png);
        using (var s = new MemoryStream(png)) part.FeedData(s);
        var rel = main.GetIdOfPart(part);
        // EMU per point is 914400 / 72 = 12700. The 113.4 pt are the two 1134-twip margins (56.7
        // pt each). For pageW 595: 481.6 × 12700 = 6,116,320 EMU. The width uses the first page's
        // pageW, not this page's.
        var cx = (long)((pageW - 113.4) / 72.0 * 914400);   // volle Breite abzgl. Rand
        // Height follows the bitmap's aspect ratio so the image is not stretched.
        var cy = (long)(cx * r.Height / (double)r.Width);
        // The drawing id and names come from the 1-based page number.
        var id = (uint)(page + 1);
        body.Append(new Paragraph(new Run(new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new DW.DocProperties { Id = id, Name = $"Seite {page + 1}" },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(new A.GraphicData(
                    new P.Picture(
                        new P.NonVisualPictureProperties(
                            new P.NonVisualDrawingProperties { Id = 0U, Name = $"Seite{page + 1}.png" },
                            new P.NonVisualPictureDrawingProperties()),
                        new P.BlipFill(new A.Blip { Embed = rel }, new A.Stretch(new A.FillRectangle())),
                        new P.ShapeProperties(
                            new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                            new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U }))));
    }
}
