using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.Core.Model;

namespace RalroVia.App.Features;

/// <summary>Page choice of a dialog: all pages, or a range such as "1-3, 7, 10-".</summary>
public sealed class PageRangeBlock
{
    private readonly int _pageCount;
    private readonly RadioButton _all, _custom;
    private readonly TextBox _range;

    public PageRangeBlock(int pageCount)
    {
        _pageCount = pageCount;
        _all = new RadioButton { Content = L.T("print.range.all"), GroupName = "print.range", IsChecked = true };
        _custom = new RadioButton { Content = L.T("print.range.custom"), GroupName = "print.range" };
        _range = new TextBox { PlaceholderText = pageCount > 1 ? $"1-{pageCount}" : "1", Width = 200, HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        _all.Checked += (_, _) => { _range.IsEnabled = false; Changed?.Invoke(); };
        _custom.Checked += (_, _) => { _range.IsEnabled = true; _range.Focus(FocusState.Programmatic); Changed?.Invoke(); };
        _range.TextChanged += (_, _) => Changed?.Invoke();
        var panel = Ui.Stack(4);
        panel.Children.Add(Ui.Text(L.T("print.range"), 12.5, "Text"));
        panel.Children.Add(_all);
        panel.Children.Add(Ui.Row(8, _custom, _range));
        Root = panel;
    }

    public FrameworkElement Root { get; }

    /// <summary>Raised when the choice or the range text changes.</summary>
    public event Action? Changed;

    /// <summary>The chosen zero-based pages in the order given; throws <see cref="FormatException"/> for a range that does not parse.</summary>
    public List<int> Pages()
    {
        if (_all.IsChecked == true || _range.Text.Trim().Length == 0) return Enumerable.Range(0, _pageCount).ToList();
        try { return PageRanges.Parse(_range.Text, _pageCount); }
        catch (PageRanges.ParseException e) { throw new FormatException(e.Message, e); }
    }
}
