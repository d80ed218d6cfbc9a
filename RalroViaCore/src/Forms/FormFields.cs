/*
 * Reads and edits a PDF's interactive form through PdfSharp dictionaries. Reading walks /AcroForm
 * /Fields into terminal nodes, each with a dotted full name and its widget annotations. Entry and
 * Spec then turn each node into a FieldEntry whose FieldSpec comes from inherited attributes, flag
 * bits, the /DA string and the first widget's /MK. Each public writer finds nodes by name inside
 * Edit, writes the field dictionary (WriteField) and its widgets (WriteWidget), then sets the
 * value and calls Appear. Most writers end with RefreshBarcodes so barcode fields follow their
 * sources. Node lists are snapshots, so they are collected again after any change to /Kids or
 * /Annots.
 */
using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;
using static RalroVia.Core.Engine.PdfLow;

namespace RalroVia.Core.Forms;

/// <summary>
/// The form engine over PDF bytes: reads the AcroForm fields, adds, changes, moves and deletes
/// them, fills them and writes their appearances. Every write returns new bytes.
/// </summary>
public static partial class FormFields
{
    // Field flags (PDF numbers them from 1; bit n is 1 << (n - 1)).
    const int FfReadOnly = 1 << 0, FfRequired = 1 << 1, FfMultiline = 1 << 12, FfPassword = 1 << 13,
        FfNoToggleToOff = 1 << 14, FfRadio = 1 << 15, FfPushButton = 1 << 16, FfCombo = 1 << 17,
        FfEdit = 1 << 18, FfMultiSelect = 1 << 21, FfComb = 1 << 24;

    // The kinds PDF does not tell apart are marked on the field with these private keys.
    const string KindKey = "/RalroViaKind", BarcodeKey = "/RalroViaBarcodeFields";

    /// <summary>One terminal field: its dictionary, full name and widget annotations.</summary>
    sealed record Node(PdfDictionary Field, string Name, List<PdfDictionary> Widgets);

    /// <summary>Every field group of the document, in /Fields order.</summary>
    public static List<FieldEntry> List(byte[] pdf)
    {
        // The page map is built once so each Entry finds a widget's page with one lookup instead
        // of scanning every page.
        using var doc = Open(pdf);
        var pages = PageIndex(doc);
        return Nodes(doc).Select(n => Entry(n, pages)).ToList();
    }

    /// <summary>The base of a new field's name; the caller appends a number.</summary>
    public static string DefaultName(FieldKind kind) => kind switch
    {
        FieldKind.Checkbox => "Checkbox",
        FieldKind.RadioButton => "Radio",
        FieldKind.ComboBox => "Dropdown",
        FieldKind.ListBox => "List",
        FieldKind.PushButton => "Button",
        FieldKind.DateField => "Date",
        _ => kind.ToString(),
    };

    // ── reading ──

    static List<Node> Nodes(PdfDocument doc)
    {
        var list = new List<Node>();
        // With no /AcroForm or no /Fields the chain yields null and the result is an empty list.
        var fields = Array(Dict(doc.Internals.Catalog.Elements["/AcroForm"])?.Elements["/Fields"]);
        if (fields != null)
            foreach (var item in fields.Elements)
                if (Dict(item) is { } d) Walk(d, "", list);
        return list;
    }

    static void Walk(PdfDictionary d, string prefix, List<Node> list)
    {
        var t = Str(d, "/T");
        // A field "city" under "address" becomes "address.city"; a node without /T takes its
        // parent's name unchanged.
        var name = t.Length == 0 ? prefix : prefix.Length == 0 ? t : prefix + "." + t;
        // Kids that do not resolve to dictionaries are dropped; a dictionary without /Kids gives
        // an empty list.
        var kids = Array(d.Elements["/Kids"])?.Elements.Select(Dict).OfType<PdfDictionary>().ToList() ?? [];
        // Kids with a name are fields of their own; kids without one are this field's widgets.
        foreach (var k in kids.Where(k => k.Elements.ContainsKey("/T"))) Walk(k, name, list);
        var widgets = kids.Where(k => !k.Elements.ContainsKey("/T")).ToList();
        // A field with no unnamed kids but its own /Rect is a merged field and widget, so the
        // dictionary serves as its own widget.
        if (widgets.Count == 0 && d.Elements.ContainsKey("/Rect")) widgets.Add(d);
        // A pure parent, whose kids are all named fields, is not listed itself; a field with no
        // kids at all is listed even with no widget. Named descendants are added before their
        // parent.
        if (widgets.Count > 0 || kids.Count == 0) list.Add(new Node(d, name, widgets));
    }

    /// <summary>Widget annotation → page index, from every page's /Annots.</summary>
    static Dictionary<PdfDictionary, int> PageIndex(PdfDocument doc)
    {
        // Keys compare by reference, so two widgets with equal contents stay apart and the lookup
        // matches the very objects Nodes returns; TryAdd keeps the first page when a widget is
        // listed twice.
        var map = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (int p = 0; p < doc.PageCount; p++)
            foreach (var a in Annots(doc.Pages[p], create: false).Elements)
                if (Dict(a) is { } d) map.TryAdd(d, p);
        return map;
    }

