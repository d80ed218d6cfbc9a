using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

// ------------------------------------------------------------- text tools -

public sealed class TextTool : AnnotToolBase
{
    private readonly string kind; // textbox | callout | typewriter
    public TextTool(string id, IAnnotHost host, string kind) : base(id, host) => this.kind = kind;

    public override InputSystemCursorShape Cursor =>
        kind == "typewriter" ? InputSystemCursorShape.IBeam : InputSystemCursorShape.Cross;

    public TextBox? EditBox => _box;
    private TextBox? _box;
    private int _page = -1;
    private Windows.Foundation.Point _start;
    private Microsoft.UI.Xaml.Shapes.Rectangle? _band;         // drag preview
    private PointD? _tip;          // callout arrow
    private Microsoft.UI.Xaml.Shapes.Line? _leader;            // callout preview line
    private bool _dragging;
    private long _lastCommit;

    public override bool Pressed(PagePointer p)
    {
        // A pointer can reach us before LostFocus finishes its awaited
        // Commit (10.240 "sometimes it doesn't appear"). Re-entering layout
        // followed by LostFocus for ANOTHER box dropped this one, and a
        // display request posted while the commit was still awaiting put
        // back a frame whose text layers were already gone — the typed box
        // vanished until the annotation was reselected. Only one box is
        // editable at a time: a second press while one is open is the tap
        // that ends it.
        if (_box != null) { Commit(); return false; }

        // ...and this late LostFocus must not be read as a tap that opens a
        // second box a moment later (10.261): the text band a commit just
        // repainted was armed again against the user's next tap elsewhere,
        // which already belongs to the next edit.
        if (Environment.TickCount64 - _lastCommit < 500) { return false; }

        if (p.Page < 0) { return false; }
        _page = p.Page;
        _start = p.Layout;

        if (kind == "typewriter")
        {
            // Width is provisional — the box grows as text is entered so the
            // drawn field matches the appearance stream ("renders wrong size").
            OpenBox(new Windows.Foundation.Rect(p.Layout.X, p.Layout.Y - Style.FontSize * 4 / 3.0 * 0.2,
                          40, Style.FontSize * 4 / 3.0 * 1.5), true);
            return false;
        }

        // Callout: first press is the arrow tip (PDF space, where the content
        // stream needs it); the box follows the drag. Textboxes: drag for size.
        if (kind == "callout") { _tip = p.Pdf; }
        _dragging = true;
        var s = Style;
        if (kind == "callout")
        {
            _leader = new Microsoft.UI.Xaml.Shapes.Line { Stroke = Brush(s.Color), StrokeThickness = Stroke(1),
                X1 = p.Layout.X, Y1 = p.Layout.Y, X2 = p.Layout.X, Y2 = p.Layout.Y };
            AddPreview(_leader);
        }
        else
        {
            _band = new Microsoft.UI.Xaml.Shapes.Rectangle { Stroke = Brush(s.Color), StrokeThickness = Stroke(1),
                StrokeDashArray = new DoubleCollection { 3, 2 } };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_band, p.Layout.X);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_band, p.Layout.Y);
            AddPreview(_band);
        }
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!_dragging) { return; }
        if (_leader != null) { _leader.X2 = p.Layout.X; _leader.Y2 = p.Layout.Y; return; }
        if (_band == null) { return; }
        var r = new Windows.Foundation.Rect(_start, p.Layout);
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_band, r.X); Microsoft.UI.Xaml.Controls.Canvas.SetTop(_band, r.Y);
        _band.Width = r.Width; _band.Height = r.Height;
    }

    public override void Released(PagePointer p)
    {
        if (!_dragging) { return; }
        _dragging = false;
        double lh = Style.FontSize * 4 / 3.0, minW = 180;
        if (kind == "callout")
        {
            var tail = p.Layout;
            // A click without a drag places the text box above and to the
            // right of the arrow tip.
            if (Math.Abs(tail.X - _start.X) + Math.Abs(tail.Y - _start.Y) < 10 / View.Zoom) { tail = new(_start.X + 60, _start.Y - 50); }
            bool right = tail.X >= _start.X;
            // The box is 160 wide and 2.4 lines tall, vertically centered on the release point,
            // and extends away from the tip on the side the drag went.
            var r = new Windows.Foundation.Rect(right ? tail.X : tail.X - 160, tail.Y - lh * 1.2, 160, lh * 2.4);
            OpenBox(r, false);
            return;
        }
        var rd = new Windows.Foundation.Rect(_start, p.Layout);
        // Below 10×8 screen pixels the drag counts as a click and gets a default 180-wide,
        // three-line box.
        if (rd.Width * View.Zoom < 10 || rd.Height * View.Zoom < 8) { rd = new(_start.X, _start.Y, minW, lh * 3); }
        OpenBox(rd, false);
    }

    private void OpenBox(Windows.Foundation.Rect r, bool autoWidth)
    {
        var s = Style;
        double fs = s.FontSize * 4 / 3.0; // pt -> CSS px inside the canvas
        _box = new TextBox
        {
            RequestedTheme = ElementTheme.Light, AcceptsReturn = true,
            TextWrapping = autoWidth ? TextWrapping.NoWrap : TextWrapping.Wrap,
            FontFamily = new FontFamily("Arial"), FontSize = fs,
            Foreground = Brush(s.FontColor), // dynamic-theme fill wins when set (shared style, 10.292)
            Background = kind == "typewriter" ? new SolidColorBrush(Windows.UI.Color.FromArgb(25, 47, 95, 208)) : Brush(s.Fill ?? "#ffffff"),
            BorderBrush = Brush(kind == "typewriter" ? "#2f5fd0" : s.Color),
            BorderThickness = new Thickness(Math.Max(1 / View.Zoom, s.Width * 4 / 3.0)),
            Padding = new Thickness(2 * 4 / 3.0),
            MinWidth = autoWidth ? 30 : r.Width, Width = autoWidth ? double.NaN : r.Width,
            MinHeight = r.Height,
            CornerRadius = new CornerRadius(0) };
        // The TextBox template never TemplateBindings a ForegroundElement, so
        // the typed glyphs follow ControlForeground, which no local property
        // reaches on a standalone control. Shadowing the brush at box
        // scope reroutes it; the three named resources cover Normal/
        // PointerOver/Focused — a pointer sitting over the field at release
        // time otherwise keeps the theme's brush (10.292).
        foreach (var state in new[] { "", "PointerOver", "Focused" })
        {
            _box.Resources["TextControlForeground" + state] = _box.Foreground;
            _box.Resources["TextControlBackground" + state] = _box.Background;
            _box.Resources["TextControlBorderBrush" + state] = _box.BorderBrush;
        }
        _box.SelectionHighlightColor = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 47, 95, 208));
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_box, r.X); Microsoft.UI.Xaml.Controls.Canvas.SetTop(_box, r.Y);
        AddPreview(_box);
        // Focus waits for Loaded because the control cannot take focus before it is in the visual
        // tree.
        _box.Loaded += (_, _) => _box.Focus(FocusState.Programmatic);
        // Esc or Ctrl+Enter commits; a plain Enter inserts a line break.
        _box.KeyDown += (_, e) =>
        {
            // Esc keeps the typed text: if the box is non-empty it is committed, not discarded.
            if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; Commit(); }
            if (e.Key == Windows.System.VirtualKey.Enter &&
                InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) { e.Handled = true; Commit(); }
        };
        _box.LostFocus += (_, _) => Commit();
    }

    public override void CommitPending() => Commit();

    private void Commit()
    {
        var box = _box;
        if (box == null) { return; }
        // _box is cleared before any work so re-entry from LostFocus, Esc and Ctrl+Enter in the
        // same gesture commits only once.
        _box = null;
        // Stamped even on cancel, so the press right after closing an empty box does not open a
        // new one within 500 ms.
        _lastCommit = Environment.TickCount64;
        string text = box.Text.TrimEnd();
        // Cancelling also drops the callout tip so the next callout cannot reuse a stale arrow.
        if (text.Length == 0) { ClearPreview(); _tip = null; return; } // empty box = cancel

        double left = Canvas.GetLeft(box), top = Canvas.GetTop(box);
        var a = View.FromLayout(new Windows.Foundation.Point(left, top), true);
        // ActualWidth/Height reflect growth from typed text, so the rect follows the rendered box,
        // not the size it was opened with.
        var b = View.FromLayout(new Windows.Foundation.Point(left + box.ActualWidth, top + box.ActualHeight), true);
        var rect = RectD.FromPoints(a.Pdf.X, a.Pdf.Y, b.Pdf.X, b.Pdf.Y);

        var s = Style;
        var spec = Base(AnnotSubtype.FreeText, _page) with
        {
            Rect = rect, Contents = text, FontSize = s.FontSize,
            BorderWidth = kind == "typewriter" ? 0 : s.Width,
            Interior = kind == "typewriter" ? null : s.FillRgb,
            Intent = kind switch { "typewriter" => "FreeTextTypeWriter", "callout" => "FreeTextCallout", _ => "" },
            Subject = L.T("cmd." + ToolId)
        };
        if (kind == "typewriter")
        {
            // A typewriter field IS its text: size it to the glyphs — width of
            // the widest line plus a small margin, 1.17 × the font size per
            // line — not to whatever was dragged.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A blank line measures 0, so the width never drops below the 4-unit margin; Split
            // always yields at least one element, so Max has input.
            double w = lines.Select(l => WinAnsi.Measure(l, s.FontSize)).Max() + 4;
            // Example: 12 pt over 3 lines gives 3 × 12 × 1.17 + 3 = 45.12 units tall.
            double h = lines.Length * s.FontSize * 1.17 + 3;
            var m = View.Map(_page);
            var layout = new Windows.Foundation.Point(left - View.PageRect(_page).X, top - View.PageRect(_page).Y);
            // Layout is in CSS px, 4/3 of a PDF point, so dividing by 4/3 turns the box's top-left
            // into page units before mapping it to PDF space.
            var pdfPos = m.ToPage(layout.X / (4 / 3.0), layout.Y / (4 / 3.0));
            // Only the corner of this one-unit rect is used; width and height are replaced by the
            // measured glyph size below.
            var v0 = m.ToView(new RectD(pdfPos.Item1, pdfPos.Item2, 1, 1));
            var r = new RectD(v0.X, v0.Y, w, h);
            spec = spec with { Rect = m.ToPage(r) };
        }
        if (kind == "callout" && _tip is { } tip)
        {
            var r = rect;
            // The leader attaches at the vertical middle of the box's side nearest the tip; a tip
            // inside the horizontal span uses the right edge.
            var lineEnd = new PointD(tip.X < r.X ? r.X : r.Right, (r.Y + r.MaxY) / 2);
            spec = spec with
            {
                Callout = new[] { tip, lineEnd },
                TextBox = r // declared frame: per-line right alignment + follow pane (10.268)
            };
        }
        _tip = null;
        CommitAsync(spec);
    }

    public override void Detach()
    {
        // Closing the tool with a box open saves the text, not discarding it.
        if (_box != null) { Commit(); }
        base.Detach();
    }
}

