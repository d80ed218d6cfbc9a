using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Conversion;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>Open a link: http/https/mailto only, after the user confirms.</summary>
    internal async Task OpenLinkAsync(string uri)
    {
        // Only web and mail schemes get past this check. Any other scheme, such as file: or a
        // custom app protocol, is shown to the user instead of being launched.
        if (!(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)))
        {
            await Dialogs.Message(L.T("link.blocked.title"), L.F("link.blocked", uri));
            return;
        }
        if (!await Dialogs.Confirm(L.T("link.open.title"), L.F("link.open", uri), L.T("ui.open"))) return;
        await Windows.System.Launcher.LaunchUriAsync(new Uri(uri));
    }

    /// <summary>Paste: copied annotations if any, else a clipboard image, else clipboard text as typewriter text.</summary>
    public async Task PasteImage()
    {
        var tab = Tab;
        if (tab == null) return;
        // Copied annotations take priority over anything on the system clipboard, even when the
        // clipboard holds an image or text.
        if (_clipAnnots != null) { await PasteAnnots(); return; }
        var data = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        if (data.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) await PasteImageAsync();
        else if (data.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
        {
            var text = await data.GetTextAsync();
            // Text that is empty or only whitespace is ignored, so no empty typewriter annotation
            // is created.
            if (!string.IsNullOrWhiteSpace(text)) await AddTypewriterText(text);
        }
    }

    /// <summary>Rasterize the chosen pages at the chosen resolution, colour mode and JPEG quality.</summary>
    public async Task Rasterize()
    {
        if (View is not { } v) return;
        var r = await new FormDialog("rasterize", L.T("cmd.convert.rasterize"))
            .Note(L.T("rasterize.text"))
            .Choice("dpi", L.T("scan.dpi"), [("100", "100 dpi"), ("150", "150 dpi"), ("200", "200 dpi"), ("300", "300 dpi")], "200")
            .Radio("color", L.T("scan.color"), [("color", L.T("scan.color.color")), ("gray", L.T("scan.color.gray")), ("bw", L.T("scan.color.bw"))], "color")
            .Number("quality", L.T("images.quality"), 80, 10, 100, 1, 0)
            .Check("keep", L.T("rasterize.keepcomments"), false)
            .Pages("pages", v.PageCount, v.CurrentPage, true, null, false)
            .ShowAsync();
        // A null result means the dialog was cancelled, so nothing is rasterized.
        if (r == null) return;
        var pages = (List<int>)r["pages"];
        var options = new RasterOptions
        {
            Dpi = double.Parse(r.S("dpi")),
            Color = r.S("color") switch
            {
                "bw" => RasterColor.BlackWhite,
                "gray" => RasterColor.Gray,
                _ => RasterColor.Color,
            },
            JpegQuality = r.I("quality"),
            KeepAnnotations = r.B("keep"),
        };
        await Edit(L.T("cmd.convert.rasterize"), b => Raster.Rasterize(b, pages, options));
    }

    /// <summary>Give the selected annotations the width (or height) of the first one.</summary>
    public async Task SameDimension(bool width)
    {
        var tab = Tab;
        var sel = tab?.SelectedAnnots.ToList();
        // With fewer than two annotations there is nothing to match, so this returns without an
        // edit.
        if (tab == null || sel == null || sel.Count < 2) return;
        var key = sel[0].Info.Rect;
        // Page and index pairs are captured before the edit so the same annotations can be
        // selected again once the document has been rewritten.
        var refs = sel.Select(s => (s.Page, s.Index)).ToList();
        var ok = await Edit(L.T(width ? "cmd.arr.samewidth" : "cmd.arr.sameheight"), b =>
        {
            // The first selected annotation is the size reference and is never resized. Each
            // resize returns a new document, which the next one builds on.
            foreach (var m in sel.Skip(1))
            {
                var r = m.Info.Rect;
                // Height changes keep MaxY fixed and move Y up or down by the height
                // difference, so the edge at MaxY stays where it was. Width changes keep X, so
                // the annotation grows or shrinks away from its left edge.
                var to = width ? new RectD(r.X, r.Y, key.W, r.H) : new RectD(r.X, r.MaxY - key.H, r.W, key.H);
                b = AnnotWriter.Resize(b, m.Page, m.Index, to);
            }
            return b;
        }, ChangeInfo.ForAnnots(refs.Select(i => i.Item1).Distinct().ToArray()));
        if (ok) await Reselect(tab.ActiveView, refs);
    }

    /// <summary>Give the selected annotations the size of the first one.</summary>
    public async Task SameSize()
    {
        var tab = Tab;
        var sel = tab?.SelectedAnnots.ToList();
        if (tab == null || sel == null || sel.Count < 2) return;
        var key = sel[0].Info.Rect;
        var refs = sel.Select(s => (s.Page, s.Index)).ToList();
        var ok = await Edit(L.T("cmd.arr.samesize"), b =>
        {
            foreach (var m in sel.Skip(1))
                b = AnnotWriter.Resize(b, m.Page, m.Index, new RectD(m.Info.Rect.X, m.Info.Rect.MaxY - key.H, key.W, key.H));
            return b;
        }, ChangeInfo.ForAnnots(refs.Select(i => i.Item1).Distinct().ToArray()));
        if (ok) await Reselect(tab.ActiveView, refs);
    }
}
