using System.Globalization;

namespace RalroVia.Core.Templates;

/// <summary>
/// Language-dependent number, date and postal address formatting for the document ("en" is English,
/// any other language uses German). The CII machine data in CiiXml stays with a dot as the decimal
/// separator, regardless of the document language.
/// </summary>
public static class DocFormat
{
    /// <summary>The culture for dates, currency and country names.</summary>
    public static CultureInfo Culture(string lang) => lang == "en"
        ? CultureInfo.GetCultureInfo("en-GB")
        : CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// NumberFormatInfo for a language with fixed separators (1,234.56 / 1.234,56). The ICU data of
    /// different systems disagree; fixed symbols keep the output identical across systems.
    /// </summary>
    private static NumberFormatInfo Symbols(string lang)
    {
        // InvariantCulture's NumberFormat is read-only. The clone is a writable copy whose
        // separators can be replaced.
        var fi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        if (lang == "en")
        {
            fi.NumberDecimalSeparator = ".";
            fi.NumberGroupSeparator = ",";
        }
        else
        {
            fi.NumberDecimalSeparator = ",";
            fi.NumberGroupSeparator = ".";
        }
        // The sign is fixed to the ASCII hyphen, which WithEuro looks for.
        fi.NegativeSign = "-";
        return fi;
    }

    /// <summary>
    /// Examples: -1234.5 gives "-€1,234.50" in English and "-1.234,50 €" in German.
    /// </summary>
    private static string WithEuro(string s, string lang) => lang switch
    {
        "en" when s.StartsWith('-') => "-€" + s[1..],
        "en" => "€" + s,
        _ => s + " €",
    };

    /// <summary>A monetary amount in the language layout (Euro symbol before the amount in English, after it in German).</summary>
    public static string MoneyText(decimal v, string lang) => WithEuro(Amount(v, lang), lang);

    /// <summary>Just the number with two decimal places (line total, items total).</summary>
    public static string Amount(decimal v, string lang) => Money.Round(v).ToString("#,##0.00", Symbols(lang));

    /// <summary>A general number with up to four decimals, at least <paramref name="minDecimals"/>.</summary>
    public static string Number(decimal v, string lang, int minDecimals = 0)
    {
        // minDecimals is clamped to 0..4. Number(2.5, "de", 2) -> "2,50"; Number(1.23456, "en") ->
        // "1.2346", rounded half away from zero.
        var min = Math.Clamp(minDecimals, 0, 4);
        var digits = (min > 0 || 4 - min > 0)
            ? "." + new string('0', min) + new string('#', 4 - min)
            : "";
        return Math.Round(v, 4, MidpointRounding.AwayFromZero).ToString("#,##0" + digits, Symbols(lang));
    }

    /// <summary>A unit price with the Euro symbol.</summary>
    public static string Price(decimal v, string lang) => WithEuro(Number(v, lang, 2), lang);

    /// <summary>A percentage; German: space, English: no space.</summary>
    public static string Percent(decimal v, string lang)
    {
        // Example: 19 gives "19 %" in German and "19%" in English.
        var s = Number(v, lang); return lang == "en" ? s + "%" : s + " %";
    }

    /// <summary>Formatting matching the language layout; German dd.MM.yyyy, English dd/MM/yyyy.</summary>
    public static string Date(DateOnly d, string lang) =>
        d.ToString(lang == "en" ? "dd/MM/yyyy" : "dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>ISO code -> German country name; missing names come from the region data.</summary>
    private static readonly Dictionary<string, string> CountryNames = new()
    {
        ["AT"] = "Österreich", ["CH"] = "Schweiz", ["FR"] = "Frankreich", ["NL"] = "Niederlande",
        ["BE"] = "Belgien", ["LU"] = "Luxemburg", ["DK"] = "Dänemark", ["PL"] = "Polen",
        ["CZ"] = "Tschechien", ["IT"] = "Italien", ["ES"] = "Spanien", ["GB"] = "Vereinigtes Königreich",
        ["US"] = "Vereinigte Staaten", ["AL"] = "Albanien", ["XK"] = "Kosovo", ["MK"] = "Nordmazedonien",
        ["HR"] = "Kroatien", ["SI"] = "Slowenien", ["HU"] = "Ungarn", ["SE"] = "Schweden",
        ["NO"] = "Norwegen", ["FI"] = "Finnland", ["PT"] = "Portugal", ["GR"] = "Griechenland",
        ["TR"] = "Türkei", ["RS"] = "Serbien", ["ME"] = "Montenegro", ["BA"] = "Bosnien und Herzegowina",
        ["RO"] = "Rumänien", ["BG"] = "Bulgarien", ["SK"] = "Slowakei", ["IE"] = "Irland", ["DE"] = "Deutschland",
    };

    /// <summary>
    /// ISO code -> postal address line in capital letters and language (empty for the home country / no code).
    /// </summary>
    public static string CountryLine(string code, string homeCountry, string lang)
    {
        // Both codes are trimmed and upper-cased before comparing, so "at " matches the home
        // country "AT".
        var c = code.Trim().ToUpperInvariant();
        if (c.Length == 0 || c == homeCountry.Trim().ToUpperInvariant())
            return "";

        var name = c; // fallback: the ISO code itself
        try
        {
            // RegionInfo throws ArgumentException for codes it does not know, and name then keeps
            // the code. The German table is consulted only after RegionInfo has accepted the code.
            var region = new RegionInfo(c);
            // German names are used only for lang "de" with a table entry. Every other case gets
            // the English region name.
            name = lang == "en"
                ? region.EnglishName
                : (CountryNames.TryGetValue(c, out var n) && lang == "de" ? n : region.EnglishName);
        }
        catch (ArgumentException)
        {
            /* unknown ISO code -> show as is */
        }

        // upper case in the culture of the document language
        return name.ToUpper(Culture(lang));
    }
}
