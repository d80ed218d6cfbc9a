/*
 * Searches for a query in the current document, in all open documents, or in every PDF under a
 * chosen folder, and lists text matches, markup annotation contents and bookmark titles. Run
 * gathers the sources and opens each unopened file as a temporary document. It scans pages through
 * P.Run and adds a disabled header row per file, then one row per hit, whose Tag indexes into
 * _hits. Selecting a row calls Go, which opens the file if needed and shows the hit. HighlightAll
 * turns hits in open tabs into highlight annotations through _w.Cmds. A new run cancels the
 * previous one, and a superseded run drops its results.
 */
using System.IO;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media;
using RalroVia.App.Shell; using RalroVia.Core.Annotations; using RalroVia.Core.Content;
using RalroVia.Core.Engine; using RalroVia.Core.Ops; using RalroVia.Core.Pdfium; using RalroVia.App.View;
using Windows.System;
using P = RalroVia.Core.Pdfium.PdfiumThread;

namespace RalroVia.App.Panes;

public sealed class SearchPane : IPane
{
    private readonly MainWindow _w;
    private readonly Grid _root = new();
    private readonly TextBox _query;
    private readonly ComboBox _scope;
    private readonly CheckBox _case, _whole, _comments, _bookmarks;
    private readonly ListView _results;
    private readonly TextBlock _status;
    private readonly Button _go;
    /// <summary>
    /// Token source of the newest run. Each run keeps its own reference and compares it with this
    /// field to learn whether it has been replaced.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cached folder for the folder scope. Run clears it after a folder run finishes its loop, so
    /// the next folder search asks for a folder again.
    /// </summary>
    private string? _folder;
    private DocTab? _doc;
    /// <summary>
    /// Runs alongside the result rows. Path is null for hits in open tabs, and Tab is null for
    /// files read from the folder.
    /// </summary>
    private readonly List<(string Path, DocTab? Tab, int Page, IReadOnlyList<RectD> Rects)> _hits = new();

