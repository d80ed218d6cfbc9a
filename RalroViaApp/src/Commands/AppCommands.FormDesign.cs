/*
 * Form-field commands for a document tab: moving between fillable fields, highlighting a selected
 * field, creating fields through a dialog, and deleting, moving, detecting, resetting,
 * calculating, reordering and importing field values. Most commands follow the same path. They
 * read the current fields with FieldsOf, optionally collect input from a dialog, and then hand
 * Edit a lambda that rewrites the document bytes through FormFields, plus a ChangeInfo naming the
 * affected pages. The selected field lives in _selectedField, which SelectField,
 * SelectedFieldProperties and DeleteSelectedField share, and the "fieldsel" decoration group
 * mirrors it in the views.
 */
using System.Runtime.InteropServices;

using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

// Eingabefelder & Formulare: Felder markieren, anlegen, löschen, verschieben, Eigenschaften,
// FDF/XFDF, Berechnen, Zurücksetzen, Tabreihenfolge, Identifizieren.
public sealed partial class AppCommands
{
    /// <summary>
    /// Cycles keyboard navigation through fillable fields: text, combo, list and signature fields
    /// that are not read-only, not hidden and placed on a page.
    /// </summary>
    private async Task MoveToNextField(DocTab tab, DocumentView v, FieldEntry from, bool forward)
    {
        var all = (await FieldsOf(tab)).Where(x =>
            (x.Kind is FieldKind.Text or FieldKind.ComboBox or FieldKind.ListBox or FieldKind.Signature)
            && !x.Spec.ReadOnly && !x.Spec.Hidden && x.Page >= 0).ToList();
        if (all.Count == 0) return;
        var i = all.FindIndex(x => x.Name == from.Name);
        // Adding all.Count keeps the value non-negative before the modulo so navigation wraps.
        // With 5 fields, going forward from index 4 gives (4+1+5)%5 = 0, and going backward from
        // index 0 gives (0-1+5)%5 = 4.
        var next = all[((i < 0 ? -1 : i) + (forward ? 1 : -1) + all.Count) % all.Count];
        v.Reveal(next.Page, next.Rect);
        await Task.Delay(60);
        OpenEditor(tab, v, next, widget: 0);
    }

    /// <summary>Das aktuell markierte Eingabefeld des Blattes (null = keines).</summary>
    public FieldEntry? SelectedField => _selectedField;

    /// <summary>
    /// Passing null clears both the selection and its highlight. Otherwise every widget that sits
    /// on a page gets a rectangle inflated by 1.5 in the "fieldsel" group, so a field with several
    /// widgets is highlighted everywhere.
    /// </summary>
    public void SelectField(DocumentView v, FieldEntry? f)
    {
        _selectedField = f;
        if (f is null)
        {
            v.ClearDecorations("fieldsel");
            _w.RefreshState();
            return;
        }
        v.SetDecorations("fieldsel", f.Widgets.Where(w => w.Page >= 0).Select(w => new Decoration
        {
            Group = "fieldsel", Page = w.Page, Rects = [w.Rect.Inflate(1.5)],
            Fill = Theme.Brush("SelectionFill"), Stroke = Theme.Brush("Accent"), StrokeWidth = 1.5,
        }));
        _w.RefreshState();
    }

