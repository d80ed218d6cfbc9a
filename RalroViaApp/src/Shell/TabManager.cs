using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.Core.Engine;

namespace RalroVia.App;

/// <summary>What a tab holds: an ordinary document, or the redacted copy a redaction produced.</summary>
public enum TabRole { Document, Redaction }

/// <summary>
/// The document tabs: the tab strip, the open <see cref="DocTab"/>s in strip order, the role of
/// each, and the files of closed tabs for "reopen closed".
/// </summary>
public sealed class TabManager
{
    private readonly MainWindow _w;
    private readonly Dictionary<DocTab, TabRole> _roles = new();
    private readonly Stack<string> _closed = new();

    public TabView View { get; }
    public List<DocTab> Docs { get; } = new();
    public DocTab? Active => View.SelectedItem is TabViewItem { Tag: DocTab t } ? t : null;

    /// <summary>Raised when another tab (or none) comes to the front.</summary>
    public event Action? ActiveChanged;

    public TabManager(MainWindow w)
    {
        _w = w;
        View = new TabView
        {
            IsAddTabButtonVisible = true,
            CanReorderTabs = true,
            CanDragTabs = true,
            TabWidthMode = TabViewWidthMode.Equal,
            CloseButtonOverlayMode = TabViewCloseButtonOverlayMode.OnPointerOver,
            Background = Theme.Brush("DocTabBg"),
        };
        View.AddTabButtonClick += (_, _) => _ = _w.Commands.Execute("file.open");
        View.TabCloseRequested += async (_, e) => { if (e.Tab.Tag is DocTab t) await _w.CloseTab(t, true); };
        View.SelectionChanged += (_, _) => ActiveChanged?.Invoke();
        // A tab dragged to another place in the strip moves in Docs too, so "next tab" follows the strip.
        View.TabItemsChanged += (_, _) =>
        {
            var order = View.TabItems.OfType<TabViewItem>().Select(i => i.Tag).OfType<DocTab>().ToList();
            if (order.Count == Docs.Count) { Docs.Clear(); Docs.AddRange(order); }
        };
    }

    /// <summary>
    /// Opens a session as a new tab. <paramref name="folder"/> is where the document belongs (the
    /// original's for a copy); null leaves it to its file's folder.
    /// </summary>
    public async Task<DocTab?> AddTab(PdfSession session, string? folder, TabRole role, bool background = false)
    {
        var tab = new DocTab(session) { Folder = folder };
        _roles[tab] = role;
        Docs.Add(tab);
        View.TabItems.Add(tab.Item);
        _w.Attach(tab);
        if (!background || Docs.Count == 1) Select(tab);
        if (role == TabRole.Redaction)
            tab.AddBanner(L.T("redact.copy.banner"), InfoBarSeverity.Informational);
        await _w.Cmds.AfterOpenChecks(tab);
        return tab;
    }

    public TabRole RoleOf(DocTab tab) => _roles.TryGetValue(tab, out var r) ? r : TabRole.Document;

    public void Select(DocTab tab) => View.SelectedItem = tab.Item;

    /// <summary>The next (+1) or previous (−1) tab, wrapping round at the ends.</summary>
    public void SelectNext(int delta)
    {
        if (Docs.Count == 0) return;
        var i = Active is { } a ? Docs.IndexOf(a) : 0;
        Select(Docs[((i + delta) % Docs.Count + Docs.Count) % Docs.Count]);
    }

    /// <summary>Takes the tab off the strip; with <paramref name="remember"/> its file is remembered for <see cref="PopClosed"/>.</summary>
    public void Remove(DocTab tab, bool remember)
    {
        if (remember && tab.Session.FilePath is { } p && RoleOf(tab) == TabRole.Document) _closed.Push(p);
        _roles.Remove(tab);
        Docs.Remove(tab);
        View.TabItems.Remove(tab.Item);
    }

    /// <summary>The file of the most recently closed tab that still exists and is not open, or null.</summary>
    public string? PopClosed()
    {
        while (_closed.Count > 0)
        {
            var p = _closed.Pop();
            if (File.Exists(p) && !Docs.Any(d => d.Session.FilePath is { } f && PathKeys.Key(f) == PathKeys.Key(p))) return p;
        }
        return null;
    }

    /// <summary>Puts the tabs in name order; the active tab stays active.</summary>
    public void Sort()
    {
        var active = Active;
        var sorted = Docs.OrderBy(d => d.Session.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        View.TabItems.Clear();
        Docs.Clear();
        Docs.AddRange(sorted);
        foreach (var d in sorted) View.TabItems.Add(d.Item);
        if (active != null) Select(active);
    }
}
