/*
 * Builds form fields into generated pages and checks them in several ways. The fields are listed
 * back with FormFields.List, filled, calculated, reset, exported and re-imported, redesigned and
 * found on flat pages. The same bytes are then opened in the Pdfium wrapper, whose Fields and
 * RenderPage calls go through PdfiumThread. The FormFields editing calls take PDF bytes and return
 * new bytes, so each test chains them by reassigning its byte array. The shared rectangles and the
 * Form() builder give most tests one layout of six widgets in five fields. Render checks turn
 * those point rectangles into pixel boxes on a 595-pixel-wide render.
 */
using System.Globalization;
using PdfSharp.Drawing;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;

namespace RalroVia.Tests;

/// <summary>
/// No test changes shared state. Each one rebuilds its form from Form() or FormFields.Add, and the
/// culture-dependent tests put CurrentCulture back in a finally block.
/// </summary>
public class FormTests
{
    /// <summary>
    /// These rectangles are in PDF points with the origin at the lower left, read as x, y, width,
    /// height. NameRect's box runs from 222 to 242 pixels from the top of 842, as the render test
    /// below relies on. The radio pair shares y 520 side by side, and their relative heights decide
    /// the automatic tab order later.
    /// </summary>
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

    /// <summary>
    /// Looks a field up by name in a fresh List of the bytes. Single throws if the name is absent
    /// or listed twice, so the two radio specs named Answer must list as one field.
    /// </summary>
    static FieldEntry Field(byte[] pdf, string name) => FormFields.List(pdf).Single(f => f.Name == name);

    [Fact]
    public void AddedFieldsAreListedWithKindsAndRectangles()
    {
        var pdf = Form();
        var list = FormFields.List(pdf);
        // List gives one entry per field in creation order, so the two Answer specs merge into one
        // radio group entry.
        Assert.Equal(["Name", "Agree", "Answer", "Color", "Size"], list.Select(f => f.Name));
        Assert.Equal([FieldKind.Text, FieldKind.Checkbox, FieldKind.RadioButton, FieldKind.ComboBox, FieldKind.ListBox], list.Select(f => f.Kind));
        // Index 2 is that group. Its widgets keep the rect and export value (the on state) of each
        // spec, in the order they were added.
        var answer = list[2];
        Assert.Equal([YesRect, NoRect], answer.Widgets.Select(w => w.Rect));
        Assert.Equal(["Yes", "No"], answer.Widgets.Select(w => w.OnState));
        Assert.Equal(NameRect, list[0].Rect);
        Assert.Equal(["S", "M", "L"], list[4].Spec.Options);

        using var doc = PdfiumDocument.Open(pdf);
        var fields = PdfiumThread.Invoke(doc.Fields);
        // Pdfium lists widgets rather than fields, so the two radio buttons appear separately
        // under one name: six entries for five fields.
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
        // The value contains umlauts, and the checks below need it to read back unchanged both
        // through List and through Pdfium.
        var pdf = FormFields.SetValues(blank, new Dictionary<string, string> { ["Name"] = "Jörg Müller", ["Color"] = "Green" }, true);
        Assert.Equal("Jörg Müller", Field(pdf, "Name").Value);
        Assert.Equal("Green", Field(pdf, "Color").Value);

        using var doc = PdfiumDocument.Open(pdf);
        Assert.Equal("Jörg Müller", PdfiumThread.Invoke(doc.Fields).Single(f => f.Name == "Name").Value);
        // A second document from the unfilled bytes gives a baseline render of the same box.
        using var before = PdfiumDocument.Open(blank);
        // The widget's box in pixels at 1 px per point: x 72..272, y 222..242 from the top of 842.
        var shown = await PdfiumThread.Run(() => doc.RenderPage(0, 595));
        var empty = await PdfiumThread.Run(() => before.RenderPage(0, 595));
        // The sample box is inset two to three pixels from the widget's edges. It is over 5 % dark
        // once the value is drawn and under 1 % when blank, so an empty widget draws nothing
        // there.
        Assert.True(TestPdf.Dark(shown.Pixels, shown.Width, 75, 225, 270, 240) > 0.05);
        Assert.True(TestPdf.Dark(empty.Pixels, empty.Width, 75, 225, 270, 240) < 0.01);
    }

