/*
 * Removes chosen annotations from a PDF and draws their normal appearance streams directly into
 * page content. The FlattenAll, FlattenSelected and FlattenPages methods only differ in the
 * predicate they hand to Run. Run, inside PdfLow.Edit, walks each page's /Annots array and turns
 * each picked annotation's appearance into a form XObject. It places that XObject with a "q cm Do
 * Q" snippet fitted to /Rect. It then wraps the old content in q/Q, appends the snippets and
 * removes the picked entries and their popups. FlattenWithForms takes another route, running
 * PDFium's own page flatten on every page.
 */
using PdfSharp.Pdf;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>Bakes selected annotations' appearances into their pages' content streams and removes them.
/// Interactive form fields are left alone unless their widget is explicitly included.</summary>
public static class Flattening
{
    /// <summary>
    /// Subtypes that the predicates refuse to flatten. FlattenAll lets Widget through only when
    /// includeForms is set.
    /// </summary>
    private static readonly HashSet<string> Never = new() { "Popup", "Link", "Widget" };

    public static byte[] FlattenAll(byte[] pdf, bool includeForms = false)
        => Run(pdf, (_, _, d) => PdfLow.Str(d, "/Subtype") is var s && s == "Widget" ? includeForms : !Never.Contains(s));

    /// <summary>
    /// Keys are a 0-based page index and the annotation's position in that page's /Annots array.
    /// </summary>
    public static byte[] FlattenSelected(byte[] pdf, ISet<(int Page, int Index)> which)
        => Run(pdf, (p, i, d) => which.Contains((p, i)) && !Never.Contains(PdfLow.Str(d, "/Subtype")));

    public static byte[] FlattenPages(byte[] pdf, ISet<int> pages) => Run(pdf, (p, _, d) => pages.Contains(p) && !Never.Contains(PdfLow.Str(d, "/Subtype")));