// ------------------------------- one-click placement -------------------

/// <summary>Click drops the tool's fixed-size annotation centered on the
/// pointer (10.214/215).</summary>
public sealed class ClickTool : AnnotToolBase
{
    private readonly string kind;
    private readonly Func<Task<AnnotSpec?>>? ask;
    public ClickTool(string id, IAnnotHost host, string kind, Func<Task<AnnotSpec?>>? ask = null) : base(id, host)
    { this.kind = kind; this.ask = ask; }

    public override InputSystemCursorShape Cursor => InputSystemCursorShape.Cross;
    /// <summary>
    /// Place is started without being awaited, so the press returns at once and no drag begins.
    /// </summary>
    public override bool Pressed(PagePointer p) { if (p.Page >= 0) { Place(p); } return false; }

    private async Task Place(PagePointer p)
    {
        var map = View.Map(p.Page);
        RectD area(double w, double h)
        {
            // The annotation's rect is centered on the drop point.
            return map.ToPage(new RectD(p.View.X - w / 2, p.View.Y - h / 2, w, h));
        }
        switch (kind)
        {
            case "note":
                await CommitAsync(Base(AnnotSubtype.Text, p.Page) with { Rect = area(20, 20), Contents = "", Icon = "Comment", Interior = null, Subject = L.T("cmd.tool.note") });
                break;
            case "caret":
                {
                    string? t = await Host.AskText(L.T("cmd.tool.inserttext"), L.T("caret.prompt"), "");
                    if (t == null) { return; }
                    await CommitAsync(Base(AnnotSubtype.Caret, p.Page) with { Rect = area(10, 10), Contents = t, Subject = L.T("cmd.tool.inserttext") });
                }
                break;
            case "file":
                string? path = await Dialogs.PickFile("*");
                if (path == null) { return; }
                byte[] data = await File.ReadAllBytesAsync(path);
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".webp" or ".tiff")
                {
                    var r = await Dialogs.ShowAsync(Dialogs.Make(L.T("attach.image.title"),
                        Ui.Text(L.F("attach.image.text", Path.GetFileName(path)), textWrapping: TextWrapping.Wrap),
                        L.T("attach.asimage"), L.T("attach.asfile"), L.T("ui.cancel")));
                    // None is the Cancel button or a dismissed dialog; Secondary ("as file") falls
                    // through to the attachment.
                    if (r == Microsoft.UI.Xaml.Controls.ContentDialogResult.None) { return; }
                    if (r == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                    {
                        var (png, pw, ph) = await ImageImport.ToPng(data);
                        if (png != null)
                        {
                            var pg = View.Session.Doc.Geometry[p.Page];
                            // The 45% cap matters only on pages smaller than about 489 units on a
                            // side, where it falls below 220.
                            double maxW = Math.Min(220, pg.Width * 0.45), maxH = Math.Min(220, pg.Height * 0.45);
                            // Image pixels × 0.75 gives points; k scales down only, never up, so
                            // the image fits inside both 220 and 45% of the page side. Example: a
                            // 1000×500 px image on a 612-wide page is 750×375 pt, k = 220/750 ≈
                            // 0.293, giving about 220×110.
                            double k = Math.Min(1, Math.Min(maxW / Math.Max(1, pw * 0.75), maxH / Math.Max(1, ph * 0.75)));
                            // The 8-unit floor keeps an extremely thin image clickable even if it
                            // breaks the aspect ratio.
                            double w = Math.Max(8, pw * 0.75 * k), h = Math.Max(8, ph * 0.75 * k);
                            await CommitAsync(Base(AnnotSubtype.Stamp, p.Page) with { Rect = area(w, h), Image = png, Interior = null, Subject = L.T("ann.image"), Contents = Path.GetFileName(path) });
                            // This break exits the switch; when the conversion returns no PNG, the
                            // code falls through to a plain file attachment.
                            break;
                        }
                    }
                }
                await CommitAsync(Base(AnnotSubtype.FileAttachment, p.Page) with { Rect = area(16, 20), FileData = data, FileName = Path.GetFileName(path), Contents = Path.GetFileName(path), Subject = L.T("cmd.tool.attachfile") });
                break;
            default:
                if (ask is null) { return; }
                var spec = await ask();
                if (spec is null) { return; }
                // spec.Rect = (box width, box height) in this page's mark
                // space; the box is centered on the click position, with
                // width and height swapped on a quarter-turned page.
                var rc = spec.Rect; var r2 = area(rc.W, rc.H);
                // Either the mark's own rotation or the page's quarter turn (odd value) swaps
                // width and height; two odd values still swap only once.
                if ((spec.PageRotation % 2) == 1 || (map.Geometry.Rotation % 2) == 1) { r2 = area(rc.H, rc.W); }
                await CommitAsync(spec with { Page = p.Page, Rect = r2, PageRotation = map.Geometry.Rotation, Author = Host.Author });
                break;
        }
    }
}
public sealed class ReplaceTextTool : AnnotToolBase
{
    private readonly SelectTextTool _sel = new();
    public ReplaceTextTool(IAnnotHost host) : base("tool.replacetext", host) { }

