using RalroVia.Core.Content;
using RalroVia.Core.Editing;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class EditingTests
{
    static async Task<PageObject> TextObject(PdfiumDocument doc, string text)
    {
        var objects = await PdfiumThread.Run(() => PageEditor.Objects(doc, 0));
        return Assert.Single(objects, o => o.Kind == PageObjectKind.Text && o.Text!.Contains(text));
    }

    /// <summary>The saved bytes opened again, so the edit must have reached the content stream.</summary>
    static PdfiumDocument Reopen(PdfiumDocument doc) => PdfiumDocument.Open(PdfiumThread.Invoke(() => doc.Save()));

    [Fact]
    public async Task ReplaceTextChangesTheTextObject()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Hello world"));
        var obj = await TextObject(doc, "Hello");
        Assert.Equal(24, obj.FontSize, 1);

        // Letters the subset font lacks ('a', 'W', 't' are not in the old text): a standard font takes over.
        bool kept = await PdfiumThread.Run(() => PageEditor.ReplaceText(doc, 0, obj.Index, "Hallo Welt"));
        Assert.False(kept);
        using var saved = Reopen(doc);
        string text = PdfiumThread.Invoke(() => saved.PageTextString(0));
        Assert.Contains("Hallo Welt", text);
        Assert.DoesNotContain("Hello", text);
        var moved = await TextObject(saved, "Hallo");
        // Same place and size as the old object: the matrix was copied.
        Assert.Equal(obj.Bounds.X, moved.Bounds.X, 0);
        Assert.Equal(obj.FontSize, moved.FontSize, 1);
    }

    [Fact]
    public async Task ReplaceTextKeepsTheFontWhenItHasTheLettersAndEmbedsOneForNonWinAnsiText()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Hello world"));
        var obj = await TextObject(doc, "Hello");
        Assert.True(await PdfiumThread.Run(() => PageEditor.ReplaceText(doc, 0, obj.Index, "Hello word")));

        obj = await TextObject(doc, "Hello word");
        // Cyrillic is outside WinAnsi: the embedded Arial (Liberation Sans here) must carry it.
        Assert.False(await PdfiumThread.Run(() => PageEditor.ReplaceText(doc, 0, obj.Index, "Привет")));
        using var saved = Reopen(doc);
        Assert.Contains("Привет", PdfiumThread.Invoke(() => saved.PageTextString(0)));
        var bmp = await PdfiumThread.Run(() => saved.RenderPage(0, 595));
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 72, 75, 300, 105) > 0.05);
    }

    [Fact]
    public async Task AddedQrCodeRendersInItsSquare()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("x"));
        var rect = new RectD(100, 400, 150, 100);
        await PdfiumThread.Run(() => PageEditor.AddQr(doc, 0, rect, "https://example.org/invoice/42"));
        using var saved = Reopen(doc);
        var bmp = await PdfiumThread.Run(() => saved.RenderPage(0, 595));
        // The code is a 100 × 100 square at the rect's lower-left corner, 342..442 px from the top, with
        // a white quiet zone of four modules (about 11 px here) around half-dark modules.
        Assert.InRange(TestPdf.Dark(bmp.Pixels, bmp.Width, 114, 356, 186, 428), 0.35, 0.65);
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 100, 342, 200, 350));
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 202, 342, 250, 442));
    }

    [Fact]
    public async Task AddedImageRendersInItsRect()
    {
        // A 4 × 4 black PNG, as the app's picker would hand over.
        var png = TestPdf.Png(4, 4, 0, 0, 0);
        using var doc = PdfiumDocument.Open(TestPdf.Make("x"));
        await PdfiumThread.Run(() => PageEditor.AddImage(doc, 0, new RectD(100, 400, 80, 40), png));
        using var saved = Reopen(doc);
        Assert.Contains(await PdfiumThread.Run(() => PageEditor.Objects(saved, 0)), o => o.Kind == PageObjectKind.Image);
        var page = await PdfiumThread.Run(() => saved.RenderPage(0, 595));
        Assert.True(TestPdf.Dark(page.Pixels, page.Width, 102, 404, 178, 440) > 0.95);
    }

    [Fact]
    public async Task HitTestPrefersTheSmallestNonPathObject()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Hello"));
        var text = await TextObject(doc, "Hello");
        // A filled rectangle over the whole text, added as a shape.
        await PdfiumThread.Run(() => PageEditor.AddShape(doc, 0, PageEditor.Shape.Rectangle, text.Bounds.Inflate(20), Rgb.Black, Rgb.Yellow, 1));
        var objects = await PdfiumThread.Run(() => PageEditor.Objects(doc, 0));
        Assert.Contains(objects, o => o.Kind == PageObjectKind.Path);
        var hit = PageEditor.HitTest(objects, text.Bounds.X + 2, text.Bounds.Y + 2);
        Assert.Equal(PageObjectKind.Text, hit!.Kind);
        Assert.Null(PageEditor.HitTest(objects, 500, 100));
    }

    [Fact]
    public async Task MoveResizeAndDeleteReachTheSavedPage()
    {
        using var doc = PdfiumDocument.Open(TestPdf.Make("Hello"));
        var text = await TextObject(doc, "Hello");
        await PdfiumThread.Run(() => PageEditor.Move(doc, 0, [text.Index], 0, -300));
        var moved = await TextObject(doc, "Hello");
        Assert.Equal(text.Bounds.Y - 300, moved.Bounds.Y, 0);
        // Resized as the objects.resize command does, from its bounds to the dragged box.
        var to = new RectD(moved.Bounds.X + 10, moved.Bounds.Y + 5, moved.Bounds.W * 2, moved.Bounds.H * 2);
        await PdfiumThread.Run(() => PageEditor.Resize(doc, 0, moved.Index, moved.Bounds, to));
        var resized = (await TextObject(doc, "Hello")).Bounds;
        Assert.Equal(to.X, resized.X, 0.5);
        Assert.Equal(to.Y, resized.Y, 0.5);
        Assert.Equal(to.W, resized.W, 0.5);
        Assert.Equal(to.H, resized.H, 0.5);
        await PdfiumThread.Run(() => PageEditor.Delete(doc, 0, [moved.Index]));
        using var saved = Reopen(doc);
        Assert.DoesNotContain("Hello", PdfiumThread.Invoke(() => saved.PageTextString(0)));
    }
}