    /// <summary>
    /// Ends the active tool, gives a plain click a default size, proposes a free name, asks for
    /// kind-specific settings, then adds the field and shows the fields pane.
    /// </summary>
    private async Task CreateFieldAt(DocumentView v, FieldKind kind, int page, RectD rect)
    {
        var tab = TabOf(v);
        if (tab is null) return;
        Tools.Done(tab.ToolId);
        // Standardgröße bei einfachem Klick
        if (rect.W < 4 || rect.H < 4)
        {
            var (w, h) = kind switch
            {
                FieldKind.Checkbox or FieldKind.RadioButton => (14, 14), FieldKind.ListBox => (140, 60),
                FieldKind.Image => (180, 50), FieldKind.Barcode or FieldKind.QrCode => (90, 90),
                FieldKind.PushButton => (100, 24), _ => (160, 20),
            };
            // The default box ends at the click's Y coordinate. For example, a checkbox click at
            // (100, 500) yields a 14×14 rectangle at (100, 486).
            rect = new RectD(rect.X, rect.Y - h, w, h);
        }
        var fields = await FieldsOf(tab);
        var names = fields.Select(f => f.Name).ToHashSet();
        var baseName = FormFields.DefaultName(kind);
        // Tries baseName1 through baseName999 and takes the first name not in use. First throws if
        // all 999 are taken.
        var name = Enumerable.Range(1, 999).Select(i => baseName + i).First(n => !names.Contains(n));
        var d = new FormDialog("newfield", L.T("field.new." + kind.ToString().ToLowerInvariant()))
            .Text("name", L.T("field.name"), name);
        if (kind == FieldKind.RadioButton)
        {
            // Existing radio field names are offered as groups, with the last one preselected. The
            // empty key stands for creating a new group.
            var groups = fields.Where(x => x.Kind == FieldKind.RadioButton).Select(x => x.Name).ToList();
            if (groups.Count > 0)
                d.Choice("group", L.T("field.radiogroup"),
                    new[] { ("", L.T("field.radiogroup.new")) }.Concat(groups.Select(g => (g, g))).ToList(), groups[^1]);
            // The suggested export value counts every existing radio widget. With 3 radio widgets
            // already present, it is the localized option label followed by 4.
            d.Text("export", L.T("field.exportvalue"), L.T("field.option") + " " + (fields.Where(x => x.Kind == FieldKind.RadioButton).Sum(x => x.Widgets.Count) + 1));
        }
        if (kind is FieldKind.ComboBox or FieldKind.ListBox)
            d.Text("options", L.T("field.options"), "", multi: true, placeholder: L.T("field.options.placeholder"));
        if (kind == FieldKind.PushButton)
        {
            d.Text("caption", L.T("field.caption"), L.T("field.caption.default"));
            d.Choice("action", L.T("field.action"),
                [("", L.T("field.action.none")), ("reset", L.T("field.action.reset")), ("print", L.T("field.action.print")), ("url", L.T("field.action.url"))], "");
            d.Text("url", L.T("field.url"), "https://");
        }
        if (kind == FieldKind.Barcode)
            d.Text("bcfields", L.T("field.barcodefields"),
                string.Join(", ", fields.Where(x => x.Kind is FieldKind.Text or FieldKind.Signature).Take(6).Select(x => x.Name)));
        if (kind is FieldKind.Text or FieldKind.Checkbox or FieldKind.RadioButton or FieldKind.ComboBox or FieldKind.ListBox or FieldKind.Signature)
            d.Check("required", L.T("field.required"));
        d.PrimaryText = L.T("ui.ok");
        var r = await d.ShowAsync();
        if (r is null) return;
        name = r.S("name").Trim();
        if (name.Length == 0) name = baseName;
        var spec = new FieldSpec { Kind = kind, Name = name, Page = page, Rect = rect, Required = r.B("required") };
        // A radio button takes the chosen group's name as its own, so it joins that group. Choice
        // options are one per line, trimmed, with blank lines dropped. A URL action is stored as
        // "url:" plus the address. Barcode source fields are comma-separated.
        spec = kind switch
        {
            FieldKind.RadioButton => spec with
            {
                Name = r.S("group") is { Length: > 0 } g ? g : name,
                ExportValue = r.S("export").Trim() is { Length: > 0 } e ? e : "Option",
            },
            FieldKind.ComboBox or FieldKind.ListBox => spec with
            {
                Options = r.S("options").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            },
            FieldKind.PushButton => spec with
            {
                Caption = r.S("caption"),
                Action = r.S("action") == "url" ? "url:" + r.S("url").Trim() : r.S("action"),
            },
            FieldKind.Barcode => spec with
            {
                BarcodeFields = r.S("bcfields").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                BorderColor = null,
            },
            FieldKind.Image => spec with { BorderColor = new Rgb(0.2, 0.35, 0.75) },
            _ => spec,
        };
        // Only the page of the new field is listed as changed.
        await Edit(L.T("field.add"), bytes => FormFields.Add(bytes, new[] { spec }),
            new ChangeInfo { Pages = new[] { page }, Fields = true, Annotations = true }, tab);
        _w.ShowLeftPane("fields");
    }

