/*
 * Shows a document's pages as a resizable, selectable and reorderable grid of thumbnails, with a
 * toolbar and a context menu that run page commands. Each grid item is a zero-based page index;
 * the item container builds its image size, label and tooltip from the page geometry and labels,
 * and takes its picture from the tab's preview cache. SetDocument, OnDocumentChanged and
 * OnPageChanged keep the grid in step with the active tab. A drag that moves items becomes one
 * undoable reorder edit. While the code itself moves the selection, the _syncing flag stops the
 * window's state from being refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.App.Commands;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Panes;

public sealed class ThumbnailsPane : IPane
{
    private readonly MainWindow _w;
    private readonly GridView _list;
    /// <summary>
    /// Holds page indices 0..PageCount-1. After a drag it holds the same indices in their new order
    /// until the reorder edit rebuilds it.
    /// </summary>
    private readonly ObservableCollection<int> _items = new();
    private readonly Grid _root = new();
    private readonly Slider _size;
    private DocTab? _doc;
    /// <summary>
    /// True while OnPageChanged changes the selection, so that SelectionChanged does not call
    /// RefreshState for a selection the code made itself.
    /// </summary>
    private bool _syncing;

    public string Id => "thumbs";
    public string Icon => "thumbnails";
    public FrameworkElement View => _root;

    /// <summary>
    /// OnContainer relies on this shape: a StackPanel whose first child is a Border holding the
    /// Image and whose second child is the TextBlock.
    /// </summary>
    private const string Template = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <StackPanel Padding="4" Spacing="3" HorizontalAlignment="Center">
            <Border BorderThickness="1" BorderBrush="#8a929c" Background="White" HorizontalAlignment="Center">
              <Image Stretch="Uniform"/>
            </Border>
            <TextBlock FontSize="11" HorizontalAlignment="Center"/>
          </StackPanel>
        </DataTemplate>
        """;

    public ThumbnailsPane(MainWindow w)
    {
        _w = w;
        _list = new GridView
        {
            ItemsSource = _items,
            SelectionMode = ListViewSelectionMode.Multiple,
            CanReorderItems = true,
            AllowDrop = true,
            CanDragItems = true,
            IsItemClickEnabled = true,
            ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(Template),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _list.ContainerContentChanging += OnContainer;
        _list.ItemClick += (_, e) =>
        {
            // The clicked item is the page index, so it can go straight to GoToPage.
            if (e.ClickedItem is int p) _doc?.ActiveView.GoToPage(p);
        };
        _list.SelectionChanged += (_, _) =>
        {
            if (!_syncing) _w.RefreshState();
        };
        _list.DragItemsCompleted += OnReordered;
        _list.RightTapped += (_, e) =>
        {
            // Right-clicking an unselected thumbnail selects that one first.
            if (e.OriginalSource is FrameworkElement fe && fe.DataContext is int p
                && !_list.SelectedItems.Contains(p))
            { _list.SelectedItems.Clear(); _list.SelectedItems.Add(p); }
            var menu = PageMenu();
            menu.ShowAt(_list, e.GetPosition(_list));
            e.Handled = true;
        };
        _list.KeyDown += (_, e) =>
        {
            // Delete goes through the same command as the toolbar button, so it acts on the
            // current multi-selection.
            if (e.Key == Windows.System.VirtualKey.Delete)
            { _w.Commands.Execute("pages.delete"); e.Handled = true; }
        };

        // The value is the thumbnail width in pixels. Moving the slider rebuilds the item list so
        // that every container is sized again.
        _size = new Slider { Minimum = 80, Maximum = 260, Value = 140, Width = 140, Margin = new Thickness(8, 0, 8, 0) };
        _size.ValueChanged += (_, _) => Relayout();

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var tools = Ui.Row(4,
            Ui.Flat(Icons.Image("insert-pages", 16), () => _w.Commands.Execute("pages.insertfile"), L.T("cmd.pages.insertfile")),
            Ui.Flat(Icons.Image("delete-pages", 16), () => _w.Commands.Execute("pages.delete"), L.T("cmd.pages.delete")),
            Ui.Flat(Icons.Image("rotate-ccw", 16), () => _w.Commands.Execute("pages.rotateccw"), L.T("cmd.pages.rotateccw")),
            Ui.Flat(Icons.Image("rotate-cw", 16), () => _w.Commands.Execute("pages.rotatecw"), L.T("cmd.pages.rotatecw")),
            Ui.Flat(Icons.Image("extract-pages", 16), () => _w.Commands.Execute("pages.extract"), L.T("cmd.pages.extract")),
            _size);
        tools.Margin = new Thickness(6, 0, 6, 4);

        _root.Children.Add(Ui.At(tools, 0, 0));
        _root.Children.Add(Ui.At(_list, 0, 1));
    }

    private MenuFlyout PageMenu() =>
        _w.Cmds.BuildMenu(ContextMenus.Thumbnails, id => id switch
        {
            "@thumbselect" => new MenuFlyoutItemBase[]
            {
                new MenuFlyoutSubItem { Text = L.T("thumbs.select"), Items =
                {
                    Ui.MenuItem(L.T("thumbs.all"), () => _list.SelectAll(), null, "Ctrl+A", true),
                    Ui.MenuItem(L.T("thumbs.withcomments"), () => SelectWithComments(), null, null, true),
                    Ui.MenuItem(L.T("thumbs.portrait"), () => SelectOrientation(false), null, null, true),
                    Ui.MenuItem(L.T("thumbs.landscape"), () => SelectOrientation(true), null, null, true),
                    Ui.MenuItem(L.T("thumbs.odd"), () => SelectWhere(p => p % 2 == 0), null, null, true),
                    Ui.MenuItem(L.T("thumbs.even"), () => SelectWhere(p => p % 2 == 1), null, null, true),
                    new MenuFlyoutSeparator(),
                    Ui.MenuItem(L.T("thumbs.invert"), Invert, null, "Num *", true)
                }}
            },
            "@thumbzoom" => new MenuFlyoutItemBase[]
            {
                Ui.MenuItem(L.T("thumbs.zoomin"), () => _size.Value = Math.Min(_size.Maximum, _size.Value + 30), "zoom-in", "Num +", true),
                Ui.MenuItem(L.T("thumbs.zoomout"), () => _size.Value = Math.Max(_size.Minimum, _size.Value - 30), "zoom-out", "-", true)
            },
            _ => System.Array.Empty<MenuFlyoutItemBase>()
        });

    // ------------------------------------------------------ selection helpers

    private void SelectOrientation(bool landscape)
    {
        var geo = _doc?.Session.Doc.Geometry;
        if (geo == null) return;
        // Pages beyond the known geometry are skipped. A page counts as landscape only when its
        // width is strictly greater than its height, so a square page is treated as portrait.
        SelectWhere(p => p < geo.Count && (geo[p].Width > geo[p].Height) == landscape);
    }

    private void SelectWhere(Func<int, bool> f)
    {
        // Replaces the selection instead of adding to it, so each select command gives the exact
        // set its filter matches.
        _list.SelectedItems.Clear();
        foreach (var p in _items.Where(f)) _list.SelectedItems.Add(p);
    }

    private void Invert()
    {
        // The current selection is copied to a set before SelectWhere clears it, so the inverse is
        // computed from the old selection.
        var sel = _list.SelectedItems.OfType<int>().ToHashSet();
        SelectWhere(p => !sel.Contains(p));
    }

    private async Task SelectWithComments()
    {
        if (_doc == null) return;
        var doc = _doc.Session.Doc;
        // Annotations are read on the Pdfium thread. Link annotations are markup-free here, so a
        // page that has only links is not selected.
        var pages = await PdfiumThread.Run(() => Enumerable.Range(0, doc.PageCount)
            .Where(p => doc.Annotations(p).Any(a => a.IsMarkup && a.Subtype != AnnotSubtype.Link))
            .ToHashSet());
        SelectWhere(pages.Contains);
    }

    /// <summary>Pages the user picked, normalised to page order.</summary>
    public List<int> SelectedPages() =>
        _list.SelectedItems.OfType<int>().OrderBy(p => p).ToList();

    /// <summary>
    /// If the tab is the same one and the page count has not changed, only the active page is
    /// synced. Otherwise the grid is rebuilt.
    /// </summary>
    public void SetDocument(DocTab? tab)
    {
        if (ReferenceEquals(_doc, tab) && _items.Count == (tab?.Session.Doc.PageCount ?? 0))
        { OnPageChanged(); return; }
        _doc = tab;
        Rebuild();
    }

    private void Rebuild()
    {
        _items.Clear();
        if (_doc == null) return;
        for (int i = 0; i < _doc.Session.Doc.PageCount; i++) _items.Add(i);
        RefreshLabels();
        OnPageChanged();
    }

    /// <summary>
    /// Page labels by index, filled in the background by RefreshLabels. The list may be shorter
    /// than the item count until it arrives, so OnContainer checks the bounds.
    /// </summary>
    private List<string> _labels = new();

    public void RefreshLabels()
    {
        if (_doc == null) return;
        var doc = _doc.Session.Doc;
        // Labels are computed on the Pdfium thread and stored on the UI context. Relayout then
        // re-realises the containers so the new labels appear.
        PdfiumThread.Run(() => Enumerable.Range(0, doc.PageCount)
            .Select(doc.PageLabel).ToList())
            .ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion) { _labels = t.Result; Relayout(); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Clearing and re-adding the same indices forces every container to go through OnContainer
    /// again, which applies the new width. OnPageChanged then syncs the selection and the scroll
    /// position with the active page.
    /// </summary>
    private void Relayout()
    {
        // Refresh item sizes when the zoom slider moves.
        var copy = _items.ToList();
        _items.Clear();
        foreach (var i in copy) _items.Add(i);
        OnPageChanged();
    }

    private void OnContainer(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.Item is not int page || _doc == null) return;
        if (args.ItemContainer.ContentTemplateRoot is not StackPanel sp || sp.Children.Count < 2) return;
        var border = (Border)sp.Children[0];
        var img = (Image)border.Child;
        var label = (TextBlock)sp.Children[1];

        // The index is clamped to the last page so that a stale container cannot read past the
        // geometry.
        var geo = _doc.Session.Doc.Geometry[Math.Min(page, _doc.Session.Doc.PageCount - 1)];
        double w = _size.Value;
        // Height follows the page's aspect ratio and is capped at 1.5 times the width. A 612×792
        // page at width 140 gives a height of about 181, which is under the cap of 210. A 100×400
        // page would give 560, so the height is set to 210 and the width shrinks to 52.5.
        double h = w * geo.Height / Math.Max(1, geo.Width);
        if (h > w * 1.5) { h = w * 1.5; w = h * geo.Width / Math.Max(1, geo.Height); }
        img.Width = w;
        img.Height = h;

        // The page number is 1-based, with a differing label added in parentheses. Index 1
        // labelled "ii" shows "2 (ii)", while index 1 labelled "2" shows just "2".
        string pageNo = page < _labels.Count && _labels[page].Length > 0 && _labels[page] != (page + 1).ToString()
            ? $"{page + 1} ({_labels[page]})" : (page + 1).ToString();
        label.Text = pageNo;
        ToolTipService.SetToolTip(args.ItemContainer,
            L.F("thumbs.tip", pageNo, StatusBar.FormatLength(geo.Width) + " × " + StatusBar.FormatLength(geo.Height) + " " + Settings.Current.Units));

        var cache = _doc.Cache;
        var cached = cache.CachedPreview(page, 0, RenderOptions.Annotations);
        // A cached annotated preview is final and shown at once. Otherwise any cached preview of
        // the page is shown as a placeholder while a fresh render is requested.
        img.Source = cached ?? (ImageSource?)cache.AnyPreview(page, 0);
        if (cached != null) return;

        var cts = new CancellationTokenSource();
        args.RegisterUpdateCallback((_, a) =>
        {
            // The render is cancelled only when this container goes into the recycle queue, not on
            // other update phases.
            if (a.InRecycleQueue) cts.Cancel();   // only cancel re-realisation candidates
        });
        cache.PreviewAsync(page, 0, RenderOptions.Annotations, WorkPriority.Visible, cts.Token)
            .ContinueWith(task =>
            {
                // Containers are recycled, so the image is set only if this container still shows
                // the same page.
                if (task.Status == TaskStatus.RanToCompletion && task.Result != null
                    && sp.DataContext is int p && p == page)
                    img.Source = task.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async void OnReordered(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        if (_doc == null || args.DropResult != Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move)
            return;
        // A Move drop leaves _items in the new order of the original indices. For example,
        // dragging index 2 to the front of a three-page document gives [2,0,1]. An unchanged
        // 0..n-1 sequence means nothing moved.
        var order = _items.ToList();
        if (order.SequenceEqual(Enumerable.Range(0, order.Count))) return;
        var d = _doc;
        // The reorder runs as one undoable edit reported as ChangeInfo.All, which leads to a
        // rebuild through OnDocumentChanged.
        await _w.Cmds.Edit(L.T("undo.movepages"), b => PageOps.Reorder(b, order), ChangeInfo.All, d);
    }

    // --------------------------------------------------------------- IPane

    public void OnDocumentChanged(ChangeInfo change)
    {
        if (_doc == null) return;
        // A structural change, or any mismatch in page count, rebuilds the whole list because the
        // indices are no longer valid.
        if (change.Structure || _items.Count != _doc.Session.Doc.PageCount) { Rebuild(); return; }
        // Only refresh touched thumbnails; re-request each realised container.
        foreach (int p in change.Pages)
        {
            // Item index equals page index here. ContainerFromIndex yields nothing for unrealised
            // items, and those get a fresh preview from OnContainer when they are realised.
            if (_list.ContainerFromIndex(p) is GridViewItem gvi
                && gvi.ContentTemplateRoot is StackPanel sp && sp.Children[0] is Border b && b.Child is Image img)
            {
                _doc.Cache.PreviewAsync(p, 0, RenderOptions.Annotations, WorkPriority.Visible, default)
                    .ContinueWith(task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                            img.Source = task.Result;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }

    public void OnPageChanged()
    {
        if (_doc == null) return;
        int p = _doc.ActiveView.CurrentPage;
        // Does nothing when the active page is outside the current items, such as when the page
        // count has just changed.
        if (p < 0 || p >= _items.Count) return;
        _syncing = true;
        // Preserve a multi-selection of pages (for commands) when tabs switch;
        // only collapse to the active page when nothing/one is selected.
        if (_list.SelectedItems.Count <= 1) { _list.SelectedItems.Clear(); _list.SelectedItems.Add(p); }
        // Scrolls to the active page even when an existing multi-selection is kept.
        _list.ScrollIntoView(p);
        _syncing = false;
    }

    /// <summary>
    /// Syncs the selection and scroll position each time the pane becomes visible, because page
    /// changes may have happened while it was hidden.
    /// </summary>
    public void OnShown() => OnPageChanged();
}
