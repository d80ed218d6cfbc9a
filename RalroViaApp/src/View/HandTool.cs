/*
 * Pans the scroller by dragging. Pressed either follows a link under the pointer or records the
 * press position and the current scroll offsets. Moved scrolls by the distance from that start,
 * and Released ends the drag. _down also chooses the cursor shape.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>抓手：拖动屏幕平移。</summary>
public sealed class HandTool : ViewTool
{
    public override string Id => "hand";
    public override InputSystemCursorShape Cursor => _down ? InputSystemCursorShape.SizeAll : InputSystemCursorShape.Hand;
    private Point _start;
    private double _sx, _sy;
    private bool _down;

    public override bool Pressed(PagePointer p)
    {
        // Returning false on a link means no drag starts.
        if (p.Page >= 0 && View.LinkAt(p) is { } link) { View.FollowLink(link); return false; }
        // Measured relative to the scroller, so the point stays fixed while content scrolls
        // beneath it.
        _start = p.Args!.GetCurrentPoint(View.Scroller).Position;
        _sx = View.Scroller.HorizontalOffset;
        _sy = View.Scroller.VerticalOffset;
        _down = true;
        // Makes the SizeAll cursor show now that _down is true.
        View.RefreshCursor();
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!_down || p.Args is null) return;
        var cur = p.Args.GetCurrentPoint(View.Scroller).Position;
        // Offsets move opposite to the pointer: a drag 30 to the right from offset 100 gives 70,
        // so the content follows the pointer. The final true turns off animation.
        View.Scroller.ChangeView(_sx - (cur.X - _start.X), _sy - (cur.Y - _start.Y), null, true);
    }

    public override void Released(PagePointer p) { _down = false; View.RefreshCursor(); }
    public override void Hover(PagePointer p) { _ = View.LinkAt(p) is not null; }
}
