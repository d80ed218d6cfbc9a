namespace RalroVia.Core.Model;

/// <summary>
/// Tool mode model: which tool is current, what it returns to,
/// per-tool keep-selected and exclusive switches.
///
/// Pure state + rules, no UI.
/// </summary>
public sealed class ToolModel
{
    // Tools that create nothing.
    public static readonly HashSet<string> NonCreating =
    [
        "tool.hand", "tool.selecttext", "tool.selectcomments", "tool.snapshot", "tool.zoom",
        "tool.loupe", "tool.edittext", "tool.editobjects", "tool.selectfields", "tool.eraser",
    ];

    /// <summary>Creation tools: tool.*, field.* and add.* ids outside <see cref="NonCreating"/>.</summary>
    public static bool IsCreationTool(string id)
        => !NonCreating.Contains(id) && (id.StartsWith("tool.", StringComparison.Ordinal)
                                         || id.StartsWith("field.", StringComparison.Ordinal)
                                         || id.StartsWith("add.", StringComparison.Ordinal));

    private readonly Dictionary<string, bool> _keep;
    private readonly Dictionary<string, bool> _exclusive;

    public ToolModel(string defaultTool = "tool.hand",
                     Dictionary<string, bool>? keepSelected = null,
                     Dictionary<string, bool>? exclusive = null)
    {
        Default = defaultTool;
        _current = defaultTool;
        _keep = keepSelected ?? [];
        _exclusive = exclusive ?? [];
    }

    public string Default { get; set; }
    public string Current => _current;
    public bool IsDefault => _current == Default;

    /// <summary>Fires on change only.</summary>
    public event Action<string>? Changed;

    /// <summary>Switches to a tool directly.</summary>
    public void Select(string id)
    {
        // Re-selecting the current tool raises no Changed event.
        if (id == _current) return;
        _current = id;
        Changed?.Invoke(id);
    }

    /// <summary>Object created — creation tools drop back to the default unless keep-selected is on.</summary>
    public void ObjectCreated(string toolId)
    {
        // A creation from a tool that is no longer current is ignored.
        if (toolId == _current && !KeepSelected(toolId)) Select(Default);
    }

    /// <summary>
    /// Whether a press on an existing comment selects it instead of starting a drag or a marquee:
    /// with the hand and comment-select tools, and with creation tools that are not exclusive.
    /// </summary>
    public bool PressSelectsExisting(string toolId, bool hitsComment)
        => hitsComment && (toolId == "tool.hand" || toolId == "tool.selectcomments"
                        || (IsCreationTool(toolId) && !Exclusive(toolId)));

    /// <summary>
    /// Non-creation tools always keep selected; creation tools keep selected unless an override
    /// says false.
    /// </summary>
    public bool KeepSelected(string id) => !IsCreationTool(id) || (_keep.TryGetValue(id, out bool v) ? v : true);
    /// <summary>
    /// Exclusive defaults to false and never applies to non-creation tools.
    /// </summary>
    public bool Exclusive(string id) => IsCreationTool(id) && _exclusive.TryGetValue(id, out bool v) && v;

    public void SetKeepSelected(string id, bool on) => _keep[id] = on;
    public void SetExclusive(string id, bool on) => _exclusive[id] = on;
    /// <summary>
    /// Toggling writes an explicit override, even for tools whose effective value came from the
    /// default.
    /// </summary>
    public void ToggleKeepSelected(string id) => _keep[id] = !KeepSelected(id);
    public void ToggleExclusive(string id) => _exclusive[id] = !Exclusive(id);
    public IReadOnlyDictionary<string, bool> KeepSelectedOverrides => _keep;
    public IReadOnlyDictionary<string, bool> ExclusiveOverrides => _exclusive;

    /// <summary>
    /// Escape, one step at a time: end text editing → leave a creation tool →
    /// deselect → return to the default tool.
    /// </summary>
    public EscapeStep Escape(bool editingText, bool hasSelection)
    {
        if (editingText) return EscapeStep.LeftTextEditing;
        // A creation tool is left before any selection is cleared, and each call takes one step
        // only.
        if (IsCreationTool(_current)) { Select(Default); return EscapeStep.ReturnedToDefaultTool; }
        if (hasSelection) return EscapeStep.Deselected;
        if (!IsDefault) { Select(Default); return EscapeStep.ReturnedToDefaultTool; }
        return EscapeStep.None;
    }

    private string _current;
}
