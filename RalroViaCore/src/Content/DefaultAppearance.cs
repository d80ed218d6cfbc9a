namespace RalroVia.Core.Content;

/// <summary>The colours and line widths comments start with before the user sets a style.</summary>
public static class DefaultAppearance
{
    public static Rgb Highlight => Rgb.FromHex("#ffe500");
    /// <summary>Underline, strike-out and squiggly.</summary>
    public static Rgb Markup => Rgb.FromHex("#e0443e");

    /// <summary>Line width of a tool ("tool.pencil" or "Pencil"): shapes and lines 1.5, pencil 2,
    /// free highlighter 12, everything else 1.</summary>
    public static double LineWidth(string toolId) => toolId.ToLowerInvariant().Replace("tool.", "") switch
    {
        "line" or "arrow" or "rectangle" or "square" or "oval" or "circle" or "polygon" or "polyline" or "cloud" => 1.5,
        "pencil" or "ink" => 2,
        "freehighlight" => 12,
        _ => 1,
    };
}
