using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Account;
using RalroVia.App.Features;
using RalroVia.Core.Account;
using RalroVia.Core.Templates;

namespace RalroVia.App.Commands;

/// <summary>Help, templates, the edition gate and the customize dialog.</summary>
public sealed partial class AppCommands
{
    private void RegisterHelp()
    {
        Add("help.about", "info", () => AboutDialog(), needsDoc: false);
        // The fallback link is read before the lookup runs, so a "site" entry is needed even when
        // a "help" entry exists.
        Add("help.contents", "help", () => Open(Account.Links.GetValueOrDefault("help", Account.Links["site"])), "F1",
            needsDoc: false, scope: KeyScope.Global);
        Add("help.notices", "info", () => NoticesDialog(), needsDoc: false);
        Add("help.updates", "update", () => CheckUpdates(), needsDoc: false);
        Add("help.fileassoc", "open", () => Installer.OpenDefaultAppsPage(), needsDoc: false);
        Add("help.licence", "key", () => LicenceDialog(), needsDoc: false);
        Add("ui.customize", "settings", () => CustomizeDialog(false), needsDoc: false);
        Add("ui.shortcuts", "keyboard", () => CustomizeDialog(true), needsDoc: false);
    }

    private void RegisterTemplates()
    {
        // Each kind gives the command id "tpl.<kind id>" and the icon "template-<kind id>". The
        // foreach variable is fresh on every pass, so each lambda opens its own kind.
        foreach (var kind in new[] { TemplateKind.Invoice, TemplateKind.Offer, TemplateKind.Delivery, TemplateKind.Order, TemplateKind.Letter, TemplateKind.Receipt })
            Add("tpl." + KindId(kind), "template-" + KindId(kind), () => NewTemplate(kind), needsDoc: false);
        Add("tpl.numbers", "numbers", () => NumbersDialog(), needsDoc: false);
        Add("tpl.sender", "contact", async () => await SenderDialog(), needsDoc: false);
    }

    /// <summary>Every command passes the edition gate: one the licence does not cover opens the
    /// unlock dialog. A licence that drops to the free edition while the program runs is announced.</summary>
    private void RegisterLicence()
    {
        // The edition is read on every check, not stored here, so a licence change takes effect
        // without registering again.
        _reg.Gate = id => FeatureGate.Allowed(id, Account.Licence.Edition);
        // The unlock dialog is started and not awaited, so the blocked call returns at once.
        _reg.Blocked = id => _ = UnlockDialog(id);
        // This is the edition at registration. The handler updates it after every change, so only
        // a drop from a paid edition to Free shows the dialog, once per drop. Pro to Free shows
        // it, Free to Free does not.
        var had = Account.Licence.Edition;
        Account.Changed += () =>
        {
            var now = Account.Licence.Edition;
            if (had != Core.Account.Edition.Free && now == Core.Account.Edition.Free) _ = LicenceLostDialog(Account.CompanyMode);
            had = now;
            // This runs after every account change, so the commands check the gate again.
            _reg.NotifyStateChanged();
        };
    }

    /// <summary>The edition the licence gives now.</summary>
    public Core.Account.Edition Edition => Account.Licence.Edition;

    /// <summary>
    /// The resource key comes from the lowercased enum name, so Edition.Free becomes
    /// "edition.free".
    /// </summary>
    public static string EditionName(Core.Account.Edition e) => L.T("edition." + e.ToString().ToLowerInvariant());

    public static string Price(Core.Account.Edition e) => L.T("price." + e.ToString().ToLowerInvariant());

    /// <summary>A mascot above a title and a wrapped text: the head of the licence dialogs.</summary>
    public static FrameworkElement Hero(string mascot, string title, string text, double size = 64)
    {
        // The cast drops any fraction, so 64.7 gives a 64 pixel mascot.
        var col = Ui.Col(8, Ui.Mascot(mascot, (int)size), Ui.Text(title, 20, bold: true, wrap: TextWrapping.Wrap),
            Ui.Text(text, 13, "TextMuted", wrap: TextWrapping.Wrap));
        col.HorizontalAlignment = HorizontalAlignment.Center;
        return col;
    }

    /// <summary>Opens one of the program's own pages in the browser.</summary>
    private static async Task Open(string url) => await Windows.System.Launcher.LaunchUriAsync(new Uri(url));

    /// <summary>A link from a document (bookmark action, form button): asks before opening.</summary>
    public Task OpenUri(string uri) => OpenLinkAsync(uri);