    [Fact]
    public void CheckBoxAndRadioGroupToggle()
    {
        // A check box is set by its on-state name, Ja here, and a radio group by the export value
        // of the button to select.
        var pdf = FormFields.SetValues(Form(), new Dictionary<string, string> { ["Agree"] = "Ja", ["Answer"] = "Yes" }, true);
        Assert.Equal("Ja", Field(pdf, "Agree").Value);
        Assert.Equal("Yes", Field(pdf, "Answer").Value);
        // An empty string unchecks the box, and No moves the group's selection off Yes.
        pdf = FormFields.SetValues(pdf, new Dictionary<string, string> { ["Agree"] = "", ["Answer"] = "No" }, true);
        Assert.Equal("", Field(pdf, "Agree").Value);
        Assert.Equal("No", Field(pdf, "Answer").Value);

        using var doc = PdfiumDocument.Open(pdf);
        var fields = PdfiumThread.Invoke(doc.Fields);
        Assert.False(fields.Single(f => f.Name == "Agree").Checked);
        // Checked is reported per widget in creation order: Yes off, No on.
        Assert.Equal([false, true], fields.Where(f => f.Name == "Answer").Select(f => f.Checked));
    }

    [Fact]
    public void NormalizeChecksNumbersAndDatesAndMoneyIsShownWithItsCurrency()
    {
        var pdf = FormFields.Add(TestPdf.Make("x"),
        [
            new FieldSpec { Kind = FieldKind.Text, Name = "Price", Page = 0, Rect = NameRect, Format = FieldFormat.Money },
            new FieldSpec { Kind = FieldKind.DateField, Name = "When", Page = 0, Rect = ColorRect },
        ]);
        // The Money spec was added without decimals or currency, yet it reads back with 2 decimals
        // and the euro sign, so Add fills these in.
        var price = Field(pdf, "Price").Spec;
        Assert.Equal((FieldFormat.Money, 2, "€"), (price.Format, price.Decimals, price.Currency));
        // Normalize returns the canonical invariant string and an error key. Dot grouping with a
        // decimal comma and comma grouping with a decimal point both give 1234.5, dropping the
        // trailing zero and the currency.
        Assert.Equal(("1234.5", null), FormFields.Normalize(price, "1.234,5 €"));
        Assert.Equal(("1234.5", null), FormFields.Normalize(price, "1,234.50"));
        // Text that is no number comes back unchanged, with the error key number.
        Assert.Equal(("zwölf", "number"), FormFields.Normalize(price, "zwölf"));
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Display follows CurrentCulture, so German formatting is pinned here; 1234.5 then
            // shows with a dot for grouping, two decimals and the currency after a space.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("1.234,50 €", FormFields.Display(price, "1234.5"));
        }
        finally { CultureInfo.CurrentCulture = culture; }

