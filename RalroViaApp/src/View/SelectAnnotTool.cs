/*
 * Drives the selection and hand tool. A press picks a mode: rotate, resize, move, rubber band or
 * pan. Pointer moves then either reshape a dashed ghost rectangle or scroll the view, and release
 * turns the ghost's final geometry into one host call that edits the annotations. Relayout
 * rebuilds the outlines, the eight resize squares and the rotation knob from the host's current
 * selection, and ClearAdorners removes them. Pressed, Moved and Released share _mode, _start,
 * _startPdf, _target and _ghost, so a drag depends on the press having set them first. Arrow keys
 * add up a PDF-unit offset and apply it after a pause through the same move call a drag uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Annotations;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using Windows.Foundation;
using Windows.System;

namespace RalroVia.App.View;

/// <summary>
/// Selection/manipulation tool: rubber-band select, move, eight-handle
/// resize, rotation, arrow-key nudge with coalesced undo, and ctrl/shift
/// multi-select. Doubles as the pan tool when nothing is hit.
/// </summary>
public sealed class SelectAnnotTool : ViewTool
{
    /// <summary>
    /// The host owns the selection and carries out the edits; this tool reads its selection and
    /// asks it to change.
    /// </summary>
    private ISelectionHost _host;
    /// <summary>
    /// When true, a press on empty space follows links or pans the scroller; when false it starts a
    /// rubber band. The flag also picks the resting cursor and the tool Id.
    /// </summary>
    private bool _panWhenEmpty;
    /// <summary>
    /// The knob and stem exist only while one unlocked, transformable annotation is selected, and
    /// OnRotHandle treats a null _rotHandle as "no knob shown".
    /// </summary>
    private Ellipse? _rotHandle;
    private Line? _rotStem;
    /// <summary>
    /// Angle in degrees from the annotation centre to the press point, so rotation is measured
    /// relative to where the knob was grabbed and does not jump on the first move.
    /// </summary>
    private double _rotStartAngle;

    public SelectAnnotTool(ISelectionHost host, bool panWhenEmpty)
    {
        _host = host;
        _panWhenEmpty = panWhenEmpty;
        // -1 means no page and no handle until a press sets them.
        _page = -1;
        _handle = -1;
        _handles = [];
        _cursor = _panWhenEmpty ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow;
    }

    public override string Id => _panWhenEmpty ? "hand" : "select-comments";
    public override InputSystemCursorShape Cursor => _cursor;

    /// <summary>
    /// Shows adorners for an existing selection as soon as the tool is attached.
    /// </summary>
    protected override void OnAttach() => Relayout();

    /// <summary>
    /// Removes handles, knob and outline decorations so they do not stay on the overlay after the
    /// tool is detached.
    /// </summary>
    public override void Detach() => ClearAdorners();

    // ─── Adorners ─────────────────────────────────────────────────────────

    private void ClearAdorners()
    {
        // Each overlay element is removed before the list is reset; otherwise Relayout would stack
        // new handles on top of old ones.
        foreach (var h in _handles) View.Overlay.Children.Remove(h);
        _handles.Clear();

        if (_rotHandle != null) View.Overlay.Children.Remove(_rotHandle);
        if (_rotStem != null) View.Overlay.Children.Remove(_rotStem);
        _rotHandle = null;
        _rotStem = null;

        // The "annotsel" group holds both the selection outlines and the nudge preview outlines.
        View.ClearDecorations("annotsel");
    }

    public override void Relayout()
    {
        // Starting from a clean overlay lets Relayout be called after any selection or zoom
        // change.
        ClearAdorners();
        var sel = _host.Selected;
        if (sel.Count == 0) return;

        // Outline every selected annotation.
        var brush = Theme.Brush("Accent");
        // Outlines are PDF-space decorations inflated by 1.5 units, so the stroke sits just
        // outside each annotation's rect.
        View.SetDecorations("annotsel", sel.Select(a => new Decoration
        {
            Group = "annotsel",
            Page = a.Page,
            Rects = [a.Rect.Inflate(1.5)],
            Fill = new SolidColorBrush(Colors.Transparent),
            Stroke = brush,
            StrokeWidth = 1.2,
        }));

        // Resize handles only for a single, unlocked selection.
        if (sel.Count != 1 || _host.IsLocked(sel[0]))
        {
            return;
        }

        // Handles are placed on the same 1.5-inflated layout rect that HandleAt and OnRotHandle
        // test, so what is drawn and what is hit agree.
        var r = View.PdfRectToLayout(sel[0].Page, sel[0].Rect.Inflate(1.5));
        // Sizes are divided by zoom so handles stay the same on-screen size; at zoom 2, hs is 3.5
        // layout units.
        double hs = 7.0 / View.Zoom;

        // Rotation handle, for subtypes whose geometry has angle semantics.
        if (AnnotTransform.CanTransform(sel[0].Subtype))
        {
            // The knob sits 22/zoom above the top edge at the horizontal centre, and the stem
            // joins that edge to the knob.
            var (hx, hy) = RotPoint(r);
            _rotStem = new Line { X1 = hx, Y1 = r.Y, X2 = hx, Y2 = hy };
            _rotStem.Stroke = brush;
            _rotStem.StrokeThickness = 1.0 / View.Zoom;
            _rotHandle = new Ellipse { Width = hs * 1.3, Height = hs * 1.3 };
            _rotHandle.Fill = Theme.Brush("Accent");
            _rotHandle.Stroke = new SolidColorBrush(Colors.White);
            _rotHandle.StrokeThickness = 1.0 / View.Zoom;
            // Offsetting by 0.65·hs, half the 1.3·hs diameter, centres the ellipse on the knob
            // point.
            Canvas.SetLeft(_rotHandle, hx - hs * 0.65);
            Canvas.SetTop(_rotHandle, hy - hs * 0.65);
            View.Overlay.Children.Add(_rotStem);
            View.Overlay.Children.Add(_rotHandle);
        }

        // Handles are added in HandlePoints order, and Moved's resize switch and Hover's cursor
        // choice depend on those indexes.
        foreach (var (hx, hy) in HandlePoints(r))
        {
            var h = new Rectangle { Width = hs, Height = hs };
            h.Fill = new SolidColorBrush(Colors.White);
            h.Stroke = brush;
            h.StrokeThickness = 1.0 / View.Zoom;
            Canvas.SetLeft(h, hx - hs / 2);
            Canvas.SetTop(h, hy - hs / 2);
            _handles.Add(h);
            View.Overlay.Children.Add(h);
        }
    }

    /// <summary>
    /// Yields eight points clockwise from the top-left corner; each point's position in the
    /// sequence is its handle number.
    /// </summary>
    private static IEnumerable<(double X, double Y)> HandlePoints(Rect r)
    {
        double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        yield return (r.X, r.Y);   // 0 TL
        yield return (cx, r.Y);    // 1 T
        yield return (r.Right, r.Y);  // 2 TR
        yield return (r.Right, cy);   // 3 R
        yield return (r.Right, r.Bottom); // 4 BR
        yield return (cx, r.Bottom);  // 5 B
        yield return (r.X, r.Bottom); // 6 BL
        yield return (r.X, cy);    // 7 L
    }

    /// <summary>
    /// Uses the same formula in Relayout and OnRotHandle, so the knob is tested where it was drawn.
    /// </summary>
    private (double X, double Y) RotPoint(Rect r) => (r.X + r.Width / 2, r.Y - 22 / View.Zoom);

    private bool OnRotHandle(Point p)
    {
        var sel = _host.Selected;
        // A missing knob means locked or untransformable, so such selections can never enter
        // rotate mode.
        if (sel.Count != 1 || _rotHandle == null) return false;
        var r = View.PdfRectToLayout(sel[0].Page, sel[0].Rect.Inflate(1.5));
        var (hx, hy) = RotPoint(r);
        double hs = 7.0 / View.Zoom;
        // The hit area is a square extending hs = 7/zoom each side of the knob centre, larger than
        // the drawn radius of 0.65·hs.
        return Math.Abs(p.X - hx) <= hs && Math.Abs(p.Y - hy) <= hs;
    }

    private Point Centre()
    {
        // Uses the unpadded rect of the first selected annotation; rotation only starts when
        // exactly one is selected.
        var a = _host.Selected[0];
        var r = View.PdfRectToLayout(a.Page, a.Rect);
        return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
    }

    /// <summary>
    /// Y is negated because layout Y grows downward, so angles are counter-clockwise in degrees; a
    /// point straight above the centre gives 90.
    /// </summary>
    private static double AngleOf(Point c, Point p) =>
        Math.Atan2(-(p.Y - c.Y), p.X - c.X) * 180.0 / Math.PI;

    /// <summary>True when the point is over a resize or rotation handle.</summary>
    public bool IsOnHandle(Point p) => HandleAt(p) >= 0 || OnRotHandle(p);

    private int HandleAt(Point p)
    {
        var sel = _host.Selected;
        if (sel.Count != 1 || _host.IsLocked(sel[0])) return -1;
        var r = View.PdfRectToLayout(sel[0].Page, sel[0].Rect.Inflate(1.5));
        // The tolerance of 6/zoom each side is wider than the 3.5/zoom half-width of a drawn
        // handle. On a tiny rect where handles overlap, the lower index wins.
        double hs = 6.0 / View.Zoom;
        int i = 0;
        foreach (var (hx, hy) in HandlePoints(r))
        {
            if (Math.Abs(p.X - hx) <= hs && Math.Abs(p.Y - hy) <= hs) return i;
            i++;
        }
        return -1;
    }

    // ─── Pointer handling ────────────────────────────────────────────────

    private enum Mode { None, Move, Resize, Band, Pan, Rotate }
    /// <summary>
    /// Set by Pressed, read by Moved and Released, and reset to None at the start of Released.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// _start is the press point in layout space. _panStart is in scroller coordinates, because
    /// panning shifts the layout under the pointer.
    /// </summary>
    private Point _start, _panStart;
    /// <summary>
    /// The press point in PDF units; a finished move is the difference between it and the release
    /// point.
    /// </summary>
    private PointD _startPdf;
    private int _page;
    private int _handle;
    /// <summary>
    /// The single annotation that a resize or rotate applies to.
    /// </summary>
    private AnnotInfo? _target;
    /// <summary>
    /// The dashed feedback rectangle. Its Tag keeps the layout rect it started from, so each move
    /// is computed from that origin instead of adding up steps.
    /// </summary>
    private Rectangle? _ghost;
    private readonly List<Rectangle> _handles;
    /// <summary>
    /// Scroller offsets at the start of a pan.
    /// </summary>
    private double _sx, _sy;

    // ── Arrow-key nudge ──
    //
    // Finished annotations move like every other object: the selection box
    // jumps one PDF unit of perception at a time and, after a short pause,
    // every nudge so far flushes into a single undo step. Holding the key
    // does not hold the history hostage.
    private double _nudgeX, _nudgeY;
    /// <summary>
    /// Cancelling this token drops the pending flush when another arrow press arrives.
    /// </summary>
    private System.Threading.CancellationTokenSource? _nudgeCts;
    private InputSystemCursorShape _cursor;

    /// <summary>
    /// Checks in a fixed order: rotation knob, resize handle, annotation under the pointer, then
    /// empty space. The first match decides the mode.
    /// </summary>
    public override bool Pressed(PagePointer p)
    {
        _start = p.Layout;
        _startPdf = p.Pdf;
        _page = p.Page;

        // The knob is tested first because it lies above the annotation rect, outside the area any
        // other check covers.
        if (OnRotHandle(p.Layout))
        {
            _mode = Mode.Rotate;
            _target = _host.Selected[0];
            _rotStartAngle = AngleOf(Centre(), p.Layout);
            StartGhost(_target);
            return true;
        }

        // Resize handles take precedence over annotation hits.
        _handle = HandleAt(p.Layout);
        if (_handle >= 0)
        {
            _mode = Mode.Resize;
            _target = _host.Selected[0];
            StartGhost(_target);
            return true;
        }

        // Hit-testing needs a page; off-page presses go straight to the empty-space branches.
        var hit = p.Page >= 0 ? View.AnnotAt(p, 3.0) : null;
        if (hit != null)
        {
            // A double click narrows the selection to the hit and opens its editor, leaving mode
            // None so the release does nothing.
            if (p.Clicks >= 2)
            {
                _host.SetSelection(View, new AnnotInfo[] { hit }, false);
                _host.EditAnnot(View, hit);
                _mode = Mode.None;
                return false;
            }

            // Annotations are matched by page and index, not by reference.
            bool already = _host.Selected.Any(s => s.Page == hit.Page && s.Index == hit.Index);
            // A plain click on an already selected annotation keeps the multi-selection, so the
            // whole group can be dragged together.
            if (p.Ctrl || p.Shift)
            {
                _host.SetSelection(View, new AnnotInfo[] { hit }, extend: true);
            }
            else if (!already)
            {
                _host.SetSelection(View, new AnnotInfo[] { hit }, extend: false);
            }

            _target = hit;
            // One locked annotation in the selection blocks dragging for all of them.
            if (_host.Selected.Any(_host.IsLocked))
            {
                _mode = Mode.None;
                return true;   // locked: swallow, no drag, no ghost
            }
            _mode = Mode.Move;
            // Passing null makes the ghost span the whole selection.
            StartGhost(null);
            return true;
        }

        if (_panWhenEmpty)
        {
            // Fields take the click, unless the annotation underneath is the
            // thing being asked for.
            if (p.Page >= 0 && !p.Right && _host.FieldClicked(View, p))
            {
                _mode = Mode.None;
                return false;
            }
            if (p.Page >= 0)
            {
                // Links are followed here only in the hand tool; the select tool falls through to
                // the rubber band.
                var link = View.LinkAt(p);
                if (link != null) { View.FollowLink(link); return false; }   // stay in the hand tool
            }
            if (_host.Selected.Count > 0)
            {
                _host.SetSelection(View, Array.Empty<AnnotInfo>(), extend: false);
            }
            _mode = Mode.Pan;
            // Reading the position relative to the scroller keeps the pan origin fixed while the
            // content scrolls beneath it.
            _panStart = p.Args.GetCurrentPoint(View.Scroller).Position;
            _sx = View.Scroller.HorizontalOffset;
            _sy = View.Scroller.VerticalOffset;
            // The grab cursor lasts for the pan only; Released restores the resting cursor.
            _cursor = InputSystemCursorShape.SizeAll;
            View.RefreshCursor();
            return true;
        }

        // Without modifiers the band replaces the selection. Released always extends it, so with
        // Ctrl or Shift the band adds to it.
        if (!p.Ctrl && !p.Shift)
        {
            _host.SetSelection(View, Array.Empty<AnnotInfo>(), extend: false);
        }
        _mode = Mode.Band;
        // The band ghost starts with zero size at the press point and is sized in Moved.
        _ghost = new Rectangle
        {
            Stroke = Theme.Brush("Accent"),
            StrokeThickness = 1.0 / View.Zoom,
            Fill = Theme.Brush("SelectionFill"),
            StrokeDashArray = [3, 2],
        };
        Canvas.SetLeft(_ghost, p.Layout.X);
        Canvas.SetTop(_ghost, p.Layout.Y);
        View.Overlay.Children.Add(_ghost);
        return true;
    }

    private void StartGhost(AnnotInfo? single)
    {
        var sel = single != null ? (IReadOnlyList<AnnotInfo>)new[] { single } : _host.Selected;
        // With nothing to show, _ghost stays unset and the ghost-based cases in Moved and Released
        // skip their work.
        if (sel.Count == 0) return;

        // The ghost is the union rectangle, moved/resized as one. The
        // individual annotations are not repositioned live; the ghost is the
        // feedback, and the real change happens once, on release.
        var r = sel.Select(a => View.PdfRectToLayout(a.Page, _mode == Mode.Resize ? a.Rect.Inflate(1.5) : a.Rect)).Aggregate((x, y) =>
        {
            // Rect is a struct, so u is a copy and Union grows only the copy. Folding (0,0,10,10)
            // with (20,5,10,10) gives (0,0,30,15).
            var u = x;
            u.Union(y);
            return u;
        });

        // Resize ghosts start from the 1.5-inflated rect so they line up with the handles;
        // Released deflates by the same 1.5.
        _ghost = new Rectangle
        {
            Stroke = Theme.Brush("Accent"),
            StrokeThickness = 1.2 / View.Zoom,
            StrokeDashArray = [4, 2],
            Width = r.Width,
            Height = r.Height,
        };
        Canvas.SetLeft(_ghost, r.X);
        Canvas.SetTop(_ghost, r.Y);
        _ghost.Tag = r;
        View.Overlay.Children.Add(_ghost);
    }

    public override void Moved(PagePointer p)
    {
        switch (_mode)
        {
            case Mode.Pan:
                {
                    var c = p.Args.GetCurrentPoint(View.Scroller).Position;
                    // Moving the pointer 50 units right lowers the horizontal offset by 50, so the
                    // content follows the pointer.
                    View.Scroller.ChangeView(
                        _sx - (c.X - _panStart.X),
                        _sy - (c.Y - _panStart.Y),
                        null, disableAnimation: true);
                    break;
                }
            case Mode.Move:
                if (_ghost != null && _ghost.Tag is Rect r)
                {
                    Canvas.SetLeft(_ghost, r.X + p.Layout.X - _start.X);
                    Canvas.SetTop(_ghost, r.Y + p.Layout.Y - _start.Y);
                }
                break;
            case Mode.Resize:
                if (_ghost != null && _ghost.Tag is Rect base_)
                {
                    // The handle index decides which edges follow the pointer; dragging handle 4
                    // (bottom-right) by (+10,+5) moves the right edge 10 and the bottom edge 5.
                    double x = base_.X, y = base_.Y, rr = base_.Right, b = base_.Bottom;
                    double dx = p.Layout.X - _start.X, dy = p.Layout.Y - _start.Y;
                    switch (_handle)
                    {
                        case 0: x += dx; y += dy; break;
                        case 1: y += dy; break;
                        case 2: rr += dx; y += dy; break;
                        case 3: rr += dx; break;
                        case 4: rr += dx; b += dy; break;
                        case 5: b += dy; break;
                        case 6: x += dx; b += dy; break;
                        case 7: x += dx; break;
                    }
                    // Min/max normalise the rect when an edge is dragged past the opposite one, so
                    // width and height stay positive.
                    var n = new Rect(
                        new Point(Math.Min(x, rr), Math.Min(y, b)),
                        new Point(Math.Max(x, rr), Math.Max(y, b)));
                    Canvas.SetLeft(_ghost, n.X);
                    Canvas.SetTop(_ghost, n.Y);
                    // A floor of 2 keeps a fully collapsed ghost visible.
                    _ghost.Width = Math.Max(2, n.Width);
                    _ghost.Height = Math.Max(2, n.Height);
                }
                break;
            case Mode.Rotate:
                if (_ghost != null && _ghost.Tag is Rect rb)
                {
                    double deg = Snap(AngleOf(Centre(), p.Layout) - _rotStartAngle, p.Shift);
                    // AngleOf is counter-clockwise, while a positive screen rotation turns
                    // clockwise because Y points down, hence the minus sign. The pivot is the
                    // ghost's own centre.
                    _ghost.RenderTransform = new RotateTransform
                    {
                        Angle = -deg,
                        CenterX = rb.Width / 2,
                        CenterY = rb.Height / 2,
                    };
                }
                break;
            case Mode.Band:
                if (_ghost != null)
                {
                    // Building the Rect from two points normalises it, so dragging up or left also
                    // works.
                    var r2 = new Rect(_start, p.Layout);
                    Canvas.SetLeft(_ghost, r2.X);
                    Canvas.SetTop(_ghost, r2.Y);
                    _ghost.Width = r2.Width;
                    _ghost.Height = r2.Height;
                }
                break;
        }
    }

    public override void Released(PagePointer p)
    {
        // Copies are taken and the fields reset first, so the switch uses the press's state while
        // the tool is already back to idle.
        var ghost = _ghost;
        _ghost = null;
        var mode = _mode;
        _mode = Mode.None;
        _cursor = _panWhenEmpty ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow;
        View.RefreshCursor();
        if (ghost != null) View.Overlay.Children.Remove(ghost);

        switch (mode)
        {
            case Mode.Move:
                // Under 3 screen pixels on both axes counts as a click, and the selection made on
                // press is kept.
                if (Math.Abs(p.Layout.X - _start.X) * View.Zoom < 3 &&
                    Math.Abs(p.Layout.Y - _start.Y) * View.Zoom < 3)
                {
                    break;   // a click, not a drag
                }
                // The delta is taken between two PDF points, so both must lie on the press page.
                if (p.Page >= 0 && p.Page == _page)
                {
                    double dx = p.Pdf.X - _startPdf.X, dy = p.Pdf.Y - _startPdf.Y;
                    _host.MoveSelected(View, dx, dy);
                }
                break;
            case Mode.Resize:
                if (ghost != null && _target != null)
                {
                    // Reads the ghost's final canvas position and size, converts both corners to
                    // PDF, then deflates by 1.5 to undo the padding StartGhost added.
                    var r = new Rect(
                        Microsoft.UI.Xaml.Controls.Canvas.GetLeft(ghost),
                        Microsoft.UI.Xaml.Controls.Canvas.GetTop(ghost),
                        ghost.Width, ghost.Height);
                    var a = View.FromLayout(new Point(r.X, r.Y), true);
                    var b = View.FromLayout(new Point(r.Right, r.Bottom), true);
                    _host.ResizeSelected(View, _target,
                        RectD.FromPoints(a.Pdf.X, a.Pdf.Y, b.Pdf.X, b.Pdf.Y).Inflate(-1.5));
                }
                break;
            case Mode.Rotate:
                if (_target != null)
                {
                    // The angle is recomputed from the release point with the same Snap as the
                    // preview, so the applied rotation matches what was shown.
                    double d = Snap(AngleOf(Centre(), p.Layout) - _rotStartAngle, p.Shift);
                    _host.RotateSelected(View, _target, d);
                }
                break;
            case Mode.Band:
                // Rubber band done on *layout* coordinates: annotations are
                // selected if their *on-screen* rect is fully inside it. What
                // the reader can see decides what they can grab, regardless of
                // page geometry.
                if (ghost != null)
                {
                    var band = new Rect(
                        Canvas.GetLeft(ghost), Canvas.GetTop(ghost),
                        ghost.Width, ghost.Height);
                    var hits = new List<AnnotInfo>();
                    // Only pages overlapping the band are scanned.
                    foreach (int pg in View.PageLayoutInfo.Visible(
                        band.X, band.Y, band.Width, band.Height))
                    {
                        var list = View.AnnotsOf(pg);
                        if (list == null) continue;
                        foreach (var a in list.Where(a =>
                            a.IsMarkup && !a.Hidden && a.Subtype != AnnotSubtype.Link))
                        {
                            var r = View.PdfRectToLayout(pg, a.Rect);
                            if (r.X >= band.X && r.Y >= band.Y &&
                                r.Right <= band.Right && r.Bottom <= band.Bottom)
                            {
                                hits.Add(a);
                            }
                        }
                    }
                    // Hits are added to the selection; a plain band already cleared it on press.
                    _host.SetSelection(View, hits, extend: true);
                }
                break;
            case Mode.Pan:
                break;
        }
    }

    private static double Snap(double deg, bool free)
    {
        // Normalises to [-180, 180) and then rounds; Shift gives whole degrees, otherwise 15°
        // steps. For example, 200 becomes (740 % 360) − 180 = −160, and −160/15 ≈ −10.67 rounds to
        // −11, giving −165.
        deg = (deg + 540) % 360 - 180;
        return free ? Math.Round(deg) : Math.Round(deg / 15) * 15;
    }

    // ─── Keyboard: Delete / arrows / Escape ──────────────────────────────

    public override void Hover(PagePointer p)
    {
        var shape = InputSystemCursorShape.Arrow;
        int h = HandleAt(p.Layout);
        // The rotation knob takes precedence over the resize handles, and diagonal cursors mark
        // the corner handles.
        if (OnRotHandle(p.Layout)) shape = InputSystemCursorShape.Cross;
        else if (h >= 0) shape = h == 0 || h == 4
            ? InputSystemCursorShape.SizeNorthwestSoutheast
            : h == 2 || h == 6
                ? InputSystemCursorShape.SizeNortheastSouthwest
                : h == 1 || h == 5
                    ? InputSystemCursorShape.SizeNorthSouth
                    : InputSystemCursorShape.SizeWestEast;
        else if (View.AnnotAt(p, 3.0) != null) shape = InputSystemCursorShape.SizeAll;
        else if (_panWhenEmpty && _host.IsFieldAt(View, p)) shape = InputSystemCursorShape.IBeam;
        else if (_panWhenEmpty && View.LinkAt(p) != null) shape = InputSystemCursorShape.Hand;
        else if (_panWhenEmpty) shape = InputSystemCursorShape.Hand;

        // The cursor is refreshed only when the shape actually changes.
        if (shape != _cursor) { _cursor = shape; View.RefreshCursor(); }
    }

    public override bool Key(VirtualKey key, bool ctrl, bool shift)
    {
        // With nothing selected the key is reported unhandled.
        if (_host.Selected.Count == 0) return false;
        double s = shift ? 10 : 1;

        switch (key)
        {
            case VirtualKey.Escape:
                _host.SetSelection(View, Array.Empty<AnnotInfo>(), false);
                return true;
            case VirtualKey.Left: Nudge(-s, 0); return true;
            case VirtualKey.Right: Nudge(s, 0); return true;
            // Here vy is positive upward, and Nudge flips it to layout's downward Y.
            case VirtualKey.Up: Nudge(0, s); return true;
            case VirtualKey.Down: Nudge(0, -s); return true;
            case VirtualKey.Delete:
                _host.DeleteSelected();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Arrow-key nudge. One keypress is one perception-sized jump (1 unit, or
    /// 10 with Shift); holding it jumps again and again. After a short pause
    /// the burst is flushed into a single undo step, so a finished move is
    /// "8 down one undo", not "every one of those 8 downs". Visually the
    /// selection box moves immediately — the annotation itself follows once
    /// the burst is flushed.
    /// </summary>
    private const int NudgeFlushMs = 450;

    private async void Nudge(double vx, double vy)
    {
        // The first selected annotation's page map converts the step for the whole selection.
        var page = _host.Selected[0].Page;
        var map = View.Map(page);
        // The nudge direction in PDF units, measured the same way Move measures
        // a finished drag — the delta between two ToPage readings.
        var (ox, oy) = map.ToPage(0, 0);
        // The difference between two ToPage readings turns a layout step into PDF units, including
        // any scale or rotation in the map; a Down press with step 1 reads ToPage(0, 1).
        var (nx, ny) = map.ToPage(vx, -vy);   // layout Y is down; PDF Y is up
        _nudgeX += nx - ox;
        _nudgeY += ny - oy;

        // The preview outline is shifted by the total offset so far, while the annotations stay
        // put until the flush.
        View.SetDecorations("annotsel", _host.Selected.Select(s => new Decoration
        {
            Group = "annotsel",
            Page = s.Page,
            Rects = [new RectD(s.Rect.X + _nudgeX, s.Rect.Y + _nudgeY, s.Rect.W, s.Rect.H).Inflate(1.5)],
            Fill = new SolidColorBrush(Colors.Transparent),
            Stroke = Theme.Brush("Accent"),
            StrokeWidth = 1.2,
        }));

        // The resize handles belong to the old position until the nudge is
        // applied; clearing them keeps the stale ones from lingering.
        foreach (var h in _handles) View.Overlay.Children.Remove(h);
        _handles.Clear();

        // Restart the flush timer; only the last nudge in a burst applies the
        // accumulated offset.
        _nudgeCts?.Cancel();
        // Each call cancels the previous wait, and a cancelled call returns without moving
        // anything. With three presses 200 ms apart, only the third waits out the 450 ms and
        // applies the summed offset.
        var cts = _nudgeCts = new System.Threading.CancellationTokenSource();
        try { await Task.Delay(NudgeFlushMs, cts.Token); } catch (TaskCanceledException) { return; }

        // The total is read and zeroed before awaiting, so presses made during the move start a
        // fresh burst.
        double dx = _nudgeX, dy = _nudgeY;
        _nudgeX = _nudgeY = 0;
        await _host.MoveSelected(View, dx, dy);
    }
}
