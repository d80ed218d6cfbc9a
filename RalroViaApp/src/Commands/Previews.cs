/*
 * Produces preview images. Annotation specs are drawn into a throwaway one-page PDF and rendered,
 * PNG bytes are decoded into a bitmap, and PDF pages are rendered through Pdfium into a writeable
 * bitmap.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.Core.Annotations;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public static class Previews
{
public static async Task<ImageSource> Annotation(AnnotSpec spec)
    {
        var pdf = await Task.Run(() => {
            // Each side is at least 20 plus 20 more for margins. A 5×5 annotation lands at (10,10)
            // on a 40×40 page.
            double pw = Math.Max(20, spec.Rect.W) + 20, ph = Math.Max(20, spec.Rect.H) + 20;
            using var doc = new PdfSharp.Pdf.PdfDocument();
            var pg = doc.AddPage();
            pg.Width = PdfSharp.Drawing.XUnit.FromPoint(pw);
            pg.Height = PdfSharp.Drawing.XUnit.FromPoint(ph);
            using var ms = new MemoryStream(); doc.Save(ms, false);
            return AnnotWriter.Add(ms.ToArray(), [spec with { Page = 0, Rect = new RectD(10, 10, spec.Rect.W, spec.Rect.H) }]);
        });
        return await Render(pdf, 0, 260);
    }
    public static async Task<ImageSource> Png(byte[] png)
    {
        var bmp = new BitmapImage();
        using var st = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await st.WriteAsync(png.AsBuffer());
        st.Seek(0);
        await bmp.SetSourceAsync(st);
        return bmp;
    }
    public static async Task<ImageSource> Render(byte[] pdf, int page, int width = 260)
    {
        var bmp = await Task.Run(() =>
        {
            using var doc = PdfiumDocument.Open(pdf);
            // A page number past the end falls back to the last page.
            return PdfiumThread.Invoke(() => doc.RenderPage(Math.Min(page, doc.PageCount - 1), width));
        });
        var wb = new WriteableBitmap(bmp.Width, bmp.Height);
        using (var s = wb.PixelBuffer.AsStream()) s.Write(bmp.Pixels, 0, bmp.Pixels.Length);
        // Invalidate makes the bitmap show the pixels just written into its buffer.
        wb.Invalidate();
        return wb;
    }
}