    public override InputSystemCursorShape Cursor => InputSystemCursorShape.IBeam;

    protected override void OnAttach() => _sel.Attach(View);
    public override void Detach() { _sel.Detach(); base.Detach(); }

    public override bool Pressed(PagePointer p) => _sel.Pressed(p);
    public override void Moved(PagePointer p) => _sel.Moved(p);
    public override void Hover(PagePointer p) => _sel.Hover(p);

    /// <summary>
    /// async void: an exception after the await is not returned to the caller.
    /// </summary>
    public override async void Released(PagePointer p)
    {
        _sel.Released(p);
        // Groups with no quads are dropped so q0 always has at least one quad to anchor on.
        var quads = _sel.SelectedQuads().Where(q => q.Quads.Count > 0).ToList();
        // A click without a selection does nothing.
        if (quads.Count == 0) { return; }
        string? repl = await Host.AskText(L.T("cmd.tool.replacetext"), L.T("replace.prompt"), "");
        // The selection is cleared even when the prompt is cancelled.
        _sel.Clear();
        if (repl == null) { return; }
        // Only the first selected group is marked; the text in further groups is left untouched.
        var q0 = quads[0];
        // DIN p.51 model: StrikeOut annotation with intent
        // StrikeOutTextEdit over the character quads + a caret annotation
        // carrying the replacement text at the end of the selection. One undo
        // unit for the pair (both carry the same subject).
        var anchor = q0.Quads[^1];
        var strike = Base(AnnotSubtype.StrikeOut, q0.Page) with
        {
            Quads = q0.Quads, Contents = q0.Text,
            Intent = "StrikeOutTextEdit",
            Interior = null, // a text markup, never a filled shape (10.218/219)
            Subject = L.T("cmd.tool.replacetext")
        };
        var repText = Base(AnnotSubtype.Caret, q0.Page) with
        {
            Rect = new RectD(anchor.Right - 3, anchor.Y - 4, 8, 8),
            Contents = repl, Intent = "Replace",
            Subject = L.T("cmd.tool.replacetext")
        };
        await CommitAsync(strike, repText);
    }
}
