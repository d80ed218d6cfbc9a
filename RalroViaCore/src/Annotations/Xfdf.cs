/*
 * Converts annotations between PDF bytes and XFDF XML. Export opens the PDF, walks each page's
 * annotation array, reads each entry into an AnnotSpec through AnnotWriter.Read with the page's
 * quarter-turn count, and writes one XML element per mapped subtype. Parse turns XFDF elements
 * back into AnnotSpec records, skipping unknown element names and pages outside the document.
 * Import counts the pages first so Parse can filter them, then passes the specs to
 * AnnotWriter.Add. The Names table serves both directions, so a subtype missing from it is neither
 * exported nor imported.
 */
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>
/// XFDF round-trip (Adobe XFDF 3.0). Export and import for the common set
/// (text, markup, shapes, ink, lines, stamps, free text, callout).
/// </summary>
public static class Xfdf
{
    /// <summary>
    /// Every element built by Export uses this namespace, while Parse matches only on local names,
    /// so input without the namespace is also read.
    /// </summary>
    static readonly XNamespace Ns = "http://ns.adobe.com/xfdf/";

    /// <summary>
    /// Parse looks subtypes up by value with a linear search, so element names here must stay
    /// unique.
    /// </summary>
    static readonly Dictionary<AnnotSubtype, string> Names = new()
    {
        [AnnotSubtype.Text] = "text", [AnnotSubtype.FreeText] = "freetext",
        [AnnotSubtype.Line] = "line", [AnnotSubtype.Square] = "square", [AnnotSubtype.Circle] = "circle",
        [AnnotSubtype.Polygon] = "polygon", [AnnotSubtype.PolyLine] = "polyline",
        [AnnotSubtype.Highlight] = "highlight", [AnnotSubtype.Underline] = "underline",
        [AnnotSubtype.StrikeOut] = "strikeout", [AnnotSubtype.Squiggly] = "squiggly",
        [AnnotSubtype.Stamp] = "stamp", [AnnotSubtype.Ink] = "ink",
        [AnnotSubtype.Caret] = "caret", [AnnotSubtype.Redact] = "redact",
    };

