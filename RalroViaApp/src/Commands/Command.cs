/*
 * Describes one invocable action: its id, icon, shortcut, and delegates for running, enabling and
 * checked state. It also parses shortcut strings into key gestures. Label and tooltip text are
 * looked up on every read from keys built from Id. Shortcut strings accept both English and German
 * modifier and key names.
 */
namespace RalroVia.App.Commands;

public sealed class Command
{
    public required string Id { get; init; }
    public string Label => L.T("cmd." + Id);
    public string Icon { get; init; } = "info";
    public string? Shortcut { get; set; }
    public string? DefaultShortcut { get; init; }
    public Func<Task>? Run { get; init; }
    public Func<bool>? CanRun { get; init; }
    public Func<bool>? IsChecked { get; init; }
    public bool IsTool { get; init; }
    public string[]? Menu { get; init; }
    public bool Split { get; init; }
    public bool Later { get; init; }
    public string Tip
    {
        get
        {
            string t = Label + (string.IsNullOrEmpty(Shortcut) ? "" : " (" + Shortcut + ")");
            var d = L.T("cmd." + Id + ".tip");
            // A lookup that comes back equal to its own key counts as missing, so the description
            // line is added only when a tip text exists.
            if (d != "cmd." + Id + ".tip") t += "\n" + d;
            return Later ? t + "\n" + L.T("ui.later") : t;
        }
    }
    /// <summary>
    /// Commands marked Later are never enabled. Without a CanRun delegate, a command counts as
    /// enabled.
    /// </summary>
    public bool Enabled => !Later && (CanRun?.Invoke() ?? true);
    public KeyScope Scope { get; init; } = KeyScope.Document;
    public bool NeedsDocument { get; init; } = true;
    public string Keywords { get; init; } = "";
    /// <summary>False keeps the command out of the customize dialog's shortcut list.</summary>
    public bool Customizable { get; init; } = true;
}

public readonly record struct KeyGesture(Windows.System.VirtualKey Key, bool Ctrl, bool Shift, bool Alt)
{
    const Windows.System.VirtualKey OemPlus = (Windows.System.VirtualKey)187;
    const Windows.System.VirtualKey OemMinus = (Windows.System.VirtualKey)189;
    const Windows.System.VirtualKey Oem3 = (Windows.System.VirtualKey)192;
    const Windows.System.VirtualKey Oem7 = (Windows.System.VirtualKey)222;
    const Windows.System.VirtualKey Oem1 = (Windows.System.VirtualKey)186;
    const Windows.System.VirtualKey OemPeriod = (Windows.System.VirtualKey)190;
    const Windows.System.VirtualKey OemComma = (Windows.System.VirtualKey)188;

    /// <summary>
    /// Returns null when the final key name is not recognized. Unknown modifier names are ignored
    /// rather than rejected.
    /// </summary>
    public static KeyGesture? Parse(string s)
    {
        bool c = false, sh = false, a = false;
        var parts = s.Split('+');
        string key = parts[^1];
        // A '+' key leaves empty parts: "Ctrl++" splits into ["Ctrl","",""] and gives "+", while
        // "Num+" splits into ["Num",""] and gives "Num+". The leftover "Num" part is then skipped
        // as an unknown modifier.
        if (key.Length == 0 && parts.Length >= 2) key = parts[^2] == "Num" ? "Num+" : "+";
        foreach (var mod in parts[..^1])
            switch (mod.Trim().ToLowerInvariant())
            {
                case "ctrl" or "strg": c = true; break;
                case "shift" or "umschalt": sh = true; break;
                case "alt": a = true; break;
            }
        // Key names match case-sensitively, unlike modifiers. "Num5" becomes 96+5=101 and "F5"
        // becomes 111+5=116. A single letter such as "a" takes its upper-case code 65, so "F"
        // alone is read as a letter.
        var vk = key switch
        {
            "Num+" => Windows.System.VirtualKey.Add,
            "Num-" => Windows.System.VirtualKey.Subtract,
            "Num*" => Windows.System.VirtualKey.Multiply,
            "Plus" or "+" => OemPlus,
            "Minus" or "-" => OemMinus,
            "^" or "`" => Oem3,
            "'" => Oem7,
            ";" => Oem1,
            "." => OemPeriod,
            "," => OemComma,
            "Entf" or "Del" => Windows.System.VirtualKey.Delete,
            "Ins" => Windows.System.VirtualKey.Insert,
            "Left" => Windows.System.VirtualKey.Left,
            "Right" => Windows.System.VirtualKey.Right,
            "Up" => Windows.System.VirtualKey.Up,
            "Down" => Windows.System.VirtualKey.Down,
            "Home" => Windows.System.VirtualKey.Home,
            "End" => Windows.System.VirtualKey.End,
            "Tab" => Windows.System.VirtualKey.Tab,
            "Space" => Windows.System.VirtualKey.Space,
            "Esc" => Windows.System.VirtualKey.Escape,
            "Enter" => Windows.System.VirtualKey.Enter,
            _ when key.StartsWith("Num") && key.Length == 4 && char.IsDigit(key[3]) => (Windows.System.VirtualKey)(96 + (key[3] - '0')),
            _ when key.Length == 1 && char.IsLetterOrDigit(key[0]) => (Windows.System.VirtualKey)char.ToUpperInvariant(key[0]),
            _ when key.StartsWith('F') && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24 => (Windows.System.VirtualKey)(111 + f),
            _ => default,
        };
        // The default value marks an unrecognized key, including an empty string or "F25".
        return vk == default ? null : new KeyGesture(vk, c, sh, a);
    }
}
