namespace RalroVia.Core.Conversion;

/// <summary>
/// Optionen für den Export <b>PDF → Word (.docx)</b>.
/// </summary>
public sealed record WordExportOptions
{
    /// <summary>
    /// All options default to on.
    /// </summary>
    public bool ImagesForScans { get; init; } = true;
    public bool PageBreaks { get; init; } = true;
    public bool DetectHeadings { get; init; } = true;
}
