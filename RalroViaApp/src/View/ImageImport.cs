/*
 * Decodes image bytes in any format the Windows imaging decoder accepts and re-encodes them as PNG
 * in memory, returning the PNG bytes with the pixel width and height.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;

namespace RalroVia.App.View;

/// <summary>Converts image data to PNG.</summary>
public static class ImageImport
{
    /// <summary>Decode an image and re-encode it as PNG; returns the PNG bytes and pixel size.</summary>
    public static async System.Threading.Tasks.Task<(byte[] bgra, int w, int h)> ToPng(byte[] data)
    {
        try
        {
            using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await ms.WriteAsync(data.AsBuffer());
            // Writing leaves the stream position at the end, so rewind before the decoder reads
            // it.
            ms.Seek(0);
            var dec = await BitmapDecoder.CreateAsync(ms);
            using var bmp = await dec.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            using var outStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
            enc.SetSoftwareBitmap(bmp);
            await enc.FlushAsync();
            // After FlushAsync the stream holds the complete PNG, so its size gives the buffer
            // length.
            var buf = new byte[(int)outStream.Size];
            // Rewind again, or the read would start at the end and return nothing.
            outStream.Seek(0);
            await outStream.ReadAsync(buf.AsBuffer(), (uint)buf.Length,
                Windows.Storage.Streams.InputStreamOptions.None);
            return (buf, bmp.PixelWidth, bmp.PixelHeight);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                     or ArgumentException or InvalidOperationException)
        {
            Log.Error("image import: " + ex.Message);
            // Failure is signalled by a null array and a 0×0 size, so callers must check. Only
            // COM, argument and invalid-operation errors are caught; any other exception
            // propagates.
            return (null!, 0, 0);
        }
    }
}
