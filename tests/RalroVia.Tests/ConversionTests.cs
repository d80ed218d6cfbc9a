/*
 * These tests check the conversion and export calls on small PDFs. Output is Word, Excel and
 * PowerPoint packages, image files and text, plus rasterized, gray and optimized PDFs and PDFs
 * built from images or plain text. Each result is read back with the Open XML SDK, System.Drawing,
 * PdfSharp or the Pdfium wrapper to check its text, sizes, formats and structure. Several tests
 * share the two-page Two fixture. The image test writes into its own temporary folder from Temp
 * and deletes it at the end.
 */
using System.Drawing;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace RalroVia.Tests;

public class ConversionTests
{
    /// <summary>
    /// The tests expect page 0 to hold "alpha" and page 1 "bravo"; it is built once for the whole
    /// class.
    /// </summary>
    static readonly byte[] Two = TestPdf.Make("alpha", "bravo");

    static string Temp()
    {
        // A new GUID in "N" form (32 hex digits, no hyphens) gives each call its own folder, so
        // files from different runs never collide.
        var dir = Path.Combine(Path.GetTempPath(), "ralrovia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void WordExportHoldsThePageTextOnePageEach()
    {
        // The pages are passed as [1, 0], so "bravo" must come before "alpha" in the body. Two
        // pages should give exactly one page break.
        var docx = WordExport.Convert(Two, [1, 0], new WordExportOptions());
        using var w = WordprocessingDocument.Open(new MemoryStream(docx), false);
        var text = w.MainDocumentPart!.Document!.Body!.InnerText;
        // The pattern "is >= 0 and var i" checks that "bravo" was found and captures its index for
        // the order check in the same expression.
        Assert.True(text.IndexOf("bravo") is >= 0 and var i && i < text.IndexOf("alpha"));
        Assert.Single(w.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Break>());
    }

    [Fact]
    public void ExcelExportPutsTheTableIntoCellsWithNumbersAsNumbers()
    {
        // Two rows at y 100 and 120 and two columns at x 72 and 300 form a two-by-two table:
        // header, then data.
        var pdf = TestPdf.Draw(g =>
        {
            var f = new XFont("Arial", 12);
            g.DrawString("Artikel", f, XBrushes.Black, 72, 100); g.DrawString("Preis", f, XBrushes.Black, 300, 100);
            g.DrawString("Apfel", f, XBrushes.Black, 72, 120); g.DrawString("1.234,50", f, XBrushes.Black, 300, 120);
        });
        var xlsx = ExcelExport.Convert(pdf, [0]);
        using var x = SpreadsheetDocument.Open(new MemoryStream(xlsx), false);
        var book = x.WorkbookPart!;
        Assert.Equal("Seite 1", book.Workbook!.Sheets!.Elements<S.Sheet>().Single().Name!.Value);
        var cells = book.WorksheetParts.Single().Worksheet!.Descendants<S.Cell>().ToDictionary(c => c.CellReference!.Value!);
        Assert.Equal("Artikel", cells["A1"].InnerText);
        Assert.Equal("Apfel", cells["A2"].InnerText);
        // The German-style "1.234,50" (dot for thousands, comma for decimals) must become a Number
        // cell holding the invariant text "1234.50", not a string.
        Assert.Equal(S.CellValues.Number, cells["B2"].DataType!.Value);
        Assert.Equal("1234.50", cells["B2"].CellValue!.Text);
    }

    [Fact]
    public void PowerPointExportShowsEachPageAsASlidePicture()
    {
        // At 72 dpi one pixel is one point, so the A4 page of 595.28 x 841.89 pt becomes a 595 x
        // 842 pixel picture.
        var pptx = PowerPointExport.Convert(Two, [0, 1], 72);
        using var p = PresentationDocument.Open(new MemoryStream(pptx), false);
        var slides = p.PresentationPart!.SlideParts.ToList();
        Assert.Equal(2, slides.Count);
        var size = p.PresentationPart.Presentation!.SlideSize!;
        // Slide sizes are in EMU, 12700 per point, so the tolerance of 12700 allows one point of
        // rounding.
        Assert.Equal(595.28 * 12700, size.Cx!.Value, 12700.0);
        Assert.Equal(841.89 * 12700, size.Cy!.Value, 12700.0);
        // On each slide the picture's non-visual properties with Id 2 carry the page text as the
        // description, so the slide's text can still be found.
        var descriptions = slides.Select(s => s.Slide!.Descendants<DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties>()
            .Single(n => n.Id! == 2U).Description!.Value).ToList();
        Assert.Contains(descriptions, d => d!.Contains("alpha"));
        Assert.Contains(descriptions, d => d!.Contains("bravo"));
        using var img = Image.FromStream(slides[0].ImageParts.Single().GetStream());
        Assert.Equal((595, 842), (img.Width, img.Height));
    }

    [Fact]
    public void ImagesAreWrittenInTheirFormatAndSize()
    {
        var dir = Temp();
        // "{Seite}" becomes the 1-based page number, giving p1 and p2. At 36 dpi, half of 72, A4
        // gives 297.6 x 420.9, which becomes 298 x 421 pixels.
        var png = Export.Images(Two, [0, 1], dir, "doc.pdf", new ImageExportOptions { Dpi = 36, NamePattern = "p{Seite}" });
        Assert.Equal(["p1.png", "p2.png"], png.Select(Path.GetFileName));
        using (var i = Image.FromFile(png[0]))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, i.RawFormat);
            Assert.Equal((298, 421), (i.Width, i.Height));
        }
        var jpg = Assert.Single(Export.Images(Two, [1], dir, "doc.pdf", new ImageExportOptions { Format = ImageFormatKind.Jpeg, Dpi = 72, NamePattern = "p{Seite}" }));
        using (var i = Image.FromFile(jpg))
            Assert.Equal((System.Drawing.Imaging.ImageFormat.Jpeg, 595, 842), (i.RawFormat, i.Width, i.Height));
        // libgdiplus cannot add frames to a TIFF (SaveAdd), so one file a page here.
        var tif = Export.Images(Two, [0, 1], dir, "doc.pdf", new ImageExportOptions { Format = ImageFormatKind.Tiff, Dpi = 36, MultiPageTiff = false });
        Assert.Equal(2, tif.Count);
        using (var i = Image.FromFile(tif[1]))
            Assert.Equal((System.Drawing.Imaging.ImageFormat.Tiff, 298), (i.RawFormat, i.Width));
        // An existing name is not overwritten.
        Assert.Equal("p1 (2).png", Path.GetFileName(Export.Images(Two, [0], dir, "doc.pdf", new ImageExportOptions { Dpi = 36, NamePattern = "p{Seite}" })[0]));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TextExportSeparatesThePages()
    {
        using var d = PdfiumDocument.Open(Two);
        // With headers on, each page starts with "--- n ---" (1-based) and ends with a blank line.
        // Without headers, each page's text ends with a form feed.
        Assert.Equal("--- 1 ---\r\nalpha\r\n\r\n--- 2 ---\r\nbravo\r\n\r\n", Export.Text(d, [0, 1], true));
        Assert.Equal("bravo\r\n\f", Export.Text(d, [1], false));
    }

    [Fact]
    public void ImagesToPdfSizesThePageToTheImageOrFitsItOnPaper()
    {
        var png = TestPdf.Noise(192, 96); // 96 dpi: 144 x 72 pt
        // With default options each page is sized to the image plus 28 pt in each dimension: 144 x
        // 72 pt becomes 172 x 100.
        var b = ImagesToPdf.Build([png, png], new ImagesToPdf.Options());
        using (var d = PdfiumDocument.Open(b))
        {
            Assert.Equal(2, d.PageCount);
            Assert.Equal((144 + 28, 72 + 28), (Math.Round(d.Geometry[0].Width), Math.Round(d.Geometry[0].Height)));
        }
        // A wide image turns A4 sideways.
        using var a4 = PdfiumDocument.Open(ImagesToPdf.Build([png], new ImagesToPdf.Options { PageSize = "A4" }));
        Assert.Equal((842, 595), (Math.Round(a4.Geometry[0].Width), Math.Round(a4.Geometry[0].Height)));
    }

    /// <summary>The picture the rasterizer put on a page.</summary>
    static PdfDictionary RasterImage(PdfDocument doc, int page) =>
        PdfLow.Dict(PdfLow.Dict(doc.Pages[page].Resources.Elements["/XObject"])!.Elements["/TALMERIORaster"])!;

    [Fact]
    public void RasterizeTurnsThePageIntoAGrayOrOneBitImage()
    {
        // Only page index 1 is rasterized, so page 0 keeps "alpha" as text and page 1 has none. At
        // 100 dpi, 595.28 pt is 826.8 pixels, stored as a width of 826.
        var b = Raster.Rasterize(Two, [1], new RasterOptions { Dpi = 100, Color = RasterColor.Gray });
        Assert.Equal(["alpha", ""], TestPdf.Texts(b));
        var bmp = TestPdf.Render(b, 1);
        // Dark pixels must show in the band where the text was drawn, while the lower part of the
        // page stays white. This shows the picture sits where the text was.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 72, 75, 300, 105) > 0.02);
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 0, 300, 595, 800));
        using (var doc = PdfLow.Open(b))
        {
            var img = RasterImage(doc, 1);
            Assert.Equal(("DeviceGray", 8, 826), (PdfLow.Str(img, "/ColorSpace"), img.Elements.GetInteger("/BitsPerComponent"), img.Elements.GetInteger("/Width")));
        }

