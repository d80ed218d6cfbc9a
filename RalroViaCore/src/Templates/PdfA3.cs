/*
 * Turns a finished PDFsharp document into PDF/A-3. It sets the info fields, adds an XMP metadata
 * stream with spare room at its end and an sRGB OutputIntent, and, when XML is given, attaches it
 * Flate-compressed through the EmbeddedFiles names entry and the catalog /AF. After saving, it
 * points /Metadata back at its own stream by a same-length text swap. It then reopens the bytes to
 * read the producer and dates that the save wrote, rebuilds the XMP from them and overwrites the
 * padded packet in place, so no offset moves. FromPdfDate converts PDF date strings for that XMP,
 * and EmbeddedXml reads back an invoice attachment.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Templates;

/// <summary>PDF/A-3 wrapping: part-3 XMP identification, embedded sRGB OutputIntent, optionally an embedded Factur-X XML as an <c>/AF</c> attachment (the machine-readable invoice).</summary>
public static class PdfA3
{
    public const string Producer = "RALROVIA Editor";
    public const string XmlName = "factur-x.xml";
    /// <summary>
    /// The metadata stream holds the packet plus this many pad bytes; FixXmp throws "XMP padding
    /// too small" if the rebuilt packet does not fit in that space.
    /// </summary>
    const int XmpPadding = 2048; // XMP may be edited in later -> >=2KB stream padding

    /// <summary>Converts the finished PDF into PDF/A-3, optionally embedding Factur-X XML.</summary>
    public static byte[] Convert(PdfDocument doc, string title, string author, byte[] xml)
    {
        // PDF/A-3 is based on PDF 1.7.
        doc.Version = 17;
        doc.Info.Title = title;
        if (!string.IsNullOrWhiteSpace(author)) doc.Info.Author = author;
        doc.Info.Creator = Producer;
        // Taken once so that the info date, the XMP dates and the embedded file dates all share
        // one instant.
        var now = DateTimeOffset.Now;
        doc.Info.CreationDate = now.LocalDateTime;
        var cat = (PdfDictionary)doc.Internals.Catalog;

        // XMP metadata stream (padded for later edits)
        var xmp = Xmp.Packet(new Xmp.Meta(title, author, Producer, Producer, Iso(now), Iso(now)), xml != null ? new Xmp.FacturX(XmlName, "INVOICE", "1.0", "EN 16931") : null);
        var xmpStream = new PdfDictionary(doc);
        // Pad puts the 2048 spare bytes before the xpacket end trailer, so the trailer stays the
        // last thing in the stream.
        xmpStream.CreateStream(Pad(System.Text.Encoding.UTF8.GetBytes(xmp), System.Text.Encoding.UTF8.GetByteCount(xmp) + XmpPadding));
        xmpStream.Elements["/Type"] = new PdfName("/Metadata");
        xmpStream.Elements["/Subtype"] = new PdfName("/XML");
        doc.Internals.AddObject(xmpStream);
        cat.Elements["/Metadata"] = xmpStream.Reference;

        // OutputIntent: sRGB
        var icc = IccProfile.Srgb();
        var profile = PdfLow.Stream(doc, icc, true);
        // Three colour components, matching an RGB profile.
        profile.Elements["/N"] = new PdfInteger(3);
        var oi = new PdfDictionary(doc);
        oi.Elements["/Type"] = new PdfName("/OutputIntent");
        // GTS_PDFA1 is the output intent subtype PDF/A uses, part 3 included.
        oi.Elements["/S"] = new PdfName("/GTS_PDFA1");
        oi.Elements["/OutputConditionIdentifier"] = new PdfString("sRGB IEC61966-2.1");
        oi.Elements["/OutputCondition"] = new PdfString("sRGB IEC61966-2.1");
        oi.Elements["/Info"] = new PdfString("sRGB IEC61966-2.1");
        oi.Elements["/RegistryName"] = new PdfString("http://www.color.org");
        oi.Elements["/DestOutputProfile"] = profile.Reference;
        doc.Internals.AddObject(oi);
        var arr = new PdfArray(doc);
        arr.Elements.Add(oi.Reference);
        cat.Elements["/OutputIntents"] = arr;

        // Factur-X: invoice XML as Associated File (AFRelationship=Alternative)
        if (xml != null) EmbedInvoice(doc, xml, now);

        var bytes = PdfLow.Save(doc, true);
        // PDFsharp 6 writes an XMP packet of its own on saving and points /Metadata at it. The
        // catalog is pointed back at ours, the number padded with spaces so no byte offset moves.
        var theirs = cat.Elements.GetReference("/Metadata")!.ObjectNumber.ToString(CultureInfo.InvariantCulture);
        // Padding keeps the reference the same length, e.g. theirs "123" and ours "7" give
        // "/Metadata   7 0 R" in place of "/Metadata 123 0 R".
        var ours = xmpStream.Reference!.ObjectNumber.ToString(CultureInfo.InvariantCulture).PadLeft(theirs.Length);
        // Latin1 maps each byte to one char and back, so binary streams survive the string round
        // trip byte for byte.
        var s = Encoding.Latin1.GetString(bytes).Replace($"/Metadata {theirs} 0 R", $"/Metadata {ours} 0 R");
        // The object number lets FixXmp find our packet rather than any other one in the file.
        return FixXmp(Encoding.Latin1.GetBytes(s), title, author, xml != null, xmpStream.Reference!.ObjectNumber);
    }

    static void EmbedInvoice(PdfDocument doc, byte[] xml, DateTimeOffset now)
    {
        var catalog = doc.Internals.Catalog;
        // compressed stream of XML
        var fs = new PdfDictionary(doc);
        using (var ms = new MemoryStream())
        {
            // Disposing the zlib stream flushes its trailer before ToArray; leaveOpen keeps ms
            // readable afterwards.
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(xml);
            fs.CreateStream(ms.ToArray());
        }
        fs.Elements["/Type"] = new PdfName("/EmbeddedFile");
        // PDFsharp writes the "/" inside the name as #2F, giving text/xml.
        fs.Elements["/Subtype"] = new PdfName("/text/xml");
        fs.Elements["/Filter"] = new PdfName("/FlateDecode");
        var fp = new PdfDictionary(doc);
        // /Size is the uncompressed length, not the length of the stored stream.
        fp.Elements["/Size"] = new PdfInteger(xml.Length);
        fp.Elements["/ModDate"] = new PdfString(PdfLow.Date(now));
        fp.Elements["/CreationDate"] = new PdfString(PdfLow.Date(now));
        fs.Elements["/Params"] = fp;
        doc.Internals.AddObject(fs);

        var fspec = new PdfDictionary(doc);
        fspec.Elements["/Type"] = new PdfName("/Filespec");
        fspec.Elements["/F"] = new PdfString(XmlName);
        fspec.Elements["/UF"] = PdfLow.Text(XmlName);
        fspec.Elements["/Desc"] = new PdfString("Factur-X / ZUGFeRD invoice (EN 16931)");
        // Alternative marks the XML as another form of the same content as the visible pages.
        fspec.Elements["/AFRelationship"] = new PdfName("/Alternative");
        var ef = new PdfDictionary(doc);
        ef.Elements["/F"] = fs.Reference;
        ef.Elements["/UF"] = fs.Reference;
        fspec.Elements["/EF"] = ef;
        doc.Internals.AddObject(fspec);

        // Names -> EmbeddedFiles
        var names = PdfLow.Dict(catalog.Elements["/Names"]) ?? new PdfDictionary(doc);
        var eft = new PdfDictionary(doc);
        var ns = new PdfArray(doc);
        ns.Elements.Add(new PdfString(XmlName));
        ns.Elements.Add(fspec.Reference);
        eft.Elements["/Names"] = ns;
        names.Elements["/EmbeddedFiles"] = eft;
        catalog.Elements["/Names"] = names;

        // catalog /AF
        var afArr = new PdfArray(doc);
        afArr.Elements.Add(fspec.Reference);
        // /AF is set to a one-element array, replacing any earlier value.
        catalog.Elements["/AF"] = afArr;
    }

    static byte[] FixXmp(byte[] pdf, string title, string author, bool fx, int xmpObject)
    {
        string prod, cd, md;
        // Opened only to read the info values the save wrote.
        using (var doc = PdfLow.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            prod = doc.Info.Elements.GetString("/Producer");
            cd = doc.Info.Elements.GetString("/CreationDate");
            md = doc.Info.Elements.GetString("/ModDate");
        }
        // If no ModDate was written, the creation date stands in as the modify date.
        var xmp = Xmp.Packet(new Xmp.Meta(title, author, Producer, prod, FromPdfDate(cd), FromPdfDate(md.Length > 0 ? md : cd)), fx ? new Xmp.FacturX(XmlName, "INVOICE", "1.0", "EN 16931") : null);
        var packet = Encoding.UTF8.GetBytes(xmp);
        var s = Encoding.Latin1.GetString(pdf);
        // The search starts at the metadata object, so an XMP packet inside an earlier object (a
        // JPEG logo's) is not taken for it.
        var obj = s.IndexOf($"\n{xmpObject} 0 obj", StringComparison.Ordinal);
        var start = obj < 0 ? -1 : s.IndexOf("<?xpacket begin", obj, StringComparison.Ordinal);
        var end = start < 0 ? -1 : s.IndexOf("<?xpacket end", start, StringComparison.Ordinal);
        var e2 = end < 0 ? -1 : s.IndexOf("?>", end, StringComparison.Ordinal) + 2;
        if (start < 0 || e2 <= start) throw new InvalidOperationException("XMP packet not found (compressed?)");
        // The writable space runs from the packet start up to endstream.
        var max = s.IndexOf("endstream", e2, StringComparison.Ordinal) - start;
        while (max > 0 && (pdf[start + max - 1] == '\n' || pdf[start + max - 1] == '\r')) max--;
        if (packet.Length > max) throw new InvalidOperationException("XMP padding too small");
        // Overwrites exactly max bytes, so the file length and every offset stay the same.
        Buffer.BlockCopy(Pad(packet, max), 0, pdf, start, max);
        return pdf;
    }

    static byte[] Pad(byte[] packet, int length)
    {
        var s = Encoding.UTF8.GetString(packet);
        var end = s.LastIndexOf("<?xpacket end", StringComparison.Ordinal);
        var body = Encoding.UTF8.GetBytes(s[..end]);
        var tail = Encoding.UTF8.GetBytes(s[end..]);
        var pad = length - body.Length - tail.Length;
        if (pad < 0) throw new InvalidOperationException("XMP padding too small");
        var o = new byte[length];
        Buffer.BlockCopy(body, 0, o, 0, body.Length);
        // Every hundredth pad byte is a newline and the rest are spaces, e.g. a pad of 250 puts
        // newlines at pad positions 99 and 199.
        for (var i = 0; i < pad; i++) o[body.Length + i] = (byte)((i + 1) % 100 == 0 ? '\n' : ' ');
        Buffer.BlockCopy(tail, 0, o, body.Length + pad, tail.Length);
        return o;
    }

    static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    /// <summary>D:YYYY... -> ISO 8601.</summary>
    public static string FromPdfDate(string d)
    {
        var m = Regex.Match(d, @"D:(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})(Z|[+-]\d{2}'?\d{2}'?)?");
        // Text with no recognisable date yields the current time rather than an error.
        if (!m.Success) return Iso(DateTimeOffset.Now);
        var z = m.Groups[7].Success ? m.Groups[7].Value : "Z";
        // A PDF offset such as "+01'00'" gives "+01" plus "00", i.e. "+01:00"; no offset or "Z"
        // yields "Z".
        z = z == "Z" ? "Z" : z[..3] + ":" + z.Replace("'", "")[3..5];
        return $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}T{m.Groups[4].Value}:{m.Groups[5].Value}:{m.Groups[6].Value}{z}";
    }

    /// <summary>The embedded invoice XML extracted, or null.</summary>
    public static byte[] EmbeddedXml(byte[] pdf)
    {
        // Matches any of three names without regard to case and takes the first one in list order.
        var hit = Attachments.List(pdf).FirstOrDefault(a => a.Name.Equals(XmlName, StringComparison.OrdinalIgnoreCase) || a.Name.Equals("zugferd-invoice.xml", StringComparison.OrdinalIgnoreCase) || a.Name.Equals("xrechnung.xml", StringComparison.OrdinalIgnoreCase));
        return hit == null ? null : Attachments.Data(pdf, hit.Name);
    }
}
