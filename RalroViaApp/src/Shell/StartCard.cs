/*
 * Builds a fixed-width start card laid out as two columns: action buttons on the left and up to
 * nine recently opened files on the right. Refresh rebuilds the whole layout and replaces the
 * grid's single child, so it can be called again whenever commands or the recent list change.
 * Clicking a button runs the action through the main window's command registry or its
 * OpenFileAsync.
 */
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace RalroVia.App.Shell;

// Startkarte: Aktionskacheln links, zuletzt geöffnete Dateien rechts.
public sealed class StartCard : Grid
{
    private readonly MainWindow _w;

    public StartCard(MainWindow w)
    {
        _w = w;
        Background = Theme.Brush("Card");
        BorderBrush = Theme.Brush("CardBorder");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(22, 18, 22, 18);
        Width = 720;
        Refresh();
    }

    public void Refresh()
    {
        // Three columns: left, a 24-pixel gap that stays empty, and right.
        var root = Ui.Grid("*,24,*", "auto");

        var actions = Ui.Col(4, Ui.Text(L.T("start.actions"), 13, "TextMuted", Microsoft.UI.Text.FontWeights.SemiBold));
        foreach (var (icon, cmd) in new[]
        {
            ("open", "file.open"), ("invoice", "tpl.invoice"), ("scan", "convert.scan"),
            ("combine", "convert.combine"), ("blank", "convert.blank"),
            ("company", "company.account")
        })
        {
            // Commands missing from the registry are skipped rather than shown as dead buttons.
            if (!_w.Commands.TryGet(cmd, out var c)) continue;
            var b = Ui.Flat(Ui.Row(10, Icons.Image(icon, 32), Ui.Text(c.Label, 13.5, "Text")),
                () => _w.Commands.Execute(cmd), c.Tip, new Thickness(6, 4, 6, 4));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            actions.Children.Add(b);
        }
        root.Children.Add(Ui.At(actions, 0, 0));

        var recent = Ui.Col(2, Ui.Text(L.T("bs.recent"), 13, "TextMuted", Microsoft.UI.Text.FontWeights.SemiBold));
        // Pinned entries come first, each group sorted newest first, and the list is then cut to
        // nine.
        var files = Settings.Current.Recent.OrderByDescending(r => r.Pinned).ThenByDescending(r => r.Opened).Take(9).ToList();
        if (files.Count == 0) recent.Children.Add(Ui.Text(L.T("bs.norecent"), 12.5, "TextMuted"));
        foreach (var r in files)
        {
            var b = Ui.Flat(Ui.Row(8, Icons.Image(r.Pinned ? "pin" : "blank", 16),
                    Ui.Col(0, Ui.Text(Path.GetFileName(r.Path), 13, "Text"),
                        Ui.Text(Path.GetDirectoryName(r.Path) ?? "", 11, "TextMuted"))),
                () => { if (File.Exists(r.Path)) _ = _w.OpenFileAsync(r.Path); }, r.Path, new Thickness(6, 3, 6, 3));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            recent.Children.Add(b);
        }
        root.Children.Add(Ui.At(recent, 2, 0));

        // Clearing first keeps repeated refreshes from stacking old layouts.
        Children.Clear();
        Children.Add(root);
    }
}
