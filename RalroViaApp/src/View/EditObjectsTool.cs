/*
 * Lets the user pick one page object under the pointer, optionally limited to images or paths,
 * then drag it, resize it from its bottom-right handle, nudge it with arrow keys or delete it. A
 * press asks the host for the page's objects, hit-tests them, draws a frame and handle on the view
 * overlay and starts a dashed ghost rectangle. Moved reshapes or shifts the ghost, and Released
 * converts the pointer delta into page units and hands the edit to the host. Press, move and
 * release share _sel, _start, the mode flags and the overlay shapes. After any committed edit the
 * selection is dropped, so the next edit needs a fresh pick.
 */
namespace RalroVia.App.View;

public sealed class EditObjectsTool : ViewTool
{
    IObjectHost _host;
    string _filter;
    (int P, Core.Editing.PageObject O)? _sel;

    /// <summary>
    /// _frame and _handle mark the selection and _ghost previews a drag or resize; each lives in
    /// View.Overlay while it is non-null.
    /// </summary>
    Microsoft.UI.Xaml.Shapes.Rectangle? _frame, _handle, _ghost;
    Windows.Foundation.Point _start;
    /// <summary>
    /// Set by Pressed or SelectAt, then read and reset by Released; one press sets at most one of
    /// them.
    /// </summary>
    bool _resizing, _dragging;
    public EditObjectsTool(IObjectHost host, string filter) => (_host, _filter) = (host, filter);
    public override string Id => "edit-objects";
    public override Microsoft.UI.Input.InputSystemCursorShape Cursor => _cursor;
    /// <summary>
    /// Cached so Hover calls RefreshCursor only when the shape actually changes.
    /// </summary>
    Microsoft.UI.Input.InputSystemCursorShape _cursor = Microsoft.UI.Input.InputSystemCursorShape.Arrow;

    /// <summary>
    /// Removes the overlay shapes but leaves _sel as it is.
    /// </summary>
    public override void Detach() => ClearFrame();
    void ClearFrame()
    {
        foreach (var e in new Microsoft.UI.Xaml.UIElement?[] { _frame, _handle, _ghost })
            if (e is not null)
                View.Overlay.Children.Remove(e);
        _frame = _handle = _ghost = null;
    }