    public string Id => "search"; public string Icon => "search-pane"; public FrameworkElement View => _root;
    public SearchPane(MainWindow w)
    {
        _w = w;
        _query = new TextBox { PlaceholderText = L.T("search.placeholder") };
        _scope = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _scope.Items.Add(L.T("search.scope.doc"));
        _scope.Items.Add(L.T("search.scope.open"));
        _scope.Items.Add(L.T("search.scope.folder"));
        _scope.SelectedIndex = 0;
        _case = new CheckBox { Content = L.T("find.matchcase") };
        _whole = new CheckBox { Content = L.T("find.wholewords") };
        _comments = new CheckBox { Content = L.T("search.comments"), IsChecked = true };
        _bookmarks = new CheckBox { Content = L.T("search.bookmarks") };
        _go = Ui.Button(L.T("search.go"), () => _ = Run(), accent: true);
        var stop = Ui.Button(L.T("search.stop"), () => _cts?.Cancel());
        var hall = Ui.Button(L.T("search.highlightall"), () => _ = HighlightAll());
        _results = new ListView { SelectionMode = ListViewSelectionMode.Single };
        _status = Ui.Text("", 11.5, "TextMuted", wrap: TextWrapping.Wrap);
        _query.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { _ = Run(); e.Handled = true; } };
        var head = Ui.Col(6, _query, _scope, Ui.Row(8, _case, _whole), Ui.Row(8, _comments, _bookmarks),
            Ui.Row(6, _go, stop, hall), _status);
        head.Margin = new Thickness(10, 0, 10, 6);
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(Ui.At(head, 0, 0));
        _root.Children.Add(Ui.At(_results, 0, 1));
        // Header rows are disabled and have no int Tag, so Go ignores them.
        _results.SelectionChanged += (_, _) => _ = Go();
    }

    public void SetDocument(DocTab tab) => _doc = tab;

    private async Task Run()
    {
        // Cancelling before replacing _cts stops the older run's page loop, and its check against
        // _cts then discards its hits.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        string q = _query.Text.Trim();
        // The lists are cleared before the empty-query check, so an empty query also clears old
        // results.
        _results.Items.Clear(); _hits.Clear();
        if (q.Length == 0) return;
        bool mc = _case.IsChecked == true, ww = _whole.IsChecked == true, com = _comments.IsChecked == true,
            bm = _bookmarks.IsChecked == true;
        var sources = new List<(string, DocTab?)>();
        // Index 0 is the current document, 1 is all open documents and 2 is the folder. Index 0
        // and any other value take the default branch.
        switch (_scope.SelectedIndex)
        {
            case 1:
                sources.AddRange(_w.Docs.Select(d => ((string?)null, d)));
                break;
            case 2:
                _folder ??= await Dialogs.PickFolder();
                if (_folder is null) return;
                // Matching PDFs are collected from all subfolders. If listing the folder throws,
                // the message is shown in the status line and nothing is searched.
                try { sources.AddRange(Directory.EnumerateFiles(_folder, "*.pdf", SearchOption.AllDirectories).Select(f => ((string?)f, (DocTab?)null))); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _status.Text = ex.Message; return; }
                break;
            default:
                if (_doc is not null) sources.Add((null, _doc));
                break;
        }
        int total = 0, files = 0;
        foreach (var (path, tab) in sources)
        {
            if (cts.IsCancellationRequested) break;
            // The counter is shown before each file is scanned, for example 2 of 5 files with the
            // hit total so far.
            _status.Text = L.F("search.progress", ++files, sources.Count, total);
            // Holds a document opened only for this search, which finally disposes. A document
            // borrowed from a tab is never disposed here.
            PdfiumDocument? own = null;
            try
            {
                PdfiumDocument doc;
                if (tab is not null) doc = tab.Session.Doc;
                else { var bytes = await File.ReadAllBytesAsync(path!, cts.Token); own = await Task.Run(() => PdfiumDocument.Open(bytes), cts.Token); doc = own; }
                string name = tab?.Session.DisplayName ?? Path.GetFileName(path!);
                var hits = await P.Run(() =>
                {
                    var list = new List<(int, string, IReadOnlyList<RectD>, string)>();
                    // This comparison applies only to annotations and bookmarks. Text matching
                    // passes mc and ww to Find, so the whole-words option does not affect comments
                    // or bookmarks.
                    var cmp = mc ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    // Cancellation is checked before each page, so a stop ends the scan between
                    // pages.
                    for (int p = 0; p < doc.PageCount && !cts.IsCancellationRequested; p++)
                    {
                        foreach (var h in doc.Find(p, q, mc, ww))
                            list.Add((p, h.Context, h.Rects, ""));
                        if (com)
                            foreach (var a in doc.Annotations(p).Where(a => a.IsMarkup && a.Contents.Contains(q, cmp)))
                                list.Add((p, a.Contents.Length > 80 ? a.Contents[..80] + "…" : a.Contents, new[] { a.Rect }, L.T("annot." + a.Subtype.ToString().ToLowerInvariant())));
                    }
                    // Bookmarks are searched once per document after the pages. Entries with a
                    // negative page index are skipped. They carry no rectangles, so Go only goes
                    // to their page.
                    if (bm)
                        foreach (var b in Bookmarks.Flatten(doc.Bookmarks()).Where(b => b.Title.Contains(q, cmp) && b.PageIndex >= 0))
                            list.Add((b.PageIndex, b.Title, Array.Empty<RectD>(), L.T("pane.bookmarks")));
                    return list;
                }, token: cts.Token);
                // A newer run has cleared the lists and owns them now, so this run's hits are dropped.
                if (_cts != cts) return;
                if (hits.Count > 0)
                {
                    _results.Items.Add(new ListViewItem
                    {
                        Content = Ui.Text(name + " (" + hits.Count + ")", 12, "Text", Microsoft.UI.Text.FontWeights.SemiBold),
                        IsEnabled = false, MinHeight = 24
                    });
                    // At most 500 rows are listed per file, while the header and the total use the
                    // full count. With 620 hits, the header shows (620) and 500 rows follow.
                    foreach (var (page, ctx, rects, label) in hits.Take(500))
                    {
                        _hits.Add((path!, tab, page, rects));
                        string text = (label.Length > 0 ? "[" + label + "] " : "") + ctx.Trim();
                        _results.Items.Add(new ListViewItem
                        {
                            Content = Ui.Col(0,
                                Ui.Text(L.T("summary.page") + " " + (page + 1), 11, "TextMuted"),
                                Ui.Text(text, 12, "Text", wrap: TextWrapping.Wrap)),
                            Tag = _hits.Count - 1
                        });
                    }
                    total += hits.Count;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is PdfOpenException or PdfPasswordException or IOException or UnauthorizedAccessException)
            { Log.Info("search skipped " + path + ": " + ex.Message); }
            finally { own?.Dispose(); }
        }
        _status.Text = cts.IsCancellationRequested ? L.F("search.stopped", total) : L.F("search.done", total, files);
        if (_scope.SelectedIndex == 2) _folder = null;
    }

    private async Task Go()
    {
        // Also rejects an index beyond _hits, which covers rows left over after the lists were
        // cleared.
        if (_results.SelectedItem is not ListViewItem { Tag: int i } || i >= _hits.Count) return;
        var (path, tab, page, rects) = _hits[i];
        // A folder hit opens its file here. The opened tab is not written back into _hits.
        if (tab is null && path is not null) tab = await _w.OpenFileAsync(path);
        if (tab is null) return;
        _w.Select(tab);
        if (rects.Count > 0)
        {
            tab.ActiveView.Reveal(page, rects[0]);
            // Replaces the "search" decoration group with this single hit.
            tab.ActiveView.SetDecorations("search", new[]
            {
                new Decoration { Group = "search", Page = page, Rects = rects, Fill = Theme.Brush("SearchCurrent") }
            });
        }
        else tab.ActiveView.GoToPage(page);
    }

    private async Task HighlightAll()
    {
        // Only hits in open tabs that have rectangles qualify, so folder hits and bookmark hits
        // are skipped. Grouping by tab gives one edit per document.
        var groups = _hits.Where(h => h.Tab is not null && h.Rects.Count > 0).GroupBy(h => h.Tab!).ToList();
        foreach (var g in groups)
        {
            var specs = g.Select(h => new AnnotSpec
            {
                Subtype = AnnotSubtype.Highlight, Page = h.Page, Quads = h.Rects, Color = Rgb.Yellow,
                Author = _w.Cmds.Author, Contents = _query.Text, Subject = L.T("cmd.tool.highlight")
            }).ToList();
            await _w.Cmds.Edit(L.T("search.highlightall"), b => AnnotWriter.Add(b, specs),
                ChangeInfo.ForAnnots(specs.Select(s => s.Page).Distinct().ToArray()), g.Key);
        }
    }

    public void OnDocumentChanged(ChangeInfo change) { }
    public void OnPageChanged() { }
    /// <summary>
    /// Focuses the query box whenever the pane is shown, so typing starts a search right away.
    /// </summary>
    public void OnShown() => _query.Focus(FocusState.Programmatic);
}
