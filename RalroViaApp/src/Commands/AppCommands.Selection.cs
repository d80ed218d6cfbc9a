/*
 * Selection, movement, editing, deletion and clipboard handling for annotations in the active tab.
 * The selection is a list of page, index and info entries kept on the tab. Every change to the
 * document goes through Edit, which makes one undo step and reports the pages that changed. After
 * a move or resize, Reselect rebuilds the selection from the page's live annotation list, matching
 * entries by page and index. Copy reads the selected annotations into AnnotSpec records kept in
 * _clipAnnots, and paste and typewriter text build new annotations with Create.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>Pilih annotasi (dari atas kanvas atau panel). Shift menambah ke seleksi yang ada.</summary>
    public void SetSelection(DocumentView view, IEnumerable<AnnotInfo> annots, bool add = false)
    {
        // With no active tab there is no selection to change, so the method returns before
        // touching the views.
        var tab = Tab; if (tab is null) return;
        // A plain selection replaces the old one. With add set, the existing entries stay and each
        // given annotation toggles in or out.
        if (!add) tab.SelectedAnnots.Clear();
        foreach (var a in annots)
        {
            // Entries are matched by page and annotation index, not by AnnotInfo reference, so a
            // fresh AnnotInfo for the same annotation still counts as selected.
            int i = tab.SelectedAnnots.FindIndex(s => s.Page == a.Page && s.Index == a.Index);
            if (i >= 0 && add) tab.SelectedAnnots.RemoveAt(i);               // add pada item terpilih: keluarkan
            else if (i < 0) tab.SelectedAnnots.Add(new(a.Page, a.Index, a));
        }
        // The canvas handles, window state, right pane and comments pane all read
        // tab.SelectedAnnots, so each is refreshed after the list changes.
        view.RelayoutTools();
        _w.RefreshState();
        _w.Right.Refresh();
        _w.Left.Pane<RalroVia.App.Panes.CommentsPane>()?.SyncSelection();
    }

    /// <summary>Gerakkan seluruh seleksi annotasi sebesar (dx, dy).</summary>
    public async Task MoveSelected(DocumentView view, double dx, double dy)
    {
        // An empty selection, or any locked entry, stops the whole move, so a move never applies
        // to only part of the selection.
        var tab = Tab; if (tab is null || tab.SelectedAnnots.Count == 0) return;
        if (tab.SelectedAnnots.Any(s => IsLocked(s.Info))) return;
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        // Annotasi terkunci (/F 128) tidak digerakkan, tombol panah dan seret.
        if (items.Any(i => (tab.SelectedAnnots.First(s => s.Page == i.Page && s.Index == i.Index).Info.Flags & FlagLocked) != 0))
        { _w.Toast(L.T("info.locked"), InfoBarSeverity.Warning); return; }
        // Only the pages that hold a moved annotation are reported as changed, for example two
        // annotations on page 3 give one entry.
        var pages = items.Select(i => i.Page).Distinct().ToArray();
        // Edit's result decides whether to reselect, so a move that fails or is cancelled leaves
        // the cleared list untouched.
        if (await Edit(L.T("undo.moveannot"), b => RalroVia.Core.Annotations.AnnotWriter.Move(b, items, dx, dy), ChangeInfo.ForAnnots(pages)))
            await Reselect(view, items);
    }

    /// <summary>Ubah ukuran satu annotasi (gagang; Core.Annotations.AnnotWriter.Resize).</summary>
    public async Task ResizeSelected(DocumentView view, AnnotInfo a, RectD to)
    {
        // A target narrower or shorter than 2 is ignored, which stops a handle drag from
        // collapsing the annotation to nothing.
        if (to.W < 2 || to.H < 2 || IsLocked(a)) return;
        if (await Edit(L.T("undo.modifyannot"), b => RalroVia.Core.Annotations.AnnotWriter.Resize(b, a.Page, a.Index, to),
            ChangeInfo.ForAnnots(a.Page)))
            await Reselect(view, new() { (a.Page, a.Index) });
    }

    /// <summary>
    /// The old AnnotInfo values hold the geometry from before the edit, so the selection is rebuilt
    /// from the live list that each page returns after the change.
    /// </summary>
    async Task Reselect(DocumentView view, List<(int Page, int Index)> items)
    {
           var tab = Tab; if (tab is null) return;
        tab.SelectedAnnots.Clear();
        foreach (int page in items.Select(i => i.Page).Distinct())
        {
            // Each distinct page is loaded only once, even if several selected annotations sit on
            // it.
            var live = await view.AnnotsAsync(page);
            // An index that is no longer in the live list is dropped from the selection instead of
            // being kept as a stale entry.
            foreach (var (pg, ix) in items.Where(i => i.Page == page))
                if (live.FirstOrDefault(x => x.Index == ix) is { } a) tab.SelectedAnnots.Add(new(pg, ix, a));
        }
        view.RelayoutTools(); _w.RefreshState(); _w.Right.Refresh();
    }

    /// <summary>Edit isi annotasi: FreeText lewat dialog teks, lampiran disimpan, catatan lewat popup, tipe lain lewat dialog komentar.</summary>
    public void EditAnnot(DocumentView view, AnnotInfo a) => EditAnnotAsync(view, a);

    /// <summary>
    /// Each subtype goes to a different editor, and the first matching branch returns. Any subtype
    /// not handled above falls through to the comment dialog.
    /// </summary>
    async Task EditAnnotAsync(DocumentView view, AnnotInfo a)
    {
        if (a.Subtype == AnnotSubtype.FreeText)
        {
            string? v = await Dialogs.Input(L.T("ann.edittext"), L.T("ann.edittext.text"), a.Contents);
            // A null result from the input dialog, or text that has not changed, creates no undo
            // step.
            if (v is not null && v != a.Contents)
                await Edit(L.T("undo.modifyannot"), b => RalroVia.Core.Annotations.AnnotWriter.SetContents(b, a.Page, a.Index, v),
                    ChangeInfo.ForAnnots(a.Page));
            return;
        }
        if (a.Subtype == AnnotSubtype.FileAttachment) { await SaveAttachmentOfAnnot(a); return; }
        if (a.Subtype == AnnotSubtype.Text)
        {
            await OpenNotePopup(view, a);
            return;
        }
        await NoteDialog(view, a);
    }

    /// <summary>Popup catatan di atas kanvas: baca dan edit teks; tombol detail membuka dialog komentar.</summary>
    Task OpenNotePopup(DocumentView view, AnnotInfo a)
    {
        // An empty Subject falls back to the localised note tool name, so the header always has a
        // title.
        string header = L.F("note.header", a.Subject.Length > 0 ? a.Subject : L.T("cmd.tool.note"), a.Author, Pretty(a.Modified));
        return NotePopup.Show(view, a, header, async text =>
        {
            // Text that has not changed is not written, so closing the popup without editing
            // leaves the undo history as it was.
            if (text != a.Contents)
                await Edit(L.T("undo.modifyannot"), b => RalroVia.Core.Annotations.AnnotWriter.SetContents(b, a.Page, a.Index, text),
                    ChangeInfo.ForAnnots(a.Page));
        }, () => NoteDialog(view, a));
    }

    /// <summary>Dialog komentar: edit isi (/Contents), tampilkan balasan dan status review, tambah balasan (/IRT).</summary>
    async Task NoteDialog(DocumentView view, AnnotInfo a)
    {
        // Balasan utas (IRT) dan status review dari daftar hidup.
        var live = await view.AnnotsAsync(a.Page);
        // Entries that point at this annotation through InReplyTo are split into two groups. Those
        // without a State are shown as replies, and those with a State are review status changes.
        var replies = live.Where(x => x.InReplyTo == a.Index && x.State.Length == 0).ToList();
        var states = live.Where(x => x.InReplyTo == a.Index && x.State.Length > 0).ToList();
        var box = new TextBox { Text = a.Contents, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120, Width = 460, IsSpellCheckEnabled = Settings.Current.SpellCheckComments };
        var root = Ui.Col(6, Ui.Text(a.Author + " · " + Pretty(a.Modified), 12, "TextMuted"), box);
        // Only the last status entry in the live list is shown. Its State is lower-cased to build
        // the localised key.
        if (states.Count > 0)
            root.Children.Add(Ui.Text(L.T("ann.status") + ": " + L.T("status." + states[^1].State.ToLowerInvariant()), 12.5, "Accent"));
        foreach (var r in replies)
        {
            var item = new Border { Background = Theme.Brush("PaneHeader"), CornerRadius = new(4), Padding = new(8) };
            item.Child = Ui.Col(2, Ui.Text(r.Author + " · " + Pretty(r.Modified), 11.5, "TextMuted"),
                Ui.Text(r.Contents, 13, "Text", null, TextWrapping.Wrap));
            root.Children.Add(item);
        }
        var reply = new TextBox { PlaceholderText = L.T("ann.replyplaceholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Width = 460, IsSpellCheckEnabled = Settings.Current.SpellCheckComments };
        root.Children.Add(reply);
        string title = L.T("cmd.tool.note");
        var content = new ScrollViewer { Content = root, MaxHeight = 520 };
        // Any result other than the primary Save button discards both text boxes.
        if (await Dialogs.ShowAsync(Dialogs.Make(title, content, L.T("ui.save"), null, L.T("ui.cancel"))) != ContentDialogResult.Primary) return;
        string text = box.Text, rtext = reply.Text.Trim();
        // The reply is trimmed first, so a reply made only of whitespace does not count as a
        // change.
        if (text == a.Contents && rtext.Length == 0) return;
        // The content change and the new reply are chained through the same document bytes, so
        // both land in a single undo step.
        await Edit(L.T("undo.modifyannot"), b =>
        {
            if (text != a.Contents) b = RalroVia.Core.Annotations.AnnotWriter.SetContents(b, a.Page, a.Index, text);
            if (rtext.Length > 0) b = RalroVia.Core.Annotations.AnnotWriter.Reply(b, a.Page, a.Index, rtext, Author, "", "");
            return b;
        }, ChangeInfo.ForAnnots(a.Page));
    }

    /// <summary>Tanggal PDF D:yyyyMMddHHmmss[+zz'mm'] ditampilkan sebagai tanggal setempat.</summary>
    static string Pretty(string pdfDate)
    {
        // Only the twelve digits after "D:" are parsed (year through minute). Seconds and any time
        // offset are not read, and the result is formatted with the short "g" pattern.
        if (pdfDate.StartsWith("D:") && pdfDate.Length >= 14 &&
            DateTime.TryParseExact(pdfDate[2..14], "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var dt))
            return dt.ToString("g");
        // A string that is shorter than 14 characters or does not parse is shown exactly as
        // stored.
        return pdfDate;
    }

    /// <summary>Hapus seleksi (tombol Delete).</summary>
    public void DeleteSelected() => DeleteSelection();

    /// <summary>Hapus annotasi terpilih dalam satu langkah undo.</summary>
    public async Task DeleteSelection()
    {
        // The page and index pairs are copied before the selection is cleared, because the edit
        // runs after the list is emptied.
        var tab = Tab; if (tab is null || tab.SelectedAnnots.Count == 0) return;
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        // The selection handles are removed before the annotations they belong to are deleted.
        tab.SelectedAnnots.Clear(); Tools.ClearSelectionAdorners();
        await Edit(L.T("undo.deleteannot"), b => RalroVia.Core.Annotations.AnnotWriter.Delete(b, items), ChangeInfo.ForAnnots(items.Select(i => i.Page).Distinct().ToArray()));
    }

    /// <summary>Hapus semua annotasi markup di seluruh dokumen (tombol Delete All komentar).</summary>
    async Task DeleteAllComments()
    {
        var tab = Tab; if (tab is null) return;
        if (!await Dialogs.Confirm(L.T("cmd.comments.deleteall"), L.T("dlg.deleteall.text"), L.T("cmd.edit.delete"))) return;
        var doc = tab.Session.Doc;
        // The enumeration runs through PdfiumThread.Run, and the complete list is gathered before
        // the single Edit that deletes it.
        var items = await RalroVia.Core.Pdfium.PdfiumThread.Run(() =>
            Enumerable.Range(0, doc.PageCount).SelectMany(p => doc.Annotations(p).Where(a => a.IsMarkup && a.Subtype != AnnotSubtype.Popup).Select(a => (p, a.Index))).ToList());
        await Edit(L.T("cmd.comments.deleteall"), b => RalroVia.Core.Annotations.AnnotWriter.Delete(b, items), ChangeInfo.All);
    }

    /// <summary>Pilih semua komentar di halaman (Ctrl+A).</summary>
    async Task SelectAllComments()
    {
        var tab = Tab; var v = View; if (tab is null || v is null) return;
        var annots = await v.AnnotsAsync(v.CurrentPage);
        // If another tool is active, the Select tool is switched on first, as for a manual
        // selection.
        if (Tools.Current(tab) is not SelectAnnotTool) Tools.Select("tool.selectcomments");  // Ctrl+A mengaktifkan alat Pilih seperti pemilihan manual
        // Only the current page is covered. Popups and hidden annotations are left out, and the
        // old selection is replaced.
        SetSelection(v, annots.Where(a => a.IsMarkup && a.Subtype != AnnotSubtype.Popup && !a.Hidden), false);
    }

    /// <summary>Salin annotasi pilihan ke papan klip aplikasi.</summary>
    async Task CopyAnnots()
    {
        var tab = Tab; if (tab is null || tab.SelectedAnnots.Count == 0) return;
        var refs = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        _clipAnnots = await Task.Run(() =>
        {
            // The saved session bytes are opened in import mode on a worker thread. Each reference
            // is then read into a standalone AnnotSpec.
            using var doc = RalroVia.Core.Engine.PdfLow.Open(tab.Session.Bytes, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            return refs.Select(r =>
            {
                var d = RalroVia.Core.Engine.PdfLow.AnnotAt(doc.Pages[r.Page], r.Index);
                // The page rotation becomes a quarter-turn count masked to 0–3. For example, 270
                // gives 3 and 450 gives 5 & 3 = 1.
                return d is null ? null : RalroVia.Core.Annotations.AnnotWriter.Read(d, r.Page, (doc.Pages[r.Page].Rotate / 90) & 3);
            }).Where(s => s is not null).Select(s => s!).ToList();
        });
        // References that resolve to no annotation are dropped, so the count shown can be smaller
        // than the selection.
        _w.Toast(L.F("info.copied", _clipAnnots.Count), InfoBarSeverity.Success);
    }

    /// <summary>Sisip annotasi papan klip di halaman tampilan saat ini, digeser 12 pt ke kanan bawah.</summary>
    async Task PasteAnnots()
    {
        var v = View; if (v is null || _clipAnnots is null || _clipAnnots.Count == 0) return;
        int page = v.CurrentPage;
        // Each paste is offset from the stored specs, not from the previous paste, so repeated
        // pastes land at the same spot. The Name is cleared on each copy.
        var list = _clipAnnots.Select(s => Offset(s with { Page = page, Name = "" }, 12, -12)).ToList();
        // The last argument is true only when exactly one annotation is pasted.
        await Create(v, "edit.paste", list, list.Count == 1);
    }

    /// <summary>Geser annotasi sebesar (dx, dy) pt.</summary>
    static RalroVia.Core.Annotations.AnnotSpec Offset(RalroVia.Core.Annotations.AnnotSpec s, double dx, double dy) =>
        s with { Rect = s.Rect.Moved(dx, dy),
                 Quads = [.. s.Quads.Select(q => q.Moved(dx, dy))],
                 Ink = [.. s.Ink.Select(st => (System.Collections.Generic.IReadOnlyList<PointD>)st.Select(p => new PointD(p.X + dx, p.Y + dy)).ToList())],
                 Vertices = [.. s.Vertices.Select(p => new PointD(p.X + dx, p.Y + dy))],
                 Start = s.Start is { } p0 ? new PointD(p0.X + dx, p0.Y + dy) : null,
                 End = s.End is { } p1 ? new PointD(p1.X + dx, p1.Y + dy) : null,
                 Callout = [.. s.Callout.Select(p => new PointD(p.X + dx, p.Y + dy))],
                 TextBox = s.TextBox is { } rr ? rr.Moved(dx, dy) : null };

    /// <summary>Tambahkan teks mesin tik (FreeText, Intent FreeTextTypeWriter, tanpa tepi) seukuran teks, 72 pt dari pojok kiri atas halaman saat ini.</summary>
    async Task AddTypewriterText(string text)
    {
        var v = View; if (v is null) return;
        // The geometry of the current page supplies the left and top edges that the text box is
        // placed from.
        var g = v.Session.Doc.Geometry[v.CurrentPage];
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // The width is the widest line at size 12 plus 6, and the height is 14 per line plus 4.
        // For example, three lines give 3 * 14 + 4 = 46.
        double w = lines.Max(l => RalroVia.Core.Content.WinAnsi.Measure(l, 12)) + 6, h = lines.Length * 14 + 4;
        var s = new RalroVia.Core.Annotations.AnnotSpec
        {
            Subtype = AnnotSubtype.FreeText, Page = v.CurrentPage,
            Rect = new RectD(g.Left + 72, g.Top - 72 - h, w, h), Contents = text,
            Intent = "FreeTextTypeWriter", BorderWidth = 0, Color = RalroVia.Core.Content.Rgb.Black,
            FontColor = RalroVia.Core.Content.Rgb.Black, Author = Author, Subject = L.T("cmd.tool.typewriter")
        };
        // The typewriter text goes through the same Create path as paste, with true passed as for
        // a single pasted annotation.
        await Create(v, "edit.paste", [s], true);
    }
}
