using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RalroVia.App.Features;

/// <summary>Installation des ausführenden Programms, aber keine Bezeichnung als Standard-App: Windows 10/11 geben
/// die Standard-App für .pdf nur nach Bestätigung durch den Nutzer frei. Das Programm bietet diesen Schritt an und
/// öffnet danach die Windows-Einstellungsseite „Standard-Apps“, verändert aber keine UserChoice-Einträge selbst.</summary>
public static class Installer
{
    public const string ProgId = "TALMERIO.PDFEditor.pdf";
    public const string AppName = "RALROVIA Editor";

    /// <summary>
    /// Build 22000 is the first Windows 11 build; older systems get the general page without the
    /// app filter.
    /// </summary>
    public static string DefaultAppsUri
        => Environment.OSVersion.Version.Build < 22000
            ? "ms-settings:defaultapps"
            : "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName);

    const string CapabilitiesKey = @"Software\TALMERIO\PDFEditor\Capabilities";

    /// <summary>Programm-ID, die am pdf-Dateityp eingetragen ist (Windows 11 prüft zusätzlich einen von der Shell
    /// geschützten UserChoice-Hash, der sich per Registrierung nicht ersetzen lässt).</summary>
    public static string? CurrentPdfDefault()
    {
        try
        {
            // Only the per-user choice is read; a missing key yields null, which IsPdfDefault
            // treats as not default.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
            return k?.GetValue("ProgId") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return null; }
    }

    public static bool IsPdfDefault()
    {
        var p = CurrentPdfDefault();
        // The choice may name either the ProgId or the Applications entry, depending on how the
        // user picked the app.
        return p is not null && (p == ProgId || p.Equals(@"Applications\RalroVia.exe", StringComparison.OrdinalIgnoreCase));
    }

    public static void RegisterPdf()
    {
        // ProcessPath can be null, so a path in the app folder is built instead.
        var exe = Environment.ProcessPath ?? Path.Combine(AppPaths.AppDir, "RalroVia.exe");
        var icon = Path.Combine(AppPaths.AppDir, "Assets", "app.ico");
        // %1 is quoted so paths with spaces reach the program as one argument.
        var cmd = $"\"{exe}\" \"%1\"";
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            k.SetValue("", "PDF-Dokument");
            k.SetValue("FriendlyTypeName", "PDF-Dokument (RALROVIA Editor)");
            using (var d = k.CreateSubKey("DefaultIcon")) { d.SetValue("", icon); }
            using var c = k.CreateSubKey(@"shell\open\command");
            c.SetValue("", cmd);
        }
        using (var w = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
        { w.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None); }
        using (var a = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\RalroVia.exe"))
        {
            a.SetValue("FriendlyAppName", AppName);
            using (var s = a.CreateSubKey("SupportedTypes")) { s.SetValue(".pdf", ""); }
            using var c = a.CreateSubKey(@"shell\open\command");
            c.SetValue("", cmd);
        }
        // Capabilities plus the RegisteredApplications entry below are what make the app appear on
        // the Default Apps page under AppName.
        using (var c = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
        {
            c.SetValue("ApplicationName", AppName);
            c.SetValue("ApplicationDescription", "PDF-Dokumente ansehen, kommentieren, bearbeiten und signieren");
            c.SetValue("ApplicationIcon", icon + ",0");
            using var f = c.CreateSubKey("FileAssociations");
            f.SetValue(".pdf", ProgId);
        }
        using (var r = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        { r.SetValue(AppName, CapabilitiesKey); }
        // Tells the shell that file associations changed so Explorer picks up the new entries
        // without a restart.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>Windows erlaubt das Setzen der Standard-App nur über die Systemseite.</summary>
    public static async Task OpenDefaultAppsPage()
    {
        // Registration failure is only logged; the settings page still opens.
        try { RegisterPdf(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { Log.Error("register pdf: " + ex.Message); }
        await Windows.System.Launcher.LaunchUriAsync(new Uri(DefaultAppsUri));
    }

    /// <summary>Nach dem Start: wer das Programm startet, will oft damit arbeiten – der Hinweis erscheint deshalb beim
    /// ersten Mal direkt, ein zweites Mal ab fünf geöffneten PDFs. Nach zwei Hinweisen ist Schluss.</summary>
    public static void MaybeAskDefault(MainWindow w)
    {
        var s = Settings.Current;
        // The counter is saved before the bar is shown, so a crash or close afterwards still
        // counts as asked.
        if (s.DefaultPdfNeverAsk || s.DefaultPdfAsked >= 2 || IsPdfDefault()) { return; }
        // First ask on any start; the second only after at least five PDFs have been opened.
        var due = s.DefaultPdfAsked == 0 || (s.DefaultPdfAsked == 1 && s.PdfsOpened >= 5);
        if (!due) { return; }
        s.DefaultPdfAsked++;
        Settings.Save();
        w.ShowDefaultAppBar();
    }
}
