/*
 * Helpers behind the app's dialogs: they turn images, clipboard content and scanner output into
 * PDF bytes, run saves and reads on the thread pool, validate form field names, recolor annotation
 * and comment styles, and fill the quick access and shortcut lists of the customize dialog. Most
 * conversion helpers run the work in Task.Run, catch exceptions, show a toast and return null.
 * InsertPages, WriteDocInfo, UpdateField and MatchSize return byte-to-byte functions, so a caller
 * can apply the change to whatever document bytes are current when the function runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// Wraps the single image in a one-element list with default options; on any exception it shows
    /// the message in a toast and returns null instead of throwing.
    /// </summary>
    public static async Task<byte[]?> ImageToPdfAsync(MainWindow w, byte[] bytes)
    {
        try
        {
            return await Task.Run(() => ImagesToPdf.Build(new[] { bytes }, new ImagesToPdf.Options()));
        }
        catch (Exception ex) { Toast(w, L.T("import.err", ex.Message)); return null; }
    }

    /// <summary>
    /// Checks the clipboard formats in a fixed order: image files, then a bitmap, then plain text,
    /// then HTML. The first image path that succeeds returns at once, so text is read only when no
    /// image could be converted.
    /// </summary>
    public static async Task<byte[]?> ClipboardToPdfAsync()
    {
        string? text = null;
        try
        {
            var v = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (v.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                var items = await v.GetStorageItemsAsync();
                // The extension is lowercased before the lookup, so "SCAN.PNG" matches ".png";
                // folders and other non-file items are dropped by OfType.
                var supported = new HashSet<string> { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
                var imgFiles = items.OfType<Windows.Storage.StorageFile>().Where(f => supported.Contains(Path.GetExtension(f.Path).ToLowerInvariant())).ToList();
                if (imgFiles.Count > 0)
                {
                    var images = new List<byte[]>();
                    foreach (var f in imgFiles) images.Add(await File.ReadAllBytesAsync(f.Path));
                    return await Task.Run(() => ImagesToPdf.Build(images, new ImagesToPdf.Options { PageSize = "image" }));
                }
            }
            if (v.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap))
            {
                try
                {
                    var bitmapRef = await v.GetBitmapAsync();
                    using var stream = await bitmapRef.OpenReadAsync();
                    // The buffer is sized to the reported stream size and wrapped by a
                    // MemoryStream that cannot grow. If the stream yields more bytes than
                    // reported, Write throws, the empty catch below takes it, and the text and
                    // HTML formats are tried instead.
                    byte[] pngBytes = new byte[stream.Size];
                    using (var ms = new MemoryStream(pngBytes))
                    {
                        var buffer = new byte[8192];
                        using var input = stream.AsStreamForRead();
                        int read;
                        while ((read = await input.ReadAsync(buffer)) > 0)
                            ms.Write(buffer, 0, read);
                    }
                    return await Task.Run(() => ImagesToPdf.Build(new[] { pngBytes }, new ImagesToPdf.Options { PageSize = "image" }));
                }
                catch { }
            }
            // Plain text wins over HTML; HTML is passed to the text converter exactly as returned,
            // markup included.
            if (v.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                text = await v.GetTextAsync();
            else if (v.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Html))
                text = await v.GetHtmlFormatAsync();
        }
        catch (Exception ex) { Toast(ex.Message); }
        // Empty or whitespace-only text returns null without a toast.
        if (string.IsNullOrWhiteSpace(text)) return null;
        return await Task.Run(() => TextToPdf.Build(text!, L.T("convert.clipboardname")));
    }

    /// <summary>
    /// Reads the device id, source, dpi, color, duplex and folder from the form values. Scanned
    /// files are written into the given folder and then read back into memory; the files stay in
    /// that folder.
    /// </summary>
    static async Task<List<byte[]>?> ScanAsync(MainWindow w, FormValues r, string folder)
    {
        try
        {
            return await Task.Run(async () =>
            {
                var scanner = await Windows.Devices.Scanners.ImageScanner.FromIdAsync(r.S("device"));
                // A requested source is used only if the device supports it. Otherwise
                // AutoConfigured is used when supported, else Default. For example, "feeder" on a
                // flatbed-only device falls through, and then neither configuration block below
                // applies, so the dpi and color choices are not set.
                var source = r.S("source") switch
                {
                    "flatbed" when scanner.IsScanSourceSupported(Windows.Devices.Scanners.ImageScannerScanSource.Flatbed) => Windows.Devices.Scanners.ImageScannerScanSource.Flatbed,
                    "feeder" when scanner.IsScanSourceSupported(Windows.Devices.Scanners.ImageScannerScanSource.Feeder) => Windows.Devices.Scanners.ImageScannerScanSource.Feeder,
                    _ => scanner.IsScanSourceSupported(Windows.Devices.Scanners.ImageScannerScanSource.AutoConfigured) ? Windows.Devices.Scanners.ImageScannerScanSource.AutoConfigured : Windows.Devices.Scanners.ImageScannerScanSource.Default
                };
                // A non-numeric dpi throws here and ends in the outer catch, which shows a toast
                // and returns null.
                uint dpi = uint.Parse(r.S("dpi"));
                if (source == Windows.Devices.Scanners.ImageScannerScanSource.Flatbed)
                {
                    var flatbed = scanner.FlatbedConfiguration;
                    PreferPngFormat(flatbed);
                    // The color mode is set only when the device supports it; otherwise the
                    // device's current mode stays.
                    if (flatbed.IsColorModeSupported(SC(r.S("color")))) flatbed.ColorMode = SC(r.S("color"));
                    flatbed.DesiredResolution = new Windows.Devices.Scanners.ImageScannerResolution { DpiX = dpi, DpiY = dpi };
                }
                else if (source == Windows.Devices.Scanners.ImageScannerScanSource.Feeder)
                {
                    var feeder = scanner.FeederConfiguration;
                    PreferPngFormat(feeder);
                    if (feeder.IsColorModeSupported(SC(r.S("color")))) feeder.ColorMode = SC(r.S("color"));
                    feeder.DesiredResolution = new Windows.Devices.Scanners.ImageScannerResolution { DpiX = dpi, DpiY = dpi };
                    // Duplex is on only when it was requested and the feeder can do it.
                    feeder.Duplex = r.B("duplex") && feeder.CanScanDuplex;
                    // For the WinRT feeder configuration, zero means no page limit, so the whole
                    // feeder stack is scanned.
                    feeder.MaxNumberOfPages = 0;
                }
                var folderTarget = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(folder);
                var result = await scanner.ScanFilesToFolderAsync(source, folderTarget);
                var images = new List<byte[]>();
                foreach (var file in result.ScannedFiles) images.Add(await File.ReadAllBytesAsync(file.Path));
                return images;
            });
        }
        catch (Exception ex) { Toast(L.T("scan.fail", ex.Message)); return null; }
        // "bw" maps to Monochrome and "gray" to Grayscale; any other value, including an empty
        // one, gives Color.
        static Windows.Devices.Scanners.ImageScannerColorMode SC(string s) => s == "bw" ? Windows.Devices.Scanners.ImageScannerColorMode.Monochrome : s == "gray" ? Windows.Devices.Scanners.ImageScannerColorMode.Grayscale : Windows.Devices.Scanners.ImageScannerColorMode.Color;
    }

    /// <summary>
    /// Has no catch, so a failure surfaces as a faulted task for the caller. Black-and-white output
    /// uses JPEG quality 0 and any non-color mode sets Grayscale.
    /// </summary>
    static Task<byte[]> BuildScanPdfAsync(List<byte[]> images, RasterColor color, FormValues r) => Task.Run(async () =>
    {
        byte[] b = ImagesToPdf.Build(images, new ImagesToPdf.Options { PageSize = "image", JpegQuality = color == RasterColor.BlackWhite ? 0 : 80, Grayscale = color != RasterColor.Color });
        int count = PageOps.Count(b);
        // The page list covers every page, 0 to count-1, for the rasterize and OCR passes.
        var pages = Enumerable.Range(0, count).ToList();
        // Rasterizing runs for enhance or black-and-white, at the form's dpi; deskew is switched
        // on together with enhance.
        if (r.B("enhance") || color == RasterColor.BlackWhite)
            b = Raster.Rasterize(b, pages, new RasterOptions { Dpi = double.Parse(r.S("dpi")), Color = color, Enhance = r.B("enhance"), Deskew = r.B("enhance") }, null);
        // OCR runs only when requested and at least one OCR language is available; only the
        // document bytes (Item1) of the result are kept.
        if (r.B("ocr") && Ocr.Languages().Count > 0)
            b = (await Ocr.RunAsync(b, pages, new OcrOptions { Language = OcrLanguage() }, null, default)).Item1;
        return b;
    });

    /// <summary>
    /// The cast gives the null argument a type, so the overload that takes a page list is chosen.
    /// </summary>
    static Func<byte[], byte[]> InsertPages(byte[] pdf, int at) => b => PageOps.Insert(b, pdf, (IReadOnlyList<int>?)null, at);

    /// <summary>
    /// Synchronous variant: any exception becomes a toast and a null result.
    /// </summary>
    static byte[]? Rasterize(MainWindow w, byte[] b, List<int> pages, RasterOptions o)
    {
        try { return Raster.Rasterize(b, pages, o); }
        catch (Exception ex) { Toast(w, L.T("opt.rasterfail", ex.Message)); return null; }
    }

    /// <summary>
    /// Returns the folder path on success and null on failure.
    /// </summary>
    public static async Task<string?> ExportImagesAsync(MainWindow w, byte[] bytes, List<int> pages, string folder, ImageExportOptions o, string name)
    {
        try { await Task.Run(() => Export.Images(bytes, pages, folder, name, o)); return folder; }
        catch (Exception ex) { Toast(w, L.T("exp.fail", ex.Message)); return null; }
    }

    static Task SaveTabAsync(DocTab tab, string path) => Task.Run(() => tab.Session.SaveTo(path));

    static Task<DocInfo> ReadDocInfoAsync(DocTab tab) => Task.Run(() => DocInfo.Read(tab.Session.Bytes));

    /// <summary>
    /// Puts the label in column 0 and the element in column 1 of the given row and returns the next
    /// row index, so calls chain: starting at row 3 gives 4, then 5.
    /// </summary>
    static int AddInfoRow(Grid desc, int row, string label, FrameworkElement el)
    {
        desc.Children.Add(Ui.At(Ui.Text(label, 13), 0, row, 1, 1));
        desc.Children.Add(Ui.At(el, 1, row, 1, 1));
        return row + 1;
    }

    /// <summary>
    /// The value is selectable and wraps, so long metadata can be copied.
    /// </summary>
    static int AddInfoText(Grid desc, int row, string label, string v) =>
        AddInfoRow(desc, row, label, new TextBlock { Text = v, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("TextMuted"), FontSize = 13 });

    /// <summary>
    /// Waits 300 ms, then queues the command onto the UI thread; if UiQueue is null nothing runs,
    /// and the command's task is discarded.
    /// </summary>
    void OpenPasswordSecuritySoon()
    {
        Task.Delay(300).ContinueWith(t => App.UiQueue?.TryEnqueue(() => { _ = _reg.Execute("security.password"); }));
    }

    static Func<byte[], byte[]> WriteDocInfo(DocInfo info) => b => DocInfo.Write(b, info);

    /// <summary>
    /// True only for a text field whose name differs from f.
    /// </summary>
    static bool IsOtherTextField(FieldEntry f, FieldEntry x) => x.Name != f.Name && x.Kind == FieldKind.Text;

    /// <summary>
    /// Compares the trimmed name. Empty is rejected, and so is a name taken by any other field;
    /// keeping the field's own name passes, so " A " for field "A" is accepted.
    /// </summary>
    static string? ValidateFieldName(FormValues v, FieldEntry f, List<FieldEntry> fields)
    {
        if (v.S("name").Trim().Length == 0) return L.T("ids.err.name");
        if (v.S("name").Trim() != f.Name && fields.Any(x => x.Name == v.S("name").Trim())) return L.T("field.nameexists");
        return null;
    }

    static Func<byte[], byte[]> UpdateField(FieldEntry f, FieldSpec spec) => b => FormFields.Update(b, f.Name, spec);

    /// <summary>
    /// Copies the spec with one color changed: "fill" clears the interior when none is set,
    /// "fontColor" sets the font color, and any other key sets the main color. The none flag only
    /// affects fill.
    /// </summary>
    static AnnotSpec RecolorAnnot(AnnotSpec s, string what, bool none, string hex) => what switch
    {
        "fill" => s with { Interior = none ? null : Rgb.FromHex(hex) },
        "fontColor" => s with { FontColor = Rgb.FromHex(hex) },
        _ => s with { Color = Rgb.FromHex(hex) }
    };

    static CommentStyle RecolorComment(CommentStyle st, string what, bool none, string hex) => what switch
    {
        "fill" => st with { Fill = none ? null : hex },
        "fontColor" => st with { FontColor = hex },
        _ => st with { Color = hex }
    };

    /// <summary>
    /// The first selected annotation is the size reference and is left unchanged. Each other one
    /// takes the key's width and height, keeping its left edge and its MaxY value, so a 100×40
    /// key moves a rect whose MaxY is 500 to Y = 460.
    /// </summary>
    static Func<byte[], byte[]> MatchSize(List<AnnotRef> sel, RectD key) => b =>
    {
        // Each resize is applied to the bytes returned by the previous one.
        foreach (var c in sel.Skip(1))
            b = AnnotWriter.Resize(b, c.Page, c.Index, new RectD(c.Info.Rect.X, c.Info.Rect.MaxY - key.H, key.W, key.H));
        return b;
    };

    /// <summary>
    /// The Tag holds the command id, which the add and remove handlers read back.
    /// </summary>
    static ListViewItem CommandItem(Command c, string id) => new ListViewItem
    {
        Content = Ui.Row(6, new UIElement[] { Icons.Image(c.Icon, 16), Ui.Text(c.Label, 12.5) }),
        Tag = id
    };

    /// <summary>
    /// Saved ids that are no longer registered are skipped silently.
    /// </summary>
    void FillQuickAccess(ListView qat)
    {
        qat.Items.Clear();
        foreach (string id in Settings.Current.QuickAccess)
            if (_reg.TryGet(id, out Command c))
                qat.Items.Add(CommandItem(c, id));
    }

    static void FillCommands(ListView source, TextBox search, List<Command> all)
    {
        source.Items.Clear();
        string q = search.Text.Trim();
        // Matches the localized label using current-culture rules or the English label ordinally,
        // both ignoring case, and shows at most 300 results.
        foreach (var d in all.Where(c => q.Length == 0 || c.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase) || L.English("cmd." + c.Id).Contains(q, StringComparison.OrdinalIgnoreCase)).Take(300))
            source.Items.Add(CommandItem(d, d.Id));
    }

    void AddToQuickAccess(ListView source, ListView qat)
    {
        // Adds only when an item is selected, its id is not already in the list and the command is
        // still registered.
        if (source.SelectedItem is ListViewItem item && item.Tag is string id
            && !qat.Items.OfType<ListViewItem>().Any(i => (string)i.Tag == id)
            && _reg.TryGet(id, out Command c))
            qat.Items.Add(CommandItem(c, id));
    }

    static void RemoveFromQuickAccess(ListView qat)
    {
        if (qat.SelectedItem is ListViewItem item) qat.Items.Remove(item);
    }

    void FillShortcuts(StackPanel keyList, TextBox keySearch, List<Command> all, Dictionary<string, string> edits)
    {
        keyList.Children.Clear();
        string q = keySearch.Text.Trim();
        // Shows at most 250 matching commands.
        foreach (var d in all.Where(c => ShortcutMatches(c, q)).Take(250))
        {
            var row = Ui.Grid("*,170,auto", "auto");
            row.ColumnSpacing = 6;
            row.Children.Add(Ui.At(Ui.Text(d.Label, 12.5), 0, 0, 1, 1));
            // A pending edit takes precedence over the current shortcut, which takes precedence
            // over an empty box. This keeps unsaved edits when a search rebuilds the list.
            var box = new TextBox { Text = edits.TryGetValue(d.Id, out var s) ? s : d.Shortcut ?? "", PlaceholderText = "Strg+…", FontSize = 12 };
            string id = d.Id;
            // Each handler captures its own row's id and box, so an edit updates only that
            // command's entry in edits.
            box.TextChanged += (_, _) => ShortcutEdited(edits, id, box);
            row.Children.Add(Ui.At(box, 1, 0, 1, 1));
            row.Children.Add(Ui.At(Ui.Flat(Icons.Image("undo", 16), () => ResetShortcut(edits, id, box), L.T("customize.default")), 2, 0, 1, 1));
            keyList.Children.Add(row);
        }
    }

    /// <summary>
    /// Each call attaches new handlers, and from then on every keystroke rebuilds the matching
    /// list.
    /// </summary>
    void HookCustomizeSearch(ListView source, TextBox search, List<Command> all, StackPanel keyList, TextBox keySearch, Dictionary<string, string> edits)
    {
        search.TextChanged += (_, _) => FillCommands(source, search, all);
        keySearch.TextChanged += (_, _) => FillShortcuts(keyList, keySearch, all, edits);
    }
}
