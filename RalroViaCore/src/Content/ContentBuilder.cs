using System.Globalization;
using System.Text;

namespace RalroVia.Core.Content;

/// <summary>Writes content-stream operators, one per line.</summary>
public sealed class ContentBuilder
{
    readonly StringBuilder _sb = new();

    public ContentBuilder Op(string op) { _sb.Append(op).Append('\n'); return this; }
    public ContentBuilder Save() => Op("q");
    public ContentBuilder Restore() => Op("Q");
    public ContentBuilder Cm(double a, double b, double c, double d, double e, double f)
        => Op($"{N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm");
    public ContentBuilder Do(string name) => Op($"/{name} Do");
    public ContentBuilder Fill(Rgb c) => Op($"{N(c.R)} {N(c.G)} {N(c.B)} rg");
    public ContentBuilder Stroke(Rgb c) => Op($"{N(c.R)} {N(c.G)} {N(c.B)} RG");

    /// <summary>One line of text in a font resource at (x, y).</summary>
    public ContentBuilder Text(string font, double size, double x, double y, string text)
        => Op($"BT /{font} {N(size)} Tf {N(x)} {N(y)} Td ({WinAnsi.Escape(text)}) Tj ET");

    /// <summary>The operators in Latin-1, as the escaped strings are WinAnsi bytes.</summary>
    public byte[] Bytes() => Encoding.Latin1.GetBytes(_sb.ToString());

    /// <summary>A number in invariant culture with at most four decimals and no trailing zeros.</summary>
    public static string N(double v)
    {
        var s = Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }
}
