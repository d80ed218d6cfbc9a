/*
 * Lists, reads, adds and removes the embedded files of a PDF held as a byte array. Each public
 * operation opens the bytes through PdfLow and uses NamesArray to reach the flat array of
 * alternating name strings and file specification dictionaries. List and Data only read that
 * array, while Add and Remove change it inside PdfLow.Edit and return the bytes it produces.
 * FileStream and Decode turn a file specification into its embedded stream and then into raw
 * bytes. Add keeps the array ordinally sorted by name, and Remove deletes only the first matching
 * pair.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace RalroVia.Core.Engine;

/// <summary>
/// ISO 32000-2 s.7.11.4 / 12.3.5. Embedded files: catalog /Names /EmbeddedFiles name tree,
/// name-sorted (we are the whole tree; if the input has multi-level kids we flatten on read and
/// rebuild single-level on write - the result is still a valid name-sorted tree).
/// /UF carries the Unicode name, /AFRelationship the relationship token.
/// </summary>
public static class Attachments
{
    /// <summary>
    /// Modified is the /ModDate string exactly as stored, or empty when the stream has no /Params.
    /// </summary>
    public sealed record Item(string Name, string Description, long Size, string Modified);

    /// <summary>
    /// Returns the /EmbeddedFiles /Names array. With create false it returns null as soon as a
    /// level is missing. With create true it builds any missing /Names dictionaries and an empty
    /// array.
    /// </summary>
    static PdfArray NamesArray(PdfDocument doc, bool create)
    {
        var catalog = doc.Internals.Catalog;
        var names = PdfLow.Dict(catalog.Elements["/Names"]);
        if (names == null) { if (!create) return null; names = new PdfDictionary(doc); catalog.Elements["/Names"] = names; }
        var ef = PdfLow.Dict(names.Elements["/EmbeddedFiles"]);
        if (ef == null) { if (!create) return null; ef = new PdfDictionary(doc); names.Elements["/EmbeddedFiles"] = ef; }
        var arr = PdfLow.Array(ef.Elements["/Names"]);
        if (arr == null)
        {
            var kids = PdfLow.Array(ef.Elements["/Kids"]);
            if (kids != null)
            {
                var flat = new PdfArray(doc);
                // Reference equality means a node shared by two parents, or one reached through a
                // cycle in /Kids, is visited only once, so the loop always ends.
                var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                var pending = new Stack<PdfDictionary>();
                void PushKids(PdfArray k)
                {
                    // Children are pushed in reverse so they pop left to right: for kids [A, B], B
                    // is pushed first and A is popped first. Leaf entries therefore keep their
                    // tree order.
                    for (int j = k.Elements.Count - 1; j >= 0; j--)
                    {
                        var node = PdfLow.Dict(k.Elements[j]);
                        if (node != null) pending.Push(node);
                    }
                }
                PushKids(kids);
                while (pending.Count > 0)
                {
                    var node = pending.Pop();
                    if (!seen.Add(node)) continue;
                    var n = PdfLow.Array(node.Elements["/Names"]);
                    if (n != null) foreach (var e in n.Elements) flat.Elements.Add(e);
                    var sub = PdfLow.Array(node.Elements["/Kids"]);
                    if (sub != null) PushKids(sub);
                }
                // Only in create mode is the tree rewritten as a single level. In read mode the
                // flattened copy is returned and the document is left unchanged.
                if (create) { ef.Elements.Remove("/Kids"); ef.Elements["/Names"] = flat; }
                arr = flat;
            }
        }
        if (arr == null && create) { arr = new PdfArray(doc); ef.Elements["/Names"] = arr; }
        return arr;
    }

    public static List<Item> List(byte[] pdf)
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.ReadOnly);
        var arr = NamesArray(doc, false);
        var result = new List<Item>();
        if (arr == null) return result;
        // The i + 1 bound skips a trailing unpaired element in an odd-length array.
        for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
        {
            var name = (PdfLow.Resolve(arr.Elements[i]) as PdfString)?.Value ?? "";
            var spec = PdfLow.Dict(arr.Elements[i + 1]);
            if (spec == null) continue;
            var file = FileStream(spec);
            // The stream length is the fallback size, and an integer /Params /Size replaces it.
            long size = file?.Stream?.Length ?? 0;
            if (file != null)
            {
                var ps = PdfLow.Dict(file.Elements["/Params"]);
                if (ps != null && PdfLow.Resolve(ps.Elements["/Size"]) is PdfInteger s) size = s.Value;
            }
            // The Unicode /UF name is shown when present, and the tree key is used otherwise.
            var nm = PdfLow.Str(spec, "/UF");
            result.Add(new Item(nm.Length > 0 ? nm : name, PdfLow.Str(spec, "/Desc"), size,
                file != null ? (PdfLow.Dict(file.Elements["/Params"]) is { } p ? PdfLow.Str(p, "/ModDate") : "") : ""));
        }
        return result;
    }

    internal static PdfDictionary FileStream(PdfDictionary fs)
    {
        var ef = PdfLow.Dict(fs.Elements["/EF"]);
        // The /UF stream wins over /F when both are present.
        return ef == null ? null : (PdfLow.Dict(ef.Elements["/UF"]) ?? PdfLow.Dict(ef.Elements["/F"]));
    }

    public static byte[] Data(byte[] pdf, string name)
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.ReadOnly);
        var arr = NamesArray(doc, false);
        if (arr == null) return null;
        for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
        {
            var spec = PdfLow.Dict(arr.Elements[i + 1]);
            if (spec == null) continue;
            // An entry matches on its tree key, its /UF or its /F, and the first matching pair is
            // returned.
            if ((PdfLow.Resolve(arr.Elements[i]) as PdfString)?.Value != name && PdfLow.Str(spec, "/UF") != name && PdfLow.Str(spec, "/F") != name) continue;
            return Decode(FileStream(spec));
        }
        return null;
    }

    internal static byte[] Decode(PdfDictionary file)
    {
        if (file?.Stream == null) return null;
        // Gives decoded bytes when the stream's filters can be undone, and otherwise falls back to
        // UnfilteredValue.
        return file.Stream.TryUncompress() ? file.Stream.Value : file.Stream.UnfilteredValue;
    }

    public static byte[] Add(byte[] pdf, string name, byte[] data, string description = "", string mime = "application/octet-stream", string relationship = "") =>
        PdfLow.Edit(pdf, doc =>
        {
            var arr = NamesArray(doc, true);
            var file = PdfLow.Stream(doc, data);
            file.Elements["/Type"] = new PdfName("/EmbeddedFile");
            // A slash is not allowed raw inside a name, so it is written as #2F: "application/pdf"
            // becomes /application#2Fpdf.
            file.Elements["/Subtype"] = new PdfName("/" + mime.Replace("/", "#2F"));
            var ps = new PdfDictionary(doc);
            ps.Elements["/Size"] = new PdfInteger(data.Length);
            ps.Elements["/ModDate"] = new PdfString(PdfLow.Date(DateTimeOffset.Now));
            file.Elements["/Params"] = ps;
            var spec = new PdfDictionary(doc);
            spec.Elements["/Type"] = new PdfName("/Filespec");
            spec.Elements["/F"] = PdfLow.Text(name);
            spec.Elements["/UF"] = PdfLow.Text(name);
            if (description.Length > 0) spec.Elements["/Desc"] = PdfLow.Text(description);
            if (relationship.Length > 0) spec.Elements["/AFRelationship"] = new PdfName("/" + relationship);
            var ef = new PdfDictionary(doc);
            ef.Elements["/F"] = file.Reference;
            ef.Elements["/UF"] = file.Reference;
            spec.Elements["/EF"] = ef;
            doc.Internals.AddObject(spec);
            // The new pair goes before the first key that compares ordinally greater, or at the
            // end. With keys "a" and "c" and the name "b", pos is 2, so "b" lands at index 2 and
            // its reference at 3. An equal key is placed after any existing duplicates.
            int pos = arr.Elements.Count;
            for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
                if (string.CompareOrdinal((PdfLow.Resolve(arr.Elements[i]) as PdfString)?.Value ?? "", name) > 0) { pos = i; break; }
            arr.Elements.Insert(pos, PdfLow.Text(name));
            arr.Elements.Insert(pos + 1, spec.Reference);
        });

    public static byte[] Remove(byte[] pdf, string name) =>
        PdfLow.Edit(pdf, doc =>
        {
            // Passing true makes a /Kids tree flatten into the saved /Names array before any pair
            // is removed.
            var arr = NamesArray(doc, true);
            if (arr == null) return;
            for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
            {
                var e = (PdfLow.Resolve(arr.Elements[i]) as PdfString)?.Value ?? "";
                var spec = PdfLow.Dict(arr.Elements[i + 1]);
                // The spec reference is removed first so that index i still points at the name.
                // Only the first match is deleted.
                if (e == name || (spec != null && (PdfLow.Str(spec, "/UF") == name || PdfLow.Str(spec, "/F") == name)))
                { arr.Elements.RemoveAt(i + 1); arr.Elements.RemoveAt(i); return; }
            }
        });

    /// <summary>Open the FileAttachment annotation's FS to extract its bytes (s.12.6.3).</summary>
    public static (string name, byte[] bytes) FromAnnotation(byte[] pdf, int page, int index)
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.ReadOnly);
        // page indexes doc.Pages and index selects an annotation on that page.
        var annot = PdfLow.AnnotAt(doc.Pages[page], index);
        var spec = annot == null ? null : PdfLow.Dict(annot.Elements["/FS"]);
        // When the annotation or its /FS dictionary is absent, the result is an empty name with
        // null bytes.
        if (spec == null) return ("", null);
        var name = PdfLow.Str(spec, "/UF");
        if (name.Length == 0) name = PdfLow.Str(spec, "/F");
        return (name, Decode(FileStream(spec)));
    }
}
