using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.Core.Engine;

namespace RalroVia.App;

/// <summary>
/// A side of the window that holds panes: on the left a rail of pane buttons and the pane shown
/// beside it, on the right the properties pane. Panes are made the first time they are shown and
/// then follow the active document. The width is dragged at the inner edge and kept in the settings.
/// </summary>
public sealed class PaneHost : Grid
{
    private readonly MainWindow _w;
    private readonly bool _left;
    private readonly List<(string Id, string Command, Func<IPane> Make)> _kinds;
    private readonly Dictionary<string, IPane> _panes = new();
    private readonly Dictionary<string, Button> _railButtons = new();
    private readonly StackPanel _rail = new() { Spacing = 2, Padding = new Thickness(4, 6, 4, 6) };
    private readonly ContentControl _body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock _title = Ui.Title("", 13);
    private readonly Grid _frame = new();
    private readonly Border _splitter = new() { Width = 5, Background = Theme.Brush("PaneBorder"), Opacity = 0.6 };
    private DocTab? _doc;

    /// <summary>The id of the pane shown, or null when the pane area is closed.</summary>
    public string? Current { get; private set; }

    public PaneHost(MainWindow w, bool left, params (string Id, string Command, Func<IPane> Make)[] kinds)
    {
        _w = w;
        _left = left;
        _kinds = kinds.ToList();
        Background = Theme.Brush("PaneBg");

        // Pane area: a header with the title and a close button over the pane itself.
        _frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var close = Ui.Flat(new FontIcon { Glyph = "\uE711", FontSize = 10 }, () => Close(), L.T("ui.close"));
        var head = Ui.Grid("*,auto", "auto");
        head.Background = Theme.Brush("PaneHeader");
        head.Padding = new Thickness(10, 4, 4, 4);
        head.Children.Add(Ui.At(_title, 0));
        head.Children.Add(Ui.At(close, 1));
        _frame.Children.Add(Ui.At(head, 0, 0));
        _frame.Children.Add(Ui.At(_body, 0, 1));
        _frame.Width = StoredWidth;

        Drag(_splitter);

        // Left: rail | pane | splitter. Right: splitter | pane (one pane, no rail).
        if (_left)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var railBorder = new Border { Child = _rail, BorderBrush = Theme.Brush("PaneBorder"), BorderThickness = new Thickness(0, 0, 1, 0) };
            Children.Add(Ui.At(railBorder, 0));
            Children.Add(Ui.At(_frame, 1));
            Children.Add(Ui.At(_splitter, 2));
            foreach (var (id, cmd, _) in _kinds)
            {
                var b = Ui.Flat(Icons.Image(IconOf(id, cmd), 20), () => Toggle(id),
                    _w.Commands.TryGet(cmd, out var c) ? c.Tip : id, new Thickness(6));
                _railButtons[id] = b;
                _rail.Children.Add(b);
            }
        }
        else
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Children.Add(Ui.At(_splitter, 0));
            Children.Add(Ui.At(_frame, 1));
        }
        Close();
    }

    private double StoredWidth => Math.Max(160, _left ? Settings.Current.LeftPaneWidth : Settings.Current.RightPaneWidth);

    private string IconOf(string id, string cmd) => _w.Commands.TryGet(cmd, out var c) ? c.Icon : id;

    /// <summary>The pane of that type if it has been made, else null.</summary>
    public T? Pane<T>() where T : class => _panes.Values.OfType<T>().FirstOrDefault();

    public bool Shows(string id) => Current == id;

    public bool IsOpen => Current != null;

    /// <summary>
    /// Makes the pane if needed and opens the pane area. With <paramref name="switchTo"/> false an
    /// other pane already on screen stays in front.
    /// </summary>
    public void Show(string id, bool switchTo = true)
    {
        var pane = Get(id);
        if (pane == null) return;
        if (!switchTo && Current != null && Current != id) return;
        Current = id;
        _body.Content = pane.View;
        var cmd = _kinds.First(k => k.Id == id).Command;
        _title.Text = _w.Commands.TryGet(cmd, out var c) ? c.Label : id;
        _frame.Width = StoredWidth;
        _frame.Visibility = Visibility.Visible;
        _splitter.Visibility = Visibility.Visible;
        Visibility = Visibility.Visible;
        MarkRail();
        pane.OnShown();
    }

    /// <summary>Shows the first pane when there is only one kind (the right side), else the last one shown.</summary>
    public void Show() => Show(_lastShown ?? _kinds[0].Id);
    private string? _lastShown;

    /// <summary>Closes the pane area; on the left the rail stays.</summary>
    public void Close()
    {
        if (Current != null) _lastShown = Current;
        Current = null;
        _frame.Visibility = Visibility.Collapsed;
        _splitter.Visibility = Visibility.Collapsed;
        if (!_left) Visibility = Visibility.Collapsed;
        MarkRail();
    }

    private void Toggle(string id)
    {
        if (Current == id) Close(); else Show(id);
        _w.RefreshState();
    }

    private IPane? Get(string id)
    {
        if (_panes.TryGetValue(id, out var p)) return p;
        var kind = _kinds.FirstOrDefault(k => k.Id == id);
        if (kind.Make == null) return null;
        p = kind.Make();
        _panes[id] = p;
        p.SetDocument(_doc);
        return p;
    }

    private void MarkRail()
    {
        foreach (var (id, b) in _railButtons)
            b.Background = Theme.Brush(id == Current ? "ButtonChecked" : "Transparent");
    }

    /// <summary>Brings the pane on screen up to date (the properties pane after a selection or tool change).</summary>
    public void Refresh()
    {
        if (Current != null && _panes.TryGetValue(Current, out var p)) p.OnShown();
    }

    // ---------- the active document ----------

    public void SetDocument(DocTab? tab)
    {
        _doc = tab;
        foreach (var p in _panes.Values) p.SetDocument(tab);
    }

    public void OnDocumentChanged(ChangeInfo change)
    {
        foreach (var p in _panes.Values) p.OnDocumentChanged(change);
    }

    public void OnPageChanged()
    {
        foreach (var p in _panes.Values) p.OnPageChanged();
    }

    // ---------- width ----------

    private void Drag(Border splitter)
    {
        double? startX = null, startW = null;
        splitter.PointerPressed += (_, e) =>
        {
            startX = e.GetCurrentPoint(this).Position.X;
            startW = _frame.Width;
            splitter.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        splitter.PointerMoved += (_, e) =>
        {
            if (startX is not { } x0 || startW is not { } w0) return;
            var dx = e.GetCurrentPoint(this).Position.X - x0;
            // On the right the pane grows when the edge is dragged to the left.
            _frame.Width = Math.Clamp(w0 + (_left ? dx : -dx), 160, 700);
        };
        void End(object _, PointerRoutedEventArgs e)
        {
            if (startX == null) return;
            startX = null;
            splitter.ReleasePointerCapture(e.Pointer);
            if (_left) Settings.Current.LeftPaneWidth = _frame.Width; else Settings.Current.RightPaneWidth = _frame.Width;
            Settings.Save();
        }
        splitter.PointerReleased += End;
        splitter.PointerCaptureLost += (_, _) => startX = null;
    }
}
