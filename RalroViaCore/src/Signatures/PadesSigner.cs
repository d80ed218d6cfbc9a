/*
 * Appends a CMS-detached signature or an RFC 3161 document timestamp to a PDF as an incremental
 * update. SignCore writes the new objects through IncrementalUpdate: the signature dictionary with
 * placeholder /ByteRange and /Contents, a widget annotation, its appearance form, a font and an
 * optional image with its alpha mask. It also rewrites the page's annotation list and the
 * AcroForm. FillSignature then finds the placeholders in the built bytes and patches in the real
 * byte range. It signs or timestamps every byte outside the /Contents hex string and writes the
 * result into that reserved gap.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Signatures;

/// <summary>CMS-detached signing.</summary>
public static class PadesSigner
{
    /// <summary>
    /// Raw CMS bytes reserved in /Contents; as hex this is 49,152 characters, and a larger CMS
    /// makes FillSignature throw.
    /// </summary>
    const int ContentsBytes = 24_576;
    /// <summary>
    /// Thirty-six characters, the exact width of the real range written later: "[0 " plus three
    /// ten-digit numbers and two separators plus "]".
    /// </summary>
    const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    /// <summary>
    /// The private-key check runs before any PDF work, so a certificate without a key fails without
    /// building anything.
    /// </summary>
    public static Task<byte[]> SignAsync(byte[] pdf, X509Certificate2 cert, SignOptions o, CancellationToken ct = default)
    {
        if (!cert.HasPrivateKey)
        {
            throw new InvalidOperationException("the certificate has no private key");
        }
        return SignCore(pdf, cert, o, ct);
    }

    /// <summary>
    /// Passing a null certificate makes SignCore build a /DocTimeStamp with an empty appearance,
    /// and makes FillSignature send the signed bytes straight to the timestamp authority.
    /// </summary>
    public static Task<byte[]> TimestampDocumentAsync(byte[] pdf, string tsaUrl, CancellationToken ct = default) =>
        SignCore(pdf, null, new SignOptions { TimestampUrl = tsaUrl, FieldName = "Zeitstempel" }, ct);

    static async Task<byte[]> SignCore(byte[] pdf, X509Certificate2? cert, SignOptions o, CancellationToken ct)
    {
        // The encryption check follows construction, so an encrypted file is first opened by
        // IncrementalUpdate and only then rejected.
        IncrementalUpdate b = new(pdf);
        PdfDocument doc = b.Document;
        if (PdfSecurity.IsEncrypted(pdf))
        {
            throw new NotSupportedException("encrypted documents cannot be signed; remove the protection first");
        }
        PdfPage page = doc.Pages[o.Page];
        string signer = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        // Object numbers are reserved up front so that the dictionaries written below can refer to
        // each other before any of them is put.
        int sigNum = b.NewObjectNumber(), widgetNum = b.NewObjectNumber(), apNum = b.NewObjectNumber(), fontNum = b.NewObjectNumber();
        // Without an image, the two image numbers stay 0 and no image object or /XObject entry is
        // written.
        int imgNum = o.Image is null ? 0 : b.NewObjectNumber(), maskNum = o.Image is null ? 0 : b.NewObjectNumber();
        // The suffix counts signature fields already in the AcroForm. With two existing fields and
        // no FieldName, the new field is named "Signatur3".
        string field = (o.FieldName.Length > 0 ? o.FieldName : "Signatur") + (ExistingSignatureCount(doc) + 1);
        string date = PdfLow.Date(o.Time);
        // signature dictionary
        StringBuilder v = new();
        v.Append(cert is null ? "<</Type /DocTimeStamp /Filter /Adobe.PPKLite /SubFilter /ETSI.RFC3161 /ByteRange " : "<</Type /Sig /Filter /Adobe.PPKLite /SubFilter /ETSI.CAdES.detached /ByteRange ")
          .Append(ByteRangePlaceholder);
        // The zero run is overwritten in place later, so its length must not change once the
        // document is built.
        v.Append(" /Contents <").Append(new string('0', ContentsBytes * 2)).Append('>');
        // The signing time and name go only into a signature dictionary; a document timestamp
        // carries neither.
        if (cert is not null)
        {
            v.Append(" /M ").Append(IncrementalUpdate.TextString(date));
            v.Append(" /Name ").Append(IncrementalUpdate.TextString(signer));
        }
        if (o.Reason.Length > 0) { v.Append(" /Reason ").Append(IncrementalUpdate.TextString(o.Reason)); }
        if (o.Location.Length > 0) { v.Append(" /Location ").Append(IncrementalUpdate.TextString(o.Location)); }
        if (o.ContactInfo.Length > 0) { v.Append(" /ContactInfo ").Append(IncrementalUpdate.TextString(o.ContactInfo)); }
        v.Append(" /Prop_Build <</App <</Name /TALMERIO#20PDF#20Editor>>>>>>");
        b.Put(sigNum, 0, v.ToString());
        // widget
        RectD rect = o.Rect ?? new RectD(0, 0, 0, 0);
        StringBuilder w = new();
        // /F 132 sets the Print and Locked annotation flags.
        w.Append("<</Type /Annot /Subtype /Widget /FT /Sig /F 132 /T ").Append(IncrementalUpdate.TextString(field));
        w.Append(" /V ").Append(sigNum).Append(" 0 R /P ").Append(IncrementalUpdate.Ref(page));
        w.Append(" /Rect [").Append(ContentBuilder.N(rect.X)).Append(' ').Append(ContentBuilder.N(rect.Y)).Append(' ').Append(ContentBuilder.N(rect.Right)).Append(' ').Append(ContentBuilder.N(rect.MaxY)).Append(']');
        w.Append(" /AP <</N ").Append(apNum).Append(" 0 R>>>>");
        b.Put(widgetNum, 0, w.ToString());
        // appearance form
        int rot = (page.Rotate / 90) & 3;
        byte[] content = cert is null ? [] : Appearance(rect, rot, o, signer, o.Image is not null);
        StringBuilder ap = new StringBuilder("/Type /XObject /Subtype /Form /BBox [")
            .Append(ContentBuilder.N(rect.X)).Append(' ').Append(ContentBuilder.N(rect.Y)).Append(' ')
            .Append(ContentBuilder.N(rect.Right)).Append(' ').Append(ContentBuilder.N(rect.MaxY))
            .Append("] /Resources <</Font <</Helv ").Append(fontNum).Append(" 0 R>>");
        if (o.Image is not null) { ap.Append(" /XObject <</Im0 ").Append(imgNum).Append(" 0 R>>"); }
        ap.Append(">>");
        b.Put(apNum, 0, IncrementalUpdate.StreamBody(ap.ToString(), content));
        b.Put(fontNum, 0, "<</Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding>>");
        if (o.Image is not null)
        {
            var (rgb, alpha, pw, ph) = Decode(o.Image);
            b.Put(imgNum, 0, IncrementalUpdate.StreamBody($"/Type /XObject /Subtype /Image /Width {pw} /Height {ph} /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask {maskNum} 0 R", rgb));
            b.Put(maskNum, 0, IncrementalUpdate.StreamBody($"/Type /XObject /Subtype /Image /Width {pw} /Height {ph} /ColorSpace /DeviceGray /BitsPerComponent 8", alpha));
        }
        // attach widget to page annots, extend AcroForm
        PdfArray? annots = PdfLow.Resolve(page.Elements["/Annots"]) as PdfArray;
        PdfReference? annotsRef = page.Elements["/Annots"] as PdfReference;
        // When the array is its own object, only that object is rewritten; otherwise the whole
        // page dictionary is rewritten with an inline /Annots.
        if (annotsRef is not null && annots is not null)
        {
            List<string> children = annots.Elements.Select(e => IncrementalUpdate.Serialize(e)).ToList();
            children.Add(widgetNum + " 0 R");
            b.Put(annotsRef.ObjectNumber, annotsRef.GenerationNumber, "[" + string.Join(" ", children) + "]");
        }
        else
        {
            string pageBody = PageWithAnnot(page, annots, widgetNum);
            b.Put(IncrementalUpdate.Num(page), IncrementalUpdate.Gen(page), pageBody);
        }
        PdfDictionary catalog = doc.Internals.Catalog;
        PdfItem? acroItem = catalog.Elements["/AcroForm"];
        // An indirect AcroForm is replaced in place. An inline one, or none at all, forces a
        // rewrite of the catalog with the new AcroForm inline.
        if (acroItem is PdfReference acroRef && PdfLow.Dict(acroRef) is { } acroExisting)
        {
            b.Put(acroRef.ObjectNumber, acroRef.GenerationNumber, AcroWithField(acroExisting, widgetNum));
        }
        else
        {
            PdfDictionary? acro = PdfLow.Dict(acroItem);
            StringBuilder body = new("<<");
            foreach (string key in catalog.Elements.Keys)
            {
                if (key == "/AcroForm") { continue; }
                body.Append(IncrementalUpdate.Name(key)).Append(' ').Append(Child(catalog.Elements[key])).Append(' ');
            }
            body.Append("/AcroForm ").Append(acro is not null ? AcroWithField(acro, widgetNum) : $"<</Fields [{widgetNum} 0 R] /SigFlags 3>>").Append(">>");
            b.Put(IncrementalUpdate.Num(catalog), IncrementalUpdate.Gen(catalog), body.ToString());
        }
        return await FillSignature(b.Build(), cert, o.TimestampUrl, ct);
    }

    /// <summary>
    /// Items that are indirect objects are written as references, so the rewritten dictionary keeps
    /// pointing at the same shared objects instead of copying them inline.
    /// </summary>
    static string Child(PdfItem e) => e is PdfObject o && o.Reference is not null ? IncrementalUpdate.Ref(o) : IncrementalUpdate.Serialize(e);

    /// <summary>
    /// Counts only entries directly in /Fields whose /FT reads "Sig"; signature fields nested under
    /// /Kids are not counted. It returns 0 when there is no AcroForm or no /Fields array.
    /// </summary>
    static int ExistingSignatureCount(PdfDocument doc)
    {
        PdfDictionary? acro = PdfLow.Dict(doc.Internals.Catalog.Elements["/AcroForm"]);
        if (acro is null || PdfLow.Array(acro.Elements["/Fields"]) is not { } fields)
        {
            return 0;
        }
        return fields.Elements.Count(f => PdfLow.Dict(f) is { } d && PdfLow.Str(d, "/FT") == "Sig");
    }

    /// <summary>
    /// Copies every page entry except /Annots and then appends a fresh /Annots array. That array
    /// holds any existing annotations plus the new widget reference.
    /// </summary>
    static string PageWithAnnot(PdfPage page, PdfArray? annots, int fieldNum)
    {
        StringBuilder body = new("<<");
        foreach (string key in page.Elements.Keys)
        {
            if (key == "/Annots") { continue; }
            body.Append(IncrementalUpdate.Name(key)).Append(' ').Append(Child(page.Elements[key])).Append(' ');
        }
        body.Append("/Annots [");
        if (annots is not null)
        {
            foreach (PdfItem e in annots.Elements)
            {
                body.Append(Child(e)).Append(' ');
            }
        }
        body.Append(fieldNum).Append(" 0 R]>>");
        return body.ToString();
    }

    /// <summary>
    /// /Fields and /SigFlags are dropped and re-added, so the old fields are kept, the widget is
    /// appended and /SigFlags is always 3.
    /// </summary>
    static string AcroWithField(PdfDictionary acro, int fieldNum)
    {
        StringBuilder body = new("<<");
        foreach (string key in acro.Elements.Keys)
        {
            if (key is "/Fields" or "/SigFlags") { continue; }
            body.Append(IncrementalUpdate.Name(key)).Append(' ').Append(Child(acro.Elements[key])).Append(' ');
        }
        body.Append("/Fields [");
        if (PdfLow.Array(acro.Elements["/Fields"]) is { } fields)
        {
            foreach (PdfItem f in fields.Elements)
            {
                body.Append(Child(f)).Append(' ');
            }
        }
        return body.Append(fieldNum).Append(" 0 R] /SigFlags 3>>").ToString();
    }

    static byte[] Appearance(RectD r, int rot, SignOptions o, string name, bool image)
    {
        // Labels come from one '|'-separated string: 0 prefixes the name, 1 the time, 2 the reason
        // and 3 the location. A missing index yields an empty label.
        string[] labels = o.Labels.Split('|');
        string L(int i) => i < labels.Length ? labels[i] : "";
        var (a, b, c, d, e, f, w, h) = Annotations.Appearance.TextFrame(r, rot);
        ContentBuilder m = new();
        if (r.W <= 0 || r.H <= 0)
        {
            return m.Bytes();
        }
        // The form's BBox is rect in page space, so the frame is moved to the rect's corner.
        m.Save().Cm(a, b, c, d, r.X + e, r.Y + f);
        double textX = 3;
        if (image)
        {
            // The image takes at most 45% of the width and at most 2.5 times the height. With
            // w=200 and h=40, iw is 90; the image is drawn 86 by 36 at (2,2), and text starts at
            // x=94.
            double iw = Math.Min(w * 0.45, h * 2.5);
            m.Save().Cm(iw - 4, 0, 0, h - 4, 2, 2).Do("Im0").Restore();
            textX = iw + 4;
        }
        List<string> lines =
        [
            $"{L(0)} {name}",
            $"{L(1)}: {o.Time.ToString("dd.MM.yyyy HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)}"
        ];
        if (o.Reason.Length > 0) { lines.Add($"{L(2)}: {o.Reason}"); }
        if (o.Location.Length > 0) { lines.Add($"{L(3)}: {o.Location}"); }
        // The starting size lets the lines fit the height and is then clamped to 4 to 11. For h=50
        // with two lines, 50/3 is about 16.7, which clamps to 11.
        double size = Math.Clamp(h / (lines.Count * 1.25 + 0.5), 4, 11);
        // The size shrinks in 0.25 steps until every line fits the width left of the right margin,
        // or until it reaches the floor of 4, where overlong lines are drawn anyway.
        while (size > 4 && lines.Any(l => WinAnsi.Measure(l, size) > w - textX - 2))
        {
            size -= 0.25;
        }
        m.Fill(Rgb.Black);
        // The first baseline sits 1.1 sizes below the top, and each further line drops 1.25 sizes.
        double y = h - size * 1.1;
        foreach (string line in lines)
        {
            m.Text("Helv", size, textX, y, line);
            y -= size * 1.25;
        }
        m.Restore();
        return m.Bytes();
    }

    static (byte[] rgb, byte[] alpha, int w, int h) Decode(byte[] png)
    {
        using System.Drawing.Bitmap bmp = new(new MemoryStream(png));
        int w = bmp.Width, h = bmp.Height;
        // GDI+ 32bpp ARGB data lies in memory as B, G, R, A per pixel. The loop reorders it into
        // packed RGB and splits alpha out as a separate gray plane for /SMask.
        byte[] rgb = new byte[w * h * 3], alpha = new byte[w * h];
        var ld = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] raw = new byte[ld.Stride * h];
        System.Runtime.InteropServices.Marshal.Copy(ld.Scan0, raw, 0, raw.Length);
        bmp.UnlockBits(ld);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Rows are addressed by Stride, not w*4, because locked bitmap rows can carry
                // padding.
                int src = y * ld.Stride + x * 4, dst = y * w + x;
                rgb[dst * 3] = raw[src + 2];
                rgb[dst * 3 + 1] = raw[src + 1];
                rgb[dst * 3 + 2] = raw[src];
                alpha[dst] = raw[src + 3];
            }
        }
        return (rgb, alpha, w, h);
    }

    static async Task<byte[]> FillSignature(byte[] bytes, X509Certificate2? cert, string? tsa, CancellationToken ct)
    {
        // Latin-1 maps each byte to one char, so string indices here equal byte offsets in the
        // PDF.
        string src = Encoding.Latin1.GetString(bytes);
        // LastIndexOf picks the dictionary just appended at the end of the file, not an earlier
        // placeholder text.
        int sigPos = src.LastIndexOf("/ByteRange " + ByteRangePlaceholder, StringComparison.Ordinal);
        if (sigPos < 0)
        {
            throw new InvalidOperationException("signature placeholder not found");
        }
        int contents = src.IndexOf("/Contents <", sigPos, StringComparison.Ordinal);
        if (contents < 0)
        {
            throw new InvalidOperationException("signature placeholder not found");
        }
        // start points at '<' and end lies just past '>', so the gap covers both delimiters and
        // all hex digits. For a '/Contents <' at offset 1000, start is 1010 and end is 50164.
        long start = contents + "/Contents ".Length, end = start + 2 + ContentsBytes * 2;
        string range = $"[0 {start:D10} {end:D10} {bytes.Length - end:D10}]";
        // D10 only pads, so a file with any offset of 11 digits or more widens the range past the
        // placeholder and is rejected.
        if (range.Length != ByteRangePlaceholder.Length)
        {
            throw new InvalidOperationException("byte range too long");
        }
        byte[] rangeBytes = Encoding.ASCII.GetBytes(range);
        // The range is patched before the signed bytes are cut out, because the /ByteRange entry
        // lies inside the data being signed.
        Buffer.BlockCopy(rangeBytes, 0, bytes, sigPos + "/ByteRange ".Length, rangeBytes.Length);
        byte[] signed = new byte[start + bytes.Length - end];
        Buffer.BlockCopy(bytes, 0, signed, 0, (int)start);
        Buffer.BlockCopy(bytes, (int)end, signed, (int)start, bytes.Length - (int)end);
        byte[] p7 = cert is null ? await TimestampData(signed, tsa!, ct) : await CreateCms(signed, cert, tsa, ct);
        if (p7.Length > ContentsBytes)
        {
            throw new InvalidOperationException("signature too large");
        }
        byte[] hex = Encoding.ASCII.GetBytes(Convert.ToHexString(p7));
        // The hex starts just after '<'; any unused room keeps its '0' padding.
        Buffer.BlockCopy(hex, 0, bytes, (int)start + 1, hex.Length);
        return bytes;
    }

    public static async Task<byte[]> CreateCms(byte[] data, X509Certificate2 cert, string? tsa, CancellationToken ct = default)
    {
        // Detached mode leaves the PDF bytes out of the CMS; only their digest is signed.
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.WholeChain
        };
        // Adds the signing-certificate-v2 attribute, which binds the certificate's SHA-256 hash to
        // the signed attributes.
        signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), SigningCertificateV2(cert)));
        cms.ComputeSignature(signer, silent: true);
        foreach (SignerInfo si in cms.SignerInfos)
        {
            foreach (CryptographicAttributeObject attr in si.SignedAttributes)
            {
                // Any signing-time attribute is refused here; the signing time travels in the
                // dictionary's /M entry instead.
                if (attr.Oid.Value == "1.2.840.113549.1.9.5")
                {
                    throw new InvalidOperationException("unexpected signing-time attribute");
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(tsa))
        {
            SignerInfo si = cms.SignerInfos[0];
            // The timestamp covers the signature value. It is stored as the timeStampToken
            // unsigned attribute, so the signed attributes stay intact.
            byte[] ts = await Timestamp(si.GetSignature(), tsa, ct);
            si.AddUnsignedAttribute(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.14"), ts));
        }
        return cms.Encode();
    }

    static byte[] SigningCertificateV2(X509Certificate2 cert)
    {
        // Builds SigningCertificateV2 as nested sequences: certs, then one ESSCertIDv2 holding the
        // certificate hash and IssuerSerial. The hash algorithm is left out because SHA-256 is the
        // default.
        var w = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (w.PushSequence())
        using (w.PushSequence())
        using (w.PushSequence())
        {
            w.WriteOctetString(SHA256.HashData(cert.RawData));
            using (w.PushSequence()) // IssuerSerial
            {
                // GeneralNames holds one directoryName, tagged explicitly as context [4], around
                // the raw issuer name.
                using (w.PushSequence())
                using (w.PushSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 4, isConstructed: true)))
                {
                    w.WriteEncodedValue(cert.IssuerName.RawData);
                }
                // GetSerialNumber returns little-endian bytes, so they are reversed into the
                // big-endian order the DER integer expects.
                w.WriteIntegerUnsigned(Enumerable.Reverse(cert.GetSerialNumber()).ToArray());
            }
        }
        return w.Encode();
    }

    public static Task<byte[]> Timestamp(byte[] signature, string url, CancellationToken ct) => TimestampData(signature, url, ct);

    static async Task<byte[]> TimestampData(byte[] data, string url, CancellationToken ct)
    {
        // The random 8-byte nonce and the hash are checked by ProcessResponse against the reply,
        // which throws on a mismatch.
        Rfc3161TimestampRequest req = Rfc3161TimestampRequest.CreateFromData(data, HashAlgorithmName.SHA256, requestSignerCertificates: true, nonce: RandomNumberGenerator.GetBytes(8));
        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        using ByteArrayContent body = new(req.Encode());
        body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
        using HttpResponseMessage resp = await http.PostAsync(url, body, ct);
        resp.EnsureSuccessStatusCode();
        byte[] enc = await resp.Content.ReadAsByteArrayAsync(ct);
        Rfc3161TimestampToken token = req.ProcessResponse(enc, out _);
        // The returned token is the SignedCms encoding, used both as /Contents for a document
        // timestamp and as the timeStampToken attribute.
        return token.AsSignedCms().Encode();
    }
}
