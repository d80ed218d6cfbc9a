/*
 * Immutable record grouping the document data, totals, labels, footer lines and number text, plus
 * an optional logo and accent.
 */
using System.Collections.Generic;

namespace RalroVia.Core.Templates;

/// <summary>
/// Logo and Accent default to null, so callers can leave them out.
/// </summary>
public sealed record RenderInput(
    DocData Doc,
    Totals Totals,
    PdfLabels Labels,
    IReadOnlyList<string> Footer,
    string NumberText,
    byte[]? Logo = null,
    string? Accent = null
);