        // In black and white the pixels are stored one bit each.
        using var bw = PdfLow.Open(Raster.Rasterize(Two, [0], new RasterOptions { Dpi = 72, Color = RasterColor.BlackWhite }));
        // At 72 dpi the black-and-white image is 595 x 842 pixels.
        var mono = RasterImage(bw, 0);
        Assert.Equal(1, mono.Elements.GetInteger("/BitsPerComponent"));
        var bits = mono.Stream.UnfilteredValue;
        // 595 pixels pack into 75 bytes a row; the text rows hold black (zero) bits.
        Assert.Equal(75 * 842, bits.Length);
        Assert.Contains(bits, v => v != 0xFF);
    }

    [Fact]
    public void GrayscaleRecoloursVectorsAndImages()
    {
        var pdf = TestPdf.Draw(g =>
        {
            // The sample points (150, 100) and (400, 100) lie inside the red rectangle and inside
            // the blue picture.
            g.DrawRectangle(XBrushes.Red, 50, 50, 200, 100);
            // A solid blue picture.
            g.DrawImage(XImage.FromStream(new MemoryStream(TestPdf.Png(40, 20, 200, 60, 30))), 300, 50, 200, 100);
        });
        // The report counts the images recoloured and the colour operators rewritten in the page
        // content.
        var (gray, report) = Recolor.ToGray(pdf);
        Assert.Equal(1, report.Images);
        Assert.True(report.Operators >= 1);
        var bmp = TestPdf.Render(gray);
        foreach (var (x, y) in new[] { (150, 100), (400, 100) })
        {
            // Each pixel takes four bytes. Equal values in the first three channels mean gray, and
            // the range 50 to 200 shows the colour became a mid gray rather than black or white.
            int i = (y * bmp.Width + x) * 4;
            Assert.Equal(bmp.Pixels[i], bmp.Pixels[i + 1]);
            Assert.Equal(bmp.Pixels[i + 1], bmp.Pixels[i + 2]);
            Assert.InRange(bmp.Pixels[i], 50, 200);
        }
    }

    [Fact]
    public void TextToPdfWrapsLinesOntoNumberedA4Pages()
    {
        // Sixty short lines, then one line of forty "lang " words. The first page should end at
        // "Zeile 52" and carry the footer "1 / 2"; the long line is expected on page two.
        var text = string.Join("\n", Enumerable.Range(1, 60).Select(i => $"Zeile {i}")) + "\n" + string.Concat(Enumerable.Repeat("lang ", 40));
        var b = TextToPdf.Build(text, "Notiz");
        using var d = PdfiumDocument.Open(b);
        Assert.Equal(2, d.PageCount);
        Assert.Equal((595, 842), ((int)Math.Round(d.Geometry[0].Width), (int)Math.Round(d.Geometry[0].Height)));
        var first = PdfiumThread.Invoke(() => d.PageTextString(0));
        Assert.Contains("Zeile 52", first);
        Assert.DoesNotContain("Zeile 53", first);
        Assert.Contains("1 / 2", first);
        // The long line is wrapped into two rows of whole words.
        var second = PdfiumThread.Invoke(() => d.PageTextString(1)).Split('\n').Where(l => l.StartsWith("lang")).ToList();
        Assert.Equal(2, second.Count);
        Assert.Equal("Notiz", d.Meta("Title"));
    }

    /// <summary>Two files holding the same noisy picture, each drawn small, combined into one.</summary>
    static byte[] Photos()
    {
        // A 900-pixel picture drawn at 200 pt is about 324 dpi (900 / 200 × 72), above the
        // threshold that triggers downsampling.
        var one = PdfLow.Edit(TestPdf.Draw(g => g.DrawImage(XImage.FromStream(new MemoryStream(TestPdf.Noise(900, 900))), 50, 50, 200, 200)),
            doc => doc.Info.Title = "Fotos");
        return RalroVia.Core.Ops.PageOps.Merge([new("a.pdf", one), new("b.pdf", one)], false);
    }

    [Fact]
    public void OptimizeDownsamplesSharesImagesAndStillRenders()
    {
        var pdf = Photos();
        // The merged file holds the same picture twice, so deduplication reports one duplicate and
        // only one image is resampled.
        var (small, rep) = Optimizer.Run(pdf, new OptimizeOptions { RemoveMetadata = true });
        Assert.Equal(1, rep.Duplicates);
        Assert.Equal(1, rep.ImagesResampled);
        Assert.True(small.Length < pdf.Length / 4);
        Assert.Equal((pdf.LongLength, small.LongLength), (rep.Before, rep.After));
        Assert.Contains("metadata", rep.Removed);
        using var d = PdfiumDocument.Open(small);
        Assert.Equal("", d.Meta("Title"));
        // 200 pt at 150 dpi: the picture keeps its place at about 417 pixels.
        using var doc = PdfLow.Open(small);
        // The code gathers every XObject of both pages. Distinct leaving a single dictionary shows
        // that both pages now refer to the same image object.
        var imgs = doc.Pages.Cast<PdfPage>().Select(p => PdfLow.Dict(p.Resources.Elements["/XObject"])!)
            .SelectMany(xo => xo.Elements.Keys.Select(k => PdfLow.Dict(xo.Elements[k])!)).Distinct().ToList();
        var img = Assert.Single(imgs);
        Assert.InRange(img.Elements.GetInteger("/Width"), 415, 419);
        foreach (var page in new[] { 0, 1 })
        {
            var bmp = TestPdf.Render(small, page);
            Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 60, 60, 240, 240) > 0.1);
        }
        // Images below the threshold are left alone, and so are the duplicates when not asked.
        var (_, kept) = Optimizer.Run(pdf, new OptimizeOptions { DownsampleAboveDpi = 400, Deduplicate = false });
        Assert.Equal(0, kept.ImagesResampled);
        Assert.Equal(0, kept.Duplicates);
        Assert.Empty(kept.Removed);
    }
}
