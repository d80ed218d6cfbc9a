using System.Text;

namespace RalroVia.Core.Content;

/// <summary>WinAnsi text for the standard Helvetica font: widths and string escaping.</summary>
public static class WinAnsi
{
    // Helvetica and Helvetica-Bold advance widths (1/1000 em) for the codes 32..126.
    static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];
    /// <summary>
    /// Each table holds 95 entries indexed by character code minus 32.
    /// </summary>
    static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    /// <summary>
    /// Characters missing from code page 1252 become the replacement fallback's question mark.
    /// </summary>
    static readonly Encoding Cp1252 = CreateEncoding();

    static Encoding CreateEncoding()
    {
        // On .NET Core, code page 1252 is only available after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
    }

    /// <summary>Width of s in points; letters outside ASCII (umlauts, €) count as their base width.</summary>
    public static double Measure(string s, double size, bool bold = false)
    {
        var table = bold ? Bold : Regular;
        double w = 0;
        foreach (char ch in s)
        {
            // Non-ASCII letters take the width of 'A' or 'a' by the case of their base letter, so
            // "Ä" counts 667 in regular; anything else counts as '0'.
            char c = ch < 128 ? ch : (char)(char.IsUpper(Basic(ch)) ? 'A' : char.IsLetter(ch) ? 'a' : '0');
            // Control characters fall outside the table and count 556.
            w += c is >= ' ' and <= '~' ? table[c - 32] : 556;
        }
        // E.g. "Hi" at 10 pt is (722 + 222) * 10 / 1000 = 9.44 pt.
        return w * size / 1000;
    }

    static char Basic(char c) => c.ToString().Normalize(NormalizationForm.FormD)[0];

    /// <summary>The body of a PDF literal string in WinAnsi: backslash, parentheses and non-printing bytes escaped.</summary>
    public static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (byte b in Cp1252.GetBytes(s))
        {
            // Bytes outside 32–126 become three-digit octal escapes; é, byte 233, is written \351.
            if (b is (byte)'\\' or (byte)'(' or (byte)')') sb.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append((char)b);
        }
        return sb.ToString();
    }
}
