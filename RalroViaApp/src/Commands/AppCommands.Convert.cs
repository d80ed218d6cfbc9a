/*
 * Commands that make new PDFs from a scanner, picked files or the clipboard, export pages as
 * images, and change the stacking order or type of selected comments. Each command collects its
 * input through a picker or a FormDialog and does the heavy work, often inside _w.Busy. It then
 * either opens the bytes as a new document through _w.OpenBytesAsync, or hands a byte transform
 * and a ChangeInfo to Edit, which changes the current tab. The comment commands read the selection
 * as (page, index) pairs before editing.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;
using RalroVia.Core.Annotations;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

/// <summary>New documents from files, the clipboard and the scanner; image export; stacking
/// order and type of comments.</summary>
public sealed partial class AppCommands
{
    /// <summary>Progress of a running scan, shown in the status bar.</summary>
    private string Status { set => _w.Status.SetBusy(value); }

    /// <summary>Scans pages and opens them as a new document, or inserts them into the current one.</summary>
    private async Task ScanInto(bool intoCurrent)
    {
        var devices = await DeviceInformation.FindAllAsync(ImageScanner.GetDeviceSelector());
        // One title serves the no-device message, the dialog and the undo entry of an insert.
        var title = L.T(intoCurrent ? "cmd.pages.insertscan" : "cmd.convert.scan");
        if (devices.Count == 0)
        {
            await Dialogs.Message(title, L.T("scan.nodevice"));
            return;
        }
        // The preset device is chosen when IsPresetScanner finds one, otherwise the first one
        // found; devices[0] exists because an empty list returned above.
        var f = new FormDialog("scan", title)
            .Choice("device", L.T("scan.device"), devices.Select(DeviceChoice), (devices.FirstOrDefault(IsPresetScanner) ?? devices[0]).Id)
            .Radio("source", L.T("scan.source"), [("auto", L.T("scan.source.auto")), ("flatbed", L.T("scan.source.flatbed")), ("feeder", L.T("scan.source.feeder"))], "auto")
            .Radio("color", L.T("scan.color"), [("color", L.T("scan.color.color")), ("gray", L.T("scan.color.gray")), ("bw", L.T("scan.color.bw"))], "color")
            .Choice("dpi", L.T("scan.dpi"), [("150", "150 dpi"), ("200", "200 dpi"), ("300", "300 dpi"), ("600", "600 dpi")], "200")
            .Number("pages", L.T("scan.pages"), 0, 0, 500)
            .Check("enhance", L.T("scan.enhance"), true)
            .Check("ocr", L.T("scan.ocr"), false);
        // The destination field is only added when inserting into an open view; its value comes
        // back as "at" below.
        if (intoCurrent && View is { } v) f.Destination("at", v.PageCount, v.CurrentPage);
        var r = await f.ShowAsync();
        if (r == null) return;
        // The device is stored before scanning, so the choice is kept even if the scan fails or
        // yields nothing.
        Settings.Current.ScanPreset = r.S("device");
        Settings.Save();
        List<byte[]>? images;
        // The finally clears the status-bar progress even when ScanOnce throws.
        try { images = await ScanOnce(r); }
        finally { Status = null!; }
        // A null or empty result ends the command without a message.
        if (images is not { Count: > 0 }) return;
        // Unknown values fall back to full colour.
        var color = r.S("color") switch { "bw" => RasterColor.BlackWhite, "gray" => RasterColor.Gray, _ => RasterColor.Color };
        var pdf = await _w.Busy(L.T("scan.building"), () => BuildScanPdfAsync(images, color, r));
        // r["at"] is an int only when the Destination field was shown, so a scan with no open view
        // opens as a new document. The name uses hyphens in the time because a colon is not
        // allowed in Windows file names.
        if (intoCurrent && r["at"] is int at)
            await Edit(title, InsertPages(pdf, at));
        else
            await _w.OpenBytesAsync(pdf, null, L.T("scan.name") + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".pdf", null, true);
    }

    /// <summary>One PDF from picked PDF, text and image files.</summary>
    private async Task CreateFromFiles()
    {
        var files = await Dialogs.PickFiles(true, [".pdf", ".txt", ".csv", ".xml", .. ImageExtensions]);
        if (files.Count == 0) return;
        // The new document is named after the first picked file: picking "a.txt" and "b.png" gives
        // "a.pdf".
        await BuildFromFiles(files, Path.GetFileNameWithoutExtension(files[0]) + ".pdf");
    }

    private async Task CreateFromClipboard()
    {
        var pdf = await ClipboardToPdfAsync();
        // Null means the clipboard held nothing that could become a page.
        if (pdf == null)
        {
            await Dialogs.Message(L.T("cmd.convert.clipboard"), L.T("convert.clipboardempty"));
            return;
        }
        await _w.OpenBytesAsync(pdf, null, L.T("convert.clipboardname") + ".pdf", null, true);
    }

    /// <summary>The clipboard's files, image or text as pages after the current one.</summary>
    private async Task InsertClipboard()
    {
        if (View is not { } v) return;
        var pdf = await ClipboardToPdfAsync();
        if (pdf == null)
        {
            await Dialogs.Message(L.T("cmd.pages.insertclipboard"), L.T("convert.clipboardempty"));
            return;
        }
        // The view only moves to the inserted pages when Edit reports success.
        if (await Edit(L.T("cmd.pages.insertclipboard"), InsertPages(pdf, v.CurrentPage + 1)))
            v.GoToPage(v.CurrentPage + 1);
    }

    /// <summary>Pages as image files in a folder.</summary>
    private async Task ExportImagesDialog()
    {
        if (Tab is not { } tab || View is not { } v) return;
        var r = await new FormDialog("exportimages", L.T("cmd.export.images"))
            .Radio("format", L.T("images.format"), [("png", "PNG"), ("jpeg", "JPEG"), ("tiff", "TIFF")], "png")
            .Choice("dpi", L.T("scan.dpi"), [("72", "72 dpi"), ("150", "150 dpi"), ("300", "300 dpi"), ("600", "600 dpi")], "150")
            .Number("quality", L.T("images.quality"), 90, 10, 100)
            .Check("gray", L.T("images.gray"))
            .Check("annots", L.T("images.annotations"), true)
            .Check("multitiff", L.T("images.multitiff"), true)
            .Pages("pages", v.PageCount, v.CurrentPage, true)
            .Output("out", "{Dateiname}_{Seite:000}")
            .ShowAsync();
        if (r == null) return;
        var folder = OutFolder(r, "out");
        if (folder == null) return;
        var o = new ImageExportOptions
        {
            Format = r.S("format") switch { "jpeg" => ImageFormatKind.Jpeg, "tiff" => ImageFormatKind.Tiff, _ => ImageFormatKind.Png },
            Dpi = r.D("dpi"), JpegQuality = r.I("quality"), Gray = r.B("gray"), Annotations = r.B("annots"),
            MultiPageTiff = r.B("multitiff"), NamePattern = r.S("out.name"),
        };
        // The Pages field hands back the chosen page numbers as a List<int>.
        var pages = (List<int>)r["pages"]!;
        // Bytes and name are read before the busy task starts, so the export works on the document
        // as it was when the dialog closed.
        var bytes = tab.Session.Bytes;
        var name = Path.GetFileNameWithoutExtension(tab.Session.DisplayName);
        // A non-null result is the folder written to; its first file is passed on to AfterOutput.
        if (await _w.Busy(L.T("cmd.export.images"), () => ExportImagesAsync(_w, bytes, pages, folder, o, name)) is { } done)
        {
            _w.Toast(L.F("export.done", pages.Count), InfoBarSeverity.Success);
            await AfterOutput(r, "out", Directory.EnumerateFiles(done).Take(1).ToList());
        }
    }

    /// <summary>Moves the selected comments to the top (front) or bottom of their pages' stacking order.</summary>
    private async Task ZOrder(bool front)
    {
        if (Tab is not { } t || t.SelectedAnnots.Count == 0) return;
        // The selection is cleared because the stored indexes no longer point to the same comments
        // once they are reordered.
        var items = t.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        t.SelectedAnnots.Clear();
        await Edit(L.T(front ? "cmd.arr.front" : "cmd.arr.back"), b => PdfLow.Edit(b, doc =>
        {
            foreach (var group in items.GroupBy(i => i.Page))
            {
                var annots = PdfLow.Annots(doc.Pages[group.Key], false);
                // Later in the array is drawn on top; the moved ones keep their order among themselves.
                var idx = group.Select(i => i.Index).Where(i => i >= 0 && i < annots.Elements.Count).Distinct().OrderBy(i => i).ToList();
                // Example: annotations [A,B,C,D] with 3 and 1 selected give idx [1,3] and moved
                // [B,D]; removal leaves [A,C]; front gives [A,C,B,D], back inserts at 0 and 1 for
                // [B,D,A,C].
                var moved = idx.Select(i => annots.Elements[i]).ToList();
                // Removing from the highest index down keeps the lower indexes still to be removed
                // valid.
                foreach (var i in Enumerable.Reverse(idx)) annots.Elements.RemoveAt(i);
                for (int k = 0; k < moved.Count; k++)
                    if (front) annots.Elements.Add(moved[k]);
                    else annots.Elements.Insert(k, moved[k]);
            }
        }), ChangeInfo.ForAnnots([.. items.Select(i => i.Page).Distinct()]));
        // The edit leaves no selection, so the window state is refreshed for the commands that
        // depend on it.
        _w.RefreshState();
    }

    /// <summary>Asks for another comment type for the selection.</summary>
    private async Task ChangeTypeDialog()
    {
        if (Tab is not { SelectedAnnots.Count: > 0 } tab) return;
        var current = tab.SelectedAnnots[0].Subtype;
        // The list leaves out the current type as well as Caret and FileAttachment; its first
        // entry is the default choice.
        var kinds = MarkupTypes.Supported.Where(t => t.Subtype != current && t.Key != MarkupTypes.Caret && t.Key != MarkupTypes.FileAttachment).ToList();
        var r = await new FormDialog("changetype", L.T("cmd.comments.type"))
            .Choice("type", L.T("comments.type.to"), kinds.Select(k => (k.Key, k.GermanLabel)), kinds[0].Key)
            .ShowAsync();
        if (r == null) return;
        // The chosen key always comes from kinds, so First finds a match.
        await ChangeType(kinds.First(k => k.Key == r.S("type")).Subtype);
    }

    /// <summary>Rewrites the selected comments as another type, keeping their place, colours and text.</summary>
    private async Task ChangeType(AnnotSubtype subtype)
    {
        if (Tab is not { SelectedAnnots.Count: > 0 } tab || tab.ActiveView is not { } view) return;
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        // The same (page, index) pairs are selected again only after a successful edit.
        if (await Edit(L.T("cmd.comments.type"), b => AnnotWriter.Update(b, items, s => Retype(s, subtype)),
                ChangeInfo.ForAnnots([.. items.Select(i => i.Page).Distinct()])))
            await Reselect(view, items);
    }

    /// <summary>The geometry the new type needs, taken from the comment's rectangle.</summary>
    private static AnnotSpec Retype(AnnotSpec s, AnnotSubtype to)
    {
        var r = s.Rect;
        // The corners run round the rectangle: (X,Y), (Right,Y), (Right,MaxY), (X,MaxY).
        IReadOnlyList<PointD> corners = [new(r.X, r.Y), new(r.Right, r.Y), new(r.Right, r.MaxY), new(r.X, r.MaxY)];
        // A line runs diagonally from (X,Y) to (Right,MaxY). Ink repeats the first corner so the
        // stroke closes. Text markup keeps its quads, or takes the whole rectangle as one quad. A
        // note becomes a 20 by 20 box at X whose far edge is MaxY. Any other type only changes its
        // subtype.
        return to switch
        {
            AnnotSubtype.Line => s with { Subtype = to, Start = new PointD(r.X, r.Y), End = new PointD(r.Right, r.MaxY) },
            AnnotSubtype.Polygon or AnnotSubtype.PolyLine => s with { Subtype = to, Vertices = corners },
            AnnotSubtype.Ink => s with { Subtype = to, Ink = [[.. corners, corners[0]]] },
            AnnotSubtype.Highlight or AnnotSubtype.Underline or AnnotSubtype.StrikeOut or AnnotSubtype.Squiggly
                => s with { Subtype = to, Quads = s.Quads.Count > 0 ? s.Quads : [r] },
            AnnotSubtype.Text => s with { Subtype = to, Rect = new RectD(r.X, r.MaxY - 20, 20, 20) },
            _ => s with { Subtype = to },
        };
    }
}