    private static byte[] Run(byte[] pdf, Func<int, int, PdfDictionary, bool> pick) => PdfLow.Edit(pdf, doc =>
    {
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var arr = PdfLow.Annots(page);
            if (arr.Elements.Count == 0) continue;
            var drawing = new System.Text.StringBuilder();
            var drop = new List<PdfItem>();
            var res = page.Resources;
            var xo = PdfLow.Dict(res.Elements["/XObject"]);
            // Creates a /XObject resource dictionary when the page lacks one, so appearance forms
            // can be registered by name.
            if (xo is null) { xo = new PdfDictionary(doc); res.Elements["/XObject"] = xo; }
            for (int i = 0; i < arr.Elements.Count; i++)
            {
                var ann = PdfLow.Dict(arr.Elements[i]);
                if (ann is null || !pick(p, i, ann)) continue;
                int flags = PdfLow.Resolve(ann.Elements["/F"]) is PdfInteger fi ? fi.Value : 0;
                // Queued for removal before the visibility and appearance checks. Hidden,
                // appearance-less or malformed annotations are still removed, just not drawn.
                drop.Add(arr.Elements[i]);
                if (PdfLow.Dict(ann.Elements["/Popup"]) is not null) drop.Add(ann.Elements["/Popup"]);
                if ((flags & 2) != 0 || (flags & 32) != 0) continue; // hidden / noView
                var ap = PdfLow.Dict(ann.Elements["/AP"]);
                var nItem = ap is null ? null : PdfLow.Resolve(ap.Elements["/N"]);
                // An /N dictionary without a stream is a state table, so the state named by /AS is
                // chosen. Without /AS nothing is drawn.
                if (nItem is PdfDictionary states && states.Stream is null)
                {
                    var asName = PdfLow.Str(ann, "/AS");
                    nItem = asName.Length > 0 ? PdfLow.Resolve(states.Elements["/" + asName]) : null;
                }
                if (nItem is not PdfDictionary form || form.Stream is null) continue;
                var rect = PdfLow.ReadFloats(ann.Elements["/Rect"]); var bbox = PdfLow.ReadFloats(form.Elements["/BBox"]);
                if (rect.Length != 4 || bbox.Length != 4) continue;
                var matrix = PdfLow.ReadFloats(form.Elements["/Matrix"]);
                if (matrix.Length != 6) matrix = [1, 0, 0, 1, 0, 0];
                // Transforms the BBox corners by the form /Matrix (identity if absent) and takes
                // their axis-aligned bounds.
                var corners = new[] { (bbox[0], bbox[1]), (bbox[2], bbox[1]), (bbox[0], bbox[3]), (bbox[2], bbox[3]) }
                    .Select(c => (matrix[0] * c.Item1 + matrix[2] * c.Item2 + matrix[4], matrix[1] * c.Item1 + matrix[3] * c.Item2 + matrix[5])).ToList();
                double fxmin = corners.Min(c => c.Item1), fymin = corners.Min(c => c.Item2), fxmax = corners.Max(c => c.Item1), fymax = corners.Max(c => c.Item2);
                double rx = Math.Min(rect[0], rect[2]), ry = Math.Min(rect[1], rect[3]), rx2 = Math.Max(rect[0], rect[2]), ry2 = Math.Max(rect[1], rect[3]);
                // Scales and translates those bounds onto /Rect. With BBox 0 0 100 50 and Rect 200
                // 300 400 400, sx=2, sy=2, tx=200 and ty=300. A near-zero extent keeps scale 1.
                double sx = fxmax - fxmin > 1e-6 ? (rx2 - rx) / (fxmax - fxmin) : 1, sy = fymax - fymin > 1e-6 ? (ry2 - ry) / (fymax - fymin) : 1;
                double tx = rx - fxmin * sx, ty = ry - fymin * sy;
                // The form must be an indirect object so the resource entry can reference it.
                if (form.Reference is null) doc.Internals.AddObject(form);
                if (PdfLow.Str(form, "/Subtype").Length == 0) { form.Elements["/Type"] = new PdfName("/XObject"); form.Elements["/Subtype"] = new PdfName("/Form"); }
                // The resource name mixes page, index and 6 GUID hex chars so it cannot collide
                // with existing names.
                string resName = "Fl" + p + "_" + i + "_" + Guid.NewGuid().ToString("N")[..6];
                xo.Elements["/" + resName] = form.Reference!;
                drawing.Append("q ").Append(RalroVia.Core.Content.ContentBuilder.N(sx)).Append(" 0 0 ").Append(RalroVia.Core.Content.ContentBuilder.N(sy))
                    .Append(' ').Append(RalroVia.Core.Content.ContentBuilder.N(tx)).Append(' ').Append(RalroVia.Core.Content.ContentBuilder.N(ty))
                    .Append(" cm /").Append(resName).Append(" Do Q\n");
            }
            if (drop.Count == 0) continue;
            if (drawing.Length > 0)
            {
                // The original content is wrapped in q/Q, so any graphics state it leaves open is
                // restored before the appended drawings run.
                page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("q\n"));
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("Q\n" + drawing));
            }
            // Iterates backwards so RemoveAt does not shift entries still to be checked. Matches
            // either the same item or a reference with the same object ID.
            for (int i = arr.Elements.Count - 1; i >= 0; i--)
            {
                var item = arr.Elements[i];
                if (drop.Any(r => ReferenceEquals(r, item) || (r is PdfSharp.Pdf.Advanced.PdfReference a && item is PdfSharp.Pdf.Advanced.PdfReference b && a.ObjectID == b.ObjectID)))
                    arr.Elements.RemoveAt(i);
            }
        }
    });

    /// <summary>A deeper flatten through PDFium's own `FPDFPage_Flatten`, applied to every page, which can
    /// also bake widget appearance streams where the native build supports it.</summary>
    public static byte[] FlattenWithForms(byte[] pdf)
    {
        using var doc = PdfiumDocument.Open(pdf, null);
        return PdfiumThread.Invoke(() =>
        {
            for (int p = 0; p < doc.PageCount; p++)
                Native.FPDFPage_Flatten(doc.Page(p), 1);
            return doc.Save(false, false);
        });
    }
}
