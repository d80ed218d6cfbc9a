/*
 * Copies the visual style of a selected annotation and reapplies it, resets selected annotations
 * to per-tool default styles, and copies comment text to the clipboard. CopyStyle stores colour,
 * interior, border width and opacity of one annotation in _copiedStyle. ApplyCopiedStyle later
 * reads that field and passes it to ApplyStyle, so applying does nothing until a style has been
 * copied. ApplyDefaultStyle maps each selected annotation to a tool key through ToolOf, looks up
 * that tool's style in CommentStyles and writes all changes in one undoable Edit before
 * reselecting the annotations.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;
using RalroVia.App.View;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands
{
    // ========== Zwischenablage ==========

    /// <summary>Art eines gewählten Anmerkungstyps als Werkzeug-Schlüssel.</summary>
    private static string? ToolOf(AnnotInfo a) => a.Subtype switch
    {
        AnnotSubtype.FreeText => a.Intent == "FreeTextTypeWriter" ? "tool.typewriter"
            : a.Intent == "FreeTextCallout" ? "tool.callout" : "tool.textbox",
        AnnotSubtype.Text => "tool.note",
        AnnotSubtype.Highlight => "tool.highlight",
        AnnotSubtype.Underline => "tool.underline",
        AnnotSubtype.StrikeOut => "tool.strikeout",
        AnnotSubtype.Squiggly => "tool.squiggly",
        AnnotSubtype.Line => a.Intent == "LineDimension" ? "tool.distance" : "tool.line",
        AnnotSubtype.Square => "tool.rectangle",
        AnnotSubtype.Circle => "tool.oval",
        AnnotSubtype.Polygon => "tool.polygon",
        AnnotSubtype.PolyLine => "tool.polyline",
        AnnotSubtype.Ink => "tool.pencil",
        _ => null,
    };

    /// <summary>Übernimmt Farbe, Füllung, Strichstärke und Deckkraft des gewählten Kommentars als Vorgabe.</summary>
    private void CopyStyle()
    {
        // Only the first selected annotation is read, even when several are selected. With no tab
        // or no selection, the previously copied style stays as it was.
        var a = Tab?.SelectedAnnots.FirstOrDefault()?.Info;
        if (a == null)
            return;
        // A colour of 0 falls back to a fixed red. An interior colour of 0 becomes null, which
        // means no fill.
        _copiedStyle = new AnnotSpec
        {
            Subtype = a.Subtype,
            Color = a.Color != 0 ? Rgb.FromArgb(a.Color) : Rgb.FromHex("#e0443e"),
            Interior = a.InteriorColor == 0 ? null : Rgb.FromArgb(a.InteriorColor),
            BorderWidth = a.BorderWidth,
            Opacity = a.Opacity,
        };
        _w.Toast(L.T("ctx.stylecopied"), InfoBarSeverity.Success);
        _reg.NotifyStateChanged();
    }

    /// <summary>Überträgt den kopierten Stil auf die gewählten Kommentare.</summary>
    private Task ApplyCopiedStyle()
    {
        // The local copy fixes the style the lambda uses, even if _copiedStyle is replaced before
        // the lambda runs.
        var src = _copiedStyle;
        if (src is null)
            return Task.CompletedTask;
        // The second lambda returns its argument unchanged, so only the four spec fields are
        // modified.
        return ApplyStyle(
            s => s with
            {
                Color = src.Color,
                Interior = src.Interior,
                BorderWidth = src.BorderWidth,
                Opacity = src.Opacity,
            },
            st => st);
    }

    /// <summary>Stellt die gewählten Kommentare auf die Vorgabe des jeweiligen Werkzeugs zurück.</summary>
    private async Task ApplyDefaultStyle()
    {
        var tab = Tab;
        if (tab == null || tab.SelectedAnnots.Count == 0)
            return;
        // Annotations whose subtype has no tool key (ToolOf returns null) are dropped rather than
        // reset.
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index, Tool: ToolOf(s.Info)))
            .Where(i => i.Tool != null).ToList();
        if (items.Count == 0)
            return;
        var view = tab.ActiveView!;
        // ToDictionary throws if the same (Page, Index) pair occurs twice, so the selection must
        // not list an annotation more than once.
        var byRef = items.ToDictionary(i => (i.Page, i.Index), i => CommentStyles.For(i.Tool!));
        var refs = items.Select(i => (i.Page, i.Index)).ToList();
        // Each reference is updated in its own call because each may get a different tool default.
        // ChangeInfo names each affected page once. Reselect runs only when Edit returns true.
        if (await Edit(L.T("undo.modifyannot"), b =>
        {
            foreach (var r in refs)
            {
                var st = byRef[r];
                b = AnnotWriter.Update(b, [r], s => s with
                {
                    Color = st.Rgb,
                    Interior = st.FillRgb,
                    BorderWidth = st.Width,
                    Opacity = st.Opacity,
                });
            }

            return b;
        }, ChangeInfo.ForAnnots([.. refs.Select(r => r.Page).Distinct()])))
            await Reselect(view, refs);
    }

    /// <summary>Kopiert den Anmerkungstext gewählter Kommentare in die Zwischenablage.</summary>
    private void CopyCommentText()
    {
        // Texts are separated by a blank line and empty contents are skipped. A null tab yields an
        // empty string, which CopyToClipboard ignores.
        var sep = Environment.NewLine + Environment.NewLine;
        CopyToClipboard(string.Join(sep, Tab?.SelectedAnnots.Select(a => a.Info.Contents)
            .Where(t => t.Length > 0) ?? []));
    }

    private static void CopyToClipboard(string text)
    {
        // Empty text returns early and leaves the current clipboard content in place.
        if (string.IsNullOrEmpty(text))
            return;
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
    }
}
