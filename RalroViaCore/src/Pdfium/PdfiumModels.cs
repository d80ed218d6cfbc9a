namespace RalroVia.Core.Pdfium;

/// <summary>
/// Character indices are shared: positions from Boxes are passed to Range and WordAt, which index
/// Text.
/// </summary>
public sealed class PageText
{
    public required int PageIndex { get; init; }

    /// <summary>All characters on the page.</summary>
    public required string Text { get; init; }

    /// <summary>Bounding box of each character (PDF user-space, y-up).</summary>
    public required RectD[] Boxes { get; init; }

    /// <summary>Approximate font size per character.</summary>
    public required float[] FontSizes { get; init; }

    // ── geometry queries (used by text-model selection) ────────────────

    /// <summary>Index of the character whose box contains (x,y), preferring the
    /// nearest within <paramref name="tolerance"/> PDF units; -1 if none.</summary>
    public int HitTest(double x, double y, double tolerance = 4.0)
    {
        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < Boxes.Length; i++)
        {
            var r = Boxes[i];
            if (r.IsEmpty) continue;
            double dx = x < r.X ? r.X - x : x > r.Right ? x - r.Right : 0;
            double dy = y < r.Y ? r.Y - y : y > r.MaxY ? y - r.MaxY : 0;
            // Weight vertical distance more so clicks snap to the right line.
            double d = dx * dx + dy * dy * 4;
            if (d < bestD) { bestD = d; best = i; }
        }
        // A hit inside a box scores zero. Since vertical distance is weighted by 4, the cutoff
        // allows twice the tolerance sideways: with 4.0, up to 8 units horizontally or 4
        // vertically.
        return bestD <= tolerance * tolerance * 4 ? best : -1;
    }

    /// <summary>Index of the character nearest (x,y), used for drags.</summary>
    public int Nearest(double x, double y)
    {
        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < Boxes.Length; i++)
        {
            var r = Boxes[i];
            if (r.IsEmpty) continue;
            double cx = r.X + r.W / 2, cy = r.Y + r.H / 2;
            double dy = y < r.Y ? r.Y - y : y > r.MaxY ? y - r.MaxY : 0;
            double dx = x < r.X ? r.X - x : x > r.Right ? x - r.Right : 0;
            // A vertical gap costs 16 times a horizontal one. The tiny centre-distance terms only
            // break ties, such as a point inside overlapping boxes. Returns -1 only when every box
            // is empty.
            double d = dx * dx + dy * dy * 16 + (cx - x) * (cx - x) * 0.001 + (cy - y) * (cy - y) * 0.001;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Merged highlight rectangles for the selection [start,end] inclusive,
    /// grouped into one rect per visual line so each generates a QuadPoints entry.</summary>
    public List<RectD> LineRects(int start, int end)
    {
        var result = new List<RectD>();
        if (start > end) (start, end) = (end, start);
        start = Math.Max(0, start);
        end = Math.Min(Boxes.Length - 1, end);

        RectD cur = default;
        bool open = false;
        for (int i = start; i <= end; i++)
        {
            var b = Boxes[i];
            if (b.IsEmpty) continue;
            // A box starting more than its own height left of the open rect begins a new rect even
            // on the same line.
            if (open && SameLine(cur, b) && b.X >= cur.X - b.H)
            {
                cur = cur.Union(b);
            }
            else
            {
                if (open) result.Add(cur);
                cur = b;
                open = true;
            }
        }
        if (open) result.Add(cur);
        return result;
    }

    /// <summary>
    /// Requires vertical overlap above half the shorter height, e.g. more than 4 for heights 10 and
    /// 8.
    /// </summary>
    static bool SameLine(RectD a, RectD b)
        => Math.Min(a.MaxY, b.MaxY) - Math.Max(a.Y, b.Y) > Math.Min(a.H, b.H) * 0.5;

    public string Range(int start, int end)
    {
        if (start > end) (start, end) = (end, start);
        start = Math.Clamp(start, 0, Text.Length);
        // Clamping end to -1 lets an empty Text yield an empty string.
        end = Math.Clamp(end, -1, Text.Length - 1);
        return end >= start ? Text.Substring(start, end - start + 1) : "";
    }

    public (int a, int b) WordAt(int i)
    {
        if (i < 0 || i >= Text.Length) return (i, i);
        int a = i, b = i;
        while (a > 0 && char.IsLetterOrDigit(Text[a - 1])) a--;
        while (b < Text.Length - 1 && char.IsLetterOrDigit(Text[b + 1])) b++;
        return (a, b);
    }

    public IEnumerable<int> CharsIn(RectD r)
    {
        for (int i = 0; i < Boxes.Length; i++)
        {
            var b = Boxes[i];
            // A character counts when its box centre lies inside r.
            if (!b.IsEmpty && r.Contains(b.X + b.W / 2, b.Y + b.H / 2))
                yield return i;
        }
    }
}

public sealed record SearchHit(int PageIndex, int CharIndex, int Length, IReadOnlyList<RectD> Rects, string Context);

public sealed record AttachmentInfo(int Index, string Name, long Size);

public sealed record SignatureRaw(int Index, int[] ByteRange, byte[] Contents, string? SubFilter, string? Reason, string? Time);
