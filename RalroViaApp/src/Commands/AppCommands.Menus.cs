/*
 * Registers the command registry's menus and submenus and implements the handlers behind several
 * of them: web-link edits, eraser strokes, zoom to selection, deleting empty pages, printing,
 * preferences and text-selection markup. Document changes go through Edit, which receives a title,
 * a transform of the document value b and a ChangeInfo describing what changed. Counts produced
 * inside a transform are copied into a local so a toast can report them afterwards. Menu entries
 * are built with Add, where a null action plus an array of child ids defines a submenu, and Later
 * is then applied to selected child ids.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalroVia.App.Features;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Annotations;
using RalroVia.Core.Model;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    private async Task LinkUrls()
    {
        // Edit's transform can only return the new document, so the link count is copied out
        // through this captured local.
        int added = 0;
        // The success toast appears only when Edit reports true; otherwise the count is never
        // shown.
        if (await Edit(L.T("cmd.links.urls"), b =>
            {
                var (result, count) = Links.LinkUrls(b);
                added = count;
                return result;
            }, ChangeInfo.All))
            _w.Toast(L.F("links.added", added), InfoBarSeverity.Success);
    }

    private async Task RemoveWebLinks()
    {
        // A declined confirmation returns before any edit is attempted.
        if (!await Dialogs.Confirm(L.T("cmd.links.removeweb"), L.T("links.remove.text"),
            L.T("cmd.edit.delete"))) return;
        // Filled in by the transform below, like the count in LinkUrls.
        int removed = 0;
        if (await Edit(L.T("cmd.links.removeweb"), b =>
            {
                var (result, count) = Links.RemoveWebLinks(b);
                removed = count;
                return result;
            }, ChangeInfo.All))
            _w.Toast(L.F("links.removed", removed), InfoBarSeverity.Success);
    }

    /// <summary>Eraser.</summary>
    public async Task Erase(DocumentView view, int page,
        List<(int Index, List<List<PointD>> Strokes)> changes)
    {
        // An annotation whose remaining stroke list is empty is deleted outright; any other is
        // rewritten with its remaining strokes. For example, changes [(3, []), (5, [[p1, p2]])]
        // give del = [(page, 3)] and upd = [(5, [[p1, p2]])].
        var del = changes.Where(c => c.Strokes.Count == 0).Select(c => (page, c.Index)).ToList();
        var upd = changes.Where(c => c.Strokes.Count > 0).ToList();
        // ChangeInfo.ForAnnots(page) reports the change as limited to the annotations of this one
        // page.
        await Edit(L.T("cmd.tool.eraser"), b =>
        {
            // Each update is a separate AnnotWriter.Update call applied to the result of the
            // previous one, and all updates run before the delete step.
            foreach (var (idx, strokes) in upd)
                b = AnnotWriter.Update(b, [(page, idx)], s => s with
                    { Ink = strokes.Select(st => (IReadOnlyList<PointD>)st).ToList() });
            // The delete call is skipped when no annotation lost all its strokes.
            if (del.Count > 0) b = AnnotWriter.Delete(b, del);
            return b;
        }, ChangeInfo.ForAnnots(page));
    }

    private void RegisterMenus()
    {
        // Entries with a null action and an array of child ids form a submenu; the children are
        // ids of commands, and "-" entries split the items into groups.
        Add("edit.clipboard", "clipboard", null, null, null, null, false, new[] { "edit.cut", "edit.copy", "edit.paste", "edit.pasteplain" });
        Later("edit.pasteplain", "paste", true);
        Add("find.menu", "find", null, null, null, null, false, new[] { "find.find", "find.searchpane" });
        // Edit submenu: filters that switch the edit tool between all objects, text, images and shapes.
        Add("editobj.all", "edit-objects", () => EditFilter("all"), null, null, () => _editFilter == "all");
        // These filter items pass their condition in the sixth slot rather than the fifth slot
        // that view.zoomsel and tabs.sort use; it compares against _editFilter, which EditFilter
        // sets.
        Add("editobj.text", "edit-text", () => EditFilter("text"), null, null, () => _editFilter == "text");
        Add("editobj.images", "add-image", () => EditFilter("images"), null, null, () => _editFilter == "images");
        Add("editobj.shapes", "add-shape", () => EditFilter("shapes"), null, null, () => _editFilter == "shapes");
        Add("add.menu", "add-shape", null, null, null, null, false, new[]
        {
            "add.text", "add.image", "add.qr", "-",
            "add.rect", "add.ellipse", "add.line",
        });
        // Selection menu: object-level and region actions for the current selection.
        Add("selection.menu", "select-object", null, null, null, null, false, new[]
        {
            "edit.cut", "edit.copy", "edit.delete", "arr.transform", "arr.duplicate", "-",
            "sel.region", "sel.cut", "sel.delete", "edit.deselect", "-",
            "view.zoomsel", "-", "stamp.fromsel", "doc.fromsel", "ocr.region", "links.barcoderegion",
        });
        // Each tuple pairs a child id with the key passed to Later for it.
        foreach (var (id, key) in new[] { ("sel.region", "snapshot"), ("sel.cut", "cut"), ("sel.delete", "delete"),
            ("stamp.fromsel", "stamp"), ("doc.fromsel", "new-doc"), ("ocr.region", "ocr"), ("links.barcoderegion", "qr") })
            Later(id, key, true);
        // Tab?. yields null when no tab is open, and a lifted comparison of null with 0 is false,
        // so the command is unavailable without a tab or with no selected annotations.
        Add("view.zoomsel", "zoom-tool", () => ZoomToSelection(), "Ctrl+Shift+1",
            () => Tab?.SelectedAnnots.Count > 0);
        // Tools menu: the "Other Tools" group; each item is registered elsewhere and only nested here.
        Add("tools.other", "select-comments", null, null, null, null, false, new[]
        {
            "tool.selectcomments", "tool.snapshot", "edit.clipboard", "find.menu", "-",
            "view.actualsize", "view.fitpage", "view.fitwidth", "view.fitvisible", "tool.zoom",
        });
        Add("view.split", "split", null, null, null, null, false, new[]
        {
            "view.splith", "view.splitv", "view.splitspread", "-", "view.splitnone",
        });
        Add("tabs.menu", "copy", null, null, null, null, false, new[]
            { "file.open", "tabs.moveto", "tabs.movemulti", "tabs.distribute", "tabs.mergegroup",
              "tabs.mergewindow", "tabs.sort", "-", "file.closeall", "tabs.closeothers", "file.close",
              "tabs.reopen", "-", "file.savesession", "file.opensession" }, false, false);
        foreach (var id in new[] { "tabs.moveto", "tabs.movemulti", "tabs.distribute", "tabs.mergegroup", "tabs.mergewindow" })
            Later(id, "copy", true);
        // Sorting tabs and closing the others are only available with more than one open document.
        Add("tabs.sort", "copy", () => _w.SortTabs(), null, () => _w.Docs.Count > 1);
        Add("tabs.closeothers", "close", () => _w.CloseOthers(), null, () => _w.Docs.Count > 1);
        Add("panes.menu", "pane", null, null, null, null, false, new[]
            { "pane.bookmarks", "pane.thumbnails", "pane.comments", "pane.attachments", "pane.fields",
              "pane.signatures", "pane.layers", "pane.content", "pane.destinations", "pane.links",
              "pane.tags", "pane.order", "access.check", "access.report", "-", "tool.loupe",
              "view.panzoom", "stamp.palette", "comments.styles", "review.spellcheck", "pane.recovery", "pane.history",
              "pane.search", "-", "pane.properties", "-", "pane.reset" }, false, false);
        foreach (var id in new[] { "pane.destinations", "pane.links", "pane.tags", "pane.order", "pane.recovery", "pane.history" })
            Later(id, "pane", true);
        Add("ui.theme", "theme", null, null, null, null, false, new[]
            { "ui.system", "ui.light", "ui.dark", "ui.black", "ui.customtheme", "-",
              "view.overridecolors", "view.darkpage" }, false, false);
        Later("ui.black", "theme", false);
        Later("ui.customtheme", "theme", false);
        Add("comments.show", "show-comments", null, null, null, null, false, new[]
        {
            "comments.showall", "comments.hideall", "comments.showhidden", "comments.showlayers", "-",
            "comments.bytype", "comments.byauthor", "comments.bycheck", "comments.bystatus", "-",
            "comments.openpopups", "comments.opennonempty", "comments.closepopups",
        });
        foreach (var id in new[] { "comments.showhidden", "comments.showlayers", "comments.bytype",
            "comments.byauthor", "comments.bycheck", "comments.bystatus", "comments.openpopups",
            "comments.opennonempty" })
            Later(id, "show-comments", true);
        // Closing popups is only available while NotePopup reports an open popup.
        Add("comments.closepopups", "hide-comments", () => NotePopup.CloseOpen(), null, () => NotePopup.IsOpen);
        // Review tab: Highlight/Underline/Strikeout are the text-selection markup commands
        // (they apply to the selected text).
        Add("review.addcomments", "show-comments", null, null, null, null, false, new[]
        {
            "tool.note", "textsel.highlight", "textsel.underline", "textsel.strikeout",
        });
        Add("comments.delete", "delete", null, null, null, null, false, new[]
            { "comments.deletesel", "comments.deletevisible", "comments.deleteall" });
        Later("comments.deletevisible", "delete", true);
        Add("comments.flatten", "flatten", null, null, null, null, false, new[]
            { "comments.flattensel", "comments.flattenall" });
        Add("freesign.placeholder", "field-signature", null, null, null, null, false, new[]
        {
            "placeholder.signature", "placeholder.initials", "placeholder.date",
            "placeholder.title", "placeholder.company", "placeholder.name", "placeholder.email",
        });
        // Builds "placeholder.title" through "placeholder.email"; the signature, initials and date
        // placeholders are not passed to Later.
        foreach (var type in new[] { "title", "company", "name", "email" })
            Later("placeholder." + type, "field-signature", true);
        Add("pages.insert", "insert-pages", null, null, null, null, false, new[]
                { "pages.insertfile", "pages.insertblank", "pages.insertclipboard", "pages.insertimages", "pages.insertscan",
                  "pages.inserttext", "pages.insertrtf" }, false, true, KeyScope.Document, "", true);
        Later("pages.inserttext", "insert-pages", true);
        Later("pages.insertrtf", "insert-pages", true);
        Add("pages.deletemenu", "delete-pages", null, null, null, null, false, new[] { "pages.delete", "pages.deleteempty" });
        // With no document the ?? 0 fallback makes the count 0, so the command is unavailable; a
        // single-page document is excluded too.
        Add("pages.deleteempty", "delete-pages", () => DeleteEmptyPages(), null,
            () => CanModify && (Doc?.Doc.PageCount ?? 0) > 1);
        Add("pages.split", "split-doc", null, null, null, null, false, new[] { "pages.splitdoc", "pages.splitpages", "pages.splitguides" });
        Add("pages.splitdoc", "split-doc", null, null, null, null, false, new[]
                { "pages.splitranges", "pages.splitn", "pages.splitbookmarks", "pages.splitsize" });
        Later("pages.splitpages", "split-doc", true);
        Later("pages.splitguides", "split-doc", true);
        Add("pages.cropmenu", "crop", null, null, null, null, false,
            new[] { "pages.crop", "pages.croptool", "pages.removecropped", "pages.cropwhite" });
        Later("pages.croptool", "crop", true);
        Later("pages.removecropped", "crop", true);
        Later("pages.cropwhite", "crop", true);
        // Prepare-section menus: watermark / background / header-footer / Bates groups.
        Add("marks.watermark", "watermark", null, null, null, null, false,
            new[] { "marks.watermark.add", "marks.watermark.remove", "marks.manage" }, false, true, KeyScope.Document, "", true);
        Add("marks.background", "background", null, null, null, null, false,
            new[] { "marks.background.add", "marks.background.remove", "marks.manage" }, false, true, KeyScope.Document, "", true);
        Add("marks.headerfooter", "header-footer", null, null, null, null, false,
            new[] { "marks.headerfooter.add", "marks.headerfooter.remove", "marks.manage" }, false, true, KeyScope.Document, "", true);
        Add("marks.bates", "bates", null, null, null, null, false,
            new[] { "marks.bates.add", "marks.bates.multi", "marks.bates.remove", "marks.manage" }, false, true, KeyScope.Document, "", true);
        Later("marks.manage", "settings", true);
        Add("convert.frommenu", "from-files", null, null, null, null, false, new[]
            { "convert.combine", "convert.portfolio", "convert.fromtext", "convert.frommarkdown",
              "convert.fromcsv", "convert.fromrtf", "convert.fromweb", "convert.fromemail",
              "convert.fromimages", "convert.clipboard" }, false, false);
        foreach (var id in new[] { "convert.portfolio", "convert.fromtext", "convert.frommarkdown",
            "convert.fromcsv", "convert.fromrtf", "convert.fromweb", "convert.fromemail" })
            Later(id, "from-files", false);
    }

    private void EditFilter(string filter)
    {
        // The filter string is what the editobj condition lambdas compare against.
        _editFilter = filter;
        // "text" selects the text-editing tool; every other filter uses the object-editing tool.
        Tools.Select(filter == "text" ? "tool.edittext" : "tool.editobjects");
        // Tells the registry that state its conditions read has changed.
        _reg.NotifyStateChanged();
    }

    /// <summary>Fits the view to the bounds of the selected objects on the page of the first
    /// selected object.</summary>
    private void ZoomToSelection()
    {
        // Returns quietly without a tab, a view or any selected annotation.
        if (Tab is not { } t || View is not { } v || t.SelectedAnnots.Count == 0) return;
        var page = t.SelectedAnnots[0].Page;
        // Only annotations on the first selected annotation's page count; the list is never empty
        // because that first annotation qualifies.
        var rects = t.SelectedAnnots.Where(a => a.Page == page).Select(a => a.Info.Rect).ToList();
        // Union of the rects: smallest X and Y, largest Right and MaxY. Rects with X 10, Y 20,
        // Right 40, MaxY 60 and X 50, Y 5, Right 60, MaxY 15 give RectD(10, 5, 50, 55).
        double x = rects.Min(r => r.X), y = rects.Min(r => r.Y);
        double r2 = rects.Max(r => r.Right), b = rects.Max(r => r.MaxY);
        v.ZoomToPdfRect(page, new RectD(x, y, r2 - x, b - y));
    }

    private async Task DeleteEmptyPages()
    {
        // Uses the document of the current tab's session.
        if (Tab is not { } t) return;
        var doc = t.Session.Doc;
        // Every page is tested with IsPageEmpty inside PdfiumThread.Run while Busy shows progress;
        // the result is the list of empty page indices.
        var empty = await _w.Busy(L.T("cmd.pages.deleteempty"),
            () => PdfiumThread.Run(() => Enumerable.Range(0, doc.PageCount)
                .Where(p => doc.IsPageEmpty(p)).ToList()));
        // No empty pages ends with a success toast and no edit.
        if (empty.Count == 0) { _w.Toast(L.T("pages.noempty"), InfoBarSeverity.Success); return; }
        // If every page is empty, deleting them would leave no pages, so a message is shown
        // instead.
        if (empty.Count >= doc.PageCount)
        { await Dialogs.Message(L.T("cmd.pages.deleteempty"), L.T("pages.cannotdeleteall")); return; }
        // The confirmation text carries the count and the pages formatted by PageRanges.Format.
        if (!await Dialogs.Confirm(L.T("cmd.pages.deleteempty"),
            L.F("pages.deleteempty.confirm", empty.Count, PageRanges.Format(empty)),
            L.T("cmd.pages.delete"))) return;
        // The same index list found by the scan is passed to PageOps.Delete.
        await Edit(L.T("cmd.pages.deleteempty"), b => PageOps.Delete(b, empty));
    }

    /// <summary>The Print dialog. A document that forbids printing must first be unlocked with
    /// the owner password.</summary>
    private async Task Print()
    {
        // Does nothing without an open tab.
        if (Tab is not { } tab) return;
        // UnlockOwner is only called for an encrypted document that disallows printing; if it
        // returns false the dialog never opens.
        if (tab.Session.Security.Encrypted && !tab.Session.Security.MayPrint
            && !await UnlockOwner(tab)) return;
        await new PrintDialog(_w, tab).ShowAsync();
    }

    /// <summary>The Settings window.</summary>
    private Task Preferences() =>
        new PreferencesDialog(_w).ShowAsync(null);

    private void RegisterMisc()
    {
        // All three text-markup commands are available only when the document can be modified and
        // the current tool holds a text selection.
        Add("textsel.highlight", "highlight", () => MarkupSelection("tool.highlight", AnnotSubtype.Highlight),
            null, () => CanModify && HasTextSelection());
        Add("textsel.underline", "underline", () => MarkupSelection("tool.underline", AnnotSubtype.Underline),
            null, () => CanModify && HasTextSelection());
        Add("textsel.strikeout", "strikeout", () => MarkupSelection("tool.strikeout", AnnotSubtype.StrikeOut),
            null, () => CanModify && HasTextSelection());
    }

    /// <summary>
    /// True only when the tab's current tool is a SelectTextTool with a selection.
    /// </summary>
    private bool HasTextSelection() =>
        Tab is { } t && Tools.Current(t) is SelectTextTool s && s.HasSelection;

    /// <summary>Apply the selected text as markup annotations.</summary>
    private async Task MarkupSelection(string toolId, AnnotSubtype type)
    {
        // Repeats the HasTextSelection conditions, and also needs the tool itself to read the
        // quads.
        if (Tab is not { } tab || Tools.Current(tab) is not SelectTextTool sel || !sel.HasSelection) return;
        var style = Style(toolId);
        // One annotation spec per entry of SelectedQuads; entries with no quads are dropped.
        // Colour and opacity come from the style of the tool id.
        var specs = sel.SelectedQuads().Where(q => q.Quads.Count > 0)
            .Select(q => new AnnotSpec
            {
                Subtype = type, Page = q.Page, Quads = q.Quads, Color = style.Rgb, Opacity = style.Opacity,
                // Optionally copy the selected text into the markup's contents, lines joined
                // with a space.
                Author = Author, Contents = Settings.Current.CopyTextToMarkup
                    ? string.Join(" ", q.Text.Split(new[] { '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries)).Trim() : "",
                Subject = L.T("cmd." + toolId), PageRotation = tab.Session.Doc.Geometry[q.Page].Rotation,
            }).ToList();
        // The selection is cleared before the annotations are created, even when no specs remain.
        sel.Clear();
        // Create is only called when at least one spec survived, using the tab's active view.
        if (specs.Count > 0) await Create(tab.ActiveView!, toolId, specs);
    }
}
