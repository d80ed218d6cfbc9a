/*
 * Draws the pages of a PdfSession inside a zooming ScrollViewer and routes pointer and key input
 * on them to the current ViewTool. Relayout rebuilds the PageLayout and must run before anything
 * reads _layout, which is why the constructor calls it last. Scrolling, zooming and edits then
 * funnel into QueueRender and RenderVisible. RenderVisible keeps a PageHost only for the visible
 * pages, fills each with a preview and then tiles fetched asynchronously from RenderCache, and
 * discards late results by version and cancellation token. Navigation keeps back and forward
 * stacks of positions in layout units, and the tools receive PagePointers that carry layout, view
 * and PDF coordinates together.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Engine;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using Windows.Foundation;
using Windows.System;

namespace RalroVia.App.View;

/// <summary>
/// The page canvas of one view of a document. Pages are laid out by <see cref="PageLayout"/> in layout
/// units (96 per inch at 100 %), drawn inside a zooming <see cref="ScrollViewer"/> from the shared
/// <see cref="RenderCache"/>: a whole-page preview first, then tiles at the zoom's resolution. Above
/// the pages lie the decoration groups and the <see cref="Overlay"/> the tools draw on; both use
/// layout coordinates, so nothing there moves when the zoom changes.
/// </summary>
public sealed class DocumentView : UserControl
{
    /// <summary>
    /// Converts page-view units into layout units by multiplication, and back again by division.
    /// </summary>
    const double Dip = PageLayout.DipPerPoint;

    readonly RenderCache _cache;
    /// <summary>
    /// A transparent brush, unlike no brush, makes the whole canvas hit-testable, so presses over
    /// the gaps between pages still reach the handlers.
    /// </summary>
    readonly Canvas _content = new() { Background = new SolidColorBrush(Colors.Transparent) };
    /// <summary>
    /// The children are added in the order pages, decorations, Overlay, so decorations draw over
    /// pages and tool adorners draw over both.
    /// </summary>
    readonly Canvas _pages = new(), _decor = new();
    /// <summary>
    /// Holds only the pages that are currently drawn, keyed by page index; RenderVisible removes
    /// the pages that scroll away.
    /// </summary>
    readonly Dictionary<int, PageHost> _hosts = new();
    readonly Dictionary<string, List<Decoration>> _decorations = new();
    /// <summary>
    /// Each history entry is a page plus a scroll offset in layout units (scroller offset divided
    /// by Zoom), so it stays valid after a zoom change.
    /// </summary>
    readonly Stack<(int Page, double X, double Y)> _back = new(), _forward = new();
    /// <summary>
    /// Per-page comment and link lists, cleared on every document change; _annotsLoading prevents a
    /// second read of a page whose read is already running.
    /// </summary>
    readonly Dictionary<int, IReadOnlyList<AnnotInfo>> _annots = new();
    readonly Dictionary<int, List<LinkInfo>> _links = new();
    readonly HashSet<int> _annotsLoading = new();
    /// <summary>
    /// Assigned by Relayout in the constructor; every later reader relies on it being non-null.
    /// </summary>
    PageLayout _layout = null!;
    /// <summary>
    /// _tool is the chosen tool, _helper the selection tool created on first need, and _active
    /// whichever of the two took the last press and so receives moves and the release.
    /// </summary>
    ViewTool? _tool, _helper, _active;
    /// <summary>
    /// DropPages cancels and replaces this source, so renders started for dropped hosts stop and
    /// later renders get a fresh token.
    /// </summary>
    CancellationTokenSource _renderCts = new();
    /// <summary>
    /// _renderQueued folds any number of QueueRender calls made before the dispatcher runs into one
    /// RenderVisible.
    /// </summary>
    bool _dragging, _renderQueued;
    /// <summary>
    /// After a double click, OnPressed sets _lastPress to 0, so a third quick press counts as a new
    /// single click.
    /// </summary>
    long _lastPress;
    Point _lastPressAt;
    int _current;

    /// <summary>
    /// Holds the drawn state of one page: a white canvas at the page's layout rectangle, a
    /// stretched preview, and tiles added above it once they arrive.
    /// </summary>
    sealed class PageHost
    {
        public required Canvas Root { get; init; }
        public required Image Preview { get; init; }
        public readonly Dictionary<(int Level, int X, int Y), Image> Tiles = new();
        /// <summary>
        /// Starts at -1; RenderVisible compares it with the cache's key version and, when they
        /// differ, drops the tiles and loads a new preview.
        /// </summary>
        public int Version = -1;
    }

    /// <summary>
    /// Zoom limits come from the first and last ZoomLevels steps, and ApplyZoom and ZoomToPdfRect
    /// clamp to the same range.
    /// </summary>
    public DocumentView(PdfSession session, RenderCache cache)
    {
        Session = session;
        _cache = cache;
        IsTabStop = true;
        Scroller = new ScrollViewer
        {
            ZoomMode = Microsoft.UI.Xaml.Controls.ZoomMode.Enabled,
            MinZoomFactor = (float)ZoomLevels.Steps[0],
            MaxZoomFactor = (float)ZoomLevels.Steps[^1],
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Auto,
            Background = Theme.Brush("CanvasBg"),
            Content = _content,
        };
        _content.Children.Add(_pages);
        _content.Children.Add(_decor);
        _content.Children.Add(Overlay);
        Content = Scroller;

        // Intermediate changes (during a pan or pinch) render at once; the settling change is
        // queued.
        Scroller.ViewChanged += (_, e) => OnViewChanged(e.IsIntermediate);
        // While a fit mode is active, a resize recomputes the zoom for the new size; a fixed zoom
        // only needs a new render.
        SizeChanged += (_, _) => { if (ZoomMode is { } m) SetZoomMode(m); else QueueRender(); };
        _content.PointerPressed += OnPressed;
        _content.PointerMoved += OnMoved;
        _content.PointerReleased += OnReleased;
        // A lost capture ends the drag without calling the tool's Released.
        _content.PointerCaptureLost += (_, _) => _dragging = false;
        _content.RightTapped += OnRightTapped;
        session.Changed += OnDocumentChanged;
        Relayout();
    }

    // ───────────────────────────── state ─────────────────────────────

    public PdfSession Session { get; }
    public ScrollViewer Scroller { get; }
    /// <summary>Tool adorners, in layout coordinates.</summary>
    public Canvas Overlay { get; } = new();
    public ViewTool Tool => _tool!;
    /// <summary>Builds the selection tool a press on an existing comment is handed to.</summary>
    public Func<ViewTool>? SelectionHelperFactory { get; set; }
    /// <summary>(tool id, press hits a comment) → the press selects that comment instead of going to the tool.</summary>
    public Func<string, bool, bool>? PressSelectsExisting { get; set; }
    public event Action<DocumentView>? EscapeUnhandled;
    public event Action<double>? ZoomChanged;
    public event Action<int>? CurrentPageChanged;

    public double Zoom { get; private set; } = 1;
    public FitMode? ZoomMode { get; private set; } = FitMode.FitWidth;
    public LayoutMode Layout { get; private set; } = LayoutMode.Continuous;
    public bool CoverPage { get; private set; }
    public bool ShowGaps { get; private set; } = true;
    public int ViewRotation { get; private set; }
    public RenderOptions RenderFlags { get; private set; } = RenderOptions.Annotations | RenderOptions.FormFields;
    public PageLayout PageLayoutInfo => _layout;
    public int PageCount => Session.Doc.PageCount;
    public int CurrentPage => _current;
    /// <summary>Where the last context menu was asked for, relative to the view.</summary>
    public Point LastContextPosition { get; private set; }
    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;

    // ───────────────────────────── coordinates ─────────────────────────────

    public PageMap Map(int page) => new(Session.Doc.Geometry[page], ViewRotation);

    /// <summary>
    /// The page's bounds in layout units, including the rotation and the position PageLayout gave
    /// it.
    /// </summary>
    public Rect PageRect(int page)
    {
        var r = _layout.Rects[page];
        return new Rect(r.X, r.Y, r.W, r.H);
    }

    /// <summary>
    /// PageMap turns the PDF rectangle into rotated view units; scaling by Dip and adding the page
    /// origin gives layout units. Example: a view rectangle at (10, 20) on a page placed at layout
    /// (0, 500) lands at (10·Dip, 500 + 20·Dip).
    /// </summary>
    public Rect PdfRectToLayout(int page, RectD r)
    {
        var v = Map(page).ToView(r);
        var o = _layout.Rects[page];
        return new Rect(o.X + v.X * Dip, o.Y + v.Y * Dip, v.W * Dip, v.H * Dip);
    }

    /// <summary>The page under a layout point; with <paramref name="clamp"/> the nearest page, the point kept on it.</summary>
    public PagePointer FromLayout(Point pt, bool clamp = false)
    {
        int page = _layout.PageAt(pt.X, pt.Y, clamp);
        if (page < 0) return new PagePointer { Page = -1, Layout = pt };
        var o = _layout.Rects[page];
        var map = Map(page);
        // Subtracting the page origin and dividing by Dip gives view units; with clamp they are
        // kept within the page size before ToPage undoes the rotation into PDF coordinates.
        double vx = (pt.X - o.X) / Dip, vy = (pt.Y - o.Y) / Dip;
        if (clamp) { vx = Math.Clamp(vx, 0, map.Width); vy = Math.Clamp(vy, 0, map.Height); }
        var (px, py) = map.ToPage(vx, vy);
        return new PagePointer { Page = page, Pdf = new PointD(px, py), View = new PointD(vx, vy), Layout = pt };
    }

    // ───────────────────────────── layout and rendering ─────────────────────────────

    /// <summary>Lays the pages out anew (page count, sizes, mode, rotation) and draws what is visible.</summary>
    void Relayout()
    {
        int n = Session.Doc.PageCount;
        // Keeps _current valid when pages were removed; an empty document gives 0.
        _current = Math.Clamp(_current, 0, Math.Max(0, n - 1));
        var sizes = Enumerable.Range(0, n).Select(p => { var m = Map(p); return (m.Width, m.Height); }).ToList();
        // _current is passed in because the paged modes decide from it which pages IsShown; the
        // last argument is a 12-unit gap between pages, or none.
        _layout = new PageLayout(sizes, Layout, CoverPage, _current, ShowGaps ? 12 : 0);
        _content.Width = _layout.Width;
        _content.Height = _layout.Height;
        // Old hosts carry the previous positions and sizes, so every host is dropped and rebuilt
        // by the queued render.
        DropPages();
        RedrawDecorations();
        RelayoutTools();
        QueueRender();
    }

    /// <summary>Removes every drawn page and cancels the renders still queued for them.</summary>
    void DropPages()
    {
        // Cancelling first stops pending preview and tile loads from finishing into hosts that are
        // about to be detached.
        _renderCts.Cancel();
        _renderCts = new CancellationTokenSource();
        foreach (var h in _hosts.Values) _pages.Children.Remove(h.Root);
        _hosts.Clear();
    }

    void QueueRender()
    {
        if (_renderQueued) return;
        _renderQueued = true;
        DispatcherQueue.TryEnqueue(() => { _renderQueued = false; RenderVisible(); });
    }

    (double X, double Y, double W, double H) Viewport()
    {
        double z = Math.Max(Scroller.ZoomFactor, 0.01);
        return (Scroller.HorizontalOffset / z, Scroller.VerticalOffset / z,
                Math.Max(1, Scroller.ViewportWidth) / z, Math.Max(1, Scroller.ViewportHeight) / z);
    }

    /// <summary>Shows the preview and the tiles of every visible page; pages scrolled away are dropped.</summary>
    void RenderVisible()
    {
        // The token is taken once, so every load this pass starts is cancelled together by the
        // next DropPages.
        if (PageCount == 0) return;
        var ct = _renderCts.Token;
        var (x, y, w, h) = Viewport();
        var visible = _layout.Visible(x, y, w, h).ToList();
        foreach (var gone in _hosts.Keys.Except(visible).ToList())
        {
            _pages.Children.Remove(_hosts[gone].Root);
            _hosts.Remove(gone);
        }
        // Pixels per view unit: zoom, times Dip, times the display's rasterization scale on
        // high-DPI screens.
        double scale = Zoom * Dip * (XamlRoot?.RasterizationScale ?? 1);
        // Tiles are rendered at quantised scales (eighths of an octave) so a small zoom step reuses them.
        int level = (int)Math.Round(Math.Log2(scale) * 8);
        double s = Math.Pow(2, level / 8.0);
        foreach (int page in visible)
        {
            var host = Host(page);
            var r = _layout.Rects[page];
            int ver = _cache.KeyVersion(page);
            if (host.Version != ver)
            {
                // Edited page: its tiles are stale; the preview stays until the new one arrives.
                foreach (var t in host.Tiles.Values) host.Root.Children.Remove(t);
                host.Tiles.Clear();
                host.Version = ver;
                _ = LoadPreview(page, host, ver, ct);
            }
            // Tiles of any other level belong to an earlier zoom and would overlap the new ones.
            foreach (var key in host.Tiles.Keys.Where(k => k.Level != level).ToList())
            {
                host.Root.Children.Remove(host.Tiles[key]);
                host.Tiles.Remove(key);
            }
            var map = Map(page);
            // The page's full size in pixels at the quantised scale; edge tiles are cut to it.
            int pw = (int)Math.Round(map.Width * s), ph = (int)Math.Round(map.Height * s);
            // The visible part of the page in its pixel grid.
            double vx0 = (Math.Max(x, r.X) - r.X) / Dip * s, vy0 = (Math.Max(y, r.Y) - r.Y) / Dip * s;
            double vx1 = (Math.Min(x + w, r.Right) - r.X) / Dip * s, vy1 = (Math.Min(y + h, r.Bottom) - r.Y) / Dip * s;
            const int T = RenderCache.TileSize;
            // Walks the tile rows and columns that cover the visible pixel range, stopping at the
            // page edge. Keys already present, including tiles still loading, are not requested
            // again, because LoadTile registers a key before it awaits.
            for (int ty = Math.Max(0, (int)(vy0 / T)); ty * T < Math.Min(ph, vy1); ty++)
                for (int tx = Math.Max(0, (int)(vx0 / T)); tx * T < Math.Min(pw, vx1); tx++)
                    if (!host.Tiles.ContainsKey((level, tx, ty)))
                        _ = LoadTile(page, host, new TileKey(ver, page, level, tx, ty, ViewRotation, RenderFlags), s, pw, ph, ct);
        }
    }

    /// <summary>
    /// A new host shows whatever preview the cache already holds for this rotation, stretched to
    /// fit, so the page is not blank while its own preview and tiles load.
    /// </summary>
    PageHost Host(int page)
    {
        if (_hosts.TryGetValue(page, out var h)) return h;
        var r = _layout.Rects[page];
        var root = new Canvas { Width = r.W, Height = r.H, Background = new SolidColorBrush(Colors.White) };
        var preview = new Image { Width = r.W, Height = r.H, Stretch = Stretch.Fill };
        preview.Source = _cache.AnyPreview(page, ViewRotation);
        root.Children.Add(preview);
        Canvas.SetLeft(root, r.X);
        Canvas.SetTop(root, r.Y);
        _pages.Children.Add(root);
        return _hosts[page] = new PageHost { Root = root, Preview = preview };
    }

    /// <summary>
    /// The result is dropped when the page was edited again during the wait (host.Version moved
    /// on).
    /// </summary>
    async Task LoadPreview(int page, PageHost host, int ver, CancellationToken ct)
    {
        var bmp = await _cache.PreviewAsync(page, ViewRotation, RenderFlags, WorkPriority.Visible, ct);
        if (bmp != null && host.Version == ver) host.Preview.Source = bmp;
    }

    /// <summary>
    /// Positions the tile in page-canvas units (pixels divided by s, times Dip). Edge tiles are
    /// narrower or shorter: w = min(T, pw − x).
    /// </summary>
    async Task LoadTile(int page, PageHost host, TileKey k, double s, int pw, int ph, CancellationToken ct)
    {
        const int T = RenderCache.TileSize;
        int x = k.Tx * T, y = k.Ty * T, w = Math.Min(T, pw - x), h = Math.Min(T, ph - y);
        var img = new Image { Width = w / s * Dip, Height = h / s * Dip, Stretch = Stretch.Fill };
        Canvas.SetLeft(img, x / s * Dip);
        Canvas.SetTop(img, y / s * Dip);
        // Registered before the await so concurrent RenderVisible passes do not request the same
        // tile twice; the image joins the visual tree only once its bitmap arrives.
        host.Tiles[(k.Level, k.Tx, k.Ty)] = img;
        var bmp = await _cache.TileAsync(k, s, x, y, w, h, ct);
        // A tile whose page was edited or dropped meanwhile is not shown.
        if (bmp == null || host.Version != k.Version || !host.Tiles.TryGetValue((k.Level, k.Tx, k.Ty), out var cur) || cur != img)
        {
            // On a failed render, the tile removes only its own entry, so a later pass can request
            // it again; a tile replaced by a newer image leaves the entry alone.
            if (bmp == null && host.Tiles.TryGetValue((k.Level, k.Tx, k.Ty), out var c) && c == img) host.Tiles.Remove((k.Level, k.Tx, k.Ty));
            return;
        }
        img.Source = bmp;
        host.Root.Children.Add(img);
    }

    /// <summary>
    /// In continuous modes the current page follows the scroll position; in paged modes it changes
    /// only through navigation.
    /// </summary>
    void OnViewChanged(bool intermediate)
    {
        // A pinch or Ctrl+wheel zoom of the scroller itself is taken over once it settles.
        if (!intermediate && Math.Abs(Scroller.ZoomFactor - Zoom) > 1e-4)
        {
            Zoom = Scroller.ZoomFactor;
            ZoomMode = null;
            OnZoomed();
        }
        if (Layout is LayoutMode.Continuous or LayoutMode.TwoPagesContinuous && PageCount > 0)
        {
            var (x, y, w, h) = Viewport();
            SetCurrent(_layout.CurrentPage(x, y, w, h));
        }
        if (!intermediate) QueueRender(); else RenderVisible();
    }

    void SetCurrent(int page)
    {
        if (page == _current) return;
        _current = page;
        CurrentPageChanged?.Invoke(page);
    }

    void OnDocumentChanged(ChangeInfo change)
    {
        // The cache has already dropped the stale bitmaps (it subscribed first); the lists of
        // comments and links are read again on demand.
        _annots.Clear();
        _links.Clear();
        // A structural change or a changed page count needs a new layout; otherwise the render
        // pass picks up the new cache versions of the edited pages.
        if (change.Structure || _layout.Rects.Length != PageCount) Relayout();
        else QueueRender();
    }

    // ───────────────────────────── zoom, layout, rotation ─────────────────────────────

    public void SetZoom(double zoom)
    {
        ZoomMode = null;
        ApplyZoom(zoom);
    }

    public void ZoomIn() => SetZoom(ZoomLevels.Next(Zoom, 1));
    public void ZoomOut() => SetZoom(ZoomLevels.Next(Zoom, -1));

    /// <summary>
    /// Sets the zoom for a fit mode. Until the scroller is measured, it falls back to the control's
    /// own size.
    /// </summary>
    public void SetZoomMode(FitMode mode)
    {
        ZoomMode = mode;
        double vw = Math.Max(1, Scroller.ViewportWidth > 0 ? Scroller.ViewportWidth : ActualWidth);
        double vh = Math.Max(1, Scroller.ViewportHeight > 0 ? Scroller.ViewportHeight : ActualHeight);
        // With no pages or no size yet, only ActualSize can be applied; the mode stays set, so the
        // next SizeChanged applies it properly.
        if (PageCount == 0 || ActualWidth <= 0) { if (mode == FitMode.ActualSize) ApplyZoom(1); return; }
        // Fits the current page when it is shown, otherwise the first page shown.
        var r = _layout.Rects[_layout.IsShown(_current) ? _current : _layout.Shown[0]];
        // FitWidth fits the whole layout width including margins, FitVisible leaves out the two
        // side margins, and the default arm (FitPage) also fits the page height plus margins.
        // Example: a 1000-pixel viewport over an 820-unit layout gives 1000/820 ≈ 1.22.
        double z = mode switch
        {
            FitMode.ActualSize => 1,
            FitMode.FitWidth => vw / _layout.Width,
            FitMode.FitVisible => vw / Math.Max(1, _layout.Width - 2 * _layout.Margin),
            _ => Math.Min(vw / _layout.Width, vh / (r.H + 2 * _layout.Margin)),
        };
        ApplyZoom(z);
        if (mode == FitMode.FitPage) ScrollToLayout(r.X, r.Y - _layout.Margin, false);
    }

    /// <summary>
    /// Clamps the zoom, then keeps the layout point at the viewport's centre in place. Example: a
    /// centre at cy = 500 with zoom 2 and an 800-pixel-high viewport scrolls to 500·2 − 400 = 600.
    /// The scroller is repositioned even when the zoom is unchanged.
    /// </summary>
    void ApplyZoom(double zoom)
    {
        zoom = Math.Clamp(zoom, ZoomLevels.Steps[0], ZoomLevels.Steps[^1]);
        // The point in the middle of the viewport stays where it is.
        var (x, y, w, h) = Viewport();
        double cx = x + w / 2, cy = y + h / 2;
        bool changed = Math.Abs(zoom - Zoom) > 1e-6;
        Zoom = zoom;
        Scroller.ChangeView(Math.Max(0, cx * zoom - Scroller.ViewportWidth / 2),
            Math.Max(0, cy * zoom - Scroller.ViewportHeight / 2), (float)zoom, true);
        if (!changed) return;
        OnZoomed();
        QueueRender();
    }

    /// <summary>After a zoom change: the listeners, the decorations and the tools' adorners follow it.</summary>
    void OnZoomed()
    {
        ZoomChanged?.Invoke(Zoom);
        RedrawDecorations();
        RelayoutTools();
    }

    /// <summary>Changes the page arrangement; <paramref name="coverPage"/> null keeps the cover setting.</summary>
    public void SetLayout(LayoutMode mode, bool? coverPage = null)
    {
        int page = _current;
        Layout = mode;
        if (coverPage is { } c) CoverPage = c;
        Relayout();
        GoToPage(page, null, false);
    }

    public void SetShowGaps(bool on)
    {
        ShowGaps = on;
        int page = _current;
        Relayout();
        GoToPage(page, null, false);
    }

    public void SetRenderFlag(RenderOptions flag, bool on)
    {
        // Other options make other cache keys, so every page is drawn again.
        RenderFlags = on ? RenderFlags | flag : RenderFlags & ~flag;
        // Other options make other cache keys: every page is drawn again.
        DropPages();
        QueueRender();
    }

    /// <summary>Turns the view (not the document) by quarter turns.</summary>
    public void Rotate(int quarterTurns)
    {
        int page = _current;
        ViewRotation = (ViewRotation + quarterTurns) & 3;
        Relayout();
        GoToPage(page, null, false);
    }

    public void ResetRotation() => Rotate(-ViewRotation);

    // ───────────────────────────── navigation ─────────────────────────────

    /// <summary>Shows a page; <paramref name="top"/> is the PDF y that goes to the top of the viewport.</summary>
    public void GoToPage(int page, double? top = null, bool animate = true)
    {
        if (PageCount == 0) return;
        page = Math.Clamp(page, 0, PageCount - 1);
        // A history entry is recorded only for an actual move: another page, or a given top
        // position.
        if (page != _current || top != null) Remember();
        NavigateTo(page, top, animate);
    }

    /// <summary>
    /// In paged modes a page that is not shown becomes current and the layout is rebuilt to show
    /// it. By default the page top goes half a margin below the viewport top; with top, the PDF y
    /// is mapped at the page's left edge. The horizontal offset is kept.
    /// </summary>
    void NavigateTo(int page, double? top, bool animate)
    {
        if (!_layout.IsShown(page))
        {
            _current = page;
            Relayout();
        }
        var r = _layout.Rects[page];
        double y = r.Y - _layout.Margin / 2;
        if (top is { } t)
        {
            var (_, vy) = Map(page).ToView(Map(page).Geometry.Left, t);
            y = r.Y + vy * Dip;
        }
        ScrollToLayout(Scroller.HorizontalOffset / Math.Max(Zoom, 0.01), y, animate);
        SetCurrent(page);
    }

    /// <summary>
    /// Converts layout units to scroller pixels using Zoom and clamps negative offsets to 0; the
    /// zoom factor is left unchanged.
    /// </summary>
    void ScrollToLayout(double x, double y, bool animate)
        => Scroller.ChangeView(Math.Max(0, x * Zoom), Math.Max(0, y * Zoom), null, !animate);

    /// <summary>
    /// As in a browser, a new position clears the forward history.
    /// </summary>
    void Remember()
    {
        _back.Push((_current, Scroller.HorizontalOffset / Zoom, Scroller.VerticalOffset / Zoom));
        _forward.Clear();
    }

    /// <summary>
    /// Example: with 5 pages in a two-page mode and page 3 current, 3 + 2 is past the end, so the
    /// step goes to the last page, 4.
    /// </summary>
    public void NextPage()
    {
        // The paged modes step a whole row (a spread), the others one page.
        int step = Layout is LayoutMode.TwoPages or LayoutMode.TwoPagesContinuous && !(CoverPage && _current == 0) ? 2 : 1;
        if (_current + step < PageCount) GoToPage(_current + step);
        else if (_current + 1 < PageCount) GoToPage(PageCount - 1);
    }

    public void PrevPage()
    {
        // With a cover page, pages up to 2 step back by one; Math.Max keeps the target at 0 or
        // above.
        int step = Layout is LayoutMode.TwoPages or LayoutMode.TwoPagesContinuous && !(CoverPage && _current <= 2) ? 2 : 1;
        GoToPage(Math.Max(0, _current - step));
    }

    public void GoBack() => Travel(_back, _forward);
    public void GoForward() => Travel(_forward, _back);

    /// <summary>
    /// The current position is pushed onto the opposite stack before popping, so back followed by
    /// forward returns to the same place. A stored page past the end is clamped to the last page.
    /// </summary>
    void Travel(Stack<(int Page, double X, double Y)> from, Stack<(int Page, double X, double Y)> to)
    {
        if (from.Count == 0) return;
        to.Push((_current, Scroller.HorizontalOffset / Zoom, Scroller.VerticalOffset / Zoom));
        var (page, x, y) = from.Pop();
        if (page >= PageCount) page = PageCount - 1;
        if (page < 0) return;
        if (!_layout.IsShown(page)) { _current = page; Relayout(); }
        ScrollToLayout(x, y, false);
        SetCurrent(page);
    }

    /// <summary>Scrolls a rectangle of a page into view, centred, unless it is already fully visible.</summary>
    public void Reveal(int page, RectD rect)
    {
        if (page < 0 || page >= PageCount) return;
        if (!_layout.IsShown(page)) { _current = page; Relayout(); }
        var r = PdfRectToLayout(page, rect);
        var (x, y, w, h) = Viewport();
        if (r.X >= x && r.Y >= y && r.Right <= x + w && r.Bottom <= y + h) return;
        Remember();
        ScrollToLayout(r.X + r.Width / 2 - w / 2, r.Y + r.Height / 2 - h / 2, true);
        SetCurrent(page);
    }

    /// <summary>Zooms so that a rectangle of a page fills the viewport.</summary>
    public void ZoomToPdfRect(int page, RectD rect)
    {
        if (page < 0 || page >= PageCount || rect.W <= 0 || rect.H <= 0) return;
        if (!_layout.IsShown(page)) { _current = page; Relayout(); }
        var r = PdfRectToLayout(page, rect);
        ZoomMode = null;
        double z = Math.Clamp(Math.Min(Scroller.ViewportWidth / r.Width, Scroller.ViewportHeight / r.Height),
            ZoomLevels.Steps[0], ZoomLevels.Steps[^1]);
        bool changed = Math.Abs(z - Zoom) > 1e-6;
        Zoom = z;
        Scroller.ChangeView(Math.Max(0, (r.X + r.Width / 2) * z - Scroller.ViewportWidth / 2),
            Math.Max(0, (r.Y + r.Height / 2) * z - Scroller.ViewportHeight / 2), (float)z, true);
        if (changed) OnZoomed();
        SetCurrent(page);
        QueueRender();
    }

    /// <summary>
    /// The amount is in scroller pixels, not layout units.
    /// </summary>
    public void ScrollBy(double amount)
        => Scroller.ChangeView(null, Scroller.VerticalOffset + amount, null, true);

    public void FocusView() => Focus(FocusState.Programmatic);

    /// <summary>
    /// An internal destination goes through GoToPage with DestY as the top; otherwise only an
    /// absolute URI is opened.
    /// </summary>
    public void FollowLink(LinkInfo link)
    {
        if (link.DestPage >= 0) GoToPage(link.DestPage, link.DestY);
        else if (Uri.TryCreate(link.Uri, UriKind.Absolute, out _)) _ = App.Main.Cmds.OpenLinkAsync(link.Uri);
    }

    // ───────────────────────────── comments and links ─────────────────────────────

    /// <summary>The comments of a page as last read; null while they are being read (the read is started).</summary>
    public IReadOnlyList<AnnotInfo>? AnnotsOf(int page)
    {
        if (_annots.TryGetValue(page, out var list)) return list;
        if (page >= 0 && page < PageCount && _annotsLoading.Add(page)) _ = Load();
        return null;

        async Task Load()
        {
            try { await AnnotsAsync(page); }
            finally { _annotsLoading.Remove(page); }
        }
    }

    /// <summary>
    /// Reads on the Pdfium thread; the list is cached only when the session version did not change
    /// meanwhile, but it is returned either way.
    /// </summary>
    public async Task<IReadOnlyList<AnnotInfo>> AnnotsAsync(int page)
    {
        if (_annots.TryGetValue(page, out var cached)) return cached;
        var doc = Session.Doc;
        int ver = Session.Version;
        var list = await PdfiumThread.Run(() => (IReadOnlyList<AnnotInfo>)doc.Annotations(page), WorkPriority.Interactive);
        if (ver == Session.Version) _annots[page] = list;
        return list;
    }

    /// <summary>The topmost visible comment under the pointer; <paramref name="tolerance"/> is in screen pixels.</summary>
    public AnnotInfo? AnnotAt(PagePointer p, double tolerance = 0)
    {
        if (p.Page < 0 || AnnotsOf(p.Page) is not { } list) return null;
        double t = tolerance / (Zoom * Dip);
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var a = list[i];
            if (a.IsMarkup && !a.Hidden && a.Rect.Inflate(t).Contains(p.Pdf.X, p.Pdf.Y)) return a;
        }
        return null;
    }

    /// <summary>
    /// Unlike comments, links are read synchronously on the Pdfium thread, blocking the caller once
    /// per page until the next document change.
    /// </summary>
    public LinkInfo? LinkAt(PagePointer p)
    {
        if (p.Page < 0) return null;
        if (!_links.TryGetValue(p.Page, out var links))
        {
            var doc = Session.Doc;
            int page = p.Page;
            _links[page] = links = PdfiumThread.Invoke(() => doc.Links(page));
        }
        return links.FirstOrDefault(l => l.Rect.Contains(p.Pdf.X, p.Pdf.Y));
    }

    // ───────────────────────────── decorations ─────────────────────────────

    public void SetDecorations(string group, IEnumerable<Decoration> decorations)
    {
        _decorations[group] = decorations.ToList();
        RedrawDecorations();
    }

    public void ClearDecorations(string group)
    {
        if (_decorations.Remove(group)) RedrawDecorations();
    }

    /// <summary>
    /// Rebuilds every decoration shape from scratch. Pages that are out of range or not shown in a
    /// paged mode are skipped.
    /// </summary>
    void RedrawDecorations()
    {
        _decor.Children.Clear();
        if (_layout == null) return;
        foreach (var d in _decorations.Values.SelectMany(g => g))
        {
            if (d.Page < 0 || d.Page >= _layout.Rects.Length || !_layout.IsShown(d.Page)) continue;
            foreach (var rect in d.Rects)
            {
                var r = PdfRectToLayout(d.Page, rect);
                var shape = new Rectangle
                {
                    Width = r.Width, Height = r.Height, Fill = d.Fill, Stroke = d.Stroke,
                    StrokeThickness = d.StrokeWidth / Zoom, IsHitTestVisible = false,
                };
                Canvas.SetLeft(shape, r.X);
                Canvas.SetTop(shape, r.Y);
                _decor.Children.Add(shape);
            }
        }
    }

    // ───────────────────────────── tools and input ─────────────────────────────

    public void SetTool(ViewTool tool)
    {
        _tool?.CommitPending();
        _tool?.Detach();
        _tool = tool;
        _active = null;
        _dragging = false;
        tool.Attach(this);
        RefreshCursor();
    }

    /// <summary>Lets the tools redraw their adorners (after the selection or the document changed).</summary>
    public void RelayoutTools()
    {
        _tool?.Relayout();
        _helper?.Relayout();
    }

    /// <summary>
    /// During a drag the active tool's cursor wins (for example the selection helper); otherwise
    /// the tool's own cursor, else the arrow.
    /// </summary>
    public void RefreshCursor()
    {
        var shape = (_dragging ? _active : null)?.Cursor ?? _tool?.Cursor ?? InputSystemCursorShape.Arrow;
        ProtectedCursor = InputSystemCursor.Create(shape);
    }

    /// <summary>
    /// VirtualKeyModifiers.Menu is the Alt key.
    /// </summary>
    PagePointer Pointer(PointerRoutedEventArgs e, int clicks = 1)
    {
        var pt = e.GetCurrentPoint(_content);
        var at = FromLayout(pt.Position);
        var mods = e.KeyModifiers;
        return new PagePointer
        {
            Page = at.Page, Pdf = at.Pdf, View = at.View, Layout = pt.Position,
            Shift = mods.HasFlag(VirtualKeyModifiers.Shift), Ctrl = mods.HasFlag(VirtualKeyModifiers.Control),
            Alt = mods.HasFlag(VirtualKeyModifiers.Menu), Right = pt.Properties.IsRightButtonPressed,
            Clicks = clicks, Device = e.Pointer.PointerDeviceType, Args = e,
        };
    }

    /// <summary>Whether the press is a touch the scroller should pan with instead of the tool.</summary>
    bool LeaveToScroller(PointerRoutedEventArgs e, ViewTool tool)
        => e.Pointer.PointerDeviceType == PointerDeviceType.Touch && !tool.WantsTouch;

    /// <summary>
    /// A double click is a press within 500 ms of the last one and within 5 screen pixels of it in
    /// each axis (layout distance × Zoom). A right press only records where the context menu was
    /// asked for. The pointer is captured only when the tool accepts the press.
    /// </summary>
    void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_tool == null) return;
        FocusView();
        var pos = e.GetCurrentPoint(_content).Position;
        // A second press soon and near the first is a double click.
        long now = Environment.TickCount64;
        bool dbl = now - _lastPress < 500 && Math.Abs(pos.X - _lastPressAt.X) * Zoom < 5 && Math.Abs(pos.Y - _lastPressAt.Y) * Zoom < 5;
        _lastPress = dbl ? 0 : now;
        _lastPressAt = pos;
        var p = Pointer(e, dbl ? 2 : 1);
        if (p.Right) { LastContextPosition = e.GetCurrentPoint(this).Position; return; }
        if (LeaveToScroller(e, _tool)) return;

        var tool = _tool;
        // A creation tool hands a press on an existing comment to the selection helper, as the tool
        // rules say (exclusive tools keep it).
        if (p.Page >= 0 && tool is not SelectAnnotTool && !(tool is RectTool { Through: true })
            && PressSelectsExisting is { } selects && SelectionHelperFactory is { } factory
            && selects(tool.Id, AnnotAt(p, 3.0) != null))
        {
            if (_helper == null) { _helper = factory(); _helper.Attach(this); }
            tool = _helper;
        }
        _active = tool;
        if (tool.Pressed(p))
        {
            _dragging = true;
            _content.CapturePointer(e.Pointer);
            e.Handled = true;
        }
        RefreshCursor();
    }

    /// <summary>
    /// Moves during a drag go to the tool that took the press; hover goes to the chosen tool only,
    /// never to the helper.
    /// </summary>
    void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_tool == null) return;
        var p = Pointer(e);
        if (_dragging && _active != null) { _active.Moved(p); e.Handled = true; }
        else if (!LeaveToScroller(e, _tool)) _tool.Hover(p);
    }

    void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || _active == null) return;
        var tool = _active;
        _dragging = false;
        _content.ReleasePointerCapture(e.Pointer);
        tool.Released(Pointer(e));
        e.Handled = true;
        RefreshCursor();
    }

    /// <summary>The context menu of what lies under the pointer: a comment, the text selection, a field or the page.</summary>
    void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        LastContextPosition = e.GetPosition(this);
        if (App.Main is not { } w || w.Docs.FirstOrDefault(t => t.Views.Contains(this)) is not { } tab) return;
        w.Cmds.PageContextMenu(tab, this, FromLayout(e.GetPosition(_content)));
        e.Handled = true;
    }

    /// <summary>
    /// The chosen tool sees the key first, then the helper; an unhandled Escape is passed on
    /// through EscapeUnhandled. Ctrl combinations skip the scrolling keys and fall through to the
    /// base handler.
    /// </summary>
    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        if (_tool == null) { base.OnKeyDown(e); return; }
        bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        bool handled = _tool.Key(e.Key, ctrl, shift) || (_helper != null && _helper != _tool && _helper.Key(e.Key, ctrl, shift));
        if (!handled && e.Key == VirtualKey.Escape)
        {
            EscapeUnhandled?.Invoke(this);
            handled = true;
        }
        // The view holds the focus, not its scroller: the scrolling keys are taken here.
        if (!handled && !ctrl)
        {
            bool paged = Layout is LayoutMode.OnePage or LayoutMode.TwoPages;
            handled = true;
            // The guarded PageDown and PageUp cases must come before the plain ones: paged modes
            // flip a page, others scroll 90 % of the viewport.
            switch (e.Key)
            {
                case VirtualKey.Down: ScrollBy(40); break;
                case VirtualKey.Up: ScrollBy(-40); break;
                case VirtualKey.Right: Scroller.ChangeView(Scroller.HorizontalOffset + 40, null, null, true); break;
                case VirtualKey.Left: Scroller.ChangeView(Scroller.HorizontalOffset - 40, null, null, true); break;
                case VirtualKey.PageDown when paged: NextPage(); break;
                case VirtualKey.PageUp when paged: PrevPage(); break;
                case VirtualKey.PageDown: ScrollBy(Scroller.ViewportHeight * .9); break;
                case VirtualKey.PageUp: ScrollBy(-Scroller.ViewportHeight * .9); break;
                default: handled = false; break;
            }
        }
        e.Handled = handled;
        if (!handled) base.OnKeyDown(e);
    }
}
