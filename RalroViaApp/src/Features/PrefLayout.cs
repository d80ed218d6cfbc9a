/*
 * Defines every preferences page as plain data and builds no controls itself. Small factory
 * helpers turn a key, a default and optional extras into a PrefItem of one kind. Those items are
 * listed in display order inside each PrefPage of Pages. Each page's order is also its layout, so
 * group headers, rows and their indented sub-rows take their meaning only from where they sit in
 * the list. Top names five page keys, which are exactly the first five entries of Pages in the
 * same order. Pages and Top are static readonly arrays filled once when the class is first used.
 */
using System.Globalization;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace RalroVia.App.Features;

#region Descriptor

/// <summary>
/// Preferences pages described as data: each page is an ordered list of <see cref="PrefItem"/>
/// (sections, labelled controls, indented sub-rows, buttons and notes). <see cref="Top"/> lists
/// the leading page keys.
/// </summary>
public static class PrefLayout
{
    /// <summary>
    /// Holds the five leading page keys in the order they also open Pages: documents, general,
    /// pagedisplay, pagetext, registration. Nothing here checks that the two lists agree. If a page
    /// is renamed or moved in Pages, this array must be changed to match, or a Top key will no
    /// longer name the page it did. The array is readonly only as a reference, so its slots can
    /// still be overwritten at run time.
    /// </summary>
    public static readonly string[] Top =
        ["documents", "general", "pagedisplay", "pagetext", "registration"];

    /// <summary>
    /// Builds a section header carrying only its kind and key; every other item field keeps the
    /// record's own defaults. Group keys are reused across pages, for example keys in both
    /// registration and ai, and converters in both convertfrom and convertto. A key therefore
    /// identifies an item only together with the key of its page.
    /// </summary>
    static PrefItem G(string key) => new(PrefKind.Group, key);
    /// <summary>
    /// Builds a checkbox whose boolean default is stored as the string "1" for true and "0" for
    /// false, so all kinds share one string default field. For example, C("lastpage", true,
    /// "OpenAtLastPage") gives default "1" and binding name OpenAtLastPage. Options, min and max,
    /// unit and the following null slot are filled with the neutral values null, 0, 0, "" and null.
    /// Indent is the last positional argument. A call such as C("onlynofiles", false, indent: 1)
    /// must name it, because the binding slot comes first.
    /// </summary>
    static PrefItem C(string key, bool def, string? bind = null, int indent = 0) =>
        new(PrefKind.Check, key, def ? "1" : "0", bind, null, 0, 0, "", null, indent);
    /// <summary>
    /// Builds a drop-down whose default and options are plain strings, passed on unchanged. The
    /// helper does not check that the default is in the list. In this table, every Choice default
    /// does appear among its options, for example "swop" in ["agfaswop", "swop"] and "tessbrep" in
    /// the compressed list. Options are stored in the given order, so their order is the order they
    /// are listed in. Some lists hold a single entry, such as model with only "none". The numeric
    /// range fields stay 0 and the unit is empty.
    /// </summary>
    static PrefItem Ch(string key, string def, string[] options, string? bind = null, int indent = 0) =>
        new(PrefKind.Choice, key, def, bind, options, 0, 0, "", null, indent);
    /// <summary>
    /// Builds a numeric field and formats its double default with the invariant culture, so the
    /// stored string does not depend on the user's locale. For example, a default of 1.5 becomes
    /// "1.5" rather than "1,5" under a German culture. N("rate", 1.0, ...) stores "1", and
    /// N("tokenlimit", 300000, ...) stores "300000". Min and max are copied as given and nothing
    /// clamps the default. Every default in the table lies inside its range, for example recentmax
    /// 30 in 5 to 100 and pitch 0 in -10 to 10. The unit is a free label such as "min", "pt" or
    /// "MB".
    /// </summary>
    static PrefItem N(string key, double def, double min, double max, string? bind = null, string unit = "", int indent = 0) =>
        new(PrefKind.Number, key, def.ToString(System.Globalization.CultureInfo.InvariantCulture),
            bind, null, min, max, unit, null, indent);
    /// <summary>
    /// Builds a free-text field whose default is stored verbatim. Most text defaults in the table
    /// are empty. Some are not, such as the mail subject "%[FileName]" or the speech test sentence,
    /// so code reading them should not assume emptiness means unset. Options, range and unit get
    /// the same neutral values as the checkbox helper.
    /// </summary>
    static PrefItem T(string key, string def, string? bind = null, int indent = 0) =>
        new(PrefKind.Text, key, def, bind, null, 0, 0, "", null, indent);
    /// <summary>
    /// Builds a button from its key and an optional command string, passed by name so that every
    /// other field keeps the record's defaults. Many buttons pass no command and so leave it null.
    /// Others carry dotted names such as help.updates or convert.scan. Buttons take no indent
    /// argument, so they always sit at the record's default indent.
    /// </summary>
    static PrefItem B(string key, string? command = null) => new(PrefKind.Button, key, Command: command);
    /// <summary>
    /// Builds a read-only text row from its key alone, used between controls, for example otheruser
    /// and nowrite ahead of the indented SharePoint checkboxes they precede.
    /// </summary>
    static PrefItem Note(string key) => new(PrefKind.Note, key);

