/*
 * Shows the current document's bookmark outline as a tree and lets the user jump to destinations
 * and edit the outline from a toolbar, a context menu, the keyboard and drag-and-drop. Load reads
 * the outline on the PDFium thread into _roots, and Fill rebuilds the tree by wrapping each
 * BookmarkNode in an Item. Most edits change _roots in place, while a drag rebuilds it from the
 * tree. Save then refills the tree, writes the outline through _w.Cmds.Edit with an undo label,
 * and records the session version. _doc and _loadedVersion tie the cached outline to one document,
 * so Load can skip re-reading it when nothing has changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Panes;

public sealed class BookmarksPane : IPane
{
    private readonly MainWindow _w;
    /// <summary>
    /// Null when no document is open; every editing and navigation entry point returns early on
    /// null.
    /// </summary>
    private DocTab? _doc;
    public string Id => "bookmarks";
    public string Icon => "bookmark";
    public Microsoft.UI.Xaml.FrameworkElement View => _root;

    /// <summary>
    /// Dragging is enabled here; DragItemsCompleted then treats the tree's new order as the outline
    /// and writes it back.
    /// </summary>
    private readonly TreeView _tree = new()
              {
                  SelectionMode = TreeViewSelectionMode.Single, CanDragItems = true, CanReorderItems = true,
                  AllowDrop = true
              };
    private readonly Grid _root = new();
    /// <summary>
    /// Shares the tree's grid cell, so it overlays the tree; Fill sets its text only when the
    /// outline has no roots.
    /// </summary>
    private readonly TextBlock _empty = Ui.Text("", 12.5, "TextMuted", wrap: TextWrapping.Wrap);
    /// <summary>
    /// The Item contents in the tree hold these same BookmarkNode instances, so SelectedNode
    /// returns an object inside _roots that edits can change directly before calling Save.
    /// </summary>
    private List<BookmarkNode> _roots = [];
    /// <summary>
    /// -1 marks the cache as invalid; Load compares this with tab.Session.Version to decide whether
    /// to read the outline again.
    /// </summary>
    private int _loadedVersion = -1;

    public BookmarksPane(MainWindow w)
    {
        _w = w;
        _root.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });
        _root.RowDefinitions.Add(
            new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
        StackPanel row = Ui.Row(2, Ui.Flat(Icons.Image("add-bookmark"), () => AddBookmark(false), L.T("cmd.bm.add") + " (Ctrl+Shift+B)"),
                          Ui.Flat(Icons.Image("bookmark"), () => AddBookmark(true), L.T("bm.addchild") + " (Ctrl+Alt+Insert)"),
                          Ui.Flat(Icons.Image("rename"), () => Rename(), L.T("cmd.bm.rename") + " (F2)"),
                          Ui.Flat(Icons.Image("delete"), () => Delete(), L.T("cmd.bm.delete")),
                          Ui.Flat(Icons.Image("back"), () => Promote(), L.T("cmd.bm.promote") + " (Alt+Left)"),
                          Ui.Flat(Icons.Image("forward"), () => Demote(), L.T("cmd.bm.demote") + " (Alt+Right)"),
                          Ui.Flat(Icons.Image("bookmark-text"), () => _w.Commands.Execute("bm.fromtext"),
                                  L.T("cmd.bm.fromtext")));
        row.Margin = new Microsoft.UI.Xaml.Thickness(6, 0, 6, 4);
        _root.Children.Add(Ui.At(row, 0, 0));
        Grid body = new();
        body.Children.Add(_tree);
        _empty.Margin = new Microsoft.UI.Xaml.Thickness(12);
        body.Children.Add(_empty);
        _root.Children.Add(Ui.At(body, 0, 1));

        _tree.ItemInvoked += (_, e) =>
        {
            if (e.InvokedItem is TreeViewNode node && node.Content is Item it)
                Go(it.Node);
        };
        // The drag has already changed the tree's nodes, so FromTree copies that order back into
        // the model; the returned task is not awaited.
        _tree.DragItemsCompleted += (_, _) => SaveFromTree();
        _tree.KeyDown += OnKey;

        ApplyViewOptions();
        // The node under the pointer is selected first, so the menu actions, which all act on
        // SelectedNode, apply to the item that was right-clicked; has disables the entries that
        // need a selection.
        _tree.RightTapped += (_, e) =>
        {
            TreeViewNode? node = FindNode(e.OriginalSource as Microsoft.UI.Xaml.DependencyObject);
            if (node is not null) _tree.SelectedNode = node;
            bool has = SelectedNode() is not null;
            MenuFlyout menu = new();
            menu.Items.Add(Ui.MenuItem(L.T("bm.goto"), () =>
            {
                BookmarkNode? s = SelectedNode();
                if (s is not null)
                    Go(s);
            }, keys: "Enter", enabled: has));
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.add"), () => AddBookmark(false), "add-bookmark", "Ins"));
            menu.Items.Add(Ui.MenuItem(L.T("bm.addchild"), () => AddBookmark(true), "bookmark", "Ctrl+Ins"));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.delete"), () => Delete(), "delete", "Del", has));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.MenuItem(L.T("bm.expandall"), () => Expand(true)));
            menu.Items.Add(Ui.MenuItem(L.T("bm.collapseall"), () => Expand(false)));
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.rename"), () => Rename(), "rename", "F2", has));
            menu.Items.Add(Ui.MenuItem(L.T("bm.setdest"), () => SetDestination(), enabled: has));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.promote"), () => Promote(), "back", "Alt+Left", has));
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.demote"), () => Demote(), "forward", "Alt+Right", has));
            menu.Items.Add(Ui.MenuItem(L.T("bm.moveup"), () => MoveBy(-1), keys: "Alt+Up", enabled: has));
            menu.Items.Add(Ui.MenuItem(L.T("bm.movedown"), () => MoveBy(1), keys: "Alt+Down", enabled: has));
            menu.Items.Add(Ui.MenuItem(L.T("cmd.bm.sort"), () => Sort()));
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutSubItem io = new()
                                   {
                                       Text = L.T("bm.importexport")
                                   };
            // Each import/export entry is added only when its command is registered, and is
            // enabled according to CanExecute at the moment the menu opens.
            foreach (string id in new[] { "bm.importtext", "bm.exporttext" })
                if (_w.Commands.TryGet(id, out Commands.Command? c))
                    io.Items.Add(Ui.MenuItem(c.Label, () => _ = _w.Commands.Execute(id), c.Icon, c.Shortcut,
                                             _w.Commands.CanExecute(c)));
            menu.Items.Add(io);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(ViewOptionsMenu());
            menu.Items.Add(HighlightMenu());
            menu.ShowAt(_tree, e.GetPosition(_tree));
            e.Handled = true;
        };
    }

    /// <summary>
    /// Walks up the visual tree from the hit element to the enclosing TreeViewItem container;
    /// clicking empty space finds none and returns null, which keeps the current selection.
    /// </summary>
    private TreeViewNode? FindNode(Microsoft.UI.Xaml.DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is TreeViewItem tvi) return _tree.NodeFromContainer(tvi);
            d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d);
        }

        return null;
    }

    private void OnKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static Windows.UI.Core.CoreVirtualKeyStates KeyState(Windows.System.VirtualKey v) =>
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(v);
        // Modifier state is read from the keyboard source for the current thread at the time of
        // the event, not from the event arguments.
        bool alt = KeyState(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        bool ctrl = KeyState(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space:
            {
                BookmarkNode? n = SelectedNode();
                if (n is not null) Go(n);
                break;
            }
            case Windows.System.VirtualKey.Left when alt:
                Promote();
                break;
            case Windows.System.VirtualKey.Right when alt:
                Demote();
                break;
            case Windows.System.VirtualKey.Up when alt:
                MoveBy(-1);
                break;
            case Windows.System.VirtualKey.Down when alt:
                MoveBy(1);
                break;
            case Windows.System.VirtualKey.F2:
                Rename();
                break;
            case Windows.System.VirtualKey.Delete:
                Delete();
                break;
            // Insert alone adds a sibling after the selection; with Ctrl held it adds a child.
            case Windows.System.VirtualKey.Insert:
                AddBookmark(ctrl);
                break;
            // Other keys return before e.Handled is set, so the tree keeps its built-in handling,
            // such as arrow navigation.
            default: return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Clears any earlier destination highlight first, so at most one band is shown. A negative
    /// PageIndex means there is no page target; the node then opens its Uri if one is set, and
    /// otherwise does nothing.
    /// </summary>
    private void Go(BookmarkNode n)
    {
        if (_doc is null) return;
        DocumentView v = _doc.ActiveView;
        v.ClearDecorations("bmdest");
        if (n.PageIndex >= 0)
        {
            v.GoToPage(n.PageIndex, n.Y);
            if (Settings.Current.BookmarkHighlightDest)
            {
                PageGeometry g = _doc.Session.Doc.Geometry[n.PageIndex];
                // A missing Y counts as the page height, which is used as the top. The band is 28
                // units tall and ends at yTop: yTop 792 gives 764–792, while yTop 10 is clamped to
                // start at 0 and still spans 28.
                double yTop = n.Y ?? g.Height;
                v.SetDecorations("bmdest",
                                 [
                                     new Decoration
                                     {
                                         Group = "bmdest", Page = n.PageIndex,
                                         Rects = [new RectD(0, Math.Max(0, yTop - 28), g.Width, 28)],
                                         Fill = Theme.Brush("SelectionFill"),
                                         Stroke = Theme.Brush("Accent"), StrokeWidth = 1
                                     }
                                 ]);
            }
        }
        else if (n.Uri.Length > 0)
        {
            _w.Cmds.OpenUri(n.Uri);
        }
    }

    private MenuFlyoutSubItem ViewOptionsMenu()
    {
        Settings s = Settings.Current;
        MenuFlyoutSubItem m = new()
                              {
                                  Text = L.T("bm.viewoptions")
                              };
        MenuFlyoutSubItem sizes = new()
                                  {
                                      Text = L.T("bm.textsize")
                                  };
        foreach (string size in new[] { "small", "medium", "large" })
        {
            RadioMenuFlyoutItem it = new()
                                     {
                                         Text = L.T("bm.textsize." + size),
                                         IsChecked = s.BookmarkTextSize == size,
                                         GroupName = "bmsize"
                                     };
            // The chosen size is saved at once and applied to the tree right away, without
            // reloading the outline.
            it.Click += (_, _) =>
            {
                s.BookmarkTextSize = size;
                Settings.Save();
                ApplyViewOptions();
            };
            sizes.Items.Add(it);
        }

        m.Items.Add(sizes);
        m.Items.Add(Toggle("bm.followpage", s.BookmarkFollowPage, v => s.BookmarkFollowPage = v));
        m.Items.Add(Ui.MenuItem(L.T("bm.showcurrent"), ShowCurrent));
        foreach (string key in new[] { "bm.wrap", "bm.icons", "bm.contrast", "bm.markinvalid", "bm.infobar" })
            m.Items.Add(Ui.MenuItem(L.T(key) + " (" + L.T("ui.later") + ")", () =>
            {
            }, enabled: false));
        return m;

        // Shared by toggle items: it copies the item's new checked state into Settings through
        // set, saves, and reapplies the view options.
        ToggleMenuFlyoutItem Toggle(string key, bool value, Action<bool> set)
        {
            ToggleMenuFlyoutItem t = new()
                                     {
                                         Text = L.T(key),
                                         IsChecked = value
                                     };
            t.Click += (_, _) =>
            {
                set(t.IsChecked);
                Settings.Save();
                ApplyViewOptions();
            };
            return t;
        }
    }

    private MenuFlyoutSubItem HighlightMenu()
    {
        Settings s = Settings.Current;
        MenuFlyoutSubItem m = new()
                              {
                                  Text = L.T("bm.highlightdest")
                              };
        ToggleMenuFlyoutItem t = new()
                                 {
                                     Text = L.T("bm.highlightdest.on"),
                                     IsChecked = s.BookmarkHighlightDest
                                 };
        t.Click += (_, _) =>
        {
            s.BookmarkHighlightDest = t.IsChecked;
            Settings.Save();
            // Turning the option off removes the band now on screen; turning it on draws nothing
            // until the next Go.
            if (!t.IsChecked) _doc?.ActiveView.ClearDecorations("bmdest");
        };
        m.Items.Add(t);
        return m;
    }

    public void ExpandAll(bool open) => Expand(open);

    /// <summary>
    /// Any size other than small or large, including an unset value, falls back to 14.
    /// </summary>
    private void ApplyViewOptions() => _tree.FontSize = Settings.Current.BookmarkTextSize switch
                                                        {
                                                            "small" => 12, "large" => 16, _ => 14
                                                        };

    /// <summary>
    /// Picks the node with the largest PageIndex that is not past the current page. Because the
    /// comparison is strict, the first such node in pre-order wins ties, and nodes with a negative
    /// PageIndex are never chosen. Example: bookmarks on pages 0, 4 and 9 with page 6 showing
    /// select the page-4 node.
    /// </summary>
    private void ShowCurrent()
    {
        if (_doc is null) return;
        int page = _doc.ActiveView.CurrentPage;
        TreeViewNode? best = null;
        int bestPage = -1;

        void Walk(IList<TreeViewNode> nodes)
        {
            foreach (TreeViewNode node in nodes)
            {
                if (node.Content is Item it && it.Node.PageIndex <= page && it.Node.PageIndex > bestPage)
                {
                    best = node;
                    bestPage = it.Node.PageIndex;
                }

                Walk(node.Children);
            }
        }

        Walk(_tree.RootNodes);
        if (best is null) return;
        // Ancestors are expanded so the chosen node can get a container; if none is realized yet,
        // ContainerFromNode returns null and no scrolling happens.
        for (TreeViewNode? p = best.Parent; p is not null; p = p.Parent)
            p.IsExpanded = true;
        _tree.SelectedNode = best;
        if (_tree.ContainerFromNode(best) is TreeViewItem tvi) tvi.StartBringIntoView();
    }

    public void SetDocument(DocTab? tab)
    {
        // The cached outline belongs to one document; versions of two documents can be equal.
        if (tab != _doc) _loadedVersion = -1;
        _doc = tab;
        // Fire-and-forget; Load itself discards the result if the document changes while it runs.
        _ = Load();
    }

    public List<BookmarkNode> Roots => _roots;

    /// <summary>
    /// Clears the tree at once so stale entries never show. Unless force is set, the cached _roots
    /// is reused when the version still matches, but an empty cached outline is always read again.
    /// </summary>
    public async Task Load(bool force = false)
    {
        DocTab? tab = _doc;
        _tree.RootNodes.Clear();
        if (tab is null) { _empty.Text = ""; return; }
        if (!force && _loadedVersion == tab.Session.Version && _roots.Count > 0)
        {
            Fill();
            return;
        }

        PdfiumDocument doc = tab.Session.Doc;
        // Bookmarks are read on the PDFium thread; the tab is captured first so the result is
        // dropped when another document became current while the load ran.
        List<BookmarkNode> roots = await PdfiumThread.Run(() => doc.Bookmarks());
        if (!ReferenceEquals(_doc, tab)) return;
        _roots = roots;
        // Recording the version together with the new roots lets the next non-forced Load reuse
        // them.
        _loadedVersion = tab.Session.Version;
        Fill();
    }

    /// <summary>
    /// Rebuilds every node from _roots; expansion comes from each node's Open flag, so expansion
    /// changed only in the tree is lost unless it was first copied back.
    /// </summary>
    private void Fill()
    {
        _tree.RootNodes.Clear();
        foreach (BookmarkNode r in _roots)
            _tree.RootNodes.Add(Node(r));
        _empty.Text = _roots.Count == 0 ? L.T("bm.empty") : "";
    }

    /// <summary>
    /// Recursive, so the tree has the same depth as the outline; each Item holds the original
    /// BookmarkNode, not a copy.
    /// </summary>
    private static TreeViewNode Node(BookmarkNode b)
    {
        TreeViewNode n = new()
                         {
                             Content = new Item(b), IsExpanded = b.Open
                         };
        foreach (BookmarkNode c in b.Children)
            n.Children.Add(Node(c));
        return n;
    }

    private BookmarkNode? SelectedNode() => (_tree.SelectedNode?.Content as Item)?.Node;

    /// <summary>
    /// Builds a deep copy in tree order. Title, PageIndex, Y and Uri come from the model node, and
    /// Open comes from the tree's current IsExpanded, so the expansion the user set is kept when
    /// saving.
    /// </summary>
    private List<BookmarkNode> FromTree()
    {
        BookmarkNode Copy(TreeViewNode t)
        {
            BookmarkNode src = ((Item)t.Content).Node;
            BookmarkNode dst = new()
                               {
                                   Title = src.Title,
                                   PageIndex = src.PageIndex,
                                   Y = src.Y, Uri = src.Uri,
                                   Open = t.IsExpanded
                               };
            foreach (TreeViewNode c in t.Children)
                dst.Children.Add(Copy(c));
            return dst;
        }

        return _tree.RootNodes.Select(Copy).ToList();
    }

    private async Task SaveFromTree() => await Save(FromTree());

    /// <summary>
    /// The tab is captured before the edit so the write goes to the document that was current when
    /// the edit began. The model and tree are updated before the write, and the version is recorded
    /// only after Edit finishes, so a later non-forced Load treats the written outline as current.
    /// </summary>
    private async Task Save(List<BookmarkNode> roots)
    {
        DocTab? tab = _doc;
        if (tab is null) return;
        _roots = roots;
        Fill();
        await _w.Cmds.Edit(L.T("undo.bookmarks"), b => Bookmarks.Write(b, roots), new ChangeInfo { Bookmarks = true }, tab);
        _loadedVersion = tab.Session.Version;
    }

    /// <summary>
    /// Depth-first search by reference, not by value. It returns the list that holds the target and
    /// the target's index so callers can insert or remove in place, or null when the target is not
    /// in the outline.
    /// </summary>
    private static (List<BookmarkNode> list, int index)? Locate(List<BookmarkNode> roots, BookmarkNode target)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            if (ReferenceEquals(roots[i], target)) return (roots, i);
            (List<BookmarkNode> list, int index)? r = Locate(roots[i].Children, target);
            if (r is not null) return r;
        }

        return null;
    }

    /// <summary>
    /// Returns null both for a root-level node and for a node that is not found; Promote treats
    /// either case as nothing to do.
    /// </summary>
    private static BookmarkNode? ParentOf(List<BookmarkNode> roots, BookmarkNode target,
                                          BookmarkNode? parent = null)
    {
        foreach (BookmarkNode n in roots)
        {
            if (ReferenceEquals(n, target)) return parent;
            BookmarkNode? r = ParentOf(n.Children, target, n);
            if (r is not null) return r;
        }

        return null;
    }

    /// <summary>
    /// A supplied title skips the dialog. The dialog's default text uses a 1-based page number, so
    /// CurrentPage 2 passes 3. Blank input or a cancelled dialog adds nothing.
    /// </summary>
    public async Task AddBookmark(bool child, string? title = null)
    {
        DocTab? tab = _doc;
        if (tab is null) return;
        DocumentView v = tab.ActiveView;
        string? t = title ??
                    await Dialogs.Input(L.T("cmd.bm.add"), L.T("bm.title"), L.F("bm.defaulttitle", v.CurrentPage + 1));
        if (string.IsNullOrWhiteSpace(t)) return;
        // The new bookmark points to the top of the page that is showing.
        PageGeometry g = tab.Session.Doc.Geometry[v.CurrentPage];
        BookmarkNode n = new()
                         {
                             Title = t.Trim(),
                             PageIndex = v.CurrentPage,
                             Y = g.Top
                         };
        List<BookmarkNode> roots = _roots;
        BookmarkNode? sel = SelectedNode();
        // With nothing selected the bookmark goes at the end of the roots; as a child it goes last
        // under the selection, which is opened so it shows after Fill; otherwise it goes right
        // after the selection in that node's own list.
        if (sel is null) roots.Add(n);
        else if (child)
        {
            sel.Children.Add(n);
            sel.Open = true;
        }
        else
        {
            (List<BookmarkNode> list, int i)? loc = Locate(roots, sel);
            // If the selection is not found in _roots, nothing is inserted, but Save still runs.
            if (loc is var (list, i)) list.Insert(i + 1, n);
        }

        await Save(roots);
    }

    public async Task Rename()
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null) return;
        string? t = await Dialogs.Input(L.T("cmd.bm.rename"), L.T("bm.title"), sel.Title);
        if (string.IsNullOrWhiteSpace(t)) return;
        sel.Title = t.Trim();
        await Save(_roots);
    }

    /// <summary>
    /// Moves the selected bookmark to the top of the current page, keeping its title and position
    /// in the outline.
    /// </summary>
    private async Task SetDestination()
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null || _doc is null) return;
        sel.PageIndex = _doc.ActiveView.CurrentPage;
        sel.Y = _doc.Session.Doc.Geometry[sel.PageIndex].Top;
        await Save(_roots);
    }

    /// <summary>
    /// Removing the node from its list also drops its whole subtree.
    /// </summary>
    public async Task Delete()
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null) return;
        if (Locate(_roots, sel) is var (list, i)) list.RemoveAt(i);
        await Save(_roots);
    }

    /// <summary>
    /// Moves the selection out one level so it follows its former parent. Example: with A
    /// containing [B, C], promoting B leaves A containing [C] and puts B right after A. The parent
    /// is located after the removal, and the ! relies on ParentOf having found that parent inside
    /// _roots.
    /// </summary>
    public async Task Promote()
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null) return;
        BookmarkNode? parent = ParentOf(_roots, sel);
        if (parent is null) return;
        parent.Children.Remove(sel);
        (List<BookmarkNode> list, int i) = Locate(_roots, parent)!.Value;
        list.Insert(i + 1, sel);
        await Save(_roots);
    }

    /// <summary>
    /// Makes the selection the last child of its previous sibling and opens that sibling; the first
    /// item in any list has no previous sibling and stays where it is.
    /// </summary>
    public async Task Demote()
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null || Locate(_roots, sel) is not var (list, i) || i == 0) return;
        list.RemoveAt(i);
        list[i - 1].Children.Add(sel);
        list[i - 1].Open = true;
        await Save(_roots);
    }

    /// <summary>
    /// Swaps the selection with a neighbour in the same list only, so it never changes level.
    /// Example: index 0 with d = -1 gives j = -1, and the method returns without saving.
    /// </summary>
    private async Task MoveBy(int d)
    {
        BookmarkNode? sel = SelectedNode();
        if (sel is null || Locate(_roots, sel) is not var (list, i)) return;
        int j = i + d;
        if (j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        await Save(_roots);
    }

    public async Task Sort()
    {
        Bookmarks.Sort(_roots);
        await Save(_roots);
    }

    /// <summary>
    /// Changes only the tree nodes' IsExpanded; the model's Open flags are updated only when a
    /// later drag save copies the tree back.
    /// </summary>
    private void Expand(bool on)
    {
        void Walk(IList<TreeViewNode> nodes)
        {
            foreach (TreeViewNode n in nodes)
            {
                n.IsExpanded = on;
                Walk(n.Children);
            }
        }

        Walk(_tree.RootNodes);
    }

    /// <summary>
    /// When append is true, the incoming roots follow the existing ones in a new list; otherwise
    /// they replace the outline outright.
    /// </summary>
    public async Task Replace(List<BookmarkNode> roots, bool append)
    {
        if (append) roots = [.. _roots, .. roots];
        await Save(roots);
    }

    /// <summary>
    /// Structure changes can shift page indexes, so they force a fresh read just like bookmark
    /// changes do.
    /// </summary>
    public void OnDocumentChanged(ChangeInfo change)
    {
        if (change.Structure || change.Bookmarks)
            _ = Load(true);
    }

    public void OnPageChanged()
    {
        if (Settings.Current.BookmarkFollowPage)
            ShowCurrent();
    }

    /// <summary>
    /// A non-forced load, so showing the pane again reuses the cache when the version is unchanged.
    /// </summary>
    public void OnShown() => _ = Load();

    /// <summary>
    /// Wraps each BookmarkNode as TreeView content; ToString supplies the title shown by the tree's
    /// default item template.
    /// </summary>
    private sealed class Item(BookmarkNode n)
    {
        public BookmarkNode Node { get; } = n;
        public override string ToString() => Node.Title;
    }
}
