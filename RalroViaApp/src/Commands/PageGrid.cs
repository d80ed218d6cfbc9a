/*
 * Overlays a line grid on every page as one named decoration group and runs a frame-driven
 * auto-scroll. Apply rebuilds the grid for all pages. Auto-scroll keeps one view in static state.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.View;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public static class PageGrid
{
    public static void Apply(DocumentView v, bool on)
    {
        if (!on) { v.ClearDecorations("grid"); return; }
        var items = new List<Decoration>();
        var fill = new SolidColorBrush(ColorHelper.FromArgb(60, 47, 111, 224));
        const double spacing = 28.34645669291339;
        for (int p = 0; p < v.PageCount; p++)
        {
            var g = v.Session.Doc.Geometry[p];
            var rs = new List<RectD>();
            // Lines are 0.35 units thick and start at the left and bottom edges. A box 595 wide
            // gets 21 vertical lines, from 0 to about 566.9.
            for (double x = g.Left; x <= g.Right; x += spacing) rs.Add(new(x, g.Bottom, .35, g.BoxHeight));
            for (double y = g.Bottom; y <= g.Top; y += spacing) rs.Add(new(g.Left, y, g.BoxWidth, .35));
            items.Add(new Decoration { Group = "grid", Page = p, Rects = rs, Fill = fill });
        }
        v.SetDecorations("grid", items);
    }
}

/// <summary>Auto-scroll that advances the view on every composition rendering pass.</summary>
public static class AutoScroll
{
    static DocumentView _view;
    public static bool Active => _view != null;
    public static void Toggle(DocumentView v)
    {
        // Any running scroll is stopped first, even when a different view is passed in.
        if (_view != null) { CompositionTarget.Rendering -= Tick; _view = null; return; }
        if (v == null) return;
        _view = v;
        CompositionTarget.Rendering += Tick;
    }
    static void Tick(object sender, object e) => _view?.ScrollBy(1.2);
}
