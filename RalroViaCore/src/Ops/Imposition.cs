namespace RalroVia.Core.Ops;

public enum SheetLayout { PerSheet, Nup, Booklet }

/// <summary>Booklet printing: one-sided (all fronts, then all backs, for turning the stack by hand)
/// or two-sided with left-to-right or right-to-left binding.</summary>
public enum BookletSides { OneSided, LeftToRight, RightToLeft }

/// <summary>Places page indexes on printed sheets; a cell of -1 stays blank.</summary>
public static class Imposition
{
    /// <param name="order">N-up: 0 fills each row from left to right first, 1 each row from right to left, 2 each column top-down.</param>
    /// <param name="reverse">Print the sheets in reverse order.</param>
    public static List<Sheet> Sheets(IReadOnlyList<int> pages, SheetLayout layout, int perSheet, bool landscape,
        int order, bool reverse, BookletSides sides)
    {
        var sheets = new List<Sheet>();
        switch (layout)
        {
            case SheetLayout.Nup:
            {
                // The grid is as square as the count allows, its longer side along the sheet's
                // longer side: 6 gives 3 x 2 on landscape and 2 x 3 on portrait.
                var n = Math.Max(1, perSheet);
                var shortSide = (int)Math.Floor(Math.Sqrt(n));
                var longSide = (n + shortSide - 1) / shortSide;
                var (cols, rows) = landscape ? (longSide, shortSide) : (shortSide, longSide);
                for (var at = 0; at < pages.Count; at += n)
                {
                    var cells = Enumerable.Repeat(-1, cols * rows).ToArray();
                    for (var k = 0; k < n && at + k < pages.Count; k++)
                        cells[order switch { 1 => k / cols * cols + cols - 1 - k % cols, 2 => k % rows * cols + k / rows, _ => k }] = pages[at + k];
                    sheets.Add(new Sheet(cells, cols, rows));
                }
                break;
            }
            case SheetLayout.Booklet:
            {
                // Saddle stitch: the page count is padded to a multiple of 4; sheet i carries the
                // outermost remaining pair on its front (last, first) and the next pair on its back.
                var n = (pages.Count + 3) / 4 * 4;
                int At(int i) => i < pages.Count ? pages[i] : -1;
                var fronts = new List<Sheet>();
                var backs = new List<Sheet>();
                for (var i = 0; i < n / 4; i++)
                {
                    int[] front = [At(n - 1 - 2 * i), At(2 * i)], back = [At(2 * i + 1), At(n - 2 - 2 * i)];
                    if (sides == BookletSides.RightToLeft) { Array.Reverse(front); Array.Reverse(back); }
                    fronts.Add(new Sheet(front, 2, 1));
                    backs.Add(new Sheet(back, 2, 1));
                }
                if (sides == BookletSides.OneSided) { sheets.AddRange(fronts); sheets.AddRange(backs); }
                else for (var i = 0; i < fronts.Count; i++) { sheets.Add(fronts[i]); sheets.Add(backs[i]); }
                break;
            }
            default:
                sheets.AddRange(pages.Select(p => new Sheet([p], 1, 1)));
                break;
        }
        if (reverse) sheets.Reverse();
        return sheets;
    }
}
