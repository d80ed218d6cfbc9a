using System.Globalization;

namespace RalroVia.Core.Content;

/// <summary>A colour with channels from 0 to 1.</summary>
public readonly record struct Rgb(double R, double G, double B)
{
    public static readonly Rgb Black = new(0, 0, 0);
    public static readonly Rgb Red = new(1, 0, 0);
    public static readonly Rgb Yellow = new(1, 1, 0);

    /// <summary>"#rrggbb".</summary>
    public string Hex => $"#{C(R):x2}{C(G):x2}{C(B):x2}";

    static int C(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

    /// <summary>"#rrggbb", "rrggbb" or "#rgb"; anything else is black.</summary>
    public static Rgb FromHex(string hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length == 8) h = h[2..];
        if (h.Length != 6 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return Black;
        return FromArgb(v);
    }

    /// <summary>From 0xAARRGGBB (the alpha byte is ignored).</summary>
    public static Rgb FromArgb(uint argb) => new(((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);
}
