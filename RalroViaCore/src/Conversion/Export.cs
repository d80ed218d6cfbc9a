/*
 * Renders chosen PDF pages through Pdfium into GDI+ bitmaps and writes them as PNG, JPEG or TIFF
 * files, or as the frames of a single multi-page TIFF, and also joins page text into one string.
 * Page count, rendering and text extraction run inside PdfiumThread.Invoke, while pixel conversion
 * and file writing stay on the caller's thread. Images builds each file name from a macro pattern
 * with Name and then takes a free path from Unique, so existing files are not overwritten.
 * ToBitmap turns the four-byte-per-pixel render buffer into a 24-bit bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using Encoder = System.Drawing.Imaging.Encoder;

namespace RalroVia.Core.Conversion;

public static class Export
{
    /// <summary>
    /// Pages are zero-based indices. The returned paths are in the order they were written, and a
    /// multi-page TIFF contributes one path. Progress reports the running count of finished pages.
    /// Cancellation is checked before each page, and files written before a cancellation stay on
    /// disk.
    /// </summary>
    public static List<string> Images(byte[] pdf, IReadOnlyList<int> pages, string folder, string sourceName,
        ImageExportOptions o, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        List<string> outputs = new();
        using PdfiumDocument doc = PdfiumDocument.Open(pdf);
        // The page count is only passed to Name, as the total for the naming macros.
        int total = PdfiumThread.Invoke(() => doc.PageCount);
        // These four values carry the multi-page TIFF across loop iterations. The first frame is
        // written with Save, later frames with SaveAdd, and a final Flush closes the file.
        Bitmap? multiTiff = null;
        string? multiPath = null;
        EncoderParameters? multiParameters = null;
        ImageCodecInfo? tiffEncoder = null;

        try
        {
            int done = 0;
            foreach (int page in pages)
            {
                ct.ThrowIfCancellationRequested();
                RenderedBitmap rendered = PdfiumThread.Invoke(() =>
                    doc.RenderPageAtDpi(page, o.Dpi,
                        (o.Annotations ? RenderOptions.Annotations : RenderOptions.None) |
                        (o.Gray ? RenderOptions.Grayscale : RenderOptions.None)));
                using Bitmap bitmap = ToBitmap(rendered, o.Gray);
                // This stores the render DPI in the image metadata, so the saved file keeps the
                // page's physical size.
                bitmap.SetResolution((float)o.Dpi, (float)o.Dpi);
                string name = Name(o.NamePattern, sourceName, page, total);
                switch (o.Format)
                {
                    case ImageFormatKind.Png:
                    {
                        string path = Unique(Path.Combine(folder, name + ".png"));
                        bitmap.Save(path, ImageFormat.Png);
                        outputs.Add(path);
                        break;
                    }
                    case ImageFormatKind.Jpeg:
                    {
                        string path = Unique(Path.Combine(folder, name + ".jpg"));
                        ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                        using EncoderParameters parameters = new(1);
                        // The JPEG quality is passed as a long because that is the value type the
                        // GDI+ Quality parameter takes.
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)o.JpegQuality);
                        bitmap.Save(path, encoder, parameters);
                        outputs.Add(path);
                        break;
                    }
                    // TIFF without the multi-page option falls through to the default branch,
                    // which writes one .tif file per page.
                    case ImageFormatKind.Tiff when o.MultiPageTiff:
                        tiffEncoder ??= ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Tiff.Guid);
                        if (multiTiff is null)
                        {
                            // The multi-page file is named after the source file without its
                            // extension, with macros expanded from an empty context. NamePattern
                            // is not used here.
                            multiPath = Unique(Path.Combine(folder, Macros.Expand(Path.GetFileNameWithoutExtension(sourceName), new()) + ".tif"));
                            // A clone is needed because the per-page bitmap is disposed at the end
                            // of the iteration, while the first frame must stay alive until the
                            // Flush.
                            multiTiff = (Bitmap)bitmap.Clone();
                            multiParameters = new EncoderParameters(2);
                            multiParameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                            multiParameters.Param[1] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionLZW);
                            multiTiff.Save(multiPath, tiffEncoder, multiParameters);
                            outputs.Add(multiPath);
                        }
                        else
                        {
                            using EncoderParameters parameters = new(2);
                            // FrameDimensionPage appends the bitmap as a new page of the file
                            // opened by the first Save.
                            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                            parameters.Param[1] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionLZW);
                            multiTiff.SaveAdd(bitmap, parameters);
                        }
                        break;
                    default:
                    {
                        string path = Unique(Path.Combine(folder, name + ".tif"));
                        bitmap.Save(path, ImageFormat.Tiff);
                        outputs.Add(path);
                        break;
                    }
                }
                progress?.Report(++done);
            }

            // This runs only when the loop completes. If an exception occurs, the finally block
            // disposes the TIFF without flushing it.
            if (multiTiff is not null)
            {
                using EncoderParameters flush = new(1);
                flush.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
                multiTiff.SaveAdd(flush);
            }
        }
        finally
        {
            multiTiff?.Dispose();
            multiParameters?.Dispose();
        }
        return outputs;
    }

    /// <summary>
    /// The page number is converted from zero-based to one-based. Characters not allowed in file
    /// names become '_'. If the result is blank after trimming, the name falls back to "Seite_"
    /// plus the page number, so page 0 gives "Seite_1".
    /// </summary>
    public static string Name(string pattern, string sourceName, int page, int pages)
    {
        MacroContext macros = new()
        {
            Page = page + 1,
            Pages = pages,
            FilePath = sourceName,
        };
        string value = Macros.Expand(pattern, macros);
        foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
        return value.Trim().Length == 0 ? "Seite_" + (page + 1) : value.Trim();
    }

    /// <summary>
    /// Tries the path first, then counts up from 2 until it finds a free name. For example, if
    /// "a.png" and "a (2).png" both exist, the result is "a (3).png".
    /// </summary>
    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        string folder = Path.GetDirectoryName(path)!, name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(folder, $"{name} ({n}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }


    /// <summary>
    /// The source is tightly packed at 4 bytes per pixel with no row padding, while GDI+ rows are
    /// padded to Stride. Each row is therefore built in a buffer and copied separately, and the
    /// fourth source byte is dropped.
    /// </summary>
    public static Bitmap ToBitmap(RenderedBitmap r, bool gray)
    {
        Bitmap bitmap = new(r.Width, r.Height, PixelFormat.Format24bppRgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        byte[] row = new byte[data.Stride];
        for (int y = 0; y < r.Height; y++)
        {
            for (int x = 0; x < r.Width; x++)
            {
                int source = (y * r.Width + x) * 4;
                if (gray)
                {
                    // The weights 29, 150 and 77 add up to 256, so the shift by 8 keeps the result
                    // between 0 and 255. For example, white (255 in all three bytes) gives
                    // 255×256>>8 = 255.
                    byte value = (byte)((r.Pixels[source] * 29 + r.Pixels[source + 1] * 150 + r.Pixels[source + 2] * 77) >> 8);
                    row[x * 3] = row[x * 3 + 1] = row[x * 3 + 2] = value;
                }
                else
                {
                    row[x * 3] = r.Pixels[source];
                    row[x * 3 + 1] = r.Pixels[source + 1];
                    row[x * 3 + 2] = r.Pixels[source + 2];
                }
            }
            // The whole padded stride is copied. Its padding bytes are never written, so they
            // remain zero.
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
        }
        // The bitmap must be unlocked before it is saved or drawn.
        bitmap.UnlockBits(data);
        return bitmap;
    }

    /// <summary>
    /// The whole loop runs in one Pdfium-thread call. With pageHeaders, each page is preceded by a
    /// "--- n ---" line (n one-based) and followed by a blank line. Without them, pages are
    /// separated by a form feed. Line breaks become CRLF and trailing whitespace is trimmed per
    /// page.
    /// </summary>
    public static string Text(PdfiumDocument d, IReadOnlyList<int> pages, bool pageHeaders)
        => PdfiumThread.Invoke(() =>
        {
            StringBuilder builder = new();
            foreach (int page in pages)
            {
                if (pageHeaders) builder.Append("--- ").Append(page + 1).Append(" ---").Append("\r\n");
                builder.Append(d.PageTextString(page).Replace("\n", "\r\n").TrimEnd()).Append("\r\n");
                builder.Append(pageHeaders ? "\r\n" : "\f");
            }
            return builder.ToString();
        });
}
