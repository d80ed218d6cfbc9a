namespace RalroVia.App;

/// <summary>Where the program finds its own files and keeps the user's.</summary>
public static class AppPaths
{
    /// <summary>The install folder: Strings/&lt;lang&gt;/Resources.resw, Assets/….</summary>
    public static string AppDir => AppContext.BaseDirectory;

    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALROVIA");

    /// <summary>A file (or folder) in the user's data folder, e.g. settings.json, app.log, recovery.</summary>
    public static string File(string name)
    {
        Directory.CreateDirectory(DataDir);
        return Path.Combine(DataDir, name);
    }

    /// <summary>The program's temp folder, shared by all its runs.</summary>
    public static string Temp
    {
        get
        {
            var t = Path.Combine(Path.GetTempPath(), "RALROVIA");
            Directory.CreateDirectory(t);
            return t;
        }
    }

    private static string? _session;

    /// <summary>A temp folder of this run only; <see cref="DeleteTempSession"/> removes it on exit.</summary>
    public static string? TempSession
    {
        get
        {
            if (_session == null)
            {
                _session = Path.Combine(Temp, "session-" + Environment.ProcessId);
                Directory.CreateDirectory(_session);
            }
            return _session;
        }
    }

    public static void DeleteTempSession()
    {
        if (_session == null) return;
        try { Directory.Delete(_session, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("temp: " + e.Message); }
        _session = null;
    }
}
