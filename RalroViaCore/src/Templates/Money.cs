using System.Globalization;
using System.Text.RegularExpressions;

namespace RalroVia.Core.Templates;

/// <summary>
/// Money as decimal: rounding half away from zero to 2 decimals, decimal parsing without float
/// error and with currency symbols stripped.
/// </summary>
public static partial class Money
{
    public const decimal Zero = 0.00m;

    /// <summary>Round to 2 decimals, half away from zero.</summary>
    public static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    [GeneratedRegex(@"^[+-]?(\d+(\.\d*)?|\.\d+)$")]
    private static partial Regex NumberRx();

    /// <summary>
    /// Comma decimal separator -> dot; in the dot variant remove thousands separators (more than one dot left).
    /// Returns null for anything that is not a number.
    /// </summary>
    public static decimal? Parse(string? input)
    {
        if (input is null)
            return null;
        // Input that is blank after stripping returns null.
        var t = input.Trim().Replace("€", "");
        // remove the currency name EUR plus spaces, non-breaking/narrow spaces and apostrophes
        t = Regex.Replace(t, "EUR", "", RegexOptions.IgnoreCase)
                .Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace("'", "");
        if (t.Length == 0)
            return null;

        // When a comma is present, dots are thousands separators: "1.234,56" -> "1234.56". Without
        // a comma, a single dot is the decimal point ("1.234" -> 1.234) and several dots are
        // separators ("1.234.567" -> 1234567).
        if (t.Contains(','))
        {
            t = t.Replace(".", "");
            t = t.Replace(',', '.');
        }
        else if (t.Count(c => c == '.') > 1)
        {
            t = t.Replace(".", "");
        }
        // The regex rejects exponents and leftovers such as "1.2.3" (from "1,2,3") before
        // TryParse. Both ".5" and "5." pass.
        return NumberRx().IsMatch(t) && decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var r)
            ? r
            : null;
    }

    /// <summary>BT-114/147/148 value format: decimal point, exactly 2 decimals, no thousands separator.</summary>
    public static string Plain(decimal v) => Round(v).ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>UNTDID 5305 codes for the tax categories S/Z/E/AE.</summary>
public static class TaxCategoryCodes
{
    /// <summary>
    /// Any category other than Standard, Zero and Exempt maps to AE.
    /// </summary>
    public static string Code(this TaxCategory c) => c switch
    {
        TaxCategory.Standard => "S",
        TaxCategory.Zero => "Z",
        TaxCategory.Exempt => "E",
        _ => "AE",
    };
}
