/*
 * Builds the page and marking commands: splitting a document, watermarks, backgrounds, headers and
 * footers with optional Bates numbers, mark removal, Bates numbering across several files, and
 * page labels. Most dialogs follow one path: check for an open tab and view, build a FormDialog,
 * await its values, then either change the open document through Edit or write new files into an
 * output folder and report with a toast and AfterOutput. The watermark, background and
 * header/footer dialogs add a live preview that stamps a one-page copy of the chosen page and
 * renders it. WatermarkFrom and HfFrom turn form values into option records, so the preview and
 * the final run read the fields the same way.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RalroVia.App.Panes;
using RalroVia.Core.Engine;
using RalroVia.Core.Model;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands
{
    /// <summary>
    /// Splits the open document into new files; mode picks the grouping ("ranges", "every", "size"
    /// or "bookmarks") and the matching input field.
    /// </summary>
    private async Task SplitDialog(string mode)
    {
        // Both the tab and its view are needed: the session supplies the bytes and the view
        // supplies the page count.
        if (Tab is not { } tab || View is not { } v)
            return;
        // The dialog id includes the mode, so each split mode gets its own FormDialog id.
        FormDialog f = new("split-" + mode, L.T("cmd.pages.split"));
        switch (mode)
        {
            case "ranges":
            {
                // Suggests two halves. With 10 pages this gives "1-5, 6-". With 1 page it gives
                // "1-1, 1-", because 1 / 2 is 0 and Math.Max lifts the first end to 1.
                string suggested = "1-" + Math.Max(1, v.PageCount / 2) + ", " + (v.PageCount / 2 + 1) + "-";
                f.Text("ranges", L.T("split.ranges"), suggested);
                break;
            }
            case "every":
                // The part length runs from 1 to the page count, and the maximum is at least 1
                // even when the view reports no pages.
                f.Number("n", L.T("split.every"), 1, 1, Math.Max(1, v.PageCount), 1);
                break;
            case "size":
                // The size limit is in megabytes, from 0.1 to 2000, and is converted to bytes when
                // the groups are built.
                f.Number("mb", L.T("split.size"), 5, 0.1, 2000, 0.5, 1);
                break;
            case "bookmarks":
                f.Note(L.T("split.bookmarks.text"));
                break;
        }
        f.Output("out", "{Dateiname} - " + L.T("split.part") + " {Nummer}");
        FormValues? values = await f.ShowAsync();
        if (values is null)
            return;
        // A null folder ends the command without writing anything.
        string? folder = OutFolder(values, "out");
        if (folder is null)
            return;
        List<string> paths = [];
        // Session data is copied into locals here, so the background task works from these values
        // and does not read the tab or view.
        byte[] bytes = tab.Session.Bytes;
        PdfiumDocument doc = tab.Session.Doc;
        string file = tab.Session.FilePath ?? tab.Session.DisplayName;
        int count = v.PageCount;
        // Busy wraps the background work, and its result is the number of parts written, which the
        // toast reports.
        int n = await _w.Busy(L.T("cmd.pages.split"), () => Task.Run(() =>
        {
            // Ranges, every-N and size groups carry no name and get the output pattern. Any other
            // mode falls through to bookmark groups, which are named by their titles. At 5 MB the
            // size limit is 5 × 1024 × 1024 = 5,242,880 bytes.
            List<(string? Name, List<int> Pages)> groups = mode switch
            {
                "ranges" => PageRanges.ParseGroups(values.S("ranges"), count).Select(g => ((string?)null, g)).ToList(),
                "every" => PageRanges.EveryN(Math.Max(1, values.I("n")), count).Select(g => ((string?)null, g)).ToList(),
                "size" => PageOps.GroupsBySize(bytes, (long)(values.D("mb") * 1024 * 1024)).Select(g => ((string?)null, g)).ToList(),
                _ => PageOps.GroupsByBookmarks(doc).Select(g => (g.Title, g.Pages)).ToList()
            };
            // made counts parts from 1 and serves as the part number for both the pattern and
            // duplicate-name suffixes.
            int made = 0;
            // Names are compared without regard to case, so "Intro" and "intro" count as one name.
            HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string? name, List<int> pages) in groups)
            {
                made++;
                // pages[0] + 1 passes the part's first page as a one-based number. Bookmark titles
                // have every invalid file-name character removed.
                string stem = name is null
                    ? OutName(values, "out", file, made, pages[0] + 1, count, "Teil " + made)
                    : string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                // If two bookmarks named "Intro" become parts 1 and 3, the second is written as
                // "Intro (3)". The loop keeps appending until the name is unused.
                while (!used.Add(stem))
                    stem += " (" + made + ")";
                // An existing file with the same name is overwritten; a stem repeated within this
                // split gets the running part number appended so parts do not overwrite each other.
                string output = Path.Combine(folder, stem + ".pdf");
                File.WriteAllBytes(output, PageOps.Extract(bytes, pages));
                paths.Add(output);
            }
            return made;
        }));
        // The toast reports the count returned by the background work and the target folder.
        _w.Toast(L.F("split.done", n, folder), InfoBarSeverity.Success);
        await AfterOutput(values, "out", paths);
    }

    // -- marks ------------------------------------------------------------------

    private static List<(string Value, string Label)> PosChoices(bool vertical) =>
        vertical
            ? [("0", L.T("pos.top")), ("1", L.T("pos.middle")), ("2", L.T("pos.bottom"))]
            : [("0", L.T("pos.left")), ("1", L.T("pos.center")), ("2", L.T("pos.right"))];

    /// <summary>
    /// behind only sets the default of the "behind" checkbox, and the user can still change it.
    /// </summary>
    private async Task WatermarkDialog(bool behind)
    {
        if (Tab is not { } tab || View is not { } v)
            return;
        FormDialog f = new("watermark", L.T("cmd.marks.watermark.add"));
        f.Radio("source", L.T("wm.source"), [("text", L.T("wm.text")), ("image", L.T("wm.image"))], "text")
         .Text("text", L.T("wm.text"), "ENTWURF", macros: true)
         .Note(L.T("macros.hint"))
         .File("image", L.T("wm.image"), [".png", ".jpg", ".jpeg", ".bmp", ".pdf"])
         .Number("size", L.T("fmt.fontsize"), 72, 6, 400, 1)
         .Check("bold", L.T("fmt.bold"), true)
         .Color("color", L.T("fmt.color"), "#c62828")
         .Number("opacity", L.T("fmt.opacity") + " (%)", 30, 1, 100, 1)
         .Number("angle", L.T("wm.angle") + " (°)", 45, -180, 180, 1)
         .Number("scale", L.T("wm.scale") + " (%)", 0, 0, 100, 1)
         .Choice("h", L.T("wm.hpos"), PosChoices(false), "1")
         .Choice("v", L.T("wm.vpos"), PosChoices(true), "1")
         .Check("behind", L.T("wm.behind"), behind)
         .Pages("pages", v.PageCount, v.CurrentPage);
        // Live preview: the stamp goes onto a one-page copy of the current page.
        byte[] bytes = tab.Session.Bytes;
        // The current page is captured once and is the preview's fallback when the form reports no
        // preview page.
        int page = v.CurrentPage;
        f.Preview(async values =>
        {
            WatermarkOptions o = WatermarkFrom(values);
            // "preview.page" is used only when it holds an int. Otherwise the page captured when
            // the dialog opened is shown.
            int pg = values["preview.page"] as int? ?? page;
            byte[] stamped = await Task.Run(() => PageMarks.AddWatermark(
                PageOps.Extract(bytes, [pg]), [0], o, tab.Session.FilePath ?? ""));
            return await Previews.Render(stamped, 0);
        }, v.PageCount, page);
        FormValues? result = await f.ShowAsync();
        if (result is null)
            return;
        WatermarkOptions opts = WatermarkFrom(result);
        // The Pages field delivers a List<int> of zero-based page indices, which are passed to
        // both the stamp and ChangeInfo.
        List<int> pages = (List<int>)result["pages"];
        await Edit(L.T("cmd.marks.watermark.add"), b => PageMarks.AddWatermark(b, pages, opts, tab.Session.FilePath ?? ""), ChangeInfo.ForPages([.. pages]));
    }

    /// <summary>
    /// Only the selected source is filled in. Text is empty when an image is chosen, and ImagePath
    /// is null unless the image source is chosen and the file exists. Percentages become fractions,
    /// so 30 % opacity is 0.3. The position choices "0", "1" and "2" are cast straight to HAlign
    /// and VAlign.
    /// </summary>
    private static WatermarkOptions WatermarkFrom(FormValues v) => new()
    {
        Text = v.S("source") == "text" ? v.S("text") : "",
        ImagePath = v.S("source") == "image" && File.Exists(v.S("image")) ? v.S("image") : null,
        FontSize = v.D("size"),
        Bold = v.B("bold"),
        Color = v.S("color"),
        Opacity = v.D("opacity") / 100,
        Angle = v.D("angle"),
        ScaleToPage = v.D("scale") / 100,
        HAlign = (HAlign)int.Parse(v.S("h")),
        VAlign = (VAlign)int.Parse(v.S("v")),
        Behind = v.B("behind")
    };

    /// <summary>
    /// Adds a color or image background beneath the selected pages, with the same preview scheme as
    /// the watermark dialog.
    /// </summary>
    private async Task BackgroundDialog()
    {
        if (Tab is not { } tab || View is not { } v)
            return;
        FormDialog f = new("background", L.T("cmd.marks.background.add"));
        f.Radio("source", L.T("wm.source"), [("color", L.T("fmt.color")), ("image", L.T("wm.image"))], "color")
         .Color("color", L.T("fmt.color"), "#fff8e1")
         .File("image", L.T("wm.image"), [".png", ".jpg", ".jpeg", ".bmp"])
         .Number("opacity", L.T("fmt.opacity") + " (%)", 100, 1, 100, 1)
         .Pages("pages", v.PageCount, v.CurrentPage);
        byte[] bytes = tab.Session.Bytes;
        int page = v.CurrentPage;
        f.Preview(async values =>
        {
            // An image is used only when the image source is chosen and the file exists. Otherwise
            // img is null and the color is passed.
            string? img = values.S("source") == "image" && File.Exists(values.S("image")) ? values.S("image") : null;
            int pg = values["preview.page"] as int? ?? page;
            byte[] shown = await Task.Run(() => PageMarks.AddBackground(
                PageOps.Extract(bytes, [pg]), [0], values.S("color"), img, values.D("opacity") / 100));
            return await Previews.Render(shown, 0);
        }, v.PageCount, page);
        FormValues? result = await f.ShowAsync();
        if (result is null)
            return;
        // The image check runs again on the final values, because the file or the choice may have
        // changed since the last preview.
        List<int> pages = (List<int>)result["pages"];
        string? image = result.S("source") == "image" && File.Exists(result.S("image")) ? result.S("image") : null;
        await Edit(L.T("cmd.marks.background.add"), b => PageMarks.AddBackground(b, pages, result.S("color"),
            image, result.D("opacity") / 100), ChangeInfo.ForPages([.. pages]));
    }

    private async Task HeaderFooterDialog(bool bates)
    {
        if (Tab is not { } tab || View is not { } v)
            return;
        // The bates flag picks the dialog id, the title and the default slot texts. In Bates mode,
        // the right footer holds the {Bates} token and the other slots start empty.
        FormDialog f = new(bates ? "bates" : "headerfooter",
            L.T(bates ? "cmd.marks.bates.add" : "cmd.marks.headerfooter.add"));
        f.Heading(L.T("hf.header"))
         .Text("hl", L.T("pos.left"), "", macros: true)
         .Text("hc", L.T("pos.center"), "", macros: true)
         .Text("hr", L.T("pos.right"), bates ? "" : "{Dateiname}", macros: true)
         .Heading(L.T("hf.footer"))
         .Text("fl", L.T("pos.left"), bates ? "" : "{Datum}", macros: true)
         .Text("fc", L.T("pos.center"), "", macros: true)
         .Text("fr", L.T("pos.right"), bates ? "{Bates}" : L.T("hf.pageof"), macros: true)
         .Note(L.T("macros.hint"));
        // Bates mode asks for start, digit count, prefix and suffix. Plain mode asks only for the
        // first page number.
        if (bates)
            f.Heading(L.T("cmd.marks.bates.add"))
             .Number("start", L.T("bates.start"), 1, 1, 999999999, 1)
             .Number("digits", L.T("bates.digits"), 6, 1, 15, 1)
             .Text("prefix", L.T("bates.prefix"), "", macros: true)
             .Text("suffix", L.T("bates.suffix"), "", macros: true);
        else
            f.Number("startnum", L.T("hf.startnumber"), 1, 1, 100000, 1);
        f.Heading(L.T("hf.appearance"))
         .Number("size", L.T("fmt.fontsize"), 9, 4, 72, 1)
         .Color("color", L.T("fmt.color"), "#000000")
         .Number("mtop", L.T("margin.top") + " (mm)", 10, 0, 100, 1, 1)
         .Number("mbottom", L.T("margin.bottom") + " (mm)", 10, 0, 100, 1, 1)
         .Number("mside", L.T("hf.sidemargin") + " (mm)", 14, 0, 100, 1, 1)
         .Pages("pages", v.PageCount, v.CurrentPage);
        byte[] bytes = tab.Session.Bytes;
        int page = v.CurrentPage;
        // Files not yet saved fall back to their display name, which the stamping receives as the
        // path.
        string path = tab.Session.FilePath ?? tab.Session.DisplayName;
        // Preview numbering is shifted by the previewed page, so the shown
        // numbers match that page's position in the document.
        f.Preview(async values =>
        {
            HeaderFooterOptions o = HfFrom(values, bates);
            int pg = values["preview.page"] as int? ?? page;
            byte[] stamped = await Task.Run(() => PageMarks.AddHeaderFooter(
                PageOps.Extract(bytes, [pg]), [0], o with { StartNumber = o.StartNumber + pg }, path, bates));
            return await Previews.Render(stamped, 0);
        }, v.PageCount, page);
        FormValues? result = await f.ShowAsync();
        if (result is null)
            return;
        HeaderFooterOptions opts = HfFrom(result, bates);
        List<int> pages = (List<int>)result["pages"];
        await Edit(L.T(bates ? "cmd.marks.bates.add" : "cmd.marks.headerfooter.add"), b => PageMarks.AddHeaderFooter(
            b, pages, opts, path, bates), ChangeInfo.ForPages([.. pages]));
    }

    /// <summary>
    /// Millimetres are converted to points, and the one side margin is used for both left and
    /// right. Outside Bates mode, the Bates fields get fixed defaults (start 1, six digits, no
    /// affixes) and StartNumber is fixed at 1 in Bates mode. Otherwise the page start is held at 1
    /// or more.
    /// </summary>
    private static HeaderFooterOptions HfFrom(FormValues v, bool bates) => new()
    {
        HeaderLeft = v.S("hl"), HeaderCenter = v.S("hc"), HeaderRight = v.S("hr"),
        FooterLeft = v.S("fl"), FooterCenter = v.S("fc"), FooterRight = v.S("fr"),
        FontSize = v.D("size"), Color = v.S("color"),
        MarginTop = v.D("mtop") * PdfShape.MmToPt, MarginBottom = v.D("mbottom") * PdfShape.MmToPt,
        MarginLeft = v.D("mside") * PdfShape.MmToPt, MarginRight = v.D("mside") * PdfShape.MmToPt,
        BatesStart = bates ? (long)v.D("start") : 1, BatesDigits = bates ? v.I("digits") : 6,
        BatesPrefix = bates ? v.S("prefix") : "", BatesSuffix = bates ? v.S("suffix") : "",
        StartNumber = bates ? 1 : Math.Max(1, v.I("startnum"))
    };

    /// <summary>
    /// Removes every mark of the given kind from the whole document as a single Edit.
    /// </summary>
    private async Task RemoveMarks(MarkKind kind)
    {
        int removed = 0;
        // The closure stores the count in removed, since Edit returns only the success flag. The
        // toast appears only when Edit reports success.
        bool ok = await Edit(L.T("marks.remove"), b =>
        {
            var (result, count) = PageMarks.RemoveAll(b, kind);
            removed = count;
            return result;
        });
        if (ok)
            _w.Toast(removed > 0 ? L.F("marks.removed", removed) : L.T("marks.none"),
                removed > 0 ? InfoBarSeverity.Success : InfoBarSeverity.Informational);
    }

    /// <summary>Numbers a set of PDFs consecutively — the classic bates job.</summary>
    private async Task BatesMultipleFiles()
    {
        // Cancelling the picker or picking nothing returns an empty list and ends the command.
        List<string> files = await Dialogs.PickFiles(true, ".pdf");
        if (files.Count == 0)
            return;
        FormValues? values = await new FormDialog("batesmulti", L.T("cmd.marks.bates.multi"))
            .Note(L.F("bates.files", files.Count))
            .Number("start", L.T("bates.start"), 1, 1, 999999999, 1)
            .Number("digits", L.T("bates.digits"), 6, 1, 15, 1)
            .Text("prefix", L.T("bates.prefix"), "", macros: true)
            .Choice("pos", L.T("bates.position"), [("fr", L.T("pos.bottomright")), ("fc", L.T("pos.bottomcenter")), ("hr", L.T("pos.topright"))], "fr")
            .Check("rename", L.T("bates.rename"), false)
            .Output("out", "{Dateiname}")
            .ShowAsync();
        if (values is null)
            return;
        string? folder = OutFolder(values, "out");
        if (folder is null)
            return;
        List<string> outPaths = [];
        // next is the running Bates number across all files, so numbering continues from one file
        // to the next.
        long next = (long)values.D("start");
        await _w.Busy(L.T("cmd.marks.bates.multi"), async () =>
        {
            foreach (string file in files)
            {
                byte[] bytes = await File.ReadAllBytesAsync(file);
                // Every file gets the same fixed layout (9 pt, 10 mm top and bottom, 14 mm sides).
                // Only the numbering comes from the form.
                HeaderFooterOptions o = new()
                {
                    FontSize = 9,
                    MarginBottom = 10 * PdfShape.MmToPt,
                    MarginTop = 10 * PdfShape.MmToPt,
                    MarginLeft = 14 * PdfShape.MmToPt,
                    MarginRight = 14 * PdfShape.MmToPt,
                    BatesStart = next,
                    BatesDigits = values.I("digits"),
                    BatesPrefix = values.S("prefix")
                };
                string pos = values.S("pos");
                // The chosen position decides which slot receives the Bates token. Bottom right is
                // the fallback for any other value, in both branches.
                if (values.B("rename"))
                    o = pos switch
                    {
                        "hr" => o with { HeaderRight = o.BatesToken },
                        "fc" => o with { FooterCenter = o.BatesToken },
                        _ => o with { FooterRight = o.BatesToken }
                    };
                else
                    o = pos switch
                    {
                        "hr" => o with { HeaderLeft = "", HeaderCenter = "", HeaderRight = o.BatesToken, FooterRight = "", FooterCenter = "" },
                        "fc" => o with { FooterLeft = "", FooterRight = "", FooterCenter = o.BatesToken },
                        _ => o with { FooterRight = o.BatesToken }
                    };
                int pageCount;
                // The document is opened here only to read its page count, and using disposes it
                // straight after.
                using (PdfiumDocument probe = PdfiumDocument.Open(bytes))
                    pageCount = probe.PageCount;
                // next moves on before stamping, while o has already captured this file's start. A
                // first file of 12 pages starting at 1 leaves the second file starting at 13.
                next += pageCount;
                // Every page of the file is stamped, with the Bates flag set.
                byte[] stamped = PageMarks.AddHeaderFooter(bytes, Enumerable.Range(0, pageCount).ToList(), o, file, true);
                // Each file's output name follows the output pattern, so files with the same stem
                // in different source folders can overwrite each other in the target folder; with
                // renaming on, the name is the file's first Bates number instead.
                string output = Path.Combine(folder, values.B("rename")
                    ? Macros.FileName(o.BatesToken, new MacroContext { Bates = o.BatesStart, BatesDigits = o.BatesDigits, BatesPrefix = o.BatesPrefix }) + ".pdf"
                    : ValuesStem(values, "out", file));
                File.WriteAllBytes(output, stamped);
                outPaths.Add(output);
            }
        });
        // The toast reports the number of picked files, since every file is written.
        _w.Toast(L.F("bates.multidone", files.Count, folder), InfoBarSeverity.Success);
        await AfterOutput(values, "out", outPaths);
    }

    /// <summary>Page labels in the classic PDF shape: one run of labels starts
    /// at the first selected page. When the document prints no labels yet, the
    /// pages before and after the selection get plain decimal labels of their
    /// physical number, so numbering an appendix leaves the body counting 1, 2, 3.</summary>
    private async Task PageLabelsDialog()
    {
        if (View is not { } v)
            return;
        FormValues? values = await new FormDialog("pagelabels", L.T("cmd.marks.numberpages"))
            .Note(L.T("labels.text"))
            .Pages("pages", v.PageCount, v.CurrentPage, all: false)
            .Choice("style", L.T("labels.style"), [("D", "1, 2, 3"), ("r", "i, ii, iii"), ("R", "I, II, III"), ("a", "a, b, c"), ("A", "A, B, C"), ("", L.T("labels.none"))], "D")
            .Text("prefix", L.T("labels.prefix"), "", macros: true)
            .Number("start", L.T("labels.start"), 1, 1, 100000, 1)
            .ShowAsync();
        // Cancelling gives null values, and an empty page selection also ends the command without
        // an edit.
        if (values?["pages"] is not List<int> pages || pages.Count == 0)
            return;
        // from and to are zero-based. Only the lowest selected page matters for where the run
        // starts, and pages between from and to follow the chosen style whether or not they were
        // selected.
        int from = pages.Min(), to = pages.Max();
        PdfiumDocument doc = v.Session.Doc;
        // Existing labels are read on the Pdfium thread at interactive priority before any ranges
        // are built.
        List<string> detected = await PdfiumThread.Run(() => PageLabels.Detect(doc), WorkPriority.Interactive);
        // Without existing labels, the pages around the selection keep their
        // physical number as decimal labels, so the run after page 28 reads "29, 30".
        List<(int Page, string Style, string Prefix, int Start)> ranges = [];
        // The document counts as labelled when any page has a non-empty detected label. In that
        // case no decimal runs are added around the selection.
        bool numbered = detected.Any(s => s.Length > 0);
        if (from > 0 && !numbered)
            ranges.Add((0, "D", "", 1));
        ranges.Add((from, values.S("style"), values.S("prefix"), values.I("start")));
        // The trailing run resumes at the physical number. If the selection ends at index 27 in a
        // 40-page document, index 28 starts at 29 (to + 2).
        if (to + 1 < doc.PageCount && !numbered)
            ranges.Add((to + 1, "D", "", to + 2));
        // An empty ChangeInfo is passed, as labels do not change page content.
        await Edit(L.T("cmd.marks.numberpages"), b => PageMarks.SetPageLabels(b, ranges), new ChangeInfo());
        // Thumbnails show the labels, so the pane reloads them. The null check skips this when the
        // left panel has no thumbnails pane.
        _w.Left.Pane<ThumbnailsPane>()?.RefreshLabels();
    }

    /// <summary>
    /// Registers a command with the later flag set, and by default it needs an open document.
    /// </summary>
    private void Later(string id, string icon, bool needsDoc = true)
        => Add(id, icon, later: true, needsDoc: needsDoc);
}
