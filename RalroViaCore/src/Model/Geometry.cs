using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Model;

/// <summary>
/// Rectangle in view pixels, top-left origin.
/// </summary>
public readonly record struct LayoutRect(double X, double Y, double W, double H)
{
    /// <summary>
    /// Right and Bottom are exclusive edges, so rects that only touch do not intersect.
    /// </summary>
    public double Right => X + W;
    public double Bottom => Y + H;

    /// <summary>
    /// Strict comparisons: a zero-width or zero-height rect never intersects anything.
    /// </summary>
    public bool Intersects(double x, double y, double w, double h)
        => X < x + w && x < Right && Y < y + h && y < Bottom;
}

/// <summary>
/// Arranges pages for a viewport. Device pixels per PDF point at 100 % zoom; the UI scales
/// Rects by its Zoom.
/// </summary>
public sealed class PageLayout
{
    /// <summary>At 100 % one PDF point shows as 1.33 view pixels.</summary>
    public const double DipPerPoint = 96.0 / 72.0;

    /// <summary>
    /// sizes are page widths and heights in PDF points, indexed by page; currentPage is zero-based
    /// and only matters in the paged modes.
    /// </summary>
    public PageLayout(IReadOnlyList<(double W, double H)> sizes, LayoutMode mode, bool coverPage,
                      int currentPage, double gap = 12, double margin = 16)
    {
        Mode = mode;
        CoverPage = coverPage;
        Gap = gap;
        Margin = margin;

        int n = sizes.Count;
        Rects = new LayoutRect[n];

        // Rows of page indices: one per view line.
        var rows = new List<int[]>();
        bool spreads = mode is LayoutMode.TwoPages or LayoutMode.TwoPagesContinuous;
        if (spreads)
        {
            int i = 0;
            // With a cover, page 0 sits alone and the pairs start at 1; without one, pairs start
            // at 0.
            if (coverPage && n > 0) { rows.Add(new[] { 0 }); i = 1; }   // cover, then 2-3, 4-5…
            while (i < n)
            {
                // An odd page left over at the end forms a row of its own.
                rows.Add(i + 1 < n ? new[] { i, i + 1 } : new[] { i });
                i += 2;
            }
        }
        else for (int i = 0; i < n; i++) rows.Add(new[] { i });        // One page / Continuous
        // After this, Rects of pages not in the kept row stay default (all zero), so callers go
        // through Shown or IsShown.
        if (mode is LayoutMode.TwoPages or LayoutMode.OnePage)
        {
            // Paged modes keep only the row holding the current page.
            int cur = Math.Clamp(currentPage, 0, Math.Max(0, n - 1));
            rows = rows.Where(r => r.Contains(cur)).Take(1).ToList();
        }

        double maxRow = 0;
        var rowW = new List<(double W, double H)>();
        foreach (var r in rows)
        {
            // Row width includes the gaps between its pages, e.g. two 612 pt pages: 816 + 816 + 12
            // = 1644 px.
            double w = r.Sum(p => sizes[p].W * DipPerPoint) + (r.Length - 1) * gap;
            double h = r.Max(p => sizes[p].H * DipPerPoint);
            rowW.Add((w, h));
            maxRow = Math.Max(maxRow, w);
        }
        // Spreads size the document to two of the widest page, so both columns stay fixed.
        double contentW = spreads
            ? Enumerable.Range(0, n).Select(p => sizes[p].W * DipPerPoint).DefaultIfEmpty(0).Max() * 2 + gap
            : maxRow;
        // In spread modes docW is at least two widest pages plus the gutter, so a single-page row
        // never shifts the columns.
        double docW = Math.Max(maxRow, spreads ? contentW : 0);
        // x0 is the running Y position of the next row, starting below the top margin.
        double x0 = margin;
        var shown = new List<int>();
        for (int ri = 0; ri < rows.Count; ri++)
        {
            int[] row = rows[ri];
            var (rw, rh) = rowW[ri];
            // A page alone in a spread keeps its column beside the gutter; the cover goes right.
            if (spreads && row.Length == 1)
            {
                double half = docW / 2;
                double w = sizes[row[0]].W * DipPerPoint;
                // Without a cover even indices go left and odd right; with a cover the parity
                // flips, so page 1 stays left and 2 right.
                bool right = coverPage ? row[0] % 2 == 0 : row[0] % 2 == 1;
                if (coverPage && row[0] == 0) right = true;
                // Left pages end half a gap before the centre line, right pages start half a gap
                // after it.
                double x = margin + (right ? half + gap / 2 : half - gap / 2 - w);
                double y = x0 + (rh - sizes[row[0]].H * DipPerPoint) / 2;
                Rects[row[0]] = new LayoutRect(x, y, w, sizes[row[0]].H * DipPerPoint);
                shown.Add(row[0]);
                // Rows advance by their tallest page plus one gap; the trailing gap is removed
                // from Height below.
                x0 += rh + gap;
                continue;
            }
            // Rows narrower than docW are centred horizontally.
            double cx = margin + (docW - rw) / 2;
            foreach (int p in row)
            {
                double w = sizes[p].W * DipPerPoint;
                double h = sizes[p].H * DipPerPoint;
                // Pages of differing heights are centred vertically in their row.
                Rects[p] = new LayoutRect(cx, x0 + (rh - h) / 2, w, h);
                shown.Add(p);
                cx += w + gap;
            }
            x0 += rh + gap;
        }
        Shown = shown.ToArray();
        Width = docW + 2 * margin;
        // Trailing gap swapped for the bottom margin; an empty layout is still 2 × margin tall.
        Height = Math.Max(x0 - gap + margin, 2 * margin);
    }

