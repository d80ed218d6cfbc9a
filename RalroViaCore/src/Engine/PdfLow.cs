using System.IO;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace RalroVia.Core.Engine;

/// <summary>
/// The PdfSharp 6 primitives the engines need: reference resolution,
/// dictionary/array access, annotation arrays, geometry numbers, streams,
/// text strings and dates.
/// </summary>
public static class PdfLow
{
    /// <summary>Open a document for editing -- registers the font resolver first.</summary>
    public static PdfDocument Open(byte[] bytes, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
    {
        // The font resolver is registered before any document is opened.
        Fonts.EnsureResolver();
        // The stream is read-only over the caller's array, so the input bytes stay unchanged.
        return PdfReader.Open(new MemoryStream(bytes, false), mode);
    }

    /// <summary>Serialize -- PdfSharp needs a seekable stream, hence the MemoryStream.</summary>
    public static byte[] Save(PdfDocument doc, bool compress = true)
    {
        // Both options come from the same flag so they never disagree.
        doc.Options.CompressContentStreams = compress;
        doc.Options.NoCompression = !compress;
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Open, let the caller change the document, save -- the common shape of a recipe.</summary>
    public static byte[] Edit(byte[] bytes, Action<PdfDocument> edit)
    {
        // The document is disposed after saving. An exception thrown by edit propagates, and no
        // bytes are returned.
        using var doc = Open(bytes, PdfDocumentOpenMode.Modify);
        edit(doc);
        return Save(doc);
    }

    /// <summary>Resolve an indirect reference to the object it points at; null stays null.</summary>
    public static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    /// <summary>A dictionary item, through References.</summary>
    public static PdfDictionary? Dict(PdfItem? item) => Resolve(item) as PdfDictionary;

    public static PdfArray? Array(PdfItem? item) => Resolve(item) as PdfArray;

    /// <summary>
    /// The page's /Annots array, created when missing. Without create, a missing
    /// array comes back as a new empty one that is not attached to the page.
    /// </summary>
    public static PdfArray Annots(PdfPage page, bool create = true)
    {
        // /Annots may be an indirect reference. The resolved array is the page's own, so changes
        // to it reach the page.
        var existing = Resolve(page.Elements["/Annots"]) as PdfArray;
        if (existing != null) return existing;
        var array = new PdfArray(page.Owner);
        // With create false the new array stays detached, and anything added to it is lost.
        if (create) page.Elements["/Annots"] = array;
        return array;
    }

    /// <summary>The n-th annotation dictionary of a page, in /Annots order; null when out of range.</summary>
    public static PdfDictionary? AnnotAt(PdfPage page, int index)
    {
        // create: false means a read never adds an empty /Annots to the page.
        var annots = Annots(page, create: false);
        if (index < 0 || index >= annots.Elements.Count) return null;
        return Dict(annots.Elements[index]);
    }

    /// <summary>Numbers as a PDF array -- rounded, since PDF has no use for 17 digits.</summary>
    public static PdfArray Floats(PdfDocument doc, params double[] values)
    {
        var array = new PdfArray(doc);
        // Values are rounded to 4 decimals, e.g. 0.123456 becomes 0.1235.
        foreach (var value in values) array.Elements.Add(new PdfReal(Math.Round(value, 4)));
        return array;
    }

    /// <summary>A name array -- ("Type", "Widget") becomes [/Type /Widget].</summary>
    public static PdfArray Names(PdfDocument doc, params string[] names)
    {
        var array = new PdfArray(doc);
        // A slash is added only when it is missing, so "Type" and "/Type" give the same name.
        foreach (var name in names) array.Elements.Add(new PdfName(name.StartsWith('/') ? name : "/" + name));
        return array;
    }

    /// <summary>Numbers of a PDF array (Rect, Matrix, WhitePoint...), References resolved; non-numbers are skipped.</summary>
    public static double[] ReadFloats(PdfItem? item)
    {
        var array = Array(item);
        if (array == null) return [];
        var values = new List<double>(array.Elements.Count);
        foreach (var element in array.Elements)
            switch (Resolve(element))
            {
                // Integers are accepted too, because numeric arrays such as Rect often hold whole
                // numbers.
                case PdfReal r: values.Add(r.Value); break;
                case PdfInteger i: values.Add(i.Value); break;
                case PdfLongInteger l: values.Add(l.Value); break;
            }
        return values.ToArray();
    }

    /// <summary>
    /// An indirect stream object (XMP metadata, embedded files). With compress,
    /// data longer than 64 bytes is deflated here and marked /FlateDecode.
    /// </summary>
    public static PdfDictionary Stream(PdfDocument doc, byte[] data, bool compress = true)
    {
        var stream = new PdfDictionary(doc);
        // Data of 64 bytes or less is stored raw, with no /Filter entry.
        if (compress && data.Length > 64)
        {
            using var deflated = new MemoryStream();
            // The inner using closes the zlib stream before ToArray, so the final block and
            // checksum are written. leaveOpen keeps the target readable afterwards.
            using (var z = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true)) z.Write(data);
            stream.CreateStream(deflated.ToArray());
            stream.Elements["/Filter"] = new PdfName("/FlateDecode");
        }
        else stream.CreateStream(data);
        // The stream is added as an indirect object, because PDF streams must be indirect.
        doc.Internals.AddObject(stream);
        return stream;
    }

    /// <summary>A PDF text string in Unicode encoding.</summary>
    public static PdfString Text(string? s) => new(s!, PdfStringEncoding.Unicode);

    /// <summary>A PDF date, D:20261023142000+02'00' -- as used in /CreationDate and /M.</summary>
    public static string Date(DateTimeOffset t)
    {
        var o = t.Offset;
        // Negative offsets get "-". Duration makes hours and minutes positive, so -05:30 gives
        // -05'30'.
        var sign = o < TimeSpan.Zero ? "-" : "+";
        o = o.Duration();
        // The digits are t's own local time at its offset, not UTC.
        return $"D:{t:yyyyMMddHHmmss}{sign}{o.Hours:00}'{o.Minutes:00}'";
    }

    /// <summary>An indirect reference for an object -- adding it to the document on the fly when it is not indirect yet.</summary>
    public static PdfReference Ref(PdfObject o)
    {
        // Only an object without a reference is added, so repeated calls return the same
        // reference.
        if (o.Reference == null) o.Owner.Internals.AddObject(o);
        return o.Reference!;
    }

    /// <summary>String value of a dictionary entry, name without slash (BaseFont, Type, S...); "" when missing.</summary>
    public static string Str(PdfDictionary d, string key) => Resolve(d.Elements[key]) switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value.TrimStart('/'),
        _ => "",
    };
}
