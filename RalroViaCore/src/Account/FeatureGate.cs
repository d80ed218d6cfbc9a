/*
 * Maps command ids to the lowest Edition that unlocks them, using two fixed sets. Allowed relies
 * on the enum order Free < Standard < Pro, so a higher edition passes every lower check. Badge
 * gives "PRO" or "STD" only for a command the given edition cannot use, and null otherwise. The
 * lookups are exact and case-sensitive, so an id spelled differently counts as free.
 */
namespace RalroVia.Core.Account;

/// <summary>Welche Edition ein Befehl braucht. Befehle, die in keiner Liste stehen, sind frei.</summary>
public static class FeatureGate
{
    /// <summary>
    /// Commands unlocked by Standard, and by Pro through the enum ordering.
    /// </summary>
    static readonly HashSet<string> StandardOnly = new()
    {
        "tool.edittext", "tool.editobjects", "editobj.all", "editobj.text", "editobj.images", "editobj.shapes",
        "add.menu", "add.text", "add.image", "add.rect", "add.ellipse", "add.line", "add.qr",
        "tool.link", "links.urls",
        "marks.watermark", "marks.watermark.add", "marks.background", "marks.background.add",
        "marks.headerfooter", "marks.headerfooter.add", "marks.numberpages",
        "pages.crop", "pages.cropmenu", "pages.resize", "pages.margins",
        "security.password", "security.policies", "file.saveoptimized", "convert.optimize",
        "export.images", "export.word", "export.text", "convert.scan", "convert.fromimages",
        "pages.insertscan", "pages.insertimages",
        "bm.fromtext", "bm.everyn", "bm.fromhighlights", "bm.importtext", "bm.exporttext", "bm.buildtoc", "bm.changezoom",
        "tpl.invoice", "tpl.offer", "tpl.delivery", "tpl.order", "tpl.letter", "tpl.receipt",
    };

    /// <summary>
    /// Commands unlocked only by Pro.
    /// </summary>
    static readonly HashSet<string> ProOnly = new()
    {
        "ocr.pages", "ocr.deskew", "ocr.enhance", "tool.redact", "redact.apply", "redact.find", "redact.text", "redact.sanitize",
        "sign.document", "sign.place", "sign.timestamp", "tool.selectfields", "field.text", "field.button", "field.check",
        "field.radio", "field.list", "field.dropdown", "field.signature", "field.barcode", "field.date", "field.image", "form.calculate", "form.identify",
        "review.compare", "marks.bates", "marks.bates.add", "marks.bates.multi", "export.attachments",
        "tpl.einvoice", "export.excel", "export.ppt",
    };

    /// <summary>Die Edition, die der Befehl braucht; unbekannte Befehle sind frei.</summary>
    public static Edition Required(string commandId)
    {
        // The Pro set is checked first, so an id in both sets would require Pro.
        if (ProOnly.Contains(commandId)) return Edition.Pro;
        if (StandardOnly.Contains(commandId)) return Edition.Standard;
        // Any id in neither set, including an unknown one, needs no edition.
        return Edition.Free;
    }

    /// <summary>Is <paramref name="have"/> high enough for this point.</summary>
    public static bool Allowed(string commandId, Edition have) => have >= Required(commandId);

    /// <summary>Short badge for a point the edition does not cover, or null.</summary>
    public static string? Badge(string commandId, Edition have)
        => Allowed(commandId, have) ? null : Required(commandId) == Edition.Pro ? "PRO" : "STD";
}
