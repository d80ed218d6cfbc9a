/*
 * Strips chosen kinds of hidden or secondary content from a PDF, working on one opened document.
 * Run collects the catalog, its /Names dictionary and a flat list of dictionaries once, then runs
 * each enabled stage in a fixed order on the same in-memory objects, so a later stage sees what an
 * earlier one removed. Each stage reports whether it removed anything, and the document is saved
 * only when at least one stage did. HiddenContent works differently from the other stages: instead
 * of removing keys, it filters the operators of each page's content stream.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Security;

/// <summary>What <see cref="Sanitize.Run"/> removes.</summary>
public sealed record SanitizeOptions
{
    public bool Metadata { get; init; }
    public bool Scripts { get; init; }
    public bool Attachments { get; init; }
    public bool HiddenText { get; init; }
    public bool HiddenLayers { get; init; }
    public bool Thumbnails { get; init; }
    public bool PrivateData { get; init; }
    public bool Comments { get; init; }
    public bool FormFields { get; init; }
    public bool Bookmarks { get; init; }
    public bool Links { get; init; }
}

/// <summary>
/// Removes hidden and secondary content from a document. Each stage that found something to remove
/// is reported by its name ("metadata", "scripts", "attachments", "hiddentext", "layers", "thumbs",
/// "private", "comments", "fields", "bookmarks", "links"); with none, the input comes back unchanged.
/// </summary>
public static class Sanitize
{
    public static (byte[] Output, List<string> Stages) Run(byte[] pdf, SanitizeOptions o)
    {
        List<string> stages = [];
        using var doc = PdfLow.Open(pdf);
        var catalog = doc.Internals.Catalog;
        var names = PdfLow.Dict(catalog.Elements["/Names"]);
        // This list is built before any removal and is never rebuilt. The metadata, scripts and
        // private-data stages all scan it, so it still holds dictionaries that an earlier stage
        // has unlinked.
        var dicts = Dicts(doc);
        void Stage(string name, bool did) { if (did) stages.Add(name); }

        if (o.Metadata)
        {
            // Checked before clearing. An Info dictionary that holds only /Producer is still
            // cleared, but that alone does not count as a change.
            bool did = doc.Info.Elements.Keys.Any(k => k != "/Producer");
            doc.Info.Elements.Clear();
            did |= RemoveEverywhere(dicts, "/Metadata");
            Stage("metadata", did);
        }
        if (o.Scripts)
        {
            // The single | evaluates both sides, so /AA is removed everywhere even when the
            // /JavaScript entry was already found.
            bool did = Remove(names, "/JavaScript") | RemoveEverywhere(dicts, "/AA");
            // From /A and /OpenAction, only actions whose /S is JavaScript are dropped; actions of
            // any other kind stay.
            foreach (var d in dicts)
                foreach (var key in new[] { "/A", "/OpenAction" })
                    if (PdfLow.Dict(d.Elements[key]) is { } action && PdfLow.Str(action, "/S") == "JavaScript")
                    {
                        d.Elements.Remove(key);
                        did = true;
                    }
            Stage("scripts", did);
        }
        if (o.Attachments)
            Stage("attachments", Remove(names, "/EmbeddedFiles") | Remove(catalog, "/AF")
                                 | RemoveAnnots(doc, s => s == "FileAttachment"));
        if (o.HiddenText || o.HiddenLayers)
        {
            var (text, layers) = HiddenContent(doc, o.HiddenText, o.HiddenLayers);
            Stage("hiddentext", text);
            Stage("layers", layers);
        }
        if (o.Thumbnails)
            Stage("thumbs", doc.Pages.Cast<PdfPage>().Aggregate(false, (did, p) => Remove(p, "/Thumb") | did));
        if (o.PrivateData)
            Stage("private", RemoveEverywhere(dicts, "/PieceInfo"));
        // Every annotation subtype other than Widget and Link counts as a comment, including
        // FileAttachment and Popup.
        if (o.Comments)
            Stage("comments", RemoveAnnots(doc, s => s is not ("Widget" or "Link")));
        if (o.FormFields)
            Stage("fields", Remove(catalog, "/AcroForm") | RemoveAnnots(doc, s => s == "Widget"));
        if (o.Bookmarks)
        {
            Stage("bookmarks", Remove(catalog, "/Outlines"));
            // Once the outline is gone, a /PageMode that asks to show it is dropped as well; any
            // other page mode stays.
            if (PdfLow.Str(catalog, "/PageMode") == "UseOutlines") catalog.Elements.Remove("/PageMode");
        }
        if (o.Links)
            Stage("links", RemoveAnnots(doc, s => s == "Link"));
        return (stages.Count == 0 ? pdf : PdfLow.Save(doc), stages);
    }

    static bool Remove(PdfDictionary? d, string key)
    {
        if (d is null || !d.Elements.ContainsKey(key)) return false;
        d.Elements.Remove(key);
        return true;
    }

    static bool RemoveEverywhere(List<PdfDictionary> dicts, string key) =>
        dicts.Aggregate(false, (did, d) => Remove(d, key) | did);

    /// <summary>Drops the page annotations whose subtype matches.</summary>
    static bool RemoveAnnots(PdfDocument doc, Func<string, bool> subtype)
    {
        bool did = false;
        foreach (PdfPage page in doc.Pages)
        {
            if (PdfLow.Array(page.Elements["/Annots"]) is not { } annots) continue;
            // Walks backwards so that RemoveAt never shifts an entry that has not been checked
            // yet.
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
                if (PdfLow.Dict(annots.Elements[i]) is { } a && subtype(PdfLow.Str(a, "/Subtype")))
                {
                    annots.Elements.RemoveAt(i);
                    did = true;
                }
        }
        return did;
    }

    /// <summary>Every indirect dictionary and the direct dictionaries nested in it.</summary>
    static List<PdfDictionary> Dicts(PdfDocument doc)
    {
        List<PdfDictionary> list = [];
        void Walk(PdfItem? item)
        {
            // References are not followed. Each indirect object is therefore reached only as its
            // own entry from GetAllObjects, and reference cycles cannot loop.
            if (item is PdfDictionary d) { list.Add(d); foreach (var v in d.Elements.Values) if (v is not PdfSharp.Pdf.Advanced.PdfReference) Walk(v); }
            else if (item is PdfArray a) foreach (var v in a.Elements) if (v is not PdfSharp.Pdf.Advanced.PdfReference) Walk(v);
        }
        foreach (var obj in doc.Internals.GetAllObjects()) Walk(obj);
        return list;
    }

    /// <summary>
    /// Rewrites the page contents without invisible text (render mode 3) and without the marked
    /// content of optional content groups that are off by default; returns what was found.
    /// </summary>
    static (bool Text, bool Layers) HiddenContent(PdfDocument doc, bool text, bool layers)
    {
        bool anyText = false, anyLayer = false;
        var ocp = PdfLow.Dict(doc.Internals.Catalog.Elements["/OCProperties"]);
        // The groups listed as off in the default configuration /D; the set is empty when the
        // document has no /OCProperties.
        var off = PdfLow.Array(PdfLow.Dict(ocp?.Elements["/D"])?.Elements["/OFF"])?.Elements
            .Select(PdfLow.Dict).OfType<PdfDictionary>().ToHashSet() ?? [];
        foreach (PdfPage page in doc.Pages)
        {
            var props = PdfLow.Dict(PdfLow.Dict(page.Elements["/Resources"])?.Elements["/Properties"]);
            var input = ContentReader.ReadContent(page);
            var output = new CSequence();
            bool changed = false;
            // Text render mode per q/Q level; depth of the hidden marked-content run, 0 = visible.
            var tr = new Stack<int>([0]);
            int hidden = 0;
            foreach (var item in input)
            {
                if (item is COperator op)
                {
                    string name = op.Name;
                    // Inside a hidden run, every operator is dropped. Nested BDC/BMC and EMC
                    // operators move the depth count, so the EMC that closes the run (also
                    // dropped) brings it back to 0. Example: BDC, Tj, BMC, EMC, EMC gives depths
                    // 1, 1, 2, 1, 0.
                    if (hidden > 0)
                    {
                        if (name is "BDC" or "BMC") hidden++;
                        else if (name == "EMC") hidden--;
                        changed = anyLayer = true;
                        continue;
                    }
                    // A hidden run starts at a BDC that tags content /OC with a name that the
                    // page's /Properties maps to an off group; that BDC itself is not copied.
                    if (layers && name == "BDC" && op.Operands.Count == 2 && op.Operands[0] is CName { Name: "/OC" }
                        && op.Operands[1] is CName tag && PdfLow.Dict(props?.Elements[tag.Name]) is { } group && off.Contains(group))
                    {
                        hidden = 1;
                        changed = anyLayer = true;
                        continue;
                    }
                    // q copies the current render mode to a new level, Q returns to the outer
                    // level but never pops the base entry, and Tr replaces the mode at the current
                    // level.
                    if (name == "q") tr.Push(tr.Peek());
                    else if (name == "Q" && tr.Count > 1) tr.Pop();
                    else if (name == "Tr" && op.Operands.Count == 1 && op.Operands[0] is CInteger mode) { tr.Pop(); tr.Push(mode.Value); }
                    else if (text && tr.Peek() == 3 && name is "Tj" or "TJ" or "'" or "\"")
                    {
                        changed = anyText = true;
                        continue;
                    }
                }
                output.Add(item);
            }
            if (changed) page.Contents.ReplaceContent(output);
        }
        return (anyText, anyLayer);
    }
}