    /// <summary>
    /// Rounds to three decimals and formats with the invariant culture so the decimal separator is
    /// always a dot; for example, 12.34567 becomes "12.346".
    /// </summary>
    static string F(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null or unparsable text yields 0 instead of throwing, so malformed attributes quietly become
    /// zero.
    /// </summary>
    static double P(string? s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    public static string Export(byte[] pdf, string fileName = "")
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        var annots = new XElement(Ns + "annots");
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            // Division binds tighter than &, so this gives quarter turns in 0..3; Rotate 450 gives
            // 5 & 3 = 1, and -90 gives -1 & 3 = 3.
            var turns = page.Rotate / 90 & 3;
            var arr = PdfLow.Annots(page);
            for (var i = 0; i < arr.Elements.Count; i++)
            {
                var d = PdfLow.Dict(arr.Elements[i]);
                if (d is null) continue;
                var spec = AnnotWriter.Read(d, p, turns);
                // Skips entries that AnnotWriter.Read cannot interpret and subtypes with no XFDF
                // element name.
                if (spec is null || !Names.TryGetValue(spec.Subtype, out var el)) continue;
                var node = new XElement(Ns + el,
                    new XAttribute("page", p),
                    new XAttribute("rect", $"{F(spec.Rect.X)},{F(spec.Rect.Y)},{F(spec.Rect.Right)},{F(spec.Rect.MaxY)}"),
                    new XAttribute("color", spec.Color.Hex),
                    new XAttribute("title", spec.Author),
                    new XAttribute("name", spec.Name),
                    new XAttribute("opacity", F(spec.Opacity)),
                    new XAttribute("width", F(spec.BorderWidth)));
                if (spec.Subject.Length > 0) node.Add(new XAttribute("subject", spec.Subject));
                if (spec.Interior is { } ic) node.Add(new XAttribute("interior-color", ic.Hex));
                if (spec.Intent.Length > 0) node.Add(new XAttribute("intent", spec.Intent));
                var m = PdfLow.Str(d, "/M");
                if (m.Length > 0) node.Add(new XAttribute("date", m));
                // A reply link is written only when /IRT is an indirect reference to a dictionary,
                // and it carries the parent's /NM string.
                if (d.Elements["/IRT"] is PdfSharp.Pdf.Advanced.PdfReference irt &&
                    PdfLow.Dict(irt) is { } pd) node.Add(new XAttribute("inreplyto", PdfLow.Str(pd, "/NM")));
                if (spec.State.Length > 0) { node.Add(new XAttribute("state", spec.State)); node.Add(new XAttribute("statemodel", spec.StateModel)); }
                // Each quad becomes eight numbers, as the corner pairs (X,MaxY), (Right,MaxY),
                // (X,Y), (Right,Y).
                if (spec.Quads.Count > 0)
                    node.Add(new XAttribute("coords", string.Join(",", spec.Quads.SelectMany(q =>
                        new[] { q.X, q.MaxY, q.Right, q.MaxY, q.X, q.Y, q.Right, q.Y }).Select(F))));
                if (spec.Start is { } s && spec.End is { } en)
                {
                    node.Add(new XAttribute("start", F(s.X) + "," + F(s.Y)));
                    node.Add(new XAttribute("end", F(en.X) + "," + F(en.Y)));
                    node.Add(new XAttribute("head", spec.StartEnding.ToString()));
                    node.Add(new XAttribute("tail", spec.EndEnding.ToString()));
                }
                if (spec.Vertices.Count > 0)
                    node.Add(new XElement(Ns + "vertices", string.Join(";", spec.Vertices.Select(v => F(v.X) + "," + F(v.Y)))));
                if (spec.Ink.Count > 0)
                    node.Add(new XElement(Ns + "inklist", spec.Ink.Select(st =>
                        new XElement(Ns + "gesture", string.Join(";", st.Select(v => F(v.X) + "," + F(v.Y)))))));
                if (spec.Subtype == AnnotSubtype.Text)
                    node.Add(new XAttribute("icon", spec.Icon));
                if (spec.Subtype == AnnotSubtype.FreeText)
                    node.Add(new XElement(Ns + "defaultappearance", PdfLow.Str(d, "/DA")));
                if (spec.Callout.Count > 0)
                    node.Add(new XAttribute("callout", string.Join(",", spec.Callout.SelectMany(c => new[] { c.X, c.Y }).Select(F))));
                // Stamps reuse the icon attribute for their text, and Parse reads it back into
                // StampText for that subtype.
                if (spec.Subtype == AnnotSubtype.Stamp) node.Add(new XAttribute("icon", spec.StampText));
                if (spec.MeasureLabel.Length > 0) node.Add(new XAttribute("measure", spec.MeasureLabel));
                node.Add(new XElement(Ns + "contents", spec.Contents));
                annots.Add(node);
            }
        }
        // xml:space="preserve" keeps whitespace in contents and other text nodes.
        var root = new XElement(Ns + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"), annots);
        // The optional f element naming the source file is placed ahead of annots.
        if (fileName.Length > 0) root.AddFirst(new XElement(Ns + "f", new XAttribute("href", fileName)));
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString();
    }

    public static List<AnnotSpec> Parse(string xml, int pageCount)
    {
        var doc = XDocument.Parse(xml);
        var list = new List<AnnotSpec>();
        // Takes the first root child whose local name is annots; without one the result is an
        // empty list.
        var annots = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "annots");
        if (annots is null) return list;
        foreach (var e in annots.Elements())
        {
            // A name with no match yields the default key, value 0, which the next line discards.
            var st = Names.FirstOrDefault(kv => kv.Value == e.Name.LocalName).Key;
            if (st is 0) continue;
            // A missing page attribute parses as 0, and a fractional value is truncated by the
            // cast.
            var page = (int)P((string?)e.Attribute("page"));
            if (page < 0 || page >= pageCount) continue;
            var rr = ((string?)e.Attribute("rect") ?? "0,0,0,0").Split(',').Select(P).ToArray();
            // Only exactly four numbers form a rect; any other count gives an empty RectD.
            var rect = rr.Length == 4 ? RectD.FromPoints(rr[0], rr[1], rr[2], rr[3]) : new RectD();
            var quads = new List<RectD>();
            var co = ((string?)e.Attribute("coords") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(P).ToArray();
            // Reads groups of eight numbers and ignores a trailing partial group, so ten numbers
            // give one quad.
            for (var i = 0; i + 7 < co.Length; i += 8)
                quads.Add(RectD.FromPoints(
                    Math.Min(Math.Min(co[i], co[i + 2]), Math.Min(co[i + 4], co[i + 6])),
                    Math.Min(Math.Min(co[i + 1], co[i + 3]), Math.Min(co[i + 5], co[i + 7])),
                    Math.Max(Math.Max(co[i], co[i + 2]), Math.Max(co[i + 4], co[i + 6])),
                    Math.Max(Math.Max(co[i + 1], co[i + 3]), Math.Max(co[i + 5], co[i + 7]))));
            var contents = e.Elements().FirstOrDefault(c => c.Name.LocalName == "contents")?.Value ?? "";
            var verts = ParseList(e.Elements().FirstOrDefault(c => c.Name.LocalName == "vertices")?.Value);
            var ink = e.Elements().FirstOrDefault(c => c.Name.LocalName == "inklist");
            var strokes = ink is null ? new List<IReadOnlyList<PointD>>()
                : ink.Elements().Select(g => ParseList(g.Value)).ToList<IReadOnlyList<PointD>>();
            var callout = ((string?)e.Attribute("callout") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(P).ToArray();
            var fs = 12d;
            // Takes the font size from the token before Tf; "/Helv 9 Tf 0 g" gives 9, "/Helv 2 Tf"
            // gives 4 because of the floor, and a missing Tf keeps 12.
            var raw = (e.Elements().FirstOrDefault(c => c.Name.LocalName == "defaultappearance")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var ti = Array.IndexOf(raw, "Tf");
            if (ti > 0) fs = Math.Max(4, P(raw[ti - 1]));
            // A missing attribute parses as None; an unrecognised value leaves the enum at its
            // default.
            Enum.TryParse((string?)e.Attribute("head") ?? "None", out LineEnding head);
            Enum.TryParse((string?)e.Attribute("tail") ?? "None", out LineEnding tail);
            // Missing attributes fall back to red, opacity 1, width 1 and the Comment icon;
            // callout numbers are paired, so an odd trailing number is dropped.
            list.Add(new AnnotSpec
            {
                Subtype = st, Page = page, Rect = rect,
                Color = Rgb.FromHex((string?)e.Attribute("color") ?? "#ff0000"),
                Interior = e.Attribute("interior-color") is { } ie ? Rgb.FromHex(ie.Value) : null,
                Opacity = e.Attribute("opacity") is { } o ? P(o.Value) : 1,
                BorderWidth = e.Attribute("width") is { } wd ? P(wd.Value) : 1,
                Author = (string?)e.Attribute("title") ?? "",
                Subject = (string?)e.Attribute("subject") ?? "",
                Name = (string?)e.Attribute("name") ?? "",
                Intent = (string?)e.Attribute("intent") ?? "",
                Contents = contents,
                Quads = quads, Vertices = verts, Ink = strokes,
                Start = ParsePoint((string?)e.Attribute("start")),
                End = ParsePoint((string?)e.Attribute("end")),
                StartEnding = head, EndEnding = tail,
                Icon = (string?)e.Attribute("icon") ?? "Comment",
                StampText = st == AnnotSubtype.Stamp ? (string?)e.Attribute("icon") ?? "Stempel" : "",
                FontSize = fs,
                Callout = Enumerable.Range(0, callout.Length / 2).Select(i => new PointD(callout[2 * i], callout[2 * i + 1])).ToList(),
                State = (string?)e.Attribute("state") ?? "",
                StateModel = (string?)e.Attribute("statemodel") ?? "",
                MeasureLabel = (string?)e.Attribute("measure") ?? "",
            });
        }
        return list;
    }

    /// <summary>
    /// Expects "x,y;x,y" text; a segment without exactly two comma-separated parts is dropped, and
    /// unparsable numbers become 0.
    /// </summary>
    internal static List<PointD> ParseList(string? s) =>
        (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split(',')).Where(x => x.Length == 2)
        .Select(x => new PointD(P(x[0]), P(x[1]))).ToList();

    /// <summary>
    /// A point is returned only when the text holds exactly one pair; otherwise the result is null.
    /// </summary>
    internal static PointD? ParsePoint(string? s) => ParseList(s) is [var a] ? a : null;

    public static byte[] Import(byte[] pdf, string xml)
    {
        int pages;
        // The document is opened only to count pages and is disposed before parsing begins.
        using (var d = PdfLow.Open(pdf, PdfDocumentOpenMode.Import)) pages = d.PageCount;
        var specs = Parse(xml, pages);
        // When nothing parses, the original array is returned unchanged rather than a rewritten
        // copy.
        return specs.Count == 0 ? pdf : AnnotWriter.Add(pdf, specs);
    }
}
