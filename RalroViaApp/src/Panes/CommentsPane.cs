/*
 * Lists the markup annotations of the current document in a grouped, searchable, filterable and
 * sortable list pane. Load reads every page's annotations on the Pdfium worker thread, caches them
 * in _all with the session version, rebuilds the filter choices and calls Fill. Fill derives the
 * visible rows from that cache alone, so search, sort, filter and grouping changes never re-read
 * the document. Selection flows both ways: OnSelected pushes list picks to the active view, and
 * SyncSelection mirrors the document's selected annotations back while _syncing makes OnSelected
 * ignore the resulting events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Commands;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Panes;

/// Kommentarliste des Dokuments.
public sealed class CommentsPane : IPane
{
    private readonly MainWindow _w;
    private readonly Grid _root = new();
    /// <summary>
    /// Multiple selection lets several annotations go to SetSelection in one call.
    /// </summary>
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Multiple };
    private readonly TextBox _search = new() { PlaceholderText = L.T("comments.search") };
    private readonly ComboBox _sort = new() { MinWidth = 120 };
    private readonly ComboBox _filter = new() { MinWidth = 120 };
    private readonly TextBlock _count = Ui.Text("", 11.5, "TextMuted");
    private DocTab? _doc;
    /// <summary>
    /// Cache of all markup annotations, replies included; Fill, StateOf and Item all read from it.
    /// </summary>
    private List<AnnotInfo> _all = new();
    /// <summary>
    /// Session version the cache was read at; -1 means nothing is cached, so the next Load always
    /// reads.
    /// </summary>
    private int _version = -1;
    /// <summary>
    /// Set only inside SyncSelection, so programmatic selection changes are not echoed back to the
    /// view.
    /// </summary>
    private bool _syncing;

    // "Show/Group by"-Optionen.
    private static readonly string[] Groups = { "page", "type", "modified", "author", "color", "subject", "status" };
    private static readonly string[] Shows = { "subjects", "authors", "dates", "statuses", "colors", "compact", "wrap" };
    /// <summary>
    /// Reads and writes Settings.Current each time, so the grouping persists once Settings.Save
    /// runs.
    /// </summary>
    private static string Group { get => Settings.Current.CommentsGroup; set => Settings.Current.CommentsGroup = value; }
    /// <summary>
    /// Returns the settings set itself, so the show toggles mutate it directly before saving.
    /// </summary>
    private static HashSet<string> ShowSet => Settings.Current.CommentsShow;
    /// <summary>
    /// Author and status filter entries carry these localized prefixes; Fill tells them apart from
    /// type entries by StartsWith.
    /// </summary>
    private static string AuthorPrefix => L.T("csv.author") + ": ";
    private static string StatePrefix => L.T("ann.status") + ": ";

    public CommentsPane(MainWindow w)
    {
        _w = w;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Kommentarbefehle.
        var bar = Ui.Row(2, Ui.Flat(Icons.Image("prev-comment", 16), () => _w.Commands.Execute("comments.prev"), L.T("cmd.comments.prev")),
            Ui.Flat(Icons.Image("next-comment", 16), () => _w.Commands.Execute("comments.next"), L.T("cmd.comments.next")),
            Ui.Flat(Icons.Image("reply", 16), () => _w.Commands.Execute("comments.reply"), L.T("cmd.comments.reply")),
            Ui.Flat(Icons.Image("delete", 16), () => _w.Commands.Execute("comments.deletesel"), L.T("cmd.comments.deletesel")),
            Ui.Flat(Icons.Image("summarize", 16), () => _w.Commands.Execute("comments.summarize"), L.T("cmd.comments.summarize")),
            Ui.Flat(Icons.Image("import", 16), () => _w.Commands.Execute("comments.import"), L.T("cmd.comments.import")),
            Ui.Flat(Icons.Image("export", 16), () => _w.Commands.Execute("comments.export"), L.T("cmd.comments.export")),
            OptionsButton());
        bar.Margin = new Thickness(6, 0, 6, 4);
        _root.Children.Add(Ui.At(bar, 0));

        // Sortier- und Filterleiste.
        foreach (var k in new[] { "comments.sort.page", "comments.sort.date", "comments.sort.author", "comments.sort.type" })
            _sort.Items.Add(L.T(k));
        _sort.SelectedIndex = 0;
        _filter.Items.Add(L.T("comments.filter.all"));
        _filter.SelectedIndex = 0;
        // All three controls only re-run Fill over the cached list.
        _sort.SelectionChanged += (_, _) => Fill();
        _filter.SelectionChanged += (_, _) => Fill();
        _search.TextChanged += (_, _) => Fill();
        var find = Ui.Col(4, _search, Ui.Row(6, _sort, _filter), _count);
        find.Margin = new Thickness(8, 0, 8, 6);
        _root.Children.Add(Ui.At(find, 1));

        _root.Children.Add(Ui.At(_list, 2));
        _list.SelectionChanged += (_, _) => OnSelected();
        _list.DoubleTapped += (_, _) =>
        {
            // Group header rows have no AnnotInfo Tag, so double-tapping one does nothing.
            if (_list.SelectedItem is ListViewItem li && li.Tag is AnnotInfo a && _doc != null)
                _w.Cmds.EditAnnot(_doc.ActiveView, a);
        };
        // Rechtsklick: das Listenelement unter dem Zeiger wählen, dann das Kontextmenü darauf.
        _list.RightTapped += (_, e) =>
        {
            // The item is taken from DataContext or, failing that, by walking up the visual tree;
            // an already selected item keeps a multi-selection intact. State is refreshed after
            // the selection change and before the menu opens.
            if (e.OriginalSource is FrameworkElement fe && fe.DataContext is ListViewItem li && !li.IsSelected)
                _list.SelectedItem = li;
            else if (FindItem(e.OriginalSource as DependencyObject) is ListViewItem cur && !cur.IsSelected)
                _list.SelectedItem = cur;
            _w.RefreshState();
            _w.Cmds.ShowMenu(_list, e.GetPosition(_list), ContextMenus.CommentPane);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Returns null when the pointer was not over any list item, for example on empty space below
    /// the rows.
    /// </summary>
    private static ListViewItem? FindItem(DependencyObject? d)
    {
        while (d != null) { if (d is ListViewItem li) return li; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d); }
        return null;
    }

    public void SetDocument(DocTab tab)
    {
        // The cached list belongs to one document; versions of two documents can be equal.
        if (tab != _doc) _version = -1;
        _doc = tab;
        // Fire-and-forget; a stale result is discarded inside Load.
        _ = Load();
    }

    /// <summary>
    /// force skips the version check, for changes made to the same document.
    /// </summary>
    private async Task Load(bool force = false)
    {
        var tab = _doc;
        if (tab == null) { _list.Items.Clear(); _count.Text = ""; return; }
        // Cache: bei unverändertem Dokument nicht neu laden.
        if (!force && _version == tab.Session.Version) { Fill(); return; }
        // The document is captured here so the worker lambda does not read _doc, which may change
        // during the await.
        var doc = tab.Session.Doc;
        var all = await PdfiumThread.Run(() =>
        {
            var list = new List<AnnotInfo>();
            // Popups are excluded; reply annotations stay in the list because status and reply
            // display depend on them.
            for (int p = 0; p < doc.PageCount; p++)
                list.AddRange(doc.Annotations(p).Where(a => a.IsMarkup && a.Subtype != AnnotSubtype.Popup));
            return list;
        }, WorkPriority.Interactive);
        // A read for a document that is no longer current is dropped.
        if (!ReferenceEquals(_doc, tab)) return;
        _all = all;
        _version = tab.Session.Version;
        // Filterliste neu aufbauen, die bisherige Auswahl erhalten.
        var types = _all.Select(a => a.Subtype).Distinct().ToList();
        var authors = _all.Select(a => a.Author).Where(a => a.Length > 0).Distinct().ToList();
        var prevFilter = _filter.SelectedItem as string;
        _filter.Items.Clear();
        _filter.Items.Add(L.T("comments.filter.all"));
        foreach (var t in types) _filter.Items.Add(L.T("annot." + t.ToString().ToLowerInvariant()));
        foreach (var a in authors) _filter.Items.Add(AuthorPrefix + a);
        foreach (var s in new[] { "accepted", "rejected", "cancelled", "completed" })
            _filter.Items.Add(StatePrefix + L.T("status." + s));
        // The old entry is restored by string equality; if it vanished, for example an author with
        // no remaining comments, the filter falls back to "all".
        _filter.SelectedItem = prevFilter != null && _filter.Items.Contains(prevFilter) ? prevFilter : _filter.Items[0];
        Fill();
    }

    /// <summary>
    /// An annotation's status is the State of the last reply in _all on the same page whose
    /// InReplyTo is its Index and whose State is non-empty; "" when there is none.
    /// </summary>
    private string StateOf(AnnotInfo a) => _all.Where(x => x.Page == a.Page && x.InReplyTo == a.Index && x.State.Length > 0)
        .LastOrDefault()?.State ?? "";

    /// Options button: one menu holds the grouping, the show items and the comment commands.
    private FrameworkElement OptionsButton()
    {
        var b = new DropDownButton { Content = Icons.Image("settings", 16), Padding = new Thickness(6, 3, 6, 3),
            Background = Theme.Brush("Transparent"), BorderThickness = new Thickness(0) };
        ToolTipService.SetToolTip(b, L.T("comments.options"));
        var f = new MenuFlyout();
        // The menu is rebuilt on every opening so check marks and command enablement reflect the
        // current settings and state.
        f.Opening += (_, _) =>
        {
            f.Items.Clear();
            // Group by.
            var grp = new MenuFlyoutSubItem { Text = L.T("comments.groupby") };
            foreach (var g0 in Groups)
            {
                var g = g0;
                var it = new RadioMenuFlyoutItem { Text = L.T("comments.group." + g), IsChecked = Group == g, GroupName = "cgroup" };
                it.Click += (_, _) => { Group = g; Settings.Save(); Fill(); };
                grp.Items.Add(it);
            }
            f.Items.Add(grp);
            // Show items.
            var show = new MenuFlyoutSubItem { Text = L.T("comments.showmenu") };
            foreach (var s in Shows)
            {
                var ss = s;
                var it = new ToggleMenuFlyoutItem { Text = L.T("comments.show." + s), IsChecked = ShowSet.Contains(s) };
                // Remove returns false when the item was absent, so the click adds it instead,
                // making this a toggle.
                it.Click += (_, _) => { if (!ShowSet.Remove(ss)) ShowSet.Add(ss); Settings.Save(); Fill(); };
                show.Items.Add(it);
            }
            f.Items.Add(show);
            f.Items.Add(new MenuFlyoutSeparator());
            foreach (var id in new[] { "comments.summarize", "comments.import", "comments.export", "-",
                "comments.flattensel", "comments.deletesel" })
            {
                // "-" inserts a separator; ids the command registry does not know are skipped.
                if (id == "-") { f.Items.Add(new MenuFlyoutSeparator()); continue; }
                if (_w.Commands.TryGet(id, out var c))
                    f.Items.Add(Ui.MenuItem(c.Label, () => _w.Commands.Execute(id), c.Icon, c.Shortcut,
                        _w.Commands.CanExecute(c)));
            }
        };
        b.Flyout = f;
        return b;
    }

    /// Group key for an annotation.
    private string GroupKey(AnnotInfo a) => Group switch
    {
        "type" => L.T("annot." + a.Subtype.ToString().ToLowerInvariant()),
        "modified" => PrettyDay(a.Modified),
        "author" => a.Author.Length > 0 ? a.Author : L.T("comments.noauthor"),
        "color" => a.Color != 0 ? Rgb.FromArgb(a.Color).Hex : "–",
        "subject" => a.Subject.Length > 0 ? a.Subject : "–",
        "status" => StateOf(a) is string s && s.Length > 0 ? L.T("status." + s.ToLowerInvariant())
            : L.T("status.none"),
        _ => L.T("summary.page") + " " + (a.Page + 1),
    };

    private static string PrettyDay(string pdf)
    {
        // A PDF date is "D:" followed by digits starting with YYYYMMDD, so at least 10 characters
        // are needed; missing or unparsable dates all become "–" and share one group.
        if (!pdf.StartsWith("D:") || pdf.Length < 10
            || !DateTime.TryParseExact(pdf.Substring(2, 8), "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out var dt)) return "–";
        return dt.ToString("d");
    }

    private void Fill()
    {
        _list.Items.Clear();
        if (_doc == null) return;
        // Sticky-note (Text) replies are hidden as rows because Item shows them under their
        // parent; replies of other subtypes stay as rows.
        var rows = _all.Where(a => a.InReplyTo < 0 || a.Subtype != AnnotSubtype.Text).ToList();
        // Search is a trimmed, case-insensitive substring match on contents, author or subject.
        var q = _search.Text.Trim();
        if (q.Length > 0)
            rows = rows.Where(a => a.Contents.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || a.Author.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || a.Subject.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        var f = _filter.SelectedItem as string ?? "";
        // Index 0 is "all". Any entry without an author or status prefix is a type entry, matched
        // against the localized subtype label.
        if (_filter.SelectedIndex > 0)
        {
            if (f.StartsWith(AuthorPrefix))
                rows = rows.Where(a => a.Author == f.Substring(AuthorPrefix.Length)).ToList();
            else if (f.StartsWith(StatePrefix))
                rows = rows.Where(a => L.T("status." + StateOf(a).ToLowerInvariant()) == f.Substring(StatePrefix.Length)).ToList();
            else
                rows = rows.Where(a => L.T("annot." + a.Subtype.ToString().ToLowerInvariant()) == f).ToList();
        }
        // Sortierung innerhalb der Gruppen.
        rows = _sort.SelectedIndex switch
        {
            1 => rows.OrderByDescending(a => a.Modified).ToList(),
            2 => rows.OrderBy(a => a.Author).ThenBy(a => a.Page).ToList(),
            3 => rows.OrderBy(a => a.Subtype.ToString()).ThenBy(a => a.Page).ToList(),
            _ => rows.OrderBy(a => a.Page).ThenByDescending(a => a.Rect.MaxY).ToList(),
        };
        // Grouping, with a header row per group.
        var groups = rows.GroupBy(GroupKey).ToList();
        // Page groups sort by their page number, so page 10 follows page 2; date groups put the
        // newest Modified first; other keys sort alphabetically ignoring case.
        if (Group == "page")
            groups = groups.OrderBy(g => g.First().Page).ToList();
        else if (Group == "modified")
            groups = groups.OrderByDescending(g => g.Max(a => a.Modified)).ToList();
        else
            groups = groups.OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
        foreach (var g in groups)
        {
            // Headers are disabled and have no Tag, so they cannot be selected and are skipped by
            // OnSelected and SyncSelection.
            var head = new ListViewItem();
            head.Content = Ui.Text(g.Key + "  (" + g.Count() + ")", 12, "TextMuted", FontWeights.SemiBold);
            head.IsEnabled = false;
            head.MinHeight = 24;
            _list.Items.Add(head);
            foreach (var a in g) _list.Items.Add(Item(a));
        }
        // The count is the filtered annotation rows, without group headers.
        _count.Text = L.F("comments.count", rows.Count);
        // The list items were just recreated, so the document's selection is applied to them
        // again.
        SyncSelection();
    }

    private ListViewItem Item(AnnotInfo a)
    {
        // Color 0 means none and gets a mid-grey swatch; Rgb components are in 0–1 and scaled to
        // 0–255 bytes.
        var c = a.Color != 0 ? Rgb.FromArgb(a.Color) : new Rgb(0.5, 0.5, 0.5);
        var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255))),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0) };
        var show = ShowSet;
        bool compact = show.Contains("compact");
        // The title is the subject when subjects are shown and it is non-empty, otherwise the
        // localized type; the author is appended when authors are shown.
        var typeLine = Ui.Text((show.Contains("subjects") && a.Subject.Length > 0 ? a.Subject : L.T("annot." + a.Subtype.ToString().ToLowerInvariant()))
            + (show.Contains("authors") && a.Author.Length > 0 ? " · " + a.Author : ""), 12, "Text", FontWeights.SemiBold);
        var body = Ui.Col(1, typeLine);
        var when = show.Contains("dates") ? PrettyDate(a.Modified) : "";
        var state = show.Contains("statuses") ? StateOf(a) : "";
        // Compact mode drops the date and status line entirely.
        if (!compact && (when.Length > 0 || state.Length > 0))
            body.Children.Add(Ui.Text(when + (when.Length > 0 && state.Length > 0 ? " · " : "")
                + (state.Length > 0 ? L.T("status." + state.ToLowerInvariant()) : ""), 11, "TextMuted"));
        // The `is var` pattern always matches, so the text is always capped: one line in compact
        // mode, four otherwise, with an ellipsis.
        if (a.Contents.Length > 0)
            body.Children.Add(Ui.Text(a.Contents, 12, "Text", null,
                show.Contains("wrap") ? TextWrapping.Wrap : TextWrapping.NoWrap) is var ct
                    ? new Func<TextBlock>(() => { ct.MaxLines = compact ? 1 : 4; ct.TextTrimming = TextTrimming.CharacterEllipsis; return ct; })()
                    : ct);
        // Collapsing keeps the swatch in the row layout but takes no space.
        if (!show.Contains("colors")) swatch.Visibility = Visibility.Collapsed;
        // Replies under the item.
        foreach (var re in _all.Where(x => x.Page == a.Page && x.InReplyTo == a.Index && x.State.Length == 0))
        {
            var rt = Ui.Text("↳ " + re.Author + ": " + re.Contents, 11.5, "TextMuted", null, TextWrapping.Wrap);
            rt.Margin = new Thickness(8, 2, 0, 0);
            body.Children.Add(rt);
        }
        return new ListViewItem { Content = Ui.Row(8, Icons.Image(IconFor(a.Subtype), 16), swatch, body), Tag = a,
            Padding = new Thickness(8, 4, 8, 4) };
    }

    /// Icon for an annotation type in the comment list.
    private static string IconFor(AnnotSubtype t) => t switch
    {
        AnnotSubtype.Text => "sticky-note",
        AnnotSubtype.FreeText => "typewriter",
        AnnotSubtype.Highlight => "highlight",
        AnnotSubtype.Underline => "underline",
        AnnotSubtype.StrikeOut => "strikeout",
        AnnotSubtype.Squiggly => "squiggly",
        AnnotSubtype.Line => "line",
        AnnotSubtype.Square => "rectangle",
        AnnotSubtype.Circle => "oval",
        AnnotSubtype.Polygon => "polygon",
        AnnotSubtype.PolyLine => "polyline",
        AnnotSubtype.Ink => "pencil",
        AnnotSubtype.Stamp => "stamp",
        AnnotSubtype.Caret => "insert-text",
        AnnotSubtype.FileAttachment => "attach-file",
        AnnotSubtype.Redact => "redact",
        _ => "comments-list",
    };

    private static string PrettyDate(string pdf)
    {
        // Needs "D:" plus 12 digits up to the minutes; anything shorter or unparsable yields "",
        // which hides the date in Item.
        if (!pdf.StartsWith("D:") || pdf.Length < 14
            || !DateTime.TryParseExact(pdf.Substring(2, 12), "yyyyMMddHHmm", null,
                System.Globalization.DateTimeStyles.None, out var dt)) return "";
        // German short date and time when the UI language is German.
        return dt.ToString("g", L.Language == "de" && !System.Globalization.CultureInfo.CurrentCulture.Name.StartsWith("de")
            ? new System.Globalization.CultureInfo("de-DE") : System.Globalization.CultureInfo.CurrentCulture);
    }

    /// Click on an entry: select the annotations on the page, switching to the comment selection tool if needed.
    private void OnSelected()
    {
        // Ignored while SyncSelection is updating the list, to avoid feeding the selection back to
        // the view.
        if (_syncing || _doc == null) return;
        var sel = _list.SelectedItems.OfType<ListViewItem>().Select(i => i.Tag).OfType<AnnotInfo>().ToList();
        if (sel.Count == 0) return;
        var v = _doc.ActiveView;
        // Annotations can only be selected with the comment selection tool, so it is activated
        // first.
        if (_w.Cmds.Tools.Current(_doc) is not SelectAnnotTool)
            _w.Cmds.Tools.Select("tool.selectcomments");
        _w.Cmds.SetSelection(v, sel, false);
        // Scrolls to the first item in the list's selection order.
        v.Reveal(sel[0].Page, sel[0].Rect);
    }

    /// On-screen selection = document selection (from the pane or the page).
    public void SyncSelection()
    {
        if (_doc == null) return;
        _syncing = true;
        _list.SelectedItems.Clear();
        foreach (var i in _list.Items.OfType<ListViewItem>())
            if (i.Tag is AnnotInfo a && _doc.SelectedAnnots.Any(s => s.Page == a.Page && s.Index == a.Index))
                _list.SelectedItems.Add(i);
        _syncing = false;
    }

    /// <summary>
    /// Any edit forces a reload, because the cached list may no longer match the document.
    /// </summary>
    public void OnDocumentChanged(ChangeInfo change) => _ = Load(true);
    /// <summary>
    /// The list covers all pages, so a page change needs no update.
    /// </summary>
    public void OnPageChanged() { }
    /// <summary>
    /// Without force, the cache is reused when the version is unchanged.
    /// </summary>
    public void OnShown() => _ = Load();
    public string Id => "comments";
    public string Icon => "comments-list";
    public FrameworkElement View => _root;
}
