/*
 * Builds and runs the preferences window, where every edit is held in the controls until it is
 * applied. ShowAsync builds one scrollable page per category from PrefLayout pages and hand-built
 * extras. Each editable control queues a write-back closure in _apply and adds its label text to
 * _labels for the search box. ApplyAll runs those closures, saves and notifies the commands; OK,
 * Apply and any command button trigger it, while Cancel discards the edits. Values pass through
 * Get and Set as invariant-culture strings, and the static Export, Import and Reset work directly
 * on settings.json.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.UI.Text;
using RalroVia.App.Commands;
using Windows.Media.SpeechSynthesis;
using Windows.UI.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using RalroVia.Core.Conversion;
using RalroVia.App.Account;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace RalroVia.App.Features;

/// <summary>Preferences window — category list with search on the left, a category page on the right.
/// Pages come from <see cref="PrefLayout"/>; every setting binds to <see cref="Settings"/> by name via reflection.</summary>
public sealed class PreferencesDialog
{
    /// <summary>
    /// Used for the theme, the ribbon, the account and command execution.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>
    /// Deferred write-backs, one per bound control, added while pages are built and run in that
    /// same order by ApplyAll; the Settings object is not touched before then.
    /// </summary>
    private readonly List<Action> _apply = new();
    /// <summary>
    /// Category id to every visible label text on that category's page; the search box filters
    /// categories against these lists.
    /// </summary>
    private readonly Dictionary<string, List<string>> _labels = new();
    private readonly ContentControl _host;
    private readonly ListView _list;
    /// <summary>
    /// Built pages cached by category id, so switching categories reuses the same controls and
    /// keeps unapplied edits.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    /// <summary>
    /// Set when the Language setting changes; read only after the dialog has closed.
    /// </summary>
    private bool _restart;
    /// <summary>
    /// Command id chosen from inside the window; a non-null value also makes ShowAsync apply the
    /// edits on close.
    /// </summary>
    private string? _pendingCommand;
    /// <summary>
    /// Created in ShowAsync; buttons use ?. because they can exist before it is assigned.
    /// </summary>
    private ContentDialog? _dialog;

    /// <summary>
    /// Only the list and the page host are created here; pages are built on each ShowAsync.
    /// </summary>
    public PreferencesDialog(MainWindow w) { _main = w; _host = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch }; _list = new ListView { SelectionMode = ListViewSelectionMode.Single, Width = 230 }; }

    // ---------- categories ----------

    private static readonly (string Id, string Glyph, string[] Pages)[] Categories =
    {
        ("general", "\uE713", ["general", "languages", "customizeui", "infobar", "tools", "performance"]),
        ("documents", "\uE8A5", ["documents", "places"]),
        ("display", "\uE7B3", ["pagedisplay", "pagetext", "fullscreen", "accessibility"]),
        ("commenting", "\uE90A", ["commenting", "measurement", "forms", "identity"]),
        ("signatures", "\uE8D4", ["signatures", "security"]),
        ("account", "\uE77B", ["registration"]),
        ("updates", "\uE895", []),
        ("advanced", "\uE9E9", ["convertto", "convertfrom", "ocr", "scanner", "speech", "snapshot", "sendmail", "print", "launch", "colormanagement", "javascript", "searchproviders", "sharepoint", "plugins", "multimedia3d", "measurement3d", "ai"]),
    };

    // Older start ids and page ids map onto categories.
    private static string MapStart(string id) => MapCategory(id switch { "fileassoc" => "documents", "update" => "updates", "convert" => "convertto", _ => id });
    /// <summary>
    /// An unknown id matches no tuple, so FirstOrDefault returns the default tuple with a null Id
    /// and "general" is used. For example, "places" maps to "documents", and "convert" first
    /// becomes "convertto" through MapStart and then maps to "advanced".
    /// </summary>
    private static string MapCategory(string id) => Categories.FirstOrDefault(c => c.Id == id || c.Pages.Contains(id)).Id ?? "general";

    /// <summary>
    /// Category ids in declaration order.
    /// </summary>
    private static IEnumerable<string> Ordered() => Categories.Select(c => c.Id);

    // ---------- state ----------

    private static PropertyInfo? Prop(string? name) => name == null ? null : typeof(Settings).GetProperty(name);

    /// <summary>
    /// Converts the stored value into the string form that Set parses back: a bool becomes "1" or
    /// "0", and numbers use invariant culture, so 1.5 is "1.5" and never "1,5". An unknown Bind
    /// name or a null value yields the item's Default.
    /// </summary>
    private static string Get(PrefItem it)
    {
        var p = Prop(it.Bind);
        if (p == null) return it.Default;
        var v = p.GetValue(Settings.Current);
        return v is bool b ? (b ? "1" : "0") : v is double d ? d.ToString(CultureInfo.InvariantCulture) : v is int i ? i.ToString(CultureInfo.InvariantCulture) : v?.ToString() ?? it.Default;
    }

    /// <summary>
    /// Parses the string by the property's type and writes it only when the value differs from the
    /// stored one.
    /// </summary>
    private void Set(PrefItem it, string value)
    {
        var p = Prop(it.Bind);
        if (p == null) return;
        // The user name takes the place of an empty value.
        if (it.Bind == nameof(Settings.Author) && value.Length == 0) value = Environment.UserName; // empty falls back to the user name
        var s = Settings.Current;
        var inv = CultureInfo.InvariantCulture;
        // Int settings round through double, so "12.6" becomes 13. A non-numeric string makes
        // double.Parse throw. Property types other than bool, int, double and string give null and
        // are ignored.
        object? v = p.PropertyType == typeof(bool) ? value == "1" : p.PropertyType == typeof(int) ? (int)Math.Round(double.Parse(value, inv)) : p.PropertyType == typeof(double) ? double.Parse(value, inv) : p.PropertyType == typeof(string) ? value : null;
        // Equals compares the boxed values, so true equals true and 3 equals 3.
        if (v == null || Equals(p.GetValue(s), v)) return; // unchanged — don't churn persistence or restart notices
        switch (it.Bind)
        {
            // break, not return, so the new language is still written by the SetValue below.
            case nameof(Settings.Language): _restart = true; break; // takes effect next start; the notice appears once on Apply
            // return skips the final SetValue, which has already been done here.
            case nameof(Settings.Theme): p.SetValue(s, v); _main.ApplyTheme((string)v); return; // theme applies immediately
            // The property is not written here; the ribbon is toggled only when its current state
            // differs from the chosen one.
            case nameof(Settings.RibbonCollapsed): if ((bool)v != _main.Ribbon.Collapsed) _main.Ribbon.ToggleCollapsed(); return;
        }
        p.SetValue(s, v);
    }

    // ---------- building ----------

    private static string Label(string page, string key) => L.T($"pp.{page}.{key}");

    /// <summary>Correct-but-unfinished settings greyed with a "later" note — intent visible, nothing a user selects does nothing.</summary>
    private static FrameworkElement Later(FrameworkElement control)
    {
        // Only Control subclasses have IsEnabled; other elements are shown as they are.
        if (control is Control c) c.IsEnabled = false;
        var t = Ui.Text(L.T("ui.later"), 11, "TextMuted");
        t.VerticalAlignment = VerticalAlignment.Center;
        t.Margin = new Thickness(8, 0, 0, 0);
        // Row spacing is 0 because the note's own left margin provides the gap.
        return Ui.Row(0, control, t);
    }

    /// <summary>An item is shown when it binds to an existing setting, or, for buttons, when it has a command.</summary>
    private bool Works(PrefItem it) => it.Kind == PrefKind.Button ? it.Command != null : it.Kind is not (PrefKind.Group or PrefKind.Note) && it.Bind != null && it.Bind is not (nameof(Settings.CheckUpdates) or nameof(Settings.Author)) && Prop(it.Bind) != null;

    /// <summary>
    /// Walks the page's items, drops those that cannot work, creates one control per kind and
    /// queues its write-back, then adds any page-specific controls. Every shown label is appended
    /// to labels for search.
    /// </summary>
    private void BuildItems(PrefPage page, StackPanel sp, List<string> labels)
    {
        var inv = CultureInfo.InvariantCulture;
        var items = page.Items.ToList();
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // The scan covers only the items up to the next group. In [Group A, unbound Check,
            // Group B, bound Check], A is dropped and B is kept.
            if (it.Kind == PrefKind.Group) { if (!items.Skip(i + 1).TakeWhile(x => x.Kind != PrefKind.Group).Any(Works)) continue; } // group header dropped when nothing below is usable
            else if (it.Kind == PrefKind.Note) { if (!items.Any(Works)) continue; }
            else if (!Works(it)) continue; // items without a working binding are skipped
            var label = Label(page.Id, it.Key); labels.Add(label);
            // && binds tighter than ||, so this means (a bound property exists) or (a command
            // exists).
            var bound = it.Bind != null && Prop(it.Bind) != null || it.Command != null;
            FrameworkElement c;
            switch (it.Kind)
            {
                case PrefKind.Group:
                    var h = Ui.Text(label, 13, "Accent", FontWeights.SemiBold);
                    h.Margin = new Thickness(0, 10, 0, 0);
                    sp.Children.Add(h);
                    sp.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 1, Background = Theme.Brush("PaneBorder"), Margin = new Thickness(0, 0, 0, 2) });
                    continue; // header is not a settings row
                case PrefKind.Check:
                    // Only the stored "1" shows as checked.
                    var cb = new CheckBox { Content = label, IsChecked = Get(it) == "1", MinHeight = 28 };
                    c = cb;
                    if (bound) _apply.Add(() => Set(it, cb.IsChecked == true ? "1" : "0"));
                    break;
                case PrefKind.Choice:
                    var opts = it.Options ?? [];
                    var labs = opts.Select(o => L.T($"pp.{page.Id}.{it.Key}.{o}")).ToList();
                    var combo = new ComboBox { ItemsSource = labs, Header = label, MinWidth = 260 };
                    // A stored value that is not among the options gives IndexOf -1, which
                    // Math.Max raises to 0. With options ["a","b"] and a stored "c", "a" is shown,
                    // and applying would store "a".
                    combo.SelectedIndex = opts.Length == 0 ? -1 : Math.Max(0, Array.IndexOf(opts, Get(it)));
                    // The option captions are searchable too.
                    labels.AddRange(labs);
                    // -1 happens only with no options, and then nothing is written.
                    if (bound) _apply.Add(() => { if (combo.SelectedIndex >= 0) Set(it, opts[combo.SelectedIndex]); });
                    c = combo;
                    break;
                case PrefKind.Number:
                    // A failed parse leaves num at 0.
                    double.TryParse(Get(it), NumberStyles.Float, inv, out double num);
                    // The unit is appended to the header in parentheses when one is given.
                    var nb = new NumberBox { Header = label + (it.Unit.Length > 0 ? $" ({it.Unit})" : ""), Value = num, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 220 };
                    // The range is applied only when Max exceeds Min, so a layout that leaves both
                    // at 0 gives an unbounded box.
                    if (it.Max > it.Min) { nb.Minimum = it.Min; nb.Maximum = it.Max; }
                    // A cleared NumberBox reports NaN; skipping it keeps the stored value.
                    if (bound) _apply.Add(() => { if (!double.IsNaN(nb.Value)) Set(it, nb.Value.ToString(inv)); });
                    c = nb;
                    break;
                case PrefKind.Text:
                    var tb = new TextBox { Header = label, Text = Get(it), Width = 380 };
                    // The text is trimmed before Set compares and stores it.
                    if (bound) _apply.Add(() => Set(it, tb.Text.Trim()));
                    c = tb;
                    break;
                case PrefKind.Button:
                    var cmd = it.Command; // window closes first so the dialog a command may open is the only settings surface
                    // The command is not run here; it is stored and the window hidden, and
                    // ShowAsync applies the edits before running it.
                    c = Ui.Button(label, () => { if (cmd != null) { _pendingCommand = cmd; _dialog?.Hide(); } });
                    break;
                default:
                    // Reached for Note items.
                    c = Ui.Text(label, 12, "TextMuted", wrap: TextWrapping.Wrap);
                    bound = true; // note text consumes nothing
                    break;
            }
            c.HorizontalAlignment = HorizontalAlignment.Left;
            // 24 pixels per indent level.
            c.Margin = new Thickness(it.Indent * 24, 0, 0, 0);
            sp.Children.Add(c);
        }
        // Page-specific controls come after the layout rows, except the speech voice picker, which
        // inserts itself near the top.
        AddSpecials(page.Id, sp, labels);
    }

    /// <summary>
    /// Stacks the category title, the category extras, then one box per source page. Page ids not
    /// found in PrefLayout, and pages left with no visible rows, are skipped. It also creates this
    /// category's entry in _labels.
    /// </summary>
    private FrameworkElement BuildCategory((string Id, string Glyph, string[] PageIds) cat)
    {
        var sp = new StackPanel { Spacing = 8, Margin = new Thickness(4, 0, 16, 16) };
        var head = Ui.Text(L.T($"prefcat.{cat.Id}"), 20, "Text", FontWeights.SemiBold);
        sp.Children.Add(head);
        // The assignment both stores the list and keeps a local reference that the steps below
        // fill.
        var labels = _labels[cat.Id] = [head.Text]; // the title is searchable as its own label
        AddCategoryExtras(cat.Id, sp, labels);
        foreach (var src in cat.PageIds)
        {
            var page = PrefLayout.Pages.FirstOrDefault(pg => pg.Id == src);
            if (page == null) continue;
            var box = new StackPanel { Spacing = 6 };
            BuildItems(page, box, labels);
            // An empty page gets no sub-heading either.
            if (box.Children.Count == 0) continue;
            // For example, "display" merges four pages and gets sub-headings, while "account" has
            // a single page and gets none.
            if (cat.PageIds.Length > 1 && L.T($"pref.{src}") != head.Text) // sub-heading per source page in merged categories; identical to the title otherwise
            {
                var sub = Ui.Text(L.T($"pref.{src}"), 15, "Accent", FontWeights.SemiBold);
                sub.Margin = new Thickness(0, 12, 0, 0);
                sp.Children.Add(sub);
                labels.Add(L.T($"pref.{src}"));
            }
            sp.Children.Add(box);
        }
        return sp;
    }

    /// <summary>
    /// Adds controls for settings that the layout does not describe, placed under the title and
    /// ahead of the pages.
    /// </summary>
    private void AddCategoryExtras(string id, StackPanel sp, List<string> labels)
    {
        var s = Settings.Current;
        if (id == "commenting")
        {
            // The automatic author name is shown as placeholder text and in the hint.
            var auto = RalroVia.App.Account.Identity.AutomaticName(_main.Cmds.Account);
            var tb = new TextBox { Header = L.T("pref.authorname"), Text = s.AuthorOverride, PlaceholderText = auto, Width = 380, HorizontalAlignment = HorizontalAlignment.Left };
            sp.Children.Add(tb);
            sp.Children.Add(Ui.Text(L.F("pref.authorname.hint", auto), 12, "TextMuted", wrap: TextWrapping.Wrap));
            // Typing exactly the automatic name stores an empty override, the same as leaving the
            // box blank.
            _apply.Add(() => s.AuthorOverride = tb.Text.Trim() == auto ? "" : tb.Text.Trim());
            labels.Add(L.T("pref.authorname"));
        }
        else if (id == "account")
        {
            var lic = _main.Cmds.Account.Licence;
            // Shows the licence edition, followed by buttons that close the window and run a
            // command afterwards.
            sp.Children.Add(Ui.Text(L.F("licence.edition", AppCommands.EditionName(lic.Edition)), 13, "Text"));
            sp.Children.Add(Ui.Row(8,
                Ui.Button(L.T("cmd.help.licence"), () => { _pendingCommand = "help.licence"; _dialog?.Hide(); }, primary: true),
                Ui.Button(L.T("cmd.company.account"), () => { _pendingCommand = "company.account"; _dialog?.Hide(); })));
            labels.Add(L.T("cmd.help.licence"));
        }
        else if (id == "updates")
        {
            // CheckUpdates is excluded by Works, so the layout never shows it and it is edited
            // here instead.
            var chk = new CheckBox { Content = L.T("pref.checkupdates"), IsChecked = s.CheckUpdates };
            _apply.Add(() => s.CheckUpdates = chk.IsChecked == true);
            sp.Children.Add(chk);
            sp.Children.Add(Ui.Text(L.T("pref.updates.hint"), 12, "TextMuted", wrap: TextWrapping.Wrap));
            sp.Children.Add(Ui.Button(L.T("cmd.help.updates"), () => { _pendingCommand = "help.updates"; _dialog?.Hide(); }, primary: true));
            labels.Add(L.T("pref.checkupdates"));
        }
    }

    /// <summary>Page-specific controls that are not described by the page layout.</summary>
    private void AddSpecials(string id, StackPanel p, List<string> labels)
    {
        var s = Settings.Current;
        switch (id)
        {
            case "places": // the places list is edited right here, one entry per line
                // One place per line.
                var places = new TextBox { Header = L.T("pref.placeslist"), Text = string.Join(Environment.NewLine, s.Places), AcceptsReturn = true, MinHeight = 120, Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries means CRLF, LF and blank
                // lines leave no empty entries; each entry is also trimmed.
                _apply.Add(() => s.Places = places.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
                labels.Add(L.T("pref.placeslist"));
                p.Children.Add(places);
                break;
            case "ocr":
                var langs = Ocr.Languages(); // installed OCR languages
                if (langs.Count > 0)
                {
                    // A stored language that is not installed gives IndexOf -1, so the first
                    // installed language is shown.
                    var cb = new ComboBox { ItemsSource = langs.Select(l => new CultureInfo(l).DisplayName).ToList(), Header = L.T("ocr.lang"), SelectedIndex = Math.Max(0, langs.ToList().IndexOf(s.OcrLanguage)), MinWidth = 260 };
                    // The stored value is the language tag, not the display name shown in the
                    // list.
                    _apply.Add(() => { if (cb.SelectedIndex >= 0) s.OcrLanguage = langs[cb.SelectedIndex]; });
                    p.Children.Add(cb);
                }
                else
                    p.Children.Add(Ui.Text(L.T("ocr.nolang"), 12, "TextMuted", wrap: TextWrapping.Wrap));
                // This hint is shown whether or not any language is installed.
                p.Children.Add(Ui.Text(L.T("ocr.addgerman"), 12, "TextMuted", wrap: TextWrapping.Wrap));
                labels.Add(L.T("ocr.lang"));
                break;
            case "speech":
                // Pairs each voice id with a caption made of its display name and language.
                var voices = SpeechSynthesizer.AllVoices.Select(v => (v.Id, L: $"{v.DisplayName} ({v.Language})")).ToList();
                if (voices.Count > 0)
                {
                    // Index 0 is the default entry with an empty id, so a stored "" selects it and
                    // choosing it stores "" again.
                    voices.Insert(0, ("", L.T("pref.voice.default")));
                    var cb = new ComboBox { ItemsSource = voices.Select(v => v.L).ToList(), Header = L.T("pref.voice"), SelectedIndex = Math.Max(0, voices.FindIndex(v => v.Id == s.ReadAloudVoice)), MinWidth = 260 };
                    _apply.Add(() => { if (cb.SelectedIndex >= 0) s.ReadAloudVoice = voices[cb.SelectedIndex].Id; });
                    labels.Add(L.T("pref.voice"));
                    // Places the voice picker right after the page's first row; when no voices
                    // exist nothing is added.
                    p.Children.Insert(1, cb);
                }
                break;
        }
    }

    // ---------- show ----------

    public async Task ShowAsync(string? start = null)
    {
        // Pages are rebuilt on every call, replacing the cached pages and label lists.
        foreach (var cat in Categories) _pages[cat.Id] = BuildCategory(cat);

        // category list + search
        var search = new TextBox { PlaceholderText = L.T("pref.search"), Width = 230 };

        // Rebuilds the category list, keeping those with a label that contains the query
        // (case-insensitive, current culture), then selects the first entry. That selection raises
        // SelectionChanged and shows its page. An empty query lists every category; with no match
        // the list is empty and the right pane keeps its page.
        void FillCategories()
        {
            _list.Items.Clear();
            var q = search.Text.Trim();
            foreach (var cat in Categories)
            {
                if (q.Length > 0 && !_labels[cat.Id].Any(l => l.Contains(q, StringComparison.CurrentCultureIgnoreCase))) continue; // only categories with a matching label
                var icon = new FontIcon { Glyph = cat.Glyph, FontSize = 15, Foreground = Theme.Brush("Accent") };
                var row = Ui.Row(10, icon, Ui.Text(L.T($"prefcat.{cat.Id}"), 13.5, "Text"));
                _list.Items.Add(new ListViewItem { Content = row, Tag = cat.Id, MinHeight = 38, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8) });
            }
            var first = _list.Items.OfType<ListViewItem>().FirstOrDefault(li => li.Tag is string);
            if (first != null) _list.SelectedItem = first;
        }

        // Registered before the first FillCategories, so the initial selection already shows a
        // page.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is ListViewItem li && li.Tag is string id)
            {
                // A XAML element can have only one parent, so the cached page must leave the old
                // ScrollViewer before a new one takes it.
                if (_host.Content is ScrollViewer old) old.Content = null; // a cached page can have only one parent
                _host.Content = new ScrollViewer { Content = _pages[id], VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            }
        };
        search.TextChanged += (_, _) => FillCategories();
        FillCategories();
        if (start != null)
        {
            // An unknown start id ends at "general".
            var want = MapStart(start); // start ids map onto categories
            // The start selection is made after the initial fill, so it replaces the default
            // first-item selection.
            foreach (var li in _list.Items.OfType<ListViewItem>()) if (li.Tag as string == want) _list.SelectedItem = li;
        }
        var left = Ui.Grid("*", "auto,*"); left.RowSpacing = 6;
        left.Children.Add(Ui.At(search, 0, 0));
        left.Children.Add(Ui.At(new ScrollViewer { Content = _list, Height = 520 }, 0, 1));

        // export, import and reset of the whole configuration
        var persist = Ui.Row(6,
            Ui.Button(L.T("pref.export"), async () => await Export()),
            Ui.Button(L.T("pref.import"), async () => { if (await Import()) _dialog?.Hide(); }),
            Ui.Button(L.T("pref.reset"), async () => { if (await Reset()) _dialog?.Hide(); }));

        var right = Ui.Grid("*", "*,auto");
        right.Children.Add(Ui.At(new Microsoft.UI.Xaml.Controls.Border { Child = _host, Width = 580, Height = 520 }, 0, 0));
        right.Children.Add(Ui.At(persist, 0, 1));

        var root = Ui.Grid("auto,*", "*"); root.ColumnSpacing = 16;
        root.Children.Add(Ui.At(left, 0, 0));
        root.Children.Add(Ui.At(right, 1, 0));
        // Ctrl+F moves keyboard focus to the search box.
        root.KeyDown += (_, e) => { if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down) && e.Key == Windows.System.VirtualKey.F) { search.Focus(FocusState.Keyboard); e.Handled = true; } };

        // The primary button is OK, the secondary is Apply and the close button is Cancel.
        _dialog = Dialogs.Make(L.T("cmd.file.settings"), root, L.T("ui.ok"), L.T("ui.apply"), L.T("ui.cancel"));
        _dialog.SecondaryButtonClick += (s, e) => { e.Cancel = true; ApplyAll(); }; // Apply leaves the window open
        // A hidden dialog returns no Primary result, so a pending command forces the apply here.
        if (await Dialogs.ShowAsync(_dialog) == ContentDialogResult.Primary || _pendingCommand != null) ApplyAll();
        // The restart notice appears once, after the window has closed.
        if (_restart) await Dialogs.Message(L.T("cmd.file.settings"), L.T("pref.restart"));
        // The command runs last, after the edits have been saved.
        if (_pendingCommand != null) await _main.Commands.Execute(_pendingCommand);
    }

    /// <summary>
    /// After Apply, a later OK runs every closure again; Set skips unchanged values, so nothing is
    /// written twice.
    /// </summary>
    private void ApplyAll()
    {
        foreach (var a in _apply) a();
        Settings.Save();
        _main.Commands.NotifyStateChanged();
    }

    /// <summary>
    /// Does nothing if the save dialog is cancelled. Otherwise it saves first so that settings.json
    /// matches memory, then writes an indented copy without the three excluded keys.
    /// </summary>
    public static async Task Export()
    {
        var path = await Dialogs.SaveFile("RALROVIA-Einstellungen.json", "JSON", ".json");
        if (path == null) return;
        Settings.Save();
        var node = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(AppPaths.File("settings.json")))!.AsObject(); // the live settings.json already has the exclusions applied
        node.Remove("InstallId"); node.Remove("AccountEmail"); node.Remove("CompanyEtag"); // no ids, account or online-state caches in an exported file
        await File.WriteAllTextAsync(path, node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        App.Main?.Toast(L.F("info.saved", Path.GetFileName(path)), InfoBarSeverity.Success);
    }

    /// <summary>Imports configuration from a file, replacing the current one; InstallId, AccountEmail and CompanyEtag stay untouched.</summary>
    public static async Task<bool> Import()
    {
        // A cancelled picker returns false, so the window stays open.
        var path = await Dialogs.PickFile(".json");
        if (path == null) return false;
        try
        {
            var incoming = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            // The current settings form the base and the file's keys overwrite them. For example,
            // a file holding {"Theme":"dark","InstallId":"x"} changes only Theme, and any key
            // missing from the file keeps its current value.
            var result = System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(Settings.Current))!.AsObject();
            foreach (var (k, v) in incoming)
                if (k is not ("InstallId" or "AccountEmail" or "CompanyEtag")) result[k] = v?.DeepClone(); // identity, account and online-state cache keep their current values
            // Round-tripping through Settings checks the types; a mismatch throws a JsonException,
            // which is caught below.
            var s = System.Text.Json.JsonSerializer.Deserialize<Settings>(result.ToJsonString());
            if (s == null) return false;
            await File.WriteAllTextAsync(AppPaths.File("settings.json"), System.Text.Json.JsonSerializer.Serialize(s));
            // Load re-reads the file just written. Returning true makes the caller hide the window
            // without applying, so the old control values are not written over the imported
            // settings.
            Settings.Load();
            await Dialogs.Message(L.T("cmd.file.settings"), L.T("pref.imported"));
            return true;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or InvalidOperationException)
        {
            await Dialogs.Message(L.T("cmd.file.settings"), e.Message);
            return false;
        }
    }

    public static async Task<bool> Reset()
    {
        // Returns false when the user declines the confirmation.
        if (!await Dialogs.Confirm(L.T("pref.reset"), L.T("pref.reset.text"), L.T("pref.reset"))) return false;
        // install id, history, recipients, sender template, digital ids and account are kept.
        var old = Settings.Current;
        // Every other setting takes the default of a new Settings object.
        var fresh = new Settings { InstallId = old.InstallId, Recent = old.Recent, Recipients = old.Recipients, TemplateSender = old.TemplateSender, DigitalIdFiles = old.DigitalIdFiles, AccountEmail = old.AccountEmail };
        await File.WriteAllTextAsync(AppPaths.File("settings.json"), System.Text.Json.JsonSerializer.Serialize(fresh));
        Settings.Load();
        // This reuses the message shown after an import.
        await Dialogs.Message(L.T("pref.reset"), L.T("pref.imported"));
        return true;
    }
}
