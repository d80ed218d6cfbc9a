using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Features;

/// <summary>
/// Printing through System.Drawing.Printing: the printer's papers and duplex ability, the preview of an
/// imposed sheet and the print run. Every page is rendered by PDFium at the size it takes on the sheet.
/// All sizes on a sheet are in hundredths of an inch, the unit of System.Drawing.Printing.
/// </summary>
public static class PrintService
{
    /// <summary>Resolution pages are rendered at for the printer.</summary>
    private const double PrintDpi = 300;

    public static List<PaperSize> Papers(string printer)
    {
        var ps = new PrinterSettings { PrinterName = printer };
        return ps.IsValid ? ps.PaperSizes.Cast<PaperSize>().ToList() : [];
    }

    public static bool CanDuplex(string printer)
    {
        var ps = new PrinterSettings { PrinterName = printer };
        return ps.IsValid && ps.CanDuplex;
    }

    /// <summary>Whether the sheet's content is wider than high: the grid of cells at the size of its first page.</summary>
    public static bool SheetIsLandscape(PdfiumDocument doc, Sheet sheet)
    {
        var first = sheet.Cells.FirstOrDefault(c => c >= 0 && c < doc.PageCount, -1);
        if (first < 0) return false;
        var g = doc.Geometry[first];
        return sheet.Cols * g.Width > sheet.Rows * g.Height;
    }

    /// <summary>The sheet as a PNG <paramref name="px"/> pixels wide, on paper of that size with that printable area.</summary>
    public static byte[] Preview(PdfiumDocument doc, PrintJob job, int sheet, SizeF paper, RectangleF printable, int px)
    {
        double k = px / Math.Max(1f, paper.Width);
        int h = Math.Max(1, (int)Math.Round(paper.Height * k));
        using var bmp = new Bitmap(px, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.ScaleTransform((float)k, (float)k);
            DrawSheet(g, doc, job, job.Sheets[sheet], printable, k);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Prints the job's sheets; reports each sheet printed, and stops at the next sheet when cancelled.</summary>
    public static void Print(PdfiumDocument doc, PrintJob job, IProgress<int>? progress, CancellationToken ct)
    {
        using var pd = new PrintDocument { DocumentName = job.DocumentName.Length > 0 ? job.DocumentName : "RALROVIA" };
        pd.PrintController = new StandardPrintController();
        var ps = pd.PrinterSettings;
        if (job.Printer.Length > 0) ps.PrinterName = job.Printer;
        if (!ps.IsValid) throw new InvalidOperationException(L.F("print.noprinter", job.Printer));
        ps.Copies = job.Copies;
        ps.Collate = job.Collate;
        ps.Duplex = ps.CanDuplex ? job.Duplex : Duplex.Simplex;
        if (ps.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName == job.PaperName) is { } paper)
            pd.DefaultPageSettings.PaperSize = paper;
        pd.DefaultPageSettings.Color = !job.Grayscale && ps.SupportsColor;

        int next = 0;
        pd.QueryPageSettings += (_, e) =>
        {
            if (next < job.Sheets.Count) e.PageSettings.Landscape = Landscape(doc, job, job.Sheets[next]);
        };
        pd.PrintPage += (_, e) =>
        {
            if (ct.IsCancellationRequested) { e.Cancel = true; return; }
            var g = e.Graphics!;
            var page = e.PageSettings;
            // Graphics start at the printer's hard margin; sheet positions are taken from the paper's corner.
            g.TranslateTransform(-page.HardMarginX, -page.HardMarginY);
            // PrintableArea and the hard margins already follow the sheet's orientation.
            DrawSheet(g, doc, job, job.Sheets[next], page.PrintableArea, PrintDpi / 100);
            next++;
            progress?.Report(next);
            e.HasMorePages = next < job.Sheets.Count;
        };
        if (job.Sheets.Count > 0) pd.Print();
    }

    private static bool Landscape(PdfiumDocument doc, PrintJob job, Sheet sheet) => job.Orientation switch
    {
        "landscape" => true,
        "portrait" => false,
        _ => SheetIsLandscape(doc, sheet),
    };

    /// <summary>
    /// Draws the sheet's pages into <paramref name="area"/>, one cell each; <paramref name="pxPerUnit"/> is the
    /// device pixels per hundredth of an inch, which sets the resolution the pages are rendered at.
    /// </summary>
    private static void DrawSheet(Graphics g, PdfiumDocument doc, PrintJob job, Sheet sheet, RectangleF area, double pxPerUnit)
    {
        float cw = area.Width / sheet.Cols, ch = area.Height / sheet.Rows;
        bool single = sheet.Cells.Length == 1;
        var options = (job.Annotations ? RenderOptions.Annotations | RenderOptions.FormFields : RenderOptions.None)
            | RenderOptions.Printing | (job.Grayscale ? RenderOptions.Grayscale : RenderOptions.None);
        for (int i = 0; i < sheet.Cells.Length; i++)
        {
            var cell = new RectangleF(area.X + i % sheet.Cols * cw, area.Y + i / sheet.Cols * ch, cw, ch);
            int index = sheet.Cells[i];
            if (job.CellBorders && !single) g.DrawRectangle(Pens.Gray, cell.X, cell.Y, cell.Width, cell.Height);
            if (index < 0 || index >= doc.PageCount) continue;

            var geo = doc.Geometry[index];
            // Points (1/72 in) to hundredths of an inch.
            float pw = (float)(geo.Width / 72 * 100), ph = (float)(geo.Height / 72 * 100);
            int turn = 0;
            if (job.AutoRotate && pw != ph && cw != ch && pw > ph != cw > ch) { (pw, ph) = (ph, pw); turn = 1; }
            // N-up and booklet cells always fit; a single page follows the scaling choice.
            float s = !single || job.Scale == PrintScale.Fit ? Math.Min(cw / pw, ch / ph)
                : job.Scale == PrintScale.Custom ? (float)(job.CustomPercent / 100) : 1f;
            var dest = new RectangleF(cell.X + (cw - pw * s) / 2, cell.Y + (ch - ph * s) / 2, pw * s, ph * s);

            int pixelWidth = Math.Max(1, (int)Math.Round(dest.Width * pxPerUnit));
            RenderedBitmap r = PdfiumThread.Invoke(() => doc.RenderPage(index, pixelWidth, options, turn));
            using Bitmap bmp = ToBitmap(r);
            var clip = g.Clip;
            g.SetClip(cell);
            g.DrawImage(bmp, dest);
            g.Clip = clip;
        }
    }

    /// <summary>PDFium's BGRA pixels (no row padding) as a 32-bit bitmap, whose rows are exactly 4 bytes a pixel.</summary>
    private static Bitmap ToBitmap(RenderedBitmap r)
    {
        var b = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        var data = b.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(r.Pixels, 0, data.Scan0, Math.Min(r.Pixels.Length, data.Stride * r.Height)); }
        finally { b.UnlockBits(data); }
        return b;
    }
}
