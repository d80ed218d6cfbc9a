namespace RalroVia.Core.Pdfium;

/// <summary>
/// Coordinates are in PDF page space with y pointing up, the same space Y on a bookmark uses.
/// </summary>
public readonly record struct PointD(double X, double Y);

/// <summary>
/// Metadata for a single page annotation. Produced by
/// <see cref="PdfiumDocument.InspectAnnotations"/>.
/// </summary>
public sealed class AnnotInfo
{
    public int Page { get; init; }
    /// <summary>
    /// Index within this page's annotation list; InReplyTo and PopupParent refer to the same
    /// numbering, so they are only meaningful together with Page.
    /// </summary>
    public int Index { get; init; }
    public AnnotSubtype Subtype { get; init; }
    public RectD Rect { get; init; }
    public uint Color { get; init; }
    public uint InteriorColor { get; init; }
    /// <summary>
    /// Annotation /F flags, separate from the form field flags on FieldInfo.
    /// </summary>
    public int Flags { get; init; }
    public string Contents { get; init; } = "";
    public string Author { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Modified { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public string State { get; init; } = "";
    public string StateModel { get; init; } = "";
    public string Intent { get; init; } = "";
    /// <summary>
    /// Defaults to fully opaque when the annotation gives no opacity.
    /// </summary>
    public float Opacity { get; init; } = 1f;
    public float BorderWidth { get; init; } = 1f;
    /// <summary>
    /// Each quad is stored as its bounding rectangle; for text markup there is one entry per marked
    /// line or span.
    /// </summary>
    public List<RectD> Quads { get; init; } = new();
    /// <summary>
    /// Null unless the annotation is a line annotation; LineEnd follows the same rule.
    /// </summary>
    public PointD? LineStart { get; init; }
    public PointD? LineEnd { get; init; }
    /// <summary>
    /// One inner list per ink stroke, so an empty outer list means no strokes, not one empty
    /// stroke.
    /// </summary>
    public List<List<PointD>> Ink { get; init; } = new();
    public List<PointD> Vertices { get; init; } = new();

    /// <summary>
    /// Reply-To index (the annotation in THIS page replying), −1 if root.
    /// </summary>
    public int InReplyTo { get; init; } = -1;
    /// <summary>
    /// Parent popup index linked via reply structure (inverse lookup),
    /// −1 if none.
    /// </summary>
    public int PopupParent { get; init; } = -1;

    /// <summary>True for annotation subtypes that carry comment semantics.</summary>
    public bool IsMarkup => Subtype is not AnnotSubtype.Unknown and not AnnotSubtype.Link
                                   and not AnnotSubtype.Popup and not AnnotSubtype.Widget;

    /// <summary>True if /F Hidden bit (1 &lt;&lt; 1) is set.</summary>
    public bool Hidden => (Flags & (1 << 1)) != 0;
}

/// <summary>
/// Metadata for a single AcroForm widget. Produced by
/// <see cref="PdfiumDocument.InspectFields"/>.
/// </summary>
public sealed class FieldInfo
{
    public int Page { get; init; }
    public int AnnotIndex { get; init; }
    public FieldType Type { get; init; }
    public string Name { get; init; } = "";
    public string AlternateName { get; init; } = "";
    public string Value { get; init; } = "";
    public List<string> Options { get; init; } = new();
    /// <summary>
    /// Indexes into Options, not values; empty when nothing is selected.
    /// </summary>
    public List<int> Selected { get; init; } = new();
    public int Flags { get; init; }
    public RectD Rect { get; init; }
    /// <summary>For checkbox/radio: the export value reported by FPDF_FORMCONTROL.</summary>
    public string ExportValue { get; init; } = "";
    /// <summary>For checkbox-like widgets, whether this widget currently has the checked state.</summary>
    public bool Checked { get; init; }
    /// <summary>For checkbox/radio: the shared widget group index reported by FPDF_FORMCONTROL.</summary>
    public int ControlIndex { get; init; }
    /// <summary>For combo: the JavaScript calculate action, if present.</summary>
    public string CalculateScript { get; init; } = "";

    /// <summary>
    /// Bit 1 of the field flags; Required below tests bit 2 and Multiline bit 13, all counted from
    /// 1 as the PDF field-flag table numbers them.
    /// </summary>
    public bool ReadOnly => (Flags & (1 << 0)) != 0;
    public bool Required  => (Flags & (1 << 1)) != 0;
    public bool Multiline => (Flags & (1 << 12)) != 0;
}

/// <summary>
/// Hierarchical bookmark node extracted from the document outline.
/// </summary>
public sealed class BookmarkNode
{
    public string Title { get; set; } = "";
    /// <summary>Destination page, or -1 if not a local-page destination (URI, launch, etc.).</summary>
    public int PageIndex { get; set; } = -1;
    /// <summary>Y-coordinate at destination top (PDF page space, y up); null = bookmark target top.</summary>
    public double? Y { get; set; }
    /// <summary>Action URI, if this bookmark opens a URL.</summary>
    public string Uri { get; set; } = "";
    /// <summary>Whether the outline expanded this node by default (FPDF_BOOKMARK_GetCount > 0).</summary>
    public bool Open { get; set; }
    /// <summary>
    /// Children keep outline order; a node with no children is a leaf whatever Open says.
    /// </summary>
    public List<BookmarkNode> Children { get; } = new();
}

/// <summary>
/// External link extracted from a page, with document destination if not a URI.
/// </summary>
public sealed record LinkInfo(
    int PageIndex, RectD Rect,
    int DestPage, double? DestY, string Uri,
    int AnnotIndex);
