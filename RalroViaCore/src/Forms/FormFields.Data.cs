/*
 * Moves form field values between a PDF and FDF, XFDF or CSV data. The three exporters share Data,
 * which keeps the name and value of each listed field except buttons, pictures, signatures,
 * barcodes and QR codes. FDF and CSV write full dotted names flat, while XFDF nests them by their
 * dots. The parsers return name-to-value maps that join nested names with dots the same way, one
 * map per row for CSV. ParseFdf drives a small tokenizer, FdfTokens: it places the tokenizer just
 * past the /Fields key, and ReadFields then walks the array recursively.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RalroVia.Core.Forms;

// Form data in and out: FDF, XFDF and CSV. Only fields that hold data take part (no buttons,
// pictures, signatures or barcodes, which show other fields).
public static partial class FormFields
{
    static readonly XNamespace XfdfNs = "http://ns.adobe.com/xfdf/";

    /// <summary>
    /// Keeps only the kinds that carry a value of their own, in List's order, which sets the CSV
    /// column order and the FDF and XFDF entry order.
    /// </summary>
    static List<(string Name, string Value)> Data(byte[] pdf) => List(pdf)
        .Where(f => f.Kind is not (FieldKind.PushButton or FieldKind.Image or FieldKind.Signature or FieldKind.Barcode or FieldKind.QrCode))
        .Select(f => (f.Name, f.Value)).ToList();

    /// <summary>The field values as an FDF file that refers to the PDF by its file name.</summary>
    public static byte[] ExportFdf(byte[] pdf, string fileName)
    {
        var ms = new MemoryStream();
        // Latin-1 maps each char below 256 to one byte, so the header's \xE2… chars and the
        // escaped string bytes land in the file byte for byte.
        void W(string s) => ms.Write(Encoding.Latin1.GetBytes(s));
        void S(string s)
        {
            // A text string: plain when it is ASCII, else UTF-16BE with its byte order mark.
            W("(");
            // For example, "Größe" is written as FE FF followed by two bytes per char, while
            // "Name" stays at one byte per char.
            var bytes = s.All(c => c < 128) ? Encoding.ASCII.GetBytes(s) : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(s)];
            foreach (var b in bytes)
            {
                // Escaping works on bytes, so a UTF-16 byte that equals a parenthesis or a
                // backslash is escaped too, and Literal undoes this byte by byte.
                if (b is (byte)'(' or (byte)')' or (byte)'\\') ms.WriteByte((byte)'\\');
                // Line-break bytes become \r and \n escapes, which Literal turns back into the
                // same bytes.
                if (b is (byte)'\r' or (byte)'\n') { W(b == '\r' ? "\\r" : "\\n"); continue; }
                ms.WriteByte(b);
            }
            W(")");
        }
        // A single object holds the whole /FDF dictionary, /F names the PDF the values belong to,
        // and the trailer points /Root at object 1.
        W("%FDF-1.2\n%\xE2\xE3\xCF\xD3\n1 0 obj\n<< /FDF << /F ");
        S(fileName);
        W(" /Fields [\n");
        foreach (var (name, value) in Data(pdf))
        {
            // Each field is written flat with its full dotted name in /T, so ParseFdf reads it
            // back without /Kids.
            W("<< /T ");
            S(name);
            W(" /V ");
            S(value);
            W(" >>\n");
        }
        W("] >> >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>The field values as XFDF; dotted names nest as in Acrobat's files.</summary>
    public static string ExportXfdf(byte[] pdf, string fileName)
    {
        var fields = new XElement(XfdfNs + "fields");
        foreach (var (name, value) in Data(pdf))
        {
            var parent = fields;
            // Each part reuses an existing field element of that name at its level, so "a.b" and
            // "a.c" share one field "a" with two children; the value goes under the last part.
            foreach (var part in name.Split('.'))
            {
                var next = parent.Elements(XfdfNs + "field").FirstOrDefault(e => (string?)e.Attribute("name") == part);
                if (next == null) parent.Add(next = new XElement(XfdfNs + "field", new XAttribute("name", part)));
                parent = next;
            }
            parent.Add(new XElement(XfdfNs + "value", value));
        }
        var xfdf = new XElement(XfdfNs + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"),
            new XElement(XfdfNs + "f", new XAttribute("href", fileName)), fields);
        // XElement's own text has no declaration, so the <?xml …?> line is added in front of it.
        return new XDeclaration("1.0", "UTF-8", null) + "\n" + xfdf;
    }

    /// <summary>The field values as CSV: a header row of names and one row of values.</summary>
    public static string ExportCsv(byte[] pdf)
    {
        var data = Data(pdf);
        // A cell holding a comma, semicolon, quote or line break is quoted with its inner quotes
        // doubled, so a"b becomes "a""b"; quoting semicolons keeps the file intact when ParseCsv
        // picks the semicolon as separator.
        static string Cell(string s) => s.IndexOfAny([',', '"', '\n', '\r', ';']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        return string.Join(",", data.Select(d => Cell(d.Name))) + "\r\n" + string.Join(",", data.Select(d => Cell(d.Value))) + "\r\n";
    }

    /// <summary>
    /// Rows of a CSV file as name → value, keyed by the header row. The separator (comma,
    /// semicolon or tab) is the one the header row uses most; blank lines are skipped.
    /// </summary>
    public static List<Dictionary<string, string>> ParseCsv(string text)
    {
        text = text.TrimStart('\uFEFF');
        var firstLine = text.Split('\n')[0];
        // OrderByDescending is stable, so on a tie the comma beats the semicolon, which beats the
        // tab, and a header with none of them falls back to the comma; separators inside quoted
        // header names count too.
        var sep = new[] { ',', ';', '\t' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
        var records = new List<List<string>>();
        var record = new List<string>();
        var cell = new StringBuilder();
        // quoted marks being inside quotes; any marks that the record has content beyond the cell
        // buffer, so a line of only "" or a trailing separator still yields a record.
        bool quoted = false, any = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes every char except a quote is kept, line breaks included, so a cell
                // can span lines; a doubled quote is one literal quote and a lone quote ends the
                // quoted part.
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') { quoted = any = true; }
            else if (c == sep) { record.Add(cell.ToString()); cell.Clear(); any = true; }
            else if (c is '\n' or '\r')
            {
                // CR LF counts as one line end, and a line with no text and no separator is
                // skipped as blank.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                if (any || cell.Length > 0) { record.Add(cell.ToString()); records.Add(record); }
                record = []; cell.Clear(); any = false;
            }
            else { cell.Append(c); any = true; }
        }
        // Flushes the last record when the text has no final line break.
        if (any || cell.Length > 0) { record.Add(cell.ToString()); records.Add(record); }
        if (records.Count == 0) return [];
        // For example, "Name;Age\r\nAnn;30" picks ';' and gives one row {Name: Ann, Age: 30};
        // header names are trimmed, cells are not.
        var header = records[0].Select(h => h.Trim()).ToList();
        return records.Skip(1).Select(r =>
        {
            var row = new Dictionary<string, string>();
            // A short row lacks the trailing keys, and extra cells are dropped. Columns with an
            // empty header name are ignored, and a repeated header name keeps its last column's
            // value.
            for (int i = 0; i < header.Count && i < r.Count; i++)
                if (header[i].Length > 0) row[header[i]] = r[i];
            return row;
        }).ToList();
    }

    /// <summary>The /T and /V pairs of an FDF file's /Fields (kids nested under their parent's name).</summary>
    public static Dictionary<string, string> ParseFdf(byte[] fdf)
    {
        var result = new Dictionary<string, string>();
        var tokens = new FdfTokens(fdf);
        // Latin-1 maps byte n to char n, so the string index is the byte offset; only the first
        // "/Fields" found counts.
        int at = Encoding.Latin1.GetString(fdf).IndexOf("/Fields", StringComparison.Ordinal);
        if (at < 0) throw new FormatException("no /Fields in the FDF data");
        // 7 is the length of "/Fields", so the next token is the key's value.
        tokens.Pos = at + 7;
        if (tokens.Next() is not "[") throw new FormatException("/Fields is not an array");
        ReadFields(tokens, "", result);
        return result;
    }

    static void ReadFields(FdfTokens t, string prefix, Dictionary<string, string> result)
    {
        // Inside an array of field dictionaries, up to its closing bracket.
        for (var tok = t.Next(); tok != null && tok != "]"; tok = t.Next())
        {
            // Anything in the array other than a dictionary start is passed over.
            if (tok != "<<") continue;
            string? name = null, value = null;
            bool kids = false;
            for (var key = t.Next(); key != null && key != ">>"; key = t.Next())
                switch (key)
                {
                    case "/T": name = t.Text(t.Next()); break;
                    case "/V":
                        var v = t.Next();
                        // For an array value, only the first element is kept, and the rest is
                        // skipped up to the closing bracket.
                        if (v == "[") { var first = t.Next(); value = first == "]" ? "" : t.Text(first); t.SkipTo("]"); }
                        else value = t.Text(v);
                        break;
                    case "/Kids":
                        // The kids' prefix uses the name read so far, so a /T placed after /Kids
                        // in the same dictionary doesn't name them.
                        var full = name == null ? prefix : prefix.Length == 0 ? name : prefix + "." + name;
                        // The recursion consumes the /Kids array up to its "]", which leaves this
                        // loop at the rest of the dictionary.
                        if (t.Next() == "[") { ReadFields(t, full, result); kids = true; }
                        break;
                    // Unknown keys have their value skipped, with a dictionary or an array skipped
                    // as a whole.
                    default: t.Skip(); break;
                }
            // A field with kids stores only its kids' values, and a repeated full name keeps the
            // last value.
            if (name != null && value != null && !kids) result[prefix.Length == 0 ? name : prefix + "." + name] = value;
        }
    }

    /// <summary>The few PDF tokens FDF data needs: names, strings, hex strings, brackets and dictionary marks.</summary>
    sealed class FdfTokens(byte[] data)
    {
        /// <summary>
        /// Byte offset of the next unread byte; ParseFdf sets it directly before the first Next.
        /// </summary>
        public int Pos;

        public string? Next()
        {
            // Whitespace and % comments, up to the end of their line, are skipped before each
            // token.
            while (Pos < data.Length && (char.IsWhiteSpace((char)data[Pos]) || data[Pos] == '%'))
                if (data[Pos++] == '%') while (Pos < data.Length && data[Pos] is not ((byte)'\n' or (byte)'\r')) Pos++;
            if (Pos >= data.Length) return null;
            char c = (char)data[Pos];
            // String tokens start with "(" and carry their decoded bytes, so a string such as "]"
            // can't pass for a delimiter, and Text can tell strings from names.
            if (c == '(') return "(" + Literal();
            if (c == '<' && Pos + 1 < data.Length && data[Pos + 1] == '<') { Pos += 2; return "<<"; }
            if (c == '>' && Pos + 1 < data.Length && data[Pos + 1] == '>') { Pos += 2; return ">>"; }
            if (c == '<')
            {
                int end = Array.IndexOf(data, (byte)'>', Pos);
                // Whitespace between hex digits is dropped, and an odd digit count gets a trailing
                // 0, so <4A6> gives the bytes 4A 60.
                var hex = new string(Encoding.Latin1.GetString(data, Pos + 1, end - Pos - 1).Where(Uri.IsHexDigit).ToArray());
                Pos = end + 1;
                return "(" + Encoding.Latin1.GetString(Convert.FromHexString(hex.Length % 2 == 1 ? hex + "0" : hex));
            }
            if (c is '[' or ']') { Pos++; return c.ToString(); }
            // Names, numbers and keywords run to the next whitespace or delimiter; the first char
            // is always taken, so "/T/V" splits into "/T" and "/V".
            int start = Pos++;
            while (Pos < data.Length && !char.IsWhiteSpace((char)data[Pos]) && "()<>[]/%".IndexOf((char)data[Pos]) < 0) Pos++;
            return Encoding.Latin1.GetString(data, start, Pos - start);
        }

        /// <summary>A literal string's bytes (as Latin-1 chars), escapes resolved.</summary>
        string Literal()
        {
            var sb = new StringBuilder();
            // Unescaped parentheses nest, so "(a(b)c)" reads as a(b)c, and only a ")" at depth 0
            // ends the string, leaving Pos just past it.
            int depth = 0;
            for (Pos++; Pos < data.Length; Pos++)
            {
                char c = (char)data[Pos];
                if (c == '\\' && Pos + 1 < data.Length)
                {
                    // A backslash before a line break is a continuation and adds nothing; an
                    // unknown escape such as \( yields the char itself and leaves the depth
                    // unchanged.
                    char e = (char)data[++Pos];
                    if (e is >= '0' and <= '7')
                    {
                        int n = 0, k = 0;
                        // Reads up to three octal digits, then steps Pos back onto the last digit
                        // because the outer loop advances it; \101 gives 'A', and \777 gives 511,
                        // which is masked to 255.
                        for (; k < 3 && Pos < data.Length && data[Pos] is >= (byte)'0' and <= (byte)'7'; k++, Pos++) n = n * 8 + data[Pos] - '0';
                        Pos--;
                        sb.Append((char)(n & 0xFF));
                    }
                    else if (e is '\r' or '\n') { if (e == '\r' && Pos + 1 < data.Length && data[Pos + 1] == '\n') Pos++; }
                    else sb.Append(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => e });
                }
                else if (c == '(') { depth++; sb.Append(c); }
                else if (c == ')') { if (depth-- == 0) { Pos++; break; } sb.Append(c); }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A string token as text (UTF-16 with a byte order mark, else PDFDoc/Latin-1), a name without its slash.</summary>
        public string Text(string? token)
        {
            if (token == null) return "";
            // The name /Off reads as empty, and other names lose their slash, so /Yes becomes Yes.
            if (token.StartsWith('/')) return token == "/Off" ? "" : token[1..];
            if (!token.StartsWith('(')) return token;
            // Each char of the token is below 256, so Latin-1 gives back the exact bytes; strings
            // that ExportFdf wrote with FE FF decode as UTF-16BE here.
            var raw = Encoding.Latin1.GetBytes(token[1..]);
            if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            return Encoding.Latin1.GetString(raw);
        }

        /// <summary>Skips one value (a dictionary or array as a whole).</summary>
        public void Skip()
        {
            var tok = Next();
            if (tok == "<<") SkipTo(">>");
            else if (tok == "[") SkipTo("]");
        }

        public void SkipTo(string close)
        {
            // Nested dictionaries and arrays are skipped recursively, so each close matches its
            // own open; the loop also stops at the end of the data.
            for (var tok = Next(); tok != null && tok != close; tok = Next())
                if (tok == "<<") SkipTo(">>");
                else if (tok == "[") SkipTo("]");
        }
    }

    /// <summary>
    /// The field values of an XFDF file, nested fields joined with dots; also of the plain XML
    /// form, &lt;fields&gt; with one element per field named after it.
    /// </summary>
    public static Dictionary<string, string> ParseXfdf(string xml)
    {
        var result = new Dictionary<string, string>();
        var root = XDocument.Parse(xml).Root ?? throw new XmlException("empty document");
        void Xfdf(XElement e, string prefix)
        {
            // Elements are matched by local name, so a field element is found with or without the
            // XFDF namespace.
            foreach (var field in e.Elements().Where(x => x.Name.LocalName == "field"))
            {
                var name = (string?)field.Attribute("name") ?? "";
                var full = prefix.Length == 0 ? name : prefix + "." + name;
                // The first value or value-richtext child gives the value, and Value joins all its
                // descendant text, so rich text loses its markup; nested fields are read either
                // way.
                if (field.Elements().FirstOrDefault(x => x.Name.LocalName is "value" or "value-richtext") is { } value) result[full] = value.Value;
                Xfdf(field, full);
            }
        }
        void Plain(XElement e, string prefix)
        {
            foreach (var field in e.Elements())
            {
                var full = prefix.Length == 0 ? field.Name.LocalName : prefix + "." + field.Name.LocalName;
                // Element names are the name parts and only leaf elements hold values, so
                // <fields><addr><city>X</city></addr></fields> gives addr.city = X.
                if (field.HasElements) Plain(field, full); else result[full] = field.Value;
            }
        }
        // The fields element is either the root or a direct child of it, and without one the
        // result is empty.
        var fields = root.Name.LocalName == "fields" ? root : root.Elements().FirstOrDefault(x => x.Name.LocalName == "fields");
        if (fields == null) return result;
        // The XFDF rules apply under an xfdf root, or when any field element has a name attribute;
        // otherwise the plain form is read.
        if (root.Name.LocalName == "xfdf" || fields.Elements().Any(x => x.Name.LocalName == "field" && x.Attribute("name") != null)) Xfdf(fields, "");
        else Plain(fields, "");
        return result;
    }
}
