using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RalroVia.Core.Engine;

namespace RalroVia.App.Shell;

public sealed record AnnotRef(int Page, int Index, Core.Pdfium.AnnotInfo Info)
{
    public Core.Pdfium.AnnotSubtype Subtype => Info.Subtype;
}

/// <summary>One open document: its session, its view, its header button.</summary>
public sealed class DocTab
{
    public PdfSession Session { get; }
    public RalroVia.App.View.RenderCache Cache { get; }
    public RalroVia.App.View.DocumentView View { get; }
    /// <summary>The lower/right-hand view while a split is on.</summary>
    public RalroVia.App.View.DocumentView? View2 { get; private set; }

    /// <summary>Shows or hides the rulers along the document view.</summary>
    public void SetRulers(bool on)
    {
        Rulers = on;
        // The rulers and their corner are built on first use only. Later calls just flip
        // visibility, so the frame never gets a second set of rulers.
        if (on && RulerBars == null)
        {
            RulerBars = new Rulers(View);
            _corner = new Border { Width = 20, Height = 20, Background = Theme.Brush("PaneHeader") };
            _frame.Children.Add(Ui.At(RulerBars.Top, 1, 0));
            _frame.Children.Add(Ui.At(RulerBars.Left, 0, 1));
            _frame.Children.Add(Ui.At(_corner, 0, 0));
        }
        // Turning rulers off before they were ever built leaves nothing to hide.
        if (RulerBars == null) return;
        var v = on ? Visibility.Visible : Visibility.Collapsed;
        RulerBars.Top.Visibility = RulerBars.Left.Visibility = v;
        if (_corner != null) _corner.Visibility = v;
        // Rulers are only redrawn when shown, since they may have gone stale while collapsed.
        if (on) RulerBars.Redraw();
    }
    private Border? _corner;
    public TabViewItem Item { get; }
    /// <summary>The stack of banners above the document. Each removes itself when
    /// closed.</summary>
    public StackPanel Banners { get; } = new() { Orientation = Orientation.Vertical };
    /// <summary>The text-edit tool's selection.</summary>
    public List<AnnotRef> SelectedAnnots { get; } = new();
    /// <summary>
    /// The tool is held by the shared tool manager, so setting it here changes the current tool for
    /// every tab.
    /// </summary>
    public string ToolId
    {
        get => Commands.ToolManager.Model.Current;
        set => Commands.ToolManager.Model.Select(value);
    }

    /// <summary>"none" | "horizontal" | "vertical".</summary>
    public string SplitMode { get; private set; } = "none";
    /// <summary>The view the toolbar and keys are acting on.</summary>
    public RalroVia.App.View.DocumentView ActiveView { get; set; } = null!;
    /// <summary>Whether the rulers are shown.</summary>
    public bool Rulers { get; set; }
    public bool GridOn { get; set; }
    public Rulers? RulerBars { get; set; }

    /// <summary>The folder the document belongs to: the one it was opened with (the original's for a copy),
    /// else its file's; null for a document never saved.</summary>
    public string? Folder { get => _folder ?? (Session.FilePath is { } p ? System.IO.Path.GetDirectoryName(p) : null); set => _folder = value; }
    private string? _folder;
    private readonly List<string> _temps = new();

    /// <summary>A temporary file that belongs to this tab and is deleted when the tab goes.</summary>
    public void AddTemp(string path) => _temps.Add(path);

