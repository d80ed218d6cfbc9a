/*
 * Page-level commands for the open document: inserting, deleting, moving, extracting, duplicating,
 * replacing, swapping, reversing, rotating, cropping, resizing, adding margins to pages and
 * combining PDF files. Most commands collect options through a FormDialog or file picker and then
 * convert the answers, such as 1-based page numbers to 0-based indices and millimetres to points.
 * They then hand Edit a lambda that turns the document bytes into new bytes. Extracting and
 * combining into a new document instead write files or open a new document from the produced
 * bytes.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Model;
using RalroVia.Core.Ops;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    // MARK: - Pages

    async Task InsertBlank()
    {
        if (View is not { } v) return;
        // The current page's geometry supplies the width and height used when the "same" size
        // option is kept.
        var g = v.Session.Doc.Geometry[v.CurrentPage];
        var r = await new FormDialog("insertblank", L.T("cmd.pages.insertblank")).Choice("size", L.T("pages.size"),
                new[] { ("same", L.T("pages.samesize")) }.Concat(PageOps.PaperSizes.Select(p => (p.Name, p.Name))), "same")
            .Radio("orient", L.T("pages.orientation"), new[] { ("portrait", L.T("pages.portrait")), ("landscape", L.T("pages.landscape")) }, "portrait")
            .Number("count", L.T("pages.howmany"), 1, 1, 500).Destination("at", v.PageCount, v.CurrentPage).ShowAsync();
        // A null result from the dialog ends the command with no change.
        if (r == null) return;
        var (w, h) = (g.Width, g.Height);
        // When no paper size matches, as with "same", the default element has a null Name, so the
        // current page's width and height stay in use.
        var size = PageOps.PaperSizes.FirstOrDefault(p => p.Name == r.S("size"));
        if (size.Name != null)
        {
            (w, h) = (size.W, size.H); if (r.S("orient") == "landscape") (w, h) = (h, w);
        }
        // The destination index is also the index of the first inserted page, which is why it is
        // reused for GoToPage.
        var at = (int)r["at"];
        // GoToPage runs only when Edit reports success.
        if (await Edit(L.T("cmd.pages.insertblank"), b => PageOps.InsertBlank(b, at, r.I("count"), w, h)))
            View?.GoToPage(at);
    }

    async Task InsertImages()
    {
        if (View is not { } v) return;
        var files = await Dialogs.PickFiles(true, new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" });
        if (files.Count == 0) return;
        // All image files are read and converted on a background thread inside the busy indicator;
        // a file that cannot be read throws here, before any edit starts.
        var imagesPdf = await _w.Busy(L.T("busy.images"), () => Task.Run(() =>
            ImagesToPdf.Build(files.Select(File.ReadAllBytes).ToList(), new ImagesToPdf.Options())));
        var at = v.CurrentPage + 1;     // after the current page
        if (await Edit(L.T("cmd.pages.insertimages"), b => PageOps.Insert(b, imagesPdf, at: at)))
            View?.GoToPage(at);
    }

    async Task DeletePages()
    {
        var p = await AskPages("delete", L.T("cmd.pages.delete"));
        if (p == null || p.Count == 0) return;
        // Removing every page is refused with a message, so at least one page always remains.
        if (p.Count >= View!.PageCount) { await Dialogs.Message(L.T("cmd.pages.delete"), L.T("pages.cannotdeleteall")); return; }
        await Edit(L.T("cmd.pages.delete"), b => PageOps.Delete(b, p));
    }

    async Task MovePages()
    {
        if (View is not { } v) return;
        var sel = SelectedPages();
        var r = await new FormDialog("movepages", L.T("cmd.pages.move"))
            .Pages("pages", v.PageCount, v.CurrentPage, true, sel.Count > 1 ? RangeText(sel) : null)
            .Destination("at", v.PageCount, v.CurrentPage, allowEnd: false).ShowAsync();
        if (r == null || r["pages"] is not List<int> pages || pages.Count == 0) return;
        // Moves the destination from the original numbering into the numbering left once the moved
        // pages are taken out: moving pages 0 and 1 before index 5 gives target 3, because the two
        // earlier pages no longer count.
        var target = (int)r["at"]; target -= pages.Count(p => p < target);
        await Edit(L.T("cmd.pages.move"), b => PageOps.Move(b, pages, target));
    }

    /// <summary>
    /// Applies the same index adjustment as MovePages but takes the pages and position directly,
    /// with no dialog; an empty list is not filtered out here.
    /// </summary>
    public async Task MovePagesTo(List<int> pages, int insertBefore)
    {
        var target = insertBefore - pages.Count(p => p < insertBefore);
        await Edit(L.T("cmd.pages.move"), b => PageOps.Move(b, pages, target));
    }

    async Task ExtractPages()
    {
        if (Tab == null || View is not { } v) return;
        var sel = SelectedPages();
        var r = await new FormDialog("extract", L.T("cmd.pages.extract"))
            .Pages("pages", v.PageCount, v.CurrentPage, true, sel.Count > 1 ? RangeText(sel) : null)
            .Radio("as", L.T("extract.as"), new[] { ("one", L.T("extract.one")), ("separate", L.T("extract.separate")) }, "one")
            .Check("delete", L.T("extract.delete"), false).Check("open", L.T("extract.open"), true)
            .Output("out", "{Dateiname} - " + L.T("summary.page") + " {Seite}").ShowAsync();
        if (r == null || r["pages"] is not List<int> pages || pages.Count == 0) return;
        // The session bytes are captured once, so every extracted file comes from the same
        // document state.
        var bytes = Tab.Session.Bytes;
        var baseName = Path.GetFileNameWithoutExtension(Tab.Session.DisplayName);
        if (r.S("as") == "separate")
        {
            // A null folder ends the command before anything is written.
            var folder = OutFolder(r, "out"); if (folder == null) return;
            var file = Tab.Session.FilePath ?? Tab.Session.DisplayName;
            var count = v.PageCount;
            var made = await _w.Busy(L.T("cmd.pages.extract"), () => Task.Run(() =>
            {
                var list = new List<string>(); var k = 0;
                foreach (var p in pages)
                {
                    // OutName receives a 1-based running counter, the 1-based page number, the
                    // total page count and a fallback name such as "Report - 3" for page index 2.
                    var name = OutName(r, "out", file, ++k, p + 1, count, $"{baseName} - {p + 1}");
                    var path = Path.Combine(folder, name + ".pdf");
                    // Each selected page becomes its own single-page PDF, and File.WriteAllBytes
                    // overwrites an existing file of the same name.
                    File.WriteAllBytes(path, PageOps.Extract(bytes, new[] { p }));
                    list.Add(path);
                }
                return list;
            }));
            _w.Toast(L.F("extract.done", pages.Count, folder), InfoBarSeverity.Success);
            await AfterOutput(r, "out", made);
        }
        else
        {
            // In "one" mode all selected pages go into a single PDF, which is either opened as a
            // new document or saved to a chosen path.
            var data = await Task.Run(() => PageOps.Extract(bytes, pages));
            if (r.B("open")) await _w.OpenBytesAsync(data, name: $"{baseName} ({L.T("pages.pages")} {RangeText(pages)}).pdf");
            else
            {
                var path = await Dialogs.SaveFile(baseName + " (" + RangeText(pages) + ").pdf", "PDF", ".pdf");
                // Cancelling the save dialog returns here, so the optional deletion below is
                // skipped as well.
                if (path == null) return; await File.WriteAllBytesAsync(path, data);
            }
        }
        // Deletion runs only after the output step and only when some pages would remain; choosing
        // every page skips the deletion without a message.
        if (r.B("delete") && pages.Count < v.PageCount)
            await Edit(L.T("cmd.pages.delete"), b => PageOps.Delete(b, pages));
    }

    async Task DuplicatePages()
    {
        var p = await AskPages("duplicate", L.T("cmd.pages.duplicate"));
        // Unlike DeletePages, an empty selection is not filtered out before the edit.
        if (p == null) return;
        await Edit(L.T("cmd.pages.duplicate"), b => PageOps.Duplicate(b, p));
    }

    async Task ReplacePages()
    {
        if (View is not { } v) return;
        var file = await Dialogs.PickFile(".pdf"); if (file == null) return;
        var other = await File.ReadAllBytesAsync(file);
        // The other file's page count bounds the ranges that may be entered for it.
        var otherCount = await Task.Run(() => PageOps.Count(other));
        var form = new FormDialog("replacepages", L.T("cmd.pages.replace"))
            .Text("pages", L.T("replace.these"), RangeText(SelectedPages()))
            .Text("with", L.F("replace.with", Path.GetFileName(file)), "1");
        // Validation returns null when both ranges parse and have equal length, otherwise an error
        // text; "2-4" with "1-3" passes, because the pages are paired one to one.
        form.Validate = vals => PageRanges.TryParse(vals.S("pages"), v.PageCount, out var a)
            && PageRanges.TryParse(vals.S("with"), otherCount, out var b) && a.Count == b.Count
            ? null : L.T("replace.mismatch");
        var r = await form.ShowAsync(); if (r == null) return;
        // The ranges are parsed again from the accepted values, which validation has already
        // checked.
        var pages = PageRanges.Parse(r.S("pages"), v.PageCount);
        var with = PageRanges.Parse(r.S("with"), otherCount);
        await Edit(L.T("cmd.pages.replace"), b => PageOps.Replace(b, pages, other, with));
    }

    async Task SwapPages()
    {
        if (View is not { } v) return;
        var sel = SelectedPages();
        // The defaults are the first selected page, or else the current page, and the second
        // selected page, or else the next page clamped to the last one; the dialog shows 1-based
        // numbers.
        var r = await new FormDialog("swap", L.T("cmd.pages.swap"))
            .Number("a", L.T("swap.a"), (sel.Count > 0 ? sel[0] : v.CurrentPage) + 1, 1, v.PageCount)
            .Number("b", L.T("swap.b"), (sel.Count > 1 ? sel[1] : Math.Min(v.PageCount - 1, v.CurrentPage + 1)) + 1, 1, v.PageCount).ShowAsync();
        // Swapping a page with itself is treated as nothing to do.
        if (r == null || r.I("a") == r.I("b")) return;
        // The 1-based numbers from the dialog are turned into 0-based indices here.
        await Edit(L.T("cmd.pages.swap"), b => PageOps.Swap(b, r.I("a") - 1, r.I("b") - 1));
    }

    async Task ReversePages()
    {
        if (View == null) return;
        var p = await AskPages("reverse", L.T("cmd.pages.reverse"));
        // Fewer than two pages leaves no order to reverse.
        if (p == null || p.Count < 2) return;
        await Edit(L.T("cmd.pages.reverse"), b => PageOps.Reverse(b, p));
    }

    async Task RotatePagesDialog()
    {
        if (View is not { } v) return;
        var r = await new FormDialog("rotate", L.T("cmd.pages.rotate"))
            .Radio("dir", L.T("rotate.direction"), new[] { ("90", L.T("rotate.cw")), ("-90", L.T("rotate.ccw")), ("180", L.T("rotate.180")) }, "90")
            .Pages("pages", v.PageCount, v.CurrentPage).ShowAsync();
        if (r == null) return;
        // The degrees come from the radio values, so they are always 90, -90 or 180.
        var pages = (List<int>)r["pages"]; var deg = int.Parse(r.S("dir"));
        await Edit(L.T("cmd.pages.rotate"), b => PageOps.Rotate(b, pages, deg));
    }

    async Task RotateSelected(int deg)
    {
        // Rotates the current selection directly without a dialog; an empty selection does
        // nothing.
        var pages = SelectedPages(); if (pages.Count == 0) return;
        await Edit(L.T("cmd.pages.rotate"), b => PageOps.Rotate(b, pages, deg));
    }

    async Task CropDialog()
    {
        if (View is not { } v) return;
        var r = await new FormDialog("crop", L.T("cmd.pages.crop"))
            .Radio("mode", L.T("crop.mode"),
                new[] { ("margins", L.T("crop.margins")), ("auto", L.T("crop.auto")), ("draw", L.T("crop.draw")), ("remove", L.T("crop.remove")) }, "margins")
            .Number("left", L.T("margin.left") + " (mm)", 10, 0, 500, decimals: 1).Number("top", L.T("margin.top") + " (mm)", 10, 0, 500, decimals: 1)
            .Number("right", L.T("margin.right") + " (mm)", 10, 0, 500, decimals: 1).Number("bottom", L.T("margin.bottom") + " (mm)", 10, 0, 500, decimals: 1)
            .Pages("pages", v.PageCount, v.CurrentPage).ShowAsync();
        if (r == null) return;
        var pages = (List<int>)r["pages"]; var mode = r.S("mode");
        switch (mode)
        {
            case "auto":
                await Edit(L.T("cmd.pages.crop"), b => PageOps.AutoCrop(b, pages)); break;
            case "remove":
                // Removal is expressed as a null rectangle for every selected page.
                await Edit(L.T("cmd.pages.crop"), b => PageOps.Crop(b, pages, _ => null)); break;
            case "draw":
                _w.Toast(L.T("crop.drawhint"));
                // Draw mode only installs a rectangle tool on each view of the tab; the crop
                // happens later, when a rectangle is drawn, after this method has returned.
                foreach (var view in Tab!.Views)
                {
                    view.SetTool(new RectTool("crop", async (vv, page, rect, _) =>
                    {
                        // Tools.Apply runs before the size check, so it also runs when the
                        // rectangle is rejected.
                        Tools.Apply(Tab);
                        // Rectangles 10 units or smaller on either side are ignored; an accepted
                        // rectangle is applied to every selected page, whatever page it was drawn
                        // on.
                        if (rect.W > 10 && rect.H > 10)
                            await Edit(L.T("cmd.pages.crop"), b => PageOps.Crop(b, pages, _ => rect));
                    }, true));
                }
                break;
            // The default case covers the "margins" mode.
            default:
                // Margins are in mm in the UI; PageOps.CropMargins takes points.
                await Edit(L.T("cmd.pages.crop"), b => PageOps.CropMargins(b, pages, r.D("left") * PdfShape.MmToPt, r.D("top") * PdfShape.MmToPt, r.D("right") * PdfShape.MmToPt, r.D("bottom") * PdfShape.MmToPt));
                break;
        }
    }

    async Task ResizeDialog()
    {
        if (View is not { } v) return;
        var r = await new FormDialog("resize", L.T("cmd.pages.resize"))
            .Choice("size", L.T("pages.size"), PageOps.PaperSizes.Select(p => (p.Name, p.Name)).ToList(), "A4")
            .Check("scale", L.T("resize.scale"), true).Check("orient", L.T("resize.keeporientation"), true)
            .Pages("pages", v.PageCount, v.CurrentPage).ShowAsync();
        if (r == null) return;
        // First requires a matching name, which holds because the choices are built from the same
        // PaperSizes list.
        var size = PageOps.PaperSizes.First(p => p.Name == r.S("size"));
        var pages = (List<int>)r["pages"];
        // The two check boxes are passed as flags for scaling content and for keeping orientation.
        await Edit(L.T("cmd.pages.resize"), b => PageOps.Resize(b, pages, size.W, size.H, r.B("scale"), r.B("orient")));
    }

    async Task MarginsDialog()
    {
        if (View is not { } v) return;
        var r = await new FormDialog("margins", L.T("cmd.pages.margins"))
            .Number("left", L.T("margin.left") + " (mm)", 10, 0, 500, decimals: 1).Number("top", L.T("margin.top") + " (mm)", 10, 0, 500, decimals: 1)
            .Number("right", L.T("margin.right") + " (mm)", 10, 0, 500, decimals: 1).Number("bottom", L.T("margin.bottom") + " (mm)", 10, 0, 500, decimals: 1)
            .Pages("pages", v.PageCount, v.CurrentPage).ShowAsync();
        if (r == null) return;
        var pages = (List<int>)r["pages"];
        // As in CropDialog, the millimetre values are multiplied by MmToPt before PageOps receives
        // them.
        await Edit(L.T("cmd.pages.margins"), b => PageOps.AddMargins(b, pages,
            r.D("left") * PdfShape.MmToPt, r.D("top") * PdfShape.MmToPt, r.D("right") * PdfShape.MmToPt, r.D("bottom") * PdfShape.MmToPt));
    }

    public async Task CombineFiles(bool intoCurrent)
    {
        var files = await Dialogs.PickFiles(true, ".pdf"); if (files.Count == 0) return;
        // The list can be reordered by dragging, and each item's Tag holds the full path, so the
        // order read after the dialog is the order the files are combined in.
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, CanReorderItems = true, AllowDrop = true, Height = 300, Width = 520 };
        foreach (var f in files) list.Items.Add(new ListViewItem { Content = Ui.Text(Path.GetFileName(f), 12), Tag = f });
        var root = new CheckBox { Content = L.T("combine.rootbookmark"), IsChecked = true };
        var panel = Ui.Col(8,
            Ui.Text(L.T("combine.text"), 12.5, "TextMuted", wrap: TextWrapping.Wrap),
            list, root);
        var d = Dialogs.Make(L.T(intoCurrent ? "cmd.pages.merge" : "cmd.convert.combine"), panel,
            L.T("combine.go"), null, L.T("ui.cancel"));
        if (await Dialogs.ShowAsync(d) != ContentDialogResult.Primary) return;
        var ordered = list.Items.OfType<ListViewItem>().Select(i => (string)i.Tag!).ToList();
        // The bookmark option is used only when a new document is built; merging into the current
        // document ignores it.
        var bm = root.IsChecked == true;
        if (intoCurrent && Tab != null)
        {
            // The old page count is where the appended pages start, and it becomes the page shown
            // after the merge.
            var at = Tab.Session.Doc.PageCount;
            await Edit(L.T("cmd.pages.merge"), b =>
            {
                // Each file is appended at the current end, and the count is taken again after
                // every insert, so the files follow one another in list order.
                foreach (var f in ordered) b = PageOps.Insert(b, File.ReadAllBytes(f), at: PageOps.Count(b));
                return b;
            });
            View?.GoToPage(at);
        }
        else
        {
            // Merge builds a separate document from the ordered files, which then opens under the
            // localized combine name.
            var bytes = await _w.Busy(L.T("cmd.convert.combine"), () => Task.Run(() =>
                PageOps.Merge(ordered.Select(f => new PageOps.MergeItem(Path.GetFileName(f), File.ReadAllBytes(f))).ToList(), bm)));
            await _w.OpenBytesAsync(bytes, name: L.T("combine.name") + ".pdf");
        }
    }
}
