using System.Globalization;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

public class FormTests
{
    static readonly RectD NameRect = new(72, 600, 200, 20), AgreeRect = new(72, 560, 14, 14),
        YesRect = new(72, 520, 14, 14), NoRect = new(120, 520, 14, 14), ColorRect = new(72, 480, 120, 20),
        SizeRect = new(72, 400, 120, 60);

    /// <summary>A page with the fields the field tools make: text, check box, a radio group of two, a combo and a list box.</summary>
    static byte[] Form() => FormFields.Add(TestPdf.Make("Form"),
    [
        new FieldSpec { Kind = FieldKind.Text, Name = "Name", Page = 0, Rect = NameRect },
        new FieldSpec { Kind = FieldKind.Checkbox, Name = "Agree", Page = 0, Rect = AgreeRect },
        new FieldSpec { Kind = FieldKind.RadioButton, Name = "Answer", Page = 0, Rect = YesRect, ExportValue = "Yes" },
        new FieldSpec { Kind = FieldKind.RadioButton, Name = "Answer", Page = 0, Rect = NoRect, ExportValue = "No" },
        new FieldSpec { Kind = FieldKind.ComboBox, Name = "Color", Page = 0, Rect = ColorRect, Options = ["Red", "Green"] },
        new FieldSpec { Kind = FieldKind.ListBox, Name = "Size", Page = 0, Rect = SizeRect, Options = ["S", "M", "L"] },
    ]);

    static FieldEntry Field(byte[] pdf, string name) => FormFields.List(pdf).Single(f => f.Name == name);

    [Fact]
    public void AddedFieldsAreListedWithKindsAndRectangles()
    {
        var pdf = Form();
        var list = FormFields.List(pdf);
        Assert.Equal(["Name", "Agree", "Answer", "Color", "Size"], list.Select(f => f.Name));
        Assert.Equal([FieldKind.Text, FieldKind.Checkbox, FieldKind.RadioButton, FieldKind.ComboBox, FieldKind.ListBox], list.Select(f => f.Kind));
        var answer = list[2];
        Assert.Equal([YesRect, NoRect], answer.Widgets.Select(w => w.Rect));
        Assert.Equal(["Yes", "No"], answer.Widgets.Select(w => w.OnState));
        Assert.Equal(NameRect, list[0].Rect);
        Assert.Equal(["S", "M", "L"], list[4].Spec.Options);

        using var doc = PdfiumDocument.Open(pdf);
        var fields = PdfiumThread.Invoke(doc.Fields);
        Assert.Equal(6, fields.Count);
        var name = fields.Single(f => f.Name == "Name");
        Assert.Equal(FieldType.TextField, name.Type);
        Assert.Equal(NameRect, name.Rect);
        Assert.Equal([FieldType.RadioButton, FieldType.RadioButton], fields.Where(f => f.Name == "Answer").Select(f => f.Type));
        Assert.Equal(FieldType.Checkbox, fields.Single(f => f.Name == "Agree").Type);
        Assert.Equal(FieldType.ComboBox, fields.Single(f => f.Name == "Color").Type);
        Assert.Equal(["Red", "Green"], fields.Single(f => f.Name == "Color").Options);
    }

    [Fact]
    public async Task SetValuesIsReadBackAndRenderedInTheWidget()
    {
        var blank = Form();
        var pdf = FormFields.SetValues(blank, new Dictionary<string, string> { ["Name"] = "Jörg Müller", ["Color"] = "Green" }, true);
        Assert.Equal("Jörg Müller", Field(pdf, "Name").Value);
        Assert.Equal("Green", Field(pdf, "Color").Value);

        using var doc = PdfiumDocument.Open(pdf);
        Assert.Equal("Jörg Müller", PdfiumThread.Invoke(doc.Fields).Single(f => f.Name == "Name").Value);
        using var before = PdfiumDocument.Open(blank);
        // The widget's box in pixels at 1 px per point: x 72..272, y 222..242 from the top of 842.
        var shown = await PdfiumThread.Run(() => doc.RenderPage(0, 595));
        var empty = await PdfiumThread.Run(() => before.RenderPage(0, 595));
        Assert.True(TestPdf.Dark(shown.Pixels, shown.Width, 75, 225, 270, 240) > 0.05);
        Assert.True(TestPdf.Dark(empty.Pixels, empty.Width, 75, 225, 270, 240) < 0.01);
    }
}
