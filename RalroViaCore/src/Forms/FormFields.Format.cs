using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using static RalroVia.Core.Engine.PdfLow;

namespace RalroVia.Core.Forms;

// Typed fields: values are stored plain (numbers in invariant form, dates in the field's pattern) and
// shown formatted. The format and calculation are written as Acrobat's AF* JavaScript actions, so
// other viewers format and calculate the same way.
public static partial class FormFields
{
    /// <summary>
    /// Checks typed input against the field's format and gives the value to store, or an error key
    /// ("number", "date", "phone") with the input unchanged.
    /// </summary>
    public static (string Normalized, string? Error) Normalize(FieldSpec spec, string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return ("", null);
        var group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        switch (spec.Format)
        {
            case FieldFormat.Number or FieldFormat.Money:
                return ParseNumber(t.Replace(spec.Currency, ""), group) is { } n ? (Invariant(Math.Round(n, spec.Decimals)), null) : (text, "number");
            case FieldFormat.Percent:
                // Typed as a percentage ("15" or "15 %"), stored as the fraction 0.15.
                return ParseNumber(t.Replace("%", ""), group) is { } p ? (Invariant(Math.Round(p / 100, spec.Decimals + 2)), null) : (text, "number");
            case FieldFormat.Date:
                return ParseDate(spec, t) is { } d ? (d.ToString(NetDate(spec.DateFormat), CultureInfo.InvariantCulture), null) : (text, "date");
            case FieldFormat.Phone:
                return t.All(c => char.IsDigit(c) || " +-/()".Contains(c)) ? (t, null) : (text, "phone");
            default:
                return (text, null);
        }
    }

    /// <summary>A stored value as the field shows it.</summary>
    public static string Display(FieldSpec spec, string value)
    {
        if (value.Length == 0) return value;
        var c = CultureInfo.CurrentCulture;
        return spec.Format switch
        {
            FieldFormat.Number when ParseInvariant(value) is { } n => n.ToString("N" + spec.Decimals, c),
            FieldFormat.Money when ParseInvariant(value) is { } m => m.ToString("N" + spec.Decimals, c) + " " + spec.Currency,
            FieldFormat.Percent when ParseInvariant(value) is { } p => (p * 100).ToString("N" + spec.Decimals, c) + " %",
            _ => value,
        };
    }

