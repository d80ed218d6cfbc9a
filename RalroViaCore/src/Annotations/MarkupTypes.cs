/*
 * Lists the comment kinds the program creates, pairing each tool key with its PDF annotation
 * subtype and a German label. Icon derives an icon name from a key.
 */
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>The comment kinds the program creates, each under its tool's key ("tool.*").</summary>
public static class MarkupTypes
{
    public sealed record Kind(string Key, AnnotSubtype Subtype, string GermanLabel);

    /// <summary>
    /// The list below uses this constant as a key, so changing it also renames that entry's key and
    /// icon; Icon(Caret) yields "inserttext".
    /// </summary>
    public const string Caret = "tool.inserttext";
    public const string FileAttachment = "tool.attachfile";

    /// <summary>
    /// Built once. All fourteen keys begin with "tool.", so Icon strips that prefix from each one:
    /// "tool.pencil" becomes "pencil".
    /// </summary>
    public static IReadOnlyList<Kind> Supported { get; } =
    [
        new("tool.note", AnnotSubtype.Text, "Notiz"),
        new("tool.textbox", AnnotSubtype.FreeText, "Textfeld"),
        new("tool.highlight", AnnotSubtype.Highlight, "Hervorheben"),
        new("tool.underline", AnnotSubtype.Underline, "Unterstreichen"),
        new("tool.strikeout", AnnotSubtype.StrikeOut, "Durchstreichen"),
        new("tool.squiggly", AnnotSubtype.Squiggly, "Wellenlinie"),
        new("tool.line", AnnotSubtype.Line, "Linie"),
        new("tool.rectangle", AnnotSubtype.Square, "Rechteck"),
        new("tool.oval", AnnotSubtype.Circle, "Ellipse"),
        new("tool.polygon", AnnotSubtype.Polygon, "Polygon"),
        new("tool.polyline", AnnotSubtype.PolyLine, "Linienzug"),
        new("tool.pencil", AnnotSubtype.Ink, "Freihand"),
        new(Caret, AnnotSubtype.Caret, "Text einfügen"),
        new(FileAttachment, AnnotSubtype.FileAttachment, "Dateianhang"),
    ];

    /// <summary>The icon of a kind: its tool's name without the "tool." prefix.</summary>
    public static string Icon(string key) => key.StartsWith("tool.", StringComparison.Ordinal) ? key[5..] : key;
}
