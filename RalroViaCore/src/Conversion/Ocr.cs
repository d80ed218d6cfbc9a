/*
 * Recognises text on PDF pages with Windows OCR and adds an invisible text layer to them. RunAsync
 * can deskew the target pages first. It recognises the pages one at a time with RecognizeAsync,
 * then writes all layers in one PdfLow.Edit pass through WriteTextLayer. Word boxes stay in render
 * pixels inside OcrPage, together with the render scale and page geometry, so the writer can map
 * them back to page space. The result pairs the PDF with a word count per recognised page.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using PdfSharp.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

// Text Recognition (OCR). The Windows.Media.Ocr engine gives PIXEL-level word boxes. Unless forced,
// only pages without a text layer are recognised; the hidden text layer is written in render-pixel
// coordinates converted via PageGeometry.ToPage.
namespace RalroVia.Core.Conversion;

public static class Ocr
{
    /// <summary>
    /// Returns the language tags of the recognisers installed on the system.
    /// </summary>
    public static IReadOnlyList<string> Languages() =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    public static bool IsAvailable(string language) =>
        OcrEngine.IsLanguageSupported(new Windows.Globalization.Language(language));

    /// <summary>
    /// If the requested language is unsupported, this falls back to the user profile languages. It
    /// throws when neither yields an engine.
    /// </summary>
    static OcrEngine Engine(string language)
    {
        var lang = new Windows.Globalization.Language(language);
        var engine = OcrEngine.IsLanguageSupported(lang) ? OcrEngine.TryCreateFromLanguage(lang)
            : OcrEngine.TryCreateFromUserProfileLanguages();
        return engine ?? throw new NotSupportedException("no Windows OCR language installed");
    }

    /// <summary>
    /// A page counts as having no text when its text layer has fewer than 8 letters or digits. A
    /// page reading only "Page 12" has 6, so it is selected for OCR.
    /// </summary>
    public static List<int> PagesWithoutText(PdfiumDocument d, IEnumerable<int> pages) =>
        PdfiumThread.Invoke(() => pages.Where(p =>
            d.GetText(p).Text.Count(char.IsLetterOrDigit) < 8).ToList());

    public static async Task<OcrPage> RecognizeAsync(PdfiumDocument d, int page, OcrOptions o,
        CancellationToken ct = default)
    {
        var engine = Engine(o.Language);
        double dpi = o.Dpi; // the engine rejects images over a certain size
        var (geom, w0, h0) = PdfiumThread.Invoke(() => (d.Geometry[page], d.Geometry[page].Width, d.Geometry[page].Height));
        // Page sizes are in points (72 per inch). If the longest side at this DPI would be 1.5
        // times the engine limit, dpi is multiplied by 1/1.5×0.98, about 0.653, so the image stays
        // just under the limit.
        if (Math.Max(w0, h0) * dpi / 72 > OcrEngine.MaxImageDimension)
            dpi *= OcrEngine.MaxImageDimension / (Math.Max(w0, h0) * dpi / 72) * 0.98;
        double scale = dpi / 72.0;

        var bmp = PdfiumThread.Invoke(() => d.RenderTile(page, scale, 0, 0,
            (int)Math.Round(w0 * scale), (int)Math.Round(h0 * scale), 0, RenderOptions.None));
        // The rendered buffer is read as premultiplied BGRA, and its size must match
        // width×height×4.
        var sw = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
        sw.CopyFromBuffer(bmp.Pixels.AsBuffer());

        ct.ThrowIfCancellationRequested();
        var r = await engine.RecognizeAsync(sw).AsTask(ct);

        // Boxes stay in render pixels. Lines without words are dropped, so every line has at least
        // one word, which the Max calls in WriteTextLayer rely on.
        var lines = r.Lines.Select(l => l.Words.Select(w =>
            new OcrWord(w.Text, new RectD(w.BoundingRect.X, w.BoundingRect.Y,
                w.BoundingRect.Width, w.BoundingRect.Height))).ToList() as IReadOnlyList<OcrWord>)
            .Where(l => l.Count > 0).ToList();
        return new OcrPage(page, lines, r.TextAngle ?? 0, scale, geom);
    }

    public static async Task<(byte[] Pdf, Dictionary<int, int> Words)> RunAsync(
        byte[] pdf, IReadOnlyCollection<int> pages, OcrOptions o,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        byte[] input = pdf;
        if (o.Deskew)
        {
            using var d0 = PdfiumDocument.Open(pdf);
            var targets = o.Force ? pages.ToList() : PagesWithoutText(d0, pages);
            // Only the pages chosen for OCR are deskewed. The selection is made again on the
            // deskewed document afterwards.
            input = Raster.Deskew(pdf, targets).Pdf;
        }

        var results = new List<OcrPage>();
        using (var d = PdfiumDocument.Open(input))
        {
            var todo = o.Force ? pages.ToList() : PagesWithoutText(d, pages);
            int n = 0;
            foreach (int p in todo)
            {
                ct.ThrowIfCancellationRequested();
                results.Add(await RecognizeAsync(d, p, o, ct));
                progress?.Report(++n);
            }
        }
        // The statistics map each recognised page to its word count, and a page with no words
        // still gets an entry of 0.
        var stats = results.ToDictionary(r => r.Page,
            r => r.Lines.Sum(l => l.Count));
        // When no page needed OCR, the input is returned without a layer. It is still deskewed if
        // Deskew was on.
        if (results.Count == 0) return (input, stats);

        var outPdf = PdfLow.Edit(input, doc =>
        {
            foreach (var pg in results) WriteTextLayer(doc, pg);
        });
        return (outPdf, stats);
    }

    /// <summary>
    /// Writes one invisible text run per word, with the font size taken from the tallest box in the
    /// line.
    /// </summary>
    static void WriteTextLayer(PdfSharp.Pdf.PdfDocument doc, OcrPage r)
    {
        var pg = doc.Pages[r.Page];
        var geom = r.Geometry;
        var cb = new ContentBuilder();
        cb.Op("q").Op("BT").Op("3 Tr");
        // with Tz the effective size along X is Tfs*Th/100; auto-fit so glyphs span their ink box
        foreach (var line in r.Lines)
        {
            // The baseline comes from the lowest box bottom in the line, raised by 0.18 of the
            // font size.
            double baseOy = line.Max(w => w.PixelBox.MaxY);
            double lineH = line.Max(w => w.PixelBox.H);
            double sizePt = Math.Max(2, lineH / r.Scale * 0.92);
            foreach (var w in line)
            {
                string s = w.Text;
                if (s.Length == 0) continue;
                double x = w.PixelBox.X / r.Scale, oy = baseOy / r.Scale - sizePt * 0.18;
                var (pgx, pgy) = geom.ToPage(x, oy);
                // A second point 10 units along x shows the direction of text on the page after
                // the geometry mapping. Its angle sets the rotation in the Tm matrix.
                var (x2, y2) = geom.ToPage(x + 10, oy);
                double angle = Math.Atan2(y2 - pgy, x2 - pgx);
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                double natural = WinAnsi.Measure(s, sizePt, false);
                // For example, a word box 60 pt wide and a natural width of 40 pt give Tz 150. The
                // value is clamped to 10–500, and falls back to 100 when the natural width is
                // zero.
                double h = natural > 0 ? w.PixelBox.W / r.Scale / natural * 100 : 100;
                cb.Op($"/TALMERIOOcr {ContentBuilder.N(sizePt)} Tf")
                  .Op($"{ContentBuilder.N(Math.Clamp(h, 10, 500))} Tz")
                  .Op($"{ContentBuilder.N(cos)} {ContentBuilder.N(sin)} {ContentBuilder.N(-sin)} " +
                      $"{ContentBuilder.N(cos)} {ContentBuilder.N(pgx)} {ContentBuilder.N(pgy)} Tm")
                  .Op("(" + WinAnsi.Escape(s + " ") + ") Tj");
            }
        }
        cb.Op("ET").Op("Q");

        var layer = PdfLow.Stream(doc, cb.Bytes(), compress: true);
        var res = PdfLow.Dict(pg.Elements["/Resources"]);
        // A page may lack both /Resources and /Font, so each is created when missing.
        if (res is null) { res = new PdfDictionary(doc); pg.Elements["/Resources"] = res; }
        PdfDictionary? fonts = PdfLow.Dict(res.Elements["/Font"]);
        if (fonts is null) { fonts = new PdfDictionary(doc); res.Elements["/Font"] = fonts; }
        // The font is registered under the same resource name the Tf operators use.
        fonts.Elements["/TALMERIOOcr"] = Annotations.Appearance.StandardFont(doc, "Helvetica");

        // Wrap the existing content in its own balanced q/Q pair so that graphics state left
        // open by it cannot affect the OCR layer, which is appended on top.
        var save = PdfLow.Stream(doc, System.Text.Encoding.Latin1.GetBytes("q\n"), true);
        var restore = PdfLow.Stream(doc, System.Text.Encoding.Latin1.GetBytes("Q\n"), true);
        var existing = pg.Elements["/Contents"];
        var arr = new PdfArray(doc);
        PdfArray? ex = PdfLow.Array(existing);
        // /Contents may be an array, a single stream or absent, and all three cases are merged
        // into the new array.
        if (ex is not null) foreach (var item in ex.Elements) arr.Elements.Add(item);
        else if (existing is not null) arr.Elements.Add(existing);
        // The order save, existing content, restore, layer is needed so the layer starts from the
        // default graphics state.
        arr.Elements.Insert(0, save.Reference);
        arr.Elements.Add(restore.Reference);
        arr.Elements.Add(layer.Reference);
        pg.Elements["/Contents"] = arr;
    }
}
