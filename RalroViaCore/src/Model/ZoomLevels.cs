using System.Globalization;

namespace RalroVia.Core.Model;

/// <summary>
/// The zoom ladder shared by the zoom tool, zoom menu and Ctrl+scroll.
/// </summary>
public static class ZoomLevels
{
    /// <summary>
    /// Must stay ascending: Next scans it in both directions assuming order.
    /// </summary>
    public static readonly double[] Steps = [0.0833, 0.125, 0.25, 0.3333, 0.5, 0.6667, 0.75,
        1, 1.25, 1.5, 2, 3, 4, 6, 8, 12, 16, 24, 32, 64];

    public static readonly double[] Presets = [64, 32, 24, 16, 8, 4, 2, 1, 0.5, 0.25, 0.125, 0.0833];

    /// <summary>Next/previous ladder level, clamped to the ends of the ladder.</summary>
    public static double Next(double zoom, int direction)
    {
        if (direction > 0)
        {
            // The 0.1 % tolerance keeps a zoom just off a step, e.g. 0.99999, from returning that
            // same step.
            foreach (double s in Steps) if (s > zoom * 1.001) return s;
            return Steps[^1];
        }
        for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] < zoom * 0.999) return Steps[i];
        return Steps[0];
    }

    /// <summary>
    /// Whole percentages show without decimals (1.5 → "150 %"); others keep up to two (0.0833 →
    /// "8.33 %").
    /// </summary>
    public static string Label(double zoom) => (zoom * 100).ToString(zoom * 100 % 1 == 0 ? "0" : "0.##", CultureInfo.CurrentCulture) + " %";
}
