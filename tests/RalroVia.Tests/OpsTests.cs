/*
 * Checks page operations, stamped marks, imposition, document comparison and bookmark or contents
 * building against small generated documents. Most operations take PDF bytes and return new bytes.
 * Results are read back through TestPdf.Texts (one string per page), TestPdf.Find (word rectangles
 * with y from the bottom) or the page geometry Pdfium reports. So each check looks at the written
 * output. The three-page Abc document holds one word per page, so page order can be read straight
 * off the text list. Imposition tests work only on lists of page indexes, with -1 marking an empty
 * cell.
 */
using PdfSharp.Drawing;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class OpsTests
{
    /// <summary>
    /// Reads one page's geometry and disposes of the document before the caller uses the result.
    /// </summary>
    static PageGeometry Geometry(byte[] pdf, int page)
    {
        using var d = PdfiumDocument.Open(pdf);
        return d.Geometry[page];
    }

    /// <summary>
    /// Many tests reuse these bytes as input, so they rely on each operation returning new bytes
    /// rather than changing these.
    /// </summary>
    static readonly byte[] Abc = TestPdf.Make("alpha", "bravo", "charlie");

    [Fact]
    public void InsertPutsTheOtherPagesBeforeTheTargetOrAtTheEnd()
    {
        var other = TestPdf.Make("xray", "yankee");
        // at: 1 inserts before page index 1.
        Assert.Equal(["alpha", "xray", "yankee", "bravo", "charlie"], TestPdf.Texts(PageOps.Insert(Abc, other, at: 1)));
        // The third argument picks which pages of the other document go in, here only index 1
        // (yankee). With no position they are appended.
        Assert.Equal(["alpha", "bravo", "charlie", "yankee"], TestPdf.Texts(PageOps.Insert(Abc, other, [1])));
        // An out-of-range position prepends or appends.
        Assert.Equal("xray", TestPdf.Texts(PageOps.Insert(Abc, other, null, -5))[0]);
    }

    [Fact]
    public void InsertBlankAddsPagesOfTheGivenSize()
    {
        // Two blank 612 × 792 pages go in at index 1; blank pages read as empty strings.
        var b = PageOps.InsertBlank(Abc, 1, 2, 612, 792);
        Assert.Equal(["alpha", "", "", "bravo", "charlie"], TestPdf.Texts(b));
        Assert.Equal(612, Geometry(b, 2).Width, 1);
        Assert.Equal(792, Geometry(b, 2).Height, 1);
    }

    [Fact]
    public void DeleteRemovesPagesButNeverTheLast()
    {
        // Indexes are treated as a set: the repeated 0 and the out-of-range 9 are ignored, leaving
        // only bravo.
        Assert.Equal(["bravo"], TestPdf.Texts(PageOps.Delete(Abc, [2, 0, 0, 9])));
        // Removing every page throws instead of producing an empty document.
        Assert.Throws<InvalidOperationException>(() => PageOps.Delete(Abc, [0, 1, 2]));
    }

    [Fact]
    public void DeleteEmptyPagesFindsOnlyTheBlankOnes()
    {
        var b = PageOps.InsertBlank(Abc, 1, 1, 595, 842);
        using var d = PdfiumDocument.Open(b);
        // IsPageEmpty has to run on the Pdfium thread, so the whole scan sits inside one Invoke.
        var empty = PdfiumThread.Invoke(() => Enumerable.Range(0, d.PageCount).Where(p => d.IsPageEmpty(p)).ToList());
        Assert.Equal([1], empty);
        Assert.Equal(["alpha", "bravo", "charlie"], TestPdf.Texts(PageOps.Delete(b, empty)));
    }

    [Fact]
    public void ReorderingKeepsEveryPageWhereItBelongs()
    {
        // The moved page lands at the target index counted in the result, so alpha ends up last.
        Assert.Equal(["bravo", "charlie", "alpha"], TestPdf.Texts(PageOps.Move(Abc, [0], 2)));
        // Each duplicate follows right after its original.
        Assert.Equal(["alpha", "alpha", "bravo", "charlie", "charlie"], TestPdf.Texts(PageOps.Duplicate(Abc, [0, 2])));
        Assert.Equal(["charlie", "bravo", "alpha"], TestPdf.Texts(PageOps.Swap(Abc, 0, 2)));
        Assert.Equal(["charlie", "bravo", "alpha"], TestPdf.Texts(PageOps.Reverse(Abc)));
        // Reverse with a selection turns only those pages around and leaves the rest in place.
        Assert.Equal(["bravo", "alpha", "charlie"], TestPdf.Texts(PageOps.Reverse(Abc, [0, 1])));
        // Reorder builds a new sequence from indexes, so a repeat copies a page and a missing
        // index drops it.
        Assert.Equal(["charlie", "charlie", "alpha"], TestPdf.Texts(PageOps.Reorder(Abc, [2, 2, 0])));
    }

    [Fact]
    public void ReplaceAndExtractTakeTheChosenPages()
    {
        var other = TestPdf.Make("xray", "yankee");
        // Page 1 of the target is swapped for page 1 of the other document.
        Assert.Equal(["alpha", "yankee", "charlie"], TestPdf.Texts(PageOps.Replace(Abc, [1], other, [1])));
        // Extract keeps the order the indexes are given in.
        Assert.Equal(["charlie", "alpha"], TestPdf.Texts(PageOps.Extract(Abc, [2, 0])));
    }

    [Fact]
    public void RotateAddsToTheRotationAndWrapsNegativeTurns()
    {
        var b = PageOps.Rotate(Abc, [1], 90);
        // Rotation counts quarter turns, so 90° reads as 1.
        Assert.Equal(1, Geometry(b, 1).Rotation);
        Assert.Equal(0, Geometry(b, 0).Rotation);
        // Width follows the displayed page: a portrait A4 page turned once is 842 wide.
        Assert.Equal(842, Geometry(b, 1).Width, 0);
        // Turning the page at 90 by -180 gives -90, which wraps to 270, or 3 quarter turns.
        Assert.Equal(3, Geometry(PageOps.Rotate(b, [1], -180), 1).Rotation);
    }

    [Fact]
    public void SplitMakesOneDocumentPerGroup()
    {
        // An empty group makes no document, so three groups give two parts.
        var parts = PageOps.Split(Abc, [[0, 1], [], [2]]);
        Assert.Equal(2, parts.Count);
        Assert.Equal(["alpha", "bravo"], TestPdf.Texts(parts[0]));
        Assert.Equal(["charlie"], TestPdf.Texts(parts[1]));
    }

    [Fact]
    public void GroupsBySizeKeepEachPartUnderTheLimit()
    {
        long two = PageOps.Extract(Abc, [0, 1]).Length, three = PageOps.Extract(Abc, [0, 1, 2]).Length;
        // The two- and three-page extracts measure the sizes. A limit halfway between them fits
        // pages 0 and 1 but not all three, so page 2 opens a new group.
        Assert.Equal([[0, 1], [2]], PageOps.GroupsBySize(Abc, (two + three) / 2));
        // A limit below a single page still gives every page its own group.
        Assert.Equal(3, PageOps.GroupsBySize(Abc, 10).Count);
    }

    [Fact]
    public void GroupsByBookmarksSpanFromEachBookmarkToTheNext()
    {
        var b = PdfLow.Edit(TestPdf.Make("a", "b", "c", "d"), doc =>
        {
            doc.Outlines.Add("Two", doc.Pages[1]);
            doc.Outlines.Add("Four", doc.Pages[3]);
        });
        using var d = PdfiumDocument.Open(b);
        var groups = PageOps.GroupsByBookmarks(d);
        // Pages before the first bookmark form their own group titled Anfang. Each group runs up
        // to the page before the next bookmark.
        Assert.Equal(["Anfang", "Two", "Four"], groups.Select(g => g.Title));
        Assert.Equal([[0], [1, 2], [3]], groups.Select(g => g.Pages));
    }

    [Fact]
    public void CropSetsTheVisibleBoxAndNullRemovesIt()
    {
        var b = PageOps.Crop(Abc, [0], _ => new RectD(50, 600, 300, 200));
        var g = Geometry(b, 0);
        // Geometry reports the crop's edges: right = 50 + 300 and top = 600 + 200.
        Assert.Equal((50f, 600f, 350f, 800f), (g.Left, g.Bottom, g.Right, g.Top));
        // A selector that returns null takes the crop off again, giving back the full 842 pt
        // height.
        Assert.Equal(842, Geometry(PageOps.Crop(b, [0], _ => null), 0).Height, 0);
        // Margins follow the displayed page: on a page turned 90° the left margin trims the box's bottom.
        var turned = PageOps.CropMargins(PageOps.Rotate(Abc, [0], 90), [0], 100, 0, 0, 0);
        // BoxHeight is the unturned box height: 842 minus the 100 pt margin.
        Assert.Equal(742, Geometry(turned, 0).BoxHeight, 0);
    }

    [Fact]
    public void AutoCropFitsTheBoxAroundTheText()
    {
        var b = PageOps.AutoCrop(Abc, [0]);
        var g = Geometry(b, 0);
        var word = Assert.Single(TestPdf.Find(Abc, 0, "alpha"));
        // The box must hug the word within 10 pt on each side and be under 60 pt tall, while the
        // text itself stays on the page.
        Assert.InRange(g.Left, word.X - 10, word.X);
        Assert.InRange(g.Right, word.Right, word.Right + 10);
        Assert.True(g.Height < 60);
        Assert.Equal("alpha", TestPdf.Texts(b)[0]);
    }

    [Fact]
    public void ResizeScalesTheContentOntoTheNewPaper()
    {
        var b = PageOps.Resize(Abc, [0], 612, 792);
        Assert.Equal((612.0, 792.0), (Geometry(b, 0).Width, Geometry(b, 0).Height));
        // The content shrinks by 792 / 842 and is centred across the wider sheet.
        double k = 792 / 841.89, dx = (612 - 595.28 * k) / 2;
        var before = Assert.Single(TestPdf.Find(Abc, 0, "alpha"));
        var word = Assert.Single(TestPdf.Find(b, 0, "alpha"));
        // A4 is 595.28 × 841.89 pt, so k ≈ 0.9407 and the scaled width is ≈ 560.0. That leaves dx
        // ≈ 26.0 pt on each side of the 612 pt sheet. Y only scales, because the height fits
        // exactly.
        Assert.Equal(before.X * k + dx, word.X, 0.5);
        Assert.Equal(before.Y * k, word.Y, 0.5);
        // Page 1 was not selected and keeps its A4 height.
        Assert.Equal(842, Geometry(b, 1).Height, 0);
    }

    [Fact]
    public void AddMarginsGrowsThePage()
    {
        // The width grows by the first and third values (10 + 30) and the height by the second and
        // fourth (20 + 40).
        var b = PageOps.AddMargins(Abc, [0], 10, 20, 30, 40);
        var g = Geometry(b, 0);
        Assert.Equal(595 + 40, g.Width, 0);
        Assert.Equal(842 + 60, g.Height, 0);
    }

    [Fact]
    public void MarksCropAndMarginsFollowTheTurnedPageAsDisplayed()
    {
        var turned = PageOps.Rotate(Abc, [0], 90);
        // Maps a word's rect from page space onto the turned page as displayed.
        RectD Shown(byte[] pdf, string word) => Geometry(pdf, 0).ToDisplay(Assert.Single(TestPdf.Find(pdf, 0, word)));
        var x = Shown(turned, "alpha").X;
        // A 100 pt crop on the displayed left moves the word 100 pt left on screen; 50 pt of added
        // left margin moves it 50 pt right.
        Assert.Equal(x - 100, Shown(PageOps.CropMargins(turned, [0], 100, 0, 0, 0), "alpha").X, 1);
        Assert.Equal(x + 50, Shown(PageOps.AddMargins(turned, [0], 50, 0, 0, 0), "alpha").X, 1);
        // A header set top left shows top left, reading across the page.
        var head = Shown(PageMarks.AddHeaderFooter(turned, [0], new HeaderFooterOptions { HeaderLeft = "Kopf" }), "Kopf");
        Assert.True(head.X < 60 && head.Y < 40 && head.W > head.H);
    }

    [Fact]
    public void MergeJoinsTheFilesWithABookmarkEach()
    {
        // Only page 2 is taken from the first file. Each file's bookmark carries its file name
        // without the extension and points at that file's first page in the result.
        var b = PageOps.Merge([new("first.pdf", Abc, [2]), new("second.pdf", TestPdf.Make("xray"))], true);
        Assert.Equal(["charlie", "xray"], TestPdf.Texts(b));
        using var d = PdfiumDocument.Open(b);
        Assert.Equal([("first", 0), ("second", 1)], PdfiumThread.Invoke(() => d.Bookmarks()).Select(m => (m.Title, m.PageIndex)));
    }

    [Fact]
    public void WatermarkIsStampedWhereAskedAndRemovedAgain()
    {
        // {Seite} expands to the page number, so the stamp on the second page reads DRAFT 2. Angle
        // 0 keeps it horizontal for the text finder.
        var o = new WatermarkOptions { Text = "DRAFT {Seite}", Angle = 0, HAlign = HAlign.Left, VAlign = VAlign.Bottom, FontSize = 30 };
        var b = PageMarks.AddWatermark(Abc, [1], o);
        // Only page 1 was selected.
        Assert.Empty(TestPdf.Find(b, 0, "DRAFT"));
        var r = Assert.Single(TestPdf.Find(b, 1, "DRAFT 2"));
        // Bottom left, 20 pt in from the edges.
        Assert.InRange(r.X, 15, 40);
        Assert.InRange(r.Y, 15, 50);
        // RemoveAll returns the cleaned bytes and the number of marks taken off, and the page text
        // goes back to just bravo.
        var (clean, removed) = PageMarks.RemoveAll(b, MarkKind.Watermark);
        Assert.Equal(1, removed);
        Assert.Equal("bravo", TestPdf.Texts(clean)[1]);
        // Removing another kind leaves the watermark.
        Assert.Equal(0, PageMarks.RemoveAll(b, MarkKind.Bates).Removed);
    }

    [Fact]
    public async Task BackgroundLiesBehindTheText()
    {
        var b = PageMarks.AddBackground(Abc, [0], "#ff0000", null);
        using var d = PdfiumDocument.Open(b);
        var bmp = await PdfiumThread.Run(() => d.RenderPage(0, 595));
        // Pixel column 300, row 400 of the 1 px per point render lies clear of the text line near
        // the top, so only the background shows there.
        int i = (400 * bmp.Width + 300) * 4;
        Assert.Equal((0, 0, 255), (bmp.Pixels[i], bmp.Pixels[i + 1], bmp.Pixels[i + 2]));
        // The text still shows on top.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 72, 75, 300, 105) > 0.05);
        Assert.Equal(1, PageMarks.RemoveAll(b, MarkKind.Background).Removed);
    }

    [Fact]
    public void HeaderAndFooterExpandTheirMacrosInTheMargins()
    {
        var o = new HeaderFooterOptions { HeaderLeft = "Kopf", FooterCenter = "Seite {Seite} von {Seiten}", FooterRight = "", FontSize = 10, StartNumber = 5 };
        var b = PageMarks.AddHeaderFooter(Abc, [0, 2], o);
        // Only pages 0 and 2 are stamped, numbered 5 and 6: numbering runs over the selected pages
        // from StartNumber, and {Seiten} gives the last number, 6.
        Assert.Contains("Seite 5 von 6", TestPdf.Texts(b)[0]);
        Assert.Contains("Seite 6 von 6", TestPdf.Texts(b)[2]);
        // The unselected page keeps only its own text.
        Assert.Equal("bravo", TestPdf.Texts(b)[1]);
        // Find reports y from the bottom, so the header sits above 790 pt on the 842 pt page and
        // the footer below 50.
        Assert.True(Assert.Single(TestPdf.Find(b, 0, "Kopf")).Y > 790);
        Assert.True(TestPdf.Find(b, 0, "von").Single().Y < 50);
    }

    [Fact]
    public void BatesNumbersRunOnAcrossFiles()
    {
        var o = new HeaderFooterOptions { BatesStart = 41, BatesDigits = 5, BatesPrefix = "AB" };
        // BatesToken is taken from the options so the centre footer prints the Bates number. With
        // prefix AB, five digits and start 41, the pages read AB00041 to AB00043.
        o = o with { FooterRight = "", FooterCenter = o.BatesToken };
        var first = PageMarks.AddHeaderFooter(Abc, [0, 1, 2], o, bates: true);
        Assert.Equal(["AB00041", "AB00042", "AB00043"], Where3(first));
        // Bates stamps count as their own mark kind, separate from headers and footers.
        Assert.Equal(3, PageMarks.RemoveAll(first, MarkKind.Bates).Removed);
        Assert.Equal(0, PageMarks.RemoveAll(first, MarkKind.HeaderFooter).Removed);

        // Takes the last line of each page's text, where the footer lands.
        static List<string> Where3(byte[] pdf) => TestPdf.Texts(pdf).Select(t => t.Split('\n').Last().Trim()).ToList();
    }

    [Fact]
    public async Task PageLabelsAreWrittenAndDetected()
    {
        // Each range is (start page, style, prefix, first number), listed with the later range
        // first: lower-case roman from page 0, decimal from page 1.
        var b = PageMarks.SetPageLabels(Abc, [(1, "D", "", 1), (0, "r", "", 1)]);
        using var d = PdfiumDocument.Open(b);
        Assert.Equal(["i", "1", "2"], await PdfiumThread.Run(() => PageLabels.Detect(d)));
        using var plain = PdfiumDocument.Open(Abc);
        // A file without labels detects an empty string for every page.
        Assert.All(await PdfiumThread.Run(() => PageLabels.Detect(plain)), l => Assert.Equal("", l));
    }

    [Fact]
    public void SpaceAuditCountsImagesAndFonts()
    {
        var items = SpaceAudit.Run(TestPdf.Draw(g =>
        {
            // A noise image barely compresses, so its stream is large.
            g.DrawImage(XImage.FromStream(new MemoryStream(TestPdf.Noise(400, 300))), 0, 0, 400, 300);
            g.DrawString("text", new XFont("Arial", 12), XBrushes.Black, 50, 400);
        }));
        var images = Assert.Single(items, i => i.Kind == "images");
        Assert.True(images.Bytes > 1000);
        Assert.Contains(items, i => i.Kind == "fonts" && i.Objects >= 2);
        Assert.Contains(items, i => i.Kind == "content");
        // Items must come sorted by byte size, largest first.
        Assert.Equal(items.OrderByDescending(i => i.Bytes), items);
    }

    [Fact]
    public void NupFillsRowsOrColumnsOnTheSheetGrid()
    {
        var pages = Enumerable.Range(0, 5).ToList();
        var across = Imposition.Sheets(pages, SheetLayout.Nup, 4, false, 0, false, BookletSides.LeftToRight);
        Assert.Equal(2, across.Count);
        // Four per sheet in portrait gives a 2 × 2 grid; five pages need a second sheet, padded
        // with -1.
        Assert.Equal((2, 2), (across[0].Cols, across[0].Rows));
        Assert.Equal([0, 1, 2, 3], across[0].Cells);
        Assert.Equal([4, -1, -1, -1], across[1].Cells);
        var down = Imposition.Sheets(pages, SheetLayout.Nup, 6, false, 2, false, BookletSides.LeftToRight);
        // Portrait: 2 columns by 3 rows, filled column by column.
        var s = Assert.Single(down);
        Assert.Equal((2, 3), (s.Cols, s.Rows));
        // Cells are listed row by row, so 0–2 run down the first column and 3–4 down the second.
        Assert.Equal([0, 3, 1, 4, 2, -1], s.Cells);
        // Landscape: 3 columns by 2 rows.
        var wide = Imposition.Sheets(pages, SheetLayout.Nup, 6, true, 0, false, default)[0];
        Assert.Equal((3, 2), (wide.Cols, wide.Rows));
    }

    [Fact]
    public void NupPlacesThePagesInEachOfTheThreeOrders()
    {
        int[] Cells(int order) => Imposition.Sheets([0, 1, 2, 3], SheetLayout.Nup, 4, false, order, false, default)[0].Cells;
        // Order 0 fills rows left to right, order 1 fills rows right to left, and order 2 fills
        // columns top to bottom.
        Assert.Equal([[0, 1, 2, 3], [1, 0, 3, 2], [0, 2, 1, 3]], new[] { 0, 1, 2 }.Select(Cells));
    }

    [Fact]
    public void BookletFoldsThePagesIntoSheetOrder()
    {
        var pages = Enumerable.Range(10, 6).ToList(); // six pages pad to eight
        var sheets = Imposition.Sheets(pages, SheetLayout.Booklet, 2, true, 0, false, BookletSides.LeftToRight);
        // Blanks pad slots 6 and 7. Slot 7 pairs with 0, 1 with 6, 5 with 2 and 3 with 4, so the
        // blanks land beside the first two pages.
        Assert.Equal([[-1, 10], [11, -1], [15, 12], [13, 14]], sheets.Select(x => x.Cells));
        Assert.All(sheets, x => Assert.Equal((2, 1), (x.Cols, x.Rows)));
        var rtl = Imposition.Sheets(pages, SheetLayout.Booklet, 2, true, 0, false, BookletSides.RightToLeft);
        // Right to left mirrors each side.
        Assert.Equal([10, -1], rtl[0].Cells);
        var oneSided = Imposition.Sheets(pages, SheetLayout.Booklet, 2, true, 0, false, BookletSides.OneSided);
        // One-sided output gives all front sides first, then all backs.
        Assert.Equal([[-1, 10], [15, 12], [11, -1], [13, 14]], oneSided.Select(x => x.Cells));
    }

    [Fact]
    public void PerSheetPrintsOnePageASheetInReverseWhenAsked()
    {
        var sheets = Imposition.Sheets([3, 4, 5], SheetLayout.PerSheet, 2, false, 0, true, default);
        // PerSheet keeps one page per sheet even though 2 is passed, and the reverse flag flips
        // the sheet order.
        Assert.Equal([[5], [4], [3]], sheets.Select(x => x.Cells));
    }

    [Fact]
    public void CompareFindsTheChangedWordAndSummarisesIt()
    {
        var old = TestPdf.Make("Der Preis ist 100 Euro", "Seite zwei");
        // The new version also carries a stamp, which only the page comparison sees.
        var neu = PdfLow.Edit(TestPdf.Make("Der Preis ist 120 Euro", "Seite zwei"), doc =>
        {
            using var g = XGraphics.FromPdfPage(doc.Pages[0]);
            g.DrawRectangle(XBrushes.Blue, 300, 400, 100, 60);
        });
        var r = Compare.Run(old, neu);
        var c = Assert.Single(r.Changes);
        // Only the changed word is reported, as one replacement found on new page 0.
        Assert.Equal((ChangeKind.Replaced, "100", "120", 0), (c.Kind, c.OldText, c.NewText, c.NewPage));
        // The drawn rectangle holds no text, so only the page comparison flags page 0.
        Assert.Equal([0], r.VisuallyChangedPages);
        var marked = Compare.Annotate(neu, r, "alt.pdf", "neu.pdf", "Prüfer");
        var texts = TestPdf.Texts(marked);
        // Annotate appends a summary page to the two-page document, hence three texts, with the
        // change line and the count on it.
        Assert.Equal(3, texts.Count);
        Assert.Contains("~ 100 → 120", texts[2]);
        Assert.Contains("Textänderungen: 1", texts[2]);
        using var d = PdfiumDocument.Open(marked);
        var note = Assert.Single(PdfiumThread.Invoke(() => d.Annotations(0)));
        Assert.Equal(AnnotSubtype.Highlight, note.Subtype);
        // The highlight lies over the new word.
        var word = Assert.Single(TestPdf.Find(neu, 0, "120"));
        Assert.True(note.Rect.Intersects(word));
        // Without changes the summary says so and nothing is marked.
        var same = Compare.Run(old, old);
        Assert.Empty(same.Changes);
        var unmarked = Compare.Annotate(old, same, "alt.pdf", "alt.pdf", "Prüfer");
        Assert.Contains("Textänderungen: 0", TestPdf.Texts(unmarked)[2]);
        // With no changes, page 0 gets no annotation.
        Assert.Empty(TestPdf.Read(unmarked, d => d.Annotations(0)));
        // Words inserted across a page break are marked on their first page only where they stand.
        var longer = TestPdf.Make("Der Preis neu", "extra ist hoch");
        var across = Assert.Single(Compare.Run(TestPdf.Make("Der Preis", "ist hoch"), longer).Changes);
        // neu and extra sit on either side of a page break. They are reported as one insertion on
        // page 0, and its rects skip the unchanged word Der there.
        Assert.Equal((ChangeKind.Inserted, "neu extra", 0), (across.Kind, across.NewText, across.NewPage));
        Assert.DoesNotContain(across.NewRects, q => q.Intersects(Assert.Single(TestPdf.Find(longer, 0, "Der"))));
    }

    [Fact]
    public void TableOfContentsComesFirstAndPointsAtTheShiftedPages()
    {
        var roots = new List<BookmarkNode> { new() { Title = "Kapitel Bravo", PageIndex = 1 } };
        var b = Bookmarks.BuildToc(Abc, roots, "Inhalt");
        var texts = TestPdf.Texts(b);
        // One contents page is put in front.
        Assert.Equal(4, texts.Count);
        Assert.Contains("Inhalt", texts[0]);
        // The entry prints the page number after the contents page.
        Assert.Contains("Kapitel Bravo", texts[0]);
        // The printed number is 3: bravo moves to index 2, and printed numbers count from one.
        Assert.EndsWith("3", texts[0]);
        using var d = PdfiumDocument.Open(b);
        // A bookmark to the contents page comes first, and the chapter bookmark follows the shift
        // to index 2, as does the contents entry's link.
        Assert.Equal([("Inhalt", 0), ("Kapitel Bravo", 2)], PdfiumThread.Invoke(() => d.Bookmarks()).Select(m => (m.Title, m.PageIndex)));
        Assert.Equal(2, PdfiumThread.Invoke(() => d.Links(0)).Single().DestPage);
    }

    [Fact]
    public void AWebLinkBookmarkKeepsItsAddressThroughPaneEditsAndTheToc()
    {
        // The web bookmark has an address and no page.
        var pdf = Bookmarks.Write(Abc, [new() { Title = "Start", PageIndex = 0 }, new() { Title = "Web", Uri = "https://example.org/" }]);
        var roots = TestPdf.Read(pdf, d => d.Bookmarks());
        // Bookmarks read from the file are edited and written back, and the web entry must keep
        // its address.
        roots[0].Title = "Anfang";
        pdf = Bookmarks.Write(pdf, roots);
        // A bookmark without a page destination reads back with page index -1.
        Assert.Equal(("Web", -1, "https://example.org/"), TestPdf.Read(pdf, d => d.Bookmarks()).Select(m => (m.Title, m.PageIndex, m.Uri)).Last());
        var toc = TestPdf.Read(Bookmarks.BuildToc(pdf, roots, "Inhalt"), d => d.Bookmarks());
        Assert.Equal(("Web", -1, "https://example.org/"), toc.Select(m => (m.Title, m.PageIndex, m.Uri)).Last());
    }
}
