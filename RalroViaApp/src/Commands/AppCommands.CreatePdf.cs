/*
 * Registers the conversion, export and OCR commands, and implements creating new PDFs from images,
 * mixed files, a blank page template or a scanner, plus grayscale conversion of the open document.
 * The creation paths collect options in a FormDialog and do file and PDF work inside Task.Run,
 * mostly under the window's busy indicator. They then hand the resulting bytes to OpenBytesAsync
 * to open them as a new document. Grayscale instead goes through Edit on the open document and
 * reports statistics in a toast afterwards. Scanning writes into a temporary folder created per
 * call, which is deleted on exit, and the scan is cancelled when the window closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using PdfSharp.Pdf;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.App.View;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands
{
    private void RegisterConvert()
    {
        // The needsDoc: false commands are usable without an open document. The later ones declare
        // needsPdf, and most also gate on CanModify; optimize only needs HasDoc.
        Add("convert.scan", "scan", () => ScanInto(false), search: "scanner scannen einscannen", needsDoc: false);
        Add("convert.fromfiles", "from-files", CreateFromFiles, needsDoc: false);
        Add("convert.combine", "combine", () => CombineFiles(false), search: "zusammenführen kombinieren merge", needsDoc: false);
        Add("convert.fromimages", "from-images", CreateFromImages, needsDoc: false);
        Add("convert.clipboard", "paste", CreateFromClipboard, needsDoc: false);
        // This is the only command here with a keyboard shortcut, and its scope is global.
        Add("convert.blank", "blank", CreateBlank, "Ctrl+N", scope: KeyScope.Global, needsDoc: false);

        Add("convert.rasterize", "rasterize", () => Rasterize(),
            canExecute: () => CanModify, needsPdf: true);
        Add("convert.optimize", "optimize", SaveOptimized,
            canExecute: () => HasDoc, needsPdf: true);
        Add("convert.grayscale", "grayscale", GrayscaleDialog,
            canExecute: () => CanModify, needsPdf: true);

        Add("export.images", "export-images", ExportImagesDialog, needsPdf: true);
        Add("export.word", "to-word", ExportWord, needsPdf: true);
        Add("export.text", "to-text", ExportText, needsPdf: true);
        Add("export.attachments", "attach-file", ExportAttachments, needsPdf: true);

        Add("ocr.pages", "ocr", OcrDialog,
            canExecute: () => CanModify, needsPdf: true, search: "texterkennung ocr durchsuchbar");
        Add("ocr.deskew", "deskew", DeskewDialog,
            canExecute: () => CanModify, needsPdf: true);
        Add("ocr.enhance", "enhance", EnhanceDialog,
            canExecute: () => CanModify, needsPdf: true);
    }

    /// <summary>Erstellt ein PDF aus einer oder mehreren Bilddateien.</summary>
    private async Task CreateFromImages()
    {
        // An empty file list ends the command before any dialog opens.
        var files = await Dialogs.PickFiles(true, ImageExtensions);
        if (files.Count == 0)
            return;
        // Page size defaults to A4, with the extra "image" choice listed ahead of the paper sizes.
        // Margin ranges from 0 to 50 mm and quality from 0 to 100.
        var r = await new FormDialog("fromimages", L.T("cmd.convert.fromimages"))
            .Choice("size", L.T("pages.size"), [("image", L.T("images.size.image")), .. PageOps.PaperSizes
                .Select(p => (p.Name, p.Name))], "A4")
            .Number("margin", L.T("images.margin") + " (mm)", 0, 0, 50, 1, 0)
            .Number("quality", L.T("images.quality"), 0, 0, 100, 1, 0)
            .Check("gray", L.T("images.gray"))
            .ShowAsync();
        if (r == null)
            return;
        // Millimetres become points at 72 points per 25.4 mm, e.g. a 10 mm margin gives 10 × 72 /
        // 25.4 ≈ 28.35 pt.
        var opts = new ImagesToPdf.Options
        {
            PageSize = r.S("size"),
            MarginPt = r.D("margin") * 72 / 25.4,
            JpegQuality = r.I("quality"),
            Grayscale = r.B("gray"),
        };
        try
        {
            // All images are read and converted off the UI thread. The new document is named after
            // the first picked file with a .pdf extension.
            var bytes = await _w.Busy(L.T("busy.images"), () => Task.Run(() =>
                ImagesToPdf.Build(files.Select(File.ReadAllBytes).ToList(), opts)));
            await _w.OpenBytesAsync(bytes, null,
                Path.GetFileNameWithoutExtension(files[0]) + ".pdf", null, true);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from building or opening is shown as a message instead of
            // propagating.
            await Dialogs.Message(L.T("cmd.convert.fromimages"), ex.Message);
        }
    }

    /// <summary>Baut Dateien (PDF, Bild, Text) zu einem PDF zusammen.</summary>
    private async Task BuildFromFiles(List<string> files, string name, bool bookmarks = true)
    {
        // Extensions are lower-cased first, so ".PDF" or ".JPG" count as supported too.
        var unsupported = files.Where(f =>
            Path.GetExtension(f).ToLowerInvariant() is not (".pdf" or ".txt" or ".csv" or ".xml")
            && !ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        // Unsupported files are reported in one message, but the remaining files are still
        // combined.
        if (unsupported.Count > 0)
            await Dialogs.Message(L.T("cmd.convert.fromfiles"),
                L.F("convert.unsupported", string.Join(", ", unsupported.Select(Path.GetFileName))));
        // Except yields distinct elements, so a file picked twice is included only once.
        var usable = files.Except(unsupported).ToList();
        if (usable.Count == 0)
            return;
        try
        {
            var bytes = await _w.Busy(L.T("busy.combine"), () => Task.Run(() =>
            {
                var items = new List<PageOps.MergeItem>();
                foreach (var f in usable)
                {
                    // Text files are read as UTF-8 and rendered to PDF with their file name. Any
                    // other usable extension is treated as an image and placed on A4 without a
                    // margin.
                    byte[] pdf = Path.GetExtension(f).ToLowerInvariant() switch
                    {
                        ".pdf" => File.ReadAllBytes(f),
                        ".txt" or ".csv" or ".xml" => TextToPdf.Build(File.ReadAllText(f, System.Text.Encoding.UTF8), Path.GetFileName(f)),
                        _ => ImagesToPdf.Build([File.ReadAllBytes(f)], new ImagesToPdf.Options { PageSize = "A4", MarginPt = 0 }),
                    };
                    items.Add(new PageOps.MergeItem(Path.GetFileNameWithoutExtension(f), pdf));
                }

                // A single file's PDF is returned as is, without merging, so no bookmark is added
                // for it. With several files, each file name without extension becomes the merge
                // item's name.
                return items.Count == 1 ? items[0].Bytes : PageOps.Merge(items, bookmarks);
            }));
            await _w.OpenBytesAsync(bytes, null, name, null, true);
        }
        catch (RalroVia.Core.Pdfium.PdfPasswordException)
        {
            // Password-protected input ends the whole merge with a dedicated message. Exception
            // types not named in these clauses propagate to the caller.
            await Dialogs.Message(L.T("cmd.convert.combine"), L.T("combine.protected"));
        }
        catch (Exception ex) when (ex is IOException
            or RalroVia.Core.Pdfium.PdfOpenException or InvalidOperationException)
        {
            await Dialogs.Message(L.T("cmd.convert.combine"), ex.Message);
        }
    }

    /// <summary>Erstellt ein neues leeres PDF.</summary>
    private async Task CreateBlank()
    {
        var r = await new FormDialog("blank", L.T("cmd.convert.blank"))
            .Choice("size", L.T("pages.size"), [.. PageOps.PaperSizes.Select(p => (p.Name, p.Name))], "A4")
            .Radio("orient", L.T("pages.orientation"),
                new[] { ("portrait", L.T("pages.portrait")), ("landscape", L.T("pages.landscape")) }, "portrait")
            .Number("count", L.T("pages.count"), 1, 1, 500, 1, 0)
            .ShowAsync();
        if (r == null)
            return;
        // First cannot miss here because the size choice offers only PaperSizes names.
        var s = PageOps.PaperSizes.First(p => p.Name == r.S("size"));
        double w = s.W, h = s.H;
        // Landscape forces the larger side into the width, e.g. 595×842 becomes 842×595. Portrait
        // keeps the stored order unchanged.
        if (r.S("orient") == "landscape")
        {
            (w, h) = (Math.Max(w, h), Math.Min(w, h));
        }
        // The dialog limits the count to between 1 and 500 pages.
        var count = r.I("count");
        var bytes = await Task.Run(() =>
        {
            using var doc = new PdfDocument();
            for (int i = 0; i < count; i++)
            {
                var page = doc.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(w);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(h);
            }

            return PdfLow.Save(doc, true);
        });
        await _w.OpenBytesAsync(bytes, null, L.T("convert.blankname") + ".pdf", null, true);
    }

    /// <summary>Scan von einem Gerät. Gibt die Seiten als Bild-Byte-Folgen zurück.</summary>

    private async Task<List<byte[]>?> ScanOnce(FormValues r)
    {
        // A GUID in "N" format (32 hex digits, no dashes) gives each scan its own folder.
        var folder = Path.Combine(AppPaths.Temp, "scan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            return await _w.Busy(L.T("scan.busy"), async () =>
            {
                // The token cancels the scan session when the main window starts closing.
                var taskCancellation = new CancellationTokenSource();
                using var session = ScanSupport.CreateSession(folder, r.I("pages"), taskCancellation.Token);
                void CancelScan() => taskCancellation.Cancel();
                _w.Closing += CancelScan;
                try
                {
                    var progress = new Progress<int>(percent =>
                        Status = L.F("scan.progress", percent));
                    var accepted = await ScanSupport.Scan(
                        session,
                        r.S("device"),
                        r.S("source"),
                        r.S("color"),
                        r.I("dpi"),
                        progress);
                    // The collected pages are returned whatever Scan reports; that result only
                    // goes to the log.
                    Log.Info($"scan: pages recovered = {session.RecoveredPages}/{session.RequestedPages}; result = {accepted}");
                    return session.Pages;
                }
                finally
                {
                    // The handler is removed before the token source is disposed, so a later close
                    // cannot cancel a disposed source.
                    _w.Closing -= CancelScan;
                    taskCancellation.Dispose();
                }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is logged and shown. Returning null lets
            // the caller tell failure apart from an empty page list.
            Log.Error("scan: " + ex);
            await Dialogs.Message(L.T("cmd.convert.scan"), L.F("scan.failed", ex.Message));
            return null;
        }
        finally
        {
            // The folder is removed on success as well, so the returned pages must already be held
            // as byte arrays. An IOException during deletion is ignored.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    // ========== Konvertierung ==========

    /// <summary>Erkannte Sprache für OCR: bevorzugt die gespeicherte, sonst die deutsche unter den installierten.</summary>
    private static string OcrLanguage()
    {
        // The order of preference is the saved language, then the first installed "de" language,
        // then the first installed language, and finally "de-DE" when none are installed. For
        // example, with ["en-US", "de-CH"] installed and "fr-FR" saved, the result is "de-CH".
        var langs = Ocr.Languages();
        var saved = Settings.Current.OcrLanguage;
        if (langs.Contains(saved))
            return saved;
        return langs.FirstOrDefault(l => l.StartsWith("de", StringComparison.OrdinalIgnoreCase))
            ?? langs.FirstOrDefault() ?? "de-DE";
    }

    /// <summary>Graustufen (In-App): wirkt auf offenes Dokument oder markierte Dateien; Ergebnis wird offen angezeigt.</summary>
    private async Task GrayscaleDialog()
    {
        var view = View;
        if (view == null)
            return;
        var r = await new FormDialog("grayscale", L.T("cmd.convert.grayscale"))
            .Note(L.T("grayscale.text"))
            .Pages("pages", view.PageCount, view.CurrentPage)
            .ShowAsync();
        if (r == null)
            return;
        // The Pages field of the form yields the chosen page numbers as a List<int>.
        List<int> pages = (List<int>)r["pages"];
        Recolor.Report? rep = null;
        // rep is set inside the edit lambda. The toast appears only when Edit returns true and a
        // report exists; any skipped items turn it into a warning that includes the skipped count.
        if (await Edit(L.T("cmd.convert.grayscale"), b =>
        {
            (b, rep) = Recolor.ToGray(b, pages);
            return b;
        }))
            if (rep != null)
                _w.Toast(rep.Skipped > 0 ? L.F("grayscale.partly", rep.Operators, rep.Images, rep.Skipped)
                    : L.F("grayscale.done", rep.Operators, rep.Images),
                    rep.Skipped > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
    }
}