    public LayoutMode Mode { get; }
    public bool CoverPage { get; }
    public double Gap { get; }
    public double Margin { get; }
    public LayoutRect[] Rects { get; }
    /// <summary>Page indices actually displayed — all of them in continuous modes, one row in the paged ones.</summary>
    public int[] Shown { get; }
    public double Width { get; }
    public double Height { get; }

    /// <summary>
    /// Continuous modes report every page shown without scanning Shown; paged modes check the kept
    /// row.
    /// </summary>
    public bool IsShown(int page) => Mode is LayoutMode.Continuous or LayoutMode.TwoPagesContinuous || Shown.Contains(page);

    /// <summary>Page under a point, or the nearest shown page (<paramref name="nearest"/>). -1 for none.</summary>
    public int PageAt(double x, double y, bool nearest = false)
    {
        int best = -1;
        double bestD = double.MaxValue;
        foreach (int p in Shown)
        {
            var r = Rects[p];
            // Edges are inclusive here, so a point on a shared border goes to the first page in
            // Shown order.
            if (x >= r.X && x <= r.Right && y >= r.Y && y <= r.Bottom) return p;
            if (!nearest) continue;
            // Distance to the rect is zero along an axis where the point lies inside its span;
            // squared distance suffices for comparison.
            double dx = x < r.X ? r.X - x : x > r.Right ? x - r.Right : 0;
            double dy = y < r.Y ? r.Y - y : y > r.Bottom ? y - r.Bottom : 0;
            double d = dx * dx + dy * dy;
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    /// <summary>Pages intersecting the viewport, top to bottom. Binary search on Y (Shown is Y-sorted).</summary>
    public IEnumerable<int> Visible(double x, double y, double w, double h)
    {
        // start ends as the first index whose Bottom is at or below y, assuming Bottom grows with
        // index.
        int lo = 0, hi = Shown.Length - 1, start = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (Rects[Shown[mid]].Bottom < y) { lo = mid + 1; start = lo; } else hi = mid - 1;
        }
        // Stepping back two rows catches the other page of a spread row, which may be shorter and
        // end above y.
        start = Math.Max(0, start - 2);
        for (int i = start; i < Shown.Length; i++)
        {
            var r = Rects[Shown[i]];
            // Once a row starts below the viewport nothing further can intersect it, so the scan
            // stops.
            if (r.Y > y + h) break;
            if (r.Intersects(x, y, w, h)) yield return Shown[i];
        }
    }

    /// <summary>The visible page covering the largest area of the upper part of the viewport.</summary>
    public int CurrentPage(double x, double y, double w, double h)
    {
        // With no visible page this falls back to the first shown page, or 0 for an empty layout.
        int best = Shown.Length > 0 ? Shown[0] : 0;
        double bestA = -1;
        foreach (int p in Visible(x, y, w, h))
        {
            var r = Rects[p];
            // Only the upper 60 % of the viewport counts.
            double heightIn = Math.Min(r.Bottom, y + h * 0.6) - Math.Max(r.Y, y);
            double widthIn = Math.Min(r.Right, x + w) - Math.Max(r.X, x);
            double a = Math.Max(0, heightIn) * Math.Max(0, widthIn);
            if (a > bestA) { bestA = a; best = p; }
        }
        return best;
    }
}
