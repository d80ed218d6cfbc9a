/*
 * Builds the data and rendering inputs for new templates, and runs the sender and number-sequence
 * dialogs. In company mode the account supplies these; otherwise the saved settings do. It also
 * registers the view, navigation, comment, pane, tab and theme commands through Add, each with an
 * id, an icon name, an optional shortcut text and predicates for the active and enabled state.
 * Commands that change a view mostly apply the change to every view in Tab.Views, so split panes
 * stay in step, while their isActive predicates read only the current View. Entries with a null
 * action and a delegates list group other command ids under one menu command.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;
using System.Text.RegularExpressions;
using RalroVia.App.View;
using RalroVia.Core.Account;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Templates;
using Windows.Graphics;

namespace RalroVia.App.Commands;

/// <summary>
/// All commands of the program. One registration instead of spreading shortcuts across many event handlers.
/// </summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    // ----- templates: data for a new document -----

    /// <summary>Builds from the company or the saved sender.</summary>
    private RalroVia.App.Features.TemplateEditor.RenderInputFactory RenderFactory(bool company)
    {
        // In company mode the logo comes from the account. Otherwise the file at LogoPath is read
        // only if it exists, and the logo is null if not. The bytes are read once, when the
        // factory is built, and the returned delegate keeps using them.
        var logo = company ? Account.Logo : File.Exists(Settings.Current.LogoPath) ? File.ReadAllBytes(Settings.Current.LogoPath) : null;
        // A blank or whitespace-only accent becomes null in the render input, so an empty
        // AccentColor setting means no accent.
        var accent = company ? Account.Company.Company.BrandColor : Settings.Current.AccentColor;
        // Legal footer lines exist only in company mode; a null here makes the delegate fall back
        // to the document sender's own footer lines.
        var legal = company ? Account.Company.Company.LegalFooterLines() : null;
        // The returned delegate takes labels from the document's language, so the VAT ID and tax
        // number labels in the sender footer match the document.
        return (doc, totals, number) =>
        {
            var labels = PdfLabels.For(doc.Language);
            return new RenderInput(doc, totals, labels,
                legal ?? doc.Sender.FooterLines(labels.VatIdLabel, labels.TaxNoLabel), number, logo,
                string.IsNullOrWhiteSpace(accent) ? null : accent);
        };
    }

    /// <summary>
    /// The same company flag chooses both the template data and the render factory, so a document
    /// never mixes company data with the personal logo or accent.
    /// </summary>
    private async Task NewTemplate(TemplateKind kind)
    {
        var company = Account.CompanyMode;
        var data = company ? Account.TemplateData(kind) : AddressBook.AsData(Settings.Current.TemplateSender);
        await RalroVia.App.Features.TemplateEditor.OpenAsync(_w, kind, data, RenderFactory(company));
    }

    /// <summary>
    /// Gives the lowercase id used in the "cmd.tpl." localisation keys of NumbersDialog; any kind
    /// not listed falls to "receipt".
    /// </summary>
    private static string KindId(TemplateKind k) => k switch
    {
        TemplateKind.Invoice => "invoice",
        TemplateKind.Offer => "offer",
        TemplateKind.Delivery => "delivery",
        TemplateKind.Order => "order",
        TemplateKind.Letter => "letter",
        _ => "receipt",
    };

    /// <summary>Remembers the client (most recent first; the list is arbitrarily limited).</summary>
    private static void RememberRecipient(RalroVia.Core.Templates.Party p)
    {
        // A party without a name is never stored.
        if (!p.HasName) return;
        var list = Settings.Current.Recipients;
        // Removing the entries with the same Key first makes a reused recipient move to the front
        // instead of appearing twice.
        list.RemoveAll(x => x.Key == p.Key);
        list.Insert(0, p);
        // Keeps at most 200 entries by dropping from the end, the oldest. For example, 203 entries
        // after the insert leads to RemoveRange(200, 3).
        if (list.Count > 200) list.RemoveRange(200, list.Count - 200);
    }

    private async Task<bool> SenderDialog()
    {
        // In company mode nothing can be edited here. The message is shown and true is returned as
        // if the dialog had been confirmed.
        if (Account.CompanyMode)
        {
            await Dialogs.Message(L.T("cmd.tpl.sender"), L.T("tpl.sender.fromcompany"));
            return true;
        }
        var s = Settings.Current.TemplateSender;
        // Every field is prefilled from the saved sender, and the string ids are the keys read
        // back with v.S after the dialog closes.
        var dlg = new FormDialog("sender", L.T("cmd.tpl.sender"))
            .Note(L.T("tpl.sender.text"))
            .Text("name", L.T("tpl.s.name"), s.Name)
            .Text("addition", L.T("tpl.r.addition"), s.Addition)
            .Text("street", L.T("tpl.r.street"), s.Street)
            .Text("zip", L.T("tpl.r.zip"), s.Zip).Text("city", L.T("tpl.r.city"), s.City)
            .Text("country", L.T("tpl.r.country"), s.Country)
            .Text("phone", L.T("tpl.s.phone"), s.Phone).Text("email", L.T("tpl.r.email"), s.Email)
            .Text("web", L.T("tpl.s.web"), s.Web).Text("contact", L.T("tpl.s.contact"), s.ContactName)
            .Heading(L.T("tpl.s.tax"))
            .Text("vatid", L.T("tpl.s.vatid"), s.VatId).Text("taxno", L.T("tpl.s.taxno"), s.TaxNo)
            .Heading(L.T("tpl.s.bank"))
            .Text("bank", L.T("tpl.s.bankname"), s.BankName)
            .Text("iban", "IBAN", s.Iban).Text("bic", "BIC", s.Bic)
            .Heading(L.T("tpl.s.look"))
            .File("logo", L.T("tpl.s.logo"), new[] { ".png", ".jpg", ".jpeg" }, Settings.Current.LogoPath)
            .Color("accent", L.T("tpl.s.accent"),
                Settings.Current.AccentColor.Length > 0 ? Settings.Current.AccentColor : "#1f4d9e");
        // Returns the message to show, or null to accept. An empty IBAN passes, a filled one must
        // be valid, and the name is required. When both are wrong, the IBAN message wins because
        // it is checked first.
        dlg.Validate = v => !string.IsNullOrWhiteSpace(v.S("iban")) && !Core.Templates.Iban.IsValid(v.S("iban"))
            ? L.T("tpl.problem.ibaninvalid")
            : string.IsNullOrWhiteSpace(v.S("name")) ? L.T("tpl.problem.sendername") : null;
        // A null result means the dialog was cancelled, so nothing is saved and false is returned.
        var v = await dlg.ShowAsync();
        if (v is null) return false;
        // The whole Sender object is replaced, and every text field is trimmed. The country is
        // upper-cased and defaults to "DE" when left empty, so " at " becomes "AT". The IBAN goes
        // through Iban.Normalize instead of Trim.
        Settings.Current.TemplateSender = new RalroVia.Core.Templates.Sender
        {
            Name = v.S("name").Trim(), Addition = v.S("addition").Trim(),
            Street = v.S("street").Trim(), Zip = v.S("zip").Trim(), City = v.S("city").Trim(),
            Country = v.S("country").Trim().Length > 0 ? v.S("country").Trim().ToUpperInvariant() : "DE",
            Phone = v.S("phone").Trim(), Email = v.S("email").Trim(), Web = v.S("web").Trim(),
            ContactName = v.S("contact").Trim(), VatId = v.S("vatid").Trim(), TaxNo = v.S("taxno").Trim(),
            BankName = v.S("bank").Trim(), Iban = Core.Templates.Iban.Normalize(v.S("iban")), Bic = v.S("bic").Trim(),
        };
        // The logo path and accent are kept in the settings rather than in the sender, which is
        // where RenderFactory reads them in personal mode. Settings.Save then persists the sender
        // and these two values together.
        Settings.Current.LogoPath = v.S("logo");
        Settings.Current.AccentColor = v.S("accent");
        Settings.Save();
        return true;
    }

    /// <summary>One sequence per document type.</summary>
    private async Task NumbersDialog()
    {
        // In company mode the sequences are not edited here; the message is shown and no change is
        // made.
        if (Account.CompanyMode)
        {
            await Dialogs.Message(L.T("cmd.tpl.numbers"), L.T("tpl.numbers.company"));
            return;
        }
        // One registry, backed by file storage, is used both to fill the form and to apply the
        // changes afterwards.
        var registry = new RalroVia.Core.Templates.NumberRegistry(new FileNumberStorage());
        var dlg = new FormDialog("numbers", L.T("cmd.tpl.numbers")).Note(L.T("tpl.numbers.text"));
        // Each numbered kind gets a prefix field "p.<kind>" and a next-number field "n.<kind>".
        // The next-number field starts at the kind's current next counter, and its label includes
        // the current year.
        foreach (var kind in RalroVia.Core.Templates.TemplateKinds.NumberedKinds)
        {
            var seq = registry.Sequence(kind);
            dlg.Heading(L.T("cmd.tpl." + KindId(kind)))
               .Text("p." + kind, L.T("tpl.numbers.prefix"), seq.Prefix)
               .Number("n." + kind, L.F("tpl.numbers.next", DateTime.Today.Year),
                   seq.NextCounter(), 1, 99999999, 1, 0);
        }
        var v = await dlg.ShowAsync();
        // Cancelling leaves all prefixes and counters unchanged.
        if (v is null) return;
        var problems = new List<string>();
        foreach (var kind in RalroVia.Core.Templates.TemplateKinds.NumberedKinds)
        {
            // A non-Ok result adds a problem line. Duplicate gets its own message, and any other
            // non-Ok result is reported as invalid.
            var r = registry.SetPrefix(kind, v.S("p." + kind));
            if (r != RalroVia.Core.Templates.NumberRegistry.PrefixResult.Ok)
                problems.Add(L.T("cmd.tpl." + KindId(kind)) + ": " + L.T(
                    r == RalroVia.Core.Templates.NumberRegistry.PrefixResult.Duplicate
                        ? "tpl.numbers.duplicate" : "tpl.numbers.invalid"));
            // The form value is a double and is cast to long. SetNext is tried only when the
            // number actually changed, and a false result is reported as a counter that cannot go
            // down. The prefix is applied before the counter, and the sequence is fetched again
            // after SetPrefix. One kind can report both a prefix problem and a counter problem. A
            // problem in one kind does not stop the other kinds from being applied.
            var wanted = (long)v.D("n." + kind);
            if (wanted != registry.Sequence(kind).NextCounter() && !registry.Sequence(kind).SetNext(wanted))
                problems.Add(L.T("cmd.tpl." + KindId(kind)) + ": " + L.T("tpl.numbers.down"));
        }
        // All problems are shown together, one per line; the success toast appears only when there
        // are none.
        if (problems.Count > 0)
            await Dialogs.Message(L.T("cmd.tpl.numbers"), string.Join("\n", problems));
        else _w.Toast(L.T("tpl.numbers.saved"), InfoBarSeverity.Success);
    }

    // ----- view commands -----
    private void RegisterView()
    {
        // The View?. calls make these commands do nothing when there is no active view. isActive
        // drives the checked state from the view's current zoom mode.
        Add("view.actualsize", "actual-size", () => View?.SetZoomMode(FitMode.ActualSize), "Ctrl+1",
            isActive: () => View?.ZoomMode == FitMode.ActualSize, scope: KeyScope.Document, documentOnly: true);
        Add("view.fitpage", "fit-page", () => View?.SetZoomMode(FitMode.FitPage), "Ctrl+0",
            isActive: () => View?.ZoomMode == FitMode.FitPage, scope: KeyScope.Document, documentOnly: true);
        Add("view.fitwidth", "fit-width", () => View?.SetZoomMode(FitMode.FitWidth), "Ctrl+2",
            isActive: () => View?.ZoomMode == FitMode.FitWidth, scope: KeyScope.Document, documentOnly: true);
        Add("view.fitvisible", "fit-visible", () => View?.SetZoomMode(FitMode.FitVisible), "Ctrl+3",
            isActive: () => View?.ZoomMode == FitMode.FitVisible, scope: KeyScope.Document, documentOnly: true);
        // The shortcut text lists alternative keys separated by " / ". Global scope lets zooming
        // react outside the document area, unlike the Document-scoped commands.
        Add("view.zoomin", "zoom-in", () => View?.ZoomIn(), "Ctrl+Num+ / Ctrl++", scope: KeyScope.Global, documentOnly: true);
        Add("view.zoomout", "zoom-out", () => View?.ZoomOut(), "Ctrl+Num- / Ctrl+-", scope: KeyScope.Global, documentOnly: true);
        Add("view.zoomto", "zoom-tool", ZoomTo, "Ctrl+Shift+M", scope: KeyScope.Document, documentOnly: true);

        // Rotate takes a step direction: 1 turns clockwise and -1 counterclockwise.
        Add("view.rotatecw", "rotate-cw", () => View?.Rotate(1), "Ctrl+Shift+Num+", scope: KeyScope.Document, documentOnly: true);
        Add("view.rotateccw", "rotate-ccw", () => View?.Rotate(-1), "Ctrl+Shift+Num-", scope: KeyScope.Document, documentOnly: true);
        // The reset command has no shortcut and reuses the counterclockwise icon.
        Add("view.rotatereset", "rotate-ccw", () => View?.ResetRotation(), scope: KeyScope.Document, documentOnly: true);
        // A null action with delegates makes this a grouping command whose entries are the listed
        // command ids.
        Add("view.rotate", "rotate-cw", null, delegates: new[] { "view.rotateccw", "view.rotatecw", "view.rotatereset" },
            scope: KeyScope.Document, documentOnly: true);

        // same layout additionally for every split pane
        Add("layout.single", "single-page", () => SetLayout(LayoutMode.OnePage), isActive: () => Tab?.View.Layout == LayoutMode.OnePage, scope: KeyScope.Document, documentOnly: true);
        // These go through SetLayout, which applies the layout to every split pane, while isActive
        // checks only the tab's main view.
        Add("layout.continuous", "continuous", () => SetLayout(LayoutMode.Continuous), isActive: () => Tab?.View.Layout == LayoutMode.Continuous, scope: KeyScope.Document, documentOnly: true);
        Add("layout.two", "two-pages", () => SetLayout(LayoutMode.TwoPages), isActive: () => Tab?.View.Layout == LayoutMode.TwoPages, scope: KeyScope.Document, documentOnly: true);
        Add("layout.twocontinuous", "two-continuous", () => SetLayout(LayoutMode.TwoPagesContinuous), isActive: () => Tab?.View.Layout == LayoutMode.TwoPagesContinuous, scope: KeyScope.Document, documentOnly: true);
        // Each pane flips its own gap state, so panes whose state differed stay different after
        // the toggle.
        Add("view.gaps", "continuous", () => { foreach (var v in Tab.Views) v.SetShowGaps(!v.ShowGaps); },
            "Ctrl+Shift+G", isActive: () => View?.ShowGaps ?? false, scope: KeyScope.Document, documentOnly: true);
        // The layout is passed back unchanged so only the cover-page setting flips, pane by pane.
        Add("view.cover", "cover", () => { foreach (var v in Tab.Views) v.SetLayout(v.Layout, !v.CoverPage); },
            isActive: () => View?.CoverPage ?? false, scope: KeyScope.Document, documentOnly: true);

        // Rulers and the grid are stored on the tab, not on each view.
        Add("view.rulers", "rulers", () => Tab.SetRulers(!Tab.Rulers), "Ctrl+R",
            isActive: () => Tab?.Rulers ?? false, scope: KeyScope.Document, documentOnly: true);
        Add("view.grid", "grid", ToggleGrid, "Ctrl+'",
            isActive: () => Tab?.GridOn ?? false, scope: KeyScope.Document, documentOnly: true);
        // Render-flag toggles go through ToggleFlag, which sets the same new state on every pane.
        Add("view.transparency", "transparency", () => ToggleFlag(RenderOptions.TransparencyGrid),
            isActive: () => View?.RenderFlags.HasFlag(RenderOptions.TransparencyGrid) ?? false, scope: KeyScope.Document, documentOnly: true);
        Add("view.darkpage", "dark-page", () => ToggleFlag(RenderOptions.DarkPaper), "Ctrl+Shift+6",
            isActive: () => View?.RenderFlags.HasFlag(RenderOptions.DarkPaper) ?? false, scope: KeyScope.Document, documentOnly: true);
        // Registered with no action: thin-line rendering is not built yet, so it is marked later.
        Add("view.thinlines", "thin-lines", null, "Ctrl+5", scope: KeyScope.Document, documentOnly: true, later: true);

        // Split modes are the plain strings "none", "vertical" and "horizontal", which the
        // isActive checks compare directly.
        Add("view.splitnone", "single-page", () => Tab?.SetSplit("none"), isActive: () => Tab?.SplitMode == "none", scope: KeyScope.Document, documentOnly: true);
        Add("view.splitv", "split", () => Tab?.SetSplit("vertical"), isActive: () => Tab?.SplitMode == "vertical", scope: KeyScope.Document, documentOnly: true);
        Add("view.splith", "split-h", () => Tab?.SetSplit("horizontal"), isActive: () => Tab?.SplitMode == "horizontal", scope: KeyScope.Document, documentOnly: true);
        Add("view.split", "split", null, delegates: new[] { "view.splitnone", "view.splitv", "view.splith" },
            scope: KeyScope.Document, documentOnly: true);

        // Full screen is Global and not limited to documents, so it works with no document open.
        Add("view.fullscreen", "full-screen", () => _w.SetFullScreen(!_w.FullScreen), "F11",
            isActive: () => _w.FullScreen, scope: KeyScope.Global, documentOnly: false);
        Add("view.readaloud", "read-aloud", () => ReadAloud.Toggle(_w),
            isActive: () => ReadAloud.Speaking, scope: KeyScope.Document, documentOnly: true);
        Add("view.autoscroll", "continuous", () => AutoScroll.Toggle(View), "Ctrl+Shift+H",
            isActive: () => AutoScroll.Active, scope: KeyScope.Document, documentOnly: true);
        // Back and forward are enabled only while the view reports history in that direction.
        Add("view.back", "back", () => View?.GoBack(), "Alt+Left", isEnabled: () => View?.CanGoBack ?? false, scope: KeyScope.Document, documentOnly: true);
        Add("view.forward", "forward", () => View?.GoForward(), "Alt+Right", isEnabled: () => View?.CanGoForward ?? false, scope: KeyScope.Document, documentOnly: true);

        // ----- navigation -----
        Add("nav.first", "first-page", () => View?.GoToPage(0), "Home", scope: KeyScope.Document, documentOnly: true);
        Add("nav.prev", "prev-page", () => View?.PrevPage(), "Ctrl+Left", scope: KeyScope.Document, documentOnly: true);
        Add("nav.next", "next-page", () => View?.NextPage(), "Ctrl+Right", scope: KeyScope.Document, documentOnly: true);
        // Pages are zero-based here, so the last page is PageCount - 1.
        Add("nav.last", "last-page", () => View?.GoToPage(View.PageCount - 1), "End", scope: KeyScope.Document, documentOnly: true);
        Add("nav.goto", "next-page", GoToPageDialog, "Ctrl+Shift+N", scope: KeyScope.Document, documentOnly: true);

        // ----- comments -----
        Add("comments.showall", "show-comments", () => { foreach (var v in Tab.Views) v.SetRenderFlag(RenderOptions.Annotations, true); },
            "Ctrl+8", isActive: () => View?.RenderFlags.HasFlag(RenderOptions.Annotations) ?? false, scope: KeyScope.Document, documentOnly: true);
        // With no view, the ?? true makes this isActive false, just as the ?? false in showall
        // does. So neither entry shows as active without a document.
        Add("comments.hideall", "hide-comments", () => { foreach (var v in Tab.Views) v.SetRenderFlag(RenderOptions.Annotations, false); },
            "Ctrl+Shift+8", isActive: () => !(View?.RenderFlags.HasFlag(RenderOptions.Annotations) ?? true),
            scope: KeyScope.Document, documentOnly: true);
        Add("comments.show", "show-comments", null, delegates: new[] { "comments.showall", "comments.hideall" },
            scope: KeyScope.Document, documentOnly: true);

        // ----- panes -----
        Add("pane.bookmarks", "bookmark", () => _w.ShowLeftPane("bookmarks"), "Ctrl+B", isActive: () => _w.LeftPaneShows("bookmarks"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.thumbnails", "thumbnails", () => _w.ShowLeftPane("thumbs"), "Ctrl+T", isActive: () => _w.LeftPaneShows("thumbs"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.comments", "comments-list", () => _w.ShowLeftPane("comments"), "Ctrl+M", isActive: () => _w.LeftPaneShows("comments"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.attachments", "attach-file", () => _w.ShowLeftPane("attachments"), "Ctrl+Shift+A", isActive: () => _w.LeftPaneShows("attachments"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.fields", "field-text", () => _w.ShowLeftPane("fields"), "Ctrl+I", isActive: () => _w.LeftPaneShows("fields"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.signatures", "sign", () => _w.ShowLeftPane("signatures"), isActive: () => _w.LeftPaneShows("signatures"), scope: KeyScope.Document, documentOnly: false);
        Add("pane.search", "search-pane", () => _w.ShowLeftPane("search"), isActive: () => _w.LeftPaneShows("search"), scope: KeyScope.Document, documentOnly: false);
        // Layers has no action and is marked later, in the same way as thin-line rendering.
        Add("pane.layers", "layers", null, "Ctrl+L", scope: KeyScope.Document, documentOnly: true, later: true);
        Add("pane.properties", "properties", () => _w.ShowRightPane(), "Ctrl+`", isActive: () => _w.RightPaneOpen, scope: KeyScope.Document, documentOnly: false);
        // Passing null to ShowLeftPane is how this command asks for all panes.
        Add("pane.allpanes", "pane", () => _w.ShowLeftPane(null), "Ctrl+F8", scope: KeyScope.Document, documentOnly: false);
        Add("pane.reset", "pane", ResetPanes, scope: KeyScope.Document, documentOnly: false);
        // Besides command ids, the list holds "-" entries between groups.
        Add("panes.menu", "pane", null, delegates: new[]
        {
            "pane.thumbnails", "pane.bookmarks", "pane.comments", "pane.attachments", "pane.signatures",
            "pane.fields", "pane.search", "pane.layers", "-", "pane.properties", "-", "pane.reset",
        }, scope: KeyScope.Document, documentOnly: false);

        // ----- tabs -----
        Add("tabs.closeall", "close", () => _w.CloseAll(), scope: KeyScope.Document, documentOnly: true);
        Add("tabs.reopen", "recent", () => _w.ReopenClosed(), scope: KeyScope.Document, documentOnly: false);
        // The session entries are command ids that this method does not register.
        Add("tabs.menu", "copy", null, delegates: new[] { "tabs.reopen", "tabs.closeall", "file.savesession", "file.opensession" },
            scope: KeyScope.Document, documentOnly: false);

        // ----- ui -----
        Add("ui.light", "theme", () => _w.ApplyTheme("light"), isActive: () => Settings.Current.Theme == "light", scope: KeyScope.Document, documentOnly: false);
        Add("ui.dark", "theme", () => _w.ApplyTheme("dark"), isActive: () => Settings.Current.Theme == "dark", scope: KeyScope.Document, documentOnly: false);
        Add("ui.system", "theme", () => _w.ApplyTheme("system"), isActive: () => Settings.Current.Theme == "system", scope: KeyScope.Document, documentOnly: false);
        Add("ui.theme", "theme", null, delegates: new[] { "ui.light", "ui.dark", "ui.system" },
            scope: KeyScope.Document, documentOnly: false);
        // The method group is bound here, so the action is tied to this window.
        Add("ui.quicklaunch", "find", _w.FocusQuickLaunch, "Ctrl+.", scope: KeyScope.Global, documentOnly: false);
    }

    // ----- helpers -----

    private void SetLayout(LayoutMode mode)
    {
        // Without a tab this does nothing; the status bar is refreshed after the layout change.
        if (Tab == null) return;
        foreach (var v in Tab.Views) v.SetLayout(mode);   // every split pane goes along the same
        _w.Status.Refresh();
    }

    private void ToggleFlag(RenderOptions flag)
    {
        if (Tab == null) return;
        // The new state comes from the active view alone and is then set on every pane, so panes
        // that differed end up in the same state.
        var on = !View.RenderFlags.HasFlag(flag);
        foreach (var v in Tab.Views) v.SetRenderFlag(flag, on);
    }

    private void ToggleGrid()
    {
        if (Tab == null) return;
        // The grid state lives on the tab and is pushed to each view with PageGrid.Apply.
        Tab.GridOn = !Tab.GridOn;
        foreach (var v in Tab.Views) PageGrid.Apply(v, Tab.GridOn);
    }

    private void ResetPanes()
    {
        // Restores the default pane widths of 220 and 280 before showing the thumbnails pane and
        // the right pane.
        Settings.Current.LeftPaneWidth = 220;
        Settings.Current.RightPaneWidth = 280;
        _w.ShowLeftPane("thumbs", false);
        _w.ShowRightPane(false);
    }

    private async Task GoToPageDialog()
    {
        // The view is captured before the await, so the answer goes to the view the dialog was
        // opened for, even if the active view changes meanwhile.
        var view = View;
        if (view is null) return;
        // The user works with one-based page numbers. The default text is CurrentPage + 1, and an
        // entry of "5" leads to GoToPage(4). Text that does not parse is ignored.
        var input = await Dialogs.Input(L.T("cmd.nav.goto"), L.F("dlg.goto.text", view.PageCount),
            (view.CurrentPage + 1).ToString());
        if (input != null && int.TryParse(input.Trim(), out var n)) view.GoToPage(n - 1);
    }

    private async Task ZoomTo()
    {
        var view = View;
        if (view is null) return;
        // Zoom is shown as a rounded percentage, so 1.25 appears as "125". An entry of "150 %" has
        // the sign removed, parses as 150 and sets a zoom of 1.5. Values that do not parse or are
        // not above zero are ignored. Parsing follows the current culture.
        var input = await Dialogs.Input(L.T("cmd.view.zoomto"), L.T("dlg.zoomto.text"),
            Math.Round(view.Zoom * 100).ToString());
        if (input != null && double.TryParse(input.Replace("%", "").Trim(), out var pct) && pct > 0)
            view.SetZoom((float)(pct / 100));
    }

    private Task DeleteSignature() => Account.DeleteSignature();

    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>Proposal in the options dialog: added at the left end with a click, everything else has the gallery.</summary>
    private static readonly string[] QatSuggestions =
    {
        "file.open", "file.save", "file.saveas", "file.print", "share.email",
        "edit.undo", "edit.redo", "view.back", "view.forward",
        "tool.hand", "tool.selecttext", "tool.typewriter", "tool.highlight",
        "stamp.menu", "sign.document", "ocr.pages", "pages.insert", "convert.combine", "tpl.invoice",
    };

    /// <summary>The features highlighted in the dialog for the active edition.</summary>
    private static readonly Dictionary<Edition, string[]> Highlights = new()
    {
        [Edition.Standard] = new[] { "hl.std.edit", "hl.std.marks", "hl.std.export" },
        [Edition.Pro] = new[] { "hl.pro.ocr", "hl.pro.redact", "hl.pro.sign" },
    };

    /// <summary>
    /// The pattern is anchored at both ends. After the "RALROVIA-" prefix it accepts S or P, then
    /// four hyphen-separated groups of five uppercase letters or digits.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyFormat = new(
        "^RALROVIA-[SP]-[0-9A-Z]{5}-[0-9A-Z]{5}-[0-9A-Z]{5}-[0-9A-Z]{5}$");

    /// <summary>Fixed colours of the colour buttons.</summary>
    private static readonly (string key, string color)[] StylePresets =
    {
        ("red", "#e0443e"), ("purple", "#8e44ad"), ("indigo", "#3f51b5"),
        ("blue", "#1e88e5"), ("green", "#2e9d4f"), ("yellow", "#f5c400"), ("black", "#1f1f1f"),
    };

    /// <summary>
    /// When the line choice is "custom", the subtitle comes from the free "sub" field; otherwise
    /// the chosen line value itself is the subtitle. Empty text becomes "STEMPEL", and the text is
    /// upper-cased with the current culture.
    /// </summary>
    internal static Core.Annotations.StampDef StampDef(FormValues v, string id)
    {
        var line = v.S("line");
        var sub = line == "custom" ? v.S("sub") : line;
        var text = v.S("text").Trim();
        if (text.Length == 0) text = "STEMPEL";
        return new Core.Annotations.StampDef(id, text.ToUpper(System.Globalization.CultureInfo.CurrentCulture),
            sub, v.S("color"), "custom", null, 0.0, 0.0, v.S("shape"));
    }
}
