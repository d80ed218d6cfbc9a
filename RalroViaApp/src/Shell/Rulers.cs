/*
 * Draws tick marks and number labels into two 20-pixel-thick canvases, one along the top and one
 * along the left. Their zero point is the top-left corner of the current page as it appears inside
 * the scroll viewer. The constructor hooks Redraw to zoom, page change, scrolling and both
 * canvases' size changes. Each redraw clears and rebuilds every child from the view's current
 * state. The unit setting and the zoom decide how far apart the labelled ticks are.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace RalroVia.App.Shell;

// Lineal oben/links neben dem DocumentView-Inhalt, Nullpunkt am Blattrand der aktuellen Seite.
public sealed class Rulers
{
    private readonly View.DocumentView _view;
    public Canvas Top { get; } = new() { Height = 20, Background = Theme.Brush("PaneHeader"), IsHitTestVisible = false };
    public Canvas Left { get; } = new() { Width = 20, Background = Theme.Brush("PaneHeader"), IsHitTestVisible = false };

    public Rulers(View.DocumentView view)
    {
        _view = view;
        _view.ZoomChanged += _ => Redraw();
        _view.CurrentPageChanged += _ => Redraw();
        _view.Scroller.ViewChanged += (_, _) => Redraw();
        Top.SizeChanged += (_, _) => Redraw();
        Left.SizeChanged += (_, _) => Redraw();
    }

    public void Redraw()
    {
        Top.Children.Clear();
        Left.Children.Clear();
        if (_view.PageCount == 0) return;
        int page = _view.CurrentPage;
        var rect = _view.PageRect(page);
        var content = (UIElement)_view.Scroller.Content;
        GeneralTransform transform;
        // If building the transform throws ArgumentException, both rulers stay empty until the
        // next hooked event calls Redraw again.
        try { transform = content.TransformToVisual(_view.Scroller); }
        catch (System.ArgumentException) { return; }
        Windows.Foundation.Point origin = transform.TransformPoint(new Windows.Foundation.Point(rect.X, rect.Y));
        double zoom = _view.Zoom;
        string units = Settings.Current.Units;
        // Points per unit: any setting other than "in" or "cm" falls back to millimetres, at
        // 72/25.4 ≈ 2.83 pt.
        double unitPt = units switch { "in" => 72, "cm" => 72.0 / 2.54, _ => 72.0 / 25.4 };
        double pxPerUnit = unitPt * RalroVia.Core.Model.PageLayout.DipPerPoint * zoom;
        double step = 1;
        // Takes the first step whose labelled ticks are at least 40 px apart, or 500 if none is.
        // For example, with pxPerUnit = 10, step 1 gives 10 px and 2 gives 20 px, so 5 is chosen
        // at 50 px.
        foreach (double s in new double[] { 1, 2, 5, 10, 20, 50, 100, 200, 500 })
        { step = s; if (s * pxPerUnit >= 40) break; }
        // Minor spacing is step/10 for 10 and up, step/5 for 5, and step/2 for 1 and 2. Step 5
        // gives 1, and step 1 gives 0.5.
        double minor = step / (step >= 10 ? 10 : step >= 5 ? 5 : 2);
        var brush = Theme.Brush("TextMuted");

        void Ticks(Canvas c, bool horizontal, double originPos, double length)
        {
            if (length <= 0) return;
            // Starts at the nearest minor tick at or before the canvas edge, in units from the
            // page origin, so space before the page gets negative labels.
            double first = System.Math.Floor((-originPos / pxPerUnit) / minor) * minor;
            double last = (length - originPos) / pxPerUnit;
            int count = 0;
            // The counter caps each ruler at 2000 ticks.
            for (double v = first; v <= last && count++ < 2000; v += minor)
            {
                double p = originPos + v * pxPerUnit;
                // The tolerance absorbs floating-point drift that builds up from repeatedly adding
                // minor.
                bool major = System.Math.Abs(v / step - System.Math.Round(v / step)) < 1e-6;
                double len = major ? 9 : 4;
                Shape tick;
                if (!horizontal)
                { tick = new Line { Y1 = p, Y2 = p, X1 = 20 - len, X2 = 20, Stroke = brush, StrokeThickness = 1 }; }
                else
                { tick = new Line { X1 = p, X2 = p, Y1 = 20 - len, Y2 = 20, Stroke = brush, StrokeThickness = 1 }; }
                c.Children.Add(tick);
                if (major)
                {
                    var tb = new TextBlock { Text = System.Math.Round(v).ToString(), FontSize = 9, Foreground = brush };
                    if (horizontal) { Canvas.SetLeft(tb, p + 2); Canvas.SetTop(tb, 0); }
                    else { Canvas.SetLeft(tb, 1); Canvas.SetTop(tb, p + 1); }
                    c.Children.Add(tb);
                }
            }
        }

        Ticks(Top, horizontal: true, origin.X, Top.ActualWidth);
        Ticks(Left, horizontal: false, origin.Y, Left.ActualHeight);
    }

}
