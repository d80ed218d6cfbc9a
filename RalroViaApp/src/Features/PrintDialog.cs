/*
 * Builds and runs the print dialog for one document tab: a scrolling column of printer, layout and
 * output settings beside a preview of one imposed sheet. ShowAsync creates the layout, hooks most
 * setting changes to Refresh, fills the lists and waits for the dialog. On the primary button it
 * builds a job with Job and passes it to PrintService.Print on a worker thread. Job turns the
 * current control state into a PrintJob whose sheets come from Imposition.Sheets, and Refresh
 * reuses it to render the sheet at _sheet. LoadPrinter reloads paper sizes and duplex support
 * whenever the printer changes, and _sheet, _cts and _papers are shared by all of these.
 */
using System.Threading;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Commands;
using RalroVia.App.Shell;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Features;

/// <summary>
/// Print dialog: a full settings panel beside a rendered preview of each imposed sheet.
/// </summary>
public sealed class PrintDialog
{
  private readonly MainWindow _w;
  private readonly DocTab _tab;
  private readonly ComboBox _printer, _paper;
  private readonly NumberBox _copies;
  private readonly Microsoft.UI.Xaml.Controls.CheckBox _collate;
  /// <summary>
  /// Assigned in ShowAsync because it needs the document's page count, so Job, Pages and Refresh
  /// must not run before ShowAsync has created it.
  /// </summary>
  private PageRangeBlock _range = null!;
  private readonly Microsoft.UI.Xaml.Controls.CheckBox _reverse;
  private readonly RadioButtons _layout;
  private readonly ComboBox _sizing;
  private readonly NumberBox _percent;
  private readonly ComboBox _perSheet, _order;
  private readonly Microsoft.UI.Xaml.Controls.CheckBox _borders;
  private readonly ComboBox _bookletSides;
  private readonly ComboBox _orientation, _duplex;
  private readonly Microsoft.UI.Xaml.Controls.CheckBox _gray, _comments, _autoRotate;
  private readonly Microsoft.UI.Xaml.Controls.Image _preview;
  private readonly TextBlock _sheetText;
  /// <summary>
  /// Zero-based index of the previewed sheet; Refresh clamps it to the job's sheet count, and
  /// handlers reset it to 0 when a change alters how pages are imposed.
  /// </summary>
  private int _sheet;
  /// <summary>
  /// Belongs to the latest Refresh call; each new call cancels the previous one, so only the last
  /// call in a burst of changes renders.
  /// </summary>
  private CancellationTokenSource? _cts;
  /// <summary>
  /// Paper sizes for the selected printer, in the same order as the _paper items, so a _paper index
  /// also indexes this list; empty until LoadPrinter runs.
  /// </summary>
  private List<System.Drawing.Printing.PaperSize> _papers = [];
  private AppStatus Status { get; }

