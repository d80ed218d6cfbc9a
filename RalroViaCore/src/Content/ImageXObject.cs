using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using RalroVia.Core.Engine;

namespace RalroVia.Core.Content;

/// <summary>Images from BGRA pixels: PNG and JPEG files, and image XObjects in a PDF.</summary>
public static class ImageXObject
{
    /// <summary>An RGBA PNG (8 bits a channel).</summary>
    public static byte[] Png(byte[] bgra, int w, int h)
    {
        using var bmp = ToBitmap(bgra, w, h);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>A 32-bit ARGB bitmap holding the BGRA pixels (no row padding).</summary>
    internal static Bitmap ToBitmap(byte[] bgra, int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++) Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        bmp.UnlockBits(data);
        return bmp;
    }

    /// <summary>A baseline JPEG at the given quality (1–100).</summary>
    public static byte[] Jpeg(byte[] bgra, int w, int h, int quality)
    {
        using var bmp = ToBitmap(bgra, w, h);
        return Jpeg(bmp, quality);
    }

    internal static byte[] Jpeg(Image bmp, int quality)
    {
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var args = new EncoderParameters(1);
        args.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        using var ms = new MemoryStream();
        bmp.Save(ms, codec, args);
        return ms.ToArray();
    }

    public static bool IsJpeg(byte[] data) => data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

    /// <summary>Pixel size of an image file (PNG, JPEG, BMP, GIF, TIFF).</summary>
    public static (int W, int H) Size(byte[] image)
    {
        using var img = Image.FromStream(new MemoryStream(image));
        return (img.Width, img.Height);
    }

    /// <summary>An RGB image XObject (Flate unless tiny), already added to the document as an indirect object.</summary>
    public static PdfDictionary FromBgra(PdfDocument doc, byte[] bgra, int w, int h, int stride)
    {
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * stride + x * 4, j = (y * w + x) * 3;
                rgb[j] = bgra[i + 2]; rgb[j + 1] = bgra[i + 1]; rgb[j + 2] = bgra[i];
            }
        var d = PdfLow.Stream(doc, rgb);
        d.Elements["/Type"] = new PdfName("/XObject");
        d.Elements["/Subtype"] = new PdfName("/Image");
        d.Elements["/Width"] = new PdfInteger(w);
        d.Elements["/Height"] = new PdfInteger(h);
        d.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
        d.Elements["/BitsPerComponent"] = new PdfInteger(8);
        return d;
    }
}
