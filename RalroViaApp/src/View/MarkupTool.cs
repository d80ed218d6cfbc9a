/*
 * Turns a text selection into markup annotations. Pointer input is forwarded to an embedded
 * SelectTextTool, and on release its selected quads become one annotation spec per page that has
 * quads, all committed in one call. The subtype comes from the constructor, while the subject
 * label is picked from the tool id.
 */
using Microsoft.UI.Input;
using RalroVia.Core.Annotations;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>Highlight, underline, strikeout and squiggly over the selected text (REQ-009): a text selection
/// rectangle converted into the text quads of a markup annotation (REQ-011).</summary>
public sealed class MarkupTool(string id, IAnnotHost host, AnnotSubtype type) : AnnotToolBase(id, host)
{
    private readonly AnnotSubtype _type = type;
    private readonly SelectTextTool _sel = new();

    public override InputSystemCursorShape Cursor => InputSystemCursorShape.IBeam;

    protected override void OnAttach() => _sel.Attach(View);

    public override void Detach()
    {
        _sel.Detach();
        base.Detach();
    }

    public override bool Pressed(PagePointer p) => _sel.Pressed(p);
    public override void Moved(PagePointer p) => _sel.Moved(p);
    public override void Hover(PagePointer p) => _sel.Hover(p);

    public override void Released(PagePointer p)
    {
        _sel.Released(p);
        var quads = _sel.SelectedQuads();
        // The selection is cleared once its quads are copied out, so the next press starts from an
        // empty selection.
        _sel.Clear();
        if (quads.Count == 0 || quads.All(q => q.Quads.Count == 0))
            return;
        // Line breaks are flattened to spaces for Contents, so "a\r\nb" becomes "a b"; an
        // unrecognised tool id falls back to the highlight subject.
        var specs = quads.Where(q => q.Quads.Count > 0).Select(q => Base(_type, q.Page) with
        {
            Quads = q.Quads, Interior = null,
            Contents = q.Text.Replace("\r\n", " ").Replace('\n', ' ').Trim(),
            Subject = L.T(ToolId switch { "tool.underline" => "cmd.tool.underline", "tool.strikeout" => "cmd.tool.strikeout", "tool.squiggly" => "cmd.tool.squiggly", _ => "cmd.tool.highlight" }),
        }).ToArray();
        CommitAsync(specs);
    }
}
