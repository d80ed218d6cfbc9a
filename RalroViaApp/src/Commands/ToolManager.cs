using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Model;

namespace RalroVia.App.Commands;

/// <summary>
/// Hosts the core's ToolModel: the active tool is installed on every view of each
/// open document, tools report a finished object through Done, and Model.Changed
/// re-applies the tool everywhere.
/// </summary>
public sealed class ToolManager
{
    /// <summary>The default tool preference (hand or selecttext).</summary>
    public static string DefaultTool => Settings.Current.DefaultTool == "tool.selecttext" ? "tool.selecttext" : "tool.hand";

    /// <summary>
    /// One static model is shared by every ToolManager. It starts from the saved default tool and
    /// the saved per-tool override maps.
    /// </summary>
    public static ToolModel Model { get; } = new(DefaultTool,
        Settings.Current.ToolKeepSelected, Settings.Current.ToolExclusive);

    /// <summary>
    /// Maps a tool id to a factory, which is called once per view each time the tool is applied.
    /// </summary>
    private readonly Dictionary<string, Func<ViewTool>> _factories = new();
    /// <summary>
    /// Ids of tools that create annotations. Applying one of these leaves the selection handles in
    /// place.
    /// </summary>
    private readonly HashSet<string> _annotTools = new();
    private readonly MainWindow w;

    public ToolManager(MainWindow window)
    {
        w = window;
        // Each constructed manager adds its own handler to the shared static model, and this
        // handler is never removed.
        Model.Changed += _ =>
        {
            foreach (var tab in w.Docs)
                Apply(tab);
            w.RefreshState();
            w.Right.Refresh();
        };
    }

    /// <param name="annotTool">Whether the tool creates an annotation.</param>
    public void Register(string id, Func<ViewTool> factory, bool annotTool = false)
    {
        // Registering an id again replaces its factory. Passing annotTool false never removes an
        // earlier annotation flag.
        _factories[id] = factory;
        if (annotTool)
            _annotTools.Add(id);
    }

    public bool IsAnnotTool(string id) => _annotTools.Contains(id);

    public bool IsActive(string id) => Model.Current == id;

    /// <summary>
    /// Assumes the tab has an active view, and the ! suppresses the null check.
    /// </summary>
    public ViewTool Current(DocTab tab) => tab.ActiveView!.Tool;

    public void Select(string id)
    {
        // An unregistered id falls back to the default tool instead of failing.
        if (!_factories.ContainsKey(id))
            id = DefaultTool;
        // Re-selecting the current tool skips Model.Select, so the refresh here stands in for the
        // Changed handler. Right.Refresh is not called on this path.
        if (Model.Current == id)
        {
            // Re-selecting the active tool re-installs it without a state change,
            // so no model notification.
            foreach (var tab in w.Docs)
                Apply(tab);
            w.RefreshState();
            return;
        }
        Model.Select(id); // notifies Changed → Apply each open tab
    }

    // Installs the model's current tool on every view of the tab.
    public void Apply(DocTab tab)
    {
        var id = Model.Current;
        // If the model holds an id with no factory, the default is used. This fallback throws
        // KeyNotFoundException if the default tool itself was never registered.
        if (!_factories.TryGetValue(id, out var factory))
        {
            id = DefaultTool;
            factory = _factories[DefaultTool];
        }
        // A fresh instance is created for each view, so split views never share tool state.
        foreach (var view in tab.Views)
            view.SetTool(factory());
        // Any tool other than the selector/hand clears the selection handles.
        bool selectionTool = id is "tool.selectcomments" or "tool.hand";
        // Hand, the comment selector and annotation tools keep the selection handles. Any other
        // tool clears them on the active document, which may not be the tab passed in.
        if (!selectionTool && !IsAnnotTool(id))
            ClearSelectionAdorners();
    }

    // Tool code calls this when an annotation was created by dragging.
    public void Done(string toolId) => Model.ObjectCreated(toolId);

    public bool KeepSelected(string toolId) => Model.KeepSelected(toolId);

    public bool Exclusive(string toolId) => Model.Exclusive(toolId);

    // Flip the model and persist.
    public void ToggleKeepSelected(string toolId)
    {
        // The model is changed first so that Persist copies the new value, and the UI refreshes
        // only after the settings are saved.
        Model.ToggleKeepSelected(toolId);
        Persist();
        w.RefreshState();
        w.Right.Refresh();
    }

    public void ToggleExclusive(string toolId)
    {
        // Follows the same order as ToggleKeepSelected: model, then save, then refresh.
        Model.ToggleExclusive(toolId);
        Persist();
        w.RefreshState();
        w.Right.Refresh();
    }

    private static void Persist()
    {
        // Copies into new dictionaries, so later changes to the model do not alter the saved
        // settings object.
        Settings.Current.ToolKeepSelected = Model.KeepSelectedOverrides.ToDictionary(k => k.Key, k => k.Value);
        Settings.Current.ToolExclusive = Model.ExclusiveOverrides.ToDictionary(k => k.Key, k => k.Value);
        Settings.Save();
    }

    // Re-applied when the active doc tab changes.
    public void OnActiveChanged()
    {
        // Does nothing when no document is open.
        if (w.Active != null)
            Apply(w.Active);
    }

    // Clears the selection handles on every view of the active document.
    public void ClearSelectionAdorners()
    {
        // Only the active document is cleared. Views in background tabs keep their "annotsel"
        // decorations.
        DocTab? a = w.Active;
        if (a == null)
            return;
        foreach (DocumentView v in a.Views)
            v.ClearDecorations("annotsel");
    }
}
