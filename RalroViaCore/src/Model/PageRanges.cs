/*
 * Converts between page-range text and lists of zero-based page indices. ParseGroups splits the
 * text into parts and hands each one to ParsePart, which checks one-based numbers against the page
 * count and throws ParseException on any bad part; Parse flattens and deduplicates the groups, and
 * TryParse turns that exception into false. Format runs the other way, and EveryN and Filter build
 * or narrow index lists without parsing.
 */
namespace RalroVia.Core.Model;

public static class PageRanges
{
    public sealed class ParseException(string message) : ArgumentException(message)
    {
    }

    /// <summary>Parts separated by ',' or ';' — one zero-based page list per part.</summary>
    public static List<List<int>> ParseGroups(string text, int pageCount)
    {
        // A document with no pages is rejected up front, so every range check below has n of at
        // least 1.
        if (pageCount <= 0) throw new ParseException("empty document");
        // Blank parts are dropped, so "1,,3" gives two groups, while text holding only separators
        // or spaces gives none and throws.
        var groups = text.Split(',', ';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (groups.Count == 0) throw new ParseException("no pages");
        return groups.Select(p => ParsePart(p, pageCount)).ToList();
    }

    /// <summary>Parses singles, ranges 3-5 or 5-3, open ends 3- and -5, and "all". Dedup keeps order; case-insensitive.</summary>
    public static List<int> Parse(string text, int pageCount)
        => ParseGroups(text, pageCount).SelectMany(g => g).Distinct().ToList();

    public static bool TryParse(string text, int pageCount, out List<int> pages)
    {
        // On failure the out list is empty rather than partly filled.
        try { pages = Parse(text, pageCount); return true; }
        catch (ParseException) { pages = []; return false; }
    }

    private static List<int> ParsePart(string p, int n)
    {
        // "^k" counts from the last page ("^" alone is the last page).
        int Num(string x)
        {
            int r;
            if (x.StartsWith('^'))
            {
                // A lone "^" counts as 1, the last page; with n = 10, "^2" gives r = 2 and returns
                // page 9, still one-based.
                r = x.Length == 1 || !int.TryParse(x[1..], out int v) ? (x.Length == 1 ? 1 : throw new ParseException("not a number: " + x)) : v;
                if (r < 1 || r > n) throw new ParseException($"page {x} is outside 1-{n}");
                return n - r + 1;
            }
            if (!int.TryParse(x, out r)) throw new ParseException("not a number: " + x);
            if (r < 1 || r > n) throw new ParseException($"page {r} is outside 1-{n}");
            return r;
        }
        // Spaces go first and en or em dashes become '-', so "3 – 5" parses as "3-5".
        string s = p.Replace(" ", "").Replace('–', '-').Replace('—', '-');
        if (s.Equals("all", StringComparison.OrdinalIgnoreCase) || s == "*" || s.Equals("alle", StringComparison.OrdinalIgnoreCase))
            return Enumerable.Range(0, n).ToList();
        if (!s.Contains('-'))
            return [Num(s) - 1];
        // Only the first dash splits the part; an empty side means page 1 or page n, so "-5" is 1
        // to 5 and "3-" is 3 to n.
        int dash = s.IndexOf('-');
        string a = s[..dash], b = s[(dash + 1)..];
        int from = a.Length == 0 ? 1 : Num(a);
        int to = b.Length == 0 ? n : Num(b);
        var list = new List<int>();
        if (from <= to) for (int i = from; i <= to; i++) list.Add(i - 1);
        else for (int i = from; i >= to; i--) list.Add(i - 1);
        return list;
    }

    /// <summary>Splits into chunks of n pages in document order; n below 1 is rejected.</summary>
    public static List<List<int>> EveryN(int n, int pageCount)
    {
        if (n < 1) throw new ArgumentException("n must be at least 1");
        // The last chunk may be short: n = 3 over 7 pages gives [0,1,2], [3,4,5], [6].
        return Enumerable.Range(0, pageCount).Chunk(n).Select(c => c.ToList()).ToList();
    }

    /// <summary>Inverse of <see cref="Parse"/>, zero-based in, one-based out: [0,1,2,5,9] → "1-3,6,10".</summary>
    public static string Format(IEnumerable<int> pages)
    {
        // Input order and duplicates do not matter; the output always ascends.
        var sorted = pages.Distinct().OrderBy(x => x).ToList();
        if (sorted.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        int start = sorted[0], prev = sorted[0];
        void Flush()
        {
            if (sb.Length > 0) sb.Append(',');
            sb.Append(start + 1);
            // A run of one page writes just that number, with no dash.
            if (prev > start) sb.Append('-').Append(prev + 1);
        }
        for (int i = 1; i < sorted.Count; i++)
        {
            int v = sorted[i];
            if (v == prev + 1) { prev = v; continue; }
            Flush(); start = prev = v;
        }
        Flush();
        return sb.ToString();
    }

    /// <summary>
    /// Subset filter. "odd"/"even" count one-based page numbers; any other value keeps all pages.
    /// </summary>
    public static List<int> Filter(IEnumerable<int> pages, string subset) => subset switch
    {
        "odd" => pages.Where(p => ((p + 1) % 2) == 1).ToList(),
        "even" => pages.Where(p => ((p + 1) % 2) == 0).ToList(),
        _ => pages.ToList(),
    };
}
