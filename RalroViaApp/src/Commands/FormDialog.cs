/*
 * Builds a modal settings dialog from fields added in call order and returns their values. Each
 * field adds its control to _panel and registers a Field whose Read function gives a typed value
 * and a text; Values runs every Read into a FormValues. On OK, Check enforces required texts,
 * parsable page lists and the optional Validate callback, and an error keeps the dialog open.
 * Field changes call Changed, which refreshes the live preview 250 ms after the last change.
 * FormValues returns values by key, with typed accessors that fall back to the text.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.Core.Model;

namespace RalroVia.App.Commands;

/// <summary>
/// The settings dialog most commands show: fields are added in order (each returns the dialog),
/// <see cref="ShowAsync"/> returns their values, or null when cancelled. The id names the dialog
/// for UI automation.
/// </summary>
public sealed class FormDialog(string id, string title)
{
    /// <summary>
    /// Read is called only when values are collected, so it reports the control's state at that
    /// moment.
    /// </summary>
    private sealed record Field(string Key, Func<(object? Value, string Text)> Read);

    /// <summary>
    /// Field order is call order; a later field with the same key overwrites the earlier value in
    /// FormValues.
    /// </summary>
    private readonly List<Field> _fields = [];
    private readonly StackPanel _panel = new() { Spacing = 10, Width = 420 };
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("Danger"), Visibility = Visibility.Collapsed };
    private readonly List<string> _required = [];
    /// <summary>
    /// Keys of page fields, whose null value Check reports as invalid.
    /// </summary>
    private readonly List<string> _pageKeys = [];
    private Func<FormValues, Task<ImageSource?>>? _preview;
    private NumberBox? _previewPage;
    private readonly Image _previewImage = new() { Width = 260, Stretch = Stretch.Uniform };
    /// <summary>
    /// Counts changes so that only the newest pending preview refresh goes ahead.
    /// </summary>
    private int _previewVersion;

    /// <summary>Returns an error text that keeps the dialog open, or null to accept.</summary>
    public Func<FormValues, string?>? Validate { get; set; }
    public string PrimaryText { get; set; } = L.T("ui.ok");
    public bool ShowPrimaryButton { get; set; } = true;

    /// <summary>
    /// Secondary fields are indented 24 and pulled up 4, so they sit under the field before them.
    /// </summary>
    private FormDialog Put(string key, FrameworkElement el, Func<(object?, string)> read, bool secondary = false)
    {
        if (secondary) el.Margin = new Thickness(24, -4, 0, 0);
        _panel.Children.Add(el);
        _fields.Add(new Field(key, read));
        return this;
    }

    /// <summary>
    /// Puts the label above the control in a column and registers the field under key.
    /// </summary>
    private FormDialog Labeled(string key, string label, FrameworkElement el, Func<(object?, string)> read)
        => Put(key, Ui.Col(4, Ui.Text(label, 12.5, "TextMuted", wrap: TextWrapping.Wrap), el), read);

    /// <summary>
    /// Headings and notes add no field, so they have no value in the result.
    /// </summary>
    public FormDialog Heading(string text)
    {
        _panel.Children.Add(Ui.Text(text, 14, weight: Microsoft.UI.Text.FontWeights.SemiBold));
        return this;
    }

    public FormDialog Note(string text)
    {
        _panel.Children.Add(Ui.Text(text, 12, "TextMuted", wrap: TextWrapping.Wrap));
        return this;
    }

    public FormDialog Text(string key, string label, string value = "", bool multi = false, string? placeholder = null,
        bool focus = false, bool secondary = false, bool macros = false, bool required = false)
    {
        var box = new TextBox
        {
            Header = label, Text = value, PlaceholderText = placeholder ?? "", AcceptsReturn = multi,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multi ? 80 : 0,
        };
        if (macros) ToolTipService.SetToolTip(box, L.T("macros.hint"));
        // Focus is set once the box is loaded, because it cannot take focus before then.
        if (focus) box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        if (required) _required.Add(key);
        box.TextChanged += (_, _) => Changed();
        // The value and the text are both the untrimmed box text.
        return Put(key, box, () => (box.Text, box.Text), secondary: secondary);
    }

    public FormDialog Password(string key, string label) => Secret(key, label);

    public FormDialog Secret(string key, string label, string value = "")
    {
        var box = new PasswordBox { Header = label, Password = value };
        // Secret fields do not call Changed, so typing in them does not refresh the preview.
        return Put(key, box, () => (box.Password, box.Password));
    }

    public FormDialog Check(string key, string label, bool value = false)
    {
        var box = new CheckBox { Content = label, IsChecked = value };
        box.Click += (_, _) => Changed();
        // The value is a bool; the text is "true" or "false".
        return Put(key, box, () => (box.IsChecked == true, box.IsChecked == true ? "true" : "false"));
    }

    public FormDialog Number(string key, string label, double value, double min, double max, double step = 1, int decimals = 0)
    {
        // The display rounds to the given number of decimals; for example, 2 decimals gives an
        // increment of 0.01.
        var box = new NumberBox
        {
            Header = label, Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 10,
            Value = value, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter
            {
                FractionDigits = decimals,
                NumberRounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder { Increment = Math.Pow(10, -decimals) },
            },
        };
        box.ValueChanged += (_, _) => Changed();
        return Put(key, box, () =>
        {
            // A cleared box (NaN) falls back to the initial value; otherwise the value is clamped,
            // then rounded, so with a range of 1 to 1000 and 0 decimals, 1500.4 gives 1000.
            var v = double.IsNaN(box.Value) ? value : Math.Round(Math.Clamp(box.Value, min, max), decimals);
            return (v, v.ToString(CultureInfo.InvariantCulture));
        });
    }

    public FormDialog Choice(string key, string label, IEnumerable<(string Value, string Label)> items, string defaultValue)
    {
        var list = items.ToList();
        var box = new ComboBox { Header = label, MinWidth = 260 };
        foreach (var (v, l) in list) box.Items.Add(new ComboBoxItem { Content = l, Tag = v });
        // A default that matches no item selects the first item.
        box.SelectedIndex = Math.Max(0, list.FindIndex(x => x.Value == defaultValue));
        box.SelectionChanged += (_, _) => Changed();
        return Put(key, box, () =>
        {
            // The value is the chosen item's Tag, or "" when nothing is selected.
            var v = (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            return (v, v);
        });
    }

    public FormDialog Radio(string key, string label, IEnumerable<(string Value, string Label)> items, string selected)
    {
        var list = items.ToList();
        var box = new RadioButtons { Header = label };
        // Only the labels are shown; the selected index maps back to the value.
        foreach (var (_, l) in list) box.Items.Add(l);
        box.SelectedIndex = Math.Max(0, list.FindIndex(x => x.Value == selected));
        box.SelectionChanged += (_, _) => Changed();
        return Put(key, box, () =>
        {
            // An index outside the list gives "".
            var v = box.SelectedIndex >= 0 && box.SelectedIndex < list.Count ? list[box.SelectedIndex].Value : "";
            return (v, v);
        });
    }

    public FormDialog Color(string key, string label, string hex)
    {
        var value = hex;
        var swatch = new Border { Width = 36, Height = 18, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Theme.Parse(hex)) };
        var picker = new ColorPicker { Color = Theme.Parse(hex), IsAlphaEnabled = false, IsMoreButtonVisible = false };
        picker.ColorChanged += (_, e) =>
        {
            // The value becomes lowercase "#rrggbb", so 255, 128, 0 gives "#ff8000"; until the
            // color changes, the hex passed in is returned unchanged.
            value = $"#{e.NewColor.R:x2}{e.NewColor.G:x2}{e.NewColor.B:x2}";
            swatch.Background = new SolidColorBrush(e.NewColor);
            Changed();
        };
        var button = new DropDownButton { Content = swatch, Flyout = new Flyout { Content = picker } };
        return Labeled(key, label, button, () => (value, value));
    }

    /// <summary>A file path with a browse button; <paramref name="exts"/> filter the picker.</summary>
    public FormDialog File(string key, string label, string[] exts, string value = "")
    {
        var box = new TextBox { Text = value, MinWidth = 300 };
        box.TextChanged += (_, _) => Changed();
        var browse = new Button { Content = L.T("ui.browse") };
        browse.Click += async (_, _) => { if (await Dialogs.PickFile(exts) is { } p) box.Text = p; };
        // Value and text are both the trimmed path.
        return Labeled(key, label, Ui.Row(6, box, browse), () => (box.Text.Trim(), box.Text.Trim()));
    }

    /// <summary>Where output files go: "key.name" is the file-name pattern (macros such as
    /// {Dateiname} are filled in by the caller), "key.folder" the folder (empty = Documents),
    /// "key.open" whether the folder is shown afterwards.</summary>
    public FormDialog Output(string key, string pattern)
    {
        var name = new TextBox { Header = L.T("ui.output.name"), Text = pattern };
        ToolTipService.SetToolTip(name, L.T("macros.hint"));
        var folder = new TextBox { Header = L.T("ui.output.folder"), PlaceholderText = L.T("ui.output.documents"), MinWidth = 300 };
        var browse = new Button { Content = L.T("ui.browse"), VerticalAlignment = VerticalAlignment.Bottom };
        browse.Click += async (_, _) => { if (await Dialogs.PickFolder() is { } f) folder.Text = f; };
        var open = new CheckBox { Content = L.T("ui.output.open"), IsChecked = true };
        _panel.Children.Add(Ui.Col(6, name, Ui.Row(6, folder, browse), open));
        _fields.Add(new Field(key + ".name", () => (name.Text, name.Text)));
        _fields.Add(new Field(key + ".folder", () => (folder.Text.Trim(), folder.Text.Trim())));
        _fields.Add(new Field(key + ".open", () => (open.IsChecked == true, open.IsChecked == true ? "true" : "false")));
        return this;
    }

    public FormDialog Custom(string label, UIElement content)
    {
        // A UIElement that is not a FrameworkElement is wrapped in a ContentControl. No field is
        // added, so the caller reads the content itself.
        var el = content as FrameworkElement ?? new ContentControl { Content = content };
        _panel.Children.Add(label.Length == 0 ? el : Ui.Col(4, Ui.Text(label, 12.5, "TextMuted"), el));
        return this;
    }

    /// <summary>
    /// Pages to work on: all (offered when <paramref name="all"/>), the current page, or a range
    /// such as "1-3, 5". The value is the zero-based page list; S(key) gives the range text.
    /// </summary>
    public FormDialog Pages(string key, int pageCount, int current, bool defaultAll = false, string? range = null, bool all = true)
    {
        var modes = new RadioButtons { Header = L.T("pages.pages") };
        if (all) modes.Items.Add(L.T("pages.all"));
        modes.Items.Add(L.F("pages.current", current + 1));
        modes.Items.Add(L.T("pages.range"));
        var box = new TextBox { Text = range ?? (current + 1).ToString(), PlaceholderText = "1-3, 5, 8-" };
        // first is the index of the current-page option: 1 when All is offered, 0 otherwise; the
        // range option is first + 1.
        int first = all ? 1 : 0;
        // A given range selects range mode; otherwise All is selected when both offered and
        // wanted, and the current page in every other case.
        modes.SelectedIndex = range != null ? first + 1 : all && defaultAll ? 0 : first;
        box.IsEnabled = modes.SelectedIndex == first + 1;
        modes.SelectionChanged += (_, _) => { box.IsEnabled = modes.SelectedIndex == first + 1; Changed(); };
        box.TextChanged += (_, _) => Changed();
        _pageKeys.Add(key);
        return Put(key, Ui.Col(4, modes, box), () =>
        {
            // All gives "1-N" (12 pages give "1-12"), the current-page option gives its one-based
            // number, and range mode gives the box text.
            var text = all && modes.SelectedIndex == 0 ? "1-" + pageCount
                : modes.SelectedIndex == first ? (current + 1).ToString()
                : box.Text;
            // A text that does not parse gives a null value but keeps its text, which Check then
            // rejects.
            return (PageRanges.TryParse(text, pageCount, out var pages) ? pages : null, text);
        });
    }

    /// <summary>Where inserted pages go: the insertion index 0…pageCount (the end only when allowed).</summary>
    public FormDialog Destination(string key, int pageCount, int current, bool allowEnd = true)
    {
        var where = new ComboBox { Header = L.T("pages.destination"), MinWidth = 220 };
        where.Items.Add(L.T("pages.before"));
        where.Items.Add(L.T("pages.after"));
        where.SelectedIndex = 1;
        var page = new NumberBox
        {
            Value = current + 1, Minimum = 1, Maximum = Math.Max(1, pageCount), SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        if (!allowEnd) { where.SelectedIndex = 0; where.IsEnabled = false; }
        return Put(key, Ui.Row(8, where, page), () =>
        {
            // The page number is clamped to 1 through the page count (at least 1) and made
            // zero-based; a cleared box uses the current page.
            int p = (int)Math.Clamp(double.IsNaN(page.Value) ? current + 1 : page.Value, 1, Math.Max(1, pageCount)) - 1;
            // After moves the index one further: "after page 10" in a 10-page document gives 10,
            // the end.
            int at = where.SelectedIndex == 1 ? p + 1 : p;
            // Without the end option, only before is selectable, and the index is further capped
            // at pageCount - 1.
            if (!allowEnd) at = Math.Min(at, Math.Max(0, pageCount - 1));
            return (at, at.ToString());
        });
    }

    /// <summary>A live preview beside the fields, refreshed as they change; with more than one page
    /// a page chooser adds "preview.page" (zero-based) to the values.</summary>
    public void Preview(Func<FormValues, Task<ImageSource?>> render, int pageCount = 0, int page = 0)
    {
        _preview = render;
        // The page chooser is made only when there is more than one page.
        if (pageCount > 1)
        {
            _previewPage = new NumberBox
            {
                Header = L.T("ui.preview"), Value = page + 1, Minimum = 1, Maximum = pageCount, SmallChange = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };
            _previewPage.ValueChanged += (_, _) => Changed();
        }
    }

    private FormValues Values()
    {
        var v = new FormValues();
        foreach (var f in _fields)
        {
            var (value, text) = f.Read();
            v.Set(f.Key, value, text);
        }
        // The chosen preview page is added zero-based, so preview page 3 gives 2.
        if (_previewPage != null && !double.IsNaN(_previewPage.Value))
            v.Set("preview.page", (int)_previewPage.Value - 1, ((int)_previewPage.Value - 1).ToString());
        return v;
    }

    private string? Check(FormValues v)
    {
        // A required field that is empty or only whitespace is reported before page lists and
        // Validate.
        foreach (var key in _required)
            if (v.S(key).Trim().Length == 0) return L.T("ui.required");
        // A page list that does not parse is reported here, so no caller gets a null page list.
        foreach (var key in _pageKeys)
            if (v[key] == null) return L.T("pages.invalid");
        // Validate runs only after the built-in checks pass.
        return Validate?.Invoke(v);
    }

    /// <summary>
    /// Each call takes a new version, waits 250 ms, and renders only if no newer call came in
    /// meanwhile; three keystrokes within 100 ms give one render. Render errors are logged.
    /// </summary>
    private async void Changed()
    {
        if (_preview == null) return;
        int version = ++_previewVersion;
        await Task.Delay(250);
        if (version != _previewVersion) return;
        try { _previewImage.Source = await _preview(Values()); }
        catch (Exception e) { Log.Error("form preview: " + e.Message); }
    }

    public async Task<FormValues?> ShowAsync()
    {
        // The error line is placed below every field.
        _panel.Children.Add(_error);
        FrameworkElement content = new ScrollViewer { Content = _panel, MaxHeight = 560, Padding = new Thickness(0, 0, 12, 0) };
        if (_preview != null)
        {
            var side = Ui.Col(8, _previewImage);
            if (_previewPage != null) side.Children.Add(_previewPage);
            var grid = Ui.Grid("auto,auto");
            grid.ColumnSpacing = 16;
            grid.Children.Add(Ui.At(content, 0));
            grid.Children.Add(Ui.At(side, 1));
            content = grid;
            // This call draws the first preview before the user changes anything.
            Changed();
        }
        // Without a primary button, the last button reads Close instead of Cancel.
        var d = Dialogs.Make(title, content, ShowPrimaryButton ? PrimaryText : null, null, ShowPrimaryButton ? L.T("ui.cancel") : L.T("ui.close"));
        FormValues? result = null;
        // Values are read and checked on OK; any error is shown, and Cancel keeps the dialog open.
        d.PrimaryButtonClick += (_, e) =>
        {
            var v = Values();
            if (Check(v) is { } err)
            {
                _error.Text = err;
                _error.Visibility = Visibility.Visible;
                e.Cancel = true;
                return;
            }
            result = v;
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(d, id);
        // Values are returned only when the dialog closes through the primary button.
        return await Dialogs.ShowAsync(d) == ContentDialogResult.Primary ? result : null;
    }
}

/// <summary>The values of a <see cref="FormDialog"/> by field key.</summary>
public sealed class FormValues
{
    private readonly Dictionary<string, object?> _values = [];
    private readonly Dictionary<string, string> _texts = [];

    /// <summary>
    /// The value and the text are stored under the same key, replacing earlier ones.
    /// </summary>
    internal void Set(string key, object? value, string text) { _values[key] = value; _texts[key] = text; }

    /// <summary>The field's value: a string, bool, double, the page list of Pages, the index of Destination.</summary>
    public object? this[string key] => _values.GetValueOrDefault(key);

    /// <summary>
    /// Missing keys give "".
    /// </summary>
    public string S(string k) => _texts.GetValueOrDefault(k) ?? "";
    /// <summary>
    /// Only a stored true bool gives true; anything else gives false.
    /// </summary>
    public bool B(string k) => _values.GetValueOrDefault(k) is true;
    /// <summary>
    /// Doubles and ints are returned directly, so Destination's int 3 gives 3.0; other values parse
    /// the text with the invariant culture, and 0 is returned when parsing fails.
    /// </summary>
    public double D(string k) => _values.GetValueOrDefault(k) switch
    {
        double d => d,
        int i => i,
        _ => double.TryParse(S(k), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0,
    };
    /// <summary>
    /// Math.Round rounds halves to the nearest even number, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int I(string k) => (int)Math.Round(D(k));
}