    /// <summary>
    /// Lists every page in display order, each as a key plus an ordered collection of items. Indent
    /// levels encode nesting purely by position: an indented item follows the row it hangs under.
    /// For example, urls is followed by ipaddr at level 1 and skipip at level 2. Reordering items
    /// therefore changes which row a sub-row appears under. The page array and each item collection
    /// are built once at type initialization and shared by every reader, so changing an element at
    /// run time affects every reader.
    /// </summary>
    public static readonly PrefPage[] Pages =
    {
        new("documents",
        [
            G("open"),
            C("restoresession", false, "RestoreSession"), C("onlynofiles", false, indent: 1), B("history"),
            C("lastpage", true, "OpenAtLastPage"), N("recentmax", 30, 5, 100, "RecentMax"),
            C("backforward", true),
            G("save"),
            C("incremental", false),
            Ch("saveasfolder", "last", ["last", "original", "documents"]), B("browse"),
            C("autosave", true, "Autosave"), N("autosavemin", 5, 1, 60, "AutosaveMinutes", "min", 1), C("keeprecovery", false),
            C("recoverypanel", true),
            G("newdocs"),
            Ch("pdfversion", "auto", ["auto", "v14", "v15", "v16", "v17"]),
            C("promptsave", true),
            G("assoc"),
            B("fileassoc", "help.fileassoc"),
        ]),
        new("general",
        [
            G("tabs"), B("tabsetup"),
            G("prompts"), B("promptsmanage"),
            G("highdpi"),
            Ch("dpiscaling", "permonitor", ["permonitor", "main", "standard", "system"]),
            G("touch"),
            Ch("touchkeyboard", "auto", ["auto", "never", "always"]),
            C("filemenu", true), C("systemdialogs", true), C("multiinstance", true),
            G("updategroup"),
            C("checkupdates", true, "CheckUpdates"), B("updates", "help.updates"),
        ]),
        new("pagedisplay",
        [
            G("initial"),
            C("restoreview", true),
            Ch("defaultview", "auto", ["auto", "pageonly", "bookmarks", "thumbs"]),
            C("restorelayout", true),
            Ch("layout", "auto", ["auto", "single", "continuous", "twocontinuous", "twocontinuouscover", "two", "twocover"], "DefaultLayout"),
            C("respectdoc", false),
            Ch("zoom", "auto", ["auto", "z6400", "z3200", "z2400", "z1600", "z800", "z400", "z200", "z100", "z50", "z25", "z12", "z8", "actual", "fitwidth", "fitpage", "fitvisible"], "DefaultZoom"),
            G("display"),
            C("boxes", false), C("largeimages", true), C("transparencygrid", false), C("logicalpages", false),
            Ch("resolution", "auto", ["auto", "r72", "r96", "r100", "r120", "r132", "r150", "r163", "r264", "r300"]),
            C("keepoffset", false), C("lockzoom", false),
            B("rendering"),
            C("smoothtext", true, "SmoothText", 1), C("smoothimages", true, "SmoothImages", 1), C("smoothlines", true, "SmoothLineArt", 1),
            C("highlightdest", false), B("desthighlight"),
        ]),
        new("pagetext",
        [
            G("links"),
            C("urls", true, "AutoDetectUrls"), C("ipaddr", true, indent: 1), C("skipip", true, indent: 2),
            G("tables"), C("tablelines", false), C("tablelayout", false),
            G("copy"),
            Ch("whitespace", "one", ["proportional", "one", "original"]),
            C("ligatures", true), C("linebreaks", true),
        ]),
        new("registration",
        [
            G("keys"),
            B("addkey"),
            B("removekey"),
            C("hideunlicensed", false),
            G("accountgroup"),
            B("account", "company.account"),
        ]),
        new("accessibility",
        [
            C("override", false),
            Ch("scheme", "windows", ["windows", "custom"], indent: 1),
            G("schemeopts"),
            C("pagebg", true), B("pagebgcolor"),
            C("textcolor", true), B("textcolorpick"),
            C("lineart", true), B("fillcolor"), B("strokecolor"),
            C("blackonly", false),
            G("cursors"),
            Ch("cursorsize", "auto", ["auto", "regular", "large", "xlarge"]),
        ]),
        new("ai",
        [
            Ch("provider", "none", ["none", "openai", "google", "anthropic"]),
            Ch("model", "none", ["none"]),
            Ch("embedding", "none", ["none", "openai", "google"]),
            G("keys"),
            B("keyopenai"), B("keygoogle"), B("keyanthropic"),
            B("clearhistory"),
            B("prompts"),
            Ch("answerlang", "ui", ["ui", "de", "en"]),
            C("askbefore", true),
            N("tokenlimit", 300000, 1000, 10000000, unit: "Tokens", indent: 1),
        ]),
        new("colormanagement",
        [
            Ch("preset", "default", ["default"]),
            G("working"),
            Ch("rgb", "monitorsrgb", ["monitorsrgb", "srgb"]),
            Ch("cmyk", "swop", ["agfaswop", "swop"]),
            Ch("gray", "gamma22", ["gamma22"]),
            G("conversion"),
            Ch("engine", "lcms", ["lcms", "icm"]),
            C("bpc", true),
        ]),
        new("commenting",
        [
            G("viewing"),
            C("tooltips", true), C("compactpopups", false), C("subjectlabel", true), C("authorlabel", true),
            C("moddate", true), C("localunits", true), C("dblclickpopup", true), C("autoscrollpopup", true),
            C("textindicators", true), C("highlightlinks", false),
            C("popups", true, "ShowCommentPopups"),
            G("creation"),
            C("loginname", false),
            C("copyencircled", false), C("copytext", false, "CopyTextToMarkup"),
            C("autoopenpopups", false), C("stylus", false), C("finger", true), C("mouse", true),
            C("nosemitransparent", false),
            C("autoselect", true, "AutoSelectNewComment"),
            C("applystyle", true), C("pastemouse", false), C("noredactcomments", false), C("fitboxwidth", false),
            C("spellcomments", true, "SpellCheckComments"),
            C("printcomments", true, "PrintCommentsDefault"),
            B("styles", "comments.styles"),
        ]),
        new("convertfrom",
        [
            G("converters"),
            Note("list"),
            B("setup"),
        ]),
        new("convertto",
        [
            G("converters"),
            Note("list"),
            B("setup"),
            Note("note"),
            B("optimize", "convert.optimize"),
        ]),
        new("customizeui",
        [
            Ch("theme", "system", ["system", "dark", "light"], "Theme"), C("systemdark", false),
            G("fonts"),
            Ch("menufont", "segoe", ["segoe", "arial", "calibri", "tahoma", "verdana", "bahnschrift"]),
            Ch("menufontsize", "s9d", ["s9d", "s825", "s9", "s925", "s10", "s11", "s12", "s14", "s16", "s18"], indent: 1),
            Ch("uifont", "segoe", ["segoe", "arial", "calibri", "tahoma", "verdana", "bahnschrift"]),
            Ch("uifontsize", "s9d", ["s9d", "s825", "s9", "s925", "s10", "s11", "s12", "s14", "s16", "s18"], indent: 1),
            G("colors"),
            B("face"), B("selection"), B("highlight"), B("text"), B("window"),
            G("backgrounds"),
            Ch("bgtype", "main", ["main", "pageview", "dialog"]),
            Ch("bgstyle", "default", ["default", "solid", "dots", "darkwood", "leather", "honey", "floral", "feathers", "tweed", "carbon"]),
            C("overlayshadows", true), C("notextures", true),
            C("ribboncollapsed", false, "RibbonCollapsed"),
            B("customize", "ui.customize"),
        ]),
        new("infobar",
        [
            C("enable", true, "ShowInfoBars"), G("panels"),
            C("content3d", true, indent: 1), C("protection", true, indent: 1), C("broken", true, indent: 1),
            C("layer", true, indent: 1), C("signature", true, indent: 1), C("edgeboxes", true, indent: 1),
            C("legacymedia", true, indent: 1), C("form", true, indent: 1), C("purview", true, indent: 1),
            C("pdfa", true, indent: 1), C("protectedfeatures", true, indent: 1), C("redaction", true, indent: 1),
            C("sharepoint", true, indent: 1), C("signinitials", true, indent: 1),
            C("signedversion", true, indent: 1), C("alteration", true, indent: 1),
            B("reset"),
        ]),
        new("forms",
        [
            G("general"),
            C("autocalc", true), C("focusrect", true), C("overflow", true),
            G("highlight"),
            C("highlightonopen", false, "HighlightFields"), C("requiredonly", false), C("hoverborder", true),
            B("fillcolor"), B("bordercolor"), B("hovercolor"),
            Ch("scope", "selected", ["all", "selected"]),
            C("combo", true, indent: 1), C("check", true, indent: 1), C("list", true, indent: 1),
            C("push", false, indent: 1), C("radio", true, indent: 1), C("sig", true, indent: 1),
            C("text", true, indent: 1), C("barcode", false, indent: 1),
        ]),
        new("fullscreen",
        [
            G("general"),
            Ch("docrequest", "ask", ["ask", "allow", "defer"]),
            Ch("monitor", "current", ["current", "bestcolors", "widest", "tallest", "biggest", "primary"]),
            C("stayawake", true),
            G("navigation"),
            C("esc", true), C("loop", false), C("autoadvance", false),
            N("autoadvancesec", 5, 1, 3600, unit: "s", indent: 1), C("presentation", true),
            C("navbar", true, "FullScreenNavBar"), C("keepzoom", false),
            G("appearance"),
            Ch("background", "#000000", ["#000000", "#3a3a3a", "#ffffff"], "FullScreenBackground"),
            C("solidbg", false), Ch("cursor", "hide", ["hide", "visible", "hidden"]), C("pageborder", true),
            G("transition"),
            C("alwaysdefault", false), Ch("deftransition", "replace", ["blinds", "box", "comb", "cover", "dissolve", "fade", "flyin", "flyout", "glitter", "push", "random", "replace", "split", "uncover", "wipe"]),
        ]),
        new("identity",
        [
            G("identity"),
            T("login", ""),
            T("name", "", "Author"),
            T("title", ""),
            T("org", "", "IdentityOrg"),
            T("orgunit", ""),
            T("email", "", "IdentityEmail"),
            C("activedirectory", false),
            Note("note"),
        ]),
        new("javascript",
        [
            G("js"),
            Ch("docjs", "enable", ["disable", "ask", "enable"]),
            G("jssecurity"),
            C("globalpolicy", true), C("restrictredaction", true),
            G("console"),
            C("enableconsole", true), C("consoleonerrors", false), C("syntaxhl", true),
            Ch("consolefont", "consolas", ["consolas", "cascadia", "couriernew", "lucidaconsole"]),
            N("consolefontsize", 10, 6, 72, unit: "pt"),
            G("editor"),
            C("wordwrap", false), C("linenumbers", true),
        ]),
        new("languages",
        [
            Ch("language", "de", ["de", "en"], "Language"),
            B("setdefault"),
            B("more"),
            Note("note"),
        ]),
        new("launch",
        [
            G("apps"),
            B("new"), B("edit"), B("makecurrent"), B("up"), B("down"), B("remove"),
            C("hidedetected", false),
        ]),
        new("measurement",
        [
            G("unitsrulers"),
            Ch("units", "pt", ["pt", "in", "cm", "mm"], "Units"),
            C("rulers", false), C("fractions", true, indent: 1),
            N("decimals", 2, 0, 6, "MeasureDecimals"),
            G("gridguides"),
            C("guides", true), C("grid", false),
            B("guidestyle"), B("gridstyle"),
            N("gridv", 72, 1, 10000, unit: "pt"), N("gridh", 72, 1, 10000, unit: "pt"),
            N("subdiv", 4, 1, 100), N("offsettop", 0, 0, 10000, unit: "pt"), N("offsetleft", 0, 0, 10000, unit: "pt"),
            C("snap", false), B("snapopts"), B("nudge"), B("precision"), B("calibrate", "measure.calibrate"),
        ]),
        new("measurement3d",
        [
            C("modelunits", true), C("defaultunit", false),
            Ch("unit", "meters", ["points", "inches", "mm", "cm", "picas", "feet", "yards", "meters", "km", "miles", "model"], indent: 1),
            N("digits", 3, 1, 10), N("fontsize", 20, 6, 96),
            B("linecolor"), B("snapcolor"),
            Ch("angular", "degrees", ["degrees", "radians"]), Ch("circular", "radius", ["radius", "diameter"]),
            C("showcircle", false),
        ]),
        new("multimedia3d",
        [
            C("enable", false),
            G("renderer"),
            Ch("pmimode", "content", ["content", "front", "zbuffer"]),
            Ch("antialias", "x4", ["none", "x2", "x4", "x8", "x16"]),
            C("doubleside", false), C("crosshairs", false),
            G("tool"),
            Ch("toolbar", "annotation", ["annotation", "shown", "hidden"]), B("highlightcolor"), C("axes", true),
            G("brep"),
            Ch("uncompressed", "breptess", ["tess", "brep", "breptess", "tessbrep"]),
            Ch("compressed", "tessbrep", ["tess", "brep", "breptess", "tessbrep"]),
        ]),
        new("ocr",
        [
            G("engine"),
            Ch("engineselect", "default", ["default"]),
            B("addlangs"),
        ]),
        new("performance",
        [
            G("cache"),
            Ch("cachemode", "percent", ["percent", "mb"]),
            Ch("cachepercent", "auto", ["auto", "p10", "p25", "p50", "p75"], indent: 1),
            N("cachemb", 250, 100, 4096, "PageCacheMb", "MB", 1),
            Ch("lifespan", "auto", ["auto", "m10", "m30", "h1", "h5", "h12", "d1", "d7", "max"]),
            C("nodiskcache", false),
            G("threads"),
            Ch("renderthreads", "auto", ["auto", "t1", "t2", "t4", "t8", "t16"]),
            Ch("thumbthreads", "auto", ["auto", "t1", "t2", "t4", "t8", "t16"]),
            Ch("workthreads", "auto", ["auto", "t1", "t2", "t4", "t8", "t16"]),
        ]),
        new("places",
        [
            G("safety"),
            Ch("deleteonexit", "no", ["no", "all", "newonly"]), Ch("historyaction", "ask", ["ask", "delete", "keep"]),
            B("cookies"),
        ]),
        new("plugins",
        [
            G("info"),
            B("enable"), B("setup"), B("more"),
            G("details"),
            T("filename", ""), T("description", ""), T("legal", ""), T("copyright", ""),
            Note("restart"),
        ]),
        new("print",
        [
            Ch("engine", "auto", ["auto", "gdi", "gdiplus"]),
            G("engines"),
            B("add"), B("edit"), B("delete"), B("removeall"),
            C("isolation", false),
        ]),
        new("scanner",
        [
            Ch("preset", "custom", ["custom"]),
            G("params"),
            Ch("scanner", "default", ["default"]),
            B("twain"),
            Ch("transfer", "native", ["native", "memory", "file"]),
            C("nativeui", false),
            Ch("colormode", "color", ["bw", "gray", "color"]),
            Ch("resolution", "dpi300", ["dpi150", "dpi200", "dpi300", "dpi600"]),
            T("papersize", ""), B("papersetup"),
            Ch("source", "flatbed", ["flatbed", "feeder"]),
            Ch("sides", "single", ["single", "duplex"]),
            Ch("morepages", "no", ["no", "ask", "auto"]),
            N("waitsec", 5, 0, 600, unit: "s", indent: 1),
            C("propsbefore", false), C("insertafter", false),
            B("insertopts"),
            Note("note"),
            B("scan", "convert.scan"),
        ]),
        new("searchproviders",
        [
            G("providers"),
            B("new"), B("edit"), B("makecurrent"), B("up"), B("down"), B("remove"),
            C("turnoff", false), C("icons", true),
        ]),
        new("security",
        [
            G("opening"),
            Ch("openfile", "list", ["list", "prevent", "allow", "allowpdf"]),
            Ch("openattach", "allowpdf", ["list", "prevent", "allow", "allowpdf"]),
            Ch("opensite", "list", ["list", "prevent", "allow", "allowpdf"]),
            C("linksask", true, "OpenLinksAsk", 1),
            Ch("alteration", "block", ["none", "notify", "block"]),
            G("trusted"),
            B("add"), B("edit"), B("up"), B("down"), B("remove"),
            Note("note"),
            B("policies", "security.policies"),
        ]),
        new("sendmail",
        [
            G("methods"),
            Ch("method", "client", ["client", "local", "eml"]),
            B("new"), B("edit"), B("makecurrent"), B("up"), B("down"), B("remove"),
            G("options"),
            T("subject", "%[FileName]"),
            C("packattachments", false),
            Note("note"),
        ]),
        new("sharepoint",
        [
            G("docs"),
            Ch("notcheckedout", "open", ["open", "checkout", "ask"]),
            C("notcheckedoutro", true, indent: 1),
            Note("otheruser"),
            C("otherwarn", false, indent: 1), C("otherro", true, indent: 1),
            Note("nowrite"),
            C("nowritewarn", false, indent: 1), C("nowritero", true, indent: 1),
            Ch("serverchanged", "ask", ["cancel", "overwrite", "ask"]),
            Ch("onsave", "checkinkeep", ["checkin", "checkinkeep", "keep", "ask"]),
            Ch("closechanged", "ask", ["checkin", "checkinkeep", "keep", "ask"]),
            Ch("closeunchanged", "discard", ["discard", "keep", "ask"]),
            Ch("checkintype", "major", ["minor", "major", "overwrite"]),
            T("checkincomment", ""),
            C("hidden", false), B("reset"), B("advanced"), C("modernapi", false),
        ]),
        new("signatures",
        [
            G("creation"),
            B("creationmore"), B("freesign", "freesign.manage"),
            G("verification"),
            B("verificationmore"),
            T("tsa", "http://timestamp.digicert.com", "TimestampUrl"),
            G("ids"),
            B("idsmore", "sign.ids"),
            G("saving"),
            C("saveas", true),
            Ch("external", "local", ["local", "external"]),
            Note("legal"),
        ]),
        new("snapshot",
        [
            G("copying"),
            C("usedpi", false), N("dpi", 150, 72, 600, "SnapshotDpi", "dpi", 1), C("grayscale", false),
            C("autocopy", true), Ch("selectall", "wholepage", ["wholepage", "visible"]),
            G("notify"),
            C("sound", true), C("flash", true),
        ]),
        new("speech",
        [
            Ch("engine", "auto", ["auto", "runtime", "sapi"]),
            C("defvolume", true), N("volume", 100, 0, 100, unit: "%", indent: 1),
            C("defvoice", true), C("defpitch", true), N("pitch", 0, -10, 10, indent: 1),
            C("defrate", true), N("rate", 1.0, 0.5, 3.0, "ReadAloudRate", "x", 1),
            T("testtext", "Zwölf Boxkämpfer jagen Viktor quer über den großen Sylter Deich."),
            B("readaloud"),
            C("readfields", true), C("readcomments", true),
            C("hlwords", true), C("hlsentences", true), C("autoscroll", true),
        ]),
        new("tools",
        [
            G("default"),
            Ch("defaulttool", "tool.hand", ["tool.hand", "tool.selecttext"], "DefaultTool"),
            C("rememberlast", false), C("keepcurrent", false), Note("keepselected"),
            G("links"),
            Ch("activatelinks", "click", ["click", "ctrlclick", "dblclick"]),
            C("middleautoscroll", false),
        ]),
    };
}
#endregion
