/*
 * Registers the document-level commands and implements them: annotation flags, marking, rotating
 * and flipping, duplicating a tab, moving or trashing the file, a space audit, bookmark zoom,
 * read-aloud settings and Office export. Annotation and bookmark changes go through Edit, which
 * takes an undo label, a function from the current PDF bytes to new bytes, and a ChangeInfo naming
 * what changed. When Edit returns true, the selection is restored with Reselect using the (page,
 * index) pairs captured before the change. Each enabled predicate mirrors the early returns in its
 * command, so a disabled command would also do nothing if run.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.VisualBasic.FileIO;
using RalroVia.Core.Pdfium;
using Annotations = RalroVia.Core.Annotations;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;

namespace RalroVia.App.Commands;

/// <summary>Document commands.</summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    private void RegisterDocument()
    {
        // Enabled needs at least one selected annotation and CanModify. The check mark appears
        // only when every selected annotation already has the flag.
        Add("comments.locked", "lock", () => ToggleFlag(FlagLocked),
            enabled: () => Tab?.SelectedAnnots.Count > 0 && CanModify, check: () => AllFlag(FlagLocked));
        Add("comments.printable", "print", () => ToggleFlag(FlagPrint),
            enabled: () => Tab?.SelectedAnnots.Count > 0 && CanModify, check: () => AllFlag(FlagPrint));
        Add("comments.marked", "check", () => SetMarked(),
            enabled: () => Tab?.SelectedAnnots.Count > 0 && CanModify);
        // Positive degrees go with the counter-clockwise command and negative with the clockwise
        // one. Each lambda receives the current bytes paired with the captured selection list.
        Add("arr.rotateccw", "rotate-ccw", () => TransformSelected(t => Annotations.AnnotTransform.Rotate(t.b, t.t, 90)), enabled: CanTransform);
        Add("arr.rotatecw", "rotate-cw", () => TransformSelected(t => Annotations.AnnotTransform.Rotate(t.b, t.t, -90)), enabled: CanTransform);
        Add("arr.rotate180", "rotate-cw", () => TransformSelected(t => Annotations.AnnotTransform.Rotate(t.b, t.t, 180)), enabled: CanTransform);
        Add("arr.fliph", "transform", () => TransformSelected(t => Annotations.AnnotTransform.Flip(t.b, t.t, true)), enabled: CanTransform);
        Add("arr.flipv", "transform", () => TransformSelected(t => Annotations.AnnotTransform.Flip(t.b, t.t, false)), enabled: CanTransform);
        Add("doc.duplicatetab", "copy", DuplicateTab);
        // File.Exists returns false for a null path, so tabs with no path on disk, or whose file
        // has gone, disable move and trash.
        Add("doc.move", "save-as", MoveFile, enabled: () => File.Exists(Tab?.Session.FilePath));
        Add("doc.trash", "trash", MoveToTrash, enabled: () => File.Exists(Tab?.Session.FilePath));
        Add("file.audit", "audit", AuditSpace);
        Add("bm.changezoom", "zoom-tool", ChangeBookmarkZoom, enabled: () => CanModify);
        Add("bm.expandall", "bookmark", () => BookmarkPane(p => { p.ExpandAll(true); return Task.CompletedTask; }));
        Add("bm.collapseall", "bookmark", () => BookmarkPane(p => { p.ExpandAll(false); return Task.CompletedTask; }));
        Add("read.back", "back", () => ReadAloud.Step(-1), "Ctrl+Shift+Left", enabled: () => ReadAloud.Speaking);
        Add("read.forward", "forward", () => ReadAloud.Step(1), "Ctrl+Shift+Right", enabled: () => ReadAloud.Speaking);
        Add("read.show", "read-aloud", () => ReadAloud.Pause(), enabled: () => ReadAloud.Speaking, check: () => ReadAloud.Paused);
        // NotifyStateChanged refreshes the check marks of the words and sentences commands, which
        // read the same setting.
        Add("read.words", "read-aloud", () => { Settings.Current.ReadAloudUnit = "words"; Settings.Save(); _reg.NotifyStateChanged(); }, check: () => Settings.Current.ReadAloudUnit == "words", canCustomize: false, keyCustomization: KeyScope.Document);
        // Any unit other than "words", including an unset one, shows as sentences, so exactly one
        // of the two commands is checked.
        Add("read.sentences", "read-aloud", () => { Settings.Current.ReadAloudUnit = "sentences"; Settings.Save(); _reg.NotifyStateChanged(); }, check: () => Settings.Current.ReadAloudUnit != "words", canCustomize: false, keyCustomization: KeyScope.Document);
        Add("read.autoscroll", "read-aloud", () => { Settings.Current.ReadAloudAutoScroll = !Settings.Current.ReadAloudAutoScroll; Settings.Save(); _reg.NotifyStateChanged(); }, check: () => Settings.Current.ReadAloudAutoScroll, canCustomize: false, keyCustomization: KeyScope.Document);
        Add("export.excel", "to-excel", () => ExportOffice("xlsx"));
        Add("export.ppt", "to-ppt", () => ExportOffice("pptx"));
    }

    /// <summary>
    /// The Count guard matters because All on an empty selection is true, which would show a check
    /// mark with nothing selected.
    /// </summary>
    private bool AllFlag(int flag) => Tab?.SelectedAnnots.Count > 0 && Tab.SelectedAnnots.All(a => (a.Info.Flags & flag) != 0);

    private async Task ToggleFlag(int flag)
    {
        if (Tab is not { } tab || tab.SelectedAnnots.Count == 0) return;
        // If every selected annotation has the flag, it is cleared. Otherwise it is set on all of
        // them. Example: two of three locked gives on = true, and all three end up locked.
        bool on = !AllFlag(flag);
        // Page and index are captured before the edit because the selection is rebuilt from these
        // pairs once the bytes change.
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        // Distinct lists each affected page once. Two annotations on page 3 give ChangeInfo for
        // page 3 only.
        if (await Edit(L.T("undo.modifyannot"), b => Annotations.AnnotWriter.SetFlag(b, items, flag, on),
            ChangeInfo.ForAnnots(items.Select(i => i.Item1).Distinct().ToArray())))
            await Reselect(tab.ActiveView, items);
    }

    private async Task SetMarked()
    {
        if (Tab is not { } tab || tab.SelectedAnnots.Count == 0) return;
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        await Edit(L.T("undo.setstatus"), b =>
        {
            // b is reassigned on each pass, so every reply builds on the bytes from the previous
            // one and all replies are kept.
            foreach (var (p, i) in items) b = Annotations.AnnotWriter.Reply(b, p, i, "Marked", Author, "Marked", "Marked");
            return b;
        }, ChangeInfo.ForAnnots(items.Select(i => i.Item1).Distinct().ToArray()));
    }

    public bool IsLocked(AnnotInfo a) => (a.Flags & FlagLocked) != 0;

    /// <summary>
    /// A single locked or untransformable annotation disables the command for the whole selection.
    /// </summary>
    private bool CanTransform() => CanModify && Tab?.SelectedAnnots.Count > 0
        && Tab.SelectedAnnots.All(a => Annotations.AnnotTransform.CanTransform(a.Info.Subtype) && !IsLocked(a.Info));

    private async Task TransformSelected(Func<(byte[] b, List<(int, int)> t), byte[]> change)
    {
        // Repeats the enabled predicate, so calling this with an empty or locked selection creates
        // no undo step.
        if (Tab is not { } tab || !CanTransform()) return;
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        if (await Edit(L.T("undo.modifyannot"), b => change((b, items)),
            ChangeInfo.ForAnnots(items.Select(i => i.Item1).Distinct().ToArray())))
            await Reselect(tab.ActiveView, items);
    }

    public async Task RotateSelected(DocumentView view, AnnotInfo a, double degrees)
    {
        // Acts on one annotation regardless of the selection. Angles under half a degree, for
        // example 0.3, return without an edit or undo entry.
        if (Math.Abs(degrees) < 0.5 || IsLocked(a) || !Annotations.AnnotTransform.CanTransform(a.Subtype)) return;
        if (await Edit(L.T("undo.modifyannot"), b => Annotations.AnnotTransform.Rotate(b, new[] { (a.Page, a.Index) }, degrees),
            ChangeInfo.ForAnnots(new[] { a.Page })))
            await Reselect(view, new List<(int, int)> { (a.Page, a.Index) });
    }

    /// <summary>A second tab with the same bytes, name, unsaved state and protection.</summary>
    private async Task DuplicateTab()
    {
        if (Tab is not { } tab) return;
        // The copy is opened from the same byte array with the same display name and dirty flag.
        // If opening yields no tab, nothing else happens.
        if (await _w.OpenBytesAsync(tab.Session.Bytes, display: tab.Session.DisplayName, dirty: tab.Session.Dirty) is not { } copy) return;
        // Security settings are copied field by field from the original session object to the
        // copy's own object, in one tuple assignment.
        var (s, c) = (tab.Session.Security, copy.Session.Security);
        (c.Encrypted, c.UserPasswordRequired, c.UserPassword, c.OwnerPassword, c.Permissions, c.FilePermissions, c.Changed, c.NewOptions) =
            (s.Encrypted, s.UserPasswordRequired, s.UserPassword, s.OwnerPassword, s.Permissions, s.FilePermissions, s.Changed, s.NewOptions);
        // Refreshes the window once the copied security state is in place.
        _w.RefreshState();
    }

    /// <summary>Moves the file into a chosen folder under the same name.</summary>
    private async Task MoveFile()
    {
        if (Tab is not { } tab || tab.Session.FilePath is not { } old) return;
        if (await Dialogs.PickFolder() is not { } dir) return;
        // Full paths are compared without regard to case, so choosing the folder the file already
        // lives in does nothing.
        if (string.Equals(Path.GetFullPath(dir), Path.GetDirectoryName(Path.GetFullPath(old)),
            StringComparison.OrdinalIgnoreCase)) return;
        string target = Path.Combine(dir, Path.GetFileName(old));
        // An existing file at the target is never overwritten. The user is told and the move
        // stops.
        if (File.Exists(target))
        {
            await Dialogs.Message(L.T("cmd.doc.move"), L.T("dlg.rename.exists"));
            return;
        }
        try
        {
            if (tab.Session.Dirty)
            {
                // Pending changes are transferred in the new location instead of being lost.
                if (!await SaveTo(tab, target)) return;
                // The old file is deleted only after SaveTo reports success at the target, so a
                // failed save leaves the original in place.
                File.Delete(old);
            }
            else
            {
                // A clean file is moved as is, and the session path and display name are then
                // pointed at the new location by hand.
                File.Move(old, target);
                tab.Session.FilePath = target;
                tab.Session.DisplayName = Path.GetFileName(target);
            }
            // The tab header is refreshed after either branch.
            tab.UpdateHeader();
            _w.Toast(L.F("doc.moved", dir), severity: InfoBarSeverity.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are shown here. Other exceptions propagate.
            await Dialogs.Message(L.T("cmd.doc.move"), ex.Message);
        }
    }

    /// <summary>Put in the recycle bin. The tab is closed before the file is deleted —
    /// otherwise the session still holds the handle.</summary>
    private async Task MoveToTrash()
    {
        if (Tab is not { } tab || tab.Session.FilePath is not { } path) return;
        if (!await Dialogs.Confirm(L.T("cmd.doc.trash"), L.F("doc.trash.confirm", Path.GetFileName(path)),
            L.T("cmd.doc.trash"))) return;
        // If the tab does not close, the file is left untouched.
        if (!await _w.CloseTab(tab, false)) return;
        try
        {
            // Sends the file to the recycle bin, showing only error dialogs. Cancelling such a
            // dialog raises OperationCanceledException, which the catch below reports.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            // Every recent-files entry matching the path, ignoring case, is dropped so the list
            // does not point at a deleted file.
            Settings.Current.Recent.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            Settings.Save();
            _w.Toast(L.F("doc.trashed", Path.GetFileName(path)), severity: InfoBarSeverity.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            await Dialogs.Message(L.T("cmd.doc.trash"), ex.Message);
        }
    }

    /// <summary>Breakdown by category from the saved file.</summary>
    private async Task AuditSpace()
    {
        if (Tab is not { } tab) return;
        // The audit reads saved bytes, so a dirty document must be confirmed and saved first.
        // Declining or a failed save ends the command.
        if (tab.Session.Dirty && !await Dialogs.Confirm(L.T("cmd.file.audit"), L.T("audit.needsave"), L.T("ui.save"))) return;
        if (tab.Session.Dirty && !await Save(tab)) return;
        byte[] bytes = tab.Session.Bytes;
        // The audit runs on a background task over the captured byte array while a busy indicator
        // is shown.
        var items = await _w.Busy(L.T("cmd.file.audit"), () => Task.Run(() => SpaceAudit.Run(bytes)));
        // The floor of 1 avoids dividing by zero when there are no categories or all report zero
        // bytes.
        var total = Math.Max(1L, items.Sum(i => i.Bytes));
        // Two rows beyond the items: the header row and the final whole-file row.
        var grid = Ui.Grid("200,90,110,80", string.Join(",", Enumerable.Repeat("auto", items.Count + 2)));
        grid.ColumnSpacing = 12; grid.RowSpacing = 4;
        Cell(0, 0, L.T("audit.kind"), header: true);
        Cell(1, 0, L.T("audit.objects"), header: true);
        Cell(2, 0, L.T("audit.size"), header: true);
        Cell(3, 0, "%", header: true);
        int r = 1;
        foreach (var it in items)
        {
            Cell(0, r, L.T("audit." + it.Kind));
            Cell(1, r, it.Objects.ToString("N0"));
            Cell(2, r, FormatBytes(it.Bytes));
            // Share of the category total. Example: 250 of 1000 bytes gives "25.0".
            Cell(3, r, (100.0 * it.Bytes / total).ToString("0.0"));
            r++;
        }
        // Size of the whole file.
        Cell(0, r, L.T("audit.file"), header: true);
        // The last row uses the actual file length, not the category sum, and leaves the object
        // and percent columns empty.
        Cell(2, r, FormatBytes(bytes.Length), header: true);
        await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.file.audit"), grid, L.T("ui.ok")));

        // Header cells are semibold. Data cells align left in the first column and right in the
        // numeric columns.
        void Cell(int c, int row, string text, bool header = false)
        {
            var t = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
            if (header) t.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            else { t.HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right; }
            Grid.SetColumn(t, c); Grid.SetRow(t, row); grid.Children.Add(t);
        }
    }

    /// <summary>
    /// Binary units with one decimal and no tier above MB: 1023 gives "1023 B", 1536 gives "1.5
    /// KB", 5242880 gives "5.0 MB".
    /// </summary>
    private static string FormatBytes(long b) => b < 1024 ? b + " B"
        : b < 1024 * 1024 ? (b / 1024.0).ToString("0.0") + " KB"
        : (b / (1024.0 * 1024)).ToString("0.0") + " MB";

    /// <summary>Sets the zoom mode of every bookmark.</summary>
    private async Task ChangeBookmarkZoom()
    {
        var modes = new (string, string)[]
        {
            ("inherit", L.T("bmzoom.inherit")), ("fitpage", L.T("cmd.view.fitpage")),
            ("fitwidth", L.T("cmd.view.fitwidth")), ("actual", L.T("cmd.view.actualsize"))
        };
        // Radio keys on the left are what SetZoom receives. The labels are only shown, and the
        // default is "inherit".
        var r = await new FormDialog("bmzoom", L.T("cmd.bm.changezoom"))
            .Radio("mode", L.T("bmzoom.mode"), modes, "inherit").ShowAsync();
        // A null result means the dialog was cancelled.
        if (r == null) return;
        // n is set inside the edit function from SetZoom's count, so the toast reports how many
        // bookmarks changed.
        int n = 0;
        if (await Edit(L.T("undo.bookmarks"), b => { (var nb, n) = Bookmarks.SetZoom(b, r.S("mode")); return nb; },
            new ChangeInfo { Bookmarks = true }))
            _w.Toast(L.F("bmzoom.done", n), severity: InfoBarSeverity.Success);
    }

    /// <summary>Excel and PowerPoint export: pages field with the current page, output field
    /// with folder and file name.</summary>
    private async Task ExportOffice(string kind)
    {
        // Needs both a tab and a view, since the page field uses the view's page count and current
        // page.
        if (Tab is not { } tab || View is not { } v) return;
        string title = L.T(kind == "xlsx" ? "cmd.export.excel" : "cmd.export.ppt");
        var r = await new FormDialog("export" + kind, title)
            .Note(L.T(kind == "xlsx" ? "excel.text" : "ppt.text"))
            .Pages("pages", v.PageCount, v.CurrentPage)
            .Output("out", "{Dateiname}")
            .ShowAsync();
        // Stops on cancel, or when the pages field is not a non-empty list of page numbers.
        if (r is null || r["pages"] is not List<int> { Count: > 0 } pages) return;
        if (OutFolder(r, "out") is not { } folder) return;
        // Only one file is written, so the counter and the page passed to OutName are both 1.
        // Without a file path, the display name is used as the base for the name template.
        string path = Path.Combine(folder, OutName(r, "out", tab.Session.FilePath ?? tab.Session.DisplayName, 1, 1, v.PageCount,
            Path.GetFileNameWithoutExtension(tab.Session.DisplayName)) + "." + kind);
        // The bytes are captured on the UI thread before the conversion moves to a background
        // task.
        byte[] bytes = tab.Session.Bytes;
        try
        {
            byte[] data = await _w.Busy(title, () => Task.Run(() => kind == "xlsx"
                ? Core.Conversion.ExcelExport.Convert(bytes, pages)
                : Core.Conversion.PowerPointExport.Convert(bytes, pages, 150)));
            // WriteAllBytesAsync creates the file or overwrites an existing one at the path.
            await File.WriteAllBytesAsync(path, data);
            _w.Toast(L.F("info.saved", Path.GetFileName(path)), severity: InfoBarSeverity.Success);
            // Post-output handling is given the single written path.
            await AfterOutput(r, "out", new[] { path });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Conversion or write failures of the three caught types are shown in a dialog. Other
            // exceptions propagate.
            await Dialogs.Message(title, ex.Message);
        }
    }
}
