using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Forms;

/// <summary>One field group (shared fields share the name and the value).</summary>
public sealed record FieldEntry(
    string Name,
    FieldKind Kind,
    string Value,
    IReadOnlyList<FieldWidget> Widgets,
    FieldSpec Spec)
{
    /// <summary>
    /// Reports the first widget's page, or -1 when the group has no widgets, so callers must check
    /// for -1 before indexing pages.
    /// </summary>
    public int Page => Widgets.Count > 0 ? Widgets[0].Page : -1;
    /// <summary>
    /// Falls back to the default rectangle when there are no widgets.
    /// </summary>
    public RectD Rect => Widgets.Count > 0 ? Widgets[0].Rect : default;
}
