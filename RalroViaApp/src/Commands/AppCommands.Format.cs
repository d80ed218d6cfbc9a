/*
 * Handles form-data work and the formatting and arrangement of annotations for the active tab.
 * PopulateFromRows writes one filled copy of the open document per data row into a chosen folder,
 * and ExportFormData writes the form's values as XFDF, FDF or CSV. RegisterFormat binds command
 * ids to the style pickers and arrange actions, gating most of them on how many annotations are
 * selected. PickColor and PickNumber seed a dialog from the first selected annotation or the
 * tool's default style, then pass paired transforms to ApplyStyle, which edits the selection or
 * updates the tool default. Align and Distribute compute a delta per annotation and hand the list
 * to MoveEach, which applies all of it in one edit and reselects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using RalroVia.App;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using Windows.System;

namespace RalroVia.App.Commands;

/// <summary>Form data export, the format commands, styles and alignment.</summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// Stops without writing anything if the user declines the confirmation or cancels the folder
    /// picker.
    /// </summary>
    private async Task PopulateFromRows(DocTab tab, List<Dictionary<string, string>> rows)
    {
        if (!await Dialogs.Confirm(L.T("cmd.form.import"), L.F("form.populate.text", rows.Count), L.T("form.populate.go")))
        {
            return;
        }
        var folder = await Dialogs.PickFolder();
        if (folder == null)
        {
            return;
        }
        // Read on the UI thread before the background task starts; every SetValues call below is
        // passed this same array.
        var bytes = tab.Session.Bytes;
        var baseName = Path.GetFileNameWithoutExtension(tab.Session.DisplayName);
        // The task returns the number of rows processed, which is shown in the success toast.
        int done = await _w.Busy(L.T("form.populate.busy"), () => Task.Run(() =>
        {
            var n = 0;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                n++;
                // The label is the row's first non-blank value, or the row number if every value
                // is blank, with each character that is invalid in a file name replaced by '_';
                // for example "A/B" becomes "A_B".
                var label = new string((row.Values.FirstOrDefault(v => v.Trim().Length > 0) ?? n.ToString())
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
                // Caps the label at 60 characters to keep file names short.
                if (label.Length > 60)
                {
                    label = label[..60];
                }
                // For example, base name "Invoice" and a third row labelled "Smith" give "Invoice
                // - 003 Smith".
                var stem = $"{baseName} - {n:000} {label}";
                // Stems are compared case-insensitively within this run, and a repeat gets
                // underscores appended until it is unique, e.g. "Invoice - 003 Smith_".
                while (!used.Add(stem))
                {
                    stem += "_";
                }
                File.WriteAllBytes(Path.Combine(folder, stem + ".pdf"), FormFields.SetValues(bytes, row, true));
            }
            return n;
        }));
        _w.Toast(L.F("form.populate.done", done), InfoBarSeverity.Success);
        // Opens the folder through the first PDF found in it, or through the folder path itself
        // when none is found.
        await OpenFolderOf(Directory.EnumerateFiles(folder, "*.pdf").FirstOrDefault() ?? folder);
    }

    private async Task ExportFormData()
    {
        var tab = Tab;
        if (tab == null)
        {
            return;
        }
        // With no fields, a message is shown and no format dialog appears.
        var fields = await FieldsOf(tab);
        if (fields.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.form.export"), L.T("form.nofields"));
            return;
        }
        // The dialog defaults to XFDF and returns null on cancel.
        var f = await new FormDialog("formexport", L.T("cmd.form.export"))
            .Radio("fmt", L.T("form.export.format"),
                [("xfdf", "XFDF"), ("fdf", "FDF"), ("csv", L.T("form.export.csv"))], "xfdf")
            .ShowAsync();
        if (f == null)
        {
            return;
        }
        // The chosen key serves as both the extension and the file-type label, e.g. "csv" gives
        // ".csv" and "CSV".
        var ext = "." + f.S("fmt");
        var path = await Dialogs.SaveFile(Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + ext,
            f.S("fmt").ToUpperInvariant(), ext);
        if (path == null)
        {
            return;
        }
        // Captured before Task.Run so the background work does not read from the tab.
        var bytes = tab.Session.Bytes;
        var name = tab.Session.DisplayName;
        await Task.Run(() =>
        {
            switch (f.S("fmt"))
            {
                case "fdf": File.WriteAllBytes(path, FormFields.ExportFdf(bytes, name)); break;
                // Both text formats are written as UTF-8 without a byte-order mark; any key other
                // than "fdf" or "csv" falls through to XFDF.
                case "csv": File.WriteAllText(path, FormFields.ExportCsv(bytes), new System.Text.UTF8Encoding(false)); break;
                default: File.WriteAllText(path, FormFields.ExportXfdf(bytes, name), new System.Text.UTF8Encoding(false)); break;
            }
        });
        _w.Toast(L.F("info.saved", Path.GetFileName(path)), InfoBarSeverity.Success);
    }

    private void RegisterFormat()
    {
        RegisterLinks();
        // ── Format tools ──
        Add("fmt.stroke", "stroke-color", () => PickColor("color"));
        Add("fmt.fill", "fill-color", () => PickColor("fill"));
        Add("fmt.fontcolor", "font-color", () => PickColor("fontColor"));
        // Opacity is entered as a percentage from 5 to 100; PickNumber converts it to a fraction.
        Add("fmt.opacity", "opacity", () => PickNumber("opacity", L.T("fmt.opacity"), 5, 100, 1));
        Add("fmt.width", "line", () => PickNumber("width", L.T("fmt.width"), 0, 30, 0.5));
        Add("fmt.fontsize", "bold", () => PickNumber("fontSize", L.T("fmt.fontsize"), 4, 144, 1));
        // Runs the same font-size picker as fmt.fontsize.
        Add("fmt.font", "bold", () => PickNumber("fontSize", L.T("fmt.fontsize"), 4, 144, 1));
        Add("fmt.exclusive", "exclusive", () =>
        {
            // Exclusive mode is toggled only for creation tools; the active predicate reflects the
            // current tool's state.
            if (Tab != null && ToolModel.IsCreationTool(Tab.ToolId))
            {
                _reg.ToggleExclusive(Tab.ToolId);
            }
        }, shortcut: "Ctrl+G, Ctrl+E", active: () => Tab != null && _reg.Exclusive(Tab.ToolId));
        Add("fmt.keepselected", "keep-selected", () =>
        {
            // Keep-selected is not toggled for the default tool.
            if (Tab != null && Tab.ToolId != ToolManager.DefaultTool)
            {
                _reg.ToggleKeepSelected(Tab.ToolId);
            }
        }, active: () => Tab != null && _reg.KeepSelected(Tab.ToolId));
        Add("fmt.makedefault", "comment-styles", () => MakeDefault(),
            available: () => Tab?.SelectedAnnots.Count == 1);
        Add("fmt.properties", "properties", () => _w.ShowRightPane(true));
        // The annotation's note popup, for a single selected annotation.
        Add("fmt.openpopup", "sticky-note", () =>
        {
            if (Tab?.SelectedAnnots.Count == 1)
            {
                EditAnnot(Tab.ActiveView, Tab.SelectedAnnots[0].Info);
            }
        }, available: () => Tab?.SelectedAnnots.Count == 1);
        // ── Arrange: align/distribute/size/z-order ──
        Add("arr.left", "align-left", () => Align("left"), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.center", "align-center", () => Align("center"), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.right", "align-right", () => Align("right"), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.top", "align-top", () => Align("top"), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.middle", "align-middle", () => Align("middle"), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.bottom", "align-bottom", () => Align("bottom"), available: () => Tab?.SelectedAnnots.Count > 1);
        // Distributing needs at least three selected annotations, aligning and same-size need two,
        // and z-order needs one.
        Add("arr.disth", "distribute-h", () => Distribute(true), available: () => Tab?.SelectedAnnots.Count > 2);
        Add("arr.distv", "distribute-v", () => Distribute(false), available: () => Tab?.SelectedAnnots.Count > 2);
        Add("arr.samesize", "same-size", () => SameSize(), available: () => Tab?.SelectedAnnots.Count > 1);
        Add("arr.front", "bring-front", () => ZOrder(true), available: () => Tab?.SelectedAnnots.Count > 0);
        Add("arr.back", "send-back", () => ZOrder(false), available: () => Tab?.SelectedAnnots.Count > 0);
    }

    /// <summary>Applies a style change: to the selected annotations as one undoable edit, or, with none
    /// selected, to the active annotation tool's default style.</summary>
    public async Task ApplyStyle(Func<AnnotSpec, AnnotSpec> change, Func<CommentStyle, CommentStyle> styleChange)
    {
        var tab = Tab;
        if (tab == null)
        {
            return;
        }
        // With nothing selected, the change function is unused: only an annotation tool's default
        // style is updated, and the right pane refreshes either way.
        if (tab.SelectedAnnots.Count == 0)
        {
            if (Tools.IsAnnotTool(tab.ToolId))
            {
                CommentStyles.Set(tab.ToolId, styleChange(CommentStyles.For(tab.ToolId)));
            }
            _w.Right.Refresh();
            return;
        }
        // Annotations are identified by (page, index), and the change notice lists each affected
        // page once.
        var items = tab.SelectedAnnots.Select(s => (s.Page, s.Index)).ToList();
        var view = tab.ActiveView;
        // Reselection happens only when Edit reports success.
        if (await Edit(L.T("undo.modifyannot"), bytes => AnnotWriter.Update(bytes, items, change),
            ChangeInfo.ForAnnots(items.Select(i => i.Page).Distinct().ToArray())))
        {
            await Reselect(view, items);
        }
    }

    private async Task PickColor(string what)
    {
        var tab = Tab;
        if (tab == null)
        {
            return;
        }
        // Starting colour used when neither the selection nor an annotation tool's default
        // supplies one.
        string? current = "#e0443e";
        if (tab.SelectedAnnots.Count > 0)
        {
            var info = tab.SelectedAnnots[0].Info;
            // The first selected annotation seeds the dialog; a stored value of 0 means unset and
            // keeps the fallback.
            var v = what == "fill" ? info.InteriorColor : info.Color;
            if (v != 0)
            {
                current = Rgb.FromArgb(v).Hex;   // 0 = unset
            }
        }
        else if (Tools.IsAnnotTool(tab.ToolId))
        {
            var r = CommentStyles.For(tab.ToolId);
            // A tool default with no fill starts the picker at white.
            current = what == "fill" ? r.Fill ?? "#ffffff" : what == "fontColor" ? r.FontColor : r.Color;
        }
        var d = new FormDialog("pickcolor", L.T(what == "fill" ? "cmd.fmt.fill" : what == "fontColor" ? "cmd.fmt.fontcolor" : "cmd.fmt.stroke"))
            .Color("c", L.T("fmt.color"), current);
        if (what == "fill")
        {
            // Only the fill dialog offers a "no fill" check box.
            d.Check("none", L.T("fmt.nofill"), false);
        }
        var f = await d.ShowAsync();
        if (f == null)
        {
            return;
        }
        var hex = f.S("c");
        // When "no fill" is ticked, both the annotation's Interior and the default's Fill become
        // null, clearing the fill.
        var none = what == "fill" && f.B("none");
        // Each transform changes only the property named by what and copies the others unchanged.
        await ApplyStyle(s => s with
        {
            Color = what == "color" ? Rgb.FromHex(hex) : s.Color,
            Interior = what == "fill" ? (Rgb?)(none ? null : Rgb.FromHex(hex)) : s.Interior,
            FontColor = what == "fontColor" ? Rgb.FromHex(hex) : s.FontColor,
        }, st => st with
        {
            Color = what == "color" ? hex : st.Color,
            Fill = what == "fill" ? (none ? null : hex) : st.Fill,
            FontColor = what == "fontColor" ? hex : st.FontColor,
        });
    }

    private async Task PickNumber(string what, string label, double min, double max, double step)
    {
        var tab = Tab;
        if (tab == null)
        {
            return;
        }
        // Seeds are 100 for opacity, 1 for width and 12 for font size.
        var seed = what == "opacity" ? 100 : what == "width" ? 1.0 : 12;
        if (tab.SelectedAnnots.Count > 0)
        {
            var info = tab.SelectedAnnots[0].Info;
            // Selection opacity is stored as a fraction and shown as a percent, e.g. 0.5 becomes
            // 50; font size takes nothing from the selection and stays 12.
            seed = what == "opacity" ? Math.Round(info.Opacity * 100f) : what == "width" ? info.BorderWidth : seed;
        }
        else if (Tools.IsAnnotTool(tab.ToolId))
        {
            var r = CommentStyles.For(tab.ToolId);
            seed = what == "opacity" ? r.Opacity * 100 : what == "width" ? r.Width : r.FontSize;
        }
        // The dialog id is per property, and the last argument is 1 when the step is below 1 (the
        // width picker's 0.5) and 0 otherwise.
        var f = await new FormDialog("picknumber-" + what, label)
            .Number("n", label, seed, min, max, step, step < 1 ? 1 : 0)
            .ShowAsync();
        if (f == null)
        {
            return;
        }
        var v = f.D("n");
        // Opacity goes back to a fraction, e.g. 75 becomes 0.75.
        await ApplyStyle(
            s => what == "opacity" ? s with { Opacity = v / 100.0 } : what == "width" ? s with { BorderWidth = v } : s with { FontSize = v },
            st => what == "opacity" ? st with { Opacity = v / 100.0 } : what == "width" ? st with { Width = v } : st with { FontSize = v });
    }

    /// <summary>Takes the selected annotation's stroke/fill/width/opacity and saves them as its tool's
    /// default CommentStyle.</summary>
    private async Task MakeDefault()
    {
        var tab = Tab;
        if (tab?.SelectedAnnots.Count != 1)
        {
            return;
        }
        var info = tab.SelectedAnnots[0].Info;
        // The subtype, refined by intent, picks the tool whose default is overwritten; an
        // unmatched subtype gives an empty id and nothing is saved.
        var toolId = info.Subtype switch
        {
            AnnotSubtype.FreeText => info.Intent == "FreeTextTypeWriter" ? "tool.typewriter"
                : info.Intent == "FreeTextCallout" ? "tool.callout" : "tool.textbox",
            AnnotSubtype.Text => "tool.note",
            AnnotSubtype.Highlight => "tool.highlight",
            AnnotSubtype.Underline => "tool.underline",
            AnnotSubtype.StrikeOut => "tool.strikeout",
            AnnotSubtype.Squiggly => "tool.squiggly",
            AnnotSubtype.Line => info.Intent == "LineDimension" ? "tool.distance" : "tool.line",
            AnnotSubtype.Square => "tool.rectangle",
            AnnotSubtype.Circle => "tool.oval",
            AnnotSubtype.Polygon => "tool.polygon",
            AnnotSubtype.PolyLine => "tool.polyline",
            AnnotSubtype.Ink => "tool.pencil",
            _ => "",
        };
        if (toolId.Length == 0)
        {
            return;
        }
        var d = CommentStyles.For(toolId);
        // An unset stroke colour keeps the old default, but an unset interior clears the default
        // fill; width and opacity are copied as they are, and the other style values are kept.
        CommentStyles.Set(toolId, d with
        {
            Color = info.Color != 0 ? Rgb.FromArgb(info.Color).Hex : d.Color,
            Fill = info.InteriorColor != 0 ? Rgb.FromArgb(info.InteriorColor).Hex : null,
            Width = info.BorderWidth,
            Opacity = info.Opacity,
        });
        _w.Toast(L.F("fmt.defaultset", L.T("cmd." + toolId)), InfoBarSeverity.Success);
        // The method has no other await and completes synchronously.
        await Task.CompletedTask;
    }

    // ── Arrange ────────────────────────────────────────────────────────

    /// <summary>One undo step applying per-selection deltas (kept selected after).</summary>
    private async Task MoveEach(string label, List<(AnnotRef Sel, double Dx, double Dy)> moves)
    {
        var tab = Tab;
        if (tab == null || moves.Count == 0)
        {
            return;
        }
        var items = moves.Select(m => (m.Sel.Page, m.Sel.Index)).ToList();
        if (await Edit(label, bytes =>
        {
            foreach (var (sel, dx, dy) in moves)
            {
                // A delta within 0.01 on both axes skips the write, so annotations already in
                // place are not rewritten.
                if (Math.Abs(dx) > 0.01 || Math.Abs(dy) > 0.01)
                {
                    // Each annotation is moved by its own delta, and each call works on the bytes
                    // returned by the previous one.
                    bytes = AnnotWriter.Move(bytes, new[] { (sel.Page, sel.Index) }, dx, dy);
                }
            }
            return bytes;
        }, ChangeInfo.ForAnnots(items.Select(i => i.Page).Distinct().ToArray())))
        {
            // All items are reselected, including any that did not move.
            await Reselect(tab.ActiveView, items);
        }
    }

    private Task Align(string how)
    {
        var sel = Tab?.SelectedAnnots.ToList();
        if (sel == null || sel.Count < 2)
        {
            return Task.CompletedTask;
        }
        // The reference rectangle is the first selected annotation's, or the bounding box of the
        // whole selection when _alignToSelection is set.
        var key = sel[0].Info.Rect;
        if (_alignToSelection)
        {
            var x = sel.Min(s => s.Info.Rect.X);
            var y = sel.Min(s => s.Info.Rect.Y);
            var r = sel.Max(s => s.Info.Rect.Right);
            var b = sel.Max(s => s.Info.Rect.MaxY);
            // Height runs from the lowest Y to the highest MaxY, the same pair of edges that
            // top and bottom alignment use.
            key = new RectD(x, y, r - x, b - y);
        }
        var moves = sel.Select(s =>
        {
            var r = s.Info.Rect;
            // Horizontal modes set only dx; e.g. left with key.X 100 and r.X 130 gives dx -30.
            double dx = how switch
            {
                "left" => key.X - r.X,
                "right" => key.Right - r.Right,
                "center" => key.X + key.W / 2 - (r.X + r.W / 2),
                _ => 0,
            };
            // Top lines up MaxY edges and bottom lines up Y edges; for middle, a key with Y 0 and
            // H 200 centres at 100, so a rect with Y 40 and H 20 (centre 50) gets dy 50.
            double dy = how switch
            {
                "top" => key.MaxY - r.MaxY,
                "bottom" => key.Y - r.Y,
                "middle" => key.Y + key.H / 2 - (r.Y + r.H / 2),
                _ => 0,
            };
            return (s, dx, dy);
        }).ToList();
        return MoveEach(L.T("cmd.arr." + how), moves);
    }

    private Task Distribute(bool horizontal)
    {
        // Vertical order sorts by descending MaxY, so the first item is the one with the
        // highest MaxY edge.
        var sel = Tab?.SelectedAnnots.OrderBy(s => horizontal ? s.Info.Rect.X : -s.Info.Rect.MaxY).ToList();
        if (sel == null || sel.Count < 3)
        {
            return Task.CompletedTask;
        }
        // The first and last annotations stay put, and the span between their reference edges is
        // split evenly; with at least three items the divisor is never zero.
        var first = sel[0].Info.Rect;
        var last = sel[^1].Info.Rect;
        var total = horizontal ? (last.X - first.X) : (first.MaxY - last.MaxY);
        var step = total / (sel.Count - 1);
        var moves = sel.Select((s, i) =>
        {
            var r = s.Info.Rect;
            // Left edges X, or top edges MaxY, are spaced evenly rather than the gaps between
            // items; e.g. X values 0, 30 and 100 give step 50, so the middle item moves by 20.
            return horizontal
                ? (s, Dx: first.X + step * i - r.X, Dy: 0.0)
                : (s, Dx: 0.0, Dy: first.MaxY - step * i - r.MaxY);
        }).ToList();
        return MoveEach(L.T(horizontal ? "cmd.arr.disth" : "cmd.arr.distv"), moves);
    }
}
