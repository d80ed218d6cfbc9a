/*
 * Copies one page region to the clipboard as a PNG. The PDF-space rectangle is mapped to view
 * coordinates, rendered through PdfiumThread at the snapshot DPI and encoded as PNG. The image
 * reaches the clipboard through an in-memory stream, then a toast shows and the snapshot tool is
 * finished.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using RalroVia.App.View;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;
using WR = Windows.Storage.Streams;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// Renders the given PDF-space region of one page at the set resolution (SnapshotDpi) and places
    /// it on the clipboard as a PNG bitmap.
    /// </summary>
    private async Task SnapshotAsync(DocumentView v, RectD pdf, int page)
    {
        int dpi = Settings.Current.SnapshotDpi;
        var m = v.Map(page);
        var view = m.ToView(pdf);
        // PDF units are 72 per inch, so 144 DPI gives scale 2 and doubles the view offsets and
        // size. Math.Max keeps each side at least one pixel.
        double scale = dpi / 72d;
        var doc = v.Session.Doc;
        int rot = v.ViewRotation;
        var r = await PdfiumThread.Run(() => doc.RenderTile(page, scale,
            (int)(view.X * scale), (int)(view.Y * scale),
            Math.Max(1, (int)(view.W * scale)), Math.Max(1, (int)(view.H * scale)),
            rot, v.RenderFlags));
        var png = ImageXObject.Png(r.Pixels, r.Width, r.Height);
        var ms = new WR.InMemoryRandomAccessStream();
        await ms.WriteAsync(png.AsBuffer());
        ms.Seek(0);
        var pkg = new DataPackage();
        pkg.SetBitmap(WR.RandomAccessStreamReference.CreateFromStream(ms));
        Clipboard.SetContent(pkg);
        _w.Toast(L.T("info.snapshot"), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
        Tools.Done("tool.snapshot");
    }
}
