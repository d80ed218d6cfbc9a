using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Conversion;

/// <summary>
/// The samples of an image XObject and back: 8-bit gray, RGB or CMYK images stored raw, with
/// Flate or as JPEG. Other kinds (masks, indexed, 1-bit, CCITT, JBIG2, /Decode arrays) give null
/// and are left as they are by their callers.
/// </summary>
internal static class ImagePixels
{
    /// <summary>Row-major samples, <c>Comps</c> bytes a pixel; JPEG data comes back as RGB.</summary>
    public static (byte[] Data, int W, int H, int Comps)? Decode(PdfDictionary img)
    {
        if (img.Stream is null || PdfLow.Str(img, "/Subtype") != "Image" || img.Elements.ContainsKey("/Decode")
            || img.Elements.GetInteger("/BitsPerComponent") != 8) return null;
        int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height");
        var comps = Components(img.Elements["/ColorSpace"]);
        var filter = PdfLow.Resolve(img.Elements["/Filter"]) switch
        {
            PdfName n => n.Value,
            PdfArray { Elements.Count: 1 } a => (PdfLow.Resolve(a.Elements[0]) as PdfName)?.Value,
            null => "",
            _ => null,
        };
        if (comps == 0 || w <= 0 || h <= 0) return null;
        if (filter is "" or "/FlateDecode")
        {
            var data = img.Stream.UnfilteredValue;
            return data.Length >= w * h * comps ? (data, w, h, comps) : null;
        }
        // GDI+ turns Adobe CMYK JPEGs into wrong colours, so only gray and RGB ones are read.
        if (filter != "/DCTDecode" || comps == 4) return null;
        using var bmp = new Bitmap(new MemoryStream(img.Stream.Value));
        return (Rgb(bmp), bmp.Width, bmp.Height, 3);
    }

    static int Components(PdfItem? cs) => PdfLow.Resolve(cs) switch
    {
        PdfName { Value: "/DeviceGray" } => 1,
        PdfName { Value: "/DeviceRGB" } => 3,
        PdfName { Value: "/DeviceCMYK" } => 4,
        PdfArray a when a.Elements.Count == 2 && PdfLow.Resolve(a.Elements[0]) is PdfName { Value: "/ICCBased" }
            && PdfLow.Dict(a.Elements[1]) is { } icc => icc.Elements.GetInteger("/N") is var n and (1 or 3 or 4) ? n : 0,
        _ => 0,
    };

    /// <summary>RGB samples of a bitmap, whatever its pixel format.</summary>
    public static byte[] Rgb(Bitmap src)
    {
        int w = src.Width, h = src.Height;
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, w, h);
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var row = new byte[bd.Stride];
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
        {
            Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, bd.Stride);
            // GDI+ keeps B, G, R.
            for (int x = 0; x < w; x++)
            {
                rgb[(y * w + x) * 3] = row[x * 3 + 2];
                rgb[(y * w + x) * 3 + 1] = row[x * 3 + 1];
                rgb[(y * w + x) * 3 + 2] = row[x * 3];
            }
        }
        bmp.UnlockBits(bd);
        return rgb;
    }

    /// <summary>Replaces the image's data; Flate unless <paramref name="filter"/> is /DCTDecode.</summary>
    public static void Store(PdfDictionary img, byte[] data, int w, int h, string colorSpace, string filter = "/FlateDecode")
    {
        if (filter == "/FlateDecode")
        {
            using var ms = new MemoryStream();
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(data);
            data = ms.ToArray();
        }
        img.Stream.Value = data;
        img.Elements["/Filter"] = new PdfName(filter);
        img.Elements.Remove("/DecodeParms");
        img.Elements["/Width"] = new PdfInteger(w);
        img.Elements["/Height"] = new PdfInteger(h);
        img.Elements["/ColorSpace"] = new PdfName(colorSpace);
        img.Elements["/BitsPerComponent"] = new PdfInteger(8);
    }
}
