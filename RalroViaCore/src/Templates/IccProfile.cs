using PdfSharp.Pdf;

namespace RalroVia.Core.Templates;

/// <summary>The ICC profile of the PDF/A OutputIntent.</summary>
public static class IccProfile
{
    /// <summary>
    /// The sRGB IEC61966-2.1 profile (ICC's sRGB2014, a v2 profile) that ships inside PDFsharp as
    /// a resource.
    /// </summary>
    public static byte[] Srgb()
    {
        using var s = typeof(PdfDocument).Assembly.GetManifestResourceStream("PdfSharp.Resources.sRGB2014.icc")
            ?? throw new InvalidOperationException("sRGB profile not found in PDFsharp");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