    private static void Toast(MainWindow w, string text) => w.Toast(text, InfoBarSeverity.Error);
    private static void Toast(string text) => App.Main?.Toast(text, InfoBarSeverity.Error);

    private async Task AboutDialog()
    {
        var col = Ui.Col(12, Hero("wave", "RALROVIA Editor", L.F("about.version", AccountService.AppVersion, EditionName(Edition)), 80),
            Ui.Text(L.T("about.text"), 12.5, "TextMuted", wrap: TextWrapping.Wrap),
            Ui.Link(L.T("about.site"), () => Open(Account.Links["site"])),
            Ui.Link(L.T("about.privacy"), () => Open(Account.Links["privacy"])),
            Ui.Link(L.T("about.legal"), () => Open(Account.Links["legal"])));
        col.Width = 420;
        // The title is empty because the hero already shows the name, and the only button is
        // close.
        await Dialogs.ShowAsync(Dialogs.Make("", col, null, null, L.T("ui.close")));
    }

    /// <summary>The libraries the program ships, with their licences.</summary>
    private static async Task NoticesDialog()
    {
        var list = Ui.Col(6);
        foreach (var (name, licence) in new[]
        {
            ("PDFium", "BSD-3-Clause / Apache-2.0"), ("PDFsharp", "MIT"), ("DocumentFormat.OpenXml", "MIT"),
            ("PdfPig", "Apache-2.0"), ("QRCoder", "MIT"), ("BouncyCastle.Cryptography", "MIT"),
            ("Windows App SDK / WinUI", "MIT"),
        })
            list.Children.Add(Ui.Row(8, Ui.Text(name, 13, bold: true), Ui.Text(licence, 13, "TextMuted")));
        await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.help.notices"),
            Ui.Col(10, Ui.Text(L.T("notices.text"), 12.5, "TextMuted", wrap: TextWrapping.Wrap), list), null, null, L.T("ui.close")));
    }

    private async Task CheckUpdates()
    {
        // Only network, timeout and API failures get a message here. Any other exception leaves
        // the command.
        try
        {
            await _w.Busy(L.T("update.checking"), () => Account.CheckVersion());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            await Dialogs.Message(L.T("cmd.help.updates"), L.F("update.fail", e.Message));
            // On failure the error message replaces the result dialog.
            return;
        }
        // CheckVersion keeps only a version newer than this one.
        if (Account.Update is { } u) await UpdateDialog.Show(_w, u);
        else await Dialogs.Message(L.T("cmd.help.updates"), L.F("update.current", AccountService.AppVersion));
    }

    // ---- customize: quick access and shortcuts (the lists are filled by the helpers in AppCommands.DialogHelpers)

    private async Task CustomizeDialog(bool shortcuts)
    {
        // Only commands with an action or a menu can be placed. They are sorted by label in the
        // current language.
        var all = _reg.All.Where(c => c.Run != null || c.Menu != null).OrderBy(c => c.Label).ToList();
        var search = new TextBox { PlaceholderText = L.T("customize.search") };
        var source = new ListView { Height = 320, SelectionMode = ListViewSelectionMode.Single };
        var qat = new ListView { Height = 320, SelectionMode = ListViewSelectionMode.Single };
        FillCommands(source, search, all);
        FillQuickAccess(qat);
        var moves = Ui.Col(6, Ui.Button("→", () => AddToQuickAccess(source, qat)), Ui.Button("←", () => RemoveFromQuickAccess(qat)));
        moves.VerticalAlignment = VerticalAlignment.Center;
        var quick = Ui.Grid("*,auto,*", "auto,*");
        quick.ColumnSpacing = 8;
        quick.Children.Add(Ui.At(search, 0));
        quick.Children.Add(Ui.At(source, 0, 1));
        quick.Children.Add(Ui.At(moves, 1, 1));
        quick.Children.Add(Ui.At(Ui.Text(L.T("customize.quickaccess"), 12.5, "TextMuted"), 2));
        quick.Children.Add(Ui.At(qat, 2, 1));

        var keySearch = new TextBox { PlaceholderText = L.T("customize.search") };
        var keyList = new StackPanel { Spacing = 4 };
        // Typed shortcuts by command id. Nothing is applied until Save.
        var edits = new Dictionary<string, string>();
        // The shortcut tab lists only customizable commands that have an action.
        var keyCommands = all.Where(c => c.Customizable && c.Run != null).ToList();
        FillShortcuts(keyList, keySearch, keyCommands, edits);
        HookCustomizeSearch(source, search, all, keyList, keySearch, edits);
        var keys = Ui.Col(8, keySearch, new ScrollViewer { Content = keyList, Height = 340 });

        var pivot = new TabView { IsAddTabButtonVisible = false, Width = 640 };
        pivot.TabItems.Add(new TabViewItem { Header = L.T("customize.quickaccess"), IsClosable = false, Content = quick });
        pivot.TabItems.Add(new TabViewItem { Header = L.T("customize.shortcuts"), IsClosable = false, Content = keys });
        // ui.shortcuts opens the second tab and ui.customize the first.
        pivot.SelectedIndex = shortcuts ? 1 : 0;
        var d = Dialogs.Make(L.T("cmd.ui.customize"), pivot, L.T("ui.save"), null, L.T("ui.cancel"));
        // Any result but Save leaves quick access, settings and shortcuts unchanged.
        if (await Dialogs.ShowAsync(d) != ContentDialogResult.Primary) return;

        // The list order becomes the saved order. Each item's Tag is read as a string id.
        Settings.Current.QuickAccess = qat.Items.OfType<ListViewItem>().Select(i => (string)i.Tag).ToList();
        Settings.Save();
        _w.Ribbon.BuildQuickAccess();
        // The key map is built before saving, because SaveShortcuts writes each command's Shortcut
        // as it stands after this call.
        _reg.BuildKeyMap(edits);
        SaveShortcuts();
        _reg.NotifyStateChanged();
    }

    private static string ShortcutsFile => AppPaths.File("shortcuts.json");

    /// <summary>Shortcuts the user changed (id → shortcut text) become the commands' shortcuts; the
    /// window then builds the key map from them.</summary>
    private void LoadShortcuts()
    {
        try
        {
            // With no file, every command keeps its default shortcut.
            if (!File.Exists(ShortcutsFile)) return;
            var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ShortcutsFile));
            // A file that holds JSON null deserializes to null and counts as empty. Ids no longer
            // registered are skipped.
            foreach (var (id, text) in saved ?? [])
                if (_reg.TryGet(id, out var c)) c.Shortcut = text;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // A read or parse failure happens before any shortcut is applied, so all defaults
            // stay.
            Log.Error("shortcuts: " + e.Message);
        }
    }

    /// <summary>Keeps every shortcut that differs from its command's default.</summary>
    private void SaveShortcuts()
    {
        // Null and empty count as the same. A cleared default is saved as "" (no shortcut), and a
        // shortcut set back to its default drops out of the rewritten file.
        var changed = _reg.All.Where(c => (c.Shortcut ?? "") != (c.DefaultShortcut ?? "")).ToDictionary(c => c.Id, c => c.Shortcut ?? "");
        try { File.WriteAllText(ShortcutsFile, System.Text.Json.JsonSerializer.Serialize(changed)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("shortcuts: " + e.Message); }
    }

    /// <summary>A shortcut row matches the search by label, English label, id or shortcut text.</summary>
    static bool ShortcutMatches(Command c, string q) => q.Length == 0
        || c.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || L.English("cmd." + c.Id).Contains(q, StringComparison.OrdinalIgnoreCase)
        || c.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
        || (c.Shortcut ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>Keeps the typed shortcut; text that names no key is shown in the error colour and
    /// is ignored by the key map.</summary>
    static void ShortcutEdited(Dictionary<string, string> edits, string id, TextBox box)
    {
        var text = box.Text.Trim();
        // The text is stored even when it does not parse; validity only sets the colour.
        edits[id] = text;
        // Empty means no shortcut. " / " separates alternatives and ", " the steps of a chord, so
        // "Ctrl+K, Ctrl+C / F2" needs three gestures to parse.
        bool valid = text.Length == 0 || text.Split(" / ").All(p => p.Split(", ").All(g => KeyGesture.Parse(g.Trim()) != null));
        box.Foreground = Theme.Brush(valid ? "Text" : "Danger");
    }

    static void ResetShortcut(Dictionary<string, string> edits, string id, TextBox box)
    {
        // With no main window or an unknown id, reset clears the shortcut. The reset is recorded
        // as an edit, so Save applies it.
        var def = App.Main?.Commands.TryGet(id, out var c) == true ? c.DefaultShortcut ?? "" : "";
        box.Text = def;
        edits[id] = def;
    }
}
