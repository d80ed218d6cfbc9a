/*
 * Loads key/value string tables from per-language resw XML files under the app directory and
 * resolves a key against the active language, then German, then the key itself. Both tables start
 * empty, so Translate returns bare keys until SetLanguage has run; English keeps its own lazily
 * loaded table.
 */
using System.Globalization;
using System.Xml.Linq;

namespace RalroVia.App;

/// <summary>resw-based string table with runtime switching between German and English,
/// falling back to German, plus a separate English lookup.</summary>
public static class Localization
{
    static Dictionary<string, string> _strings = new();
    static Dictionary<string, string> _fallback = new();
    public static string Language { get; private set; } = "de";

    public static void SetLanguage(string lang)
    {
        // Any value other than "en" becomes "de", so the active table is always one of these two
        // languages.
        Language = lang == "en" ? "en" : "de";
        _strings = Load(Language);
        _fallback = Language == "de" ? _strings : Load("de");
    }

    static Dictionary<string, string> Load(string lang)
    {
        var dict = new Dictionary<string, string>();
        var path = Path.Combine(AppPaths.AppDir, "Strings", lang, "Resources.resw");
        // A missing file gives an empty table, so lookups fall through to the fallback or to the
        // key.
        if (!File.Exists(path)) return dict;
        var doc = XDocument.Load(path);
        foreach (var data in doc.Root!.Elements("data"))
        {
            var name = (string?)data.Attribute("name");
            var val = (string?)data.Element("value");
            if (name != null && val != null) dict[name] = val;
        }
        return dict;
    }

    static Dictionary<string, string>? _english;
    public static string English(string key)
    {
        // Loaded on the first call and then kept, even if SetLanguage later changes the language.
        _english ??= Language == "en" ? _strings : Load("en");
        return _english.TryGetValue(key, out var v) ? v : "";
    }

    public static string Translate(string key)
    {
        if (_strings.TryGetValue(key, out var v)) return v;
        if (_fallback.TryGetValue(key, out var f)) return f;
        return key;
    }

    public static string FormatText(string key, params object[] args)
    {
        // If the text has placeholders the arguments can't fill, e.g. "{1}" with one argument, the
        // unformatted text is returned.
        try { return string.Format(CultureInfo.CurrentCulture, Translate(key), args); }
        catch (FormatException) { return Translate(key); }
    }
}
