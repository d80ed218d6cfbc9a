using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>The selected text of one page: its line rectangles (PDF space) and its characters.</summary>
public sealed record TextQuads(int Page, List<RectD> Quads, string Text);

/// <summary>
/// Selects text by dragging across the characters of one or more pages; a double click takes a
/// word. The selection is shown as the "textsel" decoration group.
/// </summary>
public sealed class SelectTextTool : ViewTool
{
    const string Group = "textsel";
    (int Page, int Index)? _anchor, _focus;
    bool _down;
    readonly Dictionary<int, PageText> _text = new();
    PdfiumDocument? _textDoc;

    public override string Id => "tool.selecttext";
    public override InputSystemCursorShape Cursor => InputSystemCursorShape.IBeam;

    public bool HasSelection => _anchor is { } a && _focus is { } f && a != f;

    PageText Text(int page)
    {
        var doc = View.Session.Doc;
        // The session swaps its document on every edit; text read from the old one is dropped.
        if (!ReferenceEquals(doc, _textDoc)) { _text.Clear(); _textDoc = doc; }
        if (!_text.TryGetValue(page, out var t)) _text[page] = t = PdfiumThread.Invoke(() => doc.GetText(page));
        return t;
    }

    /// <summary>The character under a PDF point, or the nearest one on the page; -1 on a page without text.</summary>
    int CharAt(int page, PointD p)
    {
        var boxes = Text(page).Boxes;
        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < boxes.Length; i++)
        {
            var b = boxes[i];
            if (b.IsEmpty) continue;
            double dx = p.X < b.X ? b.X - p.X : p.X > b.Right ? p.X - b.Right : 0;
            double dy = p.Y < b.Y ? b.Y - p.Y : p.Y > b.MaxY ? p.Y - b.MaxY : 0;
            // Lines count more than columns, so a point beside a line picks that line.
            double d = dx * dx + dy * dy * 4;
            // Past the middle of a character the selection boundary lies behind it.
            if (d < bestD) { bestD = d; best = p.X > b.X + b.W / 2 && dy == 0 ? i + 1 : i; }
        }
        return Math.Min(best, boxes.Length);
    }

    public override bool Pressed(PagePointer p)
    {
        Clear();
        if (p.Page < 0) return false;
        int i = CharAt(p.Page, p.Pdf);
        if (i < 0) return false;
        if (p.Clicks >= 2)
        {
            var s = Text(p.Page).Text;
            int a = Math.Min(i, s.Length - 1), b = a;
            while (a > 0 && char.IsLetterOrDigit(s[a - 1])) a--;
            while (b < s.Length && char.IsLetterOrDigit(s[b])) b++;
            _anchor = (p.Page, a);
            _focus = (p.Page, b);
            Show();
            return false;
        }
        _anchor = _focus = (p.Page, i);
        _down = true;
        return true;
    }

    public override void Moved(PagePointer p)
    {
        if (!_down) return;
        var at = p.Page >= 0 ? p : View.FromLayout(p.Layout, true);
        if (at.Page < 0) return;
        int i = CharAt(at.Page, at.Pdf);
        if (i < 0) return;
        _focus = (at.Page, i);
        Show();
    }

    public override void Released(PagePointer p)
    {
        Moved(p);
        _down = false;
    }

    public override void Detach() => Clear();

    public void Clear()
    {
        _anchor = _focus = null;
        _down = false;
        View.ClearDecorations(Group);
    }

    /// <summary>One entry per page the selection covers, in page order.</summary>
    public List<TextQuads> SelectedQuads()
    {
        var list = new List<TextQuads>();
        if (_anchor is not { } a || _focus is not { } f || a == f) return list;
        var (from, to) = a.CompareTo(f) < 0 ? (a, f) : (f, a);
        var doc = View.Session.Doc;
        for (int page = from.Page; page <= to.Page; page++)
        {
            var text = Text(page).Text;
            int start = page == from.Page ? from.Index : 0;
            int end = page == to.Page ? to.Index : text.Length;
            if (end <= start) continue;
            int pg = page;
            var rects = PdfiumThread.Invoke(() => doc.RangeRects(pg, start, end - start));
            list.Add(new TextQuads(page, rects, text[start..end]));
        }
        return list;
    }

    void Show()
    {
        var fill = Theme.Brush("SelectionFill");
        View.SetDecorations(Group, SelectedQuads().Select(q => new Decoration
        {
            Group = Group, Page = q.Page, Rects = q.Quads, Fill = fill,
        }));
    }
}
