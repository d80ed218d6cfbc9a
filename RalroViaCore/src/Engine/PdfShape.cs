namespace RalroVia.Core.Engine;

/// <summary>Units of page geometry.</summary>
public static class PdfShape
{
    /// <summary>Points per millimetre (72 pt to the inch of 25.4 mm).</summary>
    public const double MmToPt = 72 / 25.4;
}