    /// <summary>Deletes the tab's temporary files (the tab is being closed).</summary>
    public void DeleteTemps()
    {
        foreach (var f in _temps)
            try { File.Delete(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("temp: " + ex.Message); }
        _temps.Clear();
    }

    public Grid Root { get; } = new();
    /// <summary>
    /// The views grid sits inside the frame at cell (1,1), leaving row 0 and column 0 for the
    /// rulers and the corner.
    /// </summary>
    private readonly Grid _views  = new();   // just the views (split)
    private readonly Grid _frame  = new();   // rulers + grid + views
    public DateTime Opened { get; } = DateTime.Now;

    public DocTab(PdfSession session)
    {
        Session = session;
        Cache = new RalroVia.App.View.RenderCache(session);
        View = new RalroVia.App.View.DocumentView(session, Cache);
        // The main window can be absent here; the view is then left unconfigured.
        App.Main?.Cmds.ConfigureView(View);
        ActiveView = View;
        Item = new TabViewItem
        {
            Header = session.DisplayName,
            IconSource = new ImageIconSource { ImageSource = Icons.Source("blank") },
        };
        Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Root.Children.Add(Ui.At(Banners, 0, 0));
        _views.Children.Add(View);
        _frame.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _frame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _frame.Children.Add(Ui.At(_views, 1, 1));
        Root.Children.Add(Ui.At(_frame, 0, 1));
        Item.Content = Root;
        Item.Tag = this;
        // The tab is selected before the menu opens, so menu commands act on this document and not
        // on the tab that was active before.
        Item.RightTapped += (_, e) =>
        {
            var win = App.Main;
            if (win is null) return;
            win.Select(this);
            win.Cmds.ShowMenu(Item, e.GetPosition(Item),
                Commands.ContextMenus.DocTab, null);
            e.Handled = true;
        };
    }

    /// <summary>Name with the unsaved marker.</summary>
    public string Title => (Session.Dirty ? "*" : "") + Session.DisplayName;

    public void UpdateHeader()
    {
        Item.Header = Title;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(Item,
            $"{Session.FilePath ?? Session.DisplayName}\n{L.F("doctab.tip", Session.Doc.PageCount)}" +
            (Session.Dirty ? " · " + L.T("doctab.unsaved") : ""));
    }

    /// <summary>Both views when split, so everything keyed off "the view" reaches both.</summary>
    public IEnumerable<RalroVia.App.View.DocumentView> Views =>
        View2 == null ? new[] { View } : new[] { View, View2 };

    /// <summary>
    /// Any mode other than "none" or "horizontal" is laid out as a vertical (side-by-side) split.
    /// </summary>
    public void SetSplit(string mode)
    {
        SplitMode = mode;
        // Rows, columns and children are cleared each time, so switching straight from one split
        // direction to the other does not leave stale tracks.
        _views.Children.Clear();
        _views.RowDefinitions.Clear();
        _views.ColumnDefinitions.Clear();
        // Turning the split off drops the second view and moves focus back to the first, so
        // ActiveView never points at a view that has been removed.
        if (mode == "none") { View2 = null; ActiveView = View; _views.Children.Add(View); return; }
        // The second view is kept across direction changes and shares the first view's render
        // cache, so pages already drawn are not rendered again.
        if (View2 == null)
        {
            View2 = new RalroVia.App.View.DocumentView(Session, Cache);
            App.Main?.Cmds.ConfigureView(View2);
            // The new view gets the current tool like the first one (a view without a tool takes no pointer input).
            App.Main?.Cmds.Tools.Apply(this);
        }
        var sep = new Border { Background = Theme.Brush("PaneBorder") };
        if (mode == "horizontal")
        {
            _views.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // A 4-pixel divider row sits between two equal star rows; in a 1004-pixel-tall area
            // each view gets 500.
            _views.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
            _views.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _views.Children.Add(Ui.At(View, 0, 0)); _views.Children.Add(Ui.At(sep, 0, 1)); _views.Children.Add(Ui.At(View2, 0, 2));
        }
        else
        {
            _views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            _views.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _views.Children.Add(Ui.At(View, 0, 0)); _views.Children.Add(Ui.At(sep, 1, 0)); _views.Children.Add(Ui.At(View2, 2, 0));
        }
        // The new pane opens at the page the first view is showing.
        View2!.GoToPage(View.CurrentPage, null, false);
    }

    /// <summary>An InfoBar placed above the document. Several can be open at
    /// once.</summary>
    public void AddBanner(string text, InfoBarSeverity severity,
                          string? actionLabel = null, Action? action = null)
    {
        var bar = new InfoBar { Message = text, Severity = severity, IsOpen = true,
                                IsClosable = true };
        if (actionLabel != null && action != null)
        {
            var b = new Microsoft.UI.Xaml.Controls.Button { Content = actionLabel };
            b.Click += (self, _1) => action();
            bar.ActionButton = b;
        }
        // The handler removes the bar from the stack on close, so closed banners do not pile up.
        bar.Closed += (self, _1) => Banners.Children.Remove(bar);
        Banners.Children.Add(bar);
    }
}
