using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Conversion;

public enum RasterColor { Color, Gray, BlackWhite }

/// <summary>How <see cref="Raster.Rasterize"/> turns pages into images.</summary>
public sealed record RasterOptions
{
    public double Dpi { get; init; } = 300;
    public RasterColor Color { get; init; } = RasterColor.Color;
    /// <summary>Gray levels stretched between the darkest ink and the paper (scans).</summary>
    public bool Enhance { get; init; }
    public bool Deskew { get; init; }
    /// <summary>Keep the annotations as they are instead of drawing them into the image.</summary>
    public bool KeepAnnotations { get; init; }
    /// <summary>JPEG quality 1–100; 0 stores the pixels losslessly (Flate).</summary>
    public int JpegQuality { get; init; }
}

/// <summary>A rendered page: BGRA pixels, 4 bytes each without row padding, of the page box in user space.</summary>
public sealed class PageRaster
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] Bgra { get; set; } = [];
    public RectD Box { get; set; }
    /// <summary>The page's rotation in quarter turns.</summary>
    public int Rotation { get; set; }
}
