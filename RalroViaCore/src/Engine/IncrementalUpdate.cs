using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace RalroVia.Core.Engine;

/// <summary>
/// An incremental update: new or replaced objects appended to the unchanged original file,
/// followed by their xref section and a trailer whose /Prev points at the original's xref.
/// Bodies are PDF syntax in Latin-1, one char per byte.
/// </summary>
public sealed class IncrementalUpdate
{
    readonly byte[] _original;
    readonly List<(int Num, int Gen, string Body)> _objects = [];
    readonly long _prev;
    readonly string _trailer;
    int _next;

    /// <summary>The parsed original, to read from; it is never saved.</summary>
    public PdfDocument Document { get; }

    public IncrementalUpdate(byte[] pdf)
    {
        _original = pdf;
        Document = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        string src = Encoding.Latin1.GetString(pdf);
        int sx = src.LastIndexOf("startxref", StringComparison.Ordinal);
        var m = sx < 0 ? null : Regex.Match(src[(sx + 9)..], @"\s*(\d+)");
        if (m is null || !m.Success) throw new InvalidDataException("startxref not found");
        _prev = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // The last trailer dictionary (or xref stream dictionary) starts at the offset startxref names.
        int from = (int)Math.Min(_prev, sx);
        int stream = src.IndexOf("stream", from, StringComparison.Ordinal);
        _trailer = src[from..(stream < 0 || stream > sx ? sx : stream)];
        int size = int.TryParse(Regex.Match(_trailer, @"/Size\s+(\d+)").Groups[1].Value, out int s) ? s : 0;
        int max = Document.Internals.GetAllObjects().Select(o => o.Reference?.ObjectNumber ?? 0).DefaultIfEmpty(0).Max();
        _next = Math.Max(size, max + 1);
    }

    /// <summary>A fresh object number, above every number of the original.</summary>
    public int NewObjectNumber() => _next++;

    /// <summary>Writes object objNum (new, or a new version of an existing one) with this body.</summary>
    public void Put(int objNum, int gen, string body)
    {
        _objects.RemoveAll(o => o.Num == objNum);
        _objects.Add((objNum, gen, body));
    }

    /// <summary>The original bytes, the objects, their xref table and the trailer.</summary>
    public byte[] Build()
    {
        var sb = new StringBuilder();
        // A newline is added only when the original does not end with one, so the original revision
        // stays a byte-exact prefix.
        if (_original.Length > 0 && _original[^1] is not (10 or 13)) sb.Append('\n');
        var offsets = new SortedDictionary<int, (long Offset, int Gen)>();
        foreach (var (num, gen, body) in _objects)
        {
            offsets[num] = (_original.Length + sb.Length, gen);
            sb.Append(num).Append(' ').Append(gen).Append(" obj\n").Append(body).Append("\nendobj\n");
        }
        long xref = _original.Length + sb.Length;
        sb.Append("xref\n");
        var nums = offsets.Keys.ToList();
        for (int i = 0; i < nums.Count;)
        {
            int j = i;
            while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
            sb.Append(nums[i]).Append(' ').Append(j - i + 1).Append('\n');
            for (int k = i; k <= j; k++)
                sb.Append(offsets[nums[k]].Offset.ToString("D10")).Append(' ').Append(offsets[nums[k]].Gen.ToString("D5")).Append(" n\r\n");
            i = j + 1;
        }
        sb.Append("trailer\n<</Size ").Append(Math.Max(_next, nums.Count > 0 ? nums[^1] + 1 : 0));
        sb.Append(" /Root ").Append(Ref(Document.Internals.Catalog));
        foreach (string key in new[] { "/Info", "/ID" })
            if (Regex.Match(_trailer, Regex.Escape(key) + @"\s*(\d+\s+\d+\s+R|\[[^\]]*\])") is { Success: true } e)
                sb.Append(' ').Append(key).Append(' ').Append(e.Groups[1].Value);
        sb.Append(" /Prev ").Append(_prev).Append(">>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        byte[] tail = Encoding.Latin1.GetBytes(sb.ToString());
        byte[] result = new byte[_original.Length + tail.Length];
        Buffer.BlockCopy(_original, 0, result, 0, _original.Length);
        Buffer.BlockCopy(tail, 0, result, _original.Length, tail.Length);
        return result;
    }

    /// <summary>A text string: a literal for printable ASCII, otherwise UTF-16BE hex with a BOM.</summary>
    public static string TextString(string s)
    {
        if (s.All(c => c is >= ' ' and <= '~'))
            return "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
        return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
    }

    /// <summary>"n g R" for an indirect object.</summary>
    public static string Ref(PdfObject o) => $"{Num(o)} {Gen(o)} R";

    public static int Num(PdfObject o) => o.Reference!.ObjectNumber;

    public static int Gen(PdfObject o) => o.Reference!.GenerationNumber;

    /// <summary>A name in PDF syntax: "/Type" stays, other characters than regular ones become #xx.</summary>
    public static string Name(string key)
    {
        var sb = new StringBuilder("/");
        foreach (char c in key.TrimStart('/'))
        {
            if (c is > ' ' and <= '~' && "#()<>[]{}/%".IndexOf(c) < 0) sb.Append(c);
            else foreach (byte b in Encoding.UTF8.GetBytes(c.ToString())) sb.Append('#').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>An item in PDF syntax; indirect objects inside it (and itself, when indirect) as references.</summary>
    public static string Serialize(PdfItem item) => item switch
    {
        PdfReference r => $"{r.ObjectNumber} {r.GenerationNumber} R",
        PdfObject { Reference: not null } o => Ref(o),
        PdfName n => Name(n.Value),
        PdfString s => s.HexLiteral && s.Value.All(c => c < 0x100)
            ? "<" + Convert.ToHexString(Encoding.Latin1.GetBytes(s.Value)) + ">"
            : TextString(s.Value),
        PdfInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
        PdfLongInteger l => l.Value.ToString(CultureInfo.InvariantCulture),
        PdfReal d => d.Value.ToString("0.######", CultureInfo.InvariantCulture),
        PdfBoolean b => b.Value ? "true" : "false",
        // PDFsharp turns some arrays and strings into these types when it reads them.
        PdfRectangle r => "[" + string.Join(" ", new[] { r.X1, r.Y1, r.X2, r.Y2 }.Select(v => v.ToString("0.######", CultureInfo.InvariantCulture))) + "]",
        PdfDate t => TextString(PdfLow.Date(t.Value)),
        PdfLiteral l => l.Value,
        PdfArray a => "[" + string.Join(" ", a.Elements.Select(Serialize)) + "]",
        PdfDictionary d => "<<" + string.Concat(d.Elements.Keys.Select(k => Name(k) + " " + Serialize(d.Elements[k]!) + " ")) + ">>",
        _ => "null",
    };

    /// <summary>A stream object body: the dictionary entries plus /Length, then the raw data.</summary>
    public static string StreamBody(string dictEntries, byte[] data) =>
        "<<" + dictEntries + " /Length " + data.Length + ">>\nstream\n" + Encoding.Latin1.GetString(data) + "\nendstream";
}
