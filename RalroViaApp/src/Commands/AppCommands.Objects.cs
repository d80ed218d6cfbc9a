/*
 * Registers the object-editing tools and the page and mark commands, and carries out edits on
 * individual page objects. The drawing tools pass the dragged rectangle to AddImageAt, AddShapeAt
 * or AddQrAt. Those handlers, like the text and object edits, all go through EditOn, which finds
 * the view's tab, turns away read-only sessions and runs one PDFium edit under the busy indicator,
 * with change info limited to that page. Object lists are cached under the session, its Version
 * and the page, so after Version changes, later lookups miss the older entries. InsertFromFile
 * reads another PDF, counts its pages, then asks for a range and a target position before editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Content;
using RalroVia.Core.Editing;
using RalroVia.Core.Engine;
using RalroVia.Core.Model;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    // === Bearbeiten ===

    private void RegisterObjects()
    {
        // Each entry passes a factory lambda, so a new tool instance is built every time the entry
        // is used, and the trailing delegate reads CanModify only when it is called. tool.edittext
        // and add.text build the same EditTextTool.
        Tool("tool.edittext", "edit-text", () => new EditTextTool(this), null, true, false, () => CanModify);
        Tool("tool.editobjects", "edit-objects", () => new EditObjectsTool(this, _editFilter), null, true, false, () => CanModify);
        Tool("add.text", "add-text", () => new EditTextTool(this), null, true, false, () => CanModify);
        // Each RectTool callback ignores its fourth argument and forwards the view, page and
        // rectangle to the matching handler below, which ends the active tool itself.
        Tool("add.image", "add-image", () => new RectTool("add-image", (v, page, rect, _) => AddImageAt(v, page, rect), true), null, true, false, () => CanModify);
        Tool("add.rect", "rectangle", () => new RectTool("add-rect", (v, page, rect, _) => AddShapeAt(v, page, rect, PageEditor.Shape.Rectangle), true), null, true, false, () => CanModify);
        Tool("add.ellipse", "oval", () => new RectTool("add-ellipse", (v, page, rect, _) => AddShapeAt(v, page, rect, PageEditor.Shape.Ellipse), true), null, true, false, () => CanModify);
        Tool("add.line", "line", () => new RectTool("add-line", (v, page, rect, _) => AddShapeAt(v, page, rect, PageEditor.Shape.Line), true), null, true, false, () => CanModify);
        Tool("add.qr", "qr", () => new RectTool("add-qr", (v, page, rect, _) => AddQrAt(v, page, rect), true), null, true, false, () => CanModify);
        // Ein Block 'Objekt hinzufügen' statt sechs Einzelmenüs.
        Add("add.menu", "add-shape", null, null, null, null, false,
            new[] { "add.text", "add.image", "add.rect", "add.ellipse", "add.line", "add.qr" });
    }

    // Objektliste einer Seite, je Dokumentversion zwischengespeichert.
    public async Task<List<PageObject>?> ObjectsOf(DocumentView view, int page)
    {
        var session = view.Session;
        // The session reference and its Version are both part of the key, so the same page number
        // in another document or another version never reuses an entry.
        var key = (session, session.Version, page);
        if (_objects.TryGetValue(key, out var list)) return list;
        // The document is read before the await, so the PDFium call uses the document that
        // belonged to this session when the lookup began.
        var doc = session.Doc;
        list = await PdfiumThread.Run(() => PageEditor.Objects(doc, page));
        // The cache is emptied all at once, not trimmed. It reaches 65 entries, and the next miss
        // clears it and leaves only the new entry.
        if (_objects.Count > 64) _objects.Clear();
        // The cached list instance itself is returned to every caller of the same key, including a
        // null result.
        _objects[key] = list;
        return list;
    }

    /// <summary>
    /// This is the first open tab whose view list contains the view, or null when the view is in no
    /// tab.
    /// </summary>
    private DocTab? TabFor(DocumentView v) => _w.Docs.FirstOrDefault(t => t.Views.Contains(v));

    // Bearbeitung über PDFium am Tab der Ansicht; schreibgeschützte Dokumente werden abgewiesen.
    private async Task<bool> EditOn(DocumentView v, string label, Action<PdfiumDocument> edit, int page)
    {
        var tab = TabFor(v);
        if (tab is null) return false;
        // A read-only session shows a message and returns false without running the edit, so
        // callers that test the result treat this as a failed edit.
        if (tab.Session.ReadOnly)
        {
            await Dialogs.Message(L.T("err.readonly.title"), L.T("err.readonly"));
            return false;
        }
        // The same label names the busy state and is passed to ApplyPdfiumAsync. The result is
        // true only when the wrapped apply reports success.
        return await _w.Busy(label, () => tab.Session.ApplyPdfiumAsync(label, edit, ChangeInfo.ForPages(page)));
    }

    // Text ersetzen; leerer Text löscht das Objekt, eine ersetzte Schrift wird gemeldet.
    public async Task ReplaceText(DocumentView view, int page, PageObject obj, string text)
    {
        // kept starts as true, so no toast appears when the lambda never assigns it.
        bool kept = true;
        // Only a string of length zero deletes the object. Whitespace-only text is still written
        // as a replacement.
        if (text.Length == 0) { await DeleteObject(view, page, obj); return; }
        var label = L.T("cmd.tool.edittext");
        // kept is set inside the edit lambda and read only after EditOn has completed. The toast
        // appears only when the edit succeeded and PageEditor.ReplaceText returned false.
        if (await EditOn(view, label, d => kept = PageEditor.ReplaceText(d, page, obj.Index, text), page) && !kept)
            _w.Toast(L.T("edittext.fontreplaced"), InfoBarSeverity.Informational);
    }

    /// <summary>
    /// The text is always added in black at the given point with the given size.
    /// </summary>
    public Task AddText(DocumentView view, int page, PointD at, string text, double size)
        => EditOn(view, L.T("cmd.add.text"), d => PageEditor.AddText(d, page, at.X, at.Y, text, size, Rgb.Black, false), page);

    /// <summary>
    /// A one-element index array is passed because Move and Delete accept several object indices.
    /// </summary>
    public Task MoveObject(DocumentView view, int page, PageObject obj, double dx, double dy)
        => EditOn(view, L.T("objects.move"), d => PageEditor.Move(d, page, [obj.Index], dx, dy), page);

    /// <summary>
    /// The object's current bounds go in with the target rectangle, so Resize can derive the change
    /// from the pair.
    /// </summary>
    public Task ResizeObject(DocumentView view, int page, PageObject obj, RectD to)
        => EditOn(view, L.T("objects.resize"), d => PageEditor.Resize(d, page, obj.Index, obj.Bounds, to), page);

    public Task DeleteObject(DocumentView view, int page, PageObject obj)
        => EditOn(view, L.T("objects.delete"), d => PageEditor.Delete(d, page, [obj.Index]), page);

    private async Task AddImageAt(DocumentView v, int page, RectD rect)
    {
        var tab = TabFor(v);
        // The tool is finished before the file picker opens, so it also ends when the user
        // cancels.
        if (tab is not null) Tools.Done(tab.ToolId);
        var path = await Dialogs.PickFile(".png", ".jpg", ".jpeg", ".bmp", ".gif");
        if (path is null) return;
        var data = await System.IO.File.ReadAllBytesAsync(path);
        // The pixel size is read from the image bytes and drives both sizing paths below.
        var (pw, ph) = ImageXObject.Size(data);
        // Nur geklickt: Größe aus der Pixelgröße bei 150 dpi; sonst ins gezogene Rechteck eingepasst, Seitenverhältnis bleibt.
        if (rect.W < 4 || rect.H < 4)
            rect = new RectD(rect.X, rect.Y - ph * 72 / 150d, pw * 72 / 150d, ph * 72 / 150d);
        else { var f = Math.Min(rect.W / pw, rect.H / ph); rect = new RectD(rect.X, rect.Y + rect.H - ph * f, pw * f, ph * f); }
        await EditOn(v, L.T("cmd.add.image"), d => PageEditor.AddImage(d, page, rect, data), page);
    }

    // Form einfügen mit Strich-/Füllfarbe und Strichstärke aus dem Stil des passenden Werkzeugs.
    private async Task AddShapeAt(DocumentView v, int page, RectD rect, PageEditor.Shape shape)
    {
        var tab = TabFor(v); if (tab is not null) Tools.Done(tab.ToolId);
        // Nothing is added only when both sides are under 2 pt, so a flat horizontal or vertical
        // line with one side near zero still goes in.
        if (rect.W < 2 && rect.H < 2) return;
        // The stroke and fill colours come from the drawing tool matching the shape. Rectangle is
        // the fallback for any other shape value.
        var st = Style(shape == PageEditor.Shape.Line ? "tool.line" : shape == PageEditor.Shape.Ellipse ? "tool.oval" : "tool.rectangle");
        var tool = shape == PageEditor.Shape.Ellipse ? "ellipse" : shape == PageEditor.Shape.Line ? "line" : "rect";
        // The stroke width is raised to at least 0.5 pt. The label key is built from the same
        // short shape name used in the command ids.
        await EditOn(v, L.T("cmd.add." + tool), d => PageEditor.AddShape(d, page, shape, rect, st.Rgb, st.FillRgb, Math.Max(0.5, st.Width)), page);
    }

    // QR-Code: Text abfragen; nur geklickt wird er 72 pt groß unter den Klickpunkt gesetzt.
    private async Task AddQrAt(DocumentView v, int page, RectD rect)
    {
        var tab = TabFor(v); if (tab is not null) Tools.Done(tab.ToolId);
        var text = await Dialogs.Input(L.T("cmd.add.qr"), L.T("addqr.text"), "https://");
        // Canceling the input or entering only whitespace adds nothing. If the prefilled text is
        // left as it is, it is used as the QR content.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (rect.W < 10 || rect.H < 10) rect = new RectD(rect.X, rect.Y - 72, 72, 72);   // von oben gesehen: QR unter dem Punkt
        await EditOn(v, L.T("cmd.add.qr"), d => PageEditor.AddQr(d, page, rect, text!.Trim()), page);
    }

    // === Seiten ===

    private void RegisterOrganize()
    {
        // The trailing delegates only enable a command when the document can be modified.
        Add("pages.insertfile", "insert-pages", () => InsertFromFile(), "Ctrl+Shift+I", () => CanModify);
        Add("pages.insertblank", "insert-blank", () => InsertBlank(), null, () => CanModify);
        Add("pages.insertimages", "from-images", () => InsertImages(), null, () => CanModify);
        Add("pages.insertscan", "scan", () => ScanInto(true), null, () => CanModify);
        Add("pages.insertclipboard", "paste", () => InsertClipboard(), null, () => CanModify);
        // Einfügen-Menü mit allen Quellen.
        Add("pages.insert", "insert-pages", null, null, null, null, false,
            new[] { "pages.insertfile", "pages.insertblank", "pages.insertimages", "pages.insertscan", "pages.insertclipboard" }, false, true, KeyScope.Document, "", true);
        // Deleting needs at least two pages, so the last page cannot be removed. A missing
        // document counts as zero pages and disables the command.
        Add("pages.delete", "delete-pages", () => DeletePages(), "Ctrl+Shift+D", () => CanModify && (Doc?.Doc.PageCount ?? 0) > 1);
        Add("pages.move", "move-pages", () => MovePages(), null, () => CanModify);
        // Extracting has no CanModify condition, unlike the other page edits here.
        Add("pages.extract", "extract-pages", () => ExtractPages(), "Ctrl+Shift+E");
        Add("pages.merge", "merge", () => CombineFiles(true), null, () => CanModify, searchWords: "kombinieren combine");
        // The four split commands share one dialog and differ only in the mode string it receives.
        Add("pages.splitranges", "split-doc", () => SplitDialog("ranges"));
        Add("pages.splitn", "split-doc", () => SplitDialog("every"));
        Add("pages.splitbookmarks", "split-doc", () => SplitDialog("bookmarks"));
        Add("pages.splitsize", "split-doc", () => SplitDialog("size"));
        Add("pages.split", "split-doc", null, null, null, null, false,
            new[] { "pages.splitranges", "pages.splitn", "pages.splitbookmarks", "pages.splitsize" });
        Add("pages.duplicate", "duplicate", () => DuplicatePages(), null, () => CanModify);
        Add("pages.replace", "replace-pages", () => ReplacePages(), null, () => CanModify);
        // Swapping and reversing need more than one page, the same rule as deleting.
        Add("pages.swap", "swap", () => SwapPages(), null, () => CanModify && (Doc?.Doc.PageCount ?? 0) > 1);
        Add("pages.reverse", "reverse", () => ReversePages(), null, () => CanModify && (Doc?.Doc.PageCount ?? 0) > 1);
        Add("pages.rotate", "rotate-pages", () => RotatePagesDialog(), "Ctrl+Shift+R", () => CanModify);
        Add("pages.rotatecw", "rotate-cw", () => RotateSelected(90), null, () => CanModify);
        Add("pages.rotateccw", "rotate-ccw", () => RotateSelected(-90), null, () => CanModify);
        Add("pages.crop", "crop", () => CropDialog(), "Ctrl+Shift+T", () => CanModify);
        Add("pages.resize", "resize-pages", () => ResizeDialog(), null, () => CanModify);
        Add("pages.margins", "margins", () => MarginsDialog(), null, () => CanModify);
        // Markierungen: Wasserzeichen, Hintergrund, Kopf-/Fußzeile, Bates-Nummern - je Hinzufügen und Entfernen.
        Add("marks.watermark.add", "watermark", () => WatermarkDialog(false), null, () => CanModify);
        Add("marks.watermark.remove", "delete", () => RemoveMarks(MarkKind.Watermark), null, () => CanModify);
        Add("marks.watermark", "watermark", null, null, null, null, false,
            new[] { "marks.watermark.add", "marks.watermark.remove" }, false, true, KeyScope.Document, "", true);
        Add("marks.background.add", "background", () => BackgroundDialog(), null, () => CanModify);
        Add("marks.background.remove", "delete", () => RemoveMarks(MarkKind.Background), null, () => CanModify);
        Add("marks.background", "background", null, null, null, null, false,
            new[] { "marks.background.add", "marks.background.remove" }, false, true, KeyScope.Document, "", true);
        Add("marks.headerfooter.add", "header-footer", () => HeaderFooterDialog(false), null, () => CanModify);
        Add("marks.headerfooter.remove", "delete", () => RemoveMarks(MarkKind.HeaderFooter), null, () => CanModify);
        Add("marks.headerfooter", "header-footer", null, null, null, null, false,
            new[] { "marks.headerfooter.add", "marks.headerfooter.remove" }, false, true, KeyScope.Document, "", true);
        Add("marks.bates.add", "bates", () => HeaderFooterDialog(true), null, () => CanModify);
        Add("marks.bates.remove", "delete", () => RemoveMarks(MarkKind.Bates), null, () => CanModify);
        Add("marks.bates.multi", "bates", () => BatesMultipleFiles(), null, null, null, false, null, false, false);
        Add("marks.bates", "bates", null, null, null, null, false,
            new[] { "marks.bates.add", "marks.bates.remove", "marks.bates.multi" }, false, true, KeyScope.Document, "", true);
        Add("marks.numberpages", "number-pages", () => PageLabelsDialog(), null, () => CanModify);
    }

    // Ausgewählte Seiten: Miniatur-Auswahl, sonst die angezeigte Seite.
    private List<int> SelectedPages() => _w.Left.Pane<ThumbnailsPane>()?.SelectedPages() is { Count: > 0 } sel ? sel
        : View is not null ? [View.CurrentPage] : [];

    // Seitenliste als Bereichstext fürs Dialogfeld.
    private static string RangeText(List<int> pages) => PageRanges.Format(pages);

    // Seitenwahl per Dialogfeld, vorbelegt mit der Miniatur-Auswahl.
    private async Task<List<int>?> AskPages(string id, string title, string? note = null)
    {
        // There is no dialog without a view. Null means no view, or that the user canceled.
        if (View is null) return null;
        var sel = SelectedPages();
        var d = new FormDialog(id + "-pages", title);
        if (note is not null) d.Note(note);
        // The range text is filled in only when more than one page is selected. For a single page
        // the field is left to its own default based on the current page.
        d.Pages("pages", View.PageCount, View.CurrentPage, true,
            sel.Count > 1 ? RangeText(sel) : null);
        var v = await d.ShowAsync();
        // The as-cast yields null if the field value is not a List<int>.
        return v?["pages"] as List<int>;
    }

    // Seiten einer Datei einfügen — Auswahl und Zielposition im Dialogfeld
    private async Task InsertFromFile()
    {
        var view = View;
        if (view is null) return;
        var path = await Dialogs.PickFile(".pdf");
        if (path is null) return;
        var other = await System.IO.File.ReadAllBytesAsync(path);
        int otherCount;
        // Counting runs on the thread pool. Only reader and invalid-operation errors become a
        // message, and any other exception propagates.
        try { otherCount = await Task.Run(() => PageOps.Count(other)); }
        catch (Exception ex) when (ex is PdfReaderException or InvalidOperationException) { await Dialogs.Message(L.T("err.open"), ex.Message); return; }
        var dialog = new FormDialog("insertpages", L.T("cmd.pages.insertfile"))
            .Note(System.IO.Path.GetFileName(path) + " · " + L.F("pages.count", otherCount))
            .Text("range", L.T("pages.fromfile"), "1-" + otherCount)
            .Destination("at", view.PageCount, view.CurrentPage);
        // The same parser with the same page count checks the text before the dialog closes, so
        // the Parse call after it runs on text that passed TryParse.
        dialog.Validate = v => PageRanges.TryParse(v.S("range"), otherCount, out _) ? null : L.T("pages.invalid");
        var vals = await dialog.ShowAsync();
        if (vals is null) return;
        var pages = PageRanges.Parse(vals.S("range"), otherCount);
        var at = (int)vals["at"]!;
        // The view is read again after the awaits, and only a successful insert moves it to the
        // insertion position.
        if (await Edit(L.T("cmd.pages.insertfile"), b => PageOps.Insert(b, other, pages, at)))
            View?.GoToPage(at);
    }
}
