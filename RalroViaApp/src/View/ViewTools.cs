/*
 * Sets up pointer tools for a document view and a tool that selects, drags and resizes form
 * fields. A PagePointer bundles one pointer event: page index, coordinates in PDF, view and layout
 * space, modifier keys and click count. A ViewTool receives these through Pressed, Moved, Released
 * and Hover. FieldSelectTool picks a field on press and draws a dashed ghost rectangle in the
 * view's overlay. It stretches or shifts that ghost while the pointer moves. On release it
 * converts the ghost's layout rectangle to page space and asks the host to move the field.
 * _target, _resize, _start and _ghost carry the gesture from press to release.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.App.Commands;
using RalroVia.App.Shell;
using RalroVia.Core.Annotations;
using RalroVia.Core.Forms;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using Windows.Foundation;

namespace RalroVia.App.View;

/// <summary>Pointer info normalised into PDF page space.</summary>
public sealed class PagePointer
{
    /// <summary>
    /// A Page of -1 means the pointer is over no page; FieldSelectTool.Pressed clears the selection
    /// in that case.
    /// </summary>
    public int Page { get; init; } = -1;
    public PointD Pdf { get; init; }
    public PointD View { get; init; }
    public Point Layout { get; init; }
    public bool Shift { get; init; }
    public bool Ctrl { get; init; }
    public bool Alt { get; init; }
    public bool Right { get; init; }
    /// <summary>
    /// A value of 2 or more is treated as a double click by FieldSelectTool.Pressed.
    /// </summary>
    public int Clicks { get; init; } = 1;
    public PointerDeviceType Device { get; init; }
    public PointerRoutedEventArgs? Args { get; init; }
}

/// <summary>
/// A pointer tool working on a document view.
/// </summary>
public abstract class ViewTool
{
    public abstract string Id { get; }
    public DocumentView View { get; private set; } = null!;

    /// <summary>
    /// View is assigned before OnAttach runs, so overrides can already use it.
    /// </summary>
    internal void Attach(DocumentView v) { View = v; OnAttach(); }
    protected virtual void OnAttach() { }
    public virtual void Detach() { }
    public virtual InputSystemCursorShape Cursor => InputSystemCursorShape.Arrow;
    public virtual bool WantsTouch => false;

    public virtual bool Pressed(PagePointer p) => false;
    public virtual void Moved(PagePointer p) { }
    public virtual void Released(PagePointer p) { }
    public virtual void Hover(PagePointer p) { }
    public virtual bool Key(Windows.System.VirtualKey key, bool ctrl, bool shift) => false;
    public virtual void CommitPending() { }
    public virtual void Relayout() { }
}

/// <summary>
/// A transient overlay decoration drawn over a page.
/// </summary>
public sealed class Decoration
{
    public required string Group { get; init; }
    public required int Page { get; init; }
    public required IReadOnlyList<RectD> Rects { get; init; }
    public required Brush Fill { get; init; }
    public Brush? Stroke { get; init; }
    public double StrokeWidth { get; init; } = 1;
}

/// <summary>
/// Selects, moves and resizes form fields.
/// </summary>
public sealed class FieldSelectTool : ViewTool
{
    private readonly AppCommands _host;
    /// <summary>
    /// Holds a field and an index into its Widgets. It is set only when a press starts a drag, and
    /// cleared on release.
    /// </summary>
    private (FieldEntry Field, int Widget)? _target;
    private Point _start;
    private Rectangle? _ghost;
    private bool _resize;
    public FieldSelectTool(AppCommands host) => _host = host;
    public override string Id => "select-fields";

    private InputSystemCursorShape _cursor = InputSystemCursorShape.Arrow;
    public override InputSystemCursorShape Cursor => _cursor;

    /// <summary>
    /// Removes any half-finished ghost and clears the selection, so nothing stays selected once the
    /// tool is switched away.
    /// </summary>
    public override void Detach()
    {
        RemoveGhost();
        _host.SelectField(View, null);
    }

    private void RemoveGhost()
    {
        if (_ghost is not null) View.Overlay.Children.Remove(_ghost);
        _ghost = null;
    }

    private bool OnResizeHandle(PagePointer p)
    {
        var f = _host.SelectedField; if (f is null) return false;
        foreach (var w in f.Widgets.Where(w => w.Page == p.Page))
        {
            var r = View.PdfRectToLayout(w.Page, w.Rect);
            // The tolerance is divided by zoom, so it shrinks in layout units as zoom grows: at
            // zoom 2 it is 3.5.
            double handle = 7 / View.Zoom;
            // A hit means the pointer lies within the tolerance of a widget's bottom-right corner
            // on this page.
            if (Math.Abs(p.Layout.X - r.Right) <= handle && Math.Abs(p.Layout.Y - r.Bottom) <= handle)
                return true;
        }
        return false;
    }

    public override bool Pressed(PagePointer p)
    {
        if (p.Page < 0) { _host.SelectField(View, null); return false; }
        bool resize = OnResizeHandle(p);

        // When resizing, the target is the selected field's first widget on this page. Math.Max
        // turns a FindIndex result of -1 into widget 0. Otherwise the host hit-tests for a field
        // under the pointer.
        var t = resize && _host.SelectedField is { } f
            ? (f, Math.Max(0, f.Widgets.ToList().FindIndex(w => w.Page == p.Page)))
            : _host.FieldAt(View, p);
        if (t is null) { _host.SelectField(View, null); return false; }
        _host.SelectField(View, t.Value.Item1);

        // A double click opens the properties of the field in the tab that owns this view and
        // starts no drag.
        if (p.Clicks >= 2 && View.Parent is not null)
        {
            var tab = App.Main?.Docs.FirstOrDefault(t => t.Views.Contains(View));
            if (tab is not null) _host.FieldProperties(tab, t.Value.Item1);
            return false;
        }
        // Remembered for Moved and Released; deltas are always measured from this press point.
        _target = t; _resize = resize; _start = p.Layout;
        var r = View.PdfRectToLayout(p.Page, t.Value.Item1.Widgets[t.Value.Item2].Rect);
        _ghost = new Rectangle
        {
            Width = r.Width, Height = r.Height,
            Stroke = Theme.Brush("Accent"), StrokeThickness = 1f / View.Zoom,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 3, 2 },
            Fill = Theme.Brush("SelectionFill"),
        };
        Canvas.SetLeft(_ghost, r.X); Canvas.SetTop(_ghost, r.Y);
        View.Overlay.Children.Add(_ghost);
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (_ghost is null || _target is null) return;
        var (f, w) = _target.Value;
        var wp = f.Widgets[w];
        var r = View.PdfRectToLayout(wp.Page, wp.Rect);
        // The delta is applied to the widget's unchanged rect, not accumulated, so each move
        // recomputes the ghost from scratch.
        double dx = p.Layout.X - _start.X, dy = p.Layout.Y - _start.Y;
        if (_resize)
        {
            // Width and height never drop below 6 layout units.
            _ghost.Width = Math.Max(6, r.Width + dx);
            _ghost.Height = Math.Max(6, r.Height + dy);
        }
        else
        {
            Canvas.SetLeft(_ghost, r.X + dx);
            Canvas.SetTop(_ghost, r.Y + dy);
        }
    }

    public override void Released(PagePointer p)
    {
        if (_ghost is null || _target is null) { RemoveGhost(); return; }
        var (f, w) = _target.Value;
        var wp = f.Widgets[w];
        double dx = p.Layout.X - _start.X, dy = p.Layout.Y - _start.Y;
        // State is cleared before the early return, so a plain click leaves no drag behind.
        RemoveGhost(); _target = null;
        // Movement under 2 screen units on both axes is ignored. For example, at zoom 1.5 a dx of
        // 1 gives 1.5, so nothing moves.
        if (Math.Abs(dx) * View.Zoom < 2 && Math.Abs(dy) * View.Zoom < 2) return;
        var map = View.Map(wp.Page);
        var a = View.PdfRectToLayout(wp.Page, wp.Rect);
        var nr = _resize
            ? new Rect(a.X, a.Y, Math.Max(6, a.Width + dx), Math.Max(6, a.Height + dy))
            : new Rect(a.X + dx, a.Y + dy, a.Width, a.Height);
        // CSS pixel layout units ⇒ PDF points at zoom 1.
        const double cssPixelsPerPoint = 4.0 / 3;
        var b = View.PageRect(wp.Page);
        // The rect is made relative to the page's layout origin, then scaled to points and mapped
        // to page space. An offset of 96 layout units becomes 72 before ToPage.
        var pr = map.ToPage(new RectD((nr.X - b.X) / cssPixelsPerPoint, (nr.Y - b.Y) / cssPixelsPerPoint,
            nr.Width / cssPixelsPerPoint, nr.Height / cssPixelsPerPoint));
        var tab = App.Main?.Docs.FirstOrDefault(t => t.Views.Contains(View));
        // The move is applied only when this view belongs to an open document tab.
        if (tab is not null) _host.MoveField(tab, f, w, pr);
    }

    public override void Hover(PagePointer p)
    {
        // The resize handle takes priority over the field body when choosing the cursor.
        var c = OnResizeHandle(p) ? InputSystemCursorShape.SizeNorthwestSoutheast
            : _host.FieldAt(View, p) is not null ? InputSystemCursorShape.SizeAll
            : InputSystemCursorShape.Arrow;
        // The view refreshes its cursor only when the shape actually changes.
        if (c != _cursor) { _cursor = c; View.RefreshCursor(); }
    }

    public override bool Key(Windows.System.VirtualKey key, bool ctrl, bool shift)
    {
        // Without a selected field or an owning tab the key is left unhandled.
        var f = _host.SelectedField; if (f is null) return false;
        var tab = App.Main?.Docs.FirstOrDefault(t => t.Views.Contains(View)); if (tab is null) return false;
        // Shift makes arrow steps 10 units instead of 1. Only widget 0 is moved. Up adds to Y and
        // Down subtracts, because the rect is in page coordinates.
        double nudge = shift ? 10 : 1;
        switch (key)
        {
            case Windows.System.VirtualKey.Delete:
                App.Main!.Commands.Execute("form.deletefield"); return true;
            case Windows.System.VirtualKey.Enter:
                _host.FieldProperties(tab, f); return true;
            case Windows.System.VirtualKey.Escape:
                _host.SelectField(View, null); return true;
            case Windows.System.VirtualKey.Left: _host.MoveField(tab, f, 0, new RectD(f.Widgets[0].Rect.X - nudge, f.Widgets[0].Rect.Y, f.Widgets[0].Rect.W, f.Widgets[0].Rect.H)); return true;
            case Windows.System.VirtualKey.Right: _host.MoveField(tab, f, 0, new RectD(f.Widgets[0].Rect.X + nudge, f.Widgets[0].Rect.Y, f.Widgets[0].Rect.W, f.Widgets[0].Rect.H)); return true;
            case Windows.System.VirtualKey.Up: _host.MoveField(tab, f, 0, new RectD(f.Widgets[0].Rect.X, f.Widgets[0].Rect.Y + nudge, f.Widgets[0].Rect.W, f.Widgets[0].Rect.H)); return true;
            case Windows.System.VirtualKey.Down: _host.MoveField(tab, f, 0, new RectD(f.Widgets[0].Rect.X, f.Widgets[0].Rect.Y - nudge, f.Widgets[0].Rect.W, f.Widgets[0].Rect.H)); return true;
        }
        return false;
    }
}
