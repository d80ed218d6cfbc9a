/*
 * Tests annotation editing on generated test PDFs. AnnotWriter adds, moves, resizes, restyles,
 * replies to, flags and deletes annotations, and each result is checked in up to three ways. It is
 * read back through PDFium with Annots, read back through AnnotWriter.Read with Spec, and rendered
 * and sampled at page points with Pixel. Other tests cover stamps, the XFDF round trip, links,
 * flattening, attachments, measurements, rotation and the comment summary. Edits take and return
 * PDF bytes, so a test chains them by reassigning pdf.
 */
using PdfSharp.Pdf.IO;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class AnnotationTests
{
    // The A4 test page is 842 pt high; its text runs from x = 72 about 80..100 pt from the top.
    static readonly RectD Word = new(72, 742, 150, 22);

    /// <summary>
    /// A yellow highlight over Word with contents and author; several tests add it first, so it
    /// sits at index 0.
    /// </summary>
    static AnnotSpec Highlight => new() { Subtype = AnnotSubtype.Highlight, Page = 0, Quads = [Word], Color = Rgb.Yellow, Contents = "gelb", Author = "Ann" };
    /// <summary>
    /// A red note 20 pt square, covering x 400 to 420 and y 600 to 620.
    /// </summary>
    static AnnotSpec Note => new() { Subtype = AnnotSubtype.Text, Page = 0, Rect = new RectD(400, 600, 20, 20), Color = Rgb.Red, Contents = "Notiz", Author = "Ben" };
    /// <summary>
    /// A red-bordered square filled blue (0, 0, 1) with a 2 pt border; the fill spans x 100 to 220
    /// and y 300 to 360.
    /// </summary>
    static AnnotSpec Box => new() { Subtype = AnnotSubtype.Square, Page = 0, Rect = new RectD(100, 300, 120, 60), Color = Rgb.Red, Interior = new Rgb(0, 0, 1), BorderWidth = 2 };

    /// <summary>
    /// Reads one page's annotations through PDFium, in the order PDFium lists them.
    /// </summary>
    static List<AnnotInfo> Annots(byte[] pdf, int page = 0) => TestPdf.Read(pdf, d => d.Annotations(page));

    /// <summary>
    /// Renders page 0, drawing annotations by default; RenderOptions.None leaves them out.
    /// </summary>
    static RenderedBitmap Render(byte[] pdf, RenderOptions options = RenderOptions.Annotations) => TestPdf.Render(pdf, 0, options);

    /// <summary>The spec AnnotWriter reads back from an annotation of the first page.</summary>
    static AnnotSpec Spec(byte[] pdf, int index)
    {
        // Opens the bytes in import mode and reads the annotation at the given index of page 0
        // back into an AnnotSpec.
        using var d = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        return AnnotWriter.Read(PdfLow.AnnotAt(d.Pages[0], index)!, 0, 0)!;
    }

    /// <summary>BGRA of the pixel at page point (x, y), y up, on a 595 px wide rendering of the A4 page.</summary>
    static (int B, int G, int R) Pixel(RenderedBitmap b, double x, double y)
    {
        // The bitmap's row 0 is the page top, so y is flipped, with one pixel per point. For
        // example, point (150, 762) is row 80, at byte offset (80 × width + 150) × 4. Truncating
        // to int picks the pixel that contains the point.
        int i = ((int)(842 - y) * b.Width + (int)x) * 4;
        // The channels are returned in the B, G, R order the bitmap stores them in.
        return (b.Pixels[i], b.Pixels[i + 1], b.Pixels[i + 2]);
    }

    [Fact]
    public void AddedHighlightAndNoteReadBackThroughPdfiumAndShow()
    {
        // Both specs are written in one call, and they come back in the order given.
        var pdf = AnnotWriter.Add(TestPdf.Make("Hello RalroVia"), [Highlight, Note]);
        var list = Annots(pdf);
        Assert.Equal(2, list.Count);
        var h = list[0];
        Assert.Equal(AnnotSubtype.Highlight, h.Subtype);
        // Colours come back as ARGB: opaque yellow is FFFFFF00 and red is FFFF0000.
        Assert.Equal(0xFFFFFF00u, h.Color);
        Assert.Equal("gelb", h.Contents);
        Assert.Equal("Ann", h.Author);
        // The rectangle is compared to one decimal place, while the single quad must come back
        // exactly equal to Word.
        Assert.Equal(Word.X, h.Rect.X, 1);
        Assert.Equal(Word.MaxY, h.Rect.MaxY, 1);
        Assert.Equal(Word, Assert.Single(h.Quads));
        var n = list[1];
        Assert.Equal(AnnotSubtype.Text, n.Subtype);
        Assert.Equal(new RectD(400, 600, 20, 20), n.Rect);
        Assert.Equal(0xFFFF0000u, n.Color);
        Assert.Equal("Notiz", n.Contents);

        // The highlight tints the white page yellow (blue gone, red and green kept), the note
        // paints red where the page was white; without annotations both stay white.
        var with = Render(pdf);
        // Point (150, 762) lies inside Word, which spans x 72 to 222 and y 742 to 764.
        var (b, g, r) = Pixel(with, 150, 762);
        Assert.True(b < 60 && g > 200 && r > 200, $"highlight pixel {r},{g},{b}");
        // Point (402, 611) lies inside the note's 400 to 420 by 600 to 620 box.
        var note = Pixel(with, 402, 611);
        Assert.True(note.R > 200 && note.G < 80 && note.B < 80, $"note pixel {note}");
        var without = Render(pdf, RenderOptions.None);
        // Without annotations, the same point stays pure white.
        Assert.Equal((255, 255, 255), Pixel(without, 150, 762));
    }

    [Fact]
    public void AddToReturnsTheIndexAndReadGivesTheSpecBack()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Note]);
        int index = -1;
        // AddTo works on the open document inside Edit and returns the new index; with the note at
        // 0, the box lands at 1.
        pdf = PdfLow.Edit(pdf, doc => index = AnnotWriter.AddTo(doc, Box with { Dash = [3, 2], Opacity = 0.5, Subject = "Kasten" }));
        Assert.Equal(1, index);
        var s = Spec(pdf, 1);
        Assert.Equal(AnnotSubtype.Square, s.Subtype);
        Assert.Equal(Box.Rect, s.Rect);
        Assert.Equal(new Rgb(0, 0, 1), s.Interior);
        Assert.Equal(Rgb.Red, s.Color);
        Assert.Equal(2, s.BorderWidth);
        // Dash pattern, opacity and subject survive the write and read back.
        Assert.Equal([3d, 2d], s.Dash);
        Assert.Equal(0.5, s.Opacity);
        Assert.Equal("Kasten", s.Subject);
    }

    [Fact]
    public void MoveShiftsGeometryAndTheAppearanceAlong()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Highlight, Box]);
        // Moves both annotations of page 0 by 10 right and 200 down, since y points up. The box
        // fill goes from 100..220 by 300..360 to 110..230 by 100..160.
        pdf = AnnotWriter.Move(pdf, [(0, 0), (0, 1)], 10, -200);
        var list = Annots(pdf);
        Assert.Equal(Word.Moved(10, -200), Assert.Single(list[0].Quads));
        Assert.Equal(Box.Rect.Moved(10, -200), list[1].Rect);
        // The blue fill is now drawn at the new place only.
        var bmp = Render(pdf);
        // Point (170, 130) is inside the moved fill, which reads pure blue, (B, G, R) = (255, 0,
        // 0).
        Assert.Equal((255, 0, 0), Pixel(bmp, 170, 130));
        // Point (120, 330) was inside the old fill and is white now.
        Assert.Equal((255, 255, 255), Pixel(bmp, 120, 330));
    }

    [Fact]
    public void ResizeGivesTheNewRectangleAndScalesTheGeometry()
    {
        var line = new AnnotSpec { Subtype = AnnotSubtype.Line, Page = 0, Start = new PointD(100, 100), End = new PointD(200, 150), EndEnding = LineEnding.OpenArrow };
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Box, line]);
        var to = new RectD(50, 50, 240, 30);
        pdf = AnnotWriter.Resize(pdf, 0, 0, to);
        // The line's rectangle is read back rather than assumed, and only its width is then
        // doubled from the left edge.
        var before = Annots(pdf)[1].Rect;
        pdf = AnnotWriter.Resize(pdf, 0, 1, new RectD(before.X, before.Y, before.W * 2, before.H));
        var list = Annots(pdf);
        Assert.Equal(to, list[0].Rect);
        // Both ends keep their place in the box as it doubles in width from its left edge.
        Assert.Equal(before.X + 2 * (100 - before.X), list[1].LineStart!.Value.X, 1);
        Assert.Equal(before.X + 2 * (200 - before.X), list[1].LineEnd!.Value.X, 1);
        Assert.Equal(150, list[1].LineEnd!.Value.Y, 1);
    }

    [Fact]
    public void SetContentsReplyAndStateMakeAThreadOnTheNote()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Highlight, Note]);
        // Only the note's text changes; it keeps index 1.
        pdf = AnnotWriter.SetContents(pdf, 0, 1, "geändert");
        // The reply is a new Text annotation appended at index 2, pointing back to the note with
        // InReplyTo 1.
        pdf = AnnotWriter.Reply(pdf, 0, 1, "Antwort", "Cem");
        // The state becomes a hidden annotation at index 3 in the Review state model, also
        // replying to index 1.
        pdf = AnnotWriter.SetState(pdf, 0, 1, "Accepted", "Cem");
        var list = Annots(pdf);
        Assert.Equal(4, list.Count);
        Assert.Equal("geändert", list[1].Contents);
        var reply = list[2];
        Assert.Equal((AnnotSubtype.Text, 1, "Antwort", "Cem", ""), (reply.Subtype, reply.InReplyTo, reply.Contents, reply.Author, reply.State ?? ""));
        Assert.False(reply.Hidden);
        var state = list[3];
        Assert.Equal((1, "Accepted", "Review"), (state.InReplyTo, state.State, state.StateModel));
        // Being hidden keeps the state entry from drawing, so the rendering below matches a page
        // without either reply.
        Assert.True(state.Hidden);
        // Neither reply paints anything over the note.
        Assert.Equal(Render(AnnotWriter.Add(TestPdf.Make("x"), [Highlight, Note])).Pixels, Render(pdf).Pixels);
    }

    [Fact]
    public void SetContentsRedrawsATextBox()
    {
        // A FreeText box draws its contents, so a text change has to regenerate its appearance.
        var box = new AnnotSpec { Subtype = AnnotSubtype.FreeText, Page = 0, Rect = new RectD(100, 400, 200, 40), Contents = "Box text", FontSize = 14 };
        var pdf = AnnotWriter.SetContents(AnnotWriter.Add(TestPdf.Make("x"), [box]), 0, 0, "New text");
        // Changing the contents gives the same pixels as adding the box with the new text in the
        // first place.
        Assert.Equal(Render(AnnotWriter.Add(TestPdf.Make("x"), [box with { Contents = "New text" }])).Pixels, Render(pdf).Pixels);
    }

    [Fact]
    public void SetFlagSetsAndClearsOnlyThatBit()
    {
        // 128 is the Locked bit of the annotation flags in the PDF specification.
        const int locked = 128;
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Highlight, Note]);
        int before = Annots(pdf)[1].Flags;
        // Sets the bit on the note only; clearing it afterwards restores the flags it had before.
        pdf = AnnotWriter.SetFlag(pdf, [(0, 1)], locked, true);
        Assert.Equal(before | locked, Annots(pdf)[1].Flags);
        // The highlight at index 0 keeps its bit clear.
        Assert.Equal(0, Annots(pdf)[0].Flags & locked);
        pdf = AnnotWriter.SetFlag(pdf, [(0, 1)], locked, false);
        Assert.Equal(before, Annots(pdf)[1].Flags);
    }

    [Fact]
    public void DeleteRemovesTheItemsAndTheirReplies()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Highlight, Note, Box]);
        pdf = AnnotWriter.Reply(pdf, 0, 1, "Antwort", "Cem");
        // Deleting the note also drops its reply at index 3, and deleting the box leaves only the
        // highlight.
        pdf = AnnotWriter.Delete(pdf, [(0, 1), (0, 2)]);
        var left = Assert.Single(Annots(pdf));
        Assert.Equal(AnnotSubtype.Highlight, left.Subtype);
    }

    [Fact]
    public void UpdateRestylesAndRedraws()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Note, Box]);
        // Update passes the current spec to the function, writes back the changed spec and redraws
        // its appearance.
        pdf = AnnotWriter.Update(pdf, [(0, 1)], s => s with { Interior = new Rgb(0, 1, 0), Contents = "grün" });
        var a = Annots(pdf)[1];
        // The interior comes back as opaque ARGB green, while the rectangle is kept.
        Assert.Equal((0xFF00FF00u, "grün", Box.Rect), (a.InteriorColor, a.Contents, a.Rect));
        // Point (160, 330) is inside the box; its fill now reads green.
        var (b, g, r) = Pixel(Render(pdf), 160, 330);
        Assert.True(g > 200 && r < 60 && b < 60, $"fill {r},{g},{b}");
    }

    [Fact]
    public void ErasedInkKeepsOnlyTheStrokesLeft()
    {
        // Two black strokes 4 pt wide: one at y 50 from x 50 to 150, and one at y 300 from x 300
        // to 400.
        var ink = new AnnotSpec { Subtype = AnnotSubtype.Ink, Page = 0, Ink = [[new(50, 50), new(150, 50)], [new(300, 300), new(400, 300)]], Color = Rgb.Black, BorderWidth = 4 };
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [ink]);
        // The eraser hits the strokes as PDFium reads them back.
        Assert.Equal([new PointD(50, 50), new PointD(150, 50)], Assert.Single(Annots(pdf)).Ink[0]);
        // As the eraser host writes a partly erased ink: the strokes left replace the old ones.
        pdf = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Ink = [s.Ink[1]] });
        Assert.Single(Assert.Single(Annots(pdf)).Ink);
        Assert.Equal([new PointD(300, 300), new PointD(400, 300)], Assert.Single(Spec(pdf, 0).Ink));
        // The appearance is redrawn: the erased stroke is gone, the other still shows.
        var bmp = Render(pdf);
        // Point (100, 50) lay on the removed stroke and is white; point (350, 300) on the kept
        // black stroke stays dark.
        Assert.Equal((255, 255, 255), Pixel(bmp, 100, 50));
        Assert.True(Pixel(bmp, 350, 300).R < 60);
    }

    [Fact]
    public void StampSpecExpandsItsMacrosAndIsDrawn()
    {
        // Picks the first built-in stamp whose subtext holds the {Benutzer} macro.
        var def = Stamps.BuiltIn.First(d => d.SubText.Contains("{Benutzer}"));
        var spec = Stamps.Spec(def, new MacroContext { User = "Ann", Now = new DateTime(2026, 12, 13) }, 0, "Ann", null);
        Assert.Equal(def.Text, spec.StampText);
        // The macro expands to the date as dd.MM.yyyy, a middle dot and the user name.
        Assert.Equal("13.12.2026 · Ann", spec.StampSubText);
        // Spec leaves the rectangle at the origin; placing it is up to the caller.
        Assert.Equal((0d, 0d), (spec.Rect.X, spec.Rect.Y));
        // Placed as the stamp tool does, it reads back and paints in its colour.
        var placed = spec with { Rect = spec.Rect with { X = 100, Y = 300 } };
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [placed]);
        Assert.Equal("13.12.2026 · Ann", Spec(pdf, 0).StampSubText);
        Assert.Equal(AnnotSubtype.Stamp, Assert.Single(Annots(pdf)).Subtype);
        var bmp = Render(pdf);
        var c = Rgb.FromHex(def.Color);
        int hits = 0;
        // Counts pixels in the stamp's rectangle that lie within 40 of its colour in every
        // channel; more than 100 shows it was painted.
        for (int y = 300; y < 300 + spec.Rect.H; y++)
            for (int x = 100; x < 100 + spec.Rect.W; x++)
                if (Pixel(bmp, x, y) is var p && Math.Abs(p.R - c.R * 255) < 40 && Math.Abs(p.G - c.G * 255) < 40 && Math.Abs(p.B - c.B * 255) < 40) hits++;
        Assert.True(hits > 100, $"{hits} stamp pixels");
    }

    [Fact]
    public void XfdfExportThenImportIntoABlankCopyGivesTheSameComments()
    {
        var line = new AnnotSpec { Subtype = AnnotSubtype.Line, Page = 1, Start = new PointD(100, 100), End = new PointD(300, 120), EndEnding = LineEnding.ClosedArrow, Color = new Rgb(0, 0, 1), Contents = "Pfeil" };
        var ink = new AnnotSpec { Subtype = AnnotSubtype.Ink, Page = 1, Ink = [[new(50, 50), new(60, 70), new(80, 40)]], BorderWidth = 2 };
        var text = new AnnotSpec { Subtype = AnnotSubtype.FreeText, Page = 0, Rect = new RectD(300, 400, 150, 40), Contents = "Textfeld", FontSize = 10 };
        // Annotations on both pages: line and ink on page 1, the other four on page 0.
        var pdf = AnnotWriter.Add(TestPdf.Make("one", "two"), [Highlight, Note, Box, text, line, ink]);
        var xml = Xfdf.Export(pdf, "a.pdf");
        var copy = Xfdf.Import(TestPdf.Make("one", "two"), xml);
        // The comparison key is the subtype, the rounded rectangle, the colours, contents, author
        // and border width; appearance streams are not compared.
        static object Key(AnnotInfo a) => (a.Subtype, Math.Round(a.Rect.X), Math.Round(a.Rect.Y), Math.Round(a.Rect.W), Math.Round(a.Rect.H), a.Color, a.InteriorColor, a.Contents, a.Author, a.BorderWidth);
        for (int p = 0; p < 2; p++)
            Assert.Equal(Annots(pdf, p).Select(Key), Annots(copy, p).Select(Key));
        // Page 0 of the copy holds the highlight, the note, the box and the text box.
        Assert.Equal(4, Annots(copy, 0).Count);
    }

    [Fact]
    public void LinksGoToTheirPageAndWebLinksComeAndGo()
    {
        // An empty URI with destPage 1 and destY 500 makes a link to a place in the document
        // rather than a web link.
        var pdf = Links.Add(TestPdf.Make("Inhalt", "Ziel"), 0, new RectD(72, 700, 100, 20), "", destPage: 1, destY: 500);
        using (var d = PdfiumDocument.Open(pdf))
        {
            var link = Assert.Single(PdfiumThread.Invoke(() => d.Links(0)));
            Assert.Equal((1, 500d), (link.DestPage, link.DestY));
            Assert.Equal(new RectD(72, 700, 100, 20), link.Rect);
        }

        // Turns the www text on the page into a link; added counts the links made.
        var (withUrls, added) = Links.LinkUrls(TestPdf.Make("see www.example.com now"));
        Assert.Equal(1, added);
        using (var d = PdfiumDocument.Open(withUrls))
            Assert.Matches("^https?://www.example.com$", Assert.Single(PdfiumThread.Invoke(() => d.Links(0))).Uri);
        // A second pass finds the link already there.
        Assert.Equal(0, Links.LinkUrls(withUrls).added);
        // Returns the new bytes and the number removed; with the only link gone, the page has no
        // annotations left.
        var (without, removed) = Links.RemoveWebLinks(withUrls);
        Assert.Equal(1, removed);
        Assert.Empty(Annots(without));
    }

    [Fact]
    public void FlatteningLeavesNoAnnotationButTheSamePixels()
    {
        // The half-opaque box checks that transparency carries over into the flattened content.
        var pdf = AnnotWriter.Add(TestPdf.Make("Hello RalroVia"), [Highlight, Note, Box with { Opacity = 0.5 }]);
        var flat = Flattening.FlattenAll(pdf);
        Assert.Empty(Annots(flat));
        var before = Render(pdf).Pixels;
        var after = Render(flat, RenderOptions.None).Pixels;
        int off = 0;
        // Counts colour channels that differ by more than 24; fewer than one channel in 2000 may
        // differ.
        for (int i = 0; i < before.Length; i++) if (Math.Abs(before[i] - after[i]) > 24) off++;
        Assert.True(off < before.Length / 2000, $"{off} channels differ");
        // The flattened page has to differ from the bare page, showing that the annotations became
        // page content.
        Assert.NotEqual(Render(TestPdf.Make("Hello RalroVia")).Pixels, after);
    }

    [Fact]
    public void AttachmentsAddListReadAndRemove()
    {
        // b.txt is added first with a description and MIME type, then a.txt without them.
        var pdf = Attachments.Add(TestPdf.Make("x"), "b.txt", "zwei"u8.ToArray(), "zweite", "text/plain");
        pdf = Attachments.Add(pdf, "a.txt", "eins"u8.ToArray());
        var list = Attachments.List(pdf);
        // a.txt is listed before b.txt, although b.txt was added first.
        Assert.Equal(["a.txt", "b.txt"], list.Select(i => i.Name));
        // Size is the byte length of the data: "zwei" is 4 bytes.
        Assert.Equal(("zweite", 4L), (list[1].Description, list[1].Size));
        Assert.Equal("eins"u8.ToArray(), Attachments.Data(pdf, "a.txt"));
        using (var d = PdfiumDocument.Open(pdf))
            Assert.Equal(2, PdfiumThread.Invoke(() => d.Attachments()).Count);
        pdf = Attachments.Remove(pdf, "a.txt");
        Assert.Equal("b.txt", Assert.Single(Attachments.List(pdf)).Name);
    }

    [Fact]
    public void FileAttachmentCommentCarriesItsFile()
    {
        var spec = new AnnotSpec { Subtype = AnnotSubtype.FileAttachment, Page = 0, Rect = new RectD(300, 300, 16, 20), FileData = "Inhalt"u8.ToArray(), FileName = "notiz.txt", Icon = "PushPin" };
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [spec]);
        // Reads the embedded file back from annotation 0 of page 0.
        var (name, data) = Attachments.FromAnnotation(pdf, 0, 0);
        Assert.Equal("notiz.txt", name);
        Assert.Equal("Inhalt"u8.ToArray(), data);
    }

    [Fact]
    public void MeasurementKeepsItsScaleAndLabel()
    {
        var scale = new MeasureScale(1, "mm", 100, "mm", 1);
        // Three vertices: 100 to the right, then 100 up. The label text is given as both
        // MeasureLabel and Contents.
        var spec = new AnnotSpec { Subtype = AnnotSubtype.PolyLine, Page = 0, Vertices = [new(100, 100), new(200, 100), new(200, 200)], Intent = "PolyLineDimension", MeasureLabel = "7.055,6 mm", Contents = "7.055,6 mm", Scale = scale, FontSize = 10 };
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [spec]);
        var a = Assert.Single(Annots(pdf));
        // The measurement CSV takes the value from the comment's text.
        Assert.Equal((AnnotSubtype.PolyLine, "PolyLineDimension", 3, spec.MeasureLabel), (a.Subtype, a.Intent, a.Vertices.Count, a.Contents));
        var back = Spec(pdf, 0);
        // The scale comes back equal as a whole record.
        Assert.Equal(scale, back.Scale);
        Assert.Equal(spec.MeasureLabel, back.MeasureLabel);
        // The label sits after the last vertex, inside the annotation's rectangle.
        Assert.True(a.Rect.Right > 200 + WinAnsi.Measure(spec.MeasureLabel, 10));
    }

    [Fact]
    public void RotatingAStampTurnsItsBoxInPlace()
    {
        // Uses the first built-in stamp, placed at (200, 300) with its own size.
        var stamp = Stamps.Spec(Stamps.BuiltIn[0], new MacroContext { User = "Ann" }, 0, "Ann", null);
        var r = new RectD(200, 300, stamp.Rect.W, stamp.Rect.H);
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [stamp with { Rect = r }]);
        // A 90° turn swaps width and height and keeps the centre. For example, a 100 × 40 box at
        // (200, 300) becomes 40 × 100 around the same centre (250, 320).
        pdf = AnnotTransform.Rotate(pdf, [(0, 0)], 90);
        var a = Assert.Single(Annots(pdf));
        Assert.Equal(r.H, a.Rect.W, 1);
        Assert.Equal(r.W, a.Rect.H, 1);
        Assert.Equal(r.X + r.W / 2, a.Rect.X + a.Rect.W / 2, 1);
        Assert.Equal(r.Y + r.H / 2, a.Rect.Y + a.Rect.H / 2, 1);
    }

    [Fact]
    public void ImageStampShowsItsPictureAndKeepsItThroughRestyleAndResize()
    {
        // A 4 × 2 pixel picture, pure blue.
        var png = TestPdf.Png(4, 2, 255, 0, 0);
        // The image stamp is sized from the 4 × 2 picture: 150 × 75 keeps its 2:1 aspect.
        var spec = Stamps.Spec(new StampDef("img", "Bild", "", "#000000", "image", "/x.png", 0, 0), new MacroContext(), 0, "Ann", png);
        Assert.Equal((150d, 75d), (spec.Rect.W, spec.Rect.H));
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [spec with { Rect = spec.Rect with { X = 100, Y = 300 } }]);
        // Point (170, 330) is inside the picture placed at 100..250 by 300..375, and reads blue.
        Assert.Equal((255, 0, 0), Pixel(Render(pdf), 170, 330));
        pdf = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Color = Rgb.Red, Contents = "neu" });
        pdf = AnnotWriter.Resize(pdf, 0, 0, new RectD(100, 300, 300, 150));
        var bmp = Render(pdf);
        // After a restyle and a resize to 300 × 150, point (390, 440) near the far corner is still
        // blue, so the picture was kept and scaled.
        Assert.Equal((255, 0, 0), Pixel(bmp, 390, 440));
        Assert.Equal("neu", Assert.Single(Annots(pdf)).Contents);
    }

    [Fact]
    public void UpdateKeepsFlagsItDoesNotOwn()
    {
        // 64 and 128 are the ReadOnly and Locked bits of the annotation flags.
        const int readOnly = 64, locked = 128;
        var pdf = AnnotWriter.Add(TestPdf.Make("x"), [Box with { Locked = true }]);
        pdf = AnnotWriter.SetFlag(pdf, [(0, 0)], readOnly, true);
        // A colour change keeps both bits; clearing Locked through the spec then leaves the
        // ReadOnly bit that SetFlag set.
        pdf = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Color = Rgb.Black });
        Assert.Equal(readOnly | locked, Assert.Single(Annots(pdf)).Flags & (readOnly | locked));
        pdf = AnnotWriter.Update(pdf, [(0, 0)], s => s with { Locked = false });
        Assert.Equal(readOnly, Assert.Single(Annots(pdf)).Flags & (readOnly | locked));
    }

    [Fact]
    public void CommentSummaryListsTheComments()
    {
        var pdf = AnnotWriter.Add(TestPdf.Make("one", "two"), [Highlight, Note with { Page = 1, Contents = "Bitte prüfen" }]);
        using var doc = PdfiumDocument.Open(pdf);
        // The labels are a title, a page word, the text for no comments, a word for created, and a
        // function naming each subtype.
        var labels = new CommentSummary.Labels("Kommentare", "Seite", "Keine", "erstellt", t => "Typ" + t);
        var text = string.Join("\n", TestPdf.Texts(CommentSummary.Build(doc, "a.pdf", labels)));
        // Page numbers are shown from 1: pages 0 and 1 appear as Seite 1 and Seite 2.
        foreach (var s in new[] { "Kommentare", "a.pdf", "Seite 1", "TypHighlight · Ann", "gelb", "Seite 2", "TypText · Ben", "Bitte prüfen" })
            Assert.Contains(s, text);
        // The text for no comments appears only when a document has none.
        Assert.DoesNotContain("Keine", text);

        using var empty = PdfiumDocument.Open(TestPdf.Make("x"));
        using var none = PdfiumDocument.Open(CommentSummary.Build(empty, "b.pdf", labels, false));
        // A document without annotations yields a summary whose first page shows that text.
        Assert.Contains("Keine", PdfiumThread.Invoke(() => none.PageTextString(0)));
    }
}
