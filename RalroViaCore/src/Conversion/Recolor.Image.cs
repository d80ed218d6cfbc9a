using PdfSharp.Pdf;

namespace RalroVia.Core.Conversion;

public static partial class Recolor
{
    /// <summary>
    /// Turns an RGB or CMYK image XObject into DeviceGray in place, with the luminance used for the
    /// colour operators. False when it is gray already or of a kind that is not decoded here.
    /// </summary>
    static bool Image(PdfDictionary imageXObject)
    {
        if (ImagePixels.Decode(imageXObject) is not { Comps: > 1 } px) return false;
        var gray = new byte[px.W * px.H];
        for (int i = 0, s = 0; i < gray.Length; i++, s += px.Comps)
        {
            var d = px.Data;
            var v = px.Comps == 3
                ? Gray(d[s] / 255.0, d[s + 1] / 255.0, d[s + 2] / 255.0)
                : GrayCmyk(d[s] / 255.0, d[s + 1] / 255.0, d[s + 2] / 255.0, d[s + 3] / 255.0);
            gray[i] = (byte)Math.Round(v * 255);
        }
        ImagePixels.Store(imageXObject, gray, px.W, px.H, "/DeviceGray");
        return true;
    }
}
