/*
 * Builds the ribbon as static data: a fixed table of tabs, each holding named groups of command
 * items. Each item carries a command id, a display size, a key string and, for some, a list of
 * extra command ids. Three one-letter helpers build items at large, small or icon size. Two shared
 * group properties supply a tool group and a shape-style group that several tabs reuse. The table
 * is built once when the class is first initialized, so the textual order of the static fields
 * below matters, and one public check lets callers tell the format-prefixed tabs apart by id.
 */
namespace RalroVia.App.Commands;

/// <summary>
/// Holds no instance state, since every member is static. Adding a command to the ribbon means
/// inserting an item into a group of Tabs. An id may appear in several tabs and at different sizes:
/// tool.hand, for example, is large in the home tool group and small in the shared Tools group.
/// </summary>
public static class RibbonLayout
{
    /// <summary>
    /// Builds a large item. The optional more array is passed straight through, so omitting it
    /// gives null rather than an empty array. Home's tool.editobjects, for example, passes four
    /// editobj ids here.
    /// </summary>
    private static RibbonItem L(string id, string key, string[]? more = null)
        => new(id, ItemSize.Large, key, more);

    /// <summary>
    /// Same as L but at small size. It is the helper most groups use, and it also accepts a more
    /// array, as fmt.styles does with the seven StyleItems entries.
    /// </summary>
    private static RibbonItem S(string id, string key, string[]? more = null)
        => new(id, ItemSize.Small, key, more);

    /// <summary>
    /// Builds an icon-size item. It takes no more array and passes only three arguments, so an icon
    /// item cannot be given extra ids through this helper. To give an icon entry a list of extra
    /// ids, it has to be built with L or S instead.
    /// </summary>
    private static RibbonItem I(string id, string key)
        => new(id, ItemSize.Icon, key);

    /// <summary>
    /// Expression-bodied, so each read creates a new group with new items. The eight tabs that list
    /// Tools (view, protect, form, organize, convert, share, review and accessibility) therefore
    /// each get their own copy, holding hand, select-text and tools.other at small size. Home and
    /// comment do not use it and declare their own grp.tools instead. Both add tool.selectcomments,
    /// and home also drops tools.other in favour of snapshot, clipboard and find items.
    /// </summary>
    private static RibbonGroup Tools => new("grp.tools", new[] {
        S("tool.hand", "H"), S("tool.selecttext", "X"), S("tools.other", "Q") });

    /// <summary>
    /// Also rebuilt on each read, and used by format.tool and format.sel. It reads StyleItems,
    /// which is declared further down the file. This works only because StyleItems' initializer
    /// runs before Tabs' in textual order. If StyleItems were moved below Tabs, it would still be
    /// null when Tabs reads this property, and fmt.styles would be built exactly as if no extra
    /// list had been passed.
    /// </summary>
    private static RibbonGroup ShapeStyle => new("grp.shapestyle", new[] {
        S("fmt.styles", "S", StyleItems), S("fmt.fill", "F"), S("fmt.stroke", "C"), S("fmt.width", "W"),
        S("fmt.borderstyle", "B"), S("fmt.opacity", "O"), S("fmt.blend", "M") });

    /// <summary>
    /// Tests the id with an ordinal, case-sensitive prefix match, so "format.sel" gives true while
    /// "Format.sel" gives false. Only four tabs below match: format.hand, format.tool, format.sel
    /// and format.field. The arrange tab is also marked Contextual but lacks the prefix, so it
    /// returns false; this check therefore does not cover every contextual tab. A null tabId
    /// throws, since StartsWith is called on it.
    /// </summary>
    public static bool IsFormat(string tabId) => tabId.StartsWith("format.", StringComparison.Ordinal);

    /// <summary>
    /// Seven style ids, kept in this order, handed as the extra list of the fmt.styles item inside
    /// ShapeStyle. As a static readonly field it is created once, and the same array reference is
    /// passed on every ShapeStyle build.
    /// </summary>
    private static readonly string[] StyleItems = { "fmt.style.red", "fmt.style.purple", "fmt.style.indigo",
        "fmt.style.blue", "fmt.style.green", "fmt.style.yellow", "fmt.style.black" };

