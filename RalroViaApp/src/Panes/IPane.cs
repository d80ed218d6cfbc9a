using Microsoft.UI.Xaml;
using RalroVia.App.Shell;
using RalroVia.Core.Engine;

namespace RalroVia.App.Panes;

/// <summary>A side pane: the window's <see cref="PaneHost"/> shows it and passes on the active document and its changes.</summary>
public interface IPane
{
    string Id { get; }
    string Icon { get; }
    FrameworkElement View { get; }
    void SetDocument(DocTab? tab);
    void OnDocumentChanged(ChangeInfo change);
    void OnPageChanged();
    void OnShown();
}