    void ShowFrame()
    {
        ClearFrame();
        if (_sel is not { } s)
            return;
        // The frame uses bounds inflated by 1, and OnHandle uses the same rectangle, so the hit
        // area is centred on the drawn handle.
        var r = View.PdfRectToLayout(s.P, s.O.Bounds.Inflate(1));
        _frame = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = r.Width, Height = r.Height, Stroke = Theme.Brush("Accent"), StrokeThickness = 1.2 / View.Zoom, IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_frame, r.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(_frame, r.Y);
        double h = 8 / View.Zoom;
        _handle = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = h, Height = h, Fill = Theme.Brush("Accent"), IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_handle, r.Right - h / 2);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(_handle, r.Bottom - h / 2);
        View.Overlay.Children.Add(_frame);
        View.Overlay.Children.Add(_handle);
    }

    bool OnHandle(Windows.Foundation.Point p)
    {
        if (_sel is not { } s)
            return false;
        var r = View.PdfRectToLayout(s.P, s.O.Bounds.Inflate(1));
        // A tolerance of 7/Zoom on each side is wider than the drawn half-size of 4/Zoom, so a
        // near miss still grabs the handle.
        double h = 7 / View.Zoom;
        return Math.Abs(p.X - r.Right) <= h && Math.Abs(p.Y - r.Bottom) <= h;
    }

    public override bool Pressed(PagePointer p)
    {
        // A press outside every page drops the selection and leaves the event unhandled.
        if (p.Page < 0)
        { _sel = null; ClearFrame(); return false; }
        if (OnHandle(p.Layout))
        {
            _resizing = true;
            _start = p.Layout;
            StartGhost();
            return true;
        }
        // Not awaited, so the selection and ghost appear only after the host answers; Moved before
        // then finds no ghost and does nothing.
        _ = SelectAt(p);
        return true;
    }

    async System.Threading.Tasks.Task SelectAt(PagePointer p)
    {
        var list = await _host.ObjectsOf(View, p.Page);
        // The object-edit filter (editobj.images, editobj.shapes) leaves only objects of its kind to pick.
        var hit = Core.Editing.PageEditor.HitTest(list!.Where(o => _filter switch { "images" => o.Kind == Core.Editing.PageObjectKind.Image, "shapes" => o.Kind == Core.Editing.PageObjectKind.Path, _ => true }).ToList(), p.Pdf.X, p.Pdf.Y, 1.5);
        // A miss clears the selection, so ShowFrame removes the old frame.
        _sel = hit is null ? null : (p.Page, hit);
        ShowFrame();
        if (hit is not null)
        {
            _dragging = true;
            _start = p.Layout;
            StartGhost();
        }
    }

    void StartGhost()
    {
        if (_sel is not { } s)
            return;
        // The ghost uses the uninflated bounds, so it starts exactly over the object.
        var r = View.PdfRectToLayout(s.P, s.O.Bounds);
        _ghost = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = r.Width, Height = r.Height, Stroke = Theme.Brush("Accent"), StrokeDashArray = [3, 2], StrokeThickness = 1f / View.Zoom, Fill = Theme.Brush("SelectionFill"), IsHitTestVisible = false };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_ghost, r.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(_ghost, r.Y);
        View.Overlay.Children.Add(_ghost);
    }
    public override void Moved(PagePointer p)
    {
        if (_ghost is null || _sel is not { } s)
            return;
        var r = View.PdfRectToLayout(s.P, s.O.Bounds);
        // Deltas are measured from the press point, not from the previous move.
        double dx = p.Layout.X - _start.X, dy = p.Layout.Y - _start.Y;
        if (_resizing)
        {
            _ghost.Width = Math.Max(4, r.Width + dx);
            _ghost.Height = Math.Max(4, r.Height + dy);
        }
        else if (_dragging)
        {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_ghost, r.X + dx);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_ghost, r.Y + dy);
        }
    }
    public override void Released(PagePointer p)
    {
        bool resize = _resizing, drag = _dragging;
        // Flags are reset before any early return, so the next press starts clean.
        _resizing = _dragging = false;
        if (_ghost is not null)
        { View.Overlay.Children.Remove(_ghost); _ghost = null; }
        if (_sel is not { } s)
            return;
        // Example: at zoom 2, a 0.8 layout move gives 0.6, and 0.6 × 2 = 1.2 < 1.5, so it is
        // ignored; that return keeps _sel and the frame, leaving a clicked object selected.
        double dpx = (p.Layout.X - _start.X) / 1.3333333333333333, dpy = (p.Layout.Y - _start.Y) / 1.3333333333333333;
        if (Math.Abs(dpx) * View.Zoom < 1.5 && Math.Abs(dpy) * View.Zoom < 1.5)
            return;   // a plain click must not displace an object a few view px
        var map = View.Map(s.P);
        // Subtracting the mapped origin turns the point mapping into a pure displacement.
        var x0 = map.ToPage(0, 0);
        var d1 = map.ToPage(dpx, dpy);
        double ddx = d1.Item1 - x0.Item1, ddy = d1.Item2 - x0.Item2;
        if (resize)
        {
            // Resizing keeps the top-left corner, grows width and height by the delta (at least
            // 2), then maps the box back to page space.
            var nb = map.ToView(s.O.Bounds);
            var pageRect = map.ToPage(new Core.Pdfium.RectD(nb.X, nb.Y, Math.Max(2, nb.W + dpx), Math.Max(2, nb.H + dpy)));
            _host.ResizeObject(View, s.P, s.O, pageRect);
        }
        else if (drag)
            _host.MoveObject(View, s.P, s.O, ddx, ddy);
        // Each committed edit ends the selection.
        _sel = null;
        ClearFrame();
    }
    public override void Hover(PagePointer p)
    {
        var c = OnHandle(p.Layout) ? Microsoft.UI.Input.InputSystemCursorShape.SizeNorthwestSoutheast : Microsoft.UI.Input.InputSystemCursorShape.SizeAll;
        if (c != _cursor)
        { _cursor = c; View.RefreshCursor(); }
    }
    public override bool Key(Windows.System.VirtualKey key, bool ctrl, bool shift)
    {
        if (_sel is not { } s)
            return false;
        // Shift selects a step of 10 instead of 1, passed unchanged to MoveObject.
        double d = shift ? 10 : 1;
        switch (key)
        {
            case Windows.System.VirtualKey.Escape:
                _sel = null;
                ClearFrame();
                return true;
            // Every handled key ends the selection; other keys return false and keep it.
            case Windows.System.VirtualKey.Left:
                _host.MoveObject(View, s.P, s.O, -d, 0);
                _sel = null;
                ClearFrame();
                return true;
            case Windows.System.VirtualKey.Right:
                _host.MoveObject(View, s.P, s.O, d, 0);
                _sel = null;
                ClearFrame();
                return true;
            case Windows.System.VirtualKey.Up:
                // Up passes a positive vertical offset and Down a negative one.
                _host.MoveObject(View, s.P, s.O, 0, d);
                _sel = null;
                ClearFrame();
                return true;
            case Windows.System.VirtualKey.Down:
                _host.MoveObject(View, s.P, s.O, 0, -d);
                _sel = null;
                ClearFrame();
                return true;
            case Windows.System.VirtualKey.Delete:
                _host.DeleteObject(View, s.P, s.O);
                _sel = null;
                ClearFrame();
                return true;
        }
        return false;
    }
    /// <summary>
    /// Rebuilds only the frame and handle for the new layout; an active ghost is not repositioned.
    /// </summary>
    public override void Relayout() => ShowFrame();
}