        var when = Field(pdf, "When").Spec;
        // The DateField kind reads back with the Date format. Normalize pads day and month to two
        // digits and rejects a day past the month's end with the error key date.
        Assert.Equal(FieldFormat.Date, when.Format);
        Assert.Equal(("03.02.2026", null), FormFields.Normalize(when, "3.2.2026"));
        Assert.Equal("date", FormFields.Normalize(when, "31.02.2026").Error);
    }

    [Fact]
    public void ANumberAsTheEditorShowsItIsReadBackUnchanged()
    {
        // The spec is built in memory with no document, which is enough for Normalize and Display.
        var count = new FieldSpec { Format = FieldFormat.Number, Decimals = 0 };
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Under a dot-grouping culture and a comma-grouping culture alike, the displayed
            // string must parse back to the same canonical 1234.
            foreach (var name in new[] { "de-DE", "en-US" })
            {
                CultureInfo.CurrentCulture = new CultureInfo(name);
                Assert.Equal(("1234", null), FormFields.Normalize(count, FormFields.Display(count, "1234")));
            }
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void CalculateFillsTheSumField()
    {
        var pdf = FormFields.Add(TestPdf.Make("x"),
        [
            new FieldSpec { Kind = FieldKind.Text, Name = "A", Page = 0, Rect = NameRect, Format = FieldFormat.Number },
            new FieldSpec { Kind = FieldKind.Text, Name = "B", Page = 0, Rect = ColorRect, Format = FieldFormat.Number },
            new FieldSpec { Kind = FieldKind.Text, Name = "Total", Page = 0, Rect = SizeRect, Format = FieldFormat.Number, CalcOp = "sum", CalcFields = ["A", "B"] },
        ]);
        // B already uses the canonical decimal point. Calculate reads A and B from the bytes, so
        // SetValues must run first; Total then gets 2 + 3.25 = 5.25.
        pdf = FormFields.SetValues(pdf, new Dictionary<string, string> { ["A"] = "2", ["B"] = "3.25" }, true);
        pdf = FormFields.Calculate(pdf);
        Assert.Equal("5.25", Field(pdf, "Total").Value);
        // The calculation settings are stored in the file and come back with the spec.
        var total = Field(pdf, "Total").Spec;
        Assert.Equal("sum", total.CalcOp);
        Assert.Equal(["A", "B"], total.CalcFields);
    }

    [Fact]
    public void ResetClearsValuesOrRestoresDefaults()
    {
        // City is added to the standard form with a default value, so reset has a non-empty target
        // to return to.
        var pdf = FormFields.Add(Form(), [new FieldSpec { Kind = FieldKind.Text, Name = "City", Page = 0, Rect = new RectD(300, 600, 100, 20), DefaultValue = "Berlin" }]);
        pdf = FormFields.SetValues(pdf, new Dictionary<string, string> { ["Name"] = "Ann", ["Agree"] = "Ja", ["City"] = "Rom" }, true);
        // With null as the selection, all three checked fields reset: Name and Agree become empty,
        // and City goes back to its default rather than the entered value.
        pdf = FormFields.Reset(pdf, null);
        Assert.Equal(("", "", "Berlin"), (Field(pdf, "Name").Value, Field(pdf, "Agree").Value, Field(pdf, "City").Value));
    }

    /// <summary>
    /// The quotes, comma and parentheses in the name exercise escaping in each export format: XML
    /// text, FDF literal strings and CSV cells.
    /// </summary>
    static readonly Dictionary<string, string> Values = new()
    {
        ["Name"] = "Jörg \"Jo\" Müller, (Berlin)", ["Agree"] = "Ja", ["Answer"] = "No", ["Color"] = "Green", ["Size"] = "M",
    };

    [Fact]
    public void ExportedDataParsesBackIntoABlankCopy()
    {
        var blank = Form();
        var filled = FormFields.SetValues(blank, Values, true);
        // Turns List output into a name-to-value map, which Assert.Equal compares with Values as a
        // dictionary.
        Dictionary<string, string> Read(byte[] pdf) => FormFields.List(pdf).ToDictionary(f => f.Name, f => f.Value);

        // Each export is parsed and applied to the untouched blank form, so only what the format
        // carried can show up in the result.
        Assert.Equal(Values, Read(FormFields.SetValues(blank, FormFields.ParseXfdf(FormFields.ExportXfdf(filled, "form.pdf")), true)));
        Assert.Equal(Values, Read(FormFields.SetValues(blank, FormFields.ParseFdf(FormFields.ExportFdf(filled, "form.pdf")), true)));
        // ParseCsv returns one dictionary per data row, and one filled document exports one row.
        var rows = FormFields.ParseCsv(FormFields.ExportCsv(filled));
        Assert.Equal(Values, Read(FormFields.SetValues(blank, Assert.Single(rows), true)));
    }

    [Fact]
    public void ImportReadsNestedFdfAndPlainXmlAndRejectsOtherData()
    {
        // Kids nest under their parent's name; hex strings, UTF-16 strings and name values all count.
        var fdf = System.Text.Encoding.Latin1.GetBytes("%FDF-1.2\n1 0 obj << /FDF << /Fields [ << /T (Address) /Kids [ << /T (City) /V <4265726C696E> >> ] >> "
            + "<< /T (Agree) /V /Ja >> << /T (Name) /V (\xFE\xFF\x00J\x00\xF6) >> ] >> >> endobj trailer << /Root 1 0 R >> %%EOF");
        // The kid field is keyed by its dotted full name. The name value loses its slash, and the
        // string starting with the FE FF byte order mark is read as UTF-16.
        Assert.Equal(new Dictionary<string, string> { ["Address.City"] = "Berlin", ["Agree"] = "Ja", ["Name"] = "Jö" }, FormFields.ParseFdf(fdf));
        // Plain XML without an XFDF wrapper is accepted too, with nested elements joined by dots
        // the same way.
        Assert.Equal(new Dictionary<string, string> { ["Name"] = "Ann", ["Address.City"] = "Rom" },
            FormFields.ParseXfdf("<fields><Name>Ann</Name><Address><City>Rom</City></Address></fields>"));
        // Bytes with no FDF structure raise FormatException, and malformed XML comes through as
        // the parser's XmlException.
        Assert.Throws<FormatException>(() => FormFields.ParseFdf("not form data"u8.ToArray()));
        Assert.Throws<System.Xml.XmlException>(() => FormFields.ParseXfdf("<fields>"));
    }

    [Fact]
    public void CsvWithTwoRowsFillsTwoDocuments()
    {
        var blank = Form();
        // The input has a byte order mark, semicolon separators, CRLF line ends, a quoted cell
        // holding a semicolon, an empty Agree cell and a trailing blank line; only the two data
        // rows count.
        var rows = FormFields.ParseCsv("\uFEFFName;Agree;Color\r\nAnn;Ja;Red\r\n\"Bo; Jr.\";;Green\r\n\r\n");
        Assert.Equal(2, rows.Count);
        // Every row starts from the same blank bytes, as the mail merge does.
        var pdfs = rows.Select(r => FormFields.SetValues(blank, r, true)).ToList();
        Assert.Equal(("Ann", "Ja", "Red"), (Field(pdfs[0], "Name").Value, Field(pdfs[0], "Agree").Value, Field(pdfs[0], "Color").Value));
        // The quoted cell loses its quotes but keeps the semicolon, and the empty cell leaves the
        // box unchecked.
        Assert.Equal(("Bo; Jr.", "", "Green"), (Field(pdfs[1], "Name").Value, Field(pdfs[1], "Agree").Value, Field(pdfs[1], "Color").Value));
    }

    [Fact]
    public void DesignedFieldsAreRenamedMovedReorderedAndDeleted()
    {
        var pdf = Form();
        var name = Field(pdf, "Name");
        // Update is keyed by the old name and takes the whole new spec, so renaming and setting
        // flags happen in one call while the rect stays.
        pdf = FormFields.Update(pdf, "Name", name.Spec with { Name = "FullName", Required = true, Multiline = true, Tooltip = "Your name" });
        var renamed = Field(pdf, "FullName");
        Assert.True(renamed.Spec.Required && renamed.Spec.Multiline);
        Assert.Equal(("Your name", NameRect), (renamed.Spec.Tooltip, renamed.Rect));

        var to = new RectD(300, 700, 150, 30);
        // Move addresses one widget by field name and widget index. Index 1 is the No button, and
        // Yes stays where it was.
        pdf = FormFields.Move(pdf, "Answer", 1, to);
        Assert.Equal([YesRect, to], Field(pdf, "Answer").Widgets.Select(w => w.Rect));

        // By rows the moved radio button (highest on the page) comes first; by columns the left column does.
        Assert.Equal(["Answer", "FullName", "Agree", "Color", "Size"], FormFields.List(FormFields.AutoTabOrder(pdf, false)).Select(f => f.Name));
        // A group ranks by its earliest widget in the chosen order. By rows that is the moved No
        // at y 700; by columns it is Yes, still in the x 72 column at y 520, between Agree at 560
        // and Color at 480.
        Assert.Equal(["FullName", "Agree", "Answer", "Color", "Size"], FormFields.List(FormFields.AutoTabOrder(pdf, true)).Select(f => f.Name));

        // Deleting the radio group removes both of its widgets.
        pdf = FormFields.Delete(pdf, ["Answer", "Color"]);
        Assert.Equal(["FullName", "Agree", "Size"], FormFields.List(pdf).Select(f => f.Name));
        using var doc = PdfiumDocument.Open(pdf);
        Assert.Equal(["FullName", "Agree", "Size"], PdfiumThread.Invoke(doc.Fields).Select(f => f.Name));
        // Three widget annotations remain, one each for FullName, Agree and Size, so the deleted
        // fields leave none behind on the page.
        Assert.Equal(3, PdfiumThread.Invoke(() => doc.Annotations(0)).Count);
    }

    [Fact]
    public void FieldPropertiesOfARadioGroupKeepEachButtonsOnState()
    {
        var pdf = FormFields.SetValues(Form(), new Dictionary<string, string> { ["Answer"] = "No" }, true);
        // The group's spec is passed back with only the tooltip changed; the selected No and each
        // button's own on state must survive the rewrite.
        pdf = FormFields.Update(pdf, "Answer", Field(pdf, "Answer").Spec with { Tooltip = "Yes or no" });
        Assert.Equal(["Yes", "No"], Field(pdf, "Answer").Widgets.Select(w => w.OnState));
        using var doc = PdfiumDocument.Open(pdf);
        Assert.Equal([false, true], PdfiumThread.Invoke(doc.Fields).Where(f => f.Name == "Answer").Select(f => f.Checked));
    }

    [Fact]
    public void IdentifyFindsBlanksAndNamesThemAfterTheirLabels()
    {
        // The flat page has no form: one label before an underline and one before an empty 12 pt
        // square, drawn in XGraphics coordinates whose y grows down from the top.
        var flat = TestPdf.Draw(g =>
        {
            var font = new XFont("Arial", 12);
            g.DrawString("Name:", font, XBrushes.Black, 72, 100);
            g.DrawLine(XPens.Black, 130, 102, 330, 102);
            g.DrawString("Agree", font, XBrushes.Black, 72, 150);
            g.DrawRectangle(XPens.Black, 130, 139, 12, 12);
        });
        using var doc = PdfiumDocument.Open(flat);

        // Identify scans the listed page indexes of an open document and returns specs that Add
        // accepts directly.
        var found = FormFields.Identify(doc, [0]);

        // Names come from the label text with the colon dropped. The line becomes a text field and
        // the square a check box.
        Assert.Equal([("Name", FieldKind.Text), ("Agree", FieldKind.Checkbox)], found.Select(f => (f.Name, f.Kind)));
        // The text field stands on the line (740 pt from the bottom of 842), as wide as the line.
        Assert.InRange(found[0].Rect.Y, 738, 742);
        // The line runs 200 pt, from x 130 to 330, and the field matches that within a point or
        // two.
        Assert.InRange(found[0].Rect.W, 199, 202);
        // Adding the found specs to the flat page gives a form that lists both fields.
        var added = FormFields.List(FormFields.Add(flat, found));
        Assert.Equal(["Name", "Agree"], added.Select(f => f.Name));
    }

    [Fact]
    public async Task ImageFieldShowsTheChosenPicture()
    {
        var pdf = FormFields.Add(TestPdf.Make("x"), [new FieldSpec { Kind = FieldKind.Image, Name = "Logo", Page = 0, Rect = new RectD(100, 500, 100, 50) }]);
        // An image field keeps its own kind when listed back.
        Assert.Equal(FieldKind.Image, Field(pdf, "Logo").Kind);
        pdf = FormFields.SetImage(pdf, "Logo", TestPdf.Png(20, 10, 0, 0, 255));

        using var doc = PdfiumDocument.Open(pdf);
        var bmp = await PdfiumThread.Run(() => doc.RenderPage(0, 595));
        // The middle of the widget (x 150, y 842 - 525) is red.
        int at = ((842 - 525) * bmp.Width + 150) * 4;
        // Each pixel takes four bytes in rows of bmp.Width pixels, so the offset is (row × width +
        // column) × 4, and the first three bytes of that pixel are compared.
        Assert.Equal((0, 0, 255), (bmp.Pixels[at], bmp.Pixels[at + 1], bmp.Pixels[at + 2]));
    }
}
