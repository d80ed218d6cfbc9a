/*
 * Converts chosen pages of a PDF into an .xlsx workbook held in memory. Convert reads each page
 * with PdfPig and hands it to Grid, which rebuilds the page's words into rows and columns. Grid
 * groups words into lines by vertical centre, joins close words into cells by horizontal gap, and
 * clusters cell left edges into column starts shared by the whole page. Convert then writes one
 * worksheet per page, with Normalize deciding which cells become numbers and Col producing the
 * column letters.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Page = UglyToad.PdfPig.Content.Page;

// Table export: words are grouped into lines by their y-coordinate; columns are found by clustering
// the cells' left-hand coordinates across the page. This is a heuristic approach suitable for exports.
namespace RalroVia.Core.Conversion;

public static class ExcelExport
{
    /// <summary>An .xlsx with one worksheet per page ("Seite n"), each holding that page's <see cref="Grid"/>;
    /// cells that read as numbers are stored as numbers.</summary>
    public static byte[] Convert(byte[] pdf, IReadOnlyList<int> pages)
    {
        using var ms = new MemoryStream();
        using (var xlsx = SpreadsheetDocument.Create(ms, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var book = xlsx.AddWorkbookPart();
            book.Workbook = new Workbook(new Sheets());
            using var pig = PdfDocument.Open(pdf);
            uint id = 1;
            foreach (var p in pages)
            {
                var data = new SheetData();
                uint r = 1;
                // Page indices in pages are zero-based and PdfPig pages are one-based, hence p +
                // 1; r counts every grid row, so spreadsheet rows follow Grid's order with no
                // gaps.
                foreach (var row in Grid(pig.GetPage(p + 1)))
                {
                    var line = new Row { RowIndex = r };
                    for (int c = 0; c < row.Length; c++)
                    {
                        // Empty column slots produce no cell, so the row stays sparse rather than
                        // holding blank strings.
                        if (row[c] is not { } text) continue;
                        var cell = new Cell { CellReference = Col(c) + r };
                        var n = Normalize(text);
                        // The normalized text is what is stored, so "1.234,50 €" is written as the
                        // number 1234.50, while text that fails to parse keeps its original form.
                        if (n.Length > 0 && decimal.TryParse(n, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                        {
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue(n);
                        }
                        else
                        {
                            cell.DataType = CellValues.InlineString;
                            cell.InlineString = new InlineString(new Text(text));
                        }
                        line.Append(cell);
                    }
                    data.Append(line);
                    r++;
                }
                var part = book.AddNewPart<WorksheetPart>();
                part.Worksheet = new Worksheet(data);
                book.Workbook.Sheets!.Append(new Sheet { Id = book.GetIdOfPart(part), SheetId = id++, Name = $"Seite {p + 1}" });
            }
        }
        // The stream is read only after the using block ends, because the package is written to
        // the stream when the document is disposed.
        return ms.ToArray();
    }

    static string Normalize(string s)
    {
        // Example: "12,5 %" becomes "12,5"; the comma comes after the last dot (-1), so the result
        // is "12.5"; "1,234.56" loses its comma and becomes "1234.56".
        s = s.Trim().Replace("€", "").Replace("%", "").Trim();
        // decimal comma when separator is last; otherwise comma = thousands separator
        int lastDot = s.LastIndexOf('.');
        if (s.LastIndexOf(',') > lastDot)
            s = s.Replace(".", "").Replace(',', '.');
        else
            s = s.Replace(",", "");
        return s;
    }

    static string Col(int c)
    {
        string s = ""; c++;
        // Bijective base 26: 0 gives "A" and 25 gives "Z"; for 26, c becomes 27, which yields 'A',
        // then c becomes 1, which yields another 'A', giving "AA".
        for (; c > 0; c = (c - 1) / 26) { s = (char)('A' + (c - 1) % 26) + s; }
        return s;
    }

    public static List<string[]> Grid(Page page)
    {
        // PDF y grows upward, so a descending bottom edge reads top to bottom, with ties going
        // left to right.
        var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();

        var lines = new List<List<Word>>();
        foreach (var w in words)
        {
            double yc = (w.BoundingBox.Top + w.BoundingBox.Bottom) / 2;
            double tol = Math.Max(2, w.BoundingBox.Height);
            var last = lines.LastOrDefault();
            // Only the line's first word is compared, with tolerance 0.6 × max(2, height); at
            // height 10, a word joins when its centre lies within 6 units.
            if (last is not null && Math.Abs((last[0].BoundingBox.Top + last[0].BoundingBox.Bottom) / 2 - yc) < tol * 0.6)
                last.Add(w);
            else lines.Add(new List<Word> { w });
        }

        var lineCells = lines.Select(l =>
        {
            var cs = new List<(double Left, string Text)>();
            var ordered = l.OrderBy(w => w.BoundingBox.Left).ToList();
            var cell = new StringBuilder(); double? start = null; double prevRight = double.NegativeInfinity;
            foreach (var w in ordered)
            {
                // The gap threshold is 1.6 average character widths: for a five-letter word 25
                // units wide it is 8 units, and a wider gap starts a new cell.
                double charW = w.BoundingBox.Width / Math.Max(1, w.Text.Length);
                if (cell.Length > 0 && w.BoundingBox.Left - prevRight > charW * 1.6)
                {
                    cs.Add((start!.Value, cell.ToString())); cell.Clear();
                }
                if (cell.Length == 0) start = w.BoundingBox.Left; else cell.Append(' ');
                cell.Append(w.Text);
                prevRight = w.BoundingBox.Right;
            }
            if (cell.Length > 0) cs.Add((start!.Value, cell.ToString()));
            return cs;
        }).ToList();

        // column boundaries: cluster by cell left-hand coordinates (increasing order)
        var starts = new List<double>();
        // Each start is compared with the last accepted start, not the previous x: lefts 100, 108
        // and 115 yield starts 100 and 115.
        foreach (var x in lineCells.SelectMany(c => c.Select(t => t.Left)).OrderBy(x => x))
            if (starts.Count == 0 || x - starts[^1] > 12) starts.Add(x);

        return lineCells.Select(cells =>
        {
            var row = new string[Math.Max(1, starts.Count)];
            foreach (var (left, text) in cells)
            {
                int ci = 0;
                // The last start no more than 6 units right of the cell's left edge wins; a cell
                // left of every start lands in column 0, and cells sharing a column are joined
                // with a space.
                for (int i = 0; i < starts.Count; i++) if (starts[i] <= left + 6) ci = i;
                row[ci] = row[ci] is null ? text : row[ci] + " " + text;
            }
            return row;
        }).ToList();
    }
}