    public static readonly RibbonTab[] Tabs =
    {
        new("home", "H", new[]
        {
            new RibbonGroup("grp.tools", new[] {
                L("tool.hand", "H"), L("tool.selecttext", "X"), L("tool.selectcomments", "C"),
                S("tool.snapshot", "Q", new[] { "snapshot.options" }),
                S("edit.clipboard", "K"), S("find.menu", "F") }),
            new RibbonGroup("grp.view", new[] {
                I("view.zoomout", "O"), S("@zoom", ""), I("view.zoomin", "I"),
                I("view.actualsize", "Z 1"), I("view.fitpage", "Z 2"), I("view.fitwidth", "Z 3"),
                I("view.fitvisible", "Z 4"), I("view.rotateccw", "R 1"), I("view.rotatecw", "R 2"),
                I("pane.bookmarks", "V B"), I("pane.thumbnails", "V T"),
                I("pane.comments", "V M"), I("pane.attachments", "V A"),
                I("pane.content", "V C"), I("pane.properties", "V P") }),
            new RibbonGroup("grp.objects", new[] {
                L("tool.edittext", "E T"),
                L("tool.editobjects", "E 1", new[] { "editobj.all", "editobj.text", "editobj.images", "editobj.shapes" }),
                L("add.menu", "A"), L("selection.menu", "S") }),
            new RibbonGroup("grp.comment", new[] {
                S("tool.typewriter", "T W"), S("tool.highlight", "1"), S("tool.underline", "2"),
                S("tool.note", "N"), S("tool.arrow", "D A"), S("tool.rectangle", "D R"),
                L("tool.stamp", "J", new[] { "stamp.menu", "stamp.palette" }) }),
            new RibbonGroup("grp.links", new[] { L("tool.link", "L"),
                S("links.urls", "Y 1"), S("links.removeweb", "Y 2"), S("links.barcodes", "Y 3"),
                L("links.batch", "Y 4") }),
            new RibbonGroup("grp.protect", new[] { L("sign.document", "3 S D") }),
        }),

        new("view", "V", new[]
        {
            Tools,
            new("grp.goto", new[] {
                I("nav.first", "G F"), I("nav.prev", "G P"), S("@page", ""),
                I("nav.next", "G N"), I("nav.last", "G L"),
                S("view.back", "B"), S("view.forward", "F") }),
            new("grp.zoom", new[] {
                L("view.actualsize", "Z 1"), S("view.fitpage", "Z 2"), S("view.fitwidth", "Z 3"),
                S("view.fitvisible", "Z 4"), S("@zoom", ""), S("view.zoomin", "I"), S("view.zoomout", "O"),
                L("tool.zoom", "Z T"), S("view.continuouszoom", "Z C"), S("tool.loupe", "Z L"),
                S("view.panzoom", "Z P") }),
            new("grp.pagedisplay", new[] {
                L("view.rotate", "V R"),
                I("layout.single", "1 P"), I("layout.continuous", "1 C"), I("layout.two", "2 P"),
                I("layout.twocontinuous", "2 C"), I("view.gaps", "P G"), I("view.cover", "P C"),
                I("view.r2l", "P R"), S("view.pagelayout", "P L"), S("view.rulers", "R U"),
                S("view.grid", "G R"), S("view.guides", "G U"), S("view.thinlines", "T L"),
                S("view.transparency", "T R"), S("view.pagesize", "S Z"), S("view.snap", "Y 1"),
                I("view.transitions", "P T"), I("view.autoscroll", "A S"), I("view.overridecolors", "Y 2"),
                I("view.darkpage", "Y 3"), I("view.highlightlinks", "Y 4"),
                L("view.split", "W S", new[] { "view.splith", "view.splitv", "view.splitspread", "view.splitnone" }) }, 4),
            new("grp.window", new[] { S("tabs.menu", "T A"), S("panes.menu", "P A"), S("view.portfolio", "P F"),
                L("ui.theme", "C 1"), L("view.fullscreen", "F S") }),
            new("grp.readaloud", new[] {
                L("read.start", "Y 5"), L("read.stop", "Y 6"),
                S("read.back", "Y 7"), S("read.forward", "Y 8"),
                S("read.show", "Y 9"), S("read.page", "Y A"), S("read.toend", "Y B"), S("read.selection", "Y C"),
                I("read.words", "Y D"), I("read.sentences", "Y E"), I("read.autoscroll", "Y F"),
                I("read.settings", "Y G") }),
        }),

        new("comment", "C", new[]
        {
            new RibbonGroup("grp.tools", new[] { S("tool.hand", "H"), S("tool.selecttext", "X"),
                S("tools.other", "Q"), L("tool.selectcomments", "C") }),
            new RibbonGroup("grp.text", new[] { S("tool.typewriter", "T W"), S("tool.textbox", "T B"),
                S("tool.callout", "T C") }),
            new RibbonGroup("grp.note", new[] { S("tool.note", "N"), S("tool.attachfile", "F"), S("tool.sound", "S O") }),
            new RibbonGroup("grp.markup", new[] { S("tool.highlight", "1"), S("tool.highlightarea", "Y 1"),
                S("tool.freehighlight", "Y 2"), S("tool.underline", "2"), S("tool.strikeout", "3"),
                S("tool.inserttext", "4"), S("tool.replacetext", "5"), S("tool.textcorrection", "6 X"),
                L("tool.calculator", "A C", new[] { "calculator.closeall" }) }),
            new RibbonGroup("grp.drawing", new[] { I("tool.line", "D L"), I("tool.arrow", "D A"),
                I("tool.rectangle", "D R"), I("tool.oval", "D O"), I("tool.polyline", "D P"),
                I("tool.polygon", "D G"), I("tool.cloud", "D C"),
                L("tool.stamp", "J", new[] { "stamp.menu", "stamp.palette" }),
                S("tool.pencil", "P"), S("tool.eraser", "R") }, 3),
            new RibbonGroup("grp.measure", new[] { S("tool.distance", "M D"), S("tool.perimeter", "M P"),
                S("tool.area", "M A"), S("measure.calibrate", "M K"), S("measure.export", "M E") }),
            new RibbonGroup("grp.media", new[] { L("media.video", "Y 3"), L("media.sound", "Y 4"), L("media.3d", "Y 5") }),
            new RibbonGroup("grp.managecomments", new[] {
                L("comments.summarize", "A M"), S("comments.import", "A I"), S("comments.export", "A E"),
                S("comments.show", "A V"), S("comments.flatten", "A F"), S("pane.comments", "V M"),
                S("comments.styles", "A S") }),
        }),

        new("protect", "P", new[]
        {
            Tools,
            new("grp.digsig", new[] {
                L("sign.document", "S D"), L("sign.place", "S P"), L("sign.multi", "Y 1"),
                L("sign.certify", "C E"), L("sign.certifyinvisible", "C I"),
                L("sign.timestamp", "T S"), L("sign.validate", "S V"), L("sign.clear", "S C"),
                L("sign.ids", "Y 2") }),
            new("grp.sigsinitials", new[] {
                S("freesign.manage", "I M"), S("freesign.applyall", "I A"), S("freesign.cancelall", "I C"),
                L("freesign.place", "Y 4", new[] { "freesign.fromfile", "freesign.fromclipboard",
                    "freesign.draw", "freesign.type", "freesign.webcam" }),
                L("freesign.placeholder", "Y 5", new[] { "placeholder.signature",
                    "placeholder.initials", "placeholder.date" }),
                L("company.block", "Y Z") }),
            new("grp.redact", new[] {
                S("tool.redact", "R M"), S("redact.applyselected", "R S"), S("redact.apply", "R A"),
                L("redact.find", "Y 6"), L("redact.sanitize", "Y 7") }),
            new("grp.docsecurity", new[] { L("security.password", "D S"), L("security.policies", "S L") }),
        }),

        new("form", "M", new[]
        {
            Tools,
            new("grp.formfields", new[] {
                L("tool.selectfields", "S"), L("field.text", "T"), L("field.button", "B"),
                L("field.check", "C"), L("field.radio", "R"), L("field.list", "L"),
                L("field.dropdown", "D"), L("field.signature", "G"),
                L("field.barcode", "1 B"), L("field.date", "1 D"), L("field.image", "I"),
                S("form.highlight", "F H", new[] { "fieldhl.all", "fieldhl.button", "fieldhl.check",
                    "fieldhl.radio", "fieldhl.combo", "fieldhl.list", "fieldhl.text",
                    "fieldhl.barcode", "fieldhl.signature", "fieldhl.required" }),
                S("view.grid", "1 G R"), S("pane.fields", "V F"), L("form.identify", "Y 1") }),
            new("grp.formdata", new[] {
                L("form.reset", "F R"), S("form.import", "F I"), S("form.export", "F E"),
                S("form.email", "F M"), L("form.populate", "Y 2"),
                S("form.calculate", "F C"), S("form.taborder", "F T") }),
            new("grp.javascript", new[] { L("js.console", "J C"), L("js.options", "J O"),
                S("js.document", "2 D J"), S("js.actions", "2 D A"), S("js.all", "Y 3") }),
        }),

        new("organize", "Z", new[]
        {
            Tools,
            new("grp.pages", new[] { L("pages.insert", "I"), L("pages.deletemenu", "D"), L("pages.extract", "E"),
                L("pages.move", "M"), S("pages.merge", "Y 1"), S("pages.split", "S P"),
                S("pages.duplicate", "P D"), S("pages.replace", "P R"), S("pages.swap", "S W"),
                S("pages.overlay", "Y 2"), S("pages.normalize", "Y 3"),
                S("pages.duplicates", "Y 4"), S("pages.reverse", "Y 5") }),
            new("grp.transform", new[] {
                L("pages.rotate", "R"), L("pages.cropmenu", "C"), L("pages.resize", "Z"),
                L("pages.margins", "1 M") }),
            new("grp.pagemarks", new[] {
                L("marks.watermark", "W"), L("marks.background", "B G"), L("marks.headerfooter", "1 H"),
                L("marks.bates", "B N"), L("marks.numberpages", "N P") }),
        }),

        new("convert", "N", new[]
        {
            Tools,
            new("grp.create", new[] {
                L("convert.scan", "S", new[] { "scan.custom", "scan.presets" }),
                L("convert.frommenu", "F"), L("convert.blank", "N") }),
            new("grp.modify", new[] { L("convert.rasterize", "Y 1"),
                L("convert.recompress", "Y 2"), L("convert.replacefonts", "Y 3") }),
            new("grp.export", new[] { L("export.images", "I M"), L("export.word", "W O"), L("export.excel", "1 X L"),
                L("export.ppt", "P P"), S("export.text", "T X") }),
            new("grp.ocr", new[] { L("ocr.pages", "O") }),
            new("grp.enhance", new[] { L("ocr.enhance", "Y 4"), L("ocr.deskew", "Y 5"), L("ocr.correct", "Y 6") }),
            new("grp.convertcolors", new[] { L("convert.grayscale", "Y 7"), L("convert.recolor", "Y 8") }),
        }),

        new("share", "S", new[]
        {
            Tools,
            new("grp.sendto", new[] { L("share.email", "M", new[] { "mail.settings" }),
                L("share.emailall", "Y 1") }),
            new("grp.ucalinks", new[] { L("share.link", "U L"), S("share.mylinks", "U M") }),
        }),

        new("review", "R", new[]
        {
            Tools,
            new("grp.proofing", new[] { L("tool.textcorrection", "1 X"), L("review.spellcheck", "S C"),
                L("review.wordcount", "W C"), L("review.compare", "Y 1") }),
            new("grp.reviewcomments", new[] { L("review.addcomments", "A A"), L("comments.delete", "A D"),
                L("comments.prev", "A P"), L("comments.next", "A N"), L("pane.comments", "V M"),
                L("comments.show", "A V"), L("comments.flatten", "A F") }),
        }),

        new("accessibility", "A", new[]
        {
            Tools,
            new("grp.accesscheck", new[] { L("access.check", "Y 1"), L("access.report", "Y 2") }),
            new("grp.accessedit", new[] { L("access.readingorder", "Y 3"), L("access.alttext", "Y 4") }),
        }),

        new("bookmarks", "B", new[]
        {
            new RibbonGroup("grp.bmcreate", new[] { L("bm.fromtext", "G"), L("bm.everyn", "P B"),
                L("bm.fromtoc", "C B"), L("bm.fromhighlights", "H B"), L("bm.importtext", "T B") }),
            new RibbonGroup("grp.bmmodify", new[] { L("bm.addtext", "A T"), L("bm.changecase", "C C"),
                L("bm.changezoom", "B Z"), L("bm.namedtoregular", "D N"), L("bm.findreplace", "F R"),
                L("bm.removeactions", "R A"), L("bm.sort", "B S"), L("bm.validate", "B V"),
                L("bm.mergeduplicates", "M D") }),
            new RibbonGroup("grp.bmconvert", new[] { L("bm.buildtoc", "B C"), L("bm.links", "B L"),
                L("bm.sortpages", "S P"), L("bm.tonamed", "B D"), L("bm.html", "B H"), L("bm.exporttext", "B T") }),
        }),

        new("help", "L", new[]
        {
            new RibbonGroup("grp.uioptions", new[] { L("ui.theme", "C 1"), L("ui.customize", "C 2"),
                S("ui.shortcuts", "C 3") }),
            new RibbonGroup("grp.help", new[] { L("help.contents", "H"), L("help.contact", "S"), L("help.report", "R"),
                L("help.cmdline", "L"), S("help.messages", "M") }),
            new RibbonGroup("grp.product", new[] { L("help.licence", "I"), L("help.about", "A"),
                L("help.fileassoc", "F"), L("help.home", "P"), S("help.updates", "U"),
                S("help.notices", "N") }),
        }),

        new("templates", "T", new[]
        {
            new RibbonGroup("grp.templates", new[] { L("tpl.invoice", "R"), L("tpl.offer", "A"),
                L("tpl.delivery", "L"), L("tpl.order", "B"), L("tpl.letter", "F"), L("tpl.receipt", "Q") }),
            new RibbonGroup("grp.tplsettings", new[] { S("tpl.numbers", "N"), S("tpl.sender", "S") }),
        }),

        new("company", "U", new[]
        {
            new RibbonGroup("grp.account", new[] { L("company.account", "K"), S("company.refresh", "R"),
                S("company.signout", "O") }),
            new RibbonGroup("grp.companydocs", new[] {
                L("company.block", "B"), S("company.signature", "U"), S("company.template", "V"),
                S("company.emailsig", "S"), S("company.emailsig.save", "H") }),
            new RibbonGroup("grp.inbox", new[] { L("company.messages", "M"), S("help.contact", "E"), S("share.mylinks", "L") }),
        }),

        new("format.hand", "Y 1", new[]
        {
            new RibbonGroup("grp.properties", new[] { S("fmt.exclusive", "E"), S("hand.inertial", "I"),
                S("hand.selecttext", "S"), L("fmt.properties", "P") }),
        }, Contextual: true),

        new("format.tool", "Y 1", new[]
        {
            ShapeStyle,
            new("grp.lineending", new[] { S("fmt.linestart", "L S"), S("fmt.lineend", "L E") }),
            new("grp.textformat", new[] { S("fmt.font", "T F"), S("fmt.fontsize", "T S"), S("fmt.fontcolor", "T C") }),
            new("grp.properties", new[] { L("fmt.keepselected", "K"), S("fmt.exclusive", "E"),
                S("fmt.makedefault", "D"), L("fmt.properties", "P") }),
        }, Contextual: true),

        new("format.sel", "Y 1", new[]
        {
            ShapeStyle,
            new("grp.lineending", new[] { S("fmt.linestart", "L S"), S("fmt.lineend", "L E") }),
            new("grp.textformat", new[] { S("fmt.font", "T F"), S("fmt.fontsize", "T S"), S("fmt.fontcolor", "T C") }),
            new("grp.styletools", new[] { S("fmt.makedefault", "D"), S("comments.styles", "A S") }),
            new("grp.popup", new[] { S("fmt.openpopup", "P O"), S("fmt.hidepopup", "P H"),
                S("fmt.resetpopup", "P R"), S("comments.reply", "R"), S("comments.status", "T") }),
            new("grp.optionalcontent", new[] { S("fmt.layer", "Y L") }),
            new("grp.properties", new[] { L("fmt.properties", "P") }),
        }, Contextual: true),

        new("format.field", "Y 1", new[]
        {
            new RibbonGroup("grp.fieldprops", new[] { L("form.properties", "P"), S("form.deletefield", "D"),
                S("form.taborder", "T"), S("pane.fields", "V F") }),
        }, Contextual: true),

        new("arrange", "Y 2", new[]
        {
            new RibbonGroup("grp.align", new[] { S("arr.left", "Y 1"), S("arr.center", "Y 2"), S("arr.right", "Y 3"),
                S("arr.top", "Y 4"), S("arr.middle", "Y 5"), S("arr.bottom", "Y 6"),
                S("arr.toselection", "Y 7") }),
            new("grp.distribute", new[] { S("arr.disth", "Y 8"), S("arr.distv", "Y 9"),
                S("arr.distleft", "Y A"), S("arr.disttop", "Y B"), S("arr.distcenter", "Y C"),
                S("arr.distmiddle", "Y D"), S("arr.distright", "Y E"), S("arr.distbottom", "Y F") }),
            new("grp.size", new[] { S("arr.samesize", "Y H"), S("arr.samewidth", "Y I"),
                S("arr.sameheight", "Y J") }),
            new("grp.rotate", new[] { S("arr.rotateccw", "Y K"), S("arr.rotatecw", "Y L"), S("arr.rotate180", "Y M") }),
            new("grp.reflect", new[] { S("arr.fliph", "Y N"), S("arr.flipv", "Y O") }),
            new("grp.zorder", new[] { S("arr.forward", "O"), S("arr.front", "F"),
                S("arr.backward", "A"), S("arr.back", "B") }),
            new("grp.transform", new[] { S("arr.transform", "Y P"), S("arr.duplicate", "Y Q"), S("edit.delete", "Y R") }),
        }, Contextual: true),
    };
}
