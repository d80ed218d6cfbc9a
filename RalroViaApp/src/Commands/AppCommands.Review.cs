/*
 * Runs the bookmark, review and free-sign commands for the open tab. Every bookmark command
 * gathers a list of root nodes and passes it to UseBookmarks, which asks whether to append or
 * replace and hands the nodes to the bookmarks pane through BookmarkPane. The nodes come from
 * headings or highlights found on the Pdfium thread, from every N pages, or from an imported text
 * file. Word count and compare read the document's data away from the UI thread, then show or open
 * the result. The free-sign helpers list saved signature and initials images from the secure store
 * and build the picker and manager panels. They share _freeSign, _freeSignInitials and
 * _pendingKind with the rest of the class.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.App.Panes;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

/// <summary>Bookmarks, word count, compare, the spelling question and the free-sign lists.</summary>
public sealed partial class AppCommands
{
    // ---- bookmarks: the pane edits the outline; generated trees go through it too

    /// <summary>Shows the bookmarks pane with the document's outline loaded and runs <paramref name="action"/> on it.</summary>
    private async Task BookmarkPane(Func<BookmarksPane, Task> action)
    {
        // With no open tab there is no outline to edit, so the pane is not even shown.
        if (Tab == null) return;
        _w.ShowLeftPane("bookmarks");
        // The pane is looked up after it is shown; if it is not a BookmarksPane, the action is
        // dropped.
        if (_w.Left.Pane<BookmarksPane>() is not { } pane) return;
        // Load is awaited before the action runs, so the action works on the pane with the outline
        // already loaded.
        await pane.Load();
        await action(pane);
    }

    private Task AddBookmarkFromView() => BookmarkPane(p => p.AddBookmark(false));

    /// <summary>Puts generated bookmarks into the outline, after asking whether they replace it or go after it.</summary>
    private async Task UseBookmarks(string title, List<BookmarkNode> roots)
    {
        // An empty list never reaches the pane, so an existing outline is left as it is.
        if (roots.Count == 0)
        {
            await Dialogs.Message(title, L.T("bm.none"));
            return;
        }
        // Append is preselected; Replace later gets true as its second argument only when append
        // stays chosen.
        var v = await new FormDialog("bm-apply", title)
            .Note(L.F("bm.found", roots.Count))
            .Radio("mode", L.T("bm.mode"), [("append", L.T("bm.append")), ("replace", L.T("bm.replace"))], "append")
            .ShowAsync();
        // A null result means the dialog was cancelled, and nothing changes.
        if (v == null) return;
        await BookmarkPane(p => p.Replace(roots, v.S("mode") == "append"));
    }

    private async Task BookmarksFromText()
    {
        if (Tab is not { } tab) return;
        // The document is taken from the tab before the worker closure runs, so the closure does
        // not read the tab.
        var doc = tab.Session.Doc;
        // Heading detection runs on the Pdfium thread with UserInitiated priority, behind a busy
        // indicator; the highlight variant below does without the indicator.
        var roots = await _w.Busy(L.T("cmd.bm.fromtext"), () => PdfiumThread.Run(() => Bookmarks.FromHeadings(doc), WorkPriority.UserInitiated));
        await UseBookmarks(L.T("cmd.bm.fromtext"), roots);
    }

    private async Task BookmarksFromHighlights()
    {
        if (Tab is not { } tab) return;
        var doc = tab.Session.Doc;
        var roots = await PdfiumThread.Run(() => Bookmarks.FromHighlights(doc), WorkPriority.UserInitiated);
        await UseBookmarks(L.T("cmd.bm.fromhighlights"), roots);
    }

    private async Task BookmarksEveryN()
    {
        if (Tab is not { } tab) return;
        // n is an integer from 1 to 1000 and starts at 1; the title field only shows the macro
        // hint, so EveryNth gets the title text as typed.
        var v = await new FormDialog("bm-everyn", L.T("cmd.bm.everyn"))
            .Number("n", L.T("bm.everyn.n"), 1, 1, 1000)
            .Text("title", L.T("bm.everyn.title"), L.T("bm.everyn.default"), macros: true)
            .ShowAsync();
        if (v == null) return;
        // EveryNth is called directly on this thread with the page count, the step and the raw
        // title.
        await UseBookmarks(L.T("cmd.bm.everyn"), Bookmarks.EveryNth(tab.Session.Doc.PageCount, v.I("n"), v.S("title")));
    }

    private async Task ExportBookmarks()
    {
        if (Tab is not { } tab) return;
        var doc = tab.Session.Doc;
        // The existing outline is read on the Pdfium thread.
        var roots = await PdfiumThread.Run(() => doc.Bookmarks(), WorkPriority.UserInitiated);
        // An empty outline gives a message instead of a file.
        if (roots.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.bm.exporttext"), L.T("toc.nobookmarks"));
            return;
        }
        // The suggested file name is the display name without its extension plus ".txt", so
        // "Report.pdf" becomes "Report.txt".
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + ".txt", L.T("bm.textfile"), ".txt");
        if (path == null) return;
        await File.WriteAllTextAsync(path, Bookmarks.ExportText(roots));
        _w.Toast(L.T("bm.exported"), InfoBarSeverity.Success);
    }

    private async Task ImportBookmarks()
    {
        if (Tab is not { } tab) return;
        var path = await Dialogs.PickFile(".txt");
        if (path == null) return;
        var text = await File.ReadAllTextAsync(path);
        // The page count is passed together with the file text, and the imported nodes go through
        // the same append-or-replace question.
        await UseBookmarks(L.T("cmd.bm.importtext"), Bookmarks.ImportText(text, tab.Session.Doc.PageCount));
    }

    // ---- review

    private async Task WordCount()
    {
        if (Tab is not { } tab) return;
        var doc = tab.Session.Doc;
        // Both totals are summed page by page on the Pdfium thread: words come from WordCount, and
        // characters are the page text's non-whitespace characters, so "a b" counts 2.
        var (words, chars) = await PdfiumThread.Run(() =>
        {
            int w = 0, c = 0;
            for (int p = 0; p < doc.PageCount; p++)
            {
                w += doc.WordCount(p);
                c += doc.PageTextString(p).Count(ch => !char.IsWhiteSpace(ch));
            }
            return (w, c);
        }, WorkPriority.UserInitiated);
        // The message gets the page count, the word total and the character total, in that order.
        await Dialogs.Message(L.T("cmd.review.wordcount"), L.F("wordcount.text", doc.PageCount, words, chars));
    }

    /// <summary>Compares another PDF (the older version) with this one and opens the result: this
    /// document with the changes marked as comments and a summary.</summary>
    private async Task CompareDialog()
    {
        if (Tab is not { } tab) return;
        var other = await Dialogs.PickFile(".pdf");
        if (other == null) return;
        var v = await new FormDialog("compare", L.T("cmd.review.compare"))
            .Note(L.F("compare.text", Path.GetFileName(other), tab.Session.DisplayName))
            .Check("visual", L.T("compare.visual"), true)
            .ShowAsync();
        if (v == null) return;
        // The current bytes and name are read from the session before Task.Run, so the background
        // work touches no session state.
        var newBytes = tab.Session.Bytes;
        var newName = tab.Session.DisplayName;
        // The labels are localized here, on the calling thread, and passed into the background
        // work as finished strings.
        var labels = new CompareLabels(L.T("compare.title"), L.T("compare.old"), L.T("compare.new"));
        byte[] result;
        try
        {
            var oldBytes = await File.ReadAllBytesAsync(other);
            // Run compares the old bytes with the new ones, with the visual option as ticked, and
            // Annotate writes the differences into the new document. Annotate also receives the
            // old file name, the new name, the author and the labels. Both run on the thread pool
            // behind a busy indicator.
            result = await _w.Busy(L.T("compare.busy"), () => Task.Run(() =>
                Compare.Annotate(newBytes, Compare.Run(oldBytes, newBytes, v.B("visual")), Path.GetFileName(other), newName, Author, labels)));
        }
        catch (Exception e) when (e is IOException or PdfOpenException or PdfPasswordException)
        {
            await Dialogs.Message(L.T("cmd.review.compare"), L.F("compare.fail", e.Message));
            return;
        }
        // The result opens as a new document marked dirty, named after the current one:
        // "Offer.pdf" gives "Offer – " plus the localized suffix plus ".pdf".
        await _w.OpenBytesAsync(result, null, Path.GetFileNameWithoutExtension(newName) + " – " + L.T("compare.suffix") + ".pdf", dirty: true);
    }

    /// <summary>One misspelling: change it (to the text in the box), skip it, ignore the word
    /// everywhere, add it to the dictionary; null when the run is cancelled.</summary>
    private async Task<(string Action, string Replacement)?> AskSpelling(SpellCheck sc, SpellItem item, string text, SpellIssue issue)
    {
        // The two extra buttons set chosen and close the dialog with Secondary; chosen is checked
        // first, so those closes are not read as skip.
        string? chosen = null;
        // The context reaches up to 40 characters on each side, clamped to the text: with Start
        // 10, Length 5 and a 100-character text, from is 0 and to is 55.
        int from = Math.Max(0, issue.Start - 40), to = Math.Min(text.Length, issue.Start + issue.Length + 40);
        var context = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
        // An ellipsis is added only where the context is cut off; here that means from is greater
        // than 0.
        context.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = (from > 0 ? "…" : "") + text[from..issue.Start] });
        context.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text.Substring(issue.Start, issue.Length), Foreground = Theme.Brush("Danger") });
        context.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = text[(issue.Start + issue.Length)..to] + (to < text.Length ? "…" : "") });
        // The box starts with the misspelled word, so pressing Change without editing replaces the
        // word with itself.
        var box = new TextBox { Header = L.T("spell.replacement"), Text = issue.Word };
        var more = Ui.Row(8,
            Ui.Button(L.T("spell.ignoreall"), () => { chosen = "ignoreall"; DialogService.Current.Close(ContentDialogResult.Secondary); }),
            Ui.Button(L.T("spell.add"), () => { chosen = "add"; DialogService.Current.Close(ContentDialogResult.Secondary); }));
        var r = await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.review.spellcheck"),
            Ui.Col(10, Ui.Text(item.Label, 12.5, "TextMuted"), context, box, more),
            L.T("spell.change"), L.T("spell.skip"), L.T("ui.cancel")));
        if (chosen != null) return (chosen, "");
        // Primary gives change with the box text and Secondary gives skip; cancel, or any other
        // close, gives null, which ends the run.
        return r switch
        {
            ContentDialogResult.Primary => ("change", box.Text),
            ContentDialogResult.Secondary => ("skip", ""),
            _ => null,
        };
    }

    /// <summary>An image file's bytes; <paramref name="filter"/> names its types as "*.png;*.jpg".</summary>
    private async Task<byte[]?> PickImageBytes(string title, string filter)
    {
        // Extensions are taken from each "*.ext" in the filter, so "*.png;*.jpg" gives ".png" and
        // ".jpg"; a filter with none falls back to four image types.
        var exts = Regex.Matches(filter, @"\*(\.\w+)").Select(m => m.Groups[1].Value).ToArray();
        var path = await Dialogs.PickFile(exts.Length > 0 ? exts : [".png", ".jpg", ".jpeg", ".bmp"]);
        if (path == null) return null;
        // A read error is shown to the user and gives null, the same result as cancelling the
        // picker.
        try { return await File.ReadAllBytesAsync(path); }
        catch (IOException e) { await Dialogs.Message(title, e.Message); return null; }
    }

    // ---- free sign: the saved signatures and initials (Secure store, "freesign-sig-…"/"freesign-ini-…")

    private static IEnumerable<(string Key, byte[] Image, bool Initials)> FreeSigns()
    {
        // Keys with the "freesign-" prefix are sorted in descending order, and keys whose read
        // returns null are skipped. Only the "freesign-ini-" prefix marks initials; any other key
        // counts as a signature. The sequence is lazy, so each enumeration reads the store again.
        foreach (var key in Secure.Store.List("freesign-").OrderByDescending(k => k))
            if (Secure.Store.Read(key) is { } png)
                yield return (key, png, key.StartsWith("freesign-ini-", StringComparison.Ordinal));
    }

    private static async Task<Image> FreeSignImage(byte[] png)
    {
        // The bytes are copied into an in-memory stream and rewound to position 0 before decoding;
        // otherwise the decoder would start reading at the end. The image is 56 high, at most 260
        // wide, and scaled uniformly.
        var bmp = new BitmapImage();
        using var st = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await st.WriteAsync(System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(png));
        st.Seek(0);
        await bmp.SetSourceAsync(st);
        return new Image { Source = bmp, Height = 56, MaxWidth = 260, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
    }

    /// <summary>The saved signatures to choose from, and the two buttons that make a new one.</summary>
    private async Task FillFreeSignPicker(StackPanel panel, Func<ContentDialog?> dialog, Action<(byte[] Image, bool Initials)> pick)
    {
        // Clearing first lets the panel be filled again without duplicate entries.
        panel.Children.Clear();
        foreach (var (_, png, initials) in FreeSigns())
        {
            // The dialog is fetched through a function when the entry is clicked, and the null
            // check covers the case where there is no dialog then. A click passes the image and
            // its kind to pick, then hides the dialog.
            var b = Ui.Flat(Ui.Row(10, await FreeSignImage(png), Ui.Text(L.T(initials ? "freesign.initials" : "freesign.signature"), 12, "TextMuted")),
                () => { pick((png, initials)); dialog()?.Hide(); });
            panel.Children.Add(b);
        }
        // The empty note appears only when no saved entry was added; the add buttons come after it
        // either way.
        if (panel.Children.Count == 0) panel.Children.Add(Ui.Text(L.T("freesign.nothing"), 12.5, "TextMuted", wrap: TextWrapping.Wrap));
        // Each add button hides the dialog before creating a new image; pick runs only when
        // CreateFreeSign returns an image.
        panel.Children.Add(Ui.Row(8,
            Ui.Button(L.T("freesign.addsig"), async () => { dialog()?.Hide(); if (await CreateFreeSign(false) is { } png) pick((png, false)); }),
            Ui.Button(L.T("freesign.addini"), async () => { dialog()?.Hide(); if (await CreateFreeSign(true) is { } png) pick((png, true)); })));
    }

    /// <summary>The saved signatures with use and delete; the add buttons close the manager with
    /// <see cref="_pendingKind"/> set and call <paramref name="createNew"/>.</summary>
    private async Task FillFreeSignManager(StackPanel panel, Func<ContentDialog?> dialog, Action createNew)
    {
        panel.Children.Clear();
        foreach (var (key, png, initials) in FreeSigns())
        {
            // Use stores the image and its kind in the shared free-sign fields; the tool is
            // selected only when a document is open.
            var use = Ui.Button(L.T("freesign.use"), () =>
            {
                _freeSign = png;
                _freeSignInitials = initials;
                dialog()?.Hide();
                if (HasDoc) Tools.Select("tool.freesign");
            });
            // Deletion asks for confirmation first, then rebuilds this panel with the same
            // arguments, so the list matches the store.
            var delete = Ui.Button(L.T("ui.delete"), async () =>
            {
                if (!await Dialogs.Confirm(L.T("cmd.freesign.manage"), L.T("freesign.deleteconfirm"), L.T("ui.delete"))) return;
                Secure.Store.Delete(key);
                await FillFreeSignManager(panel, dialog, createNew);
            });
            panel.Children.Add(Ui.Row(10, await FreeSignImage(png), Ui.Text(L.T(initials ? "freesign.initials" : "freesign.signature"), 12, "TextMuted"), use, delete));
        }
        if (panel.Children.Count == 0) panel.Children.Add(Ui.Text(L.T("freesign.nothing"), 12.5, "TextMuted", wrap: TextWrapping.Wrap));
        // Unlike the picker, these buttons set _pendingKind to "sig" or "ini" and call createNew
        // before hiding the dialog.
        panel.Children.Add(Ui.Row(8,
            Ui.Button(L.T("freesign.addsig"), () => { _pendingKind = "sig"; createNew(); dialog()?.Hide(); }),
            Ui.Button(L.T("freesign.addini"), () => { _pendingKind = "ini"; createNew(); dialog()?.Hide(); })));
    }
}
