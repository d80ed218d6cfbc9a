/*
 * Converts the colour operators of a PDF's page content, form XObjects and annotation appearance
 * streams to gray, and returns the edited bytes with a count report. ToGray walks the selected
 * pages and rewrites each page's content through Rewrite. It then follows the page resources and
 * /AP entries into Form, which rewrites form streams in place and recurses through Resources. A
 * single identity set of handled dictionaries is shared by all these calls, and the counters are
 * passed by ref through every call until they fill the Report.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Conversion;

/// <summary>
/// Farbmodus → nur Grau.
///
/// • Farb-Operatoren rg/RG und k/K → Grau-Operator g/G mit der Luminanz
///   0,299R+0,587G+0,114B (bei CMYK: 1 − min(1, 0,299C+0,587M+0,114Y+K)).
/// • cs/CS mit DeviceRGB oder DeviceCMYK → DeviceGray; andere Farbräume außer
///   DeviceGray und Pattern werden als übersprungen gezählt.
/// • sc/scn/SC/SCN nur dann, wenn ein umgestelltes cs/CS voranging — dann
///   ist die Quelle bekannt und die Zahl der Operanden eindeutig.
/// • Shading-`sh` wird nicht umgefärbt, nur als übersprungen gezählt.
///
/// Form-XObjects und Appearance-Streams der Annotationen werden rekursiv
/// umgeschrieben; der Satz bereits bearbeiteter Objekte schützt vor doppelter
/// Bearbeitung gemeinsam genutzter Ressourcen.
/// </summary>
public static partial class Recolor
{
    /// <param name="pages">0-basiert; null = alle.</param>
    public static (byte[] Data, Report Report) ToGray(byte[] pdf, IReadOnlyCollection<int>? pages = null)
    {
        // These counters are shared by ref with Resources and Form. streams counts rewritten
        // content streams, ops counts replaced operators, images counts images that Image reports
        // as converted, and skipped counts unreadable streams and colour constructs left as they
        // were.
        int streams = 0, ops = 0, images = 0, skipped = 0;
        var data = PdfLow.Edit(pdf, doc =>
        {
            // Identity rather than contents decides whether a dictionary was already seen, so two
            // equal but separate dictionaries are each handled.
            var done = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            for (var p = 0; p < doc.PageCount; p++)
            {
                // An empty collection selects no page, and indices outside the page range never
                // match.
                if (pages is not null && !pages.Contains(p)) continue;
                var page = doc.Pages[p];
                try
                {
                    // The page content is parsed as one sequence. It is written back as a single
                    // new compressed stream that replaces /Contents.
                    var seq = ContentReader.ReadContent(page);
                    var (o, sp) = Rewrite(seq);
                    ops += o; skipped += sp;
                    var content = seq.ToContent();
                    var st = PdfLow.Stream(doc, content, compress: true);
                    page.Elements["/Contents"] = st.Reference;
                    streams++;
                }
                catch (ContentReaderException) { skipped++; }
                // Resources are followed even when the page content could not be read.
                var res = PdfLow.Dict(page.Elements["/Resources"]);
                if (res is not null) Resources(doc, res, done, ref streams, ref ops, ref images, ref skipped);
                // Each /AP entry is either a stream itself or a dictionary of appearance states
                // whose values are streams, and both shapes are handed to Form.
                if (PdfLow.Array(page.Elements["/Annots"]) is { } annots)
                    foreach (var ao in annots)
                        if (PdfLow.Dict(ao) is { } ann && PdfLow.Dict(ann.Elements["/AP"]) is { } ap)
                            foreach (var k in ap.Elements.Keys)
                            {
                                var ent = PdfLow.Resolve(ap.Elements[k]);
                                if (ent is PdfDictionary { Stream: not null } es)
                                    Form(doc, es, done, ref streams, ref ops, ref images, ref skipped);
                                else if (ent is PdfDictionary norm)
                                    foreach (var zk in norm.Elements.Keys)
                                        if (PdfLow.Dict(norm.Elements[zk]) is { Stream: not null } rs)
                                            Form(doc, rs, done, ref streams, ref ops, ref images, ref skipped);
                            }
            }
        });
        return (data, new Report(streams, ops, images, skipped));
    }

    static void Resources(PdfDocument doc, PdfDictionary res, HashSet<PdfDictionary> done,
        ref int streams, ref int ops, ref int images, ref int skipped)
    {
        // Only XObject resources are followed; no other resource category is visited.
        if (PdfLow.Dict(res.Elements["/XObject"]) is not { } xo) return;
        foreach (var k in xo.Elements.Keys)
        {
            // done.Add returns false for a dictionary already handled, so it is skipped here.
            if (PdfLow.Dict(xo.Elements[k]) is not { } f || !done.Add(f)) continue;
            var sub = PdfLow.Str(f, "/Subtype");
            if (sub == "Image")
            {
                // An image counts only when Image returns true.
                if (Image(f)) images++;
                continue;
            }
            if (sub != "Form") continue;
            Form(doc, f, done, ref streams, ref ops, ref images, ref skipped);
        }
    }

    static void Form(PdfDocument doc, PdfDictionary f, HashSet<PdfDictionary> done,
        ref int streams, ref int ops, ref int images, ref int skipped)
    {
        // Marking the form before recursing means a resource chain that leads back to this form
        // stops in Resources. The annotation path calls Form without checking the set first.
        done.Add(f);
        try
        {
            // The decoded bytes are parsed, so the original filter does not matter here.
            var seq = ContentReader.ReadContent(f.Stream.UnfilteredValue);
            var (o, sp) = Rewrite(seq);
            ops += o; skipped += sp;
            var content = seq.ToContent();
            using var ms = new MemoryStream();
            // leaveOpen is true and the inner using block ends before ToArray, so zlib has flushed
            // everything into the still-open MemoryStream.
            using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                z.Write(content);
            f.Stream.Value = ms.ToArray();
            // The new data is plain Flate. Any previous /DecodeParms would no longer describe it,
            // so that entry is removed.
            f.Elements["/Filter"] = new PdfName("/FlateDecode");
            f.Elements.Remove("/DecodeParms");
            streams++;
        }
        catch (ContentReaderException) { skipped++; }
        // The form's own resources are visited even if its content failed to parse.
        if (PdfLow.Dict(f.Elements["/Resources"]) is { } res)
            Resources(doc, res, done, ref streams, ref ops, ref images, ref skipped);
    }

    /// 0,299/0,587/0,114 — die ITU-Luminanz.
    static double Gray(double r, double g, double b)
        => Math.Clamp(0.299 * r + 0.587 * g + 0.114 * b, 0, 1);

    /// <summary>
    /// Example: C=0.2, M=0.4, Y=0, K=0.1 gives 0.06+0.2348+0+0.1=0.3948, so the gray value is
    /// 0.6052.
    /// </summary>
    static double GrayCmyk(double c, double m, double y, double k)
        => Math.Clamp(1 - Math.Min(1, 0.299 * c + 0.587 * m + 0.114 * y + k), 0, 1);

    /// <summary>
    /// An operand that is not a number counts as 0.
    /// </summary>
    static double Num(CObject o)
        => o is CReal r ? r.Value : o is CInteger i ? i.Value : 0;

    /// <summary>
    /// Returns the number of operators replaced and the number counted as skipped. Nested sequences
    /// are rewritten recursively, and each nesting level starts from the enclosing level's colour spaces.
    /// </summary>
    static (int Ops, int Skipped) Rewrite(CSequence seq)
        => Rewrite(seq, "DeviceGray", "DeviceGray");

    /// <summary>
    /// fill and stroke are passed by value, so a colour-space change inside a nested sequence does
    /// not carry over to the enclosing level.
    /// </summary>
    static (int Ops, int Skipped) Rewrite(CSequence seq, string fill, string stroke)
    {
        int ops = 0, skipped = 0;
        for (var i = 0; i < seq.Count; i++)
        {
            // Nested blocks such as inline images or BT/ET come back as subsequences and are
            // walked starting from the current colour-space state.
            if (seq[i] is CSequence s)
            {
                var (o, sp) = Rewrite(s, fill, stroke);
                ops += o; skipped += sp;
                continue;
            }
            if (seq[i] is not COperator co) continue;
            var l = co.Operands;
            switch (co.Name)
            {
                // Example: 1 0 0 rg becomes 0.299 g. An operand count other than three leaves the
                // operator unchanged.
                case "rg" or "RG" when l.Count == 3:
                    seq[i] = GrayOp(co.Name == "rg" ? "g" : "G",
                        Gray(Num(l[0]), Num(l[1]), Num(l[2])));
                    ops++;
                    break;
                case "k" or "K" when l.Count == 4:
                    seq[i] = GrayOp(co.Name == "k" ? "g" : "G",
                        GrayCmyk(Num(l[0]), Num(l[1]), Num(l[2]), Num(l[3])));
                    ops++;
                    break;
                // The state becomes the marker "DeviceGray*" plus the source space, so that later
                // sc/scn operands can be read as RGB or CMYK. Example: after /DeviceRGB cs, 0 0 1
                // sc becomes 0.114 sc.
                case "cs" or "CS" when l.Count == 1 && l[0] is CName n:
                    var nm = n.Name.TrimStart('/');
                    if (nm is "DeviceRGB" or "DeviceCMYK")
                    {
                        var op = OpCodes.OperatorFromName(co.Name);
                        op.Operands.Add(new CName("/DeviceGray"));
                        seq[i] = op;
                        nm = "DeviceGray*" + nm;
                        ops++;
                    }
                    else if (nm != "DeviceGray" && nm != "Pattern")
                        skipped++;
                    if (co.Name == "cs") fill = nm; else stroke = nm;
                    break;
                // When surface returns null, no case matches and the operator stays as written.
                case "sc" or "SC" or "scn" or "SCN"
                    when surface(l, co.Name is "sc" or "scn" ? fill : stroke) is { } gray:
                    var op2 = OpCodes.OperatorFromName(co.Name);
                    op2.Operands.Add(new CReal { Value = gray });
                    seq[i] = op2;
                    ops++;
                    break;
                case "sh":
                    skipped++;
                    break;
            }
        }
        return (ops, skipped);

        double? surface(CSequence l, string src)
        {
            // A name operand, such as a pattern, makes the whole operator ineligible.
            if (!l.Cast<CObject>().All(o => o is CReal or CInteger)) return null;
            return src switch
            {
                "DeviceGray*DeviceRGB" when l.Count == 3 => Gray(Num(l[0]), Num(l[1]), Num(l[2])),
                "DeviceGray*DeviceCMYK" when l.Count == 4 => GrayCmyk(Num(l[0]), Num(l[1]), Num(l[2]), Num(l[3])),
                _ => null,
            };
        }
    }

    static COperator GrayOp(string name, double v)
    {
        var op = OpCodes.OperatorFromName(name);
        // Four decimals keep the written operand short.
        op.Operands.Add(new CReal { Value = Math.Round(v, 4) });
        return op;
    }

    /// <summary>
    /// Totals collected over all pages, forms and appearance streams in one call.
    /// </summary>
    public sealed record Report(int Streams, int Operators, int Images, int Skipped);
}
