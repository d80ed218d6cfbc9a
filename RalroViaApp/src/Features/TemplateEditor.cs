/*
 * Builds a dialog form for composing one business document of a TemplateKind and turns it into a
 * PDF. Build lays out only the sections that kind needs and registers each input control in a
 * keyed dictionary. Collect reads those dictionaries back into a DocData layered over the starting
 * document, so a key that a kind lacks yields an empty value or the starting value. Every
 * control's change event calls Changed, which debounces, collects, validates and renders page one
 * into the preview image off the UI thread. OpenAsync creates the editor, calls Build once, then
 * shows the dialog in a loop until the document is validated, numbered, rendered, remembered and
 * opened, or the dialog is cancelled.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Templates;

namespace RalroVia.App.Features;

/// The template editors (invoice, quote, order, delivery note, letter, receipt): the form shape is
/// identical, only the fields under each section differ.
///
/// The preview is what makes this tool different from a PDF form filler: the same drawing code the
/// saved document uses, rendered on every change. No second code path means no preview that
/// promises something the PDF does not deliver.
public sealed class TemplateEditor
{
    private readonly TemplateKind _kind;
    /// <summary>
    /// Produces the sender block from a DocData. It is called once in Build for the read-only
    /// sender text and again at the end of Collect, so the sender is derived from the finished
    /// document.
    /// </summary>
    private readonly Func<DocData, Core.Templates.Sender> _sender;
    /// The render input is needed by the preview and nothing else: callers give it lazily.
    private readonly Func<RenderInputFactory> _render;
    /// <summary>
    /// In the code here this flag only chooses which hint text appears under the sender block.
    /// </summary>
    private readonly bool _company;
    private readonly Grid _root = new() { ColumnSpacing = 18 };
    private readonly StackPanel _form = new() { Spacing = 6, Width = 560 };
    private readonly Image _preview = new() { Width = 380, Height = 540, Stretch = Stretch.Uniform };
    private readonly TextBlock _problems = Ui.Text("", 12, brush: "Danger", wrap: TextWrapping.Wrap);

    /// <summary>
    /// Each dictionary maps a field key to its control. A kind that shows no control for a key has
    /// no entry, and the readers T, D, C and B fall back to empty values for it. Some keys, such as
    /// "service", "closing" and "notes", are created by different kinds for the same DocData field,
    /// and never twice in one form.
    /// </summary>
    private readonly Dictionary<string, TextBox> _text = [];
    private readonly Dictionary<string, CalendarDatePicker> _dates = [];
    private readonly Dictionary<string, ComboBox> _choices = [];
    private readonly Dictionary<string, CheckBox> _checks = [];

    /// Item rows are kept in their own list so that each row can be removed and read back in order.
    private readonly StackPanel _items = new() { Spacing = 4 };

    /// <summary>
    /// One tuple per item row, in display order. Items reads them in this order, and the Host grid
    /// is the element that is removed from _items when the row is deleted.
    /// </summary>
    private readonly List<(TextBox Description, TextBox Qty, ComboBox Unit, TextBox Price, ComboBox Rate, Grid Host)> _rows = [];

    /// <summary>
    /// Belongs to the newest pending preview. Each Changed call cancels the previous one, which is
    /// how a stale render learns it was overtaken.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// The document the form was opened with. Collect starts from a copy of it, so any field
    /// without a control keeps its starting value.
    /// </summary>
    private DocData _start;

    public TemplateEditor(
        TemplateKind kind,
        DocData start,
        bool companyMode,
        Func<DocData, Core.Templates.Sender> sender,
        Func<RenderInputFactory> render)
    {
        _kind = kind;
        _start = start;
        _company = companyMode;
        _sender = sender;
        _render = render;
    }

    private void Section(string title)
    {
        // Section headings go straight into _form, so sections appear in the order Build calls
        // them.
        TextBlock text = Ui.Text(title, 13.5, "Accent", Microsoft.UI.Text.FontWeights.SemiBold);
        text.Margin = new Thickness(0, 10, 0, 2);
        _form.Children.Add(text);
    }

    private FrameworkElement Labeled(string label, FrameworkElement control, double labelWidth = 150)
    {
        // The label column has a fixed width (150 by default) and the control takes the rest, so
        // labels line up across rows.
        Grid row = Ui.Grid($"{labelWidth},*", "auto");
        TextBlock text = Ui.Text(label, 12.5, wrap: TextWrapping.Wrap);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Ui.At(text, 0));
        row.Children.Add(Ui.At(control, 1));
        return row;
    }

    private TextBox Text(string key, string label, string value, bool multi = false, string placeholder = "", double height = 0)
    {
        TextBox box = new()
        {
            Text = value,
            AcceptsReturn = multi,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            PlaceholderText = placeholder,
        };
        if (multi)
        {
            // A multi-line box gets the given height, or 64 when none is passed (height 0).
            box.MinHeight = height > 0 ? height : 64;
        }
        // The handler is attached after Text is set in the initializer, so filling in the starting
        // value does not trigger a preview. Later edits do.
        box.TextChanged += (_, _) => Changed();
        // Registering under the key is what makes the value visible to T and therefore to Collect.
        _text[key] = box;
        _form.Children.Add(Labeled(label, box));
        return box;
    }

    /// Two or three small fields in one line (ZIP + city + country, city + country).
    private void Row(params (string Key, string Label, string Value, double Width)[] fields)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach ((string key, string label, string value, double width) in fields)
        {
            // These boxes carry their label as a Header instead of going through Labeled, so
            // several fit side by side in one horizontal row.
            TextBox box = new() { Text = value, Header = label, Width = width };
            box.TextChanged += (_, _) => Changed();
            _text[key] = box;
            row.Children.Add(box);
        }
        _form.Children.Add(row);
    }

    private void Date(string key, string label, DateOnly? value, bool optional)
    {
        CalendarDatePicker picker = new()
        {
            Date = value is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue)) : null,
            PlaceholderText = optional ? L.T("tpl.nodate") : "",
            DateFormat = "{day.integer(2)}.{month.integer(2)}.{year.full}",
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        picker.DateChanged += (_, _) => Changed();
        _dates[key] = picker;
        _form.Children.Add(Labeled(label, picker));
    }

    private void Choice(string key, string label, IEnumerable<(string Value, string Display)> options, string value)
    {
        // The options are materialized once because they are enumerated twice: once for the
        // display texts and once for the index lookup.
        List<(string Value, string Display)> list = options.ToList();
        ComboBox box = new()
        {
            ItemsSource = list.Select(o => o.Display).ToList(),
            SelectedIndex = Math.Max(0, list.FindIndex(o => o.Value == value)),
            Width = 300,
            Tag = list,
        };
        box.SelectionChanged += (_, _) => Changed();
        _choices[key] = box;
        _form.Children.Add(Labeled(label, box));
    }

    private void Check(string key, string label, bool value)
    {
        CheckBox box = new() { Content = label, IsChecked = value };
        // A CheckBox raises Checked and Unchecked separately, so both must be handled for every
        // toggle to refresh the preview.
        box.Checked += (_, _) => Changed();
        box.Unchecked += (_, _) => Changed();
        _checks[key] = box;
        _form.Children.Add(box);
    }

    /// <summary>
    /// T returns "" for a key that was never created. This lets Collect use one field list for
    /// every kind.
    /// </summary>
    private string T(string key) => _text.TryGetValue(key, out TextBox? box) ? box.Text : "";
    private DateOnly? D(string key) =>
        _dates.TryGetValue(key, out CalendarDatePicker? picker) && picker.Date is { } d
            ? DateOnly.FromDateTime(d.Date)
            : null;
    private string C(string key)
    {
        // Each guard returns "": a missing key, a Tag that is not the option list, or no
        // selection. For example, with the language options, index 1 maps to "en".
        if (!_choices.TryGetValue(key, out ComboBox? box) || box.Tag is not List<(string Value, string Display)> list || box.SelectedIndex < 0)
        {
            return "";
        }
        return list[box.SelectedIndex].Value;
    }
    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts.
    /// </summary>
    private bool B(string key) => _checks.TryGetValue(key, out CheckBox? box) && box.IsChecked == true;

    /// ---- Positions ----

    private void AddItemRow(ItemInput it)
    {
        // These column widths match the header grid built in Build, so each row lines up under its
        // column captions.
        Grid row = Ui.Grid("*,62,92,92,66,32", "auto");
        row.ColumnSpacing = 4;
        TextBox description = new() { Text = it.Description, PlaceholderText = L.T("tpl.item.desc"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        TextBox qty = new() { Text = it.Qty, PlaceholderText = "1", TextAlignment = TextAlignment.Right };

        List<string> units = [.. UnitCodes.All];
        // Unit names are translated with the language selected at the moment the row is created,
        // or the start language if none is selected yet. Rows that already exist keep the labels
        // they were built with.
        PdfLabels lab = PdfLabels.For(C("lang").Length > 0 ? C("lang") : _start.Language);
        ComboBox unit = new()
        {
            ItemsSource = units.Select(u => lab.Unit(u)).ToList(),
            SelectedIndex = Math.Max(0, units.IndexOf(it.Unit)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Tag = units,
        };

        TextBox price = new() { Text = it.Price, PlaceholderText = "0,00", TextAlignment = TextAlignment.Right };
        ComboBox rate = new()
        {
            ItemsSource = Rates.Select(r => r + " %").ToList(),
            SelectedIndex = Math.Max(0, Array.IndexOf(Rates, it.Rate)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // The click action is empty here. The real removal is attached below, because it needs the
        // tuple entry that does not exist yet.
        Button remove = Ui.Flat(Icons.Image("delete", 16), () => { }, L.T("tpl.item.delete"));
        row.Children.Add(Ui.At(description, 0));
        row.Children.Add(Ui.At(qty, 1));
        row.Children.Add(Ui.At(unit, 2));
        row.Children.Add(Ui.At(price, 3));
        row.Children.Add(Ui.At(rate, 4));
        row.Children.Add(Ui.At(remove, 5));

        (TextBox Description, TextBox Qty, ComboBox Unit, TextBox Price, ComboBox Rate, Grid Host) entry = (description, qty, unit, price, rate, row);
        _rows.Add(entry);
        remove.Click += (_, _) =>
        {
            _rows.Remove(entry);
            _items.Children.Remove(row);
            Changed();
        };
        foreach (TextBox box in new[] { description, qty, price })
        {
            box.TextChanged += (_, _) => Changed();
        }
        unit.SelectionChanged += (_, _) => Changed();
        rate.SelectionChanged += (_, _) => Changed();
        _items.Children.Add(row);
    }

    /// <summary>
    /// Rows are read in list order, which is display order. A unit combo without its code list or
    /// without a selection falls back to "C62", and a missing rate selection falls back to the
    /// first rate.
    /// </summary>
    private List<ItemInput> Items() =>
        [.. _rows.Select(r => new ItemInput(
            r.Description.Text,
            r.Qty.Text,
            r.Unit.Tag is List<string> units && r.Unit.SelectedIndex >= 0 ? units[r.Unit.SelectedIndex] : "C62",
            r.Price.Text,
            Rates[Math.Max(0, r.Rate.SelectedIndex)]))];

    /// ---- Build ----

    public FrameworkElement Build(IReadOnlyList<Core.Templates.Party> addressBook)
    {
        // The form is built from _start, the same document that Collect later copies.
        DocData doc = _start;
        // Whether the kind has item rows decides both the items section and, together with
        // receipts, the VAT section.
        bool items = TemplateKinds.HasItems(_kind);

        /// ---- Language ----
        Choice("lang", L.T("tpl.lang"),
        [
            ("de", "Deutsch"), ("en", "English"),
        ], doc.Language);

        /// ---- Sender ----
        Section(L.T("tpl.sec.sender"));
        Core.Templates.Sender sender = _sender(doc);
        // Sender lines that are blank after trimming are skipped. VatId and TaxNo share one line
        // joined by " · ", and an empty one is dropped, so a VatId with no TaxNo shows only the
        // VatId.
        _form.Children.Add(Ui.Text(string.Join("\n",
            new[] { sender.Name, sender.Street, sender.ZipCity, string.Join(" · ", new[] { sender.VatId, sender.TaxNo }.Where(x => x.Length > 0)) }
                .Where(x => x.Trim().Length > 0)), 12, "TextMuted", wrap: TextWrapping.Wrap));
        _form.Children.Add(Ui.Text(_company ? L.T("tpl.sender.company") : L.T("tpl.sender.personal"), 11.5, "TextMuted", wrap: TextWrapping.Wrap));

        /// ---- Recipient ----
        Section(_kind == TemplateKind.Receipt ? L.T("tpl.sec.payer") : L.T("tpl.sec.recipient"));
        // The address-book picker appears only when there are saved recipients. It is not
        // registered in any dictionary, so Collect never reads it.
        if (addressBook.Count > 0)
        {
            ComboBox book = new()
            {
                ItemsSource = addressBook.Select(p => p.Name + (p.City.Length > 0 ? ", " + p.City : "")).ToList(),
                PlaceholderText = L.T("tpl.addressbook"),
                Width = 300,
            };
            book.SelectionChanged += (_, _) =>
            {
                // A selection index of -1 (no selection) is ignored.
                if (book.SelectedIndex < 0)
                {
                    return;
                }
                Core.Templates.Party party = addressBook[book.SelectedIndex];
                // These recipient boxes exist for every kind, so indexing directly cannot miss.
                // Each assignment fires TextChanged, and the debounce in Changed folds the burst
                // into one preview.
                _text["r.name"].Text = party.Name;
                _text["r.addition"].Text = party.Addition;
                _text["r.street"].Text = party.Street;
                _text["r.zip"].Text = party.Zip;
                _text["r.city"].Text = party.City;
                _text["r.country"].Text = party.Country;
                _text["r.email"].Text = party.Email;
                // The VAT ID box exists only for invoices, so it is looked up instead of indexed.
                if (_text.TryGetValue("r.vatid", out TextBox? tax))
                {
                    tax.Text = party.VatId;
                }
            };
            _form.Children.Add(Labeled(L.T("tpl.addressbook"), book));
        }

        Core.Templates.Party r = doc.Recipient;
        Text("r.name", L.T("tpl.r.name"), r.Name);
        Text("r.addition", L.T("tpl.r.addition"), r.Addition);
        Text("r.street", L.T("tpl.r.street"), r.Street);
        Row(("r.zip", L.T("tpl.r.zip"), r.Zip, 100), ("r.city", L.T("tpl.r.city"), r.City, 250), ("r.country", L.T("tpl.r.country"), r.Country, 80));
        if (_kind == TemplateKind.Invoice)
        {
            Text("r.vatid", L.T("tpl.r.vatid"), r.VatId);
        }
        Text("r.email", L.T("tpl.r.email"), r.Email);

        /// ---- Document ----
        Section(L.T("tpl.sec.document"));
        if (_kind != TemplateKind.Receipt)
        {
            Text("subject", _kind == TemplateKind.Letter ? L.T("tpl.subject") : L.T("tpl.title"), doc.Subject,
                placeholder: _kind == TemplateKind.Letter ? "" : PdfLabels.For(doc.Language).Title(_kind));
        }
        Date("date", L.T("tpl.date"), doc.Date, false);
        if (_kind != TemplateKind.Letter && _kind != TemplateKind.Receipt)
        {
            Text("customerno", L.T("tpl.customerno"), doc.CustomerNo);
        }
        if (_kind == TemplateKind.Invoice)
        {
            // Invoices and deliveries/orders both store their date under "service". The kinds
            // never overlap, so only one picker holds that key.
            Date("service", L.T("tpl.servicedate"), doc.ServiceDate, true);
            Date("serviceend", L.T("tpl.serviceend"), doc.ServiceEnd, true);
            Text("buyerref", L.T("tpl.buyerref"), doc.BuyerReference, placeholder: L.T("tpl.buyerref.hint"));
        }
        if (_kind == TemplateKind.Delivery || _kind == TemplateKind.Order)
        {
            Date("service", L.T("tpl.deliverydate"), doc.ServiceDate, true);
        }
        if (_kind == TemplateKind.Offer)
        {
            Date("validuntil", L.T("tpl.validuntil"), doc.ValidUntil, true);
        }
        if (_kind != TemplateKind.Receipt)
        {
            Text("yourref", L.T("tpl.yourref"), doc.YourRef);
            Date("yourrefdate", L.T("tpl.yourrefdate"), doc.YourRefDate, true);
        }
        if (_kind == TemplateKind.Letter)
        {
            Text("ourref", L.T("tpl.ourref"), doc.OurRef);
        }

        /// ---- Items ----
        if (items)
        {
            Section(L.T("tpl.sec.items"));
            Grid head = Ui.Grid("*,62,92,92,66,32", "auto");
            head.ColumnSpacing = 4;
            string[] columns = [L.T("tpl.item.desc"), L.T("tpl.item.qty"), L.T("tpl.item.unit"), L.T("tpl.item.price"), L.T("tpl.item.rate")];
            for (int c = 0; c < columns.Length; c++)
            {
                head.Children.Add(Ui.At(Ui.Text(columns[c], 11.5, "TextMuted"), c));
            }
            _form.Children.Add(head);
            _form.Children.Add(_items);
            // An empty item list still gets one blank row (quantity "1", unit "C62", rate 19), so
            // the table is never empty when the form opens.
            foreach (ItemInput it in doc.Items.Count > 0 ? doc.Items : [new ItemInput("", "1", "C62", "", 19)])
            {
                AddItemRow(it);
            }
            // Adding a row sets its text in initializers without raising events, so Changed is
            // called explicitly to refresh the preview.
            _form.Children.Add(Ui.Button(L.T("tpl.item.add"), () => { AddItemRow(new("", "1", "C62", "", 19)); Changed(); }, false, "add-bookmark"));

            if (_kind == TemplateKind.Delivery)
            {
                Check("showprices", L.T("tpl.showprices"), doc.ShowPrices);
            }
        }

        /// ---- VAT treatment ----
        if (items || _kind == TemplateKind.Receipt)
        {
            Section(L.T("tpl.sec.vat"));
            // Enum names are the stored values, and Collect parses them back with Enum.TryParse.
            Choice("vat", L.T("tpl.vatmode"),
            [
                (VatMode.Standard.ToString(), L.T("tpl.vat.standard")),
                (VatMode.SmallBusiness.ToString(), L.T("tpl.vat.small")),
                (VatMode.ReverseCharge.ToString(), L.T("tpl.vat.reverse")),
            ], doc.VatMode.ToString());
            if (items)
            {
                Text("exemption", L.T("tpl.exemption"), doc.ExemptionNote, placeholder: L.T("tpl.exemption.hint"));
            }
            if (_kind == TemplateKind.Invoice)
            {
                // Payment terms exist only on invoices. For other kinds, Collect keeps PaymentDays
                // from the starting document because no "paydays" box exists.
                Row(
                    ("paydays", L.T("tpl.paydays"), doc.PaymentDays, 120),
                    ("skontopct", L.T("tpl.skontopct"), doc.SkontoPercent, 120),
                    ("skontodays", L.T("tpl.skontodays"), doc.SkontoDays, 120));
            }
        }

        /// ---- Texts ----
        Section(L.T("tpl.sec.texts"));
        switch (_kind)
        {
            case TemplateKind.Letter:
                Text("salutation", L.T("tpl.salutation"), doc.Salutation);
                Text("body", L.T("tpl.body"), doc.Body, multi: true, height: 200);
                Text("closing", L.T("tpl.closing"), doc.Closing);
                Row(("signer", L.T("tpl.signer"), doc.Signer, 250), ("signertitle", L.T("tpl.signertitle"), doc.SignerTitle, 250));
                break;
            case TemplateKind.Receipt:
                Row(("amount", L.T("tpl.amount"), doc.Amount, 150));
                // Each rate's number text is its value, and Collect parses it back with
                // int.TryParse.
                Choice("receiptrate", L.T("tpl.receiptrate"), Rates.Select(x => (x.ToString(), x + " %")).ToList(), doc.ReceiptRate.ToString());
                Text("purpose", L.T("tpl.purpose"), doc.Purpose);
                Text("place", L.T("tpl.place"), doc.Place);
                Text("notes", L.T("tpl.notes"), doc.Notes, multi: true);
                break;
            default:
                Text("intro", L.T("tpl.intro"), doc.Intro, multi: true);
                Text("notes", L.T("tpl.notes"), doc.Notes, multi: true);
                Text("closing", L.T("tpl.closing"), doc.Closing);
                break;
        }

        /// ---- Output ----
        if (_kind == TemplateKind.Invoice)
        {
            Section(L.T("tpl.sec.output"));
            // The e-invoice choice starts from the last saved setting, while XRechnung always
            // starts unchecked.
            Check("einvoice", L.T("tpl.einvoice"), Settings.Current.EInvoice);
            _form.Children.Add(Ui.Text(L.T("tpl.einvoice.hint"), 11.5, "TextMuted", wrap: TextWrapping.Wrap));
            Check("xrechnung", L.T("tpl.xrechnung"), false);
        }

        // The problem list sits at the bottom of the form, and Changed rewrites it on every
        // preview.
        _form.Children.Add(_problems);

        // Both columns size to their content: the form has a fixed width of 560 and the preview is
        // 380.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ScrollViewer scroll = new() { Content = _form, MaxHeight = 640, Padding = new Thickness(0, 0, 16, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _root.Children.Add(Ui.At(scroll, 0));

        Border previewFrame = new()
        {
            Background = Theme.Brush("CanvasBg"),
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(4),
            Child = _preview,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _root.Children.Add(Ui.At(Ui.Col(4, Ui.Text(L.T("ui.preview"), 12, "TextMuted"), previewFrame), 1));

        // The first Changed call renders the initial preview, because filling in the starting
        // values raised no change events.
        Changed();
        return _root;
    }

    /// <summary>
    /// Shows the editor for a new document of that kind. "Create" renders it (as a PDF/A-3 e-invoice
    /// with its Factur-X/XRechnung XML when chosen), gives it the next number of its sequence (the
    /// company's in company mode) and opens it as a new tab; "Save as" writes it to a file first and
    /// opens that. A document with problems goes back to the form.
    /// </summary>
    public static async Task OpenAsync(MainWindow w, TemplateKind kind, DocData data, RenderInputFactory render)
    {
        var account = w.Cmds.Account;
        bool company = account.CompanyMode;
        // The start document is stamped with the requested kind. The sender comes from the
        // document itself, and the render factory is only wrapped so the preview can request it on
        // demand.
        var editor = new TemplateEditor(kind, data with { Kind = kind }, company, d => d.Sender, () => render);
        // The form is built once and reused by every pass of the loop, so what the user entered
        // survives a failed validation or a cancelled save.
        FrameworkElement content = editor.Build(Settings.Current.Recipients);
        string title = L.T("cmd.tpl." + kind.ApiKind());
        while (true)
        {
            ContentDialog dialog = Dialogs.Make(title, content, L.T("tpl.create"), L.T("tpl.saveas"), L.T("ui.cancel"));
            dialog.Resources["ContentDialogMaxWidth"] = 1100.0;
            ContentDialogResult result = await Dialogs.ShowAsync(dialog);
            // The form is reused when the dialog opens again, so it leaves this one first.
            dialog.Content = null;
            // None is the Cancel button or dismissal. Create is Primary and "Save as" is
            // Secondary.
            if (result == ContentDialogResult.None) return;
            // An e-invoice needs its own edition (FeatureGate "tpl.einvoice"); without it the unlock dialog
            // opens and the form comes back.
            if (editor.EInvoice && !Core.Account.FeatureGate.Allowed("tpl.einvoice", account.Licence.Edition))
            {
                await w.Cmds.UnlockDialog("tpl.einvoice");
                continue;
            }

            // Validation runs on the same collected document and totals that are later rendered.
            // Any problem returns the user to the form with a bulleted list.
            DocData doc = editor.Collect();
            Totals totals = InvoiceCalc.Calc(doc);
            List<Problem> problems = Validation.Validate(doc, totals, editor.EInvoice);
            if (problems.Count > 0)
            {
                await Dialogs.Message(title, L.T("tpl.problems") + "\n" + string.Join("\n", problems.Select(p => "• " + ProblemText(p))));
                continue;
            }

            byte[] bytes;
            string number;
            try
            {
                // Unnumbered kinds get "". In company mode the number comes from the account, and
                // otherwise from the local file-backed sequence for this kind.
                number = !TemplateKinds.Numbered(kind) ? ""
                    : company ? await account.CompanyNumber(kind)
                    : new NumberRegistry(new FileNumberStorage()).Sequence(kind).Issue();
                doc = doc with { Number = number };
                // Unlike the preview, the factory receives the real number here.
                RenderInput input = render(doc, totals, number);
                bool eInvoice = editor.EInvoice, xRechnung = editor.XRechnung;
                bytes = await Task.Run(() =>
                {
                    if (!eInvoice) return PdfLayout.RenderBytes(input);
                    // The CII XML is built for the chosen guideline, XRechnung or EN 16931. It is
                    // then embedded as UTF-8 into a PDF/A-3 conversion of the rendered PDF, titled
                    // with the kind's title and the number.
                    string xml = CiiXml.Build(doc, totals, input.Labels.Cii(doc), xRechnung ? CiiXml.GuidelineXRechnung : CiiXml.GuidelineEn16931);
                    using var pdf = PdfLayout.Render(input);
                    // Trim removes the separating space when the number is empty.
                    return PdfA3.Convert(pdf, (input.Labels.Title(kind) + " " + number).Trim(), doc.Sender.Name, System.Text.Encoding.UTF8.GetBytes(xml));
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Account.ApiException or IOException or InvalidOperationException)
            {
                Log.Error("template: " + ex.Message);
                await Dialogs.Message(title, ex.Message);
                continue;
            }

            // The choice and the recipient are remembered for the next document.
            if (kind == TemplateKind.Invoice) Settings.Current.EInvoice = editor.EInvoice;
            // The address book is kept most-recent first: any entry with the same Key is removed
            // before inserting at index 0. The list is capped at 200, so with 201 entries the last
            // one is dropped.
            if (doc.Recipient.HasName)
            {
                Settings.Current.Recipients.RemoveAll(x => x.Key == doc.Recipient.Key);
                Settings.Current.Recipients.Insert(0, doc.Recipient);
                if (Settings.Current.Recipients.Count > 200) Settings.Current.Recipients.RemoveRange(200, Settings.Current.Recipients.Count - 200);
            }
            Settings.Save();

            // Empty parts are dropped before joining. A title "Invoice" with number "R-17" gives
            // "Invoice R-17.pdf", and an unnumbered kind gives just "Title.pdf".
            string name = string.Join(" ", new[] { PdfLabels.For(doc.Language).Title(kind), number }.Where(x => x.Length > 0)) + ".pdf";
            if (result == ContentDialogResult.Secondary)
            {
                string? path = await Dialogs.SaveFile(name, "PDF", ".pdf");
                // Cancelling the save dialog returns to the form instead of discarding the work.
                if (path is null) continue;
                await File.WriteAllBytesAsync(path, bytes);
                await w.OpenFileAsync(path);
            }
            else
            {
                // The new document opens as an unsaved tab, so the user decides later whether to
                // keep it.
                await w.OpenBytesAsync(bytes, name: name, dirty: true);
            }
            return;
        }
    }

    /// Pulls the current form into a DocData.
    public DocData Collect()
    {
        // Starting from a copy of _start keeps every field this form has no control for. The
        // language falls back to the start language when nothing is selected.
        DocData doc = _start with { Language = C("lang").Length > 0 ? C("lang") : _start.Language };

        Core.Templates.Party recipient = new()
        {
            Name = T("r.name"),
            Addition = T("r.addition"),
            Street = T("r.street"),
            Zip = T("r.zip"),
            City = T("r.city"),
            Country = T("r.country").Length > 0 ? T("r.country") : "DE",
            VatId = T("r.vatid"),
            Email = T("r.email"),
        };

        doc = doc with
        {
            Recipient = recipient,
            Subject = T("subject"),
            Date = D("date") ?? DateOnly.FromDateTime(DateTime.Today),
            CustomerNo = T("customerno"),
            ServiceDate = D("service"),
            ServiceEnd = D("serviceend"),
            ValidUntil = D("validuntil"),
            BuyerReference = T("buyerref"),
            YourRef = T("yourref"),
            YourRefDate = D("yourrefdate"),
            OurRef = T("ourref"),

            Items = TemplateKinds.HasItems(_kind) ? Items() : [],
            ShowPrices = B("showprices"),

            VatMode = Enum.TryParse(C("vat"), out VatMode m) ? m : _start.VatMode,
            ExemptionNote = T("exemption"),
            PaymentDays = _text.ContainsKey("paydays") ? T("paydays") : _start.PaymentDays,
            SkontoPercent = T("skontopct"),
            SkontoDays = T("skontodays"),

            Intro = T("intro"),
            Notes = T("notes"),
            Closing = T("closing"),
            Salutation = T("salutation"),
            Body = T("body"),
            Signer = T("signer"),
            SignerTitle = T("signertitle"),

            Amount = T("amount"),
            ReceiptRate = int.TryParse(C("receiptrate"), out int rr) ? rr : _start.ReceiptRate,
            Purpose = T("purpose"),
            Place = T("place"),
        };
        // The sender is resolved last, from the otherwise finished document.
        return doc with { Sender = _sender(doc) };
    }

    /// <summary>
    /// Both flags are false for every kind except invoices. For invoices, B reports the checkbox
    /// state.
    /// </summary>
    public bool EInvoice => _kind == TemplateKind.Invoice && B("einvoice");
    public bool XRechnung => _kind == TemplateKind.Invoice && B("xrechnung");

    /// Live preview: render the document the form currently describes and show it. Debounced, so a
    /// fast typist does not start fifty renders, and a render that is overtaken is discarded rather
    /// than shown out of order.
    private async void Changed()
    {
        // Cancelling the earlier source stops its delay or marks its render as stale. Only the
        // newest call goes on to update the image.
        _previewCts?.Cancel();
        CancellationTokenSource cts = _previewCts = new();
        try
        {
            // The 350 ms wait is the debounce: every further change within that time restarts it.
            await Task.Delay(350, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        DocData doc;
        try
        {
            doc = Collect();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            /// A form in the middle of being filled in is not broken: the preview waits for
            /// something that collects, instead of complaining about every keystroke.
            return;
        }

        Core.Templates.Totals totals = InvoiceCalc.Calc(doc);
        List<Problem> problems = Validation.Validate(doc, totals, EInvoice);
        // The problem list is shown under the form while editing, in the same wording the save
        // path uses.
        _problems.Text = problems.Count == 0
            ? ""
            : L.T("tpl.problems") + "\n" + string.Join("\n", problems.Select(p => "• " + ProblemText(p)));

        /// A document with an unmade number is still worth previewing: the preview says the number
        /// is pending instead of leaving a gap.
        PdfLabels labels = PdfLabels.For(doc.Language);

        // The factory is requested only now, on the UI thread, just before rendering.
        RenderInputFactory factory = _render();
        try
        {
            /// Layout runs together with the renderer so the UI thread is not held while the
            /// page is drawn.
            RenderedBitmap image = await Task.Run(() =>
            {
                // Numbered kinds get the label's pending-number text where the number would be
                // printed. Unnumbered kinds get "".
                byte[] bytes = PdfLayout.RenderBytes(factory(
                    doc,
                    totals,
                    TemplateKinds.Numbered(doc.Kind) ? labels.NumberPending : ""));
                using PdfiumDocument shot = PdfiumDocument.Open(bytes, null);
                // Page one is rendered through PdfiumThread.Invoke. The disposable document is
                // released when the lambda ends.
                return PdfiumThread.Invoke(() => shot.RenderPage(0, 760, RenderOptions.Annotations, 0));
            }, cts.Token);

            // A newer change arrived while this render ran, so its picture would be out of date.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            WriteableBitmap bitmap = new(image.Width, image.Height);
            using (Stream stream = bitmap.PixelBuffer.AsStream())
            {
                // The rendered pixels are copied straight into the bitmap's buffer, and Invalidate
                // makes the image show the new content.
                stream.Write(image.Pixels, 0, image.Pixels.Length);
            }
            bitmap.Invalidate();
            _preview.Source = bitmap;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not TaskCanceledException)
        {
            Log.Error("template preview: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            /// A newer preview overtook this one: there is nothing to show and nothing to report.
        }
    }

    public static string ProblemText(Problem p) =>
        L.T("tpl.problem." + p.Code.ToString().ToLowerInvariant())
        + (p.Line >= 0 ? " (" + L.F("tpl.problem.line", p.Line + 1) + ")" : "");

    /// <summary>
    /// Item rows and the receipt choice both list these rates. Indices into them are what the rate
    /// combos store.
    /// </summary>
    private static readonly int[] Rates = VatRates.All;

    /// <summary>
    /// The preview passes a placeholder number text and OpenAsync passes the issued number.
    /// Everything else about the render input comes from the caller.
    /// </summary>
    public delegate RenderInput RenderInputFactory(DocData doc, Totals totals, string numberText);
}
