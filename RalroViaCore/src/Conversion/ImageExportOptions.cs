/*
 * Holds the settings for exporting pages as PNG, JPEG or TIFF images: resolution, JPEG quality,
 * grayscale, annotations, output file-name pattern and multi-page TIFF.
 */
namespace RalroVia.Core.Conversion;

public enum ImageFormatKind { Png, Jpeg, Tiff }

public sealed record ImageExportOptions
{
    public ImageFormatKind Format { get; init; } = ImageFormatKind.Png;
    public double Dpi { get; init; } = 150;
    public int JpegQuality { get; init; } = 90;
    public bool Gray { get; init; }
    public bool Annotations { get; init; } = true;
    public string NamePattern { get; init; } = "{Dateiname}_{Seite:000}";
    public bool MultiPageTiff { get; init; } = true;
}
