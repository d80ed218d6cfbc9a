namespace RalroVia.App;

/// <summary>File paths compared as Windows does: full path, either slash, any case.</summary>
public static class PathKeys
{
    public static string Key(string path) =>
        Path.GetFullPath(path).Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
}
