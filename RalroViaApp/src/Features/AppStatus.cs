namespace RalroVia.App.Features;

/// <summary>What the print dialog reports when the job was handed to the printer.</summary>
public sealed class AppStatus(MainWindow w)
{
    public void Show(string text, StatusSeverity s) => w.Toast(text, s switch
    {
        StatusSeverity.Success => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
        StatusSeverity.Warning => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning,
        StatusSeverity.Error => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
        _ => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational,
    });
}
