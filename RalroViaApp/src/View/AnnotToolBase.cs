using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Editing;
using RalroVia.Core.Pdfium;
using Windows.Foundation;

namespace RalroVia.App.View;

/// <summary>What the comment tools need from the program: the style, the author and the write.</summary>
public interface IAnnotHost
{
    string Author { get; }
    CommentStyle Style(string toolId);
    void ToolDone(string toolId);
    Task<string?> AskText(string title, string label, string value = "");
    MeasureScale Scale(DocumentView view);
    Task Create(DocumentView view, string toolId, IReadOnlyList<AnnotSpec> specs, bool select = true);
}

/// <summary>The comment selection the selection tool works on.</summary>
public interface ISelectionHost
{
    IReadOnlyList<AnnotInfo> Selected { get; }
    void SetSelection(DocumentView view, IEnumerable<AnnotInfo> annots, bool extend = false);
    Task MoveSelected(DocumentView view, double dx, double dy);
    Task ResizeSelected(DocumentView view, AnnotInfo a, RectD to);
    Task RotateSelected(DocumentView view, AnnotInfo a, double degrees);
    bool FieldClicked(DocumentView v, PagePointer p);
    bool IsFieldAt(DocumentView v, PagePointer p);
    bool IsLocked(AnnotInfo a);
    void DeleteSelected();
    void EditAnnot(DocumentView view, AnnotInfo a);
}

/// <summary>Page content (text, image, path objects) editing for the edit tools.</summary>
public interface IObjectHost
{
    Task<List<PageObject>?> ObjectsOf(DocumentView view, int page);
    Task AddText(DocumentView view, int page, PointD at, string text, double size);
    Task ReplaceText(DocumentView view, int page, PageObject obj, string text);
    Task MoveObject(DocumentView view, int page, PageObject obj, double dx, double dy);
    Task ResizeObject(DocumentView view, int page, PageObject obj, RectD to);
    Task DeleteObject(DocumentView view, int page, PageObject obj);
    void ToolDone(string toolId);
}

/// <summary>Rewrites ink strokes the eraser went over.</summary>
public interface IEraserHost
{
    Task Erase(DocumentView view, int page, List<(int Index, List<List<PointD>> Strokes)> changes);
}

/// <summary>
/// Base of the comment-creating tools: the tool's style, a spec pre-filled from it, the preview
/// drawn on the view's overlay and the write through the host.
/// </summary>
public abstract class AnnotToolBase(string id, IAnnotHost host) : ViewTool
{
    readonly List<UIElement> _preview = [];

    public string ToolId { get; } = id;
    public override string Id => ToolId;
    public IAnnotHost Host { get; } = host;
    public CommentStyle Style => Host.Style(ToolId);

    public override Microsoft.UI.Input.InputSystemCursorShape Cursor => Microsoft.UI.Input.InputSystemCursorShape.Cross;

    /// <summary>A spec of the given type on a page, in the tool's style, by the current author.</summary>
    public AnnotSpec Base(AnnotSubtype type, int page)
    {
        var s = Style;
        return new AnnotSpec
        {
            Subtype = type, Page = page,
            Color = s.Rgb, Interior = s.FillRgb, Opacity = s.Opacity, BorderWidth = s.Width,
            Dash = s.Dashed ? [3, 2] : null!,
            FontSize = s.FontSize, FontColor = Rgb.FromHex(s.FontColor),
            Author = Host.Author,
            PageRotation = View.Map(page).Geometry.Rotation,
        };
    }

    /// <summary>Writes the specs into the document (one undo step) and reports the tool done.</summary>
    public async Task CommitAsync(params AnnotSpec[] specs)
    {
        try
        {
            if (specs.Length > 0) await Host.Create(View, ToolId, specs);
        }
        finally
        {
            ClearPreview();
        }
        if (specs.Length > 0) Host.ToolDone(ToolId);
    }

    /// <summary>A PDF point of a page in overlay (layout) coordinates.</summary>
    public Point Layout(int page, double x, double y)
    {
        var (vx, vy) = View.Map(page).ToView(x, y);
        var r = View.PageRect(page);
        return new Point(r.X + vx * Core.Model.PageLayout.DipPerPoint, r.Y + vy * Core.Model.PageLayout.DipPerPoint);
    }

    /// <summary>A line width in points as an overlay stroke thickness.</summary>
    public double Stroke(double width) => Math.Max(width, 0.5) * Core.Model.PageLayout.DipPerPoint;

    public static Brush Brush(string color, double opacity = 1)
    {
        var c = Rgb.FromHex(color);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(B(opacity), B(c.R), B(c.G), B(c.B)));
        static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
    }

    public void AddPreview(UIElement el)
    {
        _preview.Add(el);
        View.Overlay.Children.Add(el);
    }

    public void ClearPreview()
    {
        foreach (var el in _preview) View.Overlay.Children.Remove(el);
        _preview.Clear();
    }

    public override void Detach() => ClearPreview();
}
