namespace RalroVia.App;

/// <summary>Visual style of a comment.</summary>
/// <param name="Color">Main color (hex) — stroke/text.</param>
/// <param name="Fill">Fill color (hex); <c>null</c> = none.</param>
/// <param name="Width">Line width in points.</param>
/// <param name="Opacity">Overall opacity, 0..1.</param>
/// <param name="FontSize">Font size in points (text-based ones).</param>
/// <param name="FontColor">Font color (hex; text-based ones).</param>
/// <param name="Dashed">Dashed border.</param>
public sealed record CommentStyle(string Color, string? Fill, double Width, double Opacity, double FontSize = 12, string FontColor = "#000000", bool Dashed = false)
{
    /// <summary>
    /// Parsed on each access from the hex string, so a bad Color fails here rather than at
    /// construction.
    /// </summary>
    public RalroVia.Core.Content.Rgb Rgb => RalroVia.Core.Content.Rgb.FromHex(Color);
    public RalroVia.Core.Content.Rgb? FillRgb => Fill is null ? null : RalroVia.Core.Content.Rgb.FromHex(Fill);
}

/// <summary>A tool's style as the style manager shows it.</summary>
/// <param name="Transparency">0 (opaque) to 100 percent.</param>
public sealed record SavedStyle(string Color, bool? Fill, double Width, double Transparency, double FontSize);

/// <summary>Style per tool (id = "tool.*").</summary>
public static class CommentStyles
{
    /// <summary>
    /// Widths are in points and opacity runs 0..1; the measurement tools use font size 10 and the
    /// rest 12.
    /// </summary>
    private static readonly Dictionary<string, CommentStyle> Defaults = new()
    {
        ["tool.typewriter"] = new("#000000", null, 0, 1, 12),
        ["tool.textbox"] = new("#e0443e", "#ffffff", 1, 1, 12),
        ["tool.callout"] = new("#e0443e", "#ffffff", 1, 1, 12),
        ["tool.note"] = new("#ffd84d", null, 1, 1, 12),
        ["tool.attachfile"] = new("#2f6fe0", null, 1, 1, 12),
        ["tool.highlight"] = new("#ffe500", null, 1, 1, 12),
        ["tool.highlightarea"] = new("#ffe500", null, 1, 1, 12),
        ["tool.freehighlight"] = new("#ffe500", null, 12, 0.6, 12),
        ["tool.underline"] = new("#24a35a", null, 1, 1, 12),
        ["tool.strikeout"] = new("#e0443e", null, 1, 1, 12),
        ["tool.squiggly"] = new("#8b5cf6", null, 1, 1, 12),
        ["tool.inserttext"] = new("#2f6fe0", null, 1, 1, 12),
        ["tool.replacetext"] = new("#2f6fe0", null, 1, 1, 12),
        ["tool.line"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.arrow"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.rectangle"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.oval"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.polygon"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.polyline"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.cloud"] = new("#e0443e", null, 1.5, 1, 12),
        ["tool.pencil"] = new("#2f6fe0", null, 2, 1, 12),
        ["tool.distance"] = new("#e0443e", null, 1, 1, 10),
        ["tool.perimeter"] = new("#e0443e", null, 1, 1, 10),
        ["tool.area"] = new("#e0443e", "#ffd2cf", 1, 0.8, 10),
        ["tool.stamp"] = new("#c62828", null, 2, 1, 12),
        ["tool.redact"] = new("#000000", "#000000", 1, 1, 12),
        ["tool.link"] = new("#2f6fe0", null, 1, 1, 12),
    };

    /// <summary>Effective style = saved override → default → generic.</summary>
    public static CommentStyle For(string toolId)
    {
        // A missing key or a value that is not a JSON object gives null, and the default style is
        // used unchanged.
        var overrides = Settings.Current.CommentStyles[toolId] as System.Text.Json.Nodes.JsonObject;
        // Unknown tool ids fall back to red, no fill, width 1, opacity 1, font size 12.
        var def = Defaults.TryGetValue(toolId, out var d) ? d : new CommentStyle("#e0443e", null, 1, 1);
        if (overrides is null) return def;
        // A stored "fill": null clears the default fill; a missing "fill" key keeps the default,
        // so ContainsKey is needed rather than ??.
        return new CommentStyle(
            (string?)overrides["color"] ?? def.Color,
            overrides.ContainsKey("fill") ? (string?)overrides["fill"] : def.Fill,
            (double?)overrides["width"] ?? def.Width,
            (double?)overrides["opacity"] ?? def.Opacity,
            (double?)overrides["fontSize"] ?? def.FontSize,
            (string?)overrides["fontColor"] ?? def.FontColor,
            (bool?)overrides["dashed"] ?? def.Dashed);
    }

    public static void Set(string toolId, CommentStyle s)
    {
        // Every field is written, including a null fill, so For later reads the fill as explicitly
        // chosen.
        Settings.Current.CommentStyles[toolId] = new System.Text.Json.Nodes.JsonObject
        {
            ["color"] = s.Color,
            ["fill"] = s.Fill,
            ["width"] = s.Width,
            ["opacity"] = s.Opacity,
            ["fontSize"] = s.FontSize,
            ["fontColor"] = s.FontColor,
            ["dashed"] = s.Dashed,
        };
        Settings.Save();
    }

    public static void Reset(string toolId)
    {
        // Dropping the override brings back the built-in default on the next call to For.
        Settings.Current.CommentStyles.Remove(toolId);
        Settings.Save();
    }

    /// <summary>
    /// The stored style of a tool as the style manager edits it: fill on or off, and transparency in
    /// percent (0 = opaque) instead of opacity.
    /// </summary>
    public static SavedStyle Load(string toolId)
    {
        var s = For(toolId);
        return new SavedStyle(s.Color, s.Fill is not null, s.Width, Math.Round((1 - s.Opacity) * 100), s.FontSize);
    }

    /// <summary>
    /// Saves what the style manager holds. A fill that is switched on keeps the tool's fill colour, or takes
    /// the main colour when it had none; a font size of 0 keeps the stored one.
    /// </summary>
    public static void Save(string toolId, string color, bool fill, double width, double opacity, double fontSize = 0)
    {
        var cur = For(toolId);
        // The colour picker gives #AARRGGBB; the styles keep #RRGGBB.
        var hex = color.Length == 9 && color[0] == '#' ? "#" + color[3..] : color;
        Set(toolId, cur with
        {
            Color = hex,
            Fill = fill ? cur.Fill ?? hex : null,
            Width = width,
            // The parameter carries the transparency in percent, as the dialog passes it.
            Opacity = Math.Clamp((100 - opacity) / 100, 0, 1),
            FontSize = fontSize > 0 ? fontSize : cur.FontSize,
        });
    }

    /// <summary>
    /// Lists only tools with built-in defaults; ids saved through Set with other names are not
    /// included.
    /// </summary>
    public static IEnumerable<string> Tools => Defaults.Keys;
}
