using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Model;

/// <summary>
/// Rotates view coordinates in 90° steps around the page box.
/// Pure math, no UI.
/// </summary>
public static class ViewRotation
{
    /// <summary>
    /// rot is expected as 0..3; odd values swap width and height.
    /// </summary>
    public static (double W, double H) Size(double w, double h, int rot)
        => (rot % 2) == 1 ? (h, w) : (w, h);

    /// <summary>Page-box offset → view coordinates (top-left origin) of the rotated page.</summary>
    public static (double X, double Y) ToView(double dx, double dy, double w, double h, int rot) => (rot & 3) switch
    {
        1 => (h - dy, dx),
        2 => (w - dx, h - dy),
        3 => (dy, w - dx),
        _ => (dx, dy),
    };

    /// <summary>Inverse of <see cref="ToView"/>.</summary>
    public static (double X, double Y) FromView(double vx, double vy, double w, double h, int rot) => (rot & 3) switch
    {
        1 => (vy, h - vx),
        2 => (w - vx, h - vy),
        3 => (w - vy, vx),
        _ => (vx, vy),
    };
}

/// <summary>
/// Maps between a page's intrinsic space (PDF points, bottom-left origin) and the view a
/// renderer shows. The view has a top-left origin and 96 px = 72 pt; PDFium's display
/// transform bakes in the page's own Rotate flag.
/// </summary>
public readonly struct PageMap
{
    /// <summary>
    /// Only the low two bits are kept, so 5 and -3 both act as 1.
    /// </summary>
    public PageMap(PageGeometry g, int viewRotation)
    {
        Geometry = g;
        ViewRotation = viewRotation & 3;
    }

    public PageGeometry Geometry { get; }
    /// <summary>User view rotation on top of the page's own (0 = no change).</summary>
    public int ViewRotation { get; }

    /// <summary>
    /// Size after the user rotation; the page's own Rotate is already part of Geometry.
    /// </summary>
    public double Width => ViewRotation % 2 == 1 ? Geometry.Height : Geometry.Width;
    public double Height => ViewRotation % 2 == 1 ? Geometry.Width : Geometry.Height;

    /// <summary>
    /// Order matters: the page's display transform runs first, then the user rotation; ToPage
    /// undoes them in reverse.
    /// </summary>
    public (double X, double Y) ToView(double px, double py)
    {
        var (x, y) = Geometry.ToDisplay(px, py);
        return RalroVia.Core.Model.ViewRotation.ToView(x, y, Geometry.Width, Geometry.Height, ViewRotation);
    }

    public (double X, double Y) ToPage(double vx, double vy)
    {
        var (x, y) = RalroVia.Core.Model.ViewRotation.FromView(vx, vy, Geometry.Width, Geometry.Height, ViewRotation);
        return Geometry.ToPage(x, y);
    }

    /// <summary>Page-space rect → view rect (corner swap for odd view rotations).</summary>
    public RectD ToView(RectD r)
    {
        var (ax, ay) = ToView(r.X, r.Y);
        var (bx, by) = ToView(r.Right, r.MaxY);
        return RectD.FromPoints(ax, ay, bx, by);
    }

    public RectD ToPage(RectD v)
    {
        var (ax, ay) = ToPage(v.X, v.Y);
        var (bx, by) = ToPage(v.Right, v.MaxY);
        return RectD.FromPoints(ax, ay, bx, by);
    }
}
