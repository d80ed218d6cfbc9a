using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Templates;

namespace RalroVia.Core.Conversion;

/// <summary>
/// <b>Text (UTF-8) → PDF</b>, A4. Tabulatoren werden zu vier Leerzeichen; die Zeilen
/// werden nach ihrer WinAnsi-Breite umbrochen, 52 Zeilen je Seite, unten rechts die Seitenzahl.
/// </summary>
public static class TextToPdf
{
    public static byte[] Build(string text, string title)
    {
        Fonts.EnsureResolver();
        using var doc = new PdfDocument();
        doc.Info.Title = title;
        var font = new XFont("Arial", 10.5);
        var small = new XFont("Arial", 8);
        // 481.88 pt is the A4 width of 595.28 minus a 56.7 pt margin on each side.
        var rows = TextWrap.Wrap(text.Replace("\t", "    "), 481.88, s => WinAnsiWidth(s));
        const int PerPage = 52;
        // Rounds up, and empty text still gives one page. Example: 53 rows give 2 pages.
        var pages = Math.Max(1, (rows.Count + PerPage - 1) / PerPage);
        for (var p = 0; p < pages; p++)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(595.28);
            page.Height = XUnit.FromPoint(841.89);
            using var g = XGraphics.FromPdfPage(page);
            // The last of 52 rows sits at 66.7 + 51 × 13.5 = 755.2 pt, above the page number at
            // 813.54.
            double y = 66.7;
            foreach (var line in rows.Skip(p * PerPage).Take(PerPage))
            {
                g.DrawString(line, font, XBrushes.Black, 56.7, y);
                y += 13.5;
            }
            g.DrawString($"{p + 1} / {pages}", small, XBrushes.Gray, 508.58, 813.54);
        }
        return PdfLow.Save(doc);
    }

    /// <summary>
    /// Zeilenbreite in WinAnsi-Metrik bei 10,5 pt, mit 2 % Puffer.
    /// </summary>
    static double WinAnsiWidth(string s) => WinAnsi.Measure(s, 10.5) * 1.02;
}
