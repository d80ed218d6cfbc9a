/*
 * Builds the bottom status bar of the main window and keeps it in step with whichever document
 * view is active. The constructor lays out five grid columns of controls, and most buttons run
 * named commands through the window's command registry rather than acting on the view themselves.
 * Controls that change the view (the page box, the zoom combo and the slider) call straight into
 * the active view. Refresh, SetCursor, SetBusy and RefreshBadge are the entry points for pushing
 * state back into the bar. A shared _updating flag stops those pushes from being treated as user
 * edits.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using RalroVia.App.Commands;
using RalroVia.App.View;

namespace RalroVia.App.Shell;

/// <summary>
/// The status bar: left — edition badge, panes menu, document size and pointer
/// position; middle — page navigation: first / prev, page box (/ count),
/// next / last, then back / forward; right — single, continuous, two-column
/// and two-column continuous views, then zoom out, the editable zoom combo,
/// zoom in and a slider 0–100 mapped exponentially onto zoom 0.1–64
/// (exp(log 0.1 + p/100 × (log 64 − log 0.1)); reverse log).
/// </summary>
public sealed class StatusBar : Grid
{
    private readonly MainWindow _w;
    private readonly TextBlock _size, _cursor, _busy;
    /// <summary>
    /// Every page box and zoom combo made by the public factory methods is registered here, so a
    /// single Refresh updates all copies.
    /// </summary>
    private readonly List<TextBox> _pageBoxes = [];
    private readonly List<TextBlock> _pageCounts = [];
    private readonly List<ComboBox> _zoomBoxes = [];
    private readonly Slider _slider;
    private readonly Dictionary<LayoutMode, Button> _layoutButtons = [];
    /// <summary>
    /// Set only while Refresh writes into controls, so change handlers can tell programmatic
    /// updates from user input and skip re-applying the zoom.
    /// </summary>
    private bool _updating;
    private readonly Button _badge;

    public StatusBar(MainWindow w)
    {
        _w = w;
        Background = Theme.Brush("StatusBg");
        BorderBrush = Theme.Brush("PaneBorder");
        BorderThickness = new Thickness(0, 1, 0, 0);
        Height = 30;
        Padding = new Thickness(4, 0, 8, 0);
        // Marking the event handled keeps the right-click from reaching parents, so only the
        // status bar menu opens.
        RightTapped += (_, e) =>
        {
            _w.Cmds.ShowMenu(this, e.GetPosition(this), ContextMenus.StatusBar);
            e.Handled = true;
        };
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the spare width, so the left group stays left while navigation,
        // layouts and zoom (columns 2–4) sit at the right edge.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _size = Ui.Text("", 11.5, "TextMuted");
        _cursor = Ui.Text("", 11.5, "TextMuted");
        _busy = Ui.Text("", 11.5, "Accent");
        // The flat button's own action is empty; its menu is built on Click so it reflects the
        // command's current items.
        var panes = Ui.Flat(Ui.Row(4, Icons.Image("pane", 16), new FontIcon { Glyph = "\uE70D", FontSize = 8 }),
            () => { },
            L.T("cmd.panes.menu"));
        panes.Click += (_, _) =>
        {
            // If the command is not registered, the click does nothing.
            if (!_w.Commands.TryGet("panes.menu", out var cmd)) return;
            var mf = new MenuFlyout();
            foreach (var item in _w.Commands.MenuItems(cmd)) mf.Items.Add(item);
            mf.ShowAt(panes);
        };
        _badge = new Button
        {
            Padding = new Thickness(6, 1, 8, 2), Background = Theme.Brush("Transparent"),
            BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center
        };
        _badge.Click += (_, _) => _w.Commands.Execute("help.licence");
        // Called here as well as externally so the badge has content before any account state is
        // known.
        RefreshBadge();
        ToolTipService.SetToolTip(_size, L.T("status.size.tip"));
        ToolTipService.SetToolTip(_cursor, L.T("status.cursor.tip"));
        var left = Ui.Row(12, _badge, panes, _size, _cursor, _busy);
        left.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(left, 0);
        Children.Add(left);

        var nav = Ui.Row(1,
            NavButton("first-page", "nav.first"), NavButton("prev-page", "nav.prev"),
            MakePageBox(), NavButton("next-page", "nav.next"), NavButton("last-page", "nav.last"),
            new Border { Width = 8 },
            NavButton("back", "view.back"), NavButton("forward", "view.forward"));
        nav.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(nav, 2);
        Children.Add(nav);

        var views = Ui.Row(1);
        views.Margin = new Thickness(14, 0, 14, 0);
        views.VerticalAlignment = VerticalAlignment.Center;
        foreach (var (mode, icon, key) in new[]
        {
            (LayoutMode.OnePage, "single-page", "layout.single"),
            (LayoutMode.Continuous, "continuous", "layout.continuous"),
            (LayoutMode.TwoPages, "two-pages", "layout.two"),
            (LayoutMode.TwoPagesContinuous, "two-continuous", "layout.twocontinuous")
        })
        {
            // Each layout button runs its layout command; Refresh later highlights the one that
            // matches the view's current layout.
            var b = NavButton(icon, key);
            _layoutButtons[mode] = b;
            views.Children.Add(b);
        }
        SetColumn(views, 3);
        Children.Add(views);

        _slider = new Slider { Width = 120, Minimum = 0, Maximum = 100, Value = 50,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // Ignored during Refresh or with no document, otherwise setting the slider from the view's
        // zoom would feed the rounded value back into the view.
        _slider.ValueChanged += (_, e) =>
        {
            if (_updating || _w.Active == null) return;
            _w.Active.ActiveView.SetZoom(SliderToZoom(e.NewValue));
        };
        var zoom = Ui.Row(2,
            NavButton("zoom-out", "view.zoomout"), MakeZoomBox(84), NavButton("zoom-in", "view.zoomin"), _slider);
        zoom.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(zoom, 4);
        Children.Add(zoom);
    }

    /// <summary>Slider 0–100 ↔ zoom 10 %–6400 % (exponential).</summary>
    private static float SliderToZoom(double v)
        => (float)Math.Exp(Math.Log(0.1) + v / 100.0 * (Math.Log(64.0) - Math.Log(0.1)));

    /// <summary>
    /// Inverse of SliderToZoom: zoom 1.0 gives (0 + 2.3026) / 6.4615 × 100 ≈ 35.6, and the midpoint
    /// 50 maps back to about 2.53 (253 %).
    /// </summary>
    private static double ZoomToSlider(double z)
        => (Math.Log(z) - Math.Log(0.1)) / (Math.Log(64.0) - Math.Log(0.1)) * 100.0;

    /// <summary>
    /// The tooltip comes from the registered command, or is null when the command is unknown.
    /// </summary>
    private Button NavButton(string icon, string cmd) => Ui.Flat(Icons.Image(icon, 16),
        () => _w.Commands.Execute(cmd),
        _w.Commands.TryGet(cmd, out var c) ? c.Tip : null, new Thickness(4, 2, 4, 2));

    /// <summary>Page number input box — enter = go to page; «/ N».</summary>
    public FrameworkElement MakePageBox()
    {
        var box = new TextBox { Width = 46, Height = 24, MinHeight = 0, Padding = new Thickness(4, 2, 4, 2),
            TextAlignment = TextAlignment.Center, FontSize = 12 };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter && _w.Active != null)
            {
                // The box shows 1-based numbers, so typing 5 goes to index 4; text that is not an
                // integer is overwritten with the current page by Refresh.
                if (int.TryParse(box.Text.Trim(), out var n))
                    _w.Active.ActiveView.GoToPage(n - 1);
                else Refresh();
                // Focus returns to the view after Enter whether or not the input parsed.
                _w.Active.ActiveView.FocusView();
                e.Handled = true;
            }
        };
        box.GotFocus += (_, _) => box.SelectAll();
        var count = Ui.Text("/ 0", 12, "TextMuted");
        _pageBoxes.Add(box);
        _pageCounts.Add(count);
        return Ui.Row(4, box, count);
    }

    /// <summary>Editable zoom combo — presets + freeform value (Enter).</summary>
    public ComboBox MakeZoomBox(double width)
    {
        var cb = new ComboBox { IsEditable = true, Width = width, Height = 26, MinHeight = 0, FontSize = 12,
            Padding = new Thickness(4, 0, 0, 0) };
        // Presets below 0.1 are left out, matching the 10 % lower end of the slider.
        foreach (var z in ZoomLevels.Presets.Where(z => z >= 0.1))
            cb.Items.Add(ZoomLevels.Label(z));
        cb.Items.Add(L.T("zoom.actual"));
        cb.Items.Add(L.T("zoom.fitpage"));
        cb.Items.Add(L.T("zoom.fitwidth"));
        cb.Items.Add(L.T("zoom.fitvisible"));
        cb.TextSubmitted += (_, e) => { e.Handled = true; ApplyZoomText(e.Text); };
        // Selecting a preset applies it, but not while Refresh is rewriting the combo.
        cb.SelectionChanged += (_, _) => { if (!_updating && cb.SelectedItem is string s) ApplyZoomText(s); };
        _zoomBoxes.Add(cb);
        return cb;
    }

    /// <summary>
    /// Fit labels are matched against the same localized strings added to the combo, so any other
    /// text is parsed as a percentage; "150 %" becomes 150 and then zoom 1.5.
    /// </summary>
    private void ApplyZoomText(string text)
    {
        var v = _w.Active?.ActiveView;
        if (v == null) return;
        if (text == L.T("zoom.actual")) v.SetZoomMode(FitMode.ActualSize);
        else if (text == L.T("zoom.fitpage")) v.SetZoomMode(FitMode.FitPage);
        else if (text == L.T("zoom.fitwidth")) v.SetZoomMode(FitMode.FitWidth);
        else if (text == L.T("zoom.fitvisible")) v.SetZoomMode(FitMode.FitVisible);
        else if (double.TryParse(text.Replace("%", "").Trim(), NumberStyles.Float,
                     CultureInfo.CurrentCulture, out var pct) && pct > 0)
            v.SetZoom((float)(pct / 100.0));
        v.FocusView();
    }

    /// <summary>Refresh the «TALMERIO» badge — edition colour + name.</summary>
    public void RefreshBadge()
    {
        // With no account object the badge falls back to the Free edition.
        var acc = _w.Cmds?.Account;
        var edition = acc?.Licence.Edition ?? Core.Account.Edition.Free;
        _badge.Content = Ui.Row(5,
            new Border
            {
                Background = Theme.Brush("Accent"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 1),
                Child = Ui.Text("TALMERIO", 10, "OnAccent", FontWeights.Bold)
            },
            Ui.Text(AppCommands.EditionName(edition), 11.5,
                edition == Core.Account.Edition.Pro ? "Pro" : "TextMuted"));
        // The maintenance date is taken from the licence payload first, then from licence info; in
        // company mode the company name is shown, otherwise the signed-in email if any.
        ToolTipService.SetToolTip(_badge,
            L.F("badge.tip.edition", AppCommands.EditionName(edition)) +
            ((acc?.Licence.Payload?.MaintenanceUntil ?? acc?.Licence.Info?.MaintenanceUntil) is { } mu
                ? "\n" + L.F("badge.tip.until", mu.ToLocalTime().ToString("dd.MM.yyyy")) : "")
            + (acc?.CompanyMode == true ? "\n" + L.T("badge.company") + ": " + acc.Company?.Company.Name
               : acc?.SignedInEmail != null ? "\n" + acc.SignedInEmail : "")
            + "\n" + L.T("badge.tip.click"));
    }

    /// <summary>Refresh the required fields from the active document.</summary>
    public void Refresh()
    {
        _updating = true;
        var v = _w.Active?.ActiveView;
        // With no active view the page count shows 0 and the page boxes are cleared and disabled.
        var n = v?.PageCount ?? 0;
        foreach (var box in _pageBoxes)
        {
            box.Text = v == null ? "" : (v.CurrentPage + 1).ToString();
            box.IsEnabled = v != null;
        }
        foreach (var c in _pageCounts) c.Text = "/ " + n;
        // The zoom is shown as a rounded whole percent, e.g. 1.254 becomes "125 %".
        var zoomText = v == null ? "" : Math.Round(v.Zoom * 100).ToString(CultureInfo.CurrentCulture) + " %";
        foreach (var z in _zoomBoxes) { z.Text = zoomText; z.IsEnabled = v != null; }
        // Zoom values outside 0.1–64 would map past the slider's range, so the position is clamped
        // to 0–100.
        if (v != null) _slider.Value = Math.Clamp(ZoomToSlider(v.Zoom), 0, 100);
        _slider.IsEnabled = v != null;
        if (v != null && n > 0)
        {
            // The current page is clamped into 0..n−1 before indexing the geometry list.
            var geo = v.Session.Doc.Geometry[Math.Clamp(v.CurrentPage, 0, n - 1)];
            _size.Text = FormatLength(geo.Width) + " × " + FormatLength(geo.Height) + " " + Settings.Current.Units;
        }
        else _size.Text = "";
        foreach (var (mode, btn) in _layoutButtons)
            btn.Background = Theme.Brush(v != null && v.Layout == mode ? "ButtonChecked" : "Transparent");
        // Cleared only at the end, so every control written above is covered by the guard.
        _updating = false;
    }

    /// <summary>
    /// Lengths arrive in points (72 per inch); any unit setting other than in, cm or pt is treated
    /// as millimetres, so 595 pt gives 595 / 72 × 25.4 ≈ 209.9, shown as "210".
    /// </summary>
    public static string FormatLength(double pt) => Settings.Current.Units switch
    {
        "in" => (pt / 72.0).ToString("0.00", CultureInfo.CurrentCulture),
        "cm" => (pt / 72.0 * 2.54).ToString("0.0", CultureInfo.CurrentCulture),
        "pt" => pt.ToString("0", CultureInfo.CurrentCulture),
        _ => (pt / 72.0 * 25.4).ToString("0", CultureInfo.CurrentCulture)
    };

    /// <summary>Pointer coordinates in the status bar (X/Y).</summary>
    public void SetCursor(PagePointer p)
    {
        var geos = _w.Active?.Session.Doc.Geometry;
        // With no document or a page index outside the geometry list, the position text is
        // cleared.
        if (geos == null || p.Page < 0 || p.Page >= geos.Count) { _cursor.Text = ""; return; }
        // The pointer's PDF coordinates are converted through that page's geometry before
        // formatting in the current units.
        var (x, y) = geos[p.Page].ToDisplay(p.Pdf.X, p.Pdf.Y);
        _cursor.Text = "X " + FormatLength(x) + "  Y " + FormatLength(y);
    }

    /// <summary>Busy message (long operations — merge/optimization/printing).
    /// Null or an empty string clears it.</summary>
    public void SetBusy(string? label) => _busy.Text = label ?? "";
}
