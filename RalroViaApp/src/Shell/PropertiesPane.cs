/*
 * Shows a scrollable column of rows describing the current state of a document tab and buttons for
 * commands that apply to it. Every entry point calls Build, which clears the column and fills it
 * again from scratch, so nothing from an earlier state is kept. Build picks one of three views in
 * order: the selected annotations, then the annotation tool in hand with its default style, then
 * the document and its current page. Each view ends with a list of command ids that CommandButtons
 * narrows to those registered and able to run now.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Panes;
using RalroVia.Core.Engine;

namespace RalroVia.App.Shell;

/// <summary>
/// The properties pane on the right: what is selected (or the tool in hand) with its style, and the
/// format commands that change it; with neither, the document and its current page.
/// </summary>
public sealed class PropertiesPane : IPane
{
    private readonly MainWindow _w;
    private readonly StackPanel _root = new() { Spacing = 8, Padding = new Thickness(12) };
    private readonly ScrollViewer _scroll;
    private DocTab? _doc;

    public PropertiesPane(MainWindow w)
    {
        _w = w;
        _scroll = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto };
    }

    public string Id => "properties";
    public string Icon => "properties";
    public FrameworkElement View => _scroll;

    public void SetDocument(DocTab? tab) { _doc = tab; Build(); }
    public void OnDocumentChanged(ChangeInfo change) => Build();
    /// <summary>
    /// A page change only alters the document view, so it rebuilds only when a tab exists and
    /// nothing is selected; with no tab the comparison is null against 0, which is false.
    /// </summary>
    public void OnPageChanged() { if (_doc?.SelectedAnnots.Count == 0) Build(); }
    public void OnShown() => Build();

    private static readonly string[] StyleCommands =
        ["fmt.styles", "fmt.fill", "fmt.stroke", "fmt.width", "fmt.borderstyle", "fmt.opacity", "fmt.fontsize", "fmt.fontcolor", "fmt.linestart", "fmt.lineend"];

    private void Build()
    {
        _root.Children.Clear();
        var tab = _doc;
        if (tab == null)
        {
            _root.Children.Add(Ui.Text(L.T("props.nodoc"), 12.5, "TextMuted", wrap: TextWrapping.Wrap));
            return;
        }
        // The selection wins over the tool, so a selected annotation is described even while an
        // annotation tool is active.
        if (tab.SelectedAnnots.Count > 0)
        {
            var sel = tab.SelectedAnnots;
            // With several annotations selected only the count appears in the title, and the
            // detail rows below are left out.
            var first = sel[0].Info;
            _root.Children.Add(Ui.Title(sel.Count == 1 ? first.Subtype.ToString() : L.F("props.selected", sel.Count), 15));
            if (sel.Count == 1)
            {
                // The stored page number starts at 0 and is shown from 1, so page 0 reads "1".
                Row(L.T("props.page"), (first.Page + 1).ToString());
                if (first.Author.Length > 0) Row(L.T("props.author"), first.Author);
                if (first.Modified.Length > 0) Row(L.T("props.modified"), first.Modified);
                Swatch(L.T("props.color"), first.Color);
                if (first.Contents.Length > 0) _root.Children.Add(Ui.Text(first.Contents, 12, wrap: TextWrapping.Wrap));
            }
            CommandButtons(StyleCommands.Concat(["fmt.openpopup", "fmt.makedefault", "comments.reply", "comments.status", "arr.front", "arr.back", "comments.deletesel"]));
            return;
        }
        var tool = tab.ToolId;
        // Any tool that is not an annotation tool falls through to the document view.
        if (_w.Cmds.Tools.IsAnnotTool(tool))
        {
            var s = CommentStyles.For(tool);
            _root.Children.Add(Ui.Title(_w.Commands.TryGet(tool, out var c) ? c.Label : tool, 15));
            Swatch(L.T("props.color"), s.Color);
            if (s.Fill != null) Swatch(L.T("props.fill"), s.Fill);
            Row(L.T("props.width"), s.Width.ToString("0.##") + " pt");
            // Opacity is held as a fraction: 0.5 is shown as "50 %".
            Row(L.T("props.opacity"), Math.Round(s.Opacity * 100) + " %");
            Row(L.T("props.fontsize"), s.FontSize.ToString("0.#") + " pt");
            CommandButtons(StyleCommands.Concat(["fmt.keepselected", "fmt.exclusive", "comments.styles"]));
            return;
        }
        var doc = tab.Session.Doc;
        _root.Children.Add(Ui.Title(tab.Session.DisplayName, 15));
        if (tab.Session.FilePath is { } path) Row(L.T("props.path"), path);
        Row(L.T("props.pages"), doc.PageCount.ToString());
        var page = tab.ActiveView.CurrentPage;
        // The range check keeps the Geometry lookup from failing when the view reports a page
        // outside the document.
        if (page >= 0 && page < doc.PageCount)
        {
            var g = doc.Geometry[page];
            Row(L.T("props.pagesize"), StatusBar.FormatLength(g.Width) + " × " + StatusBar.FormatLength(g.Height) + " " + Settings.Current.Units);
        }
        CommandButtons(["file.properties", "pages.rotate", "pages.cropmenu", "pages.resize"]);
    }

    private void Row(string label, string value)
    {
        var g = Ui.Grid("110,*", "auto");
        g.Children.Add(Ui.At(Ui.Text(label, 12, "TextMuted"), 0));
        g.Children.Add(Ui.At(Ui.Text(value, 12, wrap: TextWrapping.Wrap), 1));
        _root.Children.Add(g);
    }

    /// <summary>
    /// Masking drops the alpha byte, so 0x80FF0000 becomes "#ff0000" and the swatch is drawn
    /// opaque.
    /// </summary>
    private void Swatch(string label, uint argb) =>
        Swatch(label, "#" + (argb & 0xFFFFFF).ToString("x6"));

    private void Swatch(string label, string hex)
    {
        var g = Ui.Grid("110,auto,*", "auto");
        g.ColumnSpacing = 6;
        g.Children.Add(Ui.At(Ui.Text(label, 12, "TextMuted"), 0));
        g.Children.Add(Ui.At(new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
            BorderBrush = Theme.Brush("PaneBorder"), BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Theme.Parse(hex)),
        }, 1));
        g.Children.Add(Ui.At(Ui.Text(hex, 12), 2));
        _root.Children.Add(g);
    }

    /// <summary>The registered commands of the list that can run now, as buttons.</summary>
    private void CommandButtons(IEnumerable<string> ids)
    {
        var col = Ui.Col(2);
        col.Margin = new Thickness(0, 6, 0, 0);
        foreach (var id in ids)
        {
            // A command that is missing from the registry or cannot run now gets no button, so
            // each list may show fewer buttons than it names.
            if (!_w.Commands.TryGet(id, out var c) || !_w.Commands.CanExecute(c)) continue;
            // Commands that report themselves as checked get a semibold label.
            var content = Ui.Row(8, Icons.Image(c.Icon, 16), Ui.Text(c.Label, 12.5, weight: c.IsChecked?.Invoke() == true ? FontWeights.SemiBold : null));
            var b = Ui.Flat(content, () => _ = _w.Commands.Execute(id), c.Tip);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(b);
        }
        // When no command qualifies, the column is not added, so no empty gap with its top margin
        // is left.
        if (col.Children.Count > 0) _root.Children.Add(col);
    }
}
