using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Ops;

/// <summary>One category of a file's objects: their number and stored size in bytes.</summary>
public sealed record SpaceItem(string Kind, long Bytes, int Objects);

/// <summary>Where the bytes of a PDF go: every indirect object is put in one category
/// (content, images, fonts, forms, annotations, attachments, metadata, thumbnails, bookmarks,
/// structure, other) and counted with its stored (encoded) size.</summary>
public static class SpaceAudit
{
    public static List<SpaceItem> Run(byte[] pdf)
    {
        using var doc = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        // Streams without a /Type of their own get the kind of what points at them.
        var owner = new Dictionary<PdfDictionary, string>(ReferenceEqualityComparer.Instance);
        void Own(PdfItem? item, string kind)
        {
            if (PdfLow.Dict(item) is { } d) owner.TryAdd(d, kind);
            else if (PdfLow.Array(item) is { } a) foreach (var e in a.Elements) Own(e, kind);
        }
        var all = doc.Internals.GetAllObjects();
        foreach (var o in all)
        {
            if (o is not PdfDictionary d) continue;
            var type = PdfLow.Str(d, "/Type");
            if (type == "Page") { Own(d.Elements["/Contents"], "content"); Own(d.Elements["/Thumb"], "thumbnails"); }
            else if (type == "FontDescriptor")
                foreach (var k in new[] { "/FontFile", "/FontFile2", "/FontFile3" }) Own(d.Elements[k], "fonts");
            // An appearance entry is a stream or a dictionary of state streams.
            if (PdfLow.Dict(d.Elements["/AP"]) is { } ap)
                foreach (var k in ap.Elements.Keys)
                    if (PdfLow.Dict(ap.Elements[k]) is { Stream: null } states)
                        foreach (var s in states.Elements.Keys) Own(states.Elements[s], "annotations");
                    else Own(ap.Elements[k], "annotations");
        }
        var sums = new Dictionary<string, (long Bytes, int Objects)>();
        foreach (var o in all)
        {
            var kind = o is PdfDictionary d ? owner.GetValueOrDefault(d) ?? KindOf(d) : "other";
            // A stream counts its stored bytes, any other object the length of its PDF syntax.
            long size = o is PdfDictionary { Stream: { } st } ? st.Length : o.ToString()?.Length ?? 0;
            var (b, n) = sums.GetValueOrDefault(kind);
            sums[kind] = (b + size, n + 1);
        }
        return sums.Select(kv => new SpaceItem(kv.Key, kv.Value.Bytes, kv.Value.Objects))
            .OrderByDescending(i => i.Bytes).ToList();
    }

    static string KindOf(PdfDictionary d) => (PdfLow.Str(d, "/Type"), PdfLow.Str(d, "/Subtype")) switch
    {
        (_, "Image") => "images",
        (_, "Form") => "forms",
        ("Font" or "FontDescriptor" or "Encoding", _) => "fonts",
        ("Annot", _) => "annotations",
        ("EmbeddedFile" or "Filespec", _) => "attachments",
        ("Metadata", _) => "metadata",
        ("Outlines", _) => "bookmarks",
        ("StructTreeRoot" or "StructElem" or "MCR" or "OBJR", _) => "structure",
        // Outline items have no /Type; annotations may lack one too.
        _ when d.Elements.ContainsKey("/Title") && d.Elements.ContainsKey("/Parent") => "bookmarks",
        _ when d.Elements.ContainsKey("/Rect") && d.Elements.ContainsKey("/Subtype") => "annotations",
        _ => "other",
    };
}
