using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace RalroVia.App;

/// <summary>
/// What the XAML compiler would generate from an App.xaml: the program has no .xaml files, so the
/// controls' resources, the XAML type information and the entry point are written here.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _controls = new();

    /// <summary>Merges the WinUI control styles (AccentButtonStyle and the rest) as App.xaml would.</summary>
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}

/// <summary>The entry point: starts the XAML application on this thread with a UI synchronisation context.</summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
