namespace RalroVia.App;

/// <summary>Short names for the string table (<see cref="Localization"/>).</summary>
public static class L
{
    public static string T(string key) => Localization.Translate(key);
    public static string T(string key, params object[] args) => Localization.FormatText(key, args);
    public static string F(string key, params object[] args) => Localization.FormatText(key, args);
    /// <summary>A button caption: the translated text.</summary>
    public static string Cm(string key) => Localization.Translate(key);
    public static string English(string key) => Localization.English(key);
    public static string Language => Localization.Language;
}
