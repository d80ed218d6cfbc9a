namespace RalroVia.App;

/// <summary>The application log, app.log in the user's data folder (read back by the diagnostics).</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string m) => Write("INFO", m);
    public static void Error(string m) => Write("ERROR", m);

    private static void Write(string level, string m)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {m}{Environment.NewLine}";
        System.Diagnostics.Debug.Write(line);
        lock (Gate)
        {
            try
            {
                var path = AppPaths.File("app.log");
                // The log is cut back to its newer half once it passes 1 MB.
                if (File.Exists(path) && new FileInfo(path).Length > 1 << 20)
                {
                    var lines = File.ReadAllLines(path);
                    File.WriteAllLines(path, lines[(lines.Length / 2)..]);
                }
                File.AppendAllText(path, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { System.Diagnostics.Debug.WriteLine(e.Message); }
        }
    }
}
