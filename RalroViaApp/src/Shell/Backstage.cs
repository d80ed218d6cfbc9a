/*
 * Builds a full-window File screen as a three-column Grid: a button rail on the left, an optional
 * middle pane of sub-choices, and a scrolling content area on the right. Rail entries are either
 * pages or actions. A page calls Show, which redraws the middle and content panes. An action looks
 * up a registered command, hides the backstage and runs it. Show hands each page id to its
 * builder, and every builder replaces _middle.Child and _content.Child outright rather than
 * updating them. Recent files, session paths and saved places are read from Settings.Current;
 * after each change Settings.Save is called and the affected page is rebuilt.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Commands;
using RalroVia.App.Features;

namespace RalroVia.App.Shell;

/// <summary>Office's backstage: the dark rail on the left runs the actions that are not documents
/// themselves — New, Print, Export, Share — while Open, Save As and Manage settings get a second
/// pane with the sources one at a time (the sources list is itself that sub-menu), so names and
/// settings never wrap in a narrow column. Every action on the rail is a registered command, so the
/// shortcut lists see the same truth as this screen.</summary>
public sealed class Backstage : Grid
{
    /// <summary>
    /// The MainWindow passed to the constructor; every hide, open, save and command run below goes
    /// through it.
    /// </summary>
    private readonly MainWindow _w;
    /// <summary>
    /// Holds the rail entries in the order the constructor adds them, which is the order shown on
    /// screen.
    /// </summary>
    private readonly StackPanel _rail = new() { Spacing = 0 };
    /// <summary>
    /// The middle pane, 260 wide. ShowOpen and ShowSaveAs fill it and make it visible; the
    /// manage-settings and tile pages empty it and collapse it.
    /// </summary>
    private readonly Border _middle = new() { Width = 260, Background = Theme.Brush("BackstageMid"), Padding = new Thickness(0, 16, 0, 0) };
    /// <summary>
    /// The right-hand area whose Child each page builder replaces. It sits inside the third
    /// column's ScrollViewer, so long lists scroll there.
    /// </summary>
    private readonly Border _content = new() { Padding = new Thickness(28, 18, 28, 18) };
    /// <summary>
    /// Records only page buttons, keyed by page id, so Show can mark the current page. Action
    /// buttons are never highlighted.
    /// </summary>
    private readonly Dictionary<string, Button> _railButtons = new();
    private string _page = "open";
    /// <summary>
    /// Text of the recent-files search box. It is kept in a field so the filter survives when the
    /// Open page is rebuilt, for example after a pin toggle.
    /// </summary>
    private string _recentFilter = "";

    public Backstage(MainWindow w, string page)
    {
        _w = w;
        // The first column is a fixed 210-wide rail. The second is an Auto column that takes the
        // middle pane's width, or none when that pane is collapsed. The star column takes whatever
        // remains.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The rail gets its own ScrollViewer, so a short window can still reach the lowest entries
        // such as Exit.
        var rail = new Border
        {
            Background = Theme.Brush("BackstageRail"),
            Child = new ScrollViewer { Content = _rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        Children.Add(Ui.At(rail, 0));
        Children.Add(Ui.At(_middle, 1));
        Children.Add(Ui.At(new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 2));

        // Back uses a font glyph instead of an image icon, hence glyph: true. It only hides the
        // backstage and runs no command.
        var back = RailButton("\uE72B", L.T("ui.back"), () => _w.HideBackstage(), true);
        back.Margin = new Thickness(0, 6, 0, 10);
        _rail.Children.Add(back);

        // These calls run in the rail's top-to-bottom order. Pages take an id that Show's switch
        // understands. Actions take a command id, and AddAction adds nothing if that command is
        // not registered.
        AddPage("open", "open", "bs.open");
        AddAction("save", "file.save");
        // The enabled check runs once, here. With no active document, Save As, Export and Share
        // stay dimmed for this backstage instance even if a document opens later.
        AddPage("saveas", "save-as", "cmd.file.saveas", () => _w.Active != null);
        AddAction("save-optimized", "file.saveoptimized");
        AddPage("new", "new-doc", "bs.new");   // all the ways to make a new document, on their own page
        AddAction("print", "file.print");
        AddAction("print", "file.printall");
        AddPage("export", "export", "bs.export", () => _w.Active != null);
        AddPage("share", "share-link", "bs.share", () => _w.Active != null);   // the ways to pass the open document on
        AddAction("revert", "file.revert");
        AddAction("doc-properties", "file.properties");   // the document's own end of File ▸ Info
        AddAction("audit", "file.audit");
        AddAction("rename", "file.rename");               // names the file on disk, not the title
        AddAction("save-as", "doc.move");
        AddAction("trash", "doc.trash");                  // into the Recycle Bin, not off the disk for good
        AddAction("close", "file.close");
        AddAction("close", "file.closeall");
        // A divider separating the document actions above from the application-wide settings and
        // exit below.
        _rail.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(ColorHelper.FromArgb(70, 255, 255, 255)),
            Margin = new Thickness(16, 10, 16, 10) });
        AddAction("settings", "file.settings");
        AddPage("managesettings", "settings", "bs.managesettings");   // Export/Import/Reset on their own page
        AddAction("exit", "file.exit");

        // When page is null, the Open page is shown first.
        Show(page ?? "open");
    }

    /// <summary>
    /// Builds one rail entry. With glyph true, icon is a font character drawn by a FontIcon;
    /// otherwise it names an image. The label never wraps, so every entry stays one line high.
    /// </summary>
    private Button RailButton(string icon, string label, Action click, bool glyph = false)
    {
        UIElement? leading = glyph
            ? new FontIcon { Glyph = icon, FontSize = 16, Foreground = Theme.Brush("AccentText") }
            : Icons.Image(icon, 20);
        var text = Ui.Text(label, 14, "AccentText", wrap: TextWrapping.NoWrap);
        var btn = new Button
        {
            Content = Ui.Row(12, leading, text),
            Background = Theme.Brush("Transparent"),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            // The label runs straight on, Office-style, not centred in the rail.
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(22, 9, 12, 9),
            CornerRadius = new CornerRadius(0)
        };
        // Dark rail ⇒ the active flat-button palette doesn't apply; paint it by hand.
        btn.Resources["ButtonBackgroundPointerOver"] = Theme.Brush("BackstageRailHover");
        btn.Resources["ButtonBackgroundPressed"] = Theme.Brush("BackstageRailActive");
        btn.Resources["ButtonForegroundPointerOver"] = Theme.Brush("AccentText");
        // Click runs the supplied Action. An async lambda passed in therefore runs as async void,
        // without anything awaiting it.
        btn.Click += (_, _) => click();
        return btn;
    }

    /// <summary>
    /// A page button only switches what Show draws and never leaves the backstage. If enabled is
    /// given and returns false at build time, the button is disabled and drawn at 55% opacity, the
    /// same dimming AddAction uses.
    /// </summary>
    private void AddPage(string id, string icon, string labelKey, Func<bool>? enabled = null)
    {
        var btn = RailButton(icon, L.T(labelKey), () => Show(id));
        if (enabled != null && !enabled())
        {
            btn.IsEnabled = false;
            btn.Opacity = 0.55;
        }
        // Stored for Show's highlight; a repeated id would replace the earlier button in the
        // dictionary.
        _railButtons[id] = btn;
        _rail.Children.Add(btn);
    }

    private void AddAction(string icon, string cmd)
    {
        // Unregistered command ids are skipped without notice, so the rail only shows commands
        // that exist.
        if (!_w.Commands.TryGet(cmd, out var c)) return;
        // The label comes from the registered command itself rather than a separate text key.
        var btn = RailButton(icon, c.Label, async () =>
        {
            // The rail honours the same guard as the command itself; a command that can't run
            // now is disabled here rather than leaving the screen for nothing.
            if (!_w.Commands.CanExecute(c)) return;
            // The backstage is hidden before the command is awaited, so it is already gone while
            // the command runs and shows whatever it opens.
            _w.HideBackstage();
            await _w.Commands.Execute(cmd);
        });
        // Enabled state is read once at build time. The click-time CanExecute check above covers a
        // command whose state has changed since then.
        btn.IsEnabled = _w.Commands.CanExecute(c);
        btn.Opacity = btn.IsEnabled ? 1 : 0.55;
        _rail.Children.Add(btn);
    }

    /// <summary>
    /// Redraws for one page id in three steps: highlight the matching rail button, rebuild the
    /// panes through that page's builder, then fade the content in. An id with no case still
    /// highlights and fades, but leaves both panes as they were.
    /// </summary>
    private void Show(string page)
    {
        _page = page;
        foreach (var (id, b) in _railButtons)
            b.Background = id == page ? Theme.Brush("BackstageRailActive") : Theme.Brush("Transparent");
        switch (page)
        {
            // Open and Save As always start on a fixed sub-view: the recent list for Open, the
            // places list for Save As.
            case "open": ShowOpen("recent"); break;
            case "saveas": ShowSaveAs("places"); break;
            case "managesettings": ShowManageSettings(); break;
            // The tile pages pass (icon, command id) pairs. ShowChoices drops any pair whose
            // command is not registered, so these lists may name more commands than the app has.
            case "new":
                ShowChoices(L.T("bs.new"),
                    ("blank", "convert.blank"), ("combine", "convert.combine"),
                    ("from-images", "convert.fromimages"), ("scan", "convert.scan"),
                    ("paste", "convert.clipboard"),
                    ("invoice", "tpl.invoice"), ("offer", "tpl.offer"),
                    ("delivery-note", "tpl.delivery"), ("order-confirmation", "tpl.order"),
                    ("letter", "tpl.letter"), ("receipt", "tpl.receipt"));
                break;
            case "export":
                ShowChoices(L.T("bs.export"),
                    ("export-images", "export.images"), ("to-word", "export.word"),
                    ("to-excel", "export.excel"), ("to-ppt", "export.ppt"),
                    ("to-text", "export.text"), ("xrechnung", "export.attachments"));
                break;
            case "share":
                ShowChoices(L.T("bs.share"),
                    ("email", "share.email"), ("email-all", "share.emailall"),
                    ("share-link", "share.link"), ("sessions", "share.mylinks"));
                break;
        }
        Ui.FadeIn(_content, 140);
    }

    // ---------- Open / Recent ----------

    private void ShowOpen(string sub)
    {
        // Builds the Open page's middle list for the sub-view named by sub, then its content.
        // Sub-view entries call ShowOpen again, which rebuilds both panes. The URL and Browse
        // entries instead hide the backstage and hand off to the window.
        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(Ui.Title(L.T("bs.open"), 20).Also(t => t.Margin = new Thickness(18, 0, 0, 12)));
        void Nav(string id, string icon, string key, Action a)
        {
            var b = Ui.Flat(Ui.Row(10, Icons.Image(icon, 32), Ui.Text(L.T(key), 13.5)), a, padding: new Thickness(16, 8, 12, 8));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Only the entry whose id matches sub gets the checked background, marking the current
            // sub-view.
            if (id == sub) b.Background = Theme.Brush("ButtonChecked");
            col.Children.Add(b);
        }
        Nav("recent", "recent", "bs.recent", () => ShowOpen("recent"));
        Nav("sessions", "sessions", "bs.sessions", () => ShowOpen("sessions"));
        Nav("url", "url", "bs.fromurl", async () =>
        {
            _w.HideBackstage();
            await _w.Commands.Execute("file.openurl");
        });
        Nav("places", "place-add", "bs.addplace", () => ShowOpen("places"));
        Nav("home", "open", "bs.home", () => ShowOpen("home"));
        Nav("browse", "browse", "bs.browse", async () =>
        {
            _w.HideBackstage();
            await _w.Cmds.OpenDialog();
        });
        _middle.Child = col;
        _middle.Visibility = Visibility.Visible;

        // Any sub other than sessions, places or home falls back to the recent list. Home starts
        // in Documents with no save callback, so it browses for opening.
        _content.Child = sub switch
        {
            "sessions" => Sessions(),
            "places" => Places(),
            "home" => Home(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), null),
            _ => Recent()
        };
    }

    /// <summary>The recent-documents list, filtered as it's typed — in a long list, finding one
    /// entry is half of using it.</summary>
    private FrameworkElement Recent()
    {
        // The search box and the list column are built once. Typing only clears and refills col,
        // so the box itself is not recreated and keeps its text and caret.
        var panel = new StackPanel { Spacing = 4, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Title(L.T("bs.recent"), 20));
        var find = new TextBox
        {
            PlaceholderText = L.T("bs.findrecent"),
            Width = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = _recentFilter
        };
        panel.Children.Add(find);
        var col = new StackPanel { Spacing = 4 };
        panel.Children.Add(col);
        // Each keystroke stores the raw text, and FillRecent trims it, so a query of only spaces
        // shows the whole list.
        find.TextChanged += (_, _) => { _recentFilter = find.Text; col.Children.Clear(); FillRecent(col); };
        FillRecent(col);
        return panel;
    }

    private void FillRecent(StackPanel col)
    {
        // The filter is a case-insensitive substring match on the full path, so typing a folder
        // name also finds every file inside that folder.
        string q = _recentFilter.Trim();
        var all = Settings.Current.Recent.Where(r =>
            q.Length == 0 || r.Path.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Adds a muted heading followed by the rows, or nothing at all when the group is empty, so
        // no bare headings appear.
        void Group(string titleKey, IEnumerable<RecentFile> items)
        {
            var rows = items.ToList();
            if (rows.Count == 0) return;
            col.Children.Add(Ui.Text(L.T(titleKey), 12.5, "TextMuted", FontWeights.SemiBold)
                .Also(t => t.Margin = new Thickness(0, 14, 0, 4)));
            foreach (var r in rows) col.Children.Add(RecentRow(r));
        }
        // Pinned always first, by name; the rest grouped by when they were last opened.
        Group("bs.pinned", all.Where(r => r.Pinned).OrderBy(r => Path.GetFileName(r.Path)));
        // Buckets are measured from midnight today. Opened since midnight goes to Today; from
        // seven days before midnight up to midnight goes to This week; anything earlier goes to
        // Older. An entry opened exactly seven days before midnight lands in This week, because
        // that bound is inclusive. Pinned entries are excluded from all three, so each entry
        // appears once.
        var today = DateTime.Today;
        Group("bs.today", all.Where(r => !r.Pinned && r.Opened >= today).OrderByDescending(r => r.Opened));
        Group("bs.thisweek", all.Where(r => !r.Pinned && r.Opened < today && r.Opened >= today.AddDays(-7)).OrderByDescending(r => r.Opened));
        Group("bs.older", all.Where(r => !r.Pinned && r.Opened < today.AddDays(-7)).OrderByDescending(r => r.Opened));
        // The empty notice checks the filtered count, so a query with no matches shows it too.
        if (all.Count == 0)
            col.Children.Add(Ui.Text(L.T("bs.norecent"), 13, "TextMuted"));
    }

    /// <summary>One recent-documents entry as a tidy block: a page glyph, name and path, then
    /// when the file was last opened and a pin button that keeps it at the top of the list.</summary>
    private FrameworkElement RecentRow(RecentFile r)
    {
        // Four columns: the icon, then name over folder in the star column that absorbs spare
        // width, then the opened time, then the pin button.
        var grid = Ui.Grid("auto,*,auto,auto", "auto");
        grid.ColumnSpacing = 12;
        grid.Children.Add(Ui.At(Icons.Image("blank", 32), 0));
        var name = Ui.Text(Path.GetFileName(r.Path), 13.5, wrap: TextWrapping.NoWrap);
        var path = Ui.Text(Path.GetDirectoryName(r.Path) ?? "", 11.5, "TextMuted", wrap: TextWrapping.NoWrap);
        grid.Children.Add(Ui.At(Ui.Col(1, name, path), 1));
        // "g" is the current culture's general short date and short time pattern.
        grid.Children.Add(Ui.At(Ui.Text(r.Opened.ToString("g"), 11.5, "TextMuted", wrap: TextWrapping.NoWrap), 2));
        var pin = new FontIcon { Glyph = r.Pinned ? "\uE77A" : "\uE718", FontSize = 14,
            Foreground = r.Pinned ? Theme.Brush("Accent") : Theme.Brush("TextMuted") };
        // Pinning flips the flag, saves, and rebuilds the whole Open page, so the entry moves
        // between Pinned and its date group.
        var pinBtn = Ui.Flat(pin, () => { r.Pinned = !r.Pinned; Settings.Save(); ShowOpen("recent"); },
            L.T(r.Pinned ? "bs.unpin" : "bs.pin"));
        grid.Children.Add(Ui.At(pinBtn, 3));
        var btn = Ui.Flat(grid, async () =>
        {
            // The backstage is hidden first in both branches, so the missing-file message appears
            // over the document view.
            _w.HideBackstage();
            // A file that has since been moved or deleted is the common case, not the
            // exception — say so and drop the row rather than erroring.
            if (File.Exists(r.Path))
            {
                await _w.OpenFileAsync(r.Path);
            }
            else
            {
                await Dialogs.Message(L.T("err.open"), L.F("err.filegone", r.Path));
                // The stale entry is removed and saved, but the page is not rebuilt, because the
                // backstage is already hidden.
                Settings.Current.Recent.Remove(r);
                Settings.Save();
            }
        }, r.Path, new Thickness(8, 6, 8, 6));
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The right-click menu repeats pin and unpin, adds a way to open the containing folder,
        // and can remove the entry from the list without touching the file itself.
        var flyout = new MenuFlyout();
        flyout.Items.Add(Ui.MenuItem(L.T(r.Pinned ? "bs.unpin" : "bs.pin"),
            () => { r.Pinned = !r.Pinned; Settings.Save(); ShowOpen("recent"); }));
        flyout.Items.Add(Ui.MenuItem(L.T("bs.openfolder"), () => _w.Cmds.OpenFolderOf(r.Path)));
        flyout.Items.Add(Ui.MenuItem(L.T("bs.removefromlist"), () =>
        {
            Settings.Current.Recent.Remove(r);
            Settings.Save();
            ShowOpen("recent");
        }));
        btn.ContextFlyout = flyout;
        return btn;
    }

    private FrameworkElement Sessions()
    {
        var panel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Title(L.T("bs.sessions"), 20));
        panel.Children.Add(Ui.Text(L.T("bs.sessions.text"), 13, "TextMuted", wrap: TextWrapping.Wrap));
        // Only session paths that still exist are counted, listed and restored, so the count can
        // be lower than what Settings holds. The filter runs once, when the page is built.
        var last = Settings.Current.Session.Where(File.Exists).ToList();
        panel.Children.Add(Ui.Text(L.F("bs.lastsession", last.Count), 13));
        foreach (var f in last) panel.Children.Add(Ui.Text("• " + Path.GetFileName(f), 12.5, "TextMuted"));
        panel.Children.Add(Ui.Button(L.T("bs.restoresession"), async () =>
        {
            _w.HideBackstage();
            // Files open one after another; each is awaited before the next starts.
            foreach (var f in last) await _w.OpenFileAsync(f);
        }, accent: true));
        panel.Children.Add(Ui.Row(8,
            Ui.Button(L.T("bs.savesession"), async () => await _w.Cmds.SaveSessionFile()),
            Ui.Button(L.T("bs.opensession"), async () =>
            {
                _w.HideBackstage();
                await _w.Cmds.OpenSessionFile();
            })));
        // Checked and Unchecked each write the setting and save it at once, with no separate
        // confirm step.
        var cb = new CheckBox { Content = L.T("bs.reopenlast"), IsChecked = Settings.Current.RestoreSession };
        cb.Checked += (_, _) => { Settings.Current.RestoreSession = true; Settings.Save(); };
        cb.Unchecked += (_, _) => { Settings.Current.RestoreSession = false; Settings.Save(); };
        panel.Children.Add(cb);
        return panel;
    }

    private FrameworkElement Places()
    {
        var panel = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 520 };
        panel.Children.Add(Ui.Title(L.T("bs.places"), 20));
        // This is a working copy: the default folders inserted below are shown but never written
        // back to Settings.
        var list = new List<string>(Settings.Current.Places);
        var od = Environment.GetEnvironmentVariable("OneDrive");
        // OneDrive is read from its environment variable and added only if that variable is set,
        // the folder exists, and it is not already a saved place.
        if (!string.IsNullOrEmpty(od) && Directory.Exists(od) && !list.Contains(od)) list.Insert(0, od);
        // Documents goes to the front and Downloads right after it. The final order is Documents,
        // Downloads, OneDrive if it was added, then the saved places.
        list.Insert(0, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        list.Insert(1, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        // Distinct uses the default case-sensitive string comparison. Folders that no longer exist
        // are left out rather than shown.
        foreach (var p in list.Distinct().Where(Directory.Exists))
        {
            // Trimming a trailing backslash makes C:\Docs\ yield Docs. If the name is still empty,
            // the full path is shown instead.
            var grid = Ui.Row(10, Icons.Image("open", 32),
                Ui.Col(0, Ui.Text(Path.GetFileName(p.TrimEnd('\\')) is { Length: > 0 } n ? n : p, 13.5, wrap: TextWrapping.NoWrap),
                    Ui.Text(p, 11.5, "TextMuted", wrap: TextWrapping.NoWrap)));
            var btn = Ui.Flat(grid, async () =>
            {
                _w.HideBackstage();
                await _w.Cmds.OpenFromFolder(p);
            }, p, new Thickness(8, 6, 8, 6));
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Only user-saved places get a remove menu; the default folders inserted above cannot
            // be removed from this list.
            if (Settings.Current.Places.Contains(p))
            {
                var fo = new MenuFlyout();
                fo.Items.Add(Ui.MenuItem(L.T("bs.removeplace"), () =>
                {
                    Settings.Current.Places.Remove(p);
                    Settings.Save();
                    ShowOpen("places");
                }));
                btn.ContextFlyout = fo;
            }
            panel.Children.Add(btn);
        }
        panel.Children.Add(Ui.Button(L.T("bs.addplace"), async () =>
        {
            // A cancelled picker returns null and changes nothing. A folder already in the list is
            // not added twice, but Settings is still saved and the page rebuilt.
            var f = await Dialogs.PickFolder();
            if (f == null) return;
            if (!Settings.Current.Places.Contains(f)) Settings.Current.Places.Add(f);
            Settings.Save();
            ShowOpen("places");
        }, accent: true, icon: "place-add"));
        return panel;
    }

    /// <summary>
    /// Lists the subfolders and PDF files of folder as buttons. A folder click calls Nav, which
    /// replaces only _content.Child with a new Home for that folder and the same saveHere, leaving
    /// the middle pane as it is. When saveHere is set, a save-here button is added and the PDFs
    /// appear only as disabled entries for orientation.
    /// </summary>
    private FrameworkElement Home(string folder, Action<string>? saveHere)
    {
        var panel = new StackPanel { Spacing = 4, MinWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Title(L.T("bs.home"), 20));
        void Nav(string f) => _content.Child = Home(f, saveHere);
        // GetParent returns null at a drive root, so Up does nothing there.
        var up = Directory.GetParent(folder)?.FullName;
        var bread = Ui.Row(8,
            Ui.Flat(new FontIcon { Glyph = "\uE74A", FontSize = 12 }, () => { if (up != null) Nav(up); }, L.T("bs.up")),
            Ui.Text(folder, 12.5, "TextMuted", wrap: TextWrapping.NoWrap));
        panel.Children.Add(bread);
        if (saveHere != null)
            panel.Children.Add(Ui.Button(L.T("bs.savehere"), () => saveHere(folder), accent: true, icon: "save"));
        try
        {
            // Caps of 300 folders and 500 PDFs keep a huge folder from building thousands of
            // buttons. Items past the cap, in name order, are simply not shown.
            const int max = 300;
            // Hidden folders are skipped. Each folder's attributes are read during enumeration, so
            // those reads also fall inside the try.
            foreach (var d in Directory.EnumerateDirectories(folder).Where(d =>
                         !new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.Hidden))
                     .OrderBy(d => d, StringComparer.CurrentCultureIgnoreCase).Take(max))
            {
                var btn = Ui.Flat(Ui.Row(10, Icons.Image("open", 20), Ui.Text(Path.GetFileName(d), 13, wrap: TextWrapping.NoWrap)),
                    () => Nav(d), padding: new Thickness(8, 4, 8, 4));
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                panel.Children.Add(btn);
            }
            const int maxFiles = 500;
            // Only files matching *.pdf are listed, sorted case-insensitively by full path.
            foreach (var f in Directory.EnumerateFiles(folder, "*.pdf").OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).Take(maxFiles))
            {
                var btn = Ui.Flat(Ui.Row(10, Icons.Image("blank", 20), Ui.Text(Path.GetFileName(f), 13, wrap: TextWrapping.NoWrap)),
                    async () =>
                    {
                        // In save mode the click does nothing, on top of the button being disabled
                        // below.
                        if (saveHere != null) return;
                        _w.HideBackstage();
                        await _w.OpenFileAsync(f);
                    }, f, new Thickness(8, 4, 8, 4));
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                btn.IsEnabled = saveHere == null;
                panel.Children.Add(btn);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // For an unreadable or vanished folder, the error text is appended after any rows
            // already added. Other exception types are not caught here.
            panel.Children.Add(Ui.Text(ex.Message, 12, "TextMuted"));
        }
        return panel;
    }

    // ---------- Save As ----------

    /// <summary>"Save as" sub-menu: the same kind of sources list as Open, with a folder to save
    /// into picked instead — one navigation model for both destinations, same as Office.</summary>
    private void ShowSaveAs(string sub)
    {
        // With no active document the method returns before touching the panes, so they keep their
        // previous content. The tab is captured here, so every later click in this page acts on
        // this same document.
        var tab = _w.Active;
        if (tab == null) return;
        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(Ui.Title(L.T("cmd.file.saveas"), 20).Also(t => t.Margin = new Thickness(18, 0, 0, 12)));
        void Nav(string id, string icon, string key, Action a)
        {
            var b = Ui.Flat(Ui.Row(10, Icons.Image(icon, 32), Ui.Text(L.T(key), 13.5)), a, padding: new Thickness(16, 8, 12, 8));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            if (id == sub) b.Background = Theme.Brush("ButtonChecked");
            col.Children.Add(b);
        }
        Nav("places", "place-add", "bs.addplace", () => ShowSaveAs("places"));
        Nav("home", "open", "bs.home", () => ShowSaveAs("home"));
        Nav("browse", "browse", "bs.browse", async () =>
        {
            _w.HideBackstage();
            await _w.Cmds.SaveAs(tab);
        });
        _middle.Child = col;
        _middle.Visibility = Visibility.Visible;
        if (sub == "home")
        {
            // Home starts in the current file's folder when the document has a path and that
            // folder exists; otherwise it starts in Documents.
            var start = tab.Session.FilePath is { } cur && Path.GetDirectoryName(cur) is { } d && Directory.Exists(d)
                ? d : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Pick is an async void local function so it fits the Action<string> that Home
            // expects. It hides the backstage, then saves into the chosen folder.
            async void Pick(string folder)
            {
                _w.HideBackstage();
                await _w.Cmds.SaveAsInFolder(tab, folder);
            }
            _content.Child = Home(start, Pick);
            return;
        }
        var panel = new StackPanel { Spacing = 4, MinWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Ui.Title(L.T("bs.places"), 20));
        // Candidates are gathered in priority order: the current file's folder, up to eight
        // folders of recent files, Documents, then the saved places.
        var candidates = new List<string>();
        if (tab.Session.FilePath is { } curFile && Path.GetDirectoryName(curFile) is { } curDir)
            candidates.Add(curDir);
        // Take(8) counts before de-duplication, so several recent files in one folder yield fewer
        // than eight distinct folders.
        candidates.AddRange(Settings.Current.Recent.Select(r => Path.GetDirectoryName(r.Path) ?? "")
            .Where(d => d.Length > 0).Take(8));
        candidates.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        candidates.AddRange(Settings.Current.Places);
        // Duplicates are compared case-insensitively here, so C:\Docs and c:\docs show once, in
        // the first one's position. Folders that no longer exist are dropped.
        foreach (var folder in candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
        {
            var name = Path.GetFileName(folder.TrimEnd('\\'));
            var btn = Ui.Flat(Ui.Row(10, Icons.Image("open", 32),
                    Ui.Col(0, Ui.Text(name.Length > 0 ? name : folder, 13.5, wrap: TextWrapping.NoWrap),
                        Ui.Text(folder, 11.5, "TextMuted", wrap: TextWrapping.NoWrap))),
                async () =>
                {
                    _w.HideBackstage();
                    await _w.Cmds.SaveAsInFolder(tab, folder);
                }, folder, new Thickness(8, 6, 8, 6));
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(btn);
        }
        _content.Child = panel;
    }

    /// <summary>Settings as a page: the three housekeeping actions, each one sentence and the
    /// command it runs.</summary>
    private void ShowManageSettings()
    {
        // The middle pane is emptied and collapsed, so the Auto column shrinks to nothing and the
        // cards take its place.
        _middle.Child = new StackPanel();
        _middle.Visibility = Visibility.Collapsed;
        var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 620 };
        panel.Children.Add(Ui.Title(L.T("bs.managesettings"), 20));
        // Card wraps an icon, a one-line title and a wrapping description in one flat button; a
        // click calls run.
        FrameworkElement Card(string icon, string title, string text, Func<Task> run)
        {
            var b = Ui.Flat(Ui.Row(14, Icons.Image(icon, 32),
                Ui.Col(2, Ui.Text(title, 14, wrap: TextWrapping.NoWrap), Ui.Text(text, 12, "TextMuted", wrap: TextWrapping.Wrap))),
                () => run(), padding: new Thickness(10, 8, 10, 8));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            return b;
        }
        panel.Children.Add(Card("export", L.T("pref.export"), L.T("bs.export.settings.text"),
            () => PreferencesDialog.Export()));
        panel.Children.Add(Card("import", L.T("pref.import"), L.T("bs.import.settings.text"),
            async () => await PreferencesDialog.Import()));
        panel.Children.Add(Card("revert", L.T("pref.reset"), L.T("bs.reset.settings.text"),
            async () => await PreferencesDialog.Reset()));
        _content.Child = panel;
    }

    /// <summary>Office's New screen in tiles: one click onto a command, grouped in a single wrap
    /// rather than the rail's command list.</summary>
    private void ShowChoices(string title, params (string Icon, string Id)[] items)
    {
        // The tiles use the whole width: the middle pane is emptied here and collapsed at the end.
        _middle.Child = new StackPanel();
        var col = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Left };
        col.Children.Add(Ui.Title(title, 20));
        // A horizontal wrap with MaximumRowsOrColumns 4 fits at most four 220×92 tiles per row. If
        // all eleven New entries are registered, they fill rows of 4, 4 and 3.
        var wrap = new VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 220, ItemHeight = 92,
            MaximumRowsOrColumns = 4
        };
        foreach (var (icon, id) in items)
        {
            // Unregistered ids are skipped, so the remaining tiles keep list order with no gaps.
            if (!_w.Commands.TryGet(id, out var c)) continue;
            var tile = new Border
            {
                Background = Theme.Brush("Card"),
                BorderBrush = Theme.Brush("CardBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 10, 10),
                Child = Ui.Row(12, Icons.Image(icon, 32), Ui.Text(c.Label, 13.5, wrap: TextWrapping.WrapWholeWords))
            };
            // Enabled state is read once when the page is built. Unlike rail actions, the click
            // handler does not check CanExecute again.
            var btn = new Button
            {
                Content = tile,
                Padding = new Thickness(0),
                Background = Theme.Brush("Transparent"),
                BorderThickness = new Thickness(0),
                IsEnabled = _w.Commands.CanExecute(c)
            };
            btn.Click += async (_, _) =>
            {
                _w.HideBackstage();
                await _w.Commands.Execute(id);
            };
            ToolTipService.SetToolTip(btn, c.Tip);
            wrap.Children.Add(btn);
        }
        col.Children.Add(wrap);
        _content.Child = col;
        _middle.Visibility = Visibility.Collapsed;
    }
}
