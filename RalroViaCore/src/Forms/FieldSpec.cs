using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Forms;

/// <summary>A new form field to add: kind, page + rectangle (top-left origin) and properties.</summary>
public sealed record FieldSpec
{
    public FieldKind Kind { get; init; }
    /// <summary>
    /// Empty by default; widgets sharing one name form one field group, so the name acts as the
    /// grouping key.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Page the widget is placed on; Rect is measured on that page from its top-left corner.
    /// </summary>
    public int Page { get; init; }
    public RectD Rect { get; init; }
    public string Tooltip { get; init; } = "";
    /// <summary>
    /// Current value; for checkboxes and radio groups it is compared with ExportValue to decide the
    /// checked state.
    /// </summary>
    public string Value { get; init; } = "";
    /// <summary>Default value (DV), reset by `ResetForm` instead of being cleared.</summary>
    public string DefaultValue { get; init; } = "";
    /// <summary>
    /// Choice entries for list and combo fields; empty by default rather than null, so callers can
    /// enumerate without a check.
    /// </summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    /// <summary>Export value of the widget ("Ja" by default): required by radio groups and checkboxes.</summary>
    public string ExportValue { get; init; } = "Ja";
    /// <summary>
    /// Allows line breaks in a text field instead of a single line.
    /// </summary>
    public bool Multiline { get; init; }
    public bool Required { get; init; }
    public bool ReadOnly { get; init; }
    public bool Password { get; init; }
    /// <summary>
    /// Lets a combo box accept typed text besides its listed options.
    /// </summary>
    public bool Editable { get; init; }
    public bool MultiSelect { get; init; }
    /// <summary>0 = no maximum length; otherwise caps the entered characters.</summary>
    public int MaxLength { get; init; }
    /// <summary>With MaxLength: divide the field into equally spaced character cells (MaxLen flag).</summary>
    public bool Comb { get; init; }
    /// <summary>Font size in points; 0 = auto-fit (default appearance `/Helv 0 Tf`).</summary>
    public double FontSize { get; init; }
    /// <summary>0 = left, 1 = center, 2 = right.</summary>
    public int Align { get; init; }
    /// <summary>Text color (default: black).</summary>
    public Rgb TextColor { get; init; } = Rgb.Black;
    /// <summary>Border color; null = no border (a field is always drawn with a thin one, otherwise it is invisible on print).</summary>
    public Rgb? BorderColor { get; init; } = new Rgb(0.45, 0.50, 0.58);
    /// <summary>Fill color; null = transparent (default for text fields).</summary>
    public Rgb? FillColor { get; init; }
    /// <summary>Border/underline width in points.</summary>
    public double BorderWidth { get; init; } = 1;
    /// <summary>Typed cell format (Number/Percent/Money/Date), with `AFNumber`/`AFPercent`/`AFSpecial`/`AFDate` formatting.</summary>
    public FieldFormat Format { get; init; } = FieldFormat.None;
    /// <summary>Decimal places of the number/percent/money format.</summary>
    public int Decimals { get; init; } = 2;
    /// <summary>Pattern of the date format (dd.MM.yyyy). Not a .NET format.</summary>
    public string DateFormat { get; init; } = "dd.MM.yyyy";
    /// <summary>Currency symbol of the money format.</summary>
    public string Currency { get; init; } = "€";
    /// <summary>Calculation operation like in the viewer: sum/product/average/minima/maxima/custom (internally translated to sum/mul/avg/min/max).</summary>
    public string CalcOp { get; init; } = "";
    /// <summary>Names of the fields to aggregate.</summary>
    public IReadOnlyList<string> CalcFields { get; init; } = Array.Empty<string>();
    /// <summary>Caption/span text of the calculated field (Text).</summary>
    public string Caption { get; init; } = "";
    /// <summary>Predefined button action (AbcAction): print/save/filemgr/email/pagenav/sign.</summary>
    public string Action { get; init; } = "";
    /// <summary>Builtin barcode (AbcBarcodeBox): names of the fields whose selected value is rendered.</summary>
    public IReadOnlyList<string> BarcodeFields { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Keeps the widget in the document but out of view.
    /// </summary>
    public bool Hidden { get; init; }
    /// <summary>Clockwise rotation of the widget in degrees (0/90/180/270, MK /R).</summary>
    public int Rotation { get; init; }
}