  public PrintDialog(MainWindow w, DocTab tab)
  {
    _w = w;
    _tab = tab;
    _printer = new() { Width = 300 };
    _paper = new() { Width = 300 };
    _copies = new() { Value = 1, Minimum = 1, Maximum = 999, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    _collate = new() { Content = L.T("print.collate"), IsChecked = true };
    _reverse = new() { Content = L.T("print.reverse") };
    _layout = new() { MaxColumns = 3 };
    _sizing = new() { Width = 220 };
    _percent = new() { Value = 100, Minimum = 10, Maximum = 400, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    _perSheet = new() { Width = 120 };
    _order = new() { Width = 220 };
    _borders = new() { Content = L.T("print.borders") };
    _bookletSides = new() { Width = 220 };
    _orientation = new() { Width = 220 };
    _duplex = new() { Width = 220 };
    _gray = new() { Content = L.T("print.gray") };
    _comments = new() { Content = L.T("print.comments"), IsChecked = Settings.Current.PrintCommentsDefault };
    _autoRotate = new() { Content = L.T("print.autorotate"), IsChecked = true };
    _preview = new() { Width = 340, Height = 440, Stretch = Stretch.Uniform };
    _sheetText = Ui.Text("", 12, "TextMuted");
    Status = new AppStatus(w);
  }

  PdfiumDocument Doc => _tab.Session.Doc;

  /// <summary>
  /// Lays out a 130-pixel label column with the control filling the rest of the row.
  /// </summary>
  private static FrameworkElement Row(string label, FrameworkElement c)
  {
    var g = Ui.Grid("130,*", "auto");
    var t = Ui.Text(label, 12.5, "Text");
    t.VerticalAlignment = VerticalAlignment.Center;
    g.Children.Add(Ui.At(t, 0, 0));
    g.Children.Add(Ui.At(c, 1, 0));
    return g;
  }

  public async Task ShowAsync()
  {
    // ---- the left column: every setting in one scroll -------------------
    var file = Ui.Stack(4);
    file.Children.Add(Ui.Text(L.T("print.printer"), 11.5, "TextSecondary", FontWeights.SemiBold));
    file.Children.Add(_printer);
    file.Children.Add(Row(L.T("print.papersize"), _paper));
    file.Children.Add(Row(L.T("print.copies"), _copies));
    file.Children.Add(_collate);
    file.Children.Add(_reverse);

    _range = new PageRangeBlock(Doc.PageCount);
    var layout = Ui.Stack(4);
    layout.Children.Add(Ui.Text(L.T("print.section.layout"), 11.5, "TextSecondary", FontWeights.SemiBold));
    layout.Children.Add(Row(L.T("prefs.general.appearance"), _layout));
    layout.Children.Add(_range.Root);
    _range.Changed += () => { _sheet = 0; Refresh(); };
    var nupPanel = Ui.Stack(4); nupPanel.Children.Add(Row(L.T("print.persheet"), _perSheet)); nupPanel.Children.Add(Row(L.T("print.order"), _order)); nupPanel.Children.Add(_borders);
    var bookletPanel = Ui.Stack(4); bookletPanel.Children.Add(Row(L.T("print.booklet.sides"), _bookletSides));
    var sizePanel = Ui.Stack(4); sizePanel.Children.Add(Row(L.T("print.scaling"), _sizing)); sizePanel.Children.Add(Row(L.T("print.percent"), _percent));
    layout.Children.Add(nupPanel); layout.Children.Add(bookletPanel); layout.Children.Add(sizePanel);

    var output = Ui.Stack(4);
    output.Children.Add(Ui.Text(L.T("print.section.output"), 11.5, "TextSecondary", FontWeights.SemiBold));
    output.Children.Add(Row(L.T("print.orientation"), _orientation));
    output.Children.Add(Row(L.T("print.duplex"), _duplex));
    output.Children.Add(_gray);
    output.Children.Add(_comments);
    output.Children.Add(_autoRotate);

    // Layout index 0 (one page per sheet) shows the scaling panel, 1 shows the n-up panel and 2
    // shows the booklet panel; the percent box is enabled only for the third scaling option.
    void ShowPanels()
    {
      nupPanel.Visibility = _layout.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
      bookletPanel.Visibility = _layout.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
      sizePanel.Visibility = _layout.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
      _percent.IsEnabled = _sizing.SelectedIndex == 2;
    }
    _layout.SelectionChanged += (_, _) => { ShowPanels(); _sheet = 0; Refresh(); };
    _sizing.SelectionChanged += (_, _) => { ShowPanels(); Refresh(); };

    var settings = Ui.Stack(10);
    settings.Children.Add(file); settings.Children.Add(layout); settings.Children.Add(output);
    var scroll = new ScrollViewer { Content = settings, Padding = new(0, 0, 16, 0) };

    // ---- the preview pane ------------------------------------------------
    var prev = new Button { Content = L.Cm("print.prev"), Width = 60 };
    // Stops at the first sheet; Next has no upper bound here because Refresh clamps _sheet to the
    // last sheet.
    prev.Click += (_, _) => { _sheet = Math.Max(0, _sheet - 1); Refresh(); };
    var next = new Button { Content = L.Cm("print.next"), Width = 60 };
    next.Click += (_, _) => { _sheet++; Refresh(); };

    var pane = Ui.Stack(8, HorizontalAlignment.Center);
    pane.Children.Add(_preview);
    var nav = Ui.Stack(8, HorizontalAlignment.Center); nav.Children.Add(prev); nav.Children.Add(_sheetText); nav.Children.Add(next);
    pane.Children.Add(nav);

    Microsoft.UI.Xaml.Controls.Grid content = new();
    content.ColumnDefinitions.Add(new() { Width = new(360, GridUnitType.Pixel) });
    content.ColumnDefinitions.Add(new() { Width = new(16, GridUnitType.Pixel) });
    content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    scroll.SetValue(Grid.ColumnProperty, 0);
    pane.SetValue(Grid.ColumnProperty, 2);
    content.Children.Add(scroll); content.Children.Add(pane);

    var dialog = new Dialogs.FormDialog(_w.Content.XamlRoot, L.T("print.title"), content, L.Cm("print.dok"));

    // LoadPrinter runs before Refresh so the job is built from the new printer's paper list.
    _printer.SelectionChanged += (_, _) => { LoadPrinter(); Refresh(); };
    foreach (var n in new[] { _paper, _orientation }) n.SelectionChanged += (_, _) => Refresh();
    _reverse.Checked += (_, _) => Refresh();
    _reverse.Unchecked += (_, _) => Refresh();
    _percent.ValueChanged += (_, _) => Refresh();
    // These settings change the number or order of sheets, so the preview goes back to the first
    // sheet.
    foreach (var n in new[] { _perSheet, _order, _bookletSides, _duplex }) n.SelectionChanged += (_, _) => { _sheet = 0; Refresh(); };
    foreach (var c in new[] { _borders, _gray, _comments, _autoRotate }) { c.Checked += (_, _) => Refresh(); c.Unchecked += (_, _) => Refresh(); }
    // Uses invariant-culture strings because Job reads the value back with int.Parse.
    for (var i = 2; i <= 50; i++) _perSheet.Items.Add(i.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
    _perSheet.SelectedItem = "2";
    foreach (var n in new[] { "prefs.general.orderlr", "prefs.general.orderrl", "prefs.general.ordertb" }) _order.Items.Add(L.T(n));
    _order.SelectedIndex = 0;
    // Items are TextBlocks, so Job reads the choice by index and casts it to BookletSides.
    foreach (var n in new[] { "print.booklet.os", "print.booklet.ds.lr.long", "print.booklet.ds.rl.short" })
      _bookletSides.Items.Add(new TextBlock { Text = L.T(n), TextWrapping = TextWrapping.Wrap, MaxWidth = 220 });
    foreach (var n in new[] { "print.orient.auto", "print.orient.portrait", "print.orient.landscape" }) _orientation.Items.Add(L.T(n));
    foreach (var n in new[] { "print.dup.off", "print.dup.long", "print.dup.short" }) _duplex.Items.Add(L.T(n));
    foreach (var n in new[] { "print.pages.all", "print.pages.size", "print.pages.custom" }) _sizing.Items.Add(L.T(n));
    _orientation.SelectedIndex = 0; _duplex.SelectedIndex = 0; _sizing.SelectedIndex = 0;
    foreach (var n in new[] { "print.layout.persheet", "print.layout.nup", "print.layout.booklet" }) _layout.Items.Add(L.T(n));
    _layout.SelectedIndex = 0;

    // Handlers are already attached, so the selections set above and below each trigger Refresh;
    // its debounce means only the last call renders.
    foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _printer.Items.Add(p);
    if (_printer.Items.Count > 0)
      _printer.SelectedIndex = Math.Max(0, _printer.Items.IndexOf(new System.Drawing.Printing.PrinterSettings().PrinterName));

    ShowPanels();
    Refresh();
    // Any result other than the primary button closes the dialog without printing.
    if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

    // Built here on the UI thread because Job reads the controls, which the worker thread cannot
    // touch.
    var job = Job();
    try
    {
      // The document is read on the UI thread and only the captured reference goes to the worker.
      var doc = Doc;
      await Task.Run(() => PrintService.Print(doc, job, null, default));
      _tab.Session.Journal.Log(EventType.Printed, pages: job.TotalCopies);
      Status.Show(L.T("print.done"), StatusSeverity.Success);
    }
    catch (Exception ex) { await Dialogs.Plain(ex.Message); }
  }

  private void LoadPrinter()
  {
    // With no printer selected the name is empty.
    var name = _printer.SelectedItem as string ?? "";
    _papers = PrintService.Papers(name);
    _paper.ItemsSource = _papers.Select(p => p.PaperName).ToList();
    // Prefer the printer's own default paper (Zebra tickets, Office docs).
    var a4 = _papers.FindIndex(p => p.Kind == System.Drawing.Printing.PaperKind.A4);
    var def = new System.Drawing.Printing.PrinterSettings { PrinterName = name }.DefaultPageSettings.PaperSize;
    var di = _papers.FindIndex(p => p.PaperName == def.PaperName);
    var metric = global::System.Globalization.RegionInfo.CurrentRegion.IsMetric;
    // The printer's default paper wins, except in a metric region where the default is Letter and
    // A4 is offered; otherwise A4 is used, or the first paper when there is no A4. For example, a
    // metric region with default Letter and A4 at index 3 selects 3, while a non-metric region
    // with Letter at index 1 keeps 1.
    _paper.SelectedIndex = di >= 0 && (!metric || a4 < 0 || _papers[di].Kind != System.Drawing.Printing.PaperKind.Letter) ? di : Math.Max(0, a4);

    var canDuplex = PrintService.CanDuplex(name);
    _duplex.IsEnabled = canDuplex; // "Off" for hardwareless printers (paper review)
    // Resetting to Off means Job does not request duplex, even for a booklet.
    if (!canDuplex) _duplex.SelectedIndex = 0;
  }

  private List<int> Pages() => _range.Pages();

  private PrintJob Job()
  {
    // Null when nothing is selected or the index lies outside the current paper list.
    var size = _paper.SelectedIndex >= 0 && _paper.SelectedIndex < _papers.Count ? _papers[_paper.SelectedIndex] : null;
    var layout = _layout.SelectedIndex switch { 1 => SheetLayout.Nup, 2 => SheetLayout.Booklet, _ => SheetLayout.PerSheet };
    // Landscape when chosen explicitly, or when orientation is automatic and the layout is a
    // booklet.
    var landscape = _orientation.SelectedIndex == 2 || (_orientation.SelectedIndex == 0 && _layout.SelectedIndex == 2);
    // For n-up with automatic orientation the count decides: 2 or 6 pages per sheet give
    // landscape, so 4 gives portrait.
    if (layout == SheetLayout.Nup && _orientation.SelectedIndex == 0)
    {
      var n0 = int.Parse(_perSheet.SelectedItem as string ?? "2");
      landscape = n0 is 2 or 6;
    }
    var source = Pages();
    // Throws FormatException when the item is not a number; Refresh catches it and skips the
    // preview.
    var perSheet = int.Parse(_perSheet.SelectedItem as string ?? "2");
    var sheets = Imposition.Sheets(source, layout, perSheet, landscape, _order.SelectedIndex,
      _reverse.IsChecked == true, (BookletSides)Math.Max(0, _bookletSides.SelectedIndex));
    // A cleared number box gives NaN, which falls back to 1 copy or 100 percent; copies are
    // clamped to 1..999 so they fit a short. Orientation follows the same rules as the landscape
    // flag, but one page per sheet with automatic orientation stays "auto", leaving each sheet to
    // decide. With duplex Off, a booklet still gets Horizontal when the printer supports duplex.
    var job = new PrintJob
    {
      Printer = _printer.SelectedItem as string ?? "",
      Copies = (short)Math.Clamp(double.IsNaN(_copies.Value) ? 1 : _copies.Value, 1, 999),
      Collate = _collate.IsChecked == true,
      Sheets = sheets,
      Scale = (PrintScale)Math.Max(0, _sizing.SelectedIndex),
      CustomPercent = double.IsNaN(_percent.Value) ? 100 : _percent.Value,
      AutoRotate = _autoRotate.IsChecked == true,
      Orientation = layout == SheetLayout.Booklet && _orientation.SelectedIndex == 0 ? "landscape"
                  : _orientation.SelectedIndex == 1 ? "portrait" : _orientation.SelectedIndex == 2 ? "landscape"
                  : layout == SheetLayout.Nup ? (landscape ? "landscape" : "portrait") : "auto",
      Duplex = _duplex.SelectedIndex switch { 1 => System.Drawing.Printing.Duplex.Vertical, 2 => System.Drawing.Printing.Duplex.Horizontal,
        _ => layout == SheetLayout.Booklet && _duplex.IsEnabled ? System.Drawing.Printing.Duplex.Horizontal : System.Drawing.Printing.Duplex.Simplex },
      Grayscale = _gray.IsChecked == true,
      Annotations = _comments.IsChecked == true,
      CellBorders = _borders.IsChecked == true,
      DocumentName = _tab.Session.DisplayName,
      PaperName = size?.PaperName ?? ""
    };
    return job;
  }

  /// <summary>
  /// Async void because event handlers start it; the exceptions it expects are caught inside.
  /// </summary>
  private async void Refresh()
  {
    _cts?.Cancel();
    var cts = _cts = new CancellationTokenSource();
    // Waits 180 ms as a debounce; a newer call cancels this delay and this one returns.
    try { await Task.Delay(180, cts.Token); }
    catch (TaskCanceledException) { return; }

    PrintJob job;
    try { job = Job(); } catch (Exception ex) when (ex is FormatException or InvalidOperationException) { return; }
    // An empty page range clears the preview and shows a message instead of a sheet count.
    if (job.Sheets.Count == 0) { _preview.Source = null; _sheetText.Text = L.T("print.nopages"); return; }
    // For example, with 5 sheets and _sheet at 7 after repeated Next clicks, it becomes 4 and the
    // label shows sheet 5 of 5.
    _sheet = Math.Clamp(_sheet, 0, job.Sheets.Count - 1);
    _sheetText.Text = L.F("print.sheetof", _sheet + 1, job.Sheets.Count);

    var size = _paper.SelectedIndex >= 0 && _paper.SelectedIndex < _papers.Count ? _papers[_paper.SelectedIndex] : null;
    // Without a selected paper the size falls back to 827 by 1169 in the same units as PaperSize.
    float pw = size?.Width ?? 827, ph = size?.Height ?? 1169;
    // The SELECTED sheet decides orientation, mirroring Print().
    var doc = Doc;
    // "auto" asks PrintService whether this particular sheet is landscape.
    var landscape = job.Orientation switch { "landscape" => true, "portrait" => false, _ => PrintService.SheetIsLandscape(doc, job.Sheets[_sheet]) };
    (pw, ph) = landscape ? (ph, pw) : (pw, ph);
    // Leaves a 17-unit margin on each side; a 827 by 1169 portrait page gives a 793 by 1135 area
    // at (17, 17).
    var printable = new System.Drawing.RectangleF(17, 17, pw - 2 * 17, ph - 2 * 17);
    // Copied so the worker renders the sheet chosen when the call started, even if _sheet changes
    // during rendering.
    var sheet = _sheet;
    try
    {
      // Off the UI thread: rendering a sheet is slow.
      var png = await Task.Run(() => PrintService.Preview(doc, job, sheet, new(pw, ph), printable, 420), cts.Token);
      // A newer Refresh started during rendering, so this image is dropped rather than replacing
      // the newer preview.
      if (cts.IsCancellationRequested) return;
      _preview.Source = await Previews.Png(png);
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not TaskCanceledException) { Log.Error("print preview: " + ex.Message); }
    catch (TaskCanceledException) { }
  }
}
