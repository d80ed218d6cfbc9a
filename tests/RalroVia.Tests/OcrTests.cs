using PdfSharp.Drawing;
using RalroVia.Core.Conversion;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

/// <summary>OCR through the core as the app calls it; on Linux the recognition runs in tesseract
/// behind the stand-in for Windows.Media.Ocr (stubs/WindowsOcr.cs).</summary>
public class OcrTests
{
    /// <summary>A page that only holds a picture of its text, as a scanner makes it.</summary>
    static byte[] Scan(string text) =>
        Raster.Rasterize(TestPdf.Make(text), [0], new RasterOptions { Dpi = 200, Color = RasterColor.Gray });

    /// <summary>A scanned page followed by a page with a text layer.</summary>
    static byte[] ScanThenText() => PageOps.Insert(Scan("Rechnung Nummer 4711"), TestPdf.Make("bravo charlie delta"));

    [Fact]
    public void APageOfPictureTextCountsAsWithoutText()
    {
        var pdf = ScanThenText();
        using var d = PdfiumDocument.Open(pdf);
        Assert.Equal([0], Ocr.PagesWithoutText(d, [0, 1]));
        Assert.Contains("de-DE", Ocr.Languages());
        Assert.Contains("en-US", Ocr.Languages());
    }

    [Fact]
    public async Task RecognisedWordsLandWhereTheyWereDrawn()
    {
        var pdf = ScanThenText();
        var (ocr, words) = await Ocr.RunAsync(pdf, [0, 1], new OcrOptions());
        Assert.Equal([0], words.Keys);
        Assert.Equal(3, words[0]);
        var drawn = Assert.Single(TestPdf.Find(TestPdf.Make("Rechnung Nummer 4711"), 0, "Nummer"));
        var found = Assert.Single(TestPdf.Find(ocr, 0, "Nummer"));
        Assert.Equal(drawn.X, found.X, 4.0);
        Assert.Equal(drawn.Y + drawn.H / 2, found.Y + found.H / 2, 4.0);
        Assert.Equal(drawn.W, found.W, 6.0);
        // The page that had text is left as it was, unless recognition is forced.
        Assert.Equal("bravo charlie delta", TestPdf.Texts(ocr)[1]);
        var (_, forced) = await Ocr.RunAsync(pdf, [1], new OcrOptions { Force = true, Language = "en-US" });
        Assert.Equal(3, forced[1]);
    }

    /// <summary>A page of text lines turned by <paramref name="degrees"/>.</summary>
    static byte[] Skewed(double degrees) => TestPdf.Draw(g =>
    {
        g.RotateAtTransform(-degrees, new XPoint(297, 421));
        var f = new XFont("Arial", 16);
        for (int i = 0; i < 12; i++) g.DrawString($"Zeile {i + 1}: Sehr geehrte Damen und Herren, anbei die Rechnung", f, XBrushes.Black, 60, 200 + i * 30);
    });

    static double Skew(byte[] pdf)
    {
        using var d = PdfiumDocument.Open(pdf);
        var r = Raster.Render(d, 0, 100, false);
        Raster.ToGray(r);
        return Raster.EstimateSkew(r);
    }

    [Fact]
    public void DeskewStraightensATurnedPage()
    {
        var pdf = Skewed(3);
        Assert.Equal(3, Math.Abs(Skew(pdf)), 0.3);
        var (straight, angles) = Raster.Deskew(pdf, [0]);
        Assert.Equal(3, Math.Abs(angles[0]), 0.3);
        Assert.True(Math.Abs(Skew(straight)) < 0.5);
        // A straight page is returned as it came.
        var plain = TestPdf.Make("Zeile");
        var (same, none) = Raster.Deskew(plain, [0]);
        Assert.Empty(none);
        Assert.Same(plain, same);
    }

    [Fact]
    public async Task EnhancedScanIsStraightAndSearchable()
    {
        var scan = Raster.Rasterize(Skewed(3), [0], new RasterOptions { Dpi = 150, Color = RasterColor.Color });
        // The enhance command: gray levels stretched, straightened, then recognised.
        var enhanced = Raster.Rasterize(scan, [0], new RasterOptions { Dpi = 200, Color = RasterColor.Gray, Enhance = true, Deskew = true, JpegQuality = 75 });
        Assert.True(Math.Abs(Skew(enhanced)) < 0.5);
        var (result, words) = await Ocr.RunAsync(enhanced, [0], new OcrOptions { Force = true });
        Assert.True(words[0] > 50);
        Assert.Equal(12, TestPdf.Find(result, 0, "Rechnung").Count);
    }

    [Fact]
    public async Task ScannedImagesBecomeASearchablePdf()
    {
        // The scanner's picture: a page of text rendered at 150 dpi.
        using var src = PdfiumDocument.Open(TestPdf.Make("Lieferschein Nummer 815"));
        var bmp = await PdfiumThread.Run(() => src.RenderPageAtDpi(0, 150));
        var image = RalroVia.Core.Content.ImageXObject.Png(bmp.Pixels, bmp.Width, bmp.Height);
        // As the scan command builds it in black and white.
        var b = ImagesToPdf.Build([image], new ImagesToPdf.Options { PageSize = "image", JpegQuality = 0, Grayscale = true });
        b = Raster.Rasterize(b, [0], new RasterOptions { Dpi = 300, Color = RasterColor.BlackWhite, Enhance = true, Deskew = true }, null);
        var (pdf, words) = await Ocr.RunAsync(b, [0], new OcrOptions { Language = "de-DE" }, null, default);
        Assert.Equal(3, words[0]);
        Assert.Single(TestPdf.Find(pdf, 0, "Lieferschein"));
    }
}
