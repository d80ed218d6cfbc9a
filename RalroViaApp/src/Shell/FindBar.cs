/*
 * Searches every page of a tab's document on the PDFium thread in batches of ten, collects the
 * hits, paints them as "search" decorations on all of the tab's views, and keeps a current-hit
 * cursor that Step moves and reveals. Typed input, a chosen suggestion, either option box and
 * SetQuery each restart Run, which cancels the previous run through the shared token source and
 * clears the old hits. Paint redraws every hit, giving the current one its own brush. A static
 * list of recent queries, shared by every bar, feeds the suggestions, and Close cancels the
 * search, clears the highlights and removes the bar from the tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.View;
using RalroVia.Core.Pdfium;
using Thickness=Microsoft.UI.Xaml.Thickness;

namespace RalroVia.App.Shell;

/// <summary>Inline search bar for a <see cref="DocTab"/>. Searches the whole document on the PDFium
/// thread, keeps every hit, highlights them all, and steps through them. Recent queries feed the
/// box's autocomplete.</summary>
public sealed class FindBar : Grid
{
    /// <summary>
    /// Shared by all bars, most recent query first, and capped at 20 by Remember.
    /// </summary>
    private static readonly List<string> History = [];
    private readonly MainWindow _w;
    private readonly DocTab _tab;
    private readonly AutoSuggestBox _box;
    private readonly CheckBox _case, _whole;
    private readonly TextBlock _count;
    private readonly List<SearchHit> _hits = [];
    /// <summary>
    /// Index into _hits of the highlighted hit, or -1 when none is selected yet.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// Token source of the latest Run, which the next Run and Close cancel so an older search stops
    /// adding hits.
    /// </summary>
    private CancellationTokenSource? _cts;

    public FindBar(MainWindow w, DocTab tab)
    {
        _w = w;
        _tab = tab;
        Background = Theme.Brush("PaneHeader");
        BorderBrush = Theme.Brush("PaneBorder");
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(8, 4, 8, 4);

        _box = new AutoSuggestBox { Width = 260, PlaceholderText = L.T("find.placeholder") };
        _case = new CheckBox { Content = L.T("find.matchcase"), MinWidth = 0 };
        _whole = new CheckBox { Content = L.T("find.wholewords"), MinWidth = 0 };
        _count = Ui.Text("", 12, "TextMuted", wrap: Microsoft.UI.Xaml.TextWrapping.NoWrap);

        _box.TextChanged += (s, e) =>
        {
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                // Only typed input refreshes suggestions; typed input and a picked suggestion
                // both search the new text.
                s.ItemsSource = History.Where(h => h.Contains(s.Text, StringComparison.OrdinalIgnoreCase)).ToList();
                _ = Run();
            }
            else if (e.Reason == AutoSuggestionBoxTextChangeReason.SuggestionChosen) _ = Run();
        };
        // Enter records the query and moves to the next hit without searching again.
        _box.QuerySubmitted += (_, e) => { Remember(e.QueryText); Step(+1); };
        _box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) { Close(); e.Handled = true; } };
        _case.Checked += (_, _) => _ = Run(); _case.Unchecked += (_, _) => _ = Run();
        _whole.Checked += (_, _) => _ = Run(); _whole.Unchecked += (_, _) => _ = Run();

        var prev = Ui.Flat(Icons.Image("prev-page"), () => Step(-1), L.T("cmd.find.prev") + " (Shift+F3)");
        var next = Ui.Flat(Icons.Image("next-page"), () => Step(+1), L.T("cmd.find.next") + " (F3)");
        var close = Ui.Flat(new FontIcon { Glyph = "\uE711", FontSize = 11 }, Close, L.T("ui.close"));

        var row = Ui.Row(8, Icons.Image("find"), _box, prev, next, _case, _whole, _count);
        var grid = Ui.Grid("*,auto", "auto");
        grid.Children.Add(Ui.At(row, 0)); grid.Children.Add(Ui.At(close, 1));
        Children.Add(grid);
    }

    private static void Remember(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return;
        // Removing the query first moves a repeat to the front instead of listing it twice, so
        // history [b, a] plus a becomes [a, b].
        History.Remove(q); History.Insert(0, q);
        if (History.Count > 20) History.RemoveAt(History.Count - 1);
    }

    public void SetQuery(string q)
    {
        _box.Text = q;
        _ = Run();
    }

    public void FocusBox() => _box.Focus(FocusState.Keyboard);

    private void Close()
    {
        _cts?.Cancel();
        foreach (var v in _tab.Views) v.ClearDecorations("search");
        _tab.Banners.Children.Remove(this);
        _tab.ActiveView.FocusView();
    }

    public IReadOnlyList<SearchHit> Hits => _hits;

    private async Task Run()
    {
        _cts?.Cancel();
        // A local copy is kept so the checks after each await test this run's token even after a
        // newer run replaces _cts.
        var cts = _cts = new();
        _hits.Clear();
        _current = -1;
        foreach (var v in _tab.Views) v.ClearDecorations("search");

        var q = _box.Text;
        if (q.Trim().Length == 0) { _count.Text = ""; return; }
        var mc = _case.IsChecked == true;
        var ww = _whole.IsChecked == true;
        var doc = _tab.Session.Doc;
        var n = doc.PageCount;
        // Search from the current page round to the end.
        var start = _tab.ActiveView.CurrentPage;
        _count.Text = L.T("find.searching");

        // A batch of pages per trip to the PDFium thread so the app never freezes.
        for (var off = 0; off < n; off += 10)
        {
            // The page order wraps around from the start page, so with n = 25 and start = 20 the
            // batches are 20–24 then 0–4, then 5–14, then 15–19.
            var pages = Enumerable.Range(off, Math.Min(10, n - off)).Select(i => (start + i) % n).ToList();
            List<SearchHit> batch;
            try { batch = await PdfiumThread.Run(() => pages.SelectMany(p => doc.Find(p, q, mc, ww)).ToList(), WorkPriority.Interactive, cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (PdfOpenException) { continue; }
            // A newer Run or Close may have cancelled during the await, and this return keeps
            // stale hits out of the list the newer run cleared.
            if (cts.IsCancellationRequested) return;
            _hits.AddRange(batch);
            Paint();
            _count.Text = L.F("find.count", _hits.Count);
            // The first hit found is selected and revealed at once while later batches are still
            // searched.
            if (_current < 0 && _hits.Count > 0) Step(+1);
        }
        // Put them back into document order for stepping.
        var cur = _current >= 0 ? _hits[_current] : default;
        _hits.Sort((a, b) => a.PageIndex == b.PageIndex ? a.CharIndex.CompareTo(b.CharIndex) : a.PageIndex.CompareTo(b.PageIndex));
        if (_current >= 0) _current = _hits.IndexOf(cur!);
        _count.Text = _hits.Count == 0 ? L.T("find.none") : L.F("find.count", _hits.Count);
        Paint();
    }

    private void Paint()
    {
        // Each call builds decorations for all hits, and only the hit at _current gets the
        // SearchCurrent brush.
        var decos = _hits.Select((h, i) => new Decoration { Group = "search", Page = h.PageIndex, Rects = h.Rects,
            Fill = i == _current ? Theme.Brush("SearchCurrent") : Theme.Brush("SearchFill") });
        foreach (var v in _tab.Views) v.SetDecorations("search", decos);
    }

    public void Step(int dir)
    {
        if (_hits.Count == 0) return;
        // Because C#'s % keeps the sign of the dividend, adding the count keeps the index in
        // range: with 5 hits, stepping back from 0 gives ((−1 % 5) + 5) % 5 = 4.
        _current = _current < 0 ? (dir > 0 ? 0 : _hits.Count - 1) : ((_current + dir) % _hits.Count + _hits.Count) % _hits.Count;
        var h = _hits[_current];
        // A hit with rectangles is scrolled into view by its first one, and one without only opens
        // its page.
        if (h.Rects.Count > 0) _tab.ActiveView.Reveal(h.PageIndex, h.Rects[0]);
        else _tab.ActiveView.GoToPage(h.PageIndex);
        _count.Text = L.F("find.position", _current + 1, _hits.Count);
        Paint();
    }
}
