/*
 * Implements the stamp, measurement and comment commands of the app. The Stamp tool calls
 * NextStamp to build its annotation from the shared _stamp field. ImageStamp and
 * CustomStampsDialog build StampDef records and store them as JSON strings in
 * Settings.Current.CustomStamps, which UserStamps reads back. Calibrate keeps one MeasureScale per
 * session in _scales. ExportMeasurements and SaveAttachmentOfAnnot read the document and write
 * files. The flatten, import, reply and status commands change the PDF through Edit, passing a
 * ChangeInfo that names the changed pages or annotations, and the heavy PDF work runs off the UI
 * thread.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace RalroVia.App.Commands;

/// <summary>
/// The stamping, measuring and comment import/export commands (split out of
/// <see cref="AppCommands"/> to keep each file focused).
/// </summary>

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    // ---- stamps

    /// <summary>One stamp command per built-in stamp ("stamp.&lt;id&gt;").</summary>
    private void RegisterStampCommands()
    {
        // Built-in stamps are registered under a "b:" key, and stamps from a file, the dialog or
        // the picker under "o:". The foreach variable is new on each pass, so each lambda keeps
        // its own stamp.
        foreach (var s in Core.Annotations.Stamps.BuiltIn)
        {
            Add("stamp." + s.Id, "stamp",
                () => { UseStampDef(s, "b:" + s.Id); return Task.CompletedTask; });
        }
        Add("stamp.custom", "stamp", CustomStampsDialog);
        Add("stamp.image", "add-image", ImageStamp);
        Add("stamp.menu", "stamp",
            () => { ShowStampGallery(); return Task.CompletedTask; });
        Add("stamp.palette", "stamp",
            () => { ShowStampGallery(); return Task.CompletedTask; });   // opens the gallery
    }

    /// <summary>The annotation to drop when the Stamp tool is next clicked. Pickers call
    /// <see cref="UseStamp"/>.</summary>
    private Task<Core.Annotations.AnnotSpec?> NextStamp()
    {
        // With no stamp chosen yet, the first built-in stamp is used, so BuiltIn must not be
        // empty.
        var def = _stamp ?? Core.Annotations.Stamps.BuiltIn[0];
        // The macro file path is the file path if there is one, then the display name, then an
        // empty string.
        var ctx = new Core.Engine.MacroContext { User = Author, FilePath = Tab?.Session.FilePath ?? Tab?.Session.DisplayName ?? "" };
        // Company stamps use the bytes held in _stampBytes. Image stamps read their PNG from disk
        // only if the file still exists. All other stamps get null bytes.
        var bytes = def.Group == "company" ? _stampBytes
                    : def.IsImage && File.Exists(def.ImagePath) ? File.ReadAllBytes(def.ImagePath) : null;
        // An image stamp whose file is gone falls back to the first built-in stamp rather than
        // producing an empty image.
        if (def.IsImage && bytes == null) def = Core.Annotations.Stamps.BuiltIn[0];
        var spec = Core.Annotations.Stamps.Spec(def, ctx, 0, Author, bytes);
        // For example, a 300 by 100 spec becomes 150 by 50. Math.Max keeps a zero-width rect from
        // dividing by zero, since it divides by 1 instead.
        if (def.Group == "company")
        {
            // The company stamp is 150 wide, keeping its aspect ratio.
            spec = spec with { Rect = new RectD(0, 0, 150, 150 * spec.Rect.H / Math.Max(1, spec.Rect.W)),
                                Subject = L.T("stamp.company"), Contents = L.T("stamp.company") };
        }
        return Task.FromResult<Core.Annotations.AnnotSpec?>(spec);
    }

    /// <summary>"Stamp from image…" — pick a PNG/JPG, save it as a user stamp and use it.</summary>
    private async Task ImageStamp()
    {
        var file = await Dialogs.PickFile([".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"]);
        if (file == null) return;
        byte[]? png;
        // Only IOException is caught here, so any other error from reading or converting the image
        // reaches the caller.
        try { (png, _, _) = await ImageImport.ToPng(await File.ReadAllBytesAsync(file)); }
        catch (IOException ex) { await Dialogs.Message(L.T("stamp.fromimage"), ex.Message); return; }
        // A null PNG means the bytes could not be converted, which gets its own message apart from
        // read errors.
        if (png == null) { await Dialogs.Message(L.T("stamp.fromimage"), L.T("attach.image.bad")); return; }
        Directory.CreateDirectory(StampFolder);
        // The id is "img-" plus the first 8 hex digits of a new GUID, and it also names the copied
        // PNG.
        var id = "img-" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(StampFolder, id + ".png");
        await File.WriteAllBytesAsync(path, png);
        // The stamp refers to its copy in StampFolder, not the picked file, so it keeps working if
        // that file is moved. Its name is the picked file's name without extension.
        var def = new Core.Annotations.StampDef(id, Path.GetFileNameWithoutExtension(file), "", "#000000",
            "image", path, 0, 0);
        // Image stamps are always saved, unlike the dialog stamps, where saving is a checkbox.
        Settings.Current.CustomStamps.Add(JsonSerializer.Serialize(def));
        Settings.Save();
        UseStampDef(def, "o:" + id);
        _w.Toast(L.T("stamp.saved"));
    }

    /// <summary>"Create custom stamp…" — compose a stamp: the text, sub-text, the format
    /// presets, the colour and the shape, with a live preview; optionally save it as a reusable
    /// stamp.</summary>
    private async Task CustomStampsDialog()
    {
        // MakeDef reads the keys declared here: text, line, sub, color, shape and save. The
        // sub-line choice defaults to the date and user macro.
        var dlg = new FormDialog("customstamp2", L.T("stamp.create.title"))
            .Text("text", L.T("stamp.text"), L.T("stamp.text.default"), secondary: true)
            .Choice("line", L.T("stamp.sub"), [
                ("", L.T("stamp.line.none")), ("{Datum}", L.T("stamp.line.date")),
                ("{Datum} {Zeit}", L.T("stamp.line.datetime")), ("{Datum} · {Benutzer}", L.T("stamp.line.dateuser")),
                ("custom", L.T("stamp.line.custom"))], "{Datum} · {Benutzer}")
            .Text("sub", L.T("stamp.line.customtext"), "{Datum} · {Benutzer}", secondary: true)
            .Note(L.T("stamp.macros"))
            .Choice("color", L.T("fmt.color"), [
                ("#1f5fbf", L.T("stamp.color.blue")), ("#1e8e3e", L.T("stamp.color.green")),
                ("#c62828", L.T("stamp.color.red")), ("#e07a00", L.T("stamp.color.orange")),
                ("#6a3fc8", L.T("stamp.color.violet")), ("#1f2328", L.T("stamp.color.black"))], "#1f5fbf")
            .Choice("shape", L.T("stamp.shape"), [
                ("round", L.T("stamp.shape.round")), ("rect", L.T("stamp.shape.rect")),
                ("ellipse", L.T("stamp.shape.ellipse")), ("double", L.T("stamp.shape.double"))], "round")
            .Check("save", L.T("stamp.save"), true);
        // Every preview builds a throwaway def with id "p" and a context holding only the user, so
        // no file path macro is filled in.
        dlg.Preview(async v =>
        {
            var def = MakeDef(v, "p");
            var spec = Core.Annotations.Stamps.Spec(def,
                new Core.Engine.MacroContext { User = Author }, 0, Author, null);
            return await Previews.Annotation(spec);
        }, 0, 0);
        var v = await dlg.ShowAsync();
        if (v == null) return;
        // The final stamp gets a fresh "custom-" id plus 8 GUID hex digits, whether or not it is
        // saved.
        var d = MakeDef(v, "custom-" + Guid.NewGuid().ToString("N")[..8]);
        if (v.B("save"))
        {
            Settings.Current.CustomStamps.Add(JsonSerializer.Serialize(d));
            Settings.Save();
        }
        UseStampDef(d, "o:" + d.Id);   // use it — even without saving
    }

    /// <summary>The user-defined custom stamps saved in the settings.</summary>
    public IEnumerable<Core.Annotations.StampDef> UserStamps()
    {
        // Entries that fail to parse, or that parse to null, are skipped quietly. The iterator is
        // lazy and reads the settings again on each enumeration.
        foreach (var j in Settings.Current.CustomStamps)
        {
            Core.Annotations.StampDef? d = null;
            try { d = JsonSerializer.Deserialize<Core.Annotations.StampDef>(j); } catch (JsonException) { }
            if (d != null) yield return d;
        }
    }

    /// <summary>Makes <paramref name="d"/> the active stamp (from the picker).</summary>
    public void UseStamp(Core.Annotations.StampDef d) => UseStampDef(d, "o:" + d.Id);

    // ---- measuring
    /// <summary>"Measure / calibrate scale…" — set the paper scale for this document.</summary>
    private async Task Calibrate()
    {
        var tab = Tab;
        if (tab == null) return;
        // The session's current scale fills the form, so reopening the dialog shows the last
        // values.
        var cur = Scale(tab.ActiveView);
        var form = await new FormDialog("calibrate", L.T("cmd.measure.calibrate"))
            .Note(L.T("measure.calibrate.text"))
            .Choice("preset", L.T("measure.preset"), [
                ("custom", L.T("measure.custom")), ("1:1", "1:1"), ("1:10", "1:10"), ("1:20", "1:20"), ("1:25", "1:25"),
                ("1:50", "1:50"), ("1:100", "1:100"), ("1:200", "1:200"), ("1:500", "1:500"), ("1:1000", "1:1000")], "custom")
            .Number("paper", L.T("measure.paper"), cur.PaperValue, 0.001, 100000, 1, 3)
            .Choice("paperunit", L.T("measure.paperunit"), [("mm", "mm"), ("cm", "cm"), ("in", "in"), ("pt", "pt")], cur.PaperUnit)
            .Number("real", L.T("measure.real"), cur.RealValue, 0.001, 1000000, 1, 3)
            .Choice("realunit", L.T("measure.realunit"), [("mm", "mm"), ("cm", "cm"), ("m", "m"), ("km", "km"), ("in", "in"), ("ft", "ft")], cur.RealUnit)
            .Number("decimals", L.T("measure.decimals"), cur.Decimals, 0, 6, 1, 0)
            .ShowAsync();
        if (form == null) return;
        var preset = form.S("preset");
        // A preset such as "1:50" splits into "1" and "50" and becomes 1 mm paper to 50 mm real,
        // ignoring the paper and real fields. Only the decimals field still applies.
        if (preset != "custom")
        {
            var parts = preset.Split(':');
            // The invariant culture keeps the parse independent of the user's decimal separator.
            _scales[tab.Session] = new MeasureScale(1, "mm", double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), "mm", form.I("decimals"));
        }
        else
            _scales[tab.Session] = new MeasureScale(form.D("paper"), form.S("paperunit"), form.D("real"), form.S("realunit"), form.I("decimals"));
        _w.Toast(L.F("measure.scaleset", _scales[tab.Session].Ratio));
    }

    /// <summary>"Export measurements (CSV)…" — one row per distance / area / perimeter
    /// measurement.</summary>
    private async Task ExportMeasurements()
    {
        var tab = Tab;
        if (tab == null) return;
        var doc = tab.Session.Doc;
        // The annotations are read on the Pdfium thread, and ToList runs the whole query there
        // before the result comes back.
        var rows = await PdfiumThread.Run(() =>
            Enumerable.Range(0, doc.PageCount)
                .SelectMany(p => doc.Annotations(p).Where(a => a.Intent is "LineDimension" or "PolygonDimension" or "PolyLineDimension")
                    .Select(a => (Page: p, A: a)))
                .ToList());
        if (rows.Count == 0) { await Dialogs.Message(L.T("cmd.measure.export"), L.T("measure.none")); return; }
        // The suggested name is the document name with "-Messungen.csv" appended.
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + "-Messungen.csv",
            "CSV", [".csv"]);
        if (path == null) return;
        var sb = new StringBuilder();
        // The CSV uses semicolons as separators, with localized header labels.
        sb.AppendLine(string.Join(";", L.T("csv.page"), L.T("csv.type"), L.T("csv.value"), L.T("csv.author"), L.T("csv.date")));
        foreach (var (p, a) in rows)
            sb.AppendLine(string.Join(";", p + 1,
                a.Intent == "LineDimension" ? L.T("cmd.tool.distance") : a.Intent == "PolygonDimension" ? L.T("cmd.tool.area") : L.T("cmd.tool.perimeter"),
                Csv(a.Contents), Csv(a.Author), Csv(Pretty(a.Modified))));
        // The UTF-8 encoder writes a byte order mark ahead of the text.
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
        _w.Toast(L.F("info.saved", Path.GetFileName(path)));
    }
    /// <summary>
    /// A field that contains a semicolon, quote or newline is quoted with its quotes doubled, so
    /// a"b;c becomes "a""b;c". Other fields pass through unchanged.
    /// </summary>
    private static string Csv(string s) => s.Contains(';') || s.Contains('"') || s.Contains('\n') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    // ---- comments
    private async Task Summarize()
    {
        // Builds a comment summary PDF. Each annotation type is labelled through the key "annot."
        // plus its lowercased type name.
        var tab = Tab;
        if (tab == null) return;
        // Builds a PDF — keep it off the UI thread.
        var bytes = await _w.Busy(L.T("cmd.comments.summarize"), () => Task.Run(() =>
            Core.Annotations.CommentSummary.Build(tab.Session.Doc, tab.Session.DisplayName,
                new Core.Annotations.CommentSummary.Labels(L.T("summary.title"), L.T("summary.page"),
                    L.T("summary.none"), L.T("summary.created"),
                    t => L.T("annot." + t.ToString().ToLowerInvariant())), true)));
        // The summary opens as a new document from the bytes, in the background.
        await _w.OpenBytesAsync(bytes, null, Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + " - "
            + L.T("summary.title") + ".pdf", background: true);   // don't lose the current view
    }

    private async Task ExportComments()
    {
        var tab = Tab;
        if (tab == null) return;
        // The suggested file name is the document name with the .xfdf extension.
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + ".xfdf",
            "XFDF", [".xfdf"]);
        if (path == null) return;
        // The export reads the session's current bytes on the thread pool, and the XML is written
        // as UTF-8 without a byte order mark.
        var xml = await Task.Run(() => Core.Annotations.Xfdf.Export(tab.Session.Bytes, tab.Session.DisplayName));
        await File.WriteAllTextAsync(path, xml, new UTF8Encoding(false));
        _w.Toast(L.F("info.saved", Path.GetFileName(path)));
    }

    private async Task ImportComments()
    {
        var file = await Dialogs.PickFile([".xfdf", ".xml"]);
        if (file == null) return;
        // The file is read outside the try, so read errors are not turned into a message. Only XML
        // parse errors from the import are.
        var xml = await File.ReadAllTextAsync(file);
        try
        {
            // ChangeInfo.All is passed because imported comments can land on any page.
            await Edit(L.T("cmd.comments.import"), b => Core.Annotations.Xfdf.Import(b, xml),
                ChangeInfo.All);
        }
        catch (System.Xml.XmlException ex)
        {
            await Dialogs.Message(L.T("err.title"), ex.Message);
        }
    }

    /// <summary>
    /// Flattening everything shows a page dialog first. Flattening the selection only asks for
    /// confirmation.
    /// </summary>
    private async Task Flatten(bool selectedOnly)
    {
        var tab = Tab;
        if (tab == null) return;
        if (!selectedOnly)
        {
            var dlg = new FormDialog("flatten", L.T("cmd.comments.flattenall"))
                .Note(L.T("dlg.flatten.text"))
                .Check("forms", L.T("flatten.forms"), false)
                .Pages("pages", tab.Session.Doc.PageCount, tab.ActiveView.CurrentPage, defaultAll: true);
            dlg.PrimaryText = L.T("cmd.comments.flatten");
            var form = await dlg.ShowAsync();
            // A cancelled dialog, or an empty page list, does nothing.
            if (form == null || form["pages"] is not List<int> pages || pages.Count == 0) return;
            // Form fields are flattened only when every page is chosen. For a subset of pages the
            // forms checkbox has no effect.
            var all = pages.Count == tab.Session.Doc.PageCount;
            if (form.B("forms") && all)
                await Edit(L.T("cmd.comments.flattenall"), b => Core.Annotations.Flattening.FlattenWithForms(b), ChangeInfo.All);
            else if (all)
                await Edit(L.T("cmd.comments.flattenall"), b => Core.Annotations.Flattening.FlattenAll(b), ChangeInfo.All);
            else
                await Edit(L.T("cmd.comments.flattenall"), b => Core.Annotations.Flattening.FlattenPages(b, pages.ToHashSet()), ChangeInfo.ForPages(pages.ToArray()));
            // The selection is cleared once the flatten edit is done, since it names annotations
            // by page and index.
            tab.SelectedAnnots.Clear();
            return;
        }

        if (!await Dialogs.Confirm(L.T("cmd.comments.flatten"), L.T("dlg.flatten.text"), L.T("cmd.comments.flatten"), null)) return;
        if (selectedOnly)
        {
            // The selection becomes a set of (page, index) pairs, and the changed pages are its
            // distinct page numbers.
            var keep = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToHashSet();
            var pages = keep.Select(k => k.Page).Distinct().ToArray();
            await Edit(L.T("cmd.comments.flattensel"), b => Core.Annotations.Flattening.FlattenSelected(b, keep),
                ChangeInfo.ForPages(pages));
        }
        else await Edit(L.T("cmd.comments.flattenall"), b => Core.Annotations.Flattening.FlattenAll(b), ChangeInfo.All);
        tab.SelectedAnnots.Clear();
    }

    /// <summary>Selects the next/previous comment, wrapping across pages.</summary>
    private async Task StepComment(int dir)
    {
        var tab = Tab;
        var v = View;
        if (tab == null || v == null) return;
        // The search starts after the first selected annotation, or on the current page when
        // nothing is selected. There, -1 going forward or int.MaxValue going backward lets every
        // annotation on that page qualify.
        var startPage = tab.SelectedAnnots.Count > 0 ? tab.SelectedAnnots[0].Page : v.CurrentPage;
        var startIndex = tab.SelectedAnnots.Count > 0 ? tab.SelectedAnnots[0].Index : dir > 0 ? -1 : int.MaxValue;
        for (var k = 0; k < v.PageCount; k++)
        {
            // The double modulo keeps the page in range when stepping backward. For example, with
            // 5 pages, page 0 and dir -1, k=1 gives -1 % 5 = -1, then (-1 + 5) % 5 = 4.
            var page = ((startPage + dir * k) % v.PageCount + v.PageCount) % v.PageCount;
            // Popups and reply notes are left out, so stepping visits only top-level comments.
            var all = (await v.AnnotsAsync(page))
                      .Where(a => a.IsMarkup && a.Subtype != AnnotSubtype.Popup
                                  && !(a.InReplyTo >= 0 && a.Subtype == AnnotSubtype.Text))   // replies fold into the parent note
                      .OrderBy(a => a.Index).ToList();
            if (dir < 0) all.Reverse();
            // Only on the start page (k = 0) must a comment lie past the start index. On every
            // later page the first one in step order wins.
            var next = all.FirstOrDefault(a => k > 0 || (dir > 0 ? a.Index > startIndex : a.Index < startIndex));
            if (next != null)
            {
                // The select tool is activated only if a different tool is current.
                if (Tools.Current(tab) is not SelectAnnotTool) Tools.Select("tool.selectcomments");
                SetSelection(v, [next], false);
                v.Reveal(page, next.Rect);
                return;
            }
        }
        // Reached only when no page holds a comment past the start point.
        _w.Toast(L.T("info.nocomments"), InfoBarSeverity.Informational);
    }

    /// <summary>Reply to the single selected comment (works across pages).</summary>
    private async Task ReplySelected()
    {
        // Needs exactly one selected comment, otherwise nothing happens.
        if (Tab is not { SelectedAnnots.Count: 1 }) return;
        var info = Tab.SelectedAnnots[0].Info;
        var text = await Dialogs.Input(L.T("cmd.comments.reply"),
            L.T("ann.replyplaceholder"));
        // A cancelled, empty or whitespace-only reply adds nothing.
        if (string.IsNullOrWhiteSpace(text)) return;
        await Edit(L.T("undo.addreply"), b =>
            Core.Annotations.AnnotWriter.Reply(b, info.Page, info.Index, text, Author), ChangeInfo.ForAnnots(info.Page));
    }

    /// <summary>Set the workflow status of the single selected comment (any page).</summary>
    private async Task SetStatusSelected(string state)
    {
        // Needs exactly one selected comment, and the change is recorded against that comment's
        // page.
        if (Tab is not { SelectedAnnots.Count: 1 }) return;
        var info = Tab.SelectedAnnots[0].Info;
        await Edit(L.T("undo.setstatus"), b =>
            Core.Annotations.AnnotWriter.SetState(b, info.Page, info.Index, state, Author), ChangeInfo.ForAnnots(info.Page));
    }

    /// <summary>Saves the embedded file of the selected attachment annotation.</summary>
    private async Task SaveAttachmentOfAnnot(AnnotInfo a)
    {
        var tab = Tab;
        if (tab == null) return;
        // The embedded file is read from the session's bytes on the thread pool. When there is no
        // data, nothing is shown.
        var (name, data) = await Task.Run(() => Attachments.FromAnnotation(tab.Session.Bytes, a.Page, a.Index));
        if (data == null) return;
        var path = await Dialogs.SaveFile(name, L.T("pane.attachments"),
            [Path.GetExtension(name) is { Length: > 0 } e ? e : ".bin"]);
        if (path != null) await File.WriteAllBytesAsync(path, data);
    }
}
