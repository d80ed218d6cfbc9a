/*
 * Implements the document-level file commands: optimized saving, OCR, deskewing and enhancing
 * scanned pages, exporting to Word, text and attachment files, registering the File, Edit and Find
 * commands, and opening PDFs. Most commands follow one path. A FormDialog collects the options,
 * and a null result from ShowAsync means the user cancelled, so the command stops. Commands that
 * write a separate output run a Core.Conversion or Core.Engine call on a background task with a
 * snapshot of the session bytes. Commands that change the open document instead pass a function of
 * the current document to Edit and read back its bool result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using WinRT.Interop;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// Writes an optimized copy of the active document to a new file and leaves the open session as
    /// it is. The original document's encryption is then reapplied to that copy.
    /// </summary>
    private async Task SaveOptimized()
    {
        // Tab is read once so every later step, across all the awaits, works on the same tab even
        // if the active tab changes meanwhile.
        var tab = Tab;
        if (tab is null)
            return;
        var form = new FormDialog("optimize", L.T("cmd.file.saveoptimized"))
            .Note(L.F("optimize.size", Size(tab.Session.Bytes.Length)))
            .Heading(L.T("optimize.images"))
            .Number("above", L.T("optimize.above"), 225, 0, 1200)
            .Number("target", L.T("optimize.target"), 150, 50, 600)
            .Number("quality", L.T("images.quality"), 75, 0, 100)
            .Heading(L.T("optimize.cleanup"))
            .Check("dedupe", L.T("optimize.dedupe"), true)
            .Check("thumbs", L.T("sanitize.thumbs"), true)
            .Check("private", L.T("sanitize.private"), true)
            .Check("metadata", L.T("sanitize.metadata"), false)
            .Check("scripts", L.T("sanitize.scripts"), false)
            .Check("attachments", L.T("sanitize.attachments"), false)
            .Check("bookmarks", L.T("sanitize.bookmarks"), false)
            .Check("fields", L.T("optimize.forms"), false)
            .Check("flatten", L.T("optimize.flatten"), false);
        form.PrimaryText = L.T("optimize.go");
        var values = await form.ShowAsync();
        if (values is null)
            return;
        // For a display name "scan.pdf" this proposes "scan_" plus the localized suffix plus
        // ".pdf".
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + "_" + L.T("optimize.suffix") + ".pdf",
            "PDF", ".pdf");
        if (path is null)
            return;
        var options = new RalroVia.Core.Conversion.OptimizeOptions
        {
            DownsampleAboveDpi = values.D("above"),
            TargetDpi = values.D("target"),
            JpegQuality = values.I("quality"),
            Deduplicate = values.B("dedupe"),
            RemoveThumbnails = values.B("thumbs"),
            RemovePrivateData = values.B("private"),
            RemoveMetadata = values.B("metadata"),
            RemoveJavaScript = values.B("scripts"),
            RemoveAttachments = values.B("attachments"),
            RemoveBookmarks = values.B("bookmarks"),
            RemoveForms = values.B("fields"),
            FlattenComments = values.B("flatten")
        };
        // The bytes and the session are captured before the background run, so the optimizer works
        // on this snapshot rather than on whatever Tab refers to later.
        var bytes = tab.Session.Bytes;
        var session = tab.Session;
        try
        {
            var (result, rep) = await _w.Busy(L.T("optimize.busy"),
                () => Task.Run(() => RalroVia.Core.Conversion.Optimizer.Run(bytes, options)));
            // Picks the security of the written file. If the user changed the security settings,
            // the output is encrypted with the new options, or left unencrypted when those options
            // are null. If nothing changed but the source was encrypted and
            // ProtectionNeedsPasswords is false, ReEncrypt copies the original settings onto the
            // output. In every other case the optimizer output is written unchanged.
            var final = session.Security.Changed
                ? session.Security.NewOptions is null ? result : RalroVia.Core.Engine.PdfSecurity.Encrypt(result, session.Security.NewOptions)
                : session.Security.Encrypted && !session.ProtectionNeedsPasswords ? ReEncrypt(session, result) : result;
            await File.WriteAllBytesAsync(path, final);
            // The "after" size is taken from final, so any added encryption is counted. Saved is a
            // fraction that is rounded to a percent, so 0.374 is shown as 37.
            await Dialogs.Message(L.T("cmd.file.saveoptimized"),
                L.F("optimize.report", Size(rep.Before), Size(final.Length), Math.Round(rep.Saved * 100),
                    rep.ImagesResampled, rep.ImagesRecompressed, rep.Duplicates));
            Settings.Current.AddRecent(path, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here and reported. Any other exception,
            // including one from the optimizer, propagates to the caller.
            await Dialogs.Message(L.T("err.save"), ex.Message);
        }
    }

    /// <summary>
    /// Opens the plain bytes as a temporary session, copies six security fields from the source
    /// session, and serializes the copy through BytesForSaving so the output carries the same
    /// passwords and permissions.
    /// </summary>
    private static byte[] ReEncrypt(PdfSession s, byte[] plain)
    {
        var copy = PdfSession.Open(plain);
        copy.Security.Encrypted = s.Security.Encrypted;
        copy.Security.OwnerPassword = s.Security.OwnerPassword;
        copy.Security.UserPassword = s.Security.UserPassword;
        copy.Security.UserPasswordRequired = s.Security.UserPasswordRequired;
        copy.Security.Permissions = s.Security.Permissions;
        copy.Security.FilePermissions = s.Security.FilePermissions;
        var result = copy.BytesForSaving();
        copy.Dispose();
        return result;
    }

    /// <summary>
    /// Values under 1 MiB are shown as whole kilobytes and larger ones as megabytes with one
    /// decimal. For example, 512000 gives "500 KB" and 3145728 gives "3.0 MB". The N formats use
    /// the current culture's separators.
    /// </summary>
    public static string Size(long bytes)
        => bytes < 1024 * 1024 ? (bytes / 1024.0).ToString("N0") + " KB" : (bytes / 1048576.0).ToString("N1") + " MB";

    /// <summary>
    /// Runs OCR over the chosen pages as an undoable edit of the open document, then reports how
    /// many entries came back in the result dictionary.
    /// </summary>
    private async Task OcrDialog()
    {
        if (View is null || Tab is null)
            return;
        var langs = Core.Conversion.Ocr.Languages();
        // With no OCR languages available the dialog is never shown. The user only gets a message.
        if (langs.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.ocr.pages"), L.T("ocr.nolang"));
            return;
        }
        // Each language choice pairs the language code, which is the stored value, with its
        // CultureInfo display name for the list.
        var form = new FormDialog("ocr", L.T("cmd.ocr.pages"))
            .Note(L.T("ocr.text"))
            .Choice("lang", L.T("ocr.lang"),
                langs.Select(l => (l, new System.Globalization.CultureInfo(l).DisplayName)).ToList(),
                OcrLanguage())
            .Check("force", L.T("ocr.force"), false)
            .Check("deskew", L.T("ocr.deskewfirst"), false)
            .Pages("pages", View.PageCount, View.CurrentPage, true);
        // The extra note appears only when no available language code starts with "de", ignoring
        // case.
        if (!langs.Any(l => l.StartsWith("de", StringComparison.OrdinalIgnoreCase)))
            form.Note(L.T("ocr.addgerman"));
        form.PrimaryText = L.T("ocr.go");
        var values = await form.ShowAsync();
        if (values is null)
            return;
        // The language is saved before the run starts, so it persists even if the edit later
        // fails.
        Settings.Current.OcrLanguage = values.S("lang");
        Settings.Save();
        // The cast relies on the Pages field storing a List<int>. Any other type throws
        // InvalidCastException.
        var pages = (List<int>)values["pages"];
        // The Edit callback fills this in. It stays null if the callback never reaches the
        // assignment.
        Dictionary<int, int>? words = null;
        var options = new Core.Conversion.OcrOptions
        {
            Language = values.S("lang"), Force = values.B("force"), Deskew = values.B("deskew")
        };
        var ok = await Edit(L.F("ocr.busy", pages.Count),
            b =>
            {
                // The Edit callback is synchronous, so the async OCR is blocked on here. GetResult
                // rethrows the original exception rather than an AggregateException.
                var (document, counts) = Core.Conversion.Ocr.RunAsync(b, pages, options).GetAwaiter().GetResult();
                words = counts;
                return document;
            });
        if (!ok)
            return;
        // For a result of {0: 120, 2: 80}, the success message gets 2 entries and a total of 200.
        // A null or empty result shows the informational message instead.
        if (words is null || words.Count == 0)
            _w.Toast(L.T("ocr.nothing"), InfoBarSeverity.Informational);
        else
            _w.Toast(L.F("ocr.done", words.Count, words.Values.Sum()), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Straightens the chosen pages as one edit and counts how many entries the deskew call
    /// returned.
    /// </summary>
    private async Task DeskewDialog()
    {
        if (View is null)
            return;
        var values = await new FormDialog("deskew", L.T("cmd.ocr.deskew"))
            .Note(L.T("deskew.text"))
            .Pages("pages", View.PageCount, View.CurrentPage, true)
            .ShowAsync();
        if (values is null)
            return;
        var pages = (List<int>)values["pages"];
        var count = 0;
        var ok = await Edit(L.T("cmd.ocr.deskew"),
            b =>
            {
                // The number of returned angles becomes the count shown in the toast.
                var (document, angles) = Core.Conversion.Raster.Deskew(b, pages, 100);
                count = angles.Count;
                return document;
            });
        if (ok)
            _w.Toast(count == 0 ? L.T("deskew.none") : L.F("deskew.done", count), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Rasterizes the chosen pages with enhancement, in gray or black-and-white at 200 or 300 dpi,
    /// and then optionally runs OCR on the new page images, all as a single edit.
    /// </summary>
    private async Task EnhanceDialog()
    {
        if (View is null)
            return;
        var values = await new FormDialog("enhance", L.T("cmd.ocr.enhance"))
            .Note(L.T("enhance.text"))
            .Radio("color", L.T("scan.color"), [("gray", L.T("scan.color.gray")), ("bw", L.T("scan.color.bw"))], "gray")
            .Choice("dpi", L.T("scan.dpi"), [("200", "200 dpi"), ("300", "300 dpi")], "300")
            .Check("deskew", L.T("enhance.deskew"), true)
            .Check("ocr", L.T("scan.ocr"), Core.Conversion.Ocr.Languages().Count > 0)
            .Pages("pages", View.PageCount, View.CurrentPage, true)
            .ShowAsync();
        if (values is null)
            return;
        var pages = (List<int>)values["pages"];
        var options = new Core.Conversion.RasterOptions
        {
            Dpi = double.Parse(values.S("dpi")), Color = values.S("color") == "bw" ? Core.Conversion.RasterColor.BlackWhite : Core.Conversion.RasterColor.Gray,
            Enhance = true, Deskew = values.B("deskew"), JpegQuality = 75
        };
        // Availability is checked again, so a ticked box alone cannot start OCR without a
        // language.
        var ocr = values.B("ocr") && Core.Conversion.Ocr.Languages().Count > 0;
        // This dialog has no language field, so OCR uses the language returned by OcrLanguage().
        var lang = OcrLanguage();
        await Edit(L.T("cmd.ocr.enhance"), b =>
        {
            var document = Core.Conversion.Raster.Rasterize(b, pages, options);
            if (!ocr)
                return document;
            // Force is set because the pages were just rasterized. The per-entry counts are
            // discarded here.
            var (result, _) = Core.Conversion.Ocr.RunAsync(document, pages, new Core.Conversion.OcrOptions { Language = lang, Force = true }).GetAwaiter().GetResult();
            return result;
        });
    }

    /// <summary>
    /// Converts the chosen pages to a .docx file in a folder picked through the form's output
    /// field, then hands the written path to AfterOutput.
    /// </summary>
    private async Task ExportWord()
    {
        var tab = Tab;
        var v = View;
        if (tab is null || v is null)
            return;
        var form = new FormDialog("exportword", L.T("cmd.export.word"))
            .Note(L.T("word.text"))
            .Check("headings", L.T("word.headings"), true)
            .Check("images", L.T("word.scans"), true)
            .Check("breaks", L.T("word.breaks"), true)
            .Pages("pages", v.PageCount, v.CurrentPage, false)
            .Output("out", "{Dateiname}");
        var values = await form.ShowAsync();
        if (values is null)
            return;
        // A null folder means no output location was chosen, and the export is abandoned.
        var folder = OutFolder(values, "out");
        if (folder is null)
            return;
        // OutName builds the base name from the output template, the source path (or the display
        // name when the file has not been saved), the counters 1 and 1, the page count and the
        // bare display name. ".docx" is appended after that.
        var path = Path.Combine(folder, OutName(values, "out", tab.Session.FilePath ?? tab.Session.DisplayName, 1, 1,
            v.PageCount, Path.GetFileNameWithoutExtension(tab.Session.DisplayName)) + ".docx");
        var pages = (List<int>)values["pages"];
        var bytes = tab.Session.Bytes;
        var options = new RalroVia.Core.Conversion.WordExportOptions
        {
            DetectHeadings = values.B("headings"),
            ImagesForScans = values.B("images"),
            PageBreaks = values.B("breaks")
        };
        try
        {
            var built = await _w.Busy(L.T("word.busy"), () => Task.Run(() =>
                RalroVia.Core.Conversion.WordExport.Convert(bytes, pages, options)));
            await File.WriteAllBytesAsync(path, built);
            _w.Toast(L.F("info.saved", Path.GetFileName(path)), InfoBarSeverity.Success);
            await AfterOutput(values, "out", [path]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            await Dialogs.Message(L.T("cmd.export.word"), ex.Message);
        }
    }

    /// <summary>
    /// Extracts the text of every page, indices 0 to PageCount minus 1, and writes it as UTF-8 with
    /// a byte-order mark.
    /// </summary>
    private async Task ExportText()
    {
        var tab = Tab;
        var v = View;
        if (tab is null || v is null)
            return;
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + ".txt",
            L.T("export.textfile"), ".txt");
        if (path is null)
            return;
        var document = tab.Session.Doc;
        var text = await Task.Run(() => RalroVia.Core.Conversion.Export.Text(document, Enumerable.Range(0, v.PageCount).ToList(), true));
        await File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(true));
        _w.Toast(L.F("info.saved", Path.GetFileName(path)), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Saves each embedded attachment of the document into a folder the user picks.
    /// </summary>
    private async Task ExportAttachments()
    {
        var tab = Tab;
        if (tab is null)
            return;
        // An empty attachment list ends the command with a message, before the folder picker
        // appears.
        var items = await Task.Run(() => Core.Engine.Attachments.List(tab.Session.Bytes));
        if (items.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.export.attachments"), L.T("att.empty"));
            return;
        }
        var folder = await Dialogs.PickFolder();
        if (folder is null)
            return;
        var bytes = tab.Session.Bytes;
        var saved = await Task.Run(() =>
        {
            var count = 0;
            foreach (var item in items)
            {
                // Entries whose data comes back null are skipped and not counted in the total.
                var data = Core.Engine.Attachments.Data(bytes, item.Name);
                if (data is null)
                    continue;
                // GetFileName drops any directory part of the stored name, and each invalid
                // file-name character becomes '_', so "a:b.txt" is saved as "a_b.txt". Names that
                // end up equal write to the same path, with the later file replacing the earlier
                // one.
                var safe = string.Concat(Path.GetFileName(item.Name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                File.WriteAllBytes(Path.Combine(folder, safe), data);
                count++;
            }
            return count;
        });
        _w.Toast(L.F("export.done", saved), InfoBarSeverity.Success);
    }

    /// <summary>
    /// Registers file, edit and find commands. The keywords strings are extra search terms; those
    /// marked onlyInContext are limited to their context, and those with KeyScope.Document bind
    /// their shortcut to the document scope.
    /// </summary>
    private void RegisterFile()
    {
        // ---- File --------------------------------------------------------
        Add("file.open", "open", async () => await OpenDialog(), "Ctrl+O", keywords: "open öffnen datei", needsDoc: false);
        // The needsDoc: false option lets this command, like open, new, reopen, settings, exit and
        // open session, be registered for use without a document.
        Add("file.openurl", "url", async () => await OpenUrl(), null, scope: KeyScope.Document, keywords: "url web download", needsDoc: false);
        Add("file.new", "new-doc", () => { _w.ShowBackstage("new"); return Task.CompletedTask; }, needsDoc: false);
        Add("file.save", "save", async () => { if (Tab is not null) await Save(Tab); }, "Ctrl+S", onlyInContext: true);
        Add("file.saveas", "save-as", async () => { if (Tab is not null) await SaveAs(Tab); }, "Ctrl+Shift+S", onlyInContext: true);
        // This entry has no shortcut and is enabled only while HasDoc is true.
        Add("file.saveoptimized", "save-optimized", () => SaveOptimized(), enabled: () => HasDoc, onlyInContext: true, scope: KeyScope.Document);
        Add("file.print", "print", () => Print(), "Ctrl+P", onlyInContext: true);
        // Revert is enabled only when the document has a file path and unsaved changes.
        Add("file.revert", "revert", () => Revert(), enabled: () => Tab?.Session.FilePath is not null && Tab.Session.Dirty, onlyInContext: true, scope: KeyScope.Document);
        Add("file.properties", "doc-properties", () => DocumentProperties(), "Ctrl+D", onlyInContext: true, scope: KeyScope.Document);
        Add("file.rename", "rename", () => Rename(), "F2", enabled: () => Tab?.Session.FilePath is not null, onlyInContext: true, scope: KeyScope.Document);
        Add("file.close", "close", async () => { if (Tab is not null) await _w.CloseTab(Tab, true); }, "Ctrl+W", onlyInContext: true);
        Add("file.closeall", "close", () => _w.CloseAll(), onlyInContext: true);
        Add("file.reopen", "recent", () => _w.ReopenClosed(), "Ctrl+Shift+W", needsDoc: false);
        Add("file.settings", "settings", () => Preferences(), "Ctrl+K", needsDoc: false);
        Add("file.exit", "exit", () => _w.Quit(), "Ctrl+Q", needsDoc: false);

        Add("file.opensession", "sessions", () => OpenSessionFile(), scope: KeyScope.Document, needsDoc: false);
        Add("file.savesession", "sessions", () => SaveSessionFile(), scope: KeyScope.Document);

        // ---- Edit ---------------------------------------------------------
        Add("edit.undo", "undo", () => Undo(), "Ctrl+Z", enabled: () => Tab?.Session.CanUndo ?? false, onlyInContext: true, scope: KeyScope.Document);
        Add("edit.redo", "redo", () => Redo(), "Ctrl+Y", enabled: () => Tab?.Session.CanRedo ?? false, onlyInContext: true, scope: KeyScope.Document);
        Add("edit.cut", "cut", () => Cut(), "Ctrl+X", enabled: () => Tab?.SelectedAnnots.Count > 0, onlyInContext: true, scope: KeyScope.Document);
        Add("edit.copy", "copy", () => Copy(), "Ctrl+C", onlyInContext: true, scope: KeyScope.Document);
        Add("edit.paste", "paste", () => Paste(), "Ctrl+V", onlyInContext: true, scope: KeyScope.Document);
        // This entry has a null action and lists child command ids. It groups cut, copy and paste
        // under one entry, and find.menu does the same for the find commands.
        Add("edit.clipboard", "clipboard", null, null, children: ["edit.cut", "edit.copy", "edit.paste"], onlyInContext: true, scope: KeyScope.Document);
        Add("edit.delete", "delete", () => DeleteSelection(), "Del", enabled: () => Tab?.SelectedAnnots.Count > 0, onlyInContext: true, scope: KeyScope.Document);
        Add("edit.selectall", "select-text", () => SelectAll(), "Ctrl+A", onlyInContext: true, scope: KeyScope.Document);
        Add("edit.deselect", "select-object", () => Deselect(), onlyInContext: true, scope: KeyScope.Document);

        // ---- Find ---------------------------------------------------------
        Add("find.find", "find", () => ShowFind(), "Ctrl+F", onlyInContext: true);
        Add("find.next", "next-page", () => FindStep(1), "F3", onlyInContext: true);
        Add("find.prev", "prev-page", () => FindStep(-1), "Shift+F3", onlyInContext: true);
        Add("find.searchpane", "search-pane", () => _w.ShowLeftPane("search"), "Ctrl+Alt+F", onlyInContext: true, scope: KeyScope.Document);
        Add("find.menu", "find", null, children: ["find.find", "find.searchpane", "find.next", "find.prev"], onlyInContext: true, scope: KeyScope.Document);
    }

    /// <summary>
    /// Every file picked with the multi-select picker is opened one after another, each open
    /// awaited before the next.
    /// </summary>
    public async Task OpenDialog()
    {
        foreach (var path in await Dialogs.PickFiles(true, ".pdf"))
            await _w.OpenFileAsync(path);
    }

    public async Task OpenFromFolder(string folder)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder
        };
        picker.FileTypeFilter.Add(".pdf");
        InitializeWithWindow.Initialize(picker, _w.Hwnd);

        // Only the top folder is listed, not subfolders. At most 60 PDFs are shown, newest write
        // time first.
        var pdfs = Directory.EnumerateFiles(folder, "*.pdf")
            .OrderByDescending(File.GetLastWriteTime).Take(60).ToList();
        // An empty folder falls straight back to the normal file picker.
        if (pdfs.Count == 0)
        {
            await OpenDialog();
            return;
        }

        var list = new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 460, Width = 560 };
        // Each row shows the file name and its last write time in the short "g" format, and its
        // Tag holds the full path that is opened later.
        foreach (var path in pdfs)
            list.Items.Add(new ListViewItem
            {
                Content = Ui.Row(8, Icons.Image("blank", 16),
                    Ui.Text(Path.GetFileName(path), 12, "Text"),
                    Ui.Text(File.GetLastWriteTime(path).ToString("g"), 11, "TextMuted")),
                Tag = path
            });

        // Primary opens the selected files, secondary switches to the normal picker, and the close
        // button cancels.
        var dialog = Dialogs.Make(folder, list, L.T("ui.open"), L.T("ui.browse"), L.T("ui.cancel"));
        var result = await Dialogs.ShowAsync(dialog);
        if (result == ContentDialogResult.Secondary)
        {
            await OpenDialog();
            return;
        }
        if (result != ContentDialogResult.Primary)
            return;

        // Only selected items whose Tag is a string path are opened, one at a time in selection
        // order.
        foreach (ListViewItem item in list.SelectedItems.OfType<ListViewItem>())
            if (item.Tag is string path)
                await _w.OpenFileAsync(path);
    }
}
