using PdfSharp.Fonts;

namespace RalroVia.Core.Engine;

/// <summary>PDFsharp's font resolver: Windows fonts on Windows, the metric-compatible Liberation fonts elsewhere.</summary>
public static class Fonts
{
    static readonly object Gate = new();

    public static void EnsureResolver()
    {
        lock (Gate)
            GlobalFontSettings.FontResolver ??= new Resolver();
    }

    // Family → (Windows file stem, Liberation family); bold/italic suffixes follow each naming scheme.
    static (string Win, string Lib) Family(string name) => name.ToLowerInvariant() switch
    {
        var n when n.Contains("times") || n.Contains("serif") && !n.Contains("sans") => ("times", "LiberationSerif"),
        var n when n.Contains("courier") || n.Contains("mono") => ("cour", "LiberationMono"),
        _ => ("arial", "LiberationSans"),
    };

    /// <summary>The font file of a family and style: Windows' own, elsewhere Liberation's (which may be missing).</summary>
    internal static string FontFile(string familyName, bool bold, bool italic)
    {
        var (win, lib) = Family(familyName);
        if (OperatingSystem.IsWindows())
        {
            string suffix = (bold, italic) switch { (true, true) => "bi", (true, false) => "bd", (false, true) => "i", _ => "" };
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), win + suffix + ".ttf");
        }
        string style = (bold, italic) switch { (true, true) => "BoldItalic", (true, false) => "Bold", (false, true) => "Italic", _ => "Regular" };
        return Path.Combine("/usr/share/fonts/truetype/liberation2", $"{lib}-{style}.ttf");
    }

    sealed class Resolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var path = FontFile(familyName, bold, italic);
            return File.Exists(path) ? new FontResolverInfo(path) : null;
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
