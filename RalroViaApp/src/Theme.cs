/*
 * Maps design-token names to light and dark hex colors and hands out one cached SolidColorBrush
 * per token, so every control asking for a token shares that brush. Apply chooses dark or light,
 * recolors each cached brush in place, sets the root element's requested theme and then raises
 * Changed. Because brushes are mutated rather than replaced, controls already built take the new
 * colors without being rebuilt.
 */
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RalroVia.App;

/// <summary>Resolved palette (light/dark) + brush factory keyed by design-token name.
/// A single root theme drives the native dark styling of every WinUI 3 system control.</summary>
public static class Theme
{
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Accepts "RRGGBB" or "AARRGGBB", with or without '#'; six digits give alpha 255, and for
    /// "#40000000" the alpha byte is 0x40 with red, green and blue 0.
    /// </summary>
    public static Color Parse(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 255, r, g, b;
        int offset = 0;
        if (hex.Length == 8) { a = Convert.ToByte(hex[..2], 16); offset = 2; }
        r = Convert.ToByte(hex.Substring(offset, 2), 16);
        g = Convert.ToByte(hex.Substring(offset + 2, 2), 16);
        b = Convert.ToByte(hex.Substring(offset + 4, 2), 16);
        return Windows.UI.Color.FromArgb(a, r, g, b);
    }

    /// <summary>
    /// Filled lazily by Brush and recolored by Apply; holds only tokens that have been requested.
    /// </summary>
    static readonly Dictionary<string, SolidColorBrush> Brushes = new();
    /// <summary>
    /// Each token pairs a light and a dark color string in the format Parse accepts; eight-digit
    /// entries carry their own alpha.
    /// </summary>
    static readonly Dictionary<string, (string Light, string Dark)> Palette = new()
    {
        ["WindowBg"] = ("#f3f3f3", "#1f2024"),
        ["TitleBg"] = ("#e9ecf1", "#18191c"),
        ["RibbonBg"] = ("#f3f4f6", "#26282c"),
        ["RibbonBody"] = ("#ffffff", "#2d2f34"),
        ["RibbonBorder"] = ("#d5d8de", "#3a3d43"),
        ["TabText"] = ("#2b2f36", "#d7dae0"),
        ["TabActiveBorder"] = ("#2f5fd0", "#4f8cff"),
        ["GroupLabel"] = ("#5c6370", "#9aa1ad"),
        ["ButtonHover"] = ("#e1ebfd", "#363a42"),
        ["ButtonPressed"] = ("#c8daf9", "#40454f"),
        ["ButtonChecked"] = ("#d3e2fb", "#3a4560"),
        ["ButtonCheckedBorder"] = ("#8eb0ec", "#5a77b8"),
        ["Text"] = ("#1f2328", "#e6e8ec"),
        ["TextMuted"] = ("#5f6672", "#9aa1ad"),
        ["TextSecondary"] = ("#4a515c", "#b8bec8"),
        ["CanvasBg"] = ("#8c9199", "#3b3e44"),
        ["PageShadow"] = ("#40000000", "#80000000"),
        ["PageBorder"] = ("#9aa0a8", "#202226"),
        ["PaneBg"] = ("#fafbfc", "#25272b"),
        ["PaneHeader"] = ("#eef0f3", "#2c2e33"),
        ["PaneBorder"] = ("#d5d8de", "#3a3d43"),
        ["StatusBg"] = ("#eceef1", "#1d1e21"),
        ["Accent"] = ("#2f5fd0", "#4f8cff"),
        ["AccentText"] = ("#ffffff", "#ffffff"),
        ["OnAccent"] = ("#ffffff", "#0b1530"),
        ["PrimaryContainer"] = ("#e3ebfb", "#1e3a70"),
        ["OnPrimaryContainer"] = ("#0b2a66", "#dce6ff"),
        ["Pro"] = ("#7a5af5", "#a08bff"),
        ["ProContainer"] = ("#efeafe", "#2e2552"),
        ["MascotBg"] = ("#eaf0fc", "#1e3a70"),
        ["CanvasEmpty"] = ("#e4e7ec", "#2a2c31"),
        ["BackstageRail"] = ("#2f5fd0", "#24479e"),
        ["BackstageRailHover"] = ("#4271dc", "#2f56b5"),
        ["BackstageRailActive"] = ("#1f4cb4", "#1b3a85"),
        ["BackstageBg"] = ("#ffffff", "#25272b"),
        ["BackstageMid"] = ("#f3f5f8", "#2b2d32"),
        ["SelectionFill"] = ("#552f6fe0", "#554f8cff"),
        ["SearchFill"] = ("#66ffc800", "#66ffc800"),
        ["SearchCurrent"] = ("#99ff8c00", "#99ff8c00"),
        ["FieldFill"] = ("#33607bd6", "#33607bd6"),
        ["Danger"] = ("#c62828", "#ff6b6b"),
        ["Success"] = ("#2e7d32","#4cc38a"),
        ["Warning"] = ("#8a5300","#f5b94f"),
        ["InfoBar"] = ("#fff6d6","#3d3820"),
        ["DocTabBg"] = ("#dfe2e7","#202226"),
        ["DocTabActive"] = ("#ffffff","#2d2f34"),
        ["Hover"] = ("#14000000","#1fffffff"),
        ["Card"] = ("#ffffff","#2d2f34"),
        ["CardBorder"] = ("#dde1e7","#3a3d43"),
        ["SurfaceNeutral"] = ("#f4f5f7","#2a2c31"),
        ["Transparent"] = ("#00000000", "#00000000"),
    };

    public static SolidColorBrush Brush(string key)
    {
        if (Brushes.TryGetValue(key, out var b)) return b;
        // An unknown key gets the same fixed color in both modes and is still cached, so Apply
        // never recolors it.
        var (l, d) = Palette.TryGetValue(key, out var p) ? p : ("#ff00ff", "#ff00ff");
        // The first request uses the mode current at that moment; later switches reach this brush
        // only through Apply.
        b = new SolidColorBrush(Parse(IsDark ? d : l));
        Brushes[key] = b;
        return b;
    }

    public static Color Color(string key) => Brush(key).Color;

    public static void Apply(string theme, FrameworkElement root)
    {
        // "system" follows the application's requested theme; any value other than "dark" or
        // "system" means light.
        IsDark = theme == "dark" || (theme == "system" && Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark);
        foreach (var (key, b) in Brushes)
            if (Palette.TryGetValue(key, out var p)) b.Color = Parse(IsDark ? p.Dark : p.Light);
        if (root != null) root.RequestedTheme = IsDark ? ElementTheme.Dark : ElementTheme.Light;
        // Raised after brushes and the root theme are updated, so handlers already see the new
        // IsDark and colors.
        Changed?.Invoke();
    }

    public static event Action? Changed;
}