    /// <summary>A field attribute, inherited through /Parent.</summary>
    static PdfItem? Inherited(PdfDictionary d, string key)
    {
        // Returns the resolved value from the nearest dictionary on the /Parent chain that holds
        // the key, or null when none does.
        for (var x = d; x != null; x = Dict(x.Elements["/Parent"]))
            if (x.Elements.ContainsKey(key)) return Resolve(x.Elements[key]);
        return null;
    }

    /// <summary>
    /// A missing or non-integer /Ff counts as no flags.
    /// </summary>
    static int Flags(PdfDictionary field) => Inherited(field, "/Ff") is PdfInteger i ? i.Value : 0;

    static FieldKind KindOf(PdfDictionary field)
    {
        var ff = Flags(field);
        var own = Str(field, KindKey);
        // The order of cases matters: a /Btn with both push-button and radio bits is a push
        // button. The private kind key is honoured only for Image under the push-button bit and
        // for DateField, Barcode and QrCode under the text and unknown /FT case; anything else
        // falls back to Text.
        return (Inherited(field, "/FT") as PdfName)?.Value switch
        {
            "/Btn" when (ff & FfPushButton) != 0 => own == "Image" ? FieldKind.Image : FieldKind.PushButton,
            "/Btn" when (ff & FfRadio) != 0 => FieldKind.RadioButton,
            "/Btn" => FieldKind.Checkbox,
            "/Ch" => (ff & FfCombo) != 0 ? FieldKind.ComboBox : FieldKind.ListBox,
            "/Sig" => FieldKind.Signature,
            _ => Enum.TryParse<FieldKind>(own, out var k) && k is FieldKind.DateField or FieldKind.Barcode or FieldKind.QrCode
                ? k : FieldKind.Text,
        };
    }