    private async Task SelectedFieldProperties()
    {
        var tab = Tab; if (tab is null || _selectedField is null) return;
        await FieldProperties(tab, _selectedField);
    }

    /// <summary>
    /// Clears the selection and its highlight in every view of the tab before deleting, because the
    /// field will no longer exist. The changed pages are those of the field's placed widgets.
    /// </summary>
    private async Task DeleteSelectedField()
    {
        var tab = Tab; var f = _selectedField; if (tab is null || f is null) return;
        _selectedField = null;
        foreach (var v in tab.Views) v.ClearDecorations("fieldsel");
        await Edit(L.T("form.deletefield"), bytes => FormFields.Delete(bytes, [f.Name]),
            new ChangeInfo { Pages = f.Widgets.Select(w => w.Page).Where(p => p >= 0).ToArray(), Fields = true, Annotations = true },
            tab);
    }

    /// <summary>
    /// Moves one widget of the field, chosen by its index in f.Widgets, and only that widget's page
    /// is reported as changed. An index outside f.Widgets throws when the ChangeInfo is built.
    /// </summary>
    public async Task MoveField(DocTab tab, FieldEntry f, int widget, RectD to)
    {
        await Edit(L.T("form.movefield"), bytes => FormFields.Move(bytes, f.Name, widget, to),
            new ChangeInfo { Pages = [f.Widgets[widget].Page], Fields = true, Annotations = true }, tab);
    }

    /// <summary>
    /// Runs detection only on pages that hold no existing field entry, and runs it on a background
    /// task while a busy indicator is shown.
    /// </summary>
    private async Task IdentifyFields()
    {
        var tab = Tab; if (tab is null) return;
        var existing = await FieldsOf(tab);
        var pagesWithFields = existing.Select(f => f.Page).ToHashSet();
        var doc = tab.Session.Doc;
        var pages = Enumerable.Range(0, doc.PageCount).Where(p => !pagesWithFields.Contains(p)).ToList();
        var found = await _w.Busy(L.T("form.identify.busy"), () => Task.Run(() => FormFields.Identify(doc, pages)));
        var names = existing.Select(f => f.Name).ToHashSet();
        // A detected name that clashes gets the first free suffix "_2", "_3", ..., checked against
        // existing fields and the detected fields named before it.
        found = found.Select(f =>
        {
            var n = f.Name;
            // HashSet.Add returns false for a name already present, so the loop keeps trying
            // suffixes. For example, with "Name" existing and two detected "Name" fields, they
            // become "Name_2" and "Name_3".
            for (var k = 2; !names.Add(n); k++) n = f.Name + "_" + k;
            return n == f.Name ? f : f with { Name = n };
        }).ToList();
        if (found.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.form.identify"), L.T("form.identify.none"));
            return;
        }
        // The confirmation reports only the counts of detected text fields and checkboxes.
        var ok = await Dialogs.Confirm(L.T("cmd.form.identify"),
            L.F("form.identify.found", found.Count(f => f.Kind == FieldKind.Text), found.Count(f => f.Kind == FieldKind.Checkbox)),
            L.T("form.identify.add"));
        if (!ok) return;
        await Edit(L.T("cmd.form.identify"), bytes => FormFields.Add(bytes, found),
            new ChangeInfo { Pages = found.Select(f => f.Page).Distinct().ToArray(), Fields = true, Annotations = true });
        Tools.Select("tool.selectfields");
        _w.ShowLeftPane("fields");
    }

