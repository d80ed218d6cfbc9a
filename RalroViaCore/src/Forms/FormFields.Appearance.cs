/*
 * Writes each form widget's normal appearance as form XObjects built from the field's value and
 * properties. Appear(node) resolves the kind, the inherited /V and the field spec once and passes
 * them to every widget of the field. The per-widget Appear reads colours, rotation and border
 * width into a Look, draws what the kind needs with ContentBuilder, and wraps it through
 * FormXObject with one shared resources dictionary before replacing /AP. Picture separately turns
 * an image file into an image XObject laid on white.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using QRCoder;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Templates;
using static RalroVia.Core.Engine.PdfLow;

namespace RalroVia.Core.Forms;

// Appearance streams: what each widget shows, written from the field's value and properties so
// that every viewer (and PDFium's renderer) shows the same without regenerating anything.
public static partial class FormFields
{
    static void Appear(PdfDocument doc, Node node)
    {
        var kind = KindOf(node.Field);
        // /V is looked up through the field's parents, so a value set on a parent field still
        // reaches its kids.
        var value = Value(Inherited(node.Field, "/V"));
        var spec = Spec(node, kind, value, []);
        foreach (var w in node.Widgets) Appear(doc, w, kind, spec, value);
    }

    static void Appear(PdfDocument doc, PdfDictionary widget, FieldKind kind, FieldSpec spec, string value)
    {
        var mk = Dict(widget.Elements["/MK"]);
        // /R is in degrees; integer division gives quarter turns, so 270 becomes 3 and 45 becomes
        // 0.
        var rotation = mk?.Elements["/R"] is PdfInteger r ? r.Value / 90 : 0;
        var frame = Annotations.Appearance.TextFrame(RectOf(widget), rotation);
        // A missing /BS /W gives a one-point border; a null colour makes Frame skip that fill or
        // stroke.
        var look = new Look(frame.W, frame.H, AnnotWriter.Color(mk?.Elements["/BC"]), AnnotWriter.Color(mk?.Elements["/BG"]),
            AnnotWriter.Number(Dict(widget.Elements["/BS"])?.Elements["/W"]) ?? 1, kind == FieldKind.RadioButton);
        // Every form XObject of this widget, including both check states, points at this same
        // resources dictionary.
        var resources = new PdfDictionary(doc);
        PdfDictionary Form(ContentBuilder b) => FormXObject(doc, b, frame, resources);
        var ap = new PdfDictionary(doc);
        switch (kind)
        {
            case FieldKind.Checkbox or FieldKind.RadioButton:
                // The widget's own on-state name is kept when it has one, so the /N key matches
                // the state /AS can already hold; otherwise the field's export value names it.
                var on = OnState(widget) is { Length: > 0 } s ? s : spec.ExportValue;
                var states = new PdfDictionary(doc);
                states.Elements["/" + on] = Ref(Form(Mark(look, spec.TextColor, kind)));
                states.Elements["/Off"] = Ref(Form(look.Frame()));
                ap.Elements["/N"] = states;
                // /AS is set to /Off only when absent, so a widget that is already on stays on.
                if (!widget.Elements.ContainsKey("/AS")) widget.Elements["/AS"] = new PdfName("/Off");
                break;
            case FieldKind.PushButton:
                // The record copy gives a push button a light gray fill only when /BG supplied
                // none.
                var button = (look with { Fill = look.Fill ?? new Rgb(0.85, 0.85, 0.85) }).Frame();
                resources.Elements["/Font"] = Fonts(doc);
                Line(button, look, spec, spec.Caption, align: 1);
                ap.Elements["/N"] = Ref(Form(button));
                break;
            case FieldKind.Image:
                var picture = look.Frame();
                // The resolved dictionary gives the size, while the entry from /MK is stored under
                // /Img as it stands.
                if (Dict(mk?.Elements["/I"]) is { } image && mk!.Elements["/I"] is PdfItem imageRef)
                {
                    var xobjects = new PdfDictionary(doc);
                    xobjects.Elements["/Img"] = imageRef;
                    resources.Elements["/XObject"] = xobjects;
                    double iw = AnnotWriter.Number(image.Elements["/Width"]) ?? 1, ih = AnnotWriter.Number(image.Elements["/Height"]) ?? 1;
                    double room = look.Border;
                    // The scale fits the image inside the border on both axes and keeps its
                    // aspect: a 100 by 50 box, border 1 and a 200 by 100 image give k =
                    // min(98/200, 48/100) = 0.48, drawn 96 by 48 at (2, 1).
                    double k = Math.Min((look.W - 2 * room) / iw, (look.H - 2 * room) / ih);
                    picture.Save().Cm(iw * k, 0, 0, ih * k, (look.W - iw * k) / 2, (look.H - ih * k) / 2).Do("Img").Restore();
                }
                ap.Elements["/N"] = Ref(Form(picture));
                break;
            case FieldKind.Barcode or FieldKind.QrCode:
                // The QR code encodes the raw value, not the formatted text.
                ap.Elements["/N"] = Ref(Form(Qr(look, value)));
                break;
            case FieldKind.Signature:
                ap.Elements["/N"] = Ref(Form(look.Frame()));
                break;
            default:
                resources.Elements["/Font"] = Fonts(doc);
                // Text, ComboBox, ListBox and DateField all end up here.
                ap.Elements["/N"] = Ref(Form(TextBox(look, kind, spec, value)));
                break;
        }
        // The new /AP holds only /N, so any earlier /D or /R appearance is dropped.
        widget.Elements["/AP"] = ap;
    }

    /// <summary>A widget's box: size, border and fill colour, border width; radio buttons are round.</summary>
    sealed record Look(double W, double H, Rgb? Stroke, Rgb? Fill, double Border, bool Round)
    {
        /// <summary>
        /// Fill comes before stroke, and the stroke is inset by half the border so the whole line
        /// stays inside the box; a round box uses half the smaller side as radius.
        /// </summary>
        public ContentBuilder Frame()
        {
            var b = new ContentBuilder();
            double cx = W / 2, cy = H / 2, r = Math.Min(W, H) / 2;
            if (Fill is { } f)
            {
                b.Fill(f);
                if (Round) b.Op(AnnotWriter.Ellipse(cx, cy, r, r) + " f"); else b.Op($"0 0 {N(W)} {N(H)} re f");
            }
            if (Stroke is { } s && Border > 0)
            {
                b.Stroke(s).Op($"{N(Border)} w");
                if (Round) b.Op(AnnotWriter.Ellipse(cx, cy, r - Border / 2, r - Border / 2) + " S");
                else b.Op($"{N(Border / 2)} {N(Border / 2)} {N(W - Border)} {N(H - Border)} re S");
            }
            return b;
        }
    }

    static string N(double v) => ContentBuilder.N(v);

    /// <summary>The on state: a tick for a check box, a dot for a radio button.</summary>
    static ContentBuilder Mark(Look look, Rgb color, FieldKind kind)
    {
        var b = look.Frame();
        double w = look.W, h = look.H;
        // The radio dot's radius is a quarter of the smaller side; the tick's width is 12 percent
        // of it but at least one point, its corners fixed fractions of the box.
        double dot = Math.Min(w, h) / 4;
        if (kind == FieldKind.RadioButton)
            return b.Fill(color).Op(AnnotWriter.Ellipse(w / 2, h / 2, dot, dot) + " f");
        return b.Stroke(color).Op($"{N(Math.Max(1, Math.Min(w, h) * 0.12))} w 1 J 1 j")
            .Op($"{N(w * 0.22)} {N(h * 0.52)} m {N(w * 0.42)} {N(h * 0.28)} l {N(w * 0.8)} {N(h * 0.76)} l S");
    }

    static ContentBuilder TextBox(Look look, FieldKind kind, FieldSpec spec, string value)
    {
        var b = look.Frame();
        double pad = look.Border + 2;
        // The /Tx marked content and the clip to the inside of the border keep the text within the
        // frame.
        b.Op("/Tx BMC").Save().Op($"{N(look.Border)} {N(look.Border)} {N(look.W - 2 * look.Border)} {N(look.H - 2 * look.Border)} re W n");
        if (kind == FieldKind.ListBox)
        {
            // Options run downwards 1.15 font sizes apart without scrolling, so those below the
            // box are clipped: height 100, border 1 and size 10 give pad 3, step 11.5 and a first
            // baseline at 85.5.
            double fs = spec.FontSize > 0 ? spec.FontSize : 10, step = fs * 1.15, y = look.H - pad - step;
            foreach (var option in spec.Options)
            {
                if (option == value) b.Fill(new Rgb(0.6, 0.75, 0.86)).Op($"{N(look.Border)} {N(y - fs * 0.25)} {N(look.W - 2 * look.Border)} {N(step)} re f");
                b.Fill(spec.TextColor).Text("Helv", fs, pad, y, option);
                y -= step;
            }
        }
        else
        {
            // A password field shows one asterisk per typed character.
            var shown = spec.Password ? new string('*', value.Length) : Display(spec, value);
            if (spec.Multiline && kind == FieldKind.Text)
            {
                double fs = spec.FontSize > 0 ? spec.FontSize : 10, y = look.H - pad - fs * 0.9;
                b.Fill(spec.TextColor);
                // Lines wrap to the width less the padding on both sides; the first baseline sits
                // 0.9 font sizes below the top padding.
                foreach (var line in TextWrap.Wrap(shown, look.W - 2 * pad, t => WinAnsi.Measure(t, fs)))
                {
                    b.Text("Helv", fs, Aligned(spec.Align, line, fs, look.W, pad), y, line);
                    y -= fs * 1.15;
                }
            }
            else if (spec.Comb && spec.MaxLength > 0)
            {
                // Each character is centred in its own cell, and characters past MaxLength are
                // left out: width 100 and MaxLength 10 give 10-point cells.
                double fs = Size(spec, look), cell = look.W / spec.MaxLength;
                b.Fill(spec.TextColor);
                for (int i = 0; i < Math.Min(shown.Length, spec.MaxLength); i++)
                {
                    var ch = shown[i].ToString();
                    b.Text("Helv", fs, cell * i + (cell - WinAnsi.Measure(ch, fs)) / 2, Baseline(look, fs), ch);
                }
            }
            else Line(b, look, spec, shown, spec.Align);
        }
        return b.Restore().Op("EMC");
    }

    /// <summary>One line of text, vertically centred.</summary>
    static void Line(ContentBuilder b, Look look, FieldSpec spec, string text, int align)
    {
        if (text.Length == 0) return;
        double fs = Size(spec, look);
        b.Fill(spec.TextColor).Text("Helv", fs, Aligned(align, text, fs, look.W, look.Border + 2), Baseline(look, fs), text);
    }

    /// <summary>The given size, or for auto (0) one from the box height, as the field editor uses: 6 to 12 pt.</summary>
    static double Size(FieldSpec spec, Look look) => spec.FontSize > 0 ? spec.FontSize : Math.Clamp(look.H * 0.62, 6, 12);

    /// <summary>
    /// The glyph height is taken as 0.7 of the size: box height 20 and size 10 give a baseline at
    /// 6.5.
    /// </summary>
    static double Baseline(Look look, double fs) => (look.H - fs * 0.7) / 2;

    /// <summary>
    /// 0 starts at the padding, 1 centres in the full width ignoring padding, 2 ends at the
    /// padding: width 100, text 40 wide and pad 3 give 3, 30 and 57.
    /// </summary>
    static double Aligned(int align, string text, double fs, double w, double pad) => align switch
    {
        1 => (w - WinAnsi.Measure(text, fs)) / 2,
        2 => w - pad - WinAnsi.Measure(text, fs),
        _ => pad,
    };

    /// <summary>A QR code of the value, as large as the box allows, centred.</summary>
    static ContentBuilder Qr(Look look, string value)
    {
        var b = look.Frame();
        if (value.Length == 0) return b;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        // The code is a square of the smaller side less both borders, centred; each module is that
        // size divided by the module count.
        double size = Math.Min(look.W, look.H) - 2 * look.Border, m = size / modules.Count;
        double x0 = (look.W - size) / 2, y0 = (look.H - size) / 2;
        b.Fill(Rgb.Black);
        for (int row = 0; row < modules.Count; row++)
            for (int col = 0; col < modules[row].Count; col++)
                if (modules[row][col]) b.Op($"{N(x0 + col * m)} {N(y0 + size - (row + 1) * m)} {N(m)} {N(m)} re");
        return b.Op("f");
    }

    /// <summary>
    /// The /Helv name is the one every Text call in this file uses.
    /// </summary>
    static PdfDictionary Fonts(PdfDocument doc)
    {
        var fonts = new PdfDictionary(doc);
        fonts.Elements["/Helv"] = Helvetica(doc);
        return fonts;
    }

    static PdfDictionary FormXObject(PdfDocument doc, ContentBuilder b,
        (double A, double B, double C, double D, double E, double F, double W, double H) frame, PdfDictionary resources)
    {
        var x = Stream(doc, b.Bytes());
        x.Elements["/Type"] = new PdfName("/XObject");
        x.Elements["/Subtype"] = new PdfName("/Form");
        x.Elements["/BBox"] = Floats(doc, 0, 0, frame.W, frame.H);
        // /Matrix is written only when A or D differs from 1; /BBox is always the frame's width
        // and height.
        if (frame.A != 1 || frame.D != 1) x.Elements["/Matrix"] = Floats(doc, frame.A, frame.B, frame.C, frame.D, frame.E, frame.F);
        x.Elements["/Resources"] = resources;
        return x;
    }

    /// <summary>An image file as an image XObject, transparent parts laid on white.</summary>
    static PdfDictionary Picture(PdfDocument doc, byte[] image)
    {
        using var bmp = new Bitmap(new MemoryStream(image));
        // 32bpp ARGB locks as B, G, R, A bytes per pixel, with rows Stride bytes apart.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bgra = new byte[data.Stride * bmp.Height];
        Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
        bmp.UnlockBits(data);
        for (int i = 0; i + 3 < bgra.Length; i += 4)
            for (int c = 0; c < 3; c++)
                bgra[i + c] = (byte)((bgra[i + c] * bgra[i + 3] + 255 * (255 - bgra[i + 3])) / 255);
        return ImageXObject.FromBgra(doc, bgra, bmp.Width, bmp.Height, data.Stride);
    }
}
