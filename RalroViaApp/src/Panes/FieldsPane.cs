using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;

namespace RalroVia.App.Panes;

/// <summary>
/// The form fields of the active document: name, kind, value and page of each field. A click selects
/// the field on its page, a double click opens its properties.
/// </summary>
public sealed class FieldsPane : IPane
{
    private readonly MainWindow _w;
    private readonly Grid _root = new();
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _empty = Ui.Text("", 12.5, "TextMuted");
    private DocTab? _doc;
    /// <summary>
    /// Each Refresh increments _loading, so an older load that finishes later sees a different
    /// number and leaves the list alone.
    /// </summary>
    private int _loading;

    public string Id => "fields";
    public string Icon => "form";
    public FrameworkElement View => _root;

    public FieldsPane(MainWindow w)
    {
        _w = w;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Delete runs only after Select has marked the selected field, so the command acts on that
        // field. With nothing selected, it does nothing.
        var tools = Ui.Row(2,
            Ui.Flat(Icons.Image("properties"), () => _ = Properties(), L.T("cmd.form.properties")),
            Ui.Flat(Icons.Image("delete"), () => { if (Select()) _ = _w.Commands.Execute("form.deletefield"); }, L.T("cmd.form.deletefield")),
            Ui.Flat(Icons.Image("update"), () => Refresh(), L.T("ui.refresh")));
        tools.Margin = new Thickness(6, 0, 6, 4);
        _root.Children.Add(Ui.At(tools, 0, 0));
        var body = new Grid();
        body.Children.Add(_list);
        _empty.Margin = new Thickness(12);
        body.Children.Add(_empty);
        _root.Children.Add(Ui.At(body, 0, 1));
        _list.SelectionChanged += (_, _) => Select();
        _list.DoubleTapped += (_, _) => _ = Properties();
    }

    /// <summary>
    /// Each row carries its FieldEntry in Tag, so the selection maps straight back to its field.
    /// </summary>
    private FieldEntry? Selected => (_list.SelectedItem as ListViewItem)?.Tag as FieldEntry;

    public void SetDocument(DocTab? tab) { _doc = tab; Refresh(); }
    /// <summary>
    /// Only structure or field changes reload the list. Other edits leave it as it is.
    /// </summary>
    public void OnDocumentChanged(ChangeInfo change) { if (change.Structure || change.Fields) Refresh(); }
    /// <summary>Brings the first field of the page now shown into view in the list.</summary>
    public void OnPageChanged()
    {
        if (_doc is null) return;
        int page = _doc.ActiveView.CurrentPage;
        // Rows are sorted by page, so this finds the first field of that page in list order.
        // Scrolling does not change the selection.
        if (_list.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Tag is FieldEntry f && f.Page == page) is { } item)
            _list.ScrollIntoView(item);
    }
    public void OnShown() => Refresh();

    /// <summary>Reloads the list from the active document; a load overtaken by a newer one is dropped.</summary>
    public async void Refresh()
    {
        var tab = _doc;
        // The counter is increased even when there is no document, so a load still in flight is
        // dropped after the list is cleared.
        int mine = ++_loading;
        if (tab is null) { _list.Items.Clear(); _empty.Text = ""; return; }
        List<FieldEntry> fields = await _w.Cmds.FieldsOf(tab);
        if (mine != _loading || tab != _doc) return;
        // The selection is restored by name. With duplicate names, the last matching row ends up
        // selected, and setting it raises SelectionChanged, which marks the field again.
        string? keep = Selected?.Name;
        _list.Items.Clear();
        // Fields with a negative page sort after all others, and within one page a higher Rect.Y
        // comes first. For example, pages 2, -1 and 0 are listed as 0, 2, -1.
        foreach (var f in fields.OrderBy(f => f.Page < 0 ? int.MaxValue : f.Page).ThenBy(f => -f.Rect.Y))
        {
            // The page is shown one-based and left out when negative. An empty value adds nothing
            // to the line.
            var line = Ui.Row(8, Icons.Image(KindIcon(f.Kind), 18),
                Ui.Col(1,
                    Ui.Text(f.Name, 12.5, "Text", Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping.NoWrap),
                    Ui.Text(L.T("field.kind." + f.Kind.ToString().ToLowerInvariant())
                        + (f.Page >= 0 ? " · " + L.F("ui.pageno", f.Page + 1) : "")
                        + (f.Value.Length > 0 ? " · " + f.Value : ""), 11.5, "TextMuted", wrap: TextWrapping.NoWrap)));
            var item = new ListViewItem { Content = line, Tag = f };
            _list.Items.Add(item);
            if (f.Name == keep) _list.SelectedItem = item;
        }
        _empty.Text = fields.Count == 0 ? L.T("fields.none") : "";
    }

    /// <summary>Marks the selected field on its page and scrolls to it; false when nothing is selected.</summary>
    private bool Select()
    {
        if (_doc is null || Selected is not { } f) return false;
        var v = _doc.ActiveView;
        _w.Cmds.SelectField(v, f);
        // Fields without a page are selected but not scrolled to.
        if (f.Page >= 0) v.Reveal(f.Page, f.Rect);
        return true;
    }

    private async Task Properties()
    {
        // Select runs first, so the field is marked before its properties open. Without a document
        // or a selection, nothing happens.
        if (_doc is { } tab && Select() && Selected is { } f) await _w.Cmds.FieldProperties(tab, f);
    }

    /// <summary>
    /// Kinds not listed here, including plain text fields, get the text icon.
    /// </summary>
    private static string KindIcon(FieldKind k) => k switch
    {
        FieldKind.Checkbox => "field-check",
        FieldKind.RadioButton => "field-radio",
        FieldKind.ComboBox => "field-dropdown",
        FieldKind.ListBox => "field-list",
        FieldKind.PushButton => "field-button",
        FieldKind.Signature => "field-signature",
        FieldKind.DateField => "field-date",
        FieldKind.Image => "field-image",
        FieldKind.Barcode or FieldKind.QrCode => "field-barcode",
        _ => "field-text",
    };
}