    /// <summary>
    /// With ask set to false, the form is reset without confirmation. Every page holding a placed
    /// field is reported as changed.
    /// </summary>
    private async Task ResetForm(bool ask = true)
    {
        var tab = Tab; if (tab is null) return;
        if (ask && !await Dialogs.Confirm(L.T("cmd.form.reset"), L.T("form.reset.text"), L.T("cmd.form.reset"))) return;
        var fields = await FieldsOf(tab);
        await Edit(L.T("cmd.form.reset"), bytes => FormFields.Reset(bytes, null),
            new ChangeInfo { Pages = fields.Select(f => f.Page).Where(p => p >= 0).Distinct().ToArray(), Fields = true, Annotations = true });
    }

    private async Task CalculateForm()
    {
        var tab = Tab; if (tab is null) return;
        var fields = await FieldsOf(tab);
        // The success toast appears only when Edit returns true.
        if (await Edit(L.T("cmd.form.calculate"), FormFields.Calculate,
            new ChangeInfo { Pages = fields.Select(f => f.Page).Where(p => p >= 0).Distinct().ToArray(), Fields = true, Annotations = true }))
        { _w.Toast(L.T("form.calculated"), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success); }
    }

    /// <summary>
    /// Rows mode is the default. Choosing "columns" passes true to AutoTabOrder. Only field data is
    /// reported as changed, with no pages listed.
    /// </summary>
    private async Task TabOrderDialog()
    {
        var r = await new FormDialog("taborder", L.T("cmd.form.taborder"))
            .Radio("mode", L.T("form.taborder.mode"), [("rows", L.T("form.taborder.rows")), ("columns", L.T("form.taborder.columns"))], "rows")
            .Note(L.T("form.taborder.text"))
            .ShowAsync();
        if (r is null) return;
        await Edit(L.T("cmd.form.taborder"), bytes => FormFields.AutoTabOrder(bytes, r.S("mode") == "columns"),
            new ChangeInfo { Fields = true });
        _w.Toast(L.T("form.taborder.done"), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
    }

    /// <summary>
    /// The file extension selects the parser: .csv and .txt go to ParseCsv, .fdf to ParseFdf, and
    /// anything else is read as XFDF text.
    /// </summary>
    private async Task ImportFormData()
    {
        var tab = Tab; if (tab is null) return;
        var path = await Dialogs.PickFile(".fdf", ".xfdf", ".xml", ".csv", ".txt");
        if (path is null) return;
        Dictionary<string, string> values;
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is ".csv" or ".txt")
            {
                var rows = FormFields.ParseCsv(await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8));
                if (rows.Count == 0) { await Dialogs.Message(L.T("cmd.form.import"), L.T("form.import.empty")); return; }
                // A CSV with several rows is handed to PopulateFromRows instead of filling this
                // form. A single row is used directly as the value map.
                if (rows.Count > 1)
                {
                    await PopulateFromRows(tab, rows);
                    return;
                }
                values = rows[0];
            }
            else if (ext == ".fdf")
            {
                var bytes = await File.ReadAllBytesAsync(path);
                values = FormFields.ParseFdf(bytes);
            }
            else
            {
                var xml = await File.ReadAllTextAsync(path);
                values = FormFields.ParseXfdf(xml);
            }
        }
        catch (Exception e) when (e is IOException or System.Xml.XmlException or FormatException)
        {
            await Dialogs.Message(L.T("cmd.form.import"), e.Message);
            return;
        }
        var fields = await FieldsOf(tab);
        // Counts the imported keys that equal an existing field name. When none match, the
        // document is left unchanged, and the toast reports this count.
        var matched = values.Keys.Count(k => fields.Any(f => f.Name == k));
        if (matched == 0) { await Dialogs.Message(L.T("cmd.form.import"), L.T("form.import.nomatch")); return; }
        await Edit(L.T("cmd.form.import"), bytes => FormFields.SetValues(bytes, values, true),
            new ChangeInfo { Pages = fields.Select(f => f.Page).Where(p => p >= 0).Distinct().ToArray(), Fields = true, Annotations = true });
        _w.Toast(L.F("form.import.done", matched), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
    }

}
