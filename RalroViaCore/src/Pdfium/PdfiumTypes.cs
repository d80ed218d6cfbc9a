using System.Runtime.InteropServices;
using RalroVia.Core.Model;

namespace RalroVia.Core.Pdfium;

/// <summary>Rectangle in page space, y pointing up: (X, Y) is the lower-left corner.</summary>
public readonly record struct RectD(double X, double Y, double W, double H)
{
    public double Right => X + W;
    /// <summary>Y + H: the top edge in PDF space, the bottom edge in view space.</summary>
    public double MaxY => Y + H;
    public double Left => X;
    public double Bottom => Y;
    public bool IsEmpty => W <= 0 || H <= 0;

    public static RectD FromPoints(double x0, double y0, double x1, double y1)
        => new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));

    public RectD Union(RectD o)
    {
        if (IsEmpty) return o;
        if (o.IsEmpty) return this;
        return FromPoints(Math.Min(X, o.X), Math.Min(Y, o.Y), Math.Max(Right, o.Right), Math.Max(MaxY, o.MaxY));
    }

    /// <summary>The common part; an empty rectangle when there is none.</summary>
    public RectD Intersect(RectD o)
    {
        double l = Math.Max(X, o.X), b = Math.Max(Y, o.Y), r = Math.Min(Right, o.Right), t = Math.Min(MaxY, o.MaxY);
        return r > l && t > b ? new RectD(l, b, r - l, t - b) : default;
    }

    public bool Intersects(RectD o) => X < o.Right && o.X < Right && Y < o.MaxY && o.Y < MaxY;
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= MaxY;
    /// <summary>Grows every side by d; a negative value shrinks.</summary>
    public RectD Inflate(double d) => new(X - d, Y - d, Math.Max(0, W + 2 * d), Math.Max(0, H + 2 * d));
    public RectD Moved(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
}

/// <summary>Annotation subtypes with PDFium's FPDF_ANNOT_* values.</summary>
public enum AnnotSubtype
{
    Unknown = 0, Text = 1, Link = 2, FreeText = 3, Line = 4, Square = 5, Circle = 6, Polygon = 7,
    PolyLine = 8, Highlight = 9, Underline = 10, Squiggly = 11, StrikeOut = 12, Stamp = 13, Caret = 14,
    Ink = 15, Popup = 16, FileAttachment = 17, Widget = 20, Redact = 28,
}

/// <summary>Form field types with PDFium's FPDF_FORMFIELD_* values.</summary>
public enum FieldType { Unknown = 0, PushButton = 1, Checkbox = 2, RadioButton = 3, ComboBox = 4, ListBox = 5, TextField = 6, Signature = 7 }

/// <summary>Index of the PdfiumThread queue; lower values drain first. The program's names share
/// the three queues.</summary>
public enum WorkPriority { High = 0, Interactive = 0, UserInitiated = 0, Visible = 1, Idle = 2 }

[Flags]
public enum RenderOptions
{
    None = 0,
    Annotations = 1,
    FormFields = 2,
    TransparencyGrid = 4,
    Grayscale = 8,
    Printing = 16,
    DarkPaper = 32,
    /// <summary>Text anti-aliased for LCD panels (FPDF_LCD_TEXT).</summary>
    LcdText = 64,
}

/// <summary>Pixels in BGRA, 4 bytes per pixel, no row padding.</summary>
public sealed record RenderedBitmap(int Width, int Height, byte[] Pixels);

/// <summary>The page box as shown: its corners in page space and the page's own rotation in quarter turns.</summary>
public sealed class PageGeometry(float left, float bottom, float right, float top, int rotation)
{
    public float Left { get; } = left;
    public float Bottom { get; } = bottom;
    public float Right { get; } = right;
    public float Top { get; } = top;
    public int Rotation { get; } = rotation & 3;

    /// <summary>Unrotated box size.</summary>
    public double BoxWidth => Right - Left;
    public double BoxHeight => Top - Bottom;
    /// <summary>Size as displayed, swapped for odd rotations.</summary>
    public double Width => Rotation % 2 == 1 ? BoxHeight : BoxWidth;
    public double Height => Rotation % 2 == 1 ? BoxWidth : BoxHeight;

    /// <summary>Page space (y up) to display space (top-left origin, page rotation applied).</summary>
    public (double X, double Y) ToDisplay(double px, double py)
        => ViewRotation.ToView(px - Left, Top - py, BoxWidth, BoxHeight, Rotation);

    public (double X, double Y) ToPage(double x, double y)
    {
        var (ux, uy) = ViewRotation.FromView(x, y, BoxWidth, BoxHeight, Rotation);
        return (Left + ux, Top - uy);
    }

    public RectD ToDisplay(RectD r)
    {
        var (ax, ay) = ToDisplay(r.X, r.Y);
        var (bx, by) = ToDisplay(r.Right, r.MaxY);
        return RectD.FromPoints(ax, ay, bx, by);
    }

    public RectD ToPage(RectD r)
    {
        var (ax, ay) = ToPage(r.X, r.Y);
        var (bx, by) = ToPage(r.Right, r.MaxY);
        return RectD.FromPoints(ax, ay, bx, by);
    }
}

public sealed class PdfPasswordException(string message) : Exception(message);
public sealed class PdfOpenException(string message) : Exception(message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate int WriteBlockDelegate(nint self, nint data, nuint size);

/// <summary>FPDF_FILEWRITE.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FpdfFileWrite { public int Version; public nint WriteBlock; }

/// <summary>FPDF_FILEACCESS.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FpdfFileAccess { public uint FileLen; public nint GetBlock; public nint Param; }

[StructLayout(LayoutKind.Sequential)]
public struct FsQuadPointsF { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }

[StructLayout(LayoutKind.Sequential)]
public struct FsSizeF { public float Width, Height; }
