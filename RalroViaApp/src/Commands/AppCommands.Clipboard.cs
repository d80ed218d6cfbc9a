/*
 * Clipboard and file commands on the shared command class: pasting a clipboard bitmap as an image
 * stamp on the current page, building a table of contents from the document's bookmarks, combining
 * picked PDFs and images into a new document, and copying the open file to the clipboard. Each
 * command returns early when there is no open view or tab, or when the user cancels a dialog.
 * Document changes go through the shared Create and Edit helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    private async Task PasteImageAsync()
    {
        var view = View;
        if (view is null)
            return;
        var reference = await Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().GetBitmapAsync();
        using var stream = await reference.OpenReadAsync();
        // The buffer is sized from the stream's reported length, and ReadExactlyAsync fills it
        // completely or throws if the stream ends early.
        var bytes = new byte[stream.Size];
        using (var readStream = stream.AsStreamForRead())
            await readStream.ReadExactlyAsync(bytes);
        (int cw, int ch) = ImageXObject.Size(bytes);
        PageGeometry geometry = view.Session.Doc.Geometry[view.CurrentPage];
        // The image is capped at 60% of the page box width and otherwise scaled by 0.75. For
        // example, a 612-wide box and a 1000×500 image give min(367.2, 750) = 367.2 as the width
        // and 183.6 as the height.
        double width = Math.Min(geometry.BoxWidth * 0.6, cw * 0.75);
        // Keeps the image's aspect ratio. Math.Max guards against dividing by zero when the image
        // reports a width of 0.
        double height = width * ch / Math.Max(1, cw);
        // The rectangle is centred on the page box by splitting the leftover width and height
        // equally on each side.
        var spec = new AnnotSpec
        {
            Subtype = AnnotSubtype.Stamp,
            Page = view.CurrentPage,
            Rect = new RectD(
                geometry.Left + (geometry.BoxWidth - width) / 2,
                geometry.Bottom + (geometry.BoxHeight - height) / 2,
                width,
                height),
            Image = bytes,
            Author = Author,
            Subject = L.T("ann.image"),
        };
        await this.Create(view, "edit.paste", [spec]);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "WinUI main thread; Edit/Create complete on it")]
    private async Task BuildTocAsync()
    {
        DocTab? tab = Tab;
        if (tab is null)
            return;
        BookmarksPane? bookmarks = _w.Left.Pane<BookmarksPane>();
        PdfiumDocument doc = tab.Session.Doc;
        List<BookmarkNode>? roots = bookmarks?.Roots;
        // Reuses bookmarks already loaded in the pane when there are any; otherwise it reads them
        // from the document on the Pdfium thread at user-initiated priority.
        if (roots is not { Count: > 0 })
            roots = await PdfiumThread.Run(() => doc.Bookmarks(), WorkPriority.UserInitiated);
        // A document without bookmarks gets an explanatory message instead of an empty table of
        // contents.
        if (roots.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.bm.buildtoc"), L.T("toc.nobookmarks"));
            return;
        }
        string tocTitle = L.T("toc.title");
        string? title = await Dialogs.Input(L.T("cmd.bm.buildtoc"), tocTitle, L.T("toc.default"));
        // A null result means the input dialog was cancelled, so nothing is edited.
        if (title is null)
            return;
        await Edit(L.T("cmd.bm.buildtoc"), d => Core.Ops.Bookmarks.BuildToc(d, roots, title));
        _w.Toast(L.T("toc.done"), InfoBarSeverity.Success);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "WinUI main thread")]
    private async Task CombineAsync()
    {
        // Multi-select picker that accepts PDFs and every image extension in ImageExtensions.
        var paths = await Dialogs.PickFiles(multiple: true, [".pdf", .. ImageExtensions]);
        if (paths.Count == 0)
            return;
        var dialog = new FormDialog("combine", L.T("cmd.convert.combine"))
            .Note(L.F("combine.text", paths.Count))
            .Custom(string.Empty, Ui.Text(string.Join("\n", paths.Select(Path.GetFileName)), 12, "TextMuted", wrap: Microsoft.UI.Xaml.TextWrapping.NoWrap))
            .Check("bookmarks", L.T("combine.bookmarks"), true);
        dialog.PrimaryText = L.T("combine.go");
        FormValues? values = await dialog.ShowAsync();
        // A null result means the form was dismissed.
        if (values is null)
            return;
        // The output name comes from a localized string with ".pdf" appended, and the checkbox
        // decides whether bookmarks are built.
        await BuildFromFiles(paths, L.T("convert.combined") + ".pdf", values.B("bookmarks"));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "WinUI main thread")]
    private async Task CopyFileAsync()
    {
        string? path = Tab?.Session.FilePath;
        // File.Exists is false for a null path, so this also stops when there is no tab or no file
        // path.
        if (!File.Exists(path))
            return;
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        // The file is put on the clipboard as a storage item with a Copy operation, so other apps
        // can paste it as a file.
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetStorageItems([file]);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        _w.Toast(L.T("ctx.filecopied"), InfoBarSeverity.Success);
    }
}
