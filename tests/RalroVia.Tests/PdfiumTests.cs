using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class PdfiumTests
{
    [Fact]
    public async Task OpenRendersTheDrawnText()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Hello RalroVia"));
        Assert.Equal(1, doc.PageCount);
        Assert.Equal(595, doc.Geometry[0].Width, 0);
        var bmp = await PdfiumThread.Run(() => doc.RenderPage(0, 595));
        Assert.Equal(595, bmp.Width);
        // The text sits about 80..100 pt from the top, from x = 72; the rest of the page is white.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 72, 75, 300, 105) > 0.05);
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 0, 300, 595, 800));
        // A tile of the view (RenderCache) is the same window of the page at the same scale.
        var tile = await PdfiumThread.Run(() => doc.RenderTile(0, 595 / doc.Geometry[0].Width, 60, 70, 300, 40));
        for (int y = 0; y < 40; y++)
            Assert.Equal(bmp.Pixels.AsSpan(((70 + y) * 595 + 60) * 4, 300 * 4), tile.Pixels.AsSpan(y * 300 * 4, 300 * 4));
    }

    [Fact]
    public async Task FindReturnsTheWordOnItsPage()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("first page", "second target page"));
        var hits = await PdfiumThread.Run(() => Enumerable.Range(0, doc.PageCount).SelectMany(p => doc.Find(p, "TARGET", false, true)).ToList());
        var hit = Assert.Single(hits);
        Assert.Equal(1, hit.PageIndex);
        Assert.Equal("target", doc.GetText(1).Text.Substring(hit.CharIndex, hit.Length));
        var r = Assert.Single(hit.Rects);
        // Page space, y up: the baseline is 100 pt below the top of an 842 pt page.
        Assert.InRange(r.Y, 730, 760);
        Assert.True(r.X > 72 && r.W > 40);
        Assert.Empty(await PdfiumThread.Run(() => doc.Find(0, "target", false, true)));
    }

    [Fact]
    public void PasswordAndDamageRaiseTheirExceptions()
    {
        var locked = TestPdf.Locked("secret", "inside");
        Assert.True(PdfiumDocument.NeedsPassword(locked));
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(locked, "wrong"));
        using (var ok = PdfiumDocument.Open(locked, "secret"))
            Assert.Contains("inside", ok.PageTextString(0));
        var damaged = TestPdf.Make("x")[..40];
        Assert.Throws<PdfOpenException>(() => PdfiumDocument.Open(damaged));
    }
}
