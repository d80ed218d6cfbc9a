/*
 * Records describing a comparison result: individual text changes with page numbers, texts and
 * rectangles on both sides, plus visually changed pages, page counts, and German default labels
 * for reporting.
 */
using System.Collections.Generic;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Ops;

public enum ChangeKind { Inserted, Deleted, Replaced }

/// <summary>
/// Positional order puts NewRects before OldRects, the reverse of the text parameters, so
/// positional construction must follow this order.
/// </summary>
public sealed record TextChange(ChangeKind Kind, int OldPage, int NewPage,
    string OldText, string NewText, IReadOnlyList<RectD> NewRects, IReadOnlyList<RectD> OldRects);

/// <summary>
/// More contains a {0} format placeholder for string formatting; override any label to localize.
/// </summary>
public sealed record CompareLabels(string Title = "Vergleichsergebnis", string Old = "Alt", string New = "Neu", string Pages = "Seiten", string Changes = "Textänderungen", string Inserted = "eingefügt", string Deleted = "gelöscht", string Replaced = "ersetzt", string Visual = "Seiten mit sichtbaren Unterschieden", string More = "… und {0} weitere (siehe Kommentare)", string Page = "S.", string InsertedNote = "Eingefügt", string DeletedNote = "Gelöscht", string ReplacedNote = "Ersetzt");

public sealed record CompareResult(IReadOnlyList<TextChange> Changes,
    IReadOnlyList<int> VisuallyChangedPages, int OldPages, int NewPages);
