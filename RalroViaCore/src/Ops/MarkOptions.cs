namespace RalroVia.Core.Ops;

/// <summary>The kinds of page marks; each is tagged in its content stream so it can be removed again.</summary>
public enum MarkKind { Watermark, Background, HeaderFooter, Bates }

/// <summary>Horizontal place of a watermark; the values are the app's choice indexes.</summary>
public enum HAlign { Left, Center, Right }

/// <summary>Vertical place of a watermark; the values are the app's choice indexes.</summary>
public enum VAlign { Top, Middle, Bottom }

/// <summary>Text or image watermark (or background when <see cref="Behind"/>).</summary>
public sealed record WatermarkOptions
{
    /// <summary>Macro template (see Macros); ignored when an image is given.</summary>
    public string Text { get; init; } = "";
    public string? ImagePath { get; init; }
    public string Font { get; init; } = "Arial";
    public double FontSize { get; init; } = 72;
    public bool Bold { get; init; } = true;
    public string Color { get; init; } = "#c62828";
    /// <summary>0–1.</summary>
    public double Opacity { get; init; } = 0.3;
    /// <summary>Degrees, counterclockwise.</summary>
    public double Angle { get; init; } = 45;
    /// <summary>Width as a fraction of the page width; 0 keeps the natural size.</summary>
    public double ScaleToPage { get; init; }
    public HAlign HAlign { get; init; } = HAlign.Center;
    public VAlign VAlign { get; init; } = VAlign.Middle;
    /// <summary>Points; a positive OffsetY moves the mark up.</summary>
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public bool Behind { get; init; }
}

/// <summary>Header, footer and Bates numbering: six macro templates and their frame.</summary>
public sealed record HeaderFooterOptions
{
    public string Font { get; init; } = "Arial";
    public double FontSize { get; init; } = 9;
    public bool Bold { get; init; }
    public string Color { get; init; } = "#000000";
    public string HeaderLeft { get; init; } = "";
    public string HeaderCenter { get; init; } = "";
    public string HeaderRight { get; init; } = "";
    public string FooterLeft { get; init; } = "";
    public string FooterCenter { get; init; } = "";
    public string FooterRight { get; init; } = "";
    /// <summary>Distances from the page edges in points.</summary>
    public double MarginTop { get; init; } = 28.35;
    public double MarginBottom { get; init; } = 28.35;
    public double MarginLeft { get; init; } = 39.69;
    public double MarginRight { get; init; } = 39.69;
    /// <summary>Number the first stamped page gets in {Seite}.</summary>
    public int StartNumber { get; init; } = 1;
    public long BatesStart { get; init; } = 1;
    public int BatesDigits { get; init; } = 6;
    public string BatesPrefix { get; init; } = "";
    public string BatesSuffix { get; init; } = "";

    /// <summary>The macro that prints the Bates number with these options' digits, prefix and suffix.</summary>
    public string BatesToken => "{Bates}";
}