    static string Invariant(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    static double? ParseInvariant(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// A number typed either way: "1.234,56" and "1,234.56" alike; a lone comma is a decimal comma,
    /// a lone dot a decimal point unless it appears more than once, or is the given group separator with
    /// three digits after it (typed input passes the culture's, so "1.234" as Display shows it in German is 1234).
    /// </summary>
    static double? ParseNumber(string s, string group = "")
    {
        s = new string(s.Where(ch => !char.IsWhiteSpace(ch) && ch != '\'').ToArray());
        if (s.Length == 0) return null;
        int comma = s.LastIndexOf(','), dot = s.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
            s = comma > dot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (comma >= 0)
            s = s.Count(ch => ch == ',') > 1 || group == "," && s.Length - comma == 4 ? s.Replace(",", "") : s.Replace(',', '.');
        else if (s.Count(ch => ch == '.') > 1 || group == "." && s.Length - dot == 4)
            s = s.Replace(".", "");
        return ParseInvariant(s);
    }

    /// <summary>The field's date pattern (Acrobat style, where mm is the month) as a .NET format.</summary>
    static string NetDate(string pattern) => pattern.Replace("mm", "MM").Replace("DD", "dd").Replace("YYYY", "yyyy");

    static DateTime? ParseDate(FieldSpec spec, string text)
    {
        var net = NetDate(spec.DateFormat);
        // The pattern itself, and the same with single-digit day and month (1.2.2026 for dd.MM.yyyy).
        string[] formats = [net, net.Replace("dd", "d").Replace("MM", "M"), net.Replace("yyyy", "yy").Replace("dd", "d").Replace("MM", "M")];
        return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d) ? d : null;
    }

    // ── the JavaScript actions ──

    static readonly Regex NumberJs = new(@"AFNumber_Format\(\s*(\d+)\s*,\s*\d+\s*,\s*\d+\s*,\s*\d+\s*,\s*""([^""]*)""");
    static readonly Regex PercentJs = new(@"AFPercent_Format\(\s*(\d+)");
    static readonly Regex DateJs = new(@"AFDate_FormatEx\(\s*""([^""]*)""");
    static readonly Regex PhoneJs = new(@"AFSpecial_Format\(\s*2\s*\)");
    static readonly Regex CalcJs = new(@"AFSimple_Calculate\(\s*""(\w+)""\s*,\s*new\s+Array\s*\(([^)]*)\)");

    static readonly string[][] Ops = [["SUM", "sum"], ["PRD", "product", "mul"], ["AVG", "average", "avg"], ["MIN", "minima", "min"], ["MAX", "maxima", "max"]];

    /// <summary>Acrobat's name of a calculation ("SUM", "PRD", …), or null for none or a custom one.</summary>
    static string? Op(string calcOp) =>
        Ops.FirstOrDefault(o => o.Any(n => n.Equals(calcOp, StringComparison.OrdinalIgnoreCase)))?[0];

    static string Js(PdfDictionary field, string trigger) =>
        Dict(Dict(field.Elements["/AA"])?.Elements[trigger]) is { } a && Resolve(a.Elements["/JS"]) is PdfString js ? js.Value : "";

    static FieldSpec ReadFormat(PdfDictionary field, FieldSpec spec)
    {
        var f = Js(field, "/F");
        if (NumberJs.Match(f) is { Success: true } n)
            spec = spec with
            {
                Format = n.Groups[2].Value.Length > 0 ? FieldFormat.Money : FieldFormat.Number,
                Decimals = int.Parse(n.Groups[1].Value),
                Currency = n.Groups[2].Value.Length > 0 ? n.Groups[2].Value.Trim() : spec.Currency,
            };
        else if (PercentJs.Match(f) is { Success: true } p) spec = spec with { Format = FieldFormat.Percent, Decimals = int.Parse(p.Groups[1].Value) };
        else if (DateJs.Match(f) is { Success: true } d) spec = spec with { Format = FieldFormat.Date, DateFormat = NetDate(d.Groups[1].Value) };
        else if (PhoneJs.IsMatch(f)) spec = spec with { Format = FieldFormat.Phone };
        if (CalcJs.Match(Js(field, "/C")) is { Success: true } c)
            spec = spec with
            {
                CalcOp = Ops.First(o => o[0] == c.Groups[1].Value)[1],
                CalcFields = Regex.Matches(c.Groups[2].Value, @"""((?:[^""\\]|\\.)*)""").Select(m => Regex.Unescape(m.Groups[1].Value)).ToList(),
            };
        return spec;
    }

    static void WriteFormat(PdfDictionary field, FieldSpec spec)
    {
        var doc = field.Owner;
        // Acrobat's separator style: 0 = 1,234.56, 2 = 1.234,56, after the current culture.
        int sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? 2 : 0;
        var (format, keystroke) = spec.Format switch
        {
            FieldFormat.Number => ($"AFNumber_Format({spec.Decimals}, {sep}, 0, 0, \"\", false);", $"AFNumber_Keystroke({spec.Decimals}, {sep}, 0, 0, \"\", false);"),
            // The currency follows the number after a space ("1.234,56 €").
            FieldFormat.Money => ($"AFNumber_Format({spec.Decimals}, {sep}, 0, 0, \"{Esc(" " + spec.Currency)}\", false);",
                                  $"AFNumber_Keystroke({spec.Decimals}, {sep}, 0, 0, \"{Esc(" " + spec.Currency)}\", false);"),
            FieldFormat.Percent => ($"AFPercent_Format({spec.Decimals}, {sep});", $"AFPercent_Keystroke({spec.Decimals}, {sep});"),
            FieldFormat.Date => ($"AFDate_FormatEx(\"{Esc(spec.DateFormat.ToLowerInvariant())}\");", $"AFDate_KeystrokeEx(\"{Esc(spec.DateFormat.ToLowerInvariant())}\");"),
            FieldFormat.Phone => ("AFSpecial_Format(2);", "AFSpecial_Keystroke(2);"),
            _ => ("", ""),
        };
        var op = Op(spec.CalcOp);
        var calc = op == null || spec.CalcFields.Count == 0 ? ""
            : $"AFSimple_Calculate(\"{op}\", new Array ({string.Join(", ", spec.CalcFields.Select(n => "\"" + Esc(n) + "\""))}));";
        var aa = Dict(field.Elements["/AA"]) ?? new PdfDictionary(doc);
        foreach (var (key, js) in new[] { ("/F", format), ("/K", keystroke), ("/C", calc) })
        {
            if (js.Length == 0) { aa.Elements.Remove(key); continue; }
            var action = new PdfDictionary(doc);
            action.Elements["/S"] = new PdfName("/JavaScript");
            action.Elements["/JS"] = Text(js);
            aa.Elements[key] = action;
        }
        if (aa.Elements.Count > 0) field.Elements["/AA"] = aa; else field.Elements.Remove("/AA");
    }

    static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