    /// <summary>The value as text: a name value without its slash, Off as empty, the first of several.</summary>
    static string Value(PdfItem? v) => v switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value == "/Off" ? "" : n.Value[1..],
        PdfArray a when a.Elements.Count > 0 => Value(Resolve(a.Elements[0])),
        _ => "",
    };

    /// <summary>The on-state of a check box or radio widget: its normal appearance that is not Off.</summary>
    static string OnState(PdfDictionary widget) =>
        Dict(Dict(widget.Elements["/AP"])?.Elements["/N"])?.Elements.Keys.FirstOrDefault(k => k != "/Off")?[1..] ?? "";

    /// <summary>The choices of a list or combo box; of an (export, display) pair the export value.</summary>
    static List<string> Options(PdfDictionary field) =>
        Array(Inherited(field, "/Opt"))?.Elements.Select(o => Resolve(o) is PdfArray pair ? Value(Resolve(pair.Elements[0])) : Value(Resolve(o))).ToList() ?? [];

    /// <summary>The names of the fields a barcode field shows.</summary>
    static List<string> BarcodeFields(PdfDictionary field) =>
        Array(field.Elements[BarcodeKey])?.Elements.Select(x => Value(Resolve(x))).ToList() ?? [];

    /// <summary>
    /// A name value /Yes reads "Yes", /Off reads "", and an array (several selections) reads its
    /// first element.
    /// </summary>
    static RectD RectOf(PdfDictionary widget)
    {
        // A /Rect that does not hold four numbers gives the default rectangle.
        var r = ReadFloats(widget.Elements["/Rect"]);
        return r.Length == 4 ? RectD.FromPoints(r[0], r[1], r[2], r[3]) : default;
    }

    static FieldEntry Entry(Node n, Dictionary<PdfDictionary, int> pages)
    {
        var kind = KindOf(n.Field);
        var value = Value(Inherited(n.Field, "/V"));
        // A widget missing from every page's /Annots gets page -1; only check boxes and radios
        // carry an on-state.
        var widgets = n.Widgets.Select(w => new FieldWidget(pages.TryGetValue(w, out var p) ? p : -1, RectOf(w),
            kind is FieldKind.Checkbox or FieldKind.RadioButton ? OnState(w) : "")).ToList();
        return new FieldEntry(n.Name, kind, value, widgets, Spec(n, kind, value, widgets));
    }

    static FieldSpec Spec(Node n, FieldKind kind, string value, List<FieldWidget> widgets)
    {
        var f = n.Field;
        var ff = Flags(f);
        // The first widget supplies the appearance properties; a field without widgets reads them
        // from its own dictionary.
        var w = n.Widgets.FirstOrDefault() ?? f;
        var mk = Dict(w.Elements["/MK"]);
        // The /DA string is inherited; without one the size reads 0 and the colour black.
        var (fontSize, color) = ParseDa(Inherited(f, "/DA") is PdfString da ? da.Value : "");
        // ExportValue falls back to "Ja" when no widget has an on-state, BorderWidth to 1 without
        // /BS /W, and the widget's /A is preferred over the field's. Hidden is bit 2 of the first
        // widget's /F.
        var spec = new FieldSpec
        {
            Kind = kind, Name = n.Name,
            Page = widgets.Count > 0 ? widgets[0].Page : -1,
            Rect = widgets.Count > 0 ? widgets[0].Rect : default,
            Tooltip = Str(f, "/TU"),
            Value = value,
            DefaultValue = Value(Inherited(f, "/DV")),
            Options = Options(f),
            ExportValue = widgets.Select(x => x.OnState).FirstOrDefault(s => s.Length > 0) ?? "Ja",
            Multiline = (ff & FfMultiline) != 0,
            Required = (ff & FfRequired) != 0,
            ReadOnly = (ff & FfReadOnly) != 0,
            Password = (ff & FfPassword) != 0,
            Editable = (ff & FfEdit) != 0,
            MultiSelect = (ff & FfMultiSelect) != 0,
            Comb = (ff & FfComb) != 0,
            MaxLength = Inherited(f, "/MaxLen") is PdfInteger ml ? ml.Value : 0,
            FontSize = fontSize,
            Align = Inherited(f, "/Q") is PdfInteger q ? q.Value : 0,
            TextColor = color,
            BorderColor = AnnotWriter.Color(mk?.Elements["/BC"]),
            FillColor = AnnotWriter.Color(mk?.Elements["/BG"]),
            BorderWidth = AnnotWriter.Number(Dict(w.Elements["/BS"])?.Elements["/W"]) ?? 1,
            Caption = kind is FieldKind.PushButton && mk?.Elements["/CA"] is PdfString ca ? ca.Value : "",
            Action = ActionOf(Dict(w.Elements["/A"]) ?? Dict(f.Elements["/A"])),
            BarcodeFields = BarcodeFields(f),
            Hidden = w.Elements["/F"] is PdfInteger fl && (fl.Value & 2) != 0,
            Rotation = mk?.Elements["/R"] is PdfInteger r ? r.Value : 0,
        };
        spec = ReadFormat(f, spec);
        // A date field stored without a format reads as Date, the same rule Add applies when
        // writing.
        return kind == FieldKind.DateField && spec.Format == FieldFormat.None ? spec with { Format = FieldFormat.Date } : spec;
    }

    /// <summary>Font size and colour of a default appearance string such as "/Helv 12 Tf 0 0 1 rg".</summary>
    static (double Size, Rgb Color) ParseDa(string da)
    {
        // For "/Helv 12 Tf 0 0 1 rg" the tokens put "Tf" at index 2, so size is 12, and "rg" at 6,
        // so the colour is (0, 0, 1); "0.5 g" gives grey (0.5, 0.5, 0.5).
        var t = da.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double size = 0; var color = Rgb.Black;
        // A token that does not parse as an invariant number reads 0.
        double N(int i) => double.TryParse(t[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        // Later operators overwrite earlier ones; the index guards keep an operator at the start
        // of the string from reading before index 0.
        for (int i = 0; i < t.Length; i++)
            switch (t[i])
            {
                case "Tf" when i >= 1: size = N(i - 1); break;
                case "g" when i >= 1: color = new Rgb(N(i - 1), N(i - 1), N(i - 1)); break;
                case "rg" when i >= 3: color = new Rgb(N(i - 3), N(i - 2), N(i - 1)); break;
            }
        return (size, color);
    }

    /// <summary>
    /// Actions are encoded as "reset", "print" or "url:" plus the target, the same strings
    /// WriteWidget turns back into action dictionaries; any other action reads as "".
    /// </summary>
    static string ActionOf(PdfDictionary? a) => a == null ? "" : Str(a, "/S") switch
    {
        "ResetForm" => "reset",
        "Named" when Str(a, "/N") == "Print" => "print",
        "URI" => "url:" + Str(a, "/URI"),
        _ => "",
    };

    // ── writing ──

    static PdfDictionary AcroForm(PdfDocument doc)
    {
        var catalog = doc.Internals.Catalog;
        // An existing /AcroForm is returned unchanged; only a missing one is created.
        if (Dict(catalog.Elements["/AcroForm"]) is { } existing) return existing;
        var acro = new PdfDictionary(doc);
        acro.Elements["/Fields"] = new PdfArray(doc);
        // A new form gets an empty /Fields and a default appearance of Helvetica at size 0, which
        // PDF treats as auto-size, in black.
        acro.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        catalog.Elements["/AcroForm"] = Ref(acro);
        return acro;
    }

    /// <summary>The shared Helvetica of the form, in /AcroForm /DR /Font /Helv.</summary>
    static PdfItem Helvetica(PdfDocument doc)
    {
        var acro = AcroForm(doc);
        var dr = Dict(acro.Elements["/DR"]);
        // /DR and /DR /Font are created only when missing, and an existing /Helv entry is reused,
        // so repeated calls add one font at most.
        if (dr == null) acro.Elements["/DR"] = dr = new PdfDictionary(doc);
        var fonts = Dict(dr.Elements["/Font"]);
        if (fonts == null) dr.Elements["/Font"] = fonts = new PdfDictionary(doc);
        if (fonts.Elements["/Helv"] is { } helv) return helv;
        var font = (PdfDictionary)Annotations.Appearance.StandardFont(doc, "Helvetica");
        fonts.Elements["/Helv"] = Ref(font);
        // Returns what the /Helv entry holds after the reference is stored, the same kind of item
        // an existing entry would return.
        return fonts.Elements["/Helv"]!;
    }

    /// <summary>Adds fields; a spec whose name exists already adds a widget to that field (a radio group's next button).</summary>
    public static byte[] Add(byte[] pdf, IEnumerable<FieldSpec> specs) => Edit(pdf, doc =>
    {
        var acro = AcroForm(doc);
        foreach (var spec0 in specs)
        {
            // A date field without a format is given Date before anything is written.
            var spec = spec0.Kind == FieldKind.DateField && spec0.Format == FieldFormat.None ? spec0 with { Format = FieldFormat.Date } : spec0;
            // Nodes are re-read for each spec, so a spec earlier in the same call can receive a
            // later spec of the same name as a further widget, as the buttons of a radio group.
            var node = Nodes(doc).FirstOrDefault(n => n.Name == spec.Name);
            PdfDictionary field;
            if (node == null)
            {
                field = new PdfDictionary(doc);
                // A new field always gets its own /Kids, so its widget is a separate dictionary
                // and later widgets can join.
                field.Elements["/Kids"] = new PdfArray(doc);
                WriteField(field, spec);
                // /T takes the whole spec name, dots included, because the field is appended at
                // the top level.
                field.Elements["/T"] = Text(spec.Name);
                if (spec.DefaultValue.Length > 0) field.Elements["/DV"] = ValueItem(spec.Kind, spec.DefaultValue);
                Array(acro.Elements["/Fields"])!.Elements.Add(Ref(field));
                if (spec.CalcOp.Length > 0) CalculationOrder(acro, field, true);
            }
            else field = Kids(node);
            var widget = new PdfDictionary(doc);
            widget.Elements["/Type"] = new PdfName("/Annot");
            widget.Elements["/Subtype"] = new PdfName("/Widget");
            // spec.Page must be a valid page index, both for /P and for the page's /Annots.
            widget.Elements["/Rect"] = Floats(doc, spec.Rect.X, spec.Rect.Y, spec.Rect.Right, spec.Rect.MaxY);
            widget.Elements["/P"] = Ref(doc.Pages[spec.Page]);
            widget.Elements["/Parent"] = Ref(field);
            WriteWidget(widget, spec);
            Array(field.Elements["/Kids"])!.Elements.Add(Ref(widget));
            // The widget is listed both in the field's /Kids, where Nodes finds it, and in the
            // page's /Annots, where PageIndex and viewers find it.
            Annots(doc.Pages[spec.Page]).Elements.Add(Ref(widget));
            // The node is rebuilt so that it includes the widget just added.
            var added = Nodes(doc).First(n => n.Field == field);
            var value = Value(Inherited(field, "/V"));
            // An existing field keeps its current value; only a new field takes spec.Value, so
            // adding a radio button does not change the group's choice.
            if (node == null && spec.Value.Length > 0) value = spec.Value;
            SetValue(doc, added, value);
            Appear(doc, added);
        }
        // Barcodes are refreshed once, after every spec has been added.
        RefreshBarcodes(doc);
    });

    /// <summary>Changes a field's properties (and name); its widgets keep their places.</summary>
    public static byte[] Update(byte[] pdf, string name, FieldSpec spec) => Edit(pdf, doc =>
    {
        var node = Nodes(doc).FirstOrDefault(n => n.Name == name);
        // An unknown name leaves the document unchanged.
        if (node == null) return;
        var field = node.Field;
        WriteField(field, spec);
        // The name's last part is the field's own; the rest belongs to its parents.
        var own = Dict(field.Elements["/Parent"]) == null ? spec.Name : spec.Name[(spec.Name.LastIndexOf('.') + 1)..];
        field.Elements["/T"] = Text(own);
        // An empty default value removes /DV rather than storing an empty one.
        if (spec.DefaultValue.Length > 0) field.Elements["/DV"] = ValueItem(spec.Kind, spec.DefaultValue);
        else field.Elements.Remove("/DV");
        CalculationOrder(AcroForm(doc), field, spec.CalcOp.Length > 0);
        // A radio group's buttons keep their own on-states; the spec holds only the first one's.
        foreach (var w in node.Widgets) WriteWidget(w, spec.Kind == FieldKind.RadioButton ? spec with { ExportValue = OnState(w) } : spec);
        var updated = Nodes(doc).First(n => n.Field == field);
        // The spec's value is always applied, so an empty Value clears the field.
        SetValue(doc, updated, spec.Value);
        Appear(doc, updated);
        RefreshBarcodes(doc);
    });

    /// <summary>Removes fields with their widgets.</summary>
    public static byte[] Delete(byte[] pdf, IEnumerable<string> names) => Edit(pdf, doc =>
    {
        // Names that match no field are ignored.
        var set = names.ToHashSet();
        var acro = AcroForm(doc);
        // The node list is taken once before the loop; removals only edit arrays, so the snapshot
        // stays valid.
        foreach (var node in Nodes(doc).Where(n => set.Contains(n.Name)))
        {
            for (int p = 0; p < doc.PageCount; p++)
                Remove(Annots(doc.Pages[p], create: false), new HashSet<PdfItem>(node.Widgets, ReferenceEqualityComparer.Instance));
            // The field is removed from its parent's /Kids, or from /Fields when it is a top-level
            // field.
            var owner = Array(Dict(node.Field.Elements["/Parent"])?.Elements["/Kids"]) ?? Array(acro.Elements["/Fields"])!;
            Remove(owner, [node.Field]);
            // The field also leaves the calculation order, if it was in it.
            CalculationOrder(acro, node.Field, false);
        }
    });

    static void Remove(PdfArray array, ICollection<PdfItem> items)
    {
        // Walking backwards keeps RemoveAt from shifting entries that are still to be visited.
        for (int i = array.Elements.Count - 1; i >= 0; i--)
            if (Dict(array.Elements[i]) is { } d && items.Contains(d)) array.Elements.RemoveAt(i);
    }

    /// <summary>Moves (or resizes) one widget of a field to a new rectangle on its page.</summary>
    public static byte[] Move(byte[] pdf, string name, int widget, RectD to) => Edit(pdf, doc =>
    {
        var node = Nodes(doc).FirstOrDefault(n => n.Name == name);
        // An unknown name or an out-of-range widget index leaves the document unchanged.
        if (node == null || widget < 0 || widget >= node.Widgets.Count) return;
        // Only /Rect changes; the widget stays on its page.
        node.Widgets[widget].Elements["/Rect"] = Floats(doc, to.X, to.Y, to.Right, to.MaxY);
        // Appear runs for the whole node, so every widget of the field gets new appearances.
        Appear(doc, node);
    });

    /// <summary>Fills fields by name; with regenerate the appearances are written, else viewers are asked to.</summary>
    public static byte[] SetValues(byte[] pdf, IReadOnlyDictionary<string, string> values, bool regenerateAppearances) => Edit(pdf, doc =>
    {
        foreach (var node in Nodes(doc))
        {
            // Fields absent from the dictionary keep their values, and names that match no field
            // are ignored.
            if (!values.TryGetValue(node.Name, out var v)) continue;
            SetValue(doc, node, v);
            if (regenerateAppearances) Appear(doc, node);
        }
        // With regeneration, barcodes are refreshed as well; without it, /NeedAppearances is set
        // and barcode values are not recalculated.
        if (regenerateAppearances) RefreshBarcodes(doc);
        else AcroForm(doc).Elements["/NeedAppearances"] = new PdfBoolean(true);
    });

    /// <summary>Sets the picture of an image field.</summary>
    public static byte[] SetImage(byte[] pdf, string name, byte[] image) => Edit(pdf, doc =>
    {
        var node = Nodes(doc).FirstOrDefault(n => n.Name == name);
        if (node == null) return;
        // One image XObject is shared by every widget of the field through /MK /I.
        var xobject = Picture(doc, image);
        foreach (var w in node.Widgets)
        {
            var mk = Dict(w.Elements["/MK"]);
            if (mk == null) w.Elements["/MK"] = mk = new PdfDictionary(doc);
            mk.Elements["/I"] = Ref(xobject);
        }
        Appear(doc, node);
    });

    /// <summary>Sets fields back to their default values (all fields when names is null).</summary>
    public static byte[] Reset(byte[] pdf, IEnumerable<string>? names) => Edit(pdf, doc =>
    {
        // A null name list resets every field.
        var set = names?.ToHashSet();
        foreach (var node in Nodes(doc))
        {
            if (set != null && !set.Contains(node.Name)) continue;
            // A field without /DV gets the empty value, which clears text and switches check boxes
            // and radios Off.
            SetValue(doc, node, Value(Inherited(node.Field, "/DV")));
            Appear(doc, node);
        }
        RefreshBarcodes(doc);
    });

    /// <summary>Fills every calculated field from the fields it adds up (sum, product, average, minimum, maximum).</summary>
    public static byte[] Calculate(byte[] pdf) => Edit(pdf, doc =>
    {
        var nodes = Nodes(doc);
        var pages = PageIndex(doc);
        // Entry is built for every node only to read its spec; the nodes for which Op gives null
        // are not calculated.
        var calculated = nodes.Select(n => (Node: n, Spec: Entry(n, pages).Spec)).Where(x => Op(x.Spec.CalcOp) != null).ToList();
        // Passes repeat so that a total of other totals comes out right whatever the order.
        for (int pass = 0; pass <= calculated.Count; pass++)
        {
            bool changed = false;
            foreach (var (node, spec) in calculated)
            {
                // Source names that match no field are skipped, and a value that does not parse as
                // a number counts as 0. SetValue writes /V into the same dictionaries, so later
                // passes see updated results.
                var numbers = spec.CalcFields.Select(name => nodes.FirstOrDefault(n => n.Name == name))
                    .OfType<Node>().Select(n => ParseNumber(Value(Inherited(n.Field, "/V"))) ?? 0).ToList();
                // With no sources the result is 0; an unrecognised operator adds up, like SUM.
                double result = numbers.Count == 0 ? 0 : Op(spec.CalcOp) switch
                {
                    "PRD" => numbers.Aggregate(1.0, (a, b) => a * b),
                    "AVG" => numbers.Average(),
                    "MIN" => numbers.Min(),
                    "MAX" => numbers.Max(),
                    _ => numbers.Sum(),
                };
                // Percent keeps two more decimals: with Decimals 1, 0.12345 rounds to 0.123, which
                // is 12.3%.
                var text = Invariant(Math.Round(result, spec.Format == FieldFormat.Percent ? spec.Decimals + 2 : spec.Decimals));
                // An unchanged value is skipped, which lets a stable pass end the loop.
                if (text == Value(Inherited(node.Field, "/V"))) continue;
                SetValue(doc, node, text);
                changed = true;
            }
            if (!changed) break;
        }
        // Appearances are written once, after the values have settled.
        foreach (var (node, _) in calculated) Appear(doc, node);
        RefreshBarcodes(doc);
    });

    /// <summary>Orders the fields for the Tab key by rows (top to bottom, then left to right) or by columns.</summary>
    public static byte[] AutoTabOrder(byte[] pdf, bool byColumns) => Edit(pdf, doc =>
    {
        var pages = PageIndex(doc);
        var order = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var annots = Annots(page, create: false);
            // Only annotations whose /Subtype is Widget are sorted; other annotations are left
            // alone.
            var widgets = annots.Elements.Select(Dict).OfType<PdfDictionary>().Where(a => Str(a, "/Subtype") == "Widget").ToList();
            if (widgets.Count == 0) continue;
            var sorted = Reading(widgets, byColumns);
            // Other annotations keep their places; the widgets fill the rest in the new order.
            int next = 0;
            // With /Annots [W1, Link, W2] and sorted [W2, W1], the result is [W2, Link, W1].
            for (int i = 0; i < annots.Elements.Count; i++)
                if (Dict(annots.Elements[i]) is { } a && Str(a, "/Subtype") == "Widget")
                    annots.Elements[i] = Ref(sorted[next++]);
            // The key puts the page first: page 1, position 3 gives 100003, which sorts after
            // every key of page 0 as long as a page has fewer than 100000 widgets.
            for (int i = 0; i < sorted.Count; i++) order.TryAdd(sorted[i], p * 100000 + i);
            // /Tabs /R or /C asks viewers to tab by rows or by columns.
            page.Elements["/Tabs"] = new PdfName(byColumns ? "/C" : "/R");
        }
        // The top-level fields follow their first widget, so the field list reads in the same order.
        var fields = Array(AcroForm(doc).Elements["/Fields"])!;
        // A top-level field's key is the smallest key of any widget of a terminal field at or
        // under it; a field without placed widgets gets int.MaxValue and sorts last.
        int Key(PdfItem item)
        {
            var field = Dict(item)!;
            var keys = Nodes(doc).Where(n => IsUnder(n.Field, field)).SelectMany(n => n.Widgets)
                .Select(w => order.TryGetValue(w, out var k) ? k : int.MaxValue);
            return keys.DefaultIfEmpty(int.MaxValue).Min();
        }
        var items = fields.Elements.ToList();
        // Ties keep their original order through the secondary sort on the old index.
        var byKey = items.Select((it, i) => (it, i, k: Key(it))).OrderBy(x => x.k).ThenBy(x => x.i).Select(x => x.it).ToList();
        for (int i = 0; i < byKey.Count; i++) fields.Elements[i] = byKey[i];
    });

    /// <summary>
    /// A field counts as under itself, so a top-level field that is itself terminal matches its own
    /// widgets.
    /// </summary>
    static bool IsUnder(PdfDictionary field, PdfDictionary top)
    {
        for (var x = field; x != null; x = Dict(x.Elements["/Parent"]))
            if (x == top) return true;
        return false;
    }

    /// <summary>Widgets in reading order: rows whose tops lie within half a field height, each left to right (or the same by columns).</summary>
    static List<PdfDictionary> Reading(List<PdfDictionary> widgets, bool byColumns)
    {
        var items = widgets.Select(w => (W: w, R: RectOf(w))).ToList();
        // Primary axis: the top edge (descending) for rows, the left edge for columns.
        double Primary((PdfDictionary W, RectD R) x) => byColumns ? x.R.X : -x.R.MaxY;
        double Secondary((PdfDictionary W, RectD R) x) => byColumns ? -x.R.MaxY : x.R.X;
        double Size((PdfDictionary W, RectD R) x) => byColumns ? x.R.W : x.R.H;
        var result = new List<PdfDictionary>();
        // Widgets are sorted along the primary axis; each loop takes the first remaining one and
        // collects its row or column.
        var rest = items.OrderBy(Primary).ToList();
        while (rest.Count > 0)
        {
            var first = rest[0];
            // With a first widget whose top is 700 and height 20, the tolerance is 10, so a top of
            // 692 joins its row and a top of 680 starts the next; very small widgets still get a
            // tolerance of 2.
            var line = rest.Where(x => Primary(x) - Primary(first) <= Math.Max(2, Size(first) / 2)).ToList();
            result.AddRange(line.OrderBy(Secondary).Select(x => x.W));
            // The collected row is removed from the rest, so the loop ends once every widget has
            // been placed.
            rest.RemoveAll(line.Contains);
        }
        return result;
    }

    // ── field and widget properties ──

    static void WriteField(PdfDictionary field, FieldSpec spec)
    {
        // Writes the field-level keys from the spec; keys the spec leaves empty are removed, so
        // the dictionary ends up matching the spec.
        var doc = field.Owner;
        var e = field.Elements;
        // Date, barcode, QR and plain text fields all become /Tx; only the private kind key tells
        // them apart.
        e["/FT"] = new PdfName(spec.Kind switch
        {
            FieldKind.Checkbox or FieldKind.RadioButton or FieldKind.PushButton or FieldKind.Image => "/Btn",
            FieldKind.ComboBox or FieldKind.ListBox => "/Ch",
            FieldKind.Signature => "/Sig",
            _ => "/Tx",
        });
        // Barcode and QR fields are always read-only, whatever the spec says.
        int ff = (spec.ReadOnly || spec.Kind is FieldKind.Barcode or FieldKind.QrCode ? FfReadOnly : 0) | (spec.Required ? FfRequired : 0);
        ff |= spec.Kind switch
        {
            FieldKind.Text => (spec.Multiline ? FfMultiline : 0) | (spec.Password ? FfPassword : 0) | (spec.Comb && spec.MaxLength > 0 ? FfComb : 0),
            FieldKind.RadioButton => FfRadio | FfNoToggleToOff,
            FieldKind.PushButton or FieldKind.Image => FfPushButton,
            FieldKind.ComboBox => FfCombo | (spec.Editable ? FfEdit : 0),
            FieldKind.ListBox => spec.MultiSelect ? FfMultiSelect : 0,
            _ => 0,
        };
        e["/Ff"] = new PdfInteger(ff);
        // The private kind key is removed for other kinds, so changing a field's kind also clears
        // it.
        if (spec.Kind is FieldKind.DateField or FieldKind.Image or FieldKind.Barcode or FieldKind.QrCode) e[KindKey] = new PdfName("/" + spec.Kind);
        else e.Remove(KindKey);
        Put(e, "/TU", spec.Tooltip.Length > 0 ? Text(spec.Tooltip) : null);
        Put(e, "/MaxLen", spec.MaxLength > 0 ? new PdfInteger(spec.MaxLength) : null);
        Put(e, "/Q", spec.Align != 0 ? new PdfInteger(spec.Align) : null);
        var c = spec.TextColor;
        // The /DA always names /Helv; size 12 in blue gives "/Helv 12 Tf 0 0 1 rg", which ParseDa
        // reads back.
        e["/DA"] = new PdfString($"/Helv {ContentBuilder.N(spec.FontSize)} Tf {ContentBuilder.N(c.R)} {ContentBuilder.N(c.G)} {ContentBuilder.N(c.B)} rg");
        if (spec.Kind is FieldKind.ComboBox or FieldKind.ListBox)
        {
            // Options are written as plain strings, without export/display pairs, so Options reads
            // each one back as written.
            var opt = new PdfArray(doc);
            foreach (var o in spec.Options) opt.Elements.Add(Text(o));
            e["/Opt"] = opt;
        }
        else e.Remove("/Opt");
        if (spec.Kind is FieldKind.Barcode or FieldKind.QrCode)
        {
            var names = new PdfArray(doc);
            foreach (var n in spec.BarcodeFields) names.Elements.Add(Text(n));
            e[BarcodeKey] = names;
        }
        else e.Remove(BarcodeKey);
        WriteFormat(field, spec);
    }

    static void WriteWidget(PdfDictionary widget, FieldSpec spec)
    {
        var doc = widget.Owner;
        var e = widget.Elements;
        // Print (4), plus Hidden (2) for a field kept out of view.
        e["/F"] = new PdfInteger(4 | (spec.Hidden ? 2 : 0));
        // An existing /MK is kept and only the keys the spec covers are set or removed.
        var mk = Dict(e["/MK"]);
        if (mk == null) e["/MK"] = mk = new PdfDictionary(doc);
        Put(mk.Elements, "/BC", spec.BorderColor is { } bc ? Floats(doc, bc.R, bc.G, bc.B) : null);
        Put(mk.Elements, "/BG", spec.FillColor is { } bg ? Floats(doc, bg.R, bg.G, bg.B) : null);
        Put(mk.Elements, "/R", spec.Rotation != 0 ? new PdfInteger(spec.Rotation) : null);
        Put(mk.Elements, "/CA", spec.Kind == FieldKind.PushButton && spec.Caption.Length > 0 ? Text(spec.Caption) : null);
        // /BS is replaced each time with a solid border of the spec's width.
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = new PdfReal(spec.BorderWidth);
        bs.Elements["/S"] = new PdfName("/S");
        e["/BS"] = bs;
        PdfDictionary? action = null;
        // Only push buttons get an action; an empty or unknown action string leaves none, and Put
        // then removes any existing /A.
        if (spec.Kind == FieldKind.PushButton && spec.Action.Length > 0)
        {
            action = new PdfDictionary(doc);
            action.Elements["/Type"] = new PdfName("/Action");
            switch (spec.Action)
            {
                case "reset": action.Elements["/S"] = new PdfName("/ResetForm"); break;
                case "print": action.Elements["/S"] = new PdfName("/Named"); action.Elements["/N"] = new PdfName("/Print"); break;
                // The "url:" prefix is cut off, and the rest becomes the /URI string.
                case var a when a.StartsWith("url:"):
                    action.Elements["/S"] = new PdfName("/URI"); action.Elements["/URI"] = new PdfString(a[4..]); break;
                default: action = null; break;
            }
        }
        Put(e, "/A", action);
        // A check box or radio button's on-state is the name in its normal appearance; a new export
        // value starts a new one, whose streams Appear writes.
        if (spec.Kind is FieldKind.Checkbox or FieldKind.RadioButton && spec.ExportValue.Length > 0 && OnState(widget) != spec.ExportValue)
        {
            var states = new PdfDictionary(doc);
            states.Elements["/" + spec.ExportValue] = PdfNull.Value;
            var ap = new PdfDictionary(doc);
            ap.Elements["/N"] = states;
            // The new /AP holds only /N, so any older appearances are dropped along with the old
            // on-state.
            e["/AP"] = ap;
        }
    }

    static void Put(PdfDictionary.DictionaryElements e, string key, PdfItem? value)
    {
        // A null value removes the key, so optional keys never stay behind with stale values.
        if (value == null) e.Remove(key); else e[key] = value;
    }

    /// <summary>
    /// Check boxes and radios store a name, with an empty value as /Off; every other kind stores a
    /// text string.
    /// </summary>
    static PdfItem ValueItem(FieldKind kind, string value) =>
        kind is FieldKind.Checkbox or FieldKind.RadioButton ? new PdfName("/" + (value.Length == 0 ? "Off" : value)) : Text(value);

    /// <summary>Gives a field with its widget merged into it (one dictionary) a /Kids array, so more widgets can join.</summary>
    static PdfDictionary Kids(Node node)
    {
        var field = node.Field;
        // A field that already has /Kids, or has no widget, is returned unchanged.
        if (field.Elements.ContainsKey("/Kids") || node.Widgets.Count == 0) return field;
        var doc = field.Owner;
        var widget = new PdfDictionary(doc);
        // Only widget keys move to the new dictionary; field keys such as /FT, /T, /V and /Ff stay
        // on the field.
        foreach (var key in new[] { "/Type", "/Subtype", "/Rect", "/P", "/F", "/MK", "/BS", "/AP", "/AS", "/A", "/Border", "/H", "/StructParent" })
            if (field.Elements.ContainsKey(key))
            {
                widget.Elements[key] = field.Elements[key]!;
                field.Elements.Remove(key);
            }
        widget.Elements["/Parent"] = Ref(field);
        var kids = new PdfArray(doc);
        kids.Elements.Add(Ref(widget));
        field.Elements["/Kids"] = kids;
        // Page /Annots entries that pointed at the merged field now point at the new widget, so
        // PageIndex and viewers still find it.
        for (int p = 0; p < doc.PageCount; p++)
        {
            var annots = Annots(doc.Pages[p], create: false);
            for (int i = 0; i < annots.Elements.Count; i++)
                if (Dict(annots.Elements[i]) == field) annots.Elements[i] = Ref(widget);
        }
        return field;
    }

    /// <summary>Sets a field's value; check boxes and radios switch each widget's appearance state.</summary>
    static void SetValue(PdfDocument doc, Node node, string value)
    {
        var kind = KindOf(node.Field);
        // Push buttons, image fields and signatures take no value here.
        if (kind is FieldKind.PushButton or FieldKind.Image or FieldKind.Signature) return;
        if (kind is FieldKind.Checkbox or FieldKind.RadioButton)
        {
            // "Off" and the empty string both switch the field off.
            if (value == "Off") value = "";
            node.Field.Elements["/V"] = ValueItem(kind, value);
            foreach (var w in node.Widgets)
                w.Elements["/AS"] = new PdfName("/" + (value.Length > 0 && OnState(w) == value ? value : "Off"));
            return;
        }
        // Text, combo and list fields store the value as a text string.
        node.Field.Elements["/V"] = Text(value);
        if (kind == FieldKind.ListBox)
        {
            // A list box also records the selected option's index in /I; a value that is not among
            // the options removes /I.
            var i = Options(node.Field).IndexOf(value);
            if (i >= 0) node.Field.Elements["/I"] = new PdfArray(doc, new PdfInteger(i));
            else node.Field.Elements.Remove("/I");
        }
    }

    /// <summary>Barcode fields show the values of the fields they name.</summary>
    static void RefreshBarcodes(PdfDocument doc)
    {
        // One snapshot serves all barcode fields; the source values are read live from their
        // dictionaries.
        var nodes = Nodes(doc);
        foreach (var node in nodes.Where(n => KindOf(n.Field) is FieldKind.Barcode or FieldKind.QrCode))
        {
            // Source values are joined with newlines in the listed order, and names that match no
            // field are skipped.
            var text = string.Join("\n", BarcodeFields(node.Field).Select(n => nodes.FirstOrDefault(x => x.Name == n)).OfType<Node>()
                .Select(x => Value(Inherited(x.Field, "/V"))));
            // With every source empty there is nothing to encode, so no code is drawn.
            if (text.All(c => c == '\n')) text = "";
            // A barcode whose text is unchanged is skipped, so its appearance is not rewritten.
            if (text == Value(Inherited(node.Field, "/V"))) continue;
            SetValue(doc, node, text);
            Appear(doc, node);
        }
    }

    static void CalculationOrder(PdfDictionary acro, PdfDictionary field, bool include)
    {
        // /CO is created only when a field must be added to it.
        var co = Array(acro.Elements["/CO"]);
        if (co == null)
        {
            if (!include) return;
            acro.Elements["/CO"] = co = new PdfArray(acro.Owner);
        }
        // Adding a field already present, or removing one that is absent, changes nothing, so the
        // call can be repeated.
        bool present = co.Elements.Any(x => Dict(x) == field);
        if (include && !present) co.Elements.Add(Ref(field));
        if (!include && present) Remove(co, [field]);
    }
}
