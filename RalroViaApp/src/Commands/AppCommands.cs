/*
 * Builds the application's command set for the main window and serves as the host that view tools
 * call back into. Register stores the registry and runs each Register* group, which adds commands
 * through the two Add overloads, or through Tool, which also registers a view tool. Document
 * changes go through Edit or EditPdfium, which refuse read-only sessions and run the change under
 * the window's busy indicator. Tools hand new comments to Create, which writes a batch as one edit
 * and selects a lone new comment. Per-session state such as measurement scales and form-field
 * lists is kept in dictionaries keyed by PdfSession.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Editing;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

/// <summary>Registers every command and menu.</summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// The main window every command acts on; Tab, View, Doc, HasDoc and CanModify all read its
    /// active tab.
    /// </summary>
    private readonly MainWindow _w;
    public ToolManager Tools { get; }
    /// <summary>Shared account state and actions (licence, trial, identity).</summary>
    public Account.AccountService Account { get; }
    /// <summary>
    /// Assigned only in Register; Add dereferences it, so no command can be added before Register
    /// has run.
    /// </summary>
    private CommandRegistry _reg = null!;
    private List<AnnotSpec>? _clipAnnots;
    /// <summary>
    /// Calibration per session; a session with no entry here measures 1:1 through Scale.
    /// </summary>
    private readonly Dictionary<PdfSession, MeasureScale> _scales = new();
    /// <summary>
    /// Form fields per session, stored together with the session revision they were built at.
    /// </summary>
    private readonly Dictionary<PdfSession, (int BuiltAtRevision, List<FieldEntry> Fields)> _fieldCache = new();
    private readonly HashSet<PdfSession> _fieldLoading = new();
    private StampDef? _stamp;
    private byte[]? _companyBlock;
    private AnnotSpec? _copiedStyle;
    private FrameworkElement? _editor;
    private (DocTab, FieldEntry)? _editing;
    private FieldEntry? _selectedField;
    public const string BuyUrl = "https://pdf.vendor.example/windows#preise";
    public const string AccountUrl = "https://pdf.vendor.example/account";
    public const string CompanyPlanUrl = "https://pdf.vendor.example/company/plan";
    private bool _alignToSelection;
    /// <summary>
    /// Bit values of the Print and Locked annotation flags in the PDF format.
    /// </summary>
    private const int FlagPrint = 4;
    private const int FlagLocked = 128;
    private byte[]? _freeSign;
    private bool _freeSignInitials;
    private const int RecentStampMax = 6;
    private byte[]? _stampBytes;
    private Flyout? _gallery;
    private string _editFilter = "all";
    private readonly Dictionary<(PdfSession, int, int), List<PageObject>> _objects = new();
    private string _pendingKind = "sig";

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    /// <summary>
    /// The tool manager and account service are created here from the window, but the command
    /// registry is not set until Register is called.
    /// </summary>
    public AppCommands(MainWindow w)
    {
        _w = w;
        Tools = new ToolManager(w);
        Account = new Account.AccountService(w);
    }

    private DocTab? Tab => _w.Active;
    private DocumentView? View => _w.Active?.ActiveView;
    private PdfSession? Doc => _w.Active?.Session;
    private bool HasDoc => _w.Active != null;
    /// <summary>
    /// True only with an active tab whose session is not read-only; the property pattern also gives
    /// false when there is no active tab.
    /// </summary>
    private bool CanModify => _w.Active is { Session.ReadOnly: false };

    /// <summary>
    /// Registers a command. Parts of this class name some parameters differently; each alias means
    /// the same as the parameter it stands beside: enabled/canExecute/isEnabled/available = can,
    /// isActive/isOn/active = check, submenu/children/delegates = menu, shortcut = keys,
    /// search/searchWords = keywords, keyCustomization = scope, documentOnly/needsPdf/onlyInContext/
    /// needsEdit = needsDoc (a command needs a document unless one of them says false).
    /// canCustomize: false keeps the command out of the customize dialog's shortcut list.
    /// </summary>
    private void Add(string id, string icon, Func<Task>? run = null, string? keys = null,
        Func<bool>? can = null, Func<bool>? check = null, bool tool = false,
        string[]? menu = null, bool later = false, bool needsDoc = true,
        KeyScope scope = KeyScope.Document, string keywords = "", bool split = false,
        Func<bool>? enabled = null, Func<bool>? canExecute = null, Func<bool>? isEnabled = null, Func<bool>? available = null,
        Func<bool>? isActive = null, Func<bool>? isOn = null, Func<bool>? active = null,
        string[]? submenu = null, string[]? children = null, string[]? delegates = null,
        string? shortcut = null, string? search = null, string? searchWords = null, KeyScope? keyCustomization = null,
        bool documentOnly = true, bool needsPdf = true, bool onlyInContext = true, bool needsEdit = true,
        bool canCustomize = true)
    {
        // A shortcut given under either name becomes both the current and the default shortcut.
        // For can, check, menu, scope and keywords the first non-null alias in the listed order
        // wins, so can beats enabled and search beats keywords.
        keys ??= shortcut;
        // NeedsDocument is the AND of all five flags, so passing any one of them as false frees
        // the command from needing a document.
        _reg.Add(new Command { Id = id, Icon = icon, Run = run, Shortcut = keys, DefaultShortcut = keys,
            CanRun = can ?? enabled ?? canExecute ?? isEnabled ?? available,
            IsChecked = check ?? isActive ?? isOn ?? active, IsTool = tool,
            Menu = menu ?? submenu ?? children ?? delegates, Later = later,
            NeedsDocument = needsDoc && documentOnly && needsPdf && onlyInContext && needsEdit,
            Scope = keyCustomization ?? scope, Keywords = search ?? searchWords ?? keywords, Split = split,
            Customizable = canCustomize });
    }

    /// <summary>
    /// Wraps a synchronous action in a completed Task and forwards to the main overload; commands
    /// added this way get no menu, later false and split false.
    /// </summary>
    private void Add(string id, string icon, Action run, string? keys = null,
        Func<bool>? can = null, Func<bool>? check = null, bool tool = false, bool needsDoc = true,
        KeyScope scope = KeyScope.Document, string keywords = "",
        Func<bool>? enabled = null, Func<bool>? canExecute = null, Func<bool>? isEnabled = null, Func<bool>? available = null,
        Func<bool>? isActive = null, Func<bool>? isOn = null, Func<bool>? active = null,
        string? shortcut = null, string? search = null, string? searchWords = null, KeyScope? keyCustomization = null,
        bool documentOnly = true, bool needsPdf = true, bool onlyInContext = true, bool needsEdit = true,
        bool canCustomize = true)
        => Add(id, icon, () => { run(); return Task.CompletedTask; }, keys ?? shortcut,
            can ?? enabled ?? canExecute ?? isEnabled ?? available, check ?? isActive ?? isOn ?? active, tool, null, false,
            needsDoc && documentOnly && needsPdf && onlyInContext && needsEdit, keyCustomization ?? scope,
            search ?? searchWords ?? keywords, canCustomize: canCustomize);

    public void Register(CommandRegistry reg)
    {
        // The registry has to be stored before the Register* calls, since each of them adds
        // through it.
        _reg = reg;
        RegisterFile(); RegisterView(); RegisterTools(); RegisterComment(); RegisterOrganize();
        RegisterProtect(); RegisterForm(); RegisterConvert(); RegisterReview(); RegisterBookmarks();
        RegisterHelp(); RegisterTemplates(); RegisterCompany(); RegisterFormat(); RegisterMisc();
        RegisterObjects(); RegisterRemaining(); RegisterContext(); RegisterMenus(); RegisterDocument();
        RegisterLicence(); RegisterCompanyTemplate();
        // Called only after every Register* group has added its commands.
        LoadShortcuts();
    }

    /// <summary>Applies an edit to the active document, skipping when read-only.</summary>
    public async Task<bool> Edit(string label, Func<byte[], byte[]> edit, ChangeInfo? change = null, DocTab? tab = null)
    {
        // With no tab given the active one is used; passing a tab lets Create edit the document
        // that owns a view even when another tab is active.
        tab ??= Tab;
        if (tab == null) return false;
        // A read-only session gets a message and false, so callers can treat false as nothing
        // having changed.
        if (tab.Session.ReadOnly)
        {
            await Dialogs.Message(L.T("err.readonly.title"), L.T("err.readonly"));
            return false;
        }
        // The edit receives the document bytes and returns the new bytes; the result is whatever
        // ApplyAsync reports, run inside the window's busy wrapper.
        return await _w.Busy(label, () => tab.Session.ApplyAsync(label, edit, change));
    }

    /// <summary>Edits the live document through Pdfium, skipping when read-only.</summary>
    public async Task<bool> EditPdfium(string label, Action<PdfiumDocument> edit, ChangeInfo? change = null)
    {
        // Unlike Edit, this has no tab parameter and always targets the active tab.
        var tab = Tab;
        if (tab == null) return false;
        if (tab.Session.ReadOnly)
        {
            await Dialogs.Message(L.T("err.readonly.title"), L.T("err.readonly"));
            return false;
        }
        return await _w.Busy(label, () => tab.Session.ApplyPdfiumAsync(label, edit, change));
    }

    public void OnActiveChanged()
    {
        Tools.OnActiveChanged();
        // A form field selected in the previous tab has no meaning in the new one, so it is
        // dropped before the highlight is redrawn.
        _selectedField = null;
        if (Tab != null) UpdateFieldHighlight(Tab);
        _w.Right.Refresh();
    }

    public Task OpenFolderOf(string path)
    {
        // Does nothing for a path that no longer exists; otherwise starts Explorer with the file
        // selected, the path quoted so spaces in it stay one argument.
        if (File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>Notices shown when a document opens: signatures, XFA, forms.</summary>
    public async Task AfterOpenChecks(DocTab tab)
    {
        // Any failure here is only logged, so a document still opens when these notices cannot be
        // worked out; OutOfMemoryException is excluded from the filter and propagates.
        try
        {
            var doc = tab.Session.Doc;
            // Both values are read on the Pdfium thread; only signatures whose byte range has
            // exactly four entries and whose contents are not empty are counted.
            var (signed, kind) = await PdfiumThread.Run(() => (
                doc.Signatures().Count(x => x.ByteRange.Length == 4 && x.Contents.Length > 0),
                doc.FormType));
            // The banner button selects this tab before running the command, so validation runs on
            // this document and not on whichever tab is active when it is pressed.
            if (signed > 0)
                tab.AddBanner(L.F("info.signed", signed), InfoBarSeverity.Informational,
                    L.T("cmd.sign.validate"), () => { _w.Select(tab); _reg.Execute("sign.validate"); });
            // Form type 2 or 3 gets the XFA warning, 1 gets the form notice with a highlight
            // button, and any other value adds no form banner.
            if (kind is 2 or 3)
                tab.AddBanner(L.T("info.xfa"), InfoBarSeverity.Warning);
            else if (kind == 1)
                tab.AddBanner(L.T("info.form"), InfoBarSeverity.Informational, L.T("cmd.form.highlight"),
                    () => { _w.Select(tab); _reg.Execute("form.highlight"); });
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Error("open checks: " + e.Message); }
    }

    /// <summary>Registers a view tool and the command that selects it.</summary>
    private void Tool(string id, string icon, Func<ViewTool> factory, string? keys = null, bool annot = true,
        bool later = false, Func<bool>? can = null, Func<bool>? enabled = null)
    {
        // enabled is an alias for can; with neither given the command is available whenever a
        // document is open.
        can ??= enabled;
        // The tool is registered under the same id as its command, so Tools.Select(id) in the run
        // action finds it and Tools.IsActive(id) drives the checked state.
        Tools.Register(id, factory, annot);
        Add(id, icon, () => { Tools.Select(id); return Task.CompletedTask; }, keys, can ?? (() => HasDoc),
            () => Tools.IsActive(id), tool: true, later: later);
    }

    private void RegisterTools()
    {
        // The hand and select-comments tools are both SelectAnnotTool and differ only in the
        // boolean passed to it.
        Tool("tool.hand", "hand", () => new SelectAnnotTool(this, true), annot: false);
        Tool("tool.selecttext", "select-text", () => new SelectTextTool(), annot: false);
        Tool("tool.selectcomments", "select-comments", () => new SelectAnnotTool(this, false), annot: false);
        Tool("tool.snapshot", "snapshot",
            () => new RectTool("snapshot", (v, page, pdf, _) => SnapshotAsync(v, pdf, page), true), annot: false);
        Tool("tool.zoom", "zoom-tool", () => new ZoomTool(), annot: false);
        // A command with no run action and a menu list groups the listed command ids;
        // comments.flatten, comments.delete and comments.status below follow the same shape.
        Add("tools.other", "select-comments", null!,
            menu: new[] { "tool.selectcomments", "tool.snapshot", "tool.zoom" });

        // The three text tools share TextTool and differ in the kind string passed to it.
        Tool("tool.typewriter", "typewriter", () => new TextTool("tool.typewriter", this, "typewriter"));
        Tool("tool.textbox", "textbox", () => new TextTool("tool.textbox", this, "textbox"));
        Tool("tool.callout", "callout", () => new TextTool("tool.callout", this, "callout"));
        Tool("tool.note", "sticky-note", () => new ClickTool("tool.note", this, "note", null));
        Tool("tool.attachfile", "attach-file", () => new ClickTool("tool.attachfile", this, "file", null));
        Tool("tool.sound", "sound", () => new HandTool(), later: true);

        // Markup tools differ only by the annotation subtype they write.
        Tool("tool.highlight", "highlight", () => new MarkupTool("tool.highlight", this, AnnotSubtype.Highlight));
        Tool("tool.highlightarea", "highlight-area",
            () => new BoxTool("tool.highlightarea", this, AnnotSubtype.Highlight, false));
        Tool("tool.freehighlight", "free-highlight", () => new InkTool("tool.freehighlight", this, true));
        Tool("tool.underline", "underline", () => new MarkupTool("tool.underline", this, AnnotSubtype.Underline));
        Tool("tool.strikeout", "strikeout", () => new MarkupTool("tool.strikeout", this, AnnotSubtype.StrikeOut));
        Tool("tool.squiggly", "squiggly", () => new MarkupTool("tool.squiggly", this, AnnotSubtype.Squiggly));
        Tool("tool.inserttext", "insert-text", () => new ClickTool("tool.inserttext", this, "caret", null));
        Tool("tool.replacetext", "replace-text", () => new ReplaceTextTool(this));

        // LineTool's first flag adds an arrowhead (tool.arrow) and its second makes it measure
        // (tool.distance).
        Tool("tool.line", "line", () => new LineTool("tool.line", this, false, false));
        Tool("tool.arrow", "arrow", () => new LineTool("tool.arrow", this, true, false));
        Tool("tool.rectangle", "rectangle", () => new BoxTool("tool.rectangle", this, AnnotSubtype.Square, false));
        Tool("tool.oval", "oval", () => new BoxTool("tool.oval", this, AnnotSubtype.Circle, false));
        // PolyTool's first flag closes the shape (polygon, cloud, area), the second draws it as a
        // cloud, and the last string names the measurement, empty for plain drawing.
        Tool("tool.polygon", "polygon", () => new PolyTool("tool.polygon", this, true, false, ""));
        Tool("tool.polyline", "polyline", () => new PolyTool("tool.polyline", this, false, false, ""));
        Tool("tool.cloud", "cloud", () => new PolyTool("tool.cloud", this, true, true, ""));
        Tool("tool.pencil", "pencil", () => new InkTool("tool.pencil", this, false));
        Tool("tool.eraser", "eraser", () => new EraserTool(this));

        Tool("tool.distance", "distance", () => new LineTool("tool.distance", this, false, true));
        Tool("tool.perimeter", "perimeter", () => new PolyTool("tool.perimeter", this, false, false, "perimeter"));
        Tool("tool.area", "area", () => new PolyTool("tool.area", this, true, false, "area"));

        // The stamp tool is given NextStamp to call for the stamp it places.
        Tool("tool.stamp", "stamp", () => new ClickTool("tool.stamp", this, "stamp", NextStamp));
        Tool("tool.link", "link", () => new RectTool("link", (v, page, pdf, _) => AddLinkAt(v, page, pdf), true));
        Tool("tool.redact", "redact", () => new BoxTool("tool.redact", this, AnnotSubtype.Redact, false));
    }

    private void RegisterComment()
    {
        RegisterStampCommands();
        Add("measure.calibrate", "calibrate", () => Calibrate(), "Ctrl+Shift+C");
        Add("measure.export", "export", () => ExportMeasurements());
        Add("comments.summarize", "summarize", () => Summarize());
        Add("comments.import", "import", () => ImportComments(), can: () => CanModify);
        Add("comments.export", "export", () => ExportComments());
        Add("comments.flattenall", "flatten", () => Flatten(false), can: () => CanModify);
        // Flattening the selection needs a writable document and at least one selected comment.
        Add("comments.flattensel", "flatten", () => Flatten(true),
            can: () => CanModify && Tab?.SelectedAnnots.Count > 0);
        Add("comments.flatten", "flatten", null!, menu: new[] { "comments.flattensel", "comments.flattenall" });
        Add("comments.styles", "comment-styles", () => StylesDialog(), needsDoc: false);
        Add("comments.deletesel", "delete", () => DeleteSelection(), can: () => Tab?.SelectedAnnots.Count > 0);
        Add("comments.deleteall", "delete", () => DeleteAllComments(), can: () => CanModify);
        Add("comments.delete", "delete", null!, menu: new[] { "comments.deletesel", "comments.deleteall" });
        Add("comments.next", "next-comment", () => StepComment(1));
        Add("comments.prev", "prev-comment", () => StepComment(-1));
        Add("comments.reply", "reply", () => ReplySelected(), can: () => Tab?.SelectedAnnots.Count == 1);
        // One status command per value, the id lower-cased, e.g. "Accepted" gives status.accepted;
        // each lambda captures its own st from the foreach.
        foreach (var st in new[] { "Accepted", "Rejected", "Cancelled", "Completed", "None" })
            Add("status." + st.ToLowerInvariant(), "check", () => SetStatusSelected(st),
                can: () => Tab?.SelectedAnnots.Count == 1);
        Add("comments.status", "apply-all", null!,
            menu: new[] { "status.accepted", "status.rejected", "status.cancelled", "status.completed", "status.none" });
    }

    public string Author => RalroVia.App.Account.Identity.AuthorName(Account);
    public CommentStyle Style(string toolId) => CommentStyles.For(toolId);
    public void ToolDone(string toolId) => Tools.Done(toolId);

    /// <summary>Shows the in-window text prompt.</summary>
    public Task<string?> AskText(string title, string label, string value = "")
        => Dialogs.Input(title, label, value, null);

    /// <summary>The scale a view's document measures in. 1:1 until it is calibrated, so
    /// a measurement is always defined and calibration only changes what it reads out.</summary>
    public MeasureScale Scale(DocumentView view)
        => _scales.TryGetValue(view.Session, out var s) ? s : MeasureScale.OneToOne;

    /// <summary>Writes comments into the view's document and raises one edit. A batch is
    /// one change, so undo takes a whole stamp set back together. When the batch is a
    /// single comment it is selected, and an empty note opens its popup.</summary>
    public async Task Create(DocumentView view, string toolId, IReadOnlyList<AnnotSpec> specs, bool select = true)
    {
        // The tab is the one owning the view, not necessarily the active tab; with no owner or an
        // empty batch it returns before any edit.
        var tab = _w.Docs.FirstOrDefault(d => d.Views.Contains(view));
        if (tab == null || specs.Count == 0) return;
        // Overwritten by each AddTo in the loop, so it holds the last comment's index; it is only
        // used when the batch has a single spec.
        var newIndex = -1;
        var page = specs[0].Page;
        // The change names each touched page once, e.g. specs on pages 2, 2 and 5 give [2, 5].
        var ok = await Edit(L.T("undo.insertannot"),
            b => PdfLow.Edit(b, doc => { foreach (var s in specs) newIndex = AnnotWriter.AddTo(doc, s); }),
            ChangeInfo.ForAnnots(specs.Select(s => s.Page).Distinct().ToArray()), tab);
        // A failed edit, select false, a negative index or a batch of more than one ends here with
        // the comments written but nothing selected.
        if (!ok || !select || newIndex < 0 || specs.Count != 1) return;
        // The new comment is found again by re-reading its page's annotations and matching the
        // index AddTo returned.
        var made = (await view.AnnotsAsync(page)).FirstOrDefault(x => x.Index == newIndex);
        if (made == null) return;
        // The new comment replaces the whole selection before the tools are laid out and the
        // window and side panel refresh.
        tab.SelectedAnnots.Clear();
        tab.SelectedAnnots.Add(new Shell.AnnotRef(made.Page, made.Index, made));
        view.RelayoutTools();
        _w.RefreshState();
        _w.Right.Refresh();
        if (made.Subtype == AnnotSubtype.Text && made.Contents.Length == 0)
            await OpenNotePopup(view, made);
    }

    /// <summary>Wires everything a fresh document view needs: the helper tool the hand pans
    /// with, what a press does to a selection, and Esc clearing the selection.</summary>
    public void ConfigureView(DocumentView v)
    {
        // Each call builds a new SelectAnnotTool with the false flag, the same form as
        // tool.selectcomments.
        v.SelectionHelperFactory = () => new SelectAnnotTool(this, false);
        v.PressSelectsExisting = (toolId, hit) => ToolManager.Model.PressSelectsExisting(toolId, hit);
        // Handles Esc the view itself did not use, acting on the tab that owns the view rather
        // than the active one.
        v.EscapeUnhandled += view =>
        {
            var t = _w.Docs.FirstOrDefault(d => d.Views.Contains(view));
            if (t == null) return;
            // The selection is cleared only when the escape step deselects or returns to the default
            // tool and something is actually selected.
            var e = ToolManager.Model.Escape(false, t.SelectedAnnots.Count > 0);
            if (e is EscapeStep.Deselected or EscapeStep.ReturnedToDefaultTool && t.SelectedAnnots.Count > 0)
                SetSelection(view, Array.Empty<AnnotInfo>(), false);
        };
    }

    /// <summary>
    /// Returns a new list of the selected comments' infos, or an empty list when no tab is active.
    /// </summary>
    public IReadOnlyList<AnnotInfo> Selected => Tab?.SelectedAnnots.Select(s => s.Info).ToList() ?? new List<AnnotInfo>();
}
