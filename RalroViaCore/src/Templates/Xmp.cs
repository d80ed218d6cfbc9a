/*
 * Builds the XMP packet as one string by appending fixed XML to a single StringBuilder in a fixed
 * order. The order is the pdfaid part and conformance, then a dc block with format, title and
 * optional creator, then an xmp block with tool and dates, then a pdf block with the producer.
 * Only when Factur-X properties are passed does it add an fx block, followed by the PDF/A
 * extension schema that declares those four properties. Every value from the caller goes through
 * SecurityElement.Escape, while the fixed schema texts are appended as they stand.
 */
using System.Security;
using System.Text;

namespace RalroVia.Core.Templates;

/// <summary>
/// The XMP metadata packet of a PDF/A-3 file: pdfaid part 3 (conformance B), the document info
/// mirrored into dc/xmp/pdf, and for an e-invoice the Factur-X properties together with the PDF/A
/// extension schema that declares them.
/// </summary>
public static class Xmp
{
    /// <summary>Document info as written to the Info dictionary; dates in ISO 8601.</summary>
    public sealed record Meta(string Title, string Author, string Creator, string Producer, string CreateDate, string ModifyDate);

    /// <summary>The Factur-X properties: attachment name, document type, schema version, profile.</summary>
    public sealed record FacturX(string FileName, string DocumentType, string Version, string ConformanceLevel);

    /// <summary>
    /// The same URI is used as the xmlns of the fx properties and as namespaceURI in the extension
    /// schema. The two must stay identical, or the declaration would not cover the properties it
    /// describes.
    /// </summary>
    const string FxNs = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    /// <summary>The complete packet from <c>&lt;?xpacket begin</c> to <c>&lt;?xpacket end="w"?&gt;</c>.</summary>
    public static string Packet(Meta m, FacturX? fx)
    {
        // Replaces <, >, &, double and single quotes with entities, so a title like "A & B" is
        // written as A &amp; B. A null result becomes an empty string.
        static string E(string s) => SecurityElement.Escape(s) ?? "";
        var sb = new StringBuilder();
        // The begin attribute carries the U+FEFF byte order mark, as XMP packet headers do.
        sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
        sb.Append(" <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
        sb.Append("  <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n");
        // Part 3 with conformance B marks the file as PDF/A-3b.
        sb.Append("   <pdfaid:part>3</pdfaid:part>\n   <pdfaid:conformance>B</pdfaid:conformance>\n");
        sb.Append("  </rdf:Description>\n");
        sb.Append("  <rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n");
        sb.Append("   <dc:format>application/pdf</dc:format>\n");
        // dc:title is a language alternative; its single x-default entry holds the whole title.
        sb.Append("   <dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(E(m.Title)).Append("</rdf:li></rdf:Alt></dc:title>\n");
        // The Info dictionary has an /Author only when one is given, and XMP must agree with it.
        if (!string.IsNullOrWhiteSpace(m.Author))
            sb.Append("   <dc:creator><rdf:Seq><rdf:li>").Append(E(m.Author)).Append("</rdf:li></rdf:Seq></dc:creator>\n");
        sb.Append("  </rdf:Description>\n");
        sb.Append("  <rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">\n");
        sb.Append("   <xmp:CreatorTool>").Append(E(m.Creator)).Append("</xmp:CreatorTool>\n");
        sb.Append("   <xmp:CreateDate>").Append(E(m.CreateDate)).Append("</xmp:CreateDate>\n");
        sb.Append("   <xmp:ModifyDate>").Append(E(m.ModifyDate)).Append("</xmp:ModifyDate>\n");
        // MetadataDate reuses ModifyDate, so the two dates in the packet always agree.
        sb.Append("   <xmp:MetadataDate>").Append(E(m.ModifyDate)).Append("</xmp:MetadataDate>\n");
        sb.Append("  </rdf:Description>\n");
        sb.Append("  <rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n");
        sb.Append("   <pdf:Producer>").Append(E(m.Producer)).Append("</pdf:Producer>\n");
        sb.Append("  </rdf:Description>\n");
        // Without Factur-X data, neither the fx block nor the extension schema is written, leaving
        // a plain PDF/A-3 packet.
        if (fx is not null)
        {
            sb.Append("  <rdf:Description rdf:about=\"\" xmlns:fx=\"").Append(FxNs).Append("\">\n");
            sb.Append("   <fx:DocumentType>").Append(E(fx.DocumentType)).Append("</fx:DocumentType>\n");
            sb.Append("   <fx:DocumentFileName>").Append(E(fx.FileName)).Append("</fx:DocumentFileName>\n");
            sb.Append("   <fx:Version>").Append(E(fx.Version)).Append("</fx:Version>\n");
            sb.Append("   <fx:ConformanceLevel>").Append(E(fx.ConformanceLevel)).Append("</fx:ConformanceLevel>\n");
            sb.Append("  </rdf:Description>\n");
            // PDF/A allows only declared XMP properties, so the fx schema is described here.
            sb.Append("  <rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\"")
              .Append(" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n");
            sb.Append("   <pdfaExtension:schemas>\n    <rdf:Bag>\n     <rdf:li rdf:parseType=\"Resource\">\n");
            sb.Append("      <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>\n");
            sb.Append("      <pdfaSchema:namespaceURI>").Append(FxNs).Append("</pdfaSchema:namespaceURI>\n");
            sb.Append("      <pdfaSchema:prefix>fx</pdfaSchema:prefix>\n");
            sb.Append("      <pdfaSchema:property>\n       <rdf:Seq>\n");
            // Each of the four name and description pairs becomes one property entry of the
            // schema. The descriptions are fixed text and are appended without escaping.
            foreach (var (name, desc) in new[]
            {
                ("DocumentFileName", "The name of the embedded XML document"),
                ("DocumentType", "The type of the hybrid document in capital letters, e.g. INVOICE or ORDER"),
                ("Version", "The actual version of the standard applying to the embedded XML document"),
                ("ConformanceLevel", "The conformance level of the embedded XML document"),
            })
            {
                sb.Append("        <rdf:li rdf:parseType=\"Resource\">\n");
                sb.Append("         <pdfaProperty:name>").Append(name).Append("</pdfaProperty:name>\n");
                // Every declared property is plain Text in the external category, matching the
                // simple strings written in the fx block above.
                sb.Append("         <pdfaProperty:valueType>Text</pdfaProperty:valueType>\n");
                sb.Append("         <pdfaProperty:category>external</pdfaProperty:category>\n");
                sb.Append("         <pdfaProperty:description>").Append(desc).Append("</pdfaProperty:description>\n");
                sb.Append("        </rdf:li>\n");
            }
            sb.Append("       </rdf:Seq>\n      </pdfaSchema:property>\n");
            sb.Append("     </rdf:li>\n    </rdf:Bag>\n   </pdfaExtension:schemas>\n");
            sb.Append("  </rdf:Description>\n");
        }
        sb.Append(" </rdf:RDF>\n");
        sb.Append("</x:xmpmeta>\n");
        // The trailer closes the packet; end="w" marks it as writable.
        sb.Append("<?xpacket end=\"w\"?>");
        return sb.ToString();
    }
}
