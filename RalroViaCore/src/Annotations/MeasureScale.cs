namespace RalroVia.Core.Annotations
{
    using System.Globalization;

    /// <summary>
    /// Drawing scale: how much real-world length a given length on paper stands for.
    /// </summary>
    public sealed record MeasureScale(double PaperValue, string PaperUnit, double RealValue, string RealUnit, int Decimals = 2)
    {
        /// <summary>
        /// Equal values and units, so with mm the page length reads as itself in millimetres.
        /// </summary>
        public static MeasureScale OneToOne => new(1, "mm", 1, "mm", 2);

        /// <summary>PDF points in one of the given unit; unknown units count as millimetres.</summary>
        public static double PointsPer(string unit) => unit switch
        {
            "mm" => 2.834645669291339,
            "cm" => 28.346456692913385,
            "m" => 2834.645669291339,
            "in" => 72,
            "ft" => 864,
            "pt" => 1,
            _ => 2.834645669291339
        };

        /// <summary>
        /// Real units per PDF point: at 1 mm = 100 mm, one point (about 0.3528 mm) stands for about
        /// 35.28 mm. A zero PaperValue divides by zero.
        /// </summary>
        public double RealPerPoint => RealValue / (PaperValue * PointsPer(PaperUnit));

        public string Ratio =>
            $"{PaperValue.ToString(CultureInfo.InvariantCulture)} {PaperUnit} = {RealValue.ToString(CultureInfo.InvariantCulture)} {RealUnit}";

        public string FormatLength(double points)
        {
            double real = points * RealPerPoint;
            // The "N" format groups digits in the user's culture, while Ratio stays invariant so
            // it reads the same everywhere.
            return real.ToString("N" + Decimals, CultureInfo.CurrentCulture) + " " + RealUnit;
        }

        public string FormatArea(double squarePoints)
        {
            // Areas take the factor squared, because both sides of the shape are scaled.
            double real = squarePoints * RealPerPoint * RealPerPoint;
            return real.ToString("N" + Decimals, CultureInfo.CurrentCulture) + " " + RealUnit + "²";
        }
    }
}
