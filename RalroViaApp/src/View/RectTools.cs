/*
 * Implements the drag-shaped tools of a DocumentView. PageDrag keeps a drag inside the page it
 * started on, in layout coordinates, and turns its ends into PDF coordinates through the view's
 * PageMap. BandTool draws a dashed band on the Overlay. RectTool hands the finished rectangle to a
 * callback, and ZoomTool turns a click or a drag into a zoom. BoxTool and LineTool draw preview
 * shapes and commit annotation specs through AnnotToolBase. Each tool expects Pressed, then Moved,
 * then Released, and reads the drag's results before calling Finish.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Annotations;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using Windows.Foundation;

namespace RalroVia.App.View;

/// <summary>A drag on one page: the band drawn while dragging, the result as a PDF rectangle of that page.</summary>
sealed class PageDrag
{
    /// <summary>
    /// −1 means no drag is in progress; Pdf and PdfRect use this page, so they are only valid
    /// before Finish.
    /// </summary>
    public int Page { get; private set; } = -1;
    Point _start, _end;

    public bool Active => Page >= 0;
    public Point Start => _start;
    public Point End => _end;

    public void Begin(PagePointer p) { Page = p.Page; _start = _end = p.Layout; }

    /// <summary>Follows the pointer, kept inside the page the drag began on.</summary>
    public void Move(DocumentView view, PagePointer p)
    {
        var r = view.PageRect(Page);
        _end = new Point(Math.Clamp(p.Layout.X, r.X, r.Right), Math.Clamp(p.Layout.Y, r.Y, r.Bottom));
    }

    public void Finish() => Page = -1;

    /// <summary>
    /// Rect built from two points is the smallest rectangle containing both, so dragging up or left
    /// still gives a positive size.
    /// </summary>
    public Rect LayoutRect => new(_start, _end);

    /// <summary>Too small on screen to be meant as a rectangle.</summary>
    public bool IsClick(DocumentView view) => Math.Abs(_end.X - _start.X) * view.Zoom < 3 && Math.Abs(_end.Y - _start.Y) * view.Zoom < 3;

    /// <summary>
    /// Makes the point page-relative, divides by DipPerPoint for view units, then lets Map undo the
    /// view rotation.
    /// </summary>
    public PointD Pdf(DocumentView view, Point layout)
    {
        var r = view.PageRect(Page);
        return ToPdf(view, Page, new Point(layout.X - r.X, layout.Y - r.Y));
    }

    /// <summary>
    /// Both corners are converted separately, so the rectangle is correct under any view rotation.
    /// </summary>
    public RectD PdfRect(DocumentView view)
    {
        var a = Pdf(view, _start);
        var b = Pdf(view, _end);
        return RectD.FromPoints(a.X, a.Y, b.X, b.Y);
    }

    static PointD ToPdf(DocumentView view, int page, Point inPage)
    {
        var (x, y) = view.Map(page).ToPage(inPage.X / PageLayout.DipPerPoint, inPage.Y / PageLayout.DipPerPoint);
        return new PointD(x, y);
    }

    public static void Place(Shape band, Rect r)
    {
        Canvas.SetLeft(band, r.X);
        Canvas.SetTop(band, r.Y);
        band.Width = r.Width;
        band.Height = r.Height;
    }
}

/// <summary>The dashed band <see cref="RectTool"/> and <see cref="ZoomTool"/> drag out on one page.</summary>
public abstract class BandTool(bool fill) : ViewTool
{
    private protected readonly PageDrag Drag = new();
    Rectangle? _band;

    public override InputSystemCursorShape Cursor => InputSystemCursorShape.Cross;

    public override bool Pressed(PagePointer p)
    {
        // A press off every page is refused, so the view neither captures the pointer nor starts a
        // drag.
        if (p.Page < 0) return false;
        Drag.Begin(p);
        // Dividing by Zoom keeps the band about one screen pixel wide, because the Overlay is
        // scaled with the pages.
        _band = new Rectangle { Stroke = Theme.Brush("Accent"), StrokeThickness = 1 / View.Zoom, StrokeDashArray = [3, 2], IsHitTestVisible = false };
        if (fill) _band.Fill = Theme.Brush("SelectionFill");
        PageDrag.Place(_band, Drag.LayoutRect);
        View.Overlay.Children.Add(_band);
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!Drag.Active || _band == null) return;
        Drag.Move(View, p);
        PageDrag.Place(_band, Drag.LayoutRect);
    }

    /// <summary>
    /// Also called from Released, so the band is removed whether the drag ends or the tool is
    /// switched.
    /// </summary>
    public override void Detach()
    {
        if (_band != null) View.Overlay.Children.Remove(_band);
        _band = null;
    }
}

/// <summary>
/// Drags a rectangle and hands it on (snapshot, link, crop, signature, image, shape, QR code, form
/// field): the view, the page, the rectangle in PDF space and the rectangle in layout coordinates.
/// With <paramref name="through"/> a press on an existing comment still starts the rectangle.
/// </summary>
public sealed class RectTool(string id, Action<DocumentView, int, RectD, object> onRect, bool through = false) : BandTool(true)
{
    public override string Id => id;
    public bool Through => through;

    public override void Released(PagePointer p)
    {
        if (!Drag.Active) return;
        // The final Move clamps the release point to the page. The page and the rectangles are
        // read before Finish resets Page to −1, and the callback runs after the band is gone.
        Drag.Move(View, p);
        int page = Drag.Page;
        var rect = Drag.PdfRect(View);
        var layout = Drag.LayoutRect;
        Drag.Finish();
        Detach();
        onRect(View, page, rect, layout);
    }
}

/// <summary>Click to zoom in (Ctrl or Alt: out) about the point, drag to zoom to a rectangle.</summary>
public sealed class ZoomTool() : BandTool(false)
{
    public override string Id => "tool.zoom";

    public override void Released(PagePointer p)
    {
        if (!Drag.Active) return;
        Drag.Move(View, p);
        int page = Drag.Page;
        bool click = Drag.IsClick(View);
        var rect = Drag.PdfRect(View);
        var at = Drag.Pdf(View, Drag.Start);
        Drag.Finish();
        Detach();
        if (!click) { View.ZoomToPdfRect(page, rect); return; }
        // A click: the next zoom step, centred on the point clicked.
        double next = ZoomLevels.Next(View.Zoom, p.Ctrl || p.Alt ? -1 : 1);
        double w = View.Scroller.ViewportWidth / next / PageLayout.DipPerPoint;
        double h = View.Scroller.ViewportHeight / next / PageLayout.DipPerPoint;
        View.ZoomToPdfRect(page, new RectD(at.X - w / 2, at.Y - h / 2, w, h));
    }
}

/// <summary>Box-shaped comments dragged out on a page: area highlight, rectangle, oval, redaction.</summary>
public sealed class BoxTool(string id, IAnnotHost host, AnnotSubtype type, bool cloudy) : AnnotToolBase(id, host)
{
    /// <summary>
    /// An Ellipse previews Circle comments, and a Rectangle previews the others.
    /// </summary>
    readonly PageDrag _drag = new();
    Shape? _shape;

    public override bool Pressed(PagePointer p)
    {
        if (p.Page < 0) return false;
        _drag.Begin(p);
        var s = Style;
        _shape = type == AnnotSubtype.Circle ? new Ellipse() : new Rectangle();
        // Highlight and redaction previews are filled at 40 % opacity; a redaction without a fill
        // colour uses black.
        if (type is AnnotSubtype.Highlight or AnnotSubtype.Redact)
            _shape.Fill = Brush(type == AnnotSubtype.Redact ? s.Fill ?? "#000000" : s.Color, .4);
        else
        {
            _shape.Stroke = Brush(s.Color, s.Opacity);
            _shape.StrokeThickness = Stroke(s.Width);
            if (s.Fill is not null) _shape.Fill = Brush(s.Fill, s.Opacity * .4);
            if (s.Dashed) _shape.StrokeDashArray = [3, 2];
        }
        PageDrag.Place(_shape, _drag.LayoutRect);
        AddPreview(_shape);
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!_drag.Active || _shape == null) return;
        _drag.Move(View, p);
        PageDrag.Place(_shape, _drag.LayoutRect);
    }

    public override void Released(PagePointer p)
    {
        if (!_drag.Active) return;
        _drag.Move(View, p);
        int page = _drag.Page;
        bool click = _drag.IsClick(View);
        var rect = _drag.PdfRect(View);
        _drag.Finish();
        _shape = null;
        // A click creates no comment; the preview is simply cleared.
        if (click) { ClearPreview(); return; }
        var spec = Base(type, page) with { Rect = rect, Cloudy = cloudy, Subject = L.T("cmd." + ToolId) };
        spec = type switch
        {
            // Markup over an area: the one quad is the rectangle.
            AnnotSubtype.Highlight => spec with { Quads = [rect], Interior = null },
            AnnotSubtype.Redact => spec with { Quads = [rect], Interior = Core.Content.Rgb.FromHex(Style.Fill ?? "#000000") },
            _ => spec,
        };
        _ = CommitAsync(spec);
    }
}

/// <summary>Lines, arrows and distance measurements dragged from start to end.</summary>
public sealed class LineTool(string id, IAnnotHost host, bool arrow, bool measure) : AnnotToolBase(id, host)
{
    readonly PageDrag _drag = new();
    Line? _line;
    TextBlock? _label;

    public override bool Pressed(PagePointer p)
    {
        if (p.Page < 0) return false;
        _drag.Begin(p);
        var s = Style;
        _line = new Line { Stroke = Brush(s.Color, s.Opacity), StrokeThickness = Stroke(s.Width), X1 = p.Layout.X, Y1 = p.Layout.Y, X2 = p.Layout.X, Y2 = p.Layout.Y };
        AddPreview(_line);
        if (measure)
        {
            // The font size is divided by Zoom, like the stroke widths, so the label keeps one
            // screen size.
            _label = new TextBlock { FontSize = 13 / View.Zoom, Foreground = Brush(s.Color) };
            AddPreview(_label);
        }
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!_drag.Active || _line == null) return;
        _drag.Move(View, p);
        _line.X2 = _drag.End.X;
        _line.Y2 = _drag.End.Y;
        if (_label != null)
        {
            _label.Text = Label();
            Canvas.SetLeft(_label, (_drag.Start.X + _drag.End.X) / 2);
            Canvas.SetTop(_label, (_drag.Start.Y + _drag.End.Y) / 2);
        }
    }

    /// <summary>
    /// The distance between the two ends in PDF units; Host.Scale formats it into the label.
    /// </summary>
    double Length()
    {
        var a = _drag.Pdf(View, _drag.Start);
        var b = _drag.Pdf(View, _drag.End);
        return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    string Label() => Host.Scale(View).FormatLength(Length());

    public override void Released(PagePointer p)
    {
        if (!_drag.Active) return;
        _drag.Move(View, p);
        int page = _drag.Page;
        bool click = _drag.IsClick(View);
        var a = _drag.Pdf(View, _drag.Start);
        var b = _drag.Pdf(View, _drag.End);
        // The label is computed before Finish, because Length converts the ends through the drag's
        // page.
        string label = measure ? Label() : "";
        _drag.Finish();
        _line = null;
        _label = null;
        if (click) { ClearPreview(); return; }
        // The bounds are inflated by max(4, 3 × width) so the line and its endings fit, for
        // example 6 for width 2. Arrow takes precedence for the end: a measuring arrow gets an
        // open arrow at the end and a butt at the start.
        var spec = Base(AnnotSubtype.Line, page) with
        {
            Start = a, End = b, Interior = null,
            Rect = RectD.FromPoints(a.X, a.Y, b.X, b.Y).Inflate(Math.Max(4, Style.Width * 3)),
            EndEnding = arrow ? LineEnding.OpenArrow : measure ? LineEnding.Butt : LineEnding.None,
            StartEnding = measure ? LineEnding.Butt : LineEnding.None,
            Subject = L.T("cmd." + ToolId),
        };
        if (measure)
        {
            var scale = Host.Scale(View);
            spec = spec with { Intent = "LineDimension", MeasureLabel = label, Scale = scale, Contents = label };
        }
        _ = CommitAsync(spec);
    }
}
