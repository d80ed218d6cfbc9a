/*
 * Builds a polyline or polygon one vertex per press. Vertices are kept in PDF space, with a live
 * preview in layout space: a polyline, a dashed rubber-band segment to the pointer and an optional
 * measurement label. The first press fixes the page until the shape ends. A double click or Enter
 * finishes the shape, Backspace drops the last vertex, and Escape or Detach discards it. InkTool
 * records one freehand stroke per drag, simplifies it with Ramer–Douglas–Peucker and commits it as
 * an ink annotation.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Annotations;
using RalroVia.Core.Pdfium;
using Windows.Foundation;
using Windows.System;

namespace RalroVia.App.View;

/// <summary>Click-by-click polyline or polygon, optionally cloudy or measuring perimeter or area (REQ-011).</summary>
public sealed class PolyTool(string id, IAnnotHost host, bool closed, bool cloudy, string measure) : AnnotToolBase(id, host)
{
    private readonly bool _closed = closed;
    private readonly bool _cloudy = cloudy;
    private readonly string _measure = measure;
    private int _page = -1;
    private readonly List<PointD> _pts = [];
    private Polyline? _poly;
    private Line? _rubber;
    private TextBlock? _label;

    public override bool Pressed(PagePointer p)
    {
        // Rejects presses outside any page and, once a shape is under way, presses on another
        // page.
        if (p.Page < 0 || _page >= 0 && p.Page != _page)
            return false;
        if (_page < 0)
        {
            _page = p.Page;
            var s = Style;
            _poly = new Polyline { Stroke = Brush(s.Color, s.Opacity), StrokeThickness = Stroke(s.Width), StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round };
            if (_closed && s.Fill is not null)
                _poly.Fill = Brush(s.Fill, .4);
            _rubber = new Line { Stroke = Brush(s.Color, .6), StrokeThickness = Stroke(s.Width), StrokeDashArray = [3, 2] };
            AddPreview(_poly); AddPreview(_rubber);
            if (_measure.Length > 0)
            {
                // Font size is divided by zoom, so at zoom 2 the label gets 6.5.
                _label = new TextBlock { FontSize = 13 / View.Zoom, Foreground = Brush(s.Color, 1) };
                AddPreview(_label);
            }
        }
        // The press completing a double click ends the shape instead of adding a vertex; with
        // fewer than two vertices it is added as a normal vertex.
        if (p.Clicks >= 2 && _pts.Count >= 2) // double click finishes
        {
            Finish();
            return false;
        }
        _pts.Add(p.Pdf);
        var at = Layout(_page, p.Pdf.X, p.Pdf.Y);
        _poly!.Points.Add(at);
        UpdateLabel();
        return false;
    }

    public override void Hover(PagePointer p)
    {
        if (_rubber is null || _pts.Count == 0 || p.Page != _page)
            return;
        var last = Layout(_page, _pts[^1].X, _pts[^1].Y);
        _rubber.X1 = last.X; _rubber.Y1 = last.Y; _rubber.X2 = p.Layout.X; _rubber.Y2 = p.Layout.Y;
    }

    private double Perimeter()
    {
        // Sums consecutive segment lengths and adds the closing edge only for a closed shape with
        // three or more vertices: (0,0),(3,0),(3,4) gives 3+4=7 open and 7+5=12 closed.
        var sum = _pts.Zip(_pts.Skip(1)).Sum(z => Math.Sqrt(Math.Pow(z.First.X - z.Second.X, 2) + Math.Pow(z.First.Y - z.Second.Y, 2)));
        return sum + (_closed && _pts.Count > 2 ? Math.Sqrt(Math.Pow(_pts[0].X - _pts[^1].X, 2) + Math.Pow(_pts[0].Y - _pts[^1].Y, 2)) : 0);
    }

    private double Area()
    {
        // Shoelace formula, always wrapping from the last vertex back to the first: for
        // (0,0),(3,0),(3,4) the terms are 0, 12 and 0, so the area is 12/2 = 6.
        double a = 0;
        for (var j = 0; j < _pts.Count; j++)
        {
            var p = _pts[j];
            var q = _pts[(j + 1) % _pts.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(a) / 2;
    }

    private string Label()
    {
        var scale = Host.Scale(View);
        return _measure switch { "area" => scale.FormatArea(Area()), "perimeter" => scale.FormatLength(Perimeter()), _ => "" };
    }

    private void UpdateLabel()
    {
        if (_label is null || _pts.Count == 0)
            return;
        _label.Text = Label();
        // The label sits at the plain average of the vertices, not the true centroid of the shape.
        var c = Layout(_page, _pts.Average(p => p.X), _pts.Average(p => p.Y));
        Canvas.SetLeft(_label, c.X); Canvas.SetTop(_label, c.Y);
    }

    public override bool Key(VirtualKey key, bool ctrl, bool shift)
    {
        switch (key)
        {
            // Enter needs two vertices, Backspace removes the last vertex from both list and
            // preview, Escape cancels a started shape; otherwise the base handler decides.
            case VirtualKey.Enter when _pts.Count >= 2: Finish(); return true;
            case VirtualKey.Back when _pts.Count > 0: _pts.RemoveAt(_pts.Count - 1); _poly?.Points.RemoveAt(_poly.Points.Count - 1); UpdateLabel(); return true;
            case VirtualKey.Escape when _page >= 0: Reset(); return true;
        }
        return base.Key(key, ctrl, shift);
    }

    private void Reset()
    {
        ClearPreview();
        _pts.Clear();
        _page = -1;
        _poly = null;
        _rubber = null;
        _label = null;
    }

    private void Finish()
    {
        // A closed shape needs three vertices and an open one two; fewer discards preview and
        // state without committing.
        if (_pts.Count < (_closed ? 3 : 2))
        {
            Reset();
            return;
        }
        var spec = Base(_closed ? AnnotSubtype.Polygon : AnnotSubtype.PolyLine, _page) with { Vertices = [.. _pts], Cloudy = _cloudy };
        if (!_closed)
            spec = spec with { Interior = null };
        // A measuring tool replaces the cloud intent with a dimension intent and stores the
        // formatted measurement in both MeasureLabel and Contents.
        if (_measure.Length > 0)
        {
            var scale = Host.Scale(View);
            spec = spec with
            {
                Intent = _measure == "area" ? "PolygonDimension" : "PolyLineDimension",
                MeasureLabel = Label(),
                Contents = Label(),
                Scale = scale,
                Subject = L.T(_measure == "area" ? "cmd.tool.area" : "cmd.tool.perimeter"),
            };
        }
        else
            spec = spec with { Intent = _cloudy ? "PolygonCloud" : "", Subject = L.T(_cloudy ? "cmd.tool.cloud" : _closed ? "cmd.tool.polygon" : "cmd.tool.polyline") };
        // State is reset here so the next press starts a new shape on any page.
        _pts.Clear();
        _page = -1;
        _poly = null;
        _rubber = null;
        _label = null;
        CommitAsync([spec]);
    }

    public override void Detach()
    {
        Reset();
    }
}

/// <summary>Freehand ink (pencil) and highlighter mode of the ink annotation (REQ-011).</summary>
public sealed class InkTool(string id, IAnnotHost host, bool highlighter) : AnnotToolBase(id, host)
{
    private readonly bool _highlighter = highlighter;
    private int _page = -1;
    private readonly List<PointD> _pts = [];
    private Polyline? _poly;

    public override bool Pressed(PagePointer p)
    {
        if (p.Page < 0)
            return false;
        // Each press starts a fresh stroke, dropping the points of any earlier stroke.
        _page = p.Page;
        _pts.Clear();
        _pts.Add(p.Pdf);
        var s = Style;
        _poly = new Polyline { Stroke = Brush(s.Color, _highlighter ? .5 : s.Opacity), StrokeThickness = Stroke(s.Width), StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round, StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round, StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round };
        _poly.Points.Add(p.Layout);
        AddPreview(_poly);
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (_poly is null || p.Page != _page)
            return;
        _pts.Add(p.Pdf);
        _poly.Points.Add(p.Layout);
    }

    public override void Released(PagePointer p)
    {
        if (_poly is null)
            return;
        _poly = null;
        // Tolerance shrinks as zoom grows, with zoom clamped at 0.3: zoom 1 gives 0.6, zoom 2
        // gives 0.3, any zoom below 0.3 gives 2.
        var pts = Simplify(_pts, .6 / Math.Max(.3, View.Zoom));
        if (pts.Count < 2)
            ClearPreview();
        else
        {
            var spec = Base(AnnotSubtype.Ink, _page) with { Ink = new[] { pts }, Interior = null, Intent = _highlighter ? "Highlight" : "", Subject = L.T(_highlighter ? "cmd.tool.freehighlight" : "cmd.tool.pencil") };
            if (_highlighter)
                spec = spec with { Opacity = Math.Min(spec.Opacity, .6) };
            CommitAsync([spec]);
        }
    }

    /// <summary>Ramer–Douglas–Peucker in PDF space.</summary>
    public static List<PointD> Simplify(List<PointD> pts, double eps)
    {
        if (pts.Count < 3)
            return [.. pts];
        // An explicit stack replaces recursion; endpoints are always kept, and a span splits at
        // its farthest interior point only when that distance exceeds eps, so (0,0),(1,0.1),(2,0)
        // with eps 0.6 keeps just the endpoints.
        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;
        var work = new Stack<(int a, int b)>();
        work.Push((0, pts.Count - 1));
        while (work.Count > 0)
        {
            var (first, last) = work.Pop();
            double dMax = 0;
            int split = -1;
            for (var i = first + 1; i < last; i++)
            {
                var d = Dist(pts[i], pts[first], pts[last]);
                if (d > dMax)
                {
                    dMax = d;
                    split = i;
                }
            }
            if (split >= 0 && dMax > eps)
            {
                keep[split] = true;
                work.Push((first, split));
                work.Push((split, last));
            }
        }
        return [.. pts.Where((_, i) => keep[i])];
    }

    private static double Dist(PointD p, PointD a, PointD b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Perpendicular distance from p to the infinite line through a and b, or to a itself when
        // a and b coincide.
        return len < 1e-9 ? Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y)) : Math.Abs(dy * p.X - dx * p.Y + b.X * a.Y - b.Y * a.X) / len;
    }
}
