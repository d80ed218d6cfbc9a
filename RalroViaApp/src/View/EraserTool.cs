/*
 * Erases Ink annotation vertices along a drag. Pressed starts a path in PDF coordinates and a
 * translucent on-screen trail, Moved extends both while the pointer stays on the starting page,
 * and Released cuts every touched Ink stroke into the runs that survive and hands that plan to the
 * host's Erase. The fields _page, _path and _trail carry state across the three calls, and a null
 * _trail means no drag is active.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>拖动去除经过区域内的 Ink 笔画顶点。</summary>
public sealed class EraserTool(IAnnotHost host) : AnnotToolBase("tool.eraser", host)
{
    /// <summary>
    /// Erase distance in PDF coordinates; it is compared squared, so a vertex within 5 units of any
    /// path point is removed.
    /// </summary>
    private const double Radius = 5;
    private int _page = -1;
    private readonly List<PointD> _path = [];
    private Polyline? _trail;

    public override bool Pressed(PagePointer p)
    {
        if (p.Page < 0) return false;
        _page = p.Page;
        _path.Clear();
        _path.Add(p.Pdf);
        _trail = new Polyline
        {
            Stroke = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x5A, 0xE0, 0x44, 0x3E)),
            StrokeThickness = Radius * 2 * (4.0 / 3),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        _trail.Points.Add(p.Layout);
        AddPreview(_trail);
        View.AnnotsOf(p.Page);
        return true;
    }

    public override void Moved(PagePointer p)
    {
        // Points on another page are dropped, because the path is tested only against the starting
        // page's annotations.
        if (_trail is null || p.Page != _page) return;
        _path.Add(p.Pdf);
        _trail.Points.Add(p.Layout);
    }

    public override async void Released(PagePointer p)
    {
        if (_trail is null) return;
        // Cleared first, so a repeated Released without a new Pressed returns at the check above.
        _trail = null;
        var list = View.AnnotsOf(_page);
        ClearPreview();
        if (list is null) return;
        var jixiangji = list.Where(a => a.Subtype == AnnotSubtype.Ink);
        var plan = new List<(AnnotInfo Annot, List<List<PointD>> Segments)>();
        foreach (var annot in jixiangji)
        {
            var touched = false;
            var segs = new List<List<PointD>>();
            foreach (var stroke in annot.Ink)
            {
                var seg = new List<PointD>();
                foreach (var pt in stroke)
                {
                    // Every recorded path point is tested against each vertex.
                    if (_path.Any(e => (e.X - pt.X) * (e.X - pt.X) + (e.Y - pt.Y) * (e.Y - pt.Y) <= Radius * Radius))
                    {
                        touched = true;
                        // A hit vertex splits the stroke: for A,B,C,D,E with C hit, the result is
                        // [A,B] and [D,E]. Runs with fewer than two points are discarded.
                        if (seg.Count > 1) segs.Add(seg);
                        seg = [];
                    }
                    else seg.Add(pt);
                }
                if (seg.Count > 1) segs.Add(seg);
            }
            // Ink with no hit is left out, so it is not rewritten; a fully erased annotation stays
            // in the plan with an empty segment list.
            if (touched) plan.Add((annot, segs));
        }
        if (plan.Count == 0) return;
        // The host must implement IEraserHost, or this cast throws.
        await ((IEraserHost)Host).Erase(View, _page, [.. plan.Select(t => (t.Annot.Index, t.Segments))]);
    }
}
