/*
 * Registers the remaining menu commands and implements the comment-style, arrangement and
 * output-naming helpers behind them. Each command is either bound to an action through Add, often
 * by forwarding to another registered id with _reg.Execute, or only listed through Later with an
 * icon. Style commands hand ApplyStyle two transforms: one for the annotation style and one for
 * the stored comment style. Arrangement commands read the current tab's SelectedAnnots and change
 * the document through MoveEach, Edit or Create. The output helpers read form values under one key
 * prefix: "<key>.folder", "<key>.name" and "<key>.open".
 */
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using RalroVia.App.Features;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using PdfLow = RalroVia.Core.Engine.PdfLow;

namespace RalroVia.App.Commands;

/// <summary>The remaining menu ids, comment style wiring, arrangement and output names.</summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    private void RegisterRemaining()
    {
        Add("snapshot.options", "snapshot", () => new PreferencesDialog(_w).ShowAsync("snapshot"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Later("pane.content", "pane", true);
        Add("editobj.all", "edit-objects", () => Tools.Select("tool.editobjects"),
            null, null, null, false, true, KeyScope.Document, "");
        Add("editobj.text", "edit-text", () => Tools.Select("tool.edittext"),
            null, null, null, false, true, KeyScope.Document, "");
        Add("editobj.images", "add-image", () => Tools.Select("tool.editobjects"),
            null, null, null, false, true, KeyScope.Document, "");
        Add("editobj.shapes", "add-shape", () => Tools.Select("tool.editobjects"),
            null, null, null, false, true, KeyScope.Document, "");
        Add("selection.menu", "select-object", null, null, null, null, false,
            ["tool.selecttext", "tool.selectcomments", "tool.snapshot", "-", "edit.selectall"],
            false, true, KeyScope.Document, "", false);
        Later("links.barcodes", "qr", true);
        Later("links.batch", "link", true);
        Later("view.continuouszoom", "zoom-tool", true);
        Later("tool.loupe", "loupe", true);
        Later("view.panzoom", "zoom-tool", true);
        Later("view.r2l", "two-pages", true);
        Later("view.pagelayout", "single-page", true);
        Later("view.guides", "guides", true);
        Later("view.pagesize", "rulers", true);
        Later("view.snap", "grid", true);
        Later("view.transitions", "full-screen", true);
        Later("view.overridecolors", "dark-page", true);
        Later("view.highlightlinks", "link", true);
        Later("view.splitspread", "split", true);
        Later("view.portfolio", "pane", true);
        // Builds six ids from "read.back" to "read.autoscroll", all sharing the "read-aloud" icon.
        foreach (string read in new[] { "back", "forward", "show", "words", "sentences", "autoscroll" })
            Later("read." + read, "read-aloud", true);
        Later("tool.textcorrection", "text-correction", true);
        Later("tool.calculator", "calculate", true);
        Later("calculator.closeall", "calculate", true);
        Later("media.video", "add-image", true);
        Later("media.sound", "sound", true);
        Later("media.3d", "add-shape", true);
        Add("sign.place", "place-signature", () => _reg.Execute("sign.document"),
            null, () => HasDoc, null, false, null, false, true, KeyScope.Document, "", false);
        Later("sign.multi", "multi-signature", true);
        Later("sign.certify", "certify", true);
        Later("sign.certifyinvisible", "certify", true);
        Later("freesign.applyall", "apply-all", true);
        Later("freesign.cancelall", "cancel-all", true);
        Add("freesign.draw", "pencil", () => _reg.Execute("freesign.manage"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Add("freesign.type", "typewriter", () => _reg.Execute("freesign.manage"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Add("freesign.fromfile", "add-image", () => _reg.Execute("freesign.manage"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Later("freesign.fromclipboard", "paste", true);
        Later("freesign.webcam", "snapshot", true);
        Later("freesign.placeholder", "field-signature", true);
        Later("placeholder.signature", "field-signature", true);
        Later("placeholder.initials", "signatures-initials", true);
        Later("placeholder.date", "field-date", true);
        Later("redact.applyselected", "apply-redaction", true);
        // The checked state mirrors form.highlight. It is false when that id is not registered or
        // has no IsChecked callback.
        Add("fieldhl.all", "highlight-fields", () => _reg.Execute("form.highlight"),
            null, null, () => _reg.TryGet("form.highlight", out var m) && (m.IsChecked?.Invoke() ?? false),
            false, null, false, true, KeyScope.Document, "", false);
        // Produces one id per field kind, such as "fieldhl.button" and "fieldhl.required", all
        // with the same icon.
        foreach (string field in new[] { "button", "check", "radio", "combo", "list", "text", "barcode", "signature", "required" })
            Later("fieldhl." + field, "highlight-fields", true);
        Later("form.email", "email", true);
        Later("form.populate", "populate", true);
        foreach (string js in new[] { "console", "document", "actions", "all" })
            Later("js." + js, "settings", true);
        Add("js.options", "settings", () => new PreferencesDialog(_w).ShowAsync("javascript"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Add("read.settings", "read-aloud", () => new PreferencesDialog(_w).ShowAsync("speech"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Later("pages.overlay", "overlay", true);
        Later("pages.normalize", "normalize", true);
        Later("pages.duplicates", "find-duplicates", true);
        Later("scan.custom", "scan", true);
        Later("scan.presets", "scan", true);
        Later("convert.recompress", "recompress", true);
        Later("convert.replacefonts", "replace-fonts", true);
        Later("convert.recolor", "convert-colors", true);
        Later("export.excel", "to-excel", true);
        Later("export.ppt", "to-ppt", true);
        Later("ocr.correct", "correct-scans", true);
        Later("mail.settings", "email", false);
        Later("share.emailall", "email-all", true);
        Add("review.addcomments", "show-comments", () => _reg.Execute("pane.comments"),
            null, null, null, false, null, false, true, KeyScope.Document, "", false);
        Later("access.report", "accessibility", true);
        // Prints documents one at a time: each is made current, and its print finishes before the
        // next starts. The command is enabled only while at least one document is open.
        Add("file.printall", "print", async () =>
        {
            // Enumerates a copy of Docs, so a change to the open set during an await does not
            // disturb the loop.
            foreach (var doc in _w.Docs.ToList())
            {
                _w.Select(doc);
                await Print();
            }
        }, "Ctrl+Shift+P", () => _w.Docs.Count > 0, null, false, null, false, true, KeyScope.Document, "", false);
        Later("file.audit", "audit", true);
        // Only "bm.fromtoc" gets the "toc-from" icon. The other twelve ids use "bookmark".
        foreach (string bm in new[] { "fromtoc", "addtext", "changecase", "changezoom", "namedtoregular", "findreplace", "removeactions", "validate", "mergeduplicates", "links", "sortpages", "tonamed", "html" })
            Later("bm." + bm, bm == "fromtoc" ? "toc-from" : "bookmark", true);
        Add("help.report", "contact-dev", () => _reg.Execute("help.contact"),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Add("help.cmdline", "keyboard", () => Dialogs.Message(L.T("cmd.help.cmdline"), L.T("help.cmdline.text")),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Add("help.home", "url", () => Windows.System.Launcher.LaunchUriAsync(new Uri("https://product.example")).AsTask(),
            null, null, null, false, null, false, false, KeyScope.Document, "", false);
        Later("hand.inertial", "hand", true);
        Later("hand.selecttext", "select-text", true);
        Add("fmt.styles", "comment-styles", () => ApplyColorPreset("#e0443e"),
            null, null, null, false, null, false, true, KeyScope.Document, "", false);
        // Adds one "fmt.style.<name>" command per StylePresets pair, each applying that pair's hex
        // color.
        foreach (var (name, hex) in StylePresets)
            Add("fmt.style." + name, "fill-color", () => ApplyColorPreset(hex),
                null, null, null, false, null, false, true, KeyScope.Document, "", false);
        Add("fmt.borderstyle", "line", null, null, null, null, false,
            ["fmt.border.solid", "fmt.border.dashed", "fmt.border.dotted"], false, true, KeyScope.Document, "", false);
        // A null dash array means solid. The checked callbacks compare against CurrentDash, so a
        // selection, which gives -1, leaves none of these checked.
        Add("fmt.border.solid", "line", () => ApplyDash(null),
            null, null, () => CurrentDash() == 0, false, null, false, true, KeyScope.Document, "", false);
        // Dash arrays are on/off lengths, so [4, 3] draws 4 units and skips 3, while [1, 2] gives
        // short dots with wider gaps.
        Add("fmt.border.dashed", "line", () => ApplyDash([4, 3]),
            null, null, () => CurrentDash() == 1, false, null, false, true, KeyScope.Document, "", false);
        Add("fmt.border.dotted", "line", () => ApplyDash([1, 2]),
            null, null, () => CurrentDash() == 2, false, null, false, true, KeyScope.Document, "", false);
        Later("fmt.blend", "transparency", true);
        Add("fmt.linestart", "arrow", null, null, null, null, false, LineEndingIds(true), false, true, KeyScope.Document, "", false);
        Add("fmt.lineend", "arrow", null, null, null, null, false, LineEndingIds(false), false, true, KeyScope.Document, "", false);
        // Two commands are created for each LineEnding value, "fmt.ls.<name>" and "fmt.le.<name>".
        // These match the ids LineEndingIds generates for the start and end submenus above. Both
        // are enabled only while a line or polyline is selected.
        foreach (var ending in Enum.GetValues<LineEnding>())
        {
            string id = ending.ToString().ToLowerInvariant();
            Add("fmt.ls." + id, "line", () => ApplyEnding(true, ending),
                null, HasLineSelected, null, false, null, false, true, KeyScope.Document, "", false);
            Add("fmt.le." + id, "line", () => ApplyEnding(false, ending),
                null, HasLineSelected, null, false, null, false, true, KeyScope.Document, "", false);
        }
        // Enabled only while a note popup is open.
        Add("fmt.hidepopup", "hide-comments", () => NotePopup.CloseOpen(),
            null, () => NotePopup.IsOpen, null, false, null, false, true, KeyScope.Document, "", false);
        Later("fmt.resetpopup", "sticky-note", true);
        Later("fmt.layer", "layers", true);
        // Flips _alignToSelection and then calls NotifyStateChanged, so the toggle's checked mark
        // is re-read.
        Add("arr.toselection", "select-object", () =>
        {
            _alignToSelection = !_alignToSelection;
            _reg.NotifyStateChanged();
        }, null, null, () => _alignToSelection, false, true, KeyScope.Document, "");
        // Horizontal edges get the "distribute-h" icon and the others "distribute-v". The commands
        // need more than two selected objects, the same minimum DistributeEdge checks.
        foreach (string edge in new[] { "left", "top", "center", "middle", "right", "bottom" })
        {
            bool horizontal = edge is "left" or "center" or "right";
            Add("arr.dist" + edge, horizontal ? "distribute-h" : "distribute-v", () => DistributeEdge(edge),
                null, () => Tab?.SelectedAnnots.Count > 2, null, false, null, false, true, KeyScope.Document, "", false);
        }
        // Same width and same height need at least two selected objects.
        Add("arr.samewidth", "same-size", () => SameDimension(true),
            null, () => Tab?.SelectedAnnots.Count > 1, null, false, null, false, true, KeyScope.Document, "", false);
        Add("arr.sameheight", "same-size", () => SameDimension(false),
            null, () => Tab?.SelectedAnnots.Count > 1, null, false, null, false, true, KeyScope.Document, "", false);
        Later("arr.rotateccw", "rotate-ccw", true);
        Later("arr.rotatecw", "rotate-cw", true);
        Later("arr.rotate180", "rotate-cw", true);
        Later("arr.fliph", "transform", true);
        Later("arr.flipv", "transform", true);
        Add("arr.forward", "bring-front", () => ZOrderStep(true),
            null, () => Tab?.SelectedAnnots.Count > 0, null, false, null, false, true, KeyScope.Document, "", false);
        Add("arr.backward", "send-back", () => ZOrderStep(false),
            null, () => Tab?.SelectedAnnots.Count > 0, null, false, null, false, true, KeyScope.Document, "", false);
        Add("arr.transform", "transform", () => _w.ShowRightPane(true),
            null, () => Tab?.SelectedAnnots.Count > 0, null, false, true, KeyScope.Document, "");
        // Duplicating also requires CanModify, unlike the forward and backward commands.
        Add("arr.duplicate", "duplicate", () => DuplicateSelection(),
            null, () => Tab?.SelectedAnnots.Count > 0 && CanModify, null, false, null, false, true, KeyScope.Document, "", false);
    }

    /// <summary>Comment style wiring.</summary>
    private Task ApplyColorPreset(string hex) => ApplyStyle(
        s => s with { Color = Rgb.FromHex(hex) },
        st => st with { Color = hex });

    /// <summary>
    /// Any non-null dash sets the stored Dashed flag. Dashed and dotted both store as true, and
    /// only the annotation style keeps the exact array.
    /// </summary>
    private Task ApplyDash(double[]? dash) => ApplyStyle(
        s => s with { Dash = dash },
        st => st with { Dashed = dash is not null });

    /// <summary>0 = solid, 1 = dashed, -1 = mixed / no style attached (the radio mark then moves nowhere).</summary>
    private int CurrentDash()
    {
        // With no tab, -1 is returned.
        if (Tab is not { } t) return -1;
        // Any selection returns -1, so the border radio mark shows nothing while objects are
        // selected.
        if (t.SelectedAnnots.Count > 0) return -1;
        // Reports the stored default of the active annotation tool. A tool that is not an
        // annotation tool reports 0, which marks solid.
        return Tools.IsAnnotTool(t.ToolId) && CommentStyles.For(t.ToolId).Dashed ? 1 : 0;
    }

    /// <summary>Arrows' heads (PDF §12.5.6.7): move what is selected, otherwise set the default for new ones.</summary>
    private static string[] LineEndingIds(bool start) => [.. Enum.GetValues<LineEnding>()
        .Select(e => (start ? "fmt.ls." : "fmt.le.") + e.ToString().ToLowerInvariant())];

    /// <summary>
    /// True when at least one selected annotation is a Line or PolyLine, even in a mixed selection.
    /// False when there is no tab.
    /// </summary>
    private bool HasLineSelected() => Tab is { } t
                                      && t.SelectedAnnots.Any(s => s.Info.Subtype is AnnotSubtype.Line or AnnotSubtype.PolyLine);

    /// <summary>
    /// Only the annotation style changes. The second transform returns the stored style unchanged,
    /// so the line-ending commands never alter the comment-style defaults.
    /// </summary>
    private Task ApplyEnding(bool start, LineEnding ending) => ApplyStyle(
        s => start ? s with { StartEnding = ending } : s with { EndEnding = ending },
        st => st);

    /// <summary>Distribute › …: equal gaps between the object borders.</summary>
    private Task DistributeEdge(string edge)
    {
        // Left, center and right spread along x. Top, middle and bottom spread along y.
        bool horizontal = edge is "left" or "center" or "right";
        if (Tab is not { } t) return Task.CompletedTask;
        // Objects are sorted by their left edge, or bottom edge, whichever edge is being
        // distributed. That order fixes which object goes to which slot.
        var order = t.SelectedAnnots.OrderBy(s => horizontal ? s.Info.Rect.Left : s.Info.Rect.Bottom).ToList();
        // With fewer than three objects there is no inner object to move, since the first and last
        // stay where they are.
        if (order.Count < 3) return Task.CompletedTask;
        // Returns the coordinate being evenly spaced: the left or bottom edge, the center, or the
        // right edge or MaxY as the top.
        double Pos(RectD r) => edge switch
        {
            "left" or "bottom" => horizontal ? r.Left : r.Bottom,
            "center" or "middle" => horizontal ? (r.Left + r.Right) / 2 : (r.Bottom + r.MaxY) / 2,
            _ => horizontal ? r.Right : r.MaxY,
        };
        // The outermost objects anchor the range, and every other object is placed at an even step
        // between them.
        double First = Pos(order[0].Info.Rect), Last = Pos(order[^1].Info.Rect);
        // For left edges at 0, 10 and 100, First is 0, Last is 100 and step is 50. The targets are
        // 0, 50 and 100, so only the middle object moves, by dx 40.
        double step = (Last - First) / (order.Count - 1);
        var moves = order
            .Select((s, i) =>
            {
                double target = First + step * i;
                // move exactly this object's border to that position
                double origin = Pos(s.Info.Rect);
                double dx = horizontal ? target - origin : 0;
                double dy = horizontal ? 0 : target - origin;
                return (s, dx, dy);
            })
            .ToList();
        // All moves are applied together through MoveEach, under the localized command label.
        return MoveEach(L.T("cmd.arr.dist" + edge), moves);
    }

    // Same width/height is built once, in AppCommands.SameSize (resizes to the first selected comment with
    // AnnotWriter.Resize); the layer-based copy that stood here needed types that exist nowhere.

    /// <summary>One step of Arrange › Send Forward/Backward.</summary>
    private async Task ZOrderStep(bool forward)
    {
        // Does nothing without a tab or selection.
        if (Tab is not { } t || t.SelectedAnnots.Count == 0) return;
        // Page and array index are captured before the selection is cleared. After the swaps,
        // those indices point at different annotations.
        var items = t.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        t.SelectedAnnots.Clear();
        // Runs the swaps inside PdfLow.Edit on the document bytes. The ChangeInfo lists each
        // affected page once.
        await Edit(L.T(forward ? "cmd.arr.forward" : "cmd.arr.backward"), b => PdfLow.Edit(b, doc =>
        {
            // Swaps happen within each page's own /Annots array.
            foreach (var group in items.GroupBy(i => i.Page))
            {
                var page = doc.Pages[group.Key];
                var annots = PdfLow.Annots(page, false);
                // later in the array = drawn on top; "forward" moves towards the end, "backward" towards the start
                foreach (int idx in forward ? group.Select(i => i.Index).OrderByDescending(i => i) : group.Select(i => i.Index).OrderBy(i => i))
                {
                    int to = forward ? idx + 1 : idx - 1;
                    // Skips an index that is out of range, or that is already first (backward) or
                    // last (forward). No wrap-around happens.
                    if (idx < 0 || idx >= annots.Elements.Count || to < 0 || to >= annots.Elements.Count) continue;
                    (annots.Elements[idx], annots.Elements[to]) = (annots.Elements[to], annots.Elements[idx]);
                }
            }
        }), ChangeInfo.ForAnnots([.. items.Select(i => i.Page).Distinct()]));
    }

    /// <summary>Arrange › Duplicate — the selected objects are added again on the same pages (offset by ~12 pt so the copy is visible), with fresh /NM names.</summary>
    private async Task DuplicateSelection()
    {
        // Needs a tab, a view and a non-empty selection.
        if (Tab is not { } tab || View is not { } v || tab.SelectedAnnots.Count == 0) return;
        // References are taken on the calling thread before the background read begins.
        var refs = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        var specs = await Task.Run(() =>
        {
            // A separate import-mode copy is opened from the session bytes and disposed once the
            // specs are read.
            using var src = PdfLow.Open(tab.Session.Bytes, PdfDocumentOpenMode.Import);
            return refs.Select(r =>
                {
                    // References that no longer resolve to an annotation give null and are
                    // filtered out below.
                    var annot = PdfLow.AnnotAt(src.Pages[r.Page], r.Index);
                    // Rotate / 90 & 3 gives quarter turns from 0 to 3. For example, 270 gives 3,
                    // and -90 gives -1 & 3, which is 3.
                    return annot is null ? null : AnnotWriter.Read(annot, r.Page, src.Pages[r.Page].Rotate / 90 & 3);
                })
                .Where(a => a is not null)
                .Select(a => Offset(a! with { Name = "" }, 12, -12))
                .ToList();
        });
        // The final argument is true only when exactly one copy is created.
        await Create(v, "arr.duplicate", specs, specs.Count == 1);
    }

    /// <summary>
    /// Reads "&lt;key&gt;.folder" and falls back to My Documents when it is empty. CreateDirectory
    /// also succeeds on a folder that already exists.
    /// </summary>
    private static string OutFolder(FormValues r, string key)
    {
        string f = r.S(key + ".folder");
        if (f.Length == 0) f = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // IO, access and path-format failures are shown through App.Main and return null. Other
        // exceptions propagate.
        try { Directory.CreateDirectory(f); return f; } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { App.Main?.ShowError(e.Message); return null; }
    }
    /// <summary>
    /// Expands the macros in "&lt;key&gt;.name" using the source path, sequence number, page and
    /// page count.
    /// </summary>
    private static string OutName(FormValues r, string key, string file, int n, int page, int pages, string fallback)
    {
        string s = Macros.FileName(r.S(key + ".name"), new MacroContext { FilePath = file, Sequence = n, Page = page, Pages = pages });
        // Removes every character invalid in file names and then trims, so "Report:1?" becomes
        // "Report1".
        s = string.Concat(s.Split(Path.GetInvalidFileNameChars())).Trim();
        // When nothing is left after cleaning, the caller's fallback is used.
        return s.Length > 0 ? s : fallback;
    }
    private async Task AfterOutput(FormValues r, string key, IReadOnlyList<string> files)
    {
        // Only the first file's folder is opened, and only when something was written and
        // "<key>.open" is set.
        if (files.Count > 0 && r.B(key + ".open")) await OpenFolderOf(files[0]);
    }
}
