/*
 * Holds the fixed item lists for context menus, the ribbon menu and page submenus as arrays of
 * command ids. A "-" entry marks a separator, and ids prefixed with '@' stand apart from the
 * dotted command ids. The arrays are shared static instances, so changing an element at run time
 * changes it for every later use.
 */
namespace RalroVia.App.Commands;

public static class ContextMenus
{
    public static readonly string[] Page =
    [
        "bm.add", "@note", "add.image", "add.qr", "-", "tool.hand", "tool.snapshot", "tool.selecttext",
        "tool.zoom", "-", "edit.cut", "edit.copy", "edit.paste", "edit.delete", "-",
        "ctx.select", "edit.deselect", "ctx.goto", "-",
        "file.print", "find.find", "find.searchpane", "fmt.properties"
    ];
    public static readonly string[] Comment =
    [
        "fmt.openpopup", "fmt.hidepopup", "fmt.resetpopup", "-",
        "edit.cut", "edit.copy", "edit.paste", "edit.delete", "-",
        "comments.flattensel", "comments.reply", "comments.locked", "comments.marked", "comments.printable", "comments.status", "comments.history", "-",
        "ctx.arrange", "@convert", "ctx.styletools", "ctx.exportsel", "-",
        "fmt.properties"
    ];
    public static readonly string[] ShapeConversions =
    [
        "comments.tomeasure", "comments.tolines", "comments.topolyline", "comments.topolygon"
    ];
    public static readonly string[] CommentPane =
    [
        "fmt.openpopup", "fmt.hidepopup", "fmt.resetpopup", "-",
        "edit.cut", "edit.copy", "comments.copytext", "comments.deletesel", "-",
        "comments.flattensel", "comments.reply", "comments.locked", "comments.marked", "comments.printable", "comments.status", "comments.history", "-",
        "ctx.arrange", "ctx.styletools", "ctx.exportsel", "-",
        "fmt.properties"
    ];
    /// <summary>
    /// TextSelection puts copy and text-markup actions first, then repeats page-level items from
    /// Page such as bookmarks, tools and search.
    /// </summary>
    public static readonly string[] TextSelection =
    [
        "edit.copy", "edit.copyrich", "edit.paste", "-",
        "textsel.highlight", "textsel.underline", "textsel.strikeout", "textsel.replace", "textsel.insert", "redact.text", "-",
        "bm.add", "@note", "tool.link", "add.image", "add.qr", "-",
        "tool.hand", "tool.snapshot", "tool.selecttext", "tool.zoom", "-",
        "ctx.goto", "file.print", "find.find", "find.searchpane", "edit.selectall", "-",
        "ctx.exportsel", "read.selection"
    ];
    public static readonly string[] DocTab =
    [
        "file.rename", "doc.move", "file.close", "doc.duplicatetab", "doc.titlestyle", "-",
        "doc.copypath", "doc.copyfile", "doc.openfolder", "doc.trash", "-",
        "file.properties"
    ];
    /// <summary>
    /// StatusBar lists the pane toggles first, then view overlays such as rulers, grid and
    /// snapping.
    /// </summary>
    public static readonly string[] StatusBar =
    [
        "pane.bookmarks", "pane.thumbnails", "pane.comments", "pane.attachments", "pane.fields", "pane.signatures", "pane.layers", "pane.content", "pane.search", "pane.properties", "-",
        "view.rulers", "view.grid", "view.pagesize", "view.snap", "-",
        "find.find", "file.properties"
    ];
    public static readonly string[] Ribbon =
    [
        "ui.customize", "ui.collapseribbon.cmd", "ui.shortcuts", "-", "pane.reset"
    ];
    /// <summary>
    /// Thumbnails carries the common page operations plus a "ctx.morepages" entry. MorePages lists
    /// further operations such as duplicate, split and merge, followed by OCR and conversion items.
    /// </summary>
    public static readonly string[] Thumbnails =
    [
        "edit.copy", "-", "@thumbselect", "pages.insert", "pages.extract", "pages.replace", "pages.delete", "pages.crop", "pages.rotate", "ctx.morepages", "-",
        "file.print", "ctx.exportpages", "-", "@thumbzoom", "-", "file.properties"
    ];
    public static readonly string[] MorePages =
    [
        "pages.duplicate", "pages.resize", "pages.margins", "pages.split", "pages.merge", "pages.swap", "pages.move", "pages.normalize", "pages.duplicates", "pages.reverse", "-", "ocr.pages",
        "convert.rasterize", "convert.recompress", "view.transitions", "marks.numberpages"
    ];
}
