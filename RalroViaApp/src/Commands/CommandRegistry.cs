/*
 * Keeps commands in a table by id and turns those ids into executed actions, menu items, keyboard
 * shortcuts and ranked command-palette results. Execute checks availability first, then the
 * optional Gate, then sends split commands to their first menu entry, and only then runs the
 * command. BuildKeyMap has to run after the commands are added: it fills the single-gesture and
 * chord maps that TryHandleKey reads. Between key presses, a chord prefix waits in _pendingChord.
 */
using Windows.System;
using Microsoft.UI.Xaml.Controls;

namespace RalroVia.App.Commands;

/// <summary>Single source of truth: every menu item, ribbon button and keyboard shortcut maps to a command.</summary>
public sealed class CommandRegistry
{
    /// <summary>
    /// The default returns false, so commands with NeedsDocument stay disabled until the host
    /// supplies a real check.
    /// </summary>
    public Func<bool> HasDocument { get; set; } = () => false;
    public Func<string, bool>? Gate { get; set; }   // optional veto over commands; false = blocked
    public Action<string>? Blocked { get; set; }    // raised when the gate vetoed a command
    private readonly Dictionary<string, Command> _cmds = [];
    private readonly Dictionary<KeyGesture, string> _keys = [];
    private readonly Dictionary<(KeyGesture, KeyGesture), string> _chords = []; // two-gesture chords, for example ctrl+k, ctrl+s
    private readonly HashSet<KeyGesture> _chordPrefixes = []; // initial gestures of two-gesture shortcuts
    private KeyGesture? _pendingChord;
    public IEnumerable<Command> All => _cmds.Values;

    public event Action<string>? Executed;
    public event Action? StateChanged; // a command finished or state was changed; lets views refresh enabled-state

    /// <summary>
    /// Adding a second command with the same id replaces the first.
    /// </summary>
    public void Add(Command c) => _cmds[c.Id] = c;

    public bool TryGet(string id, out Command cmd) => _cmds.TryGetValue(id, out cmd!);
    public Command Get(string id) => _cmds[id];

    /// <summary>
    /// A command marked Later can never run; CanRun is consulted last and counts as true when
    /// absent.
    /// </summary>
    public bool CanExecute(Command c) =>
        !c.Later && (!c.NeedsDocument || HasDocument()) && (c.CanRun?.Invoke() ?? true);

    public async Task Execute(string id)
    {
        if (!_cmds.TryGetValue(id, out var c) || !CanExecute(c)) return;
        if (Gate != null && !Gate(id)) { Blocked?.Invoke(id); return; }
        // The recursive call checks availability and the gate again for the first menu id.
        if (c.Menu != null && c.Split) { await Execute(c.Menu[0]); return; }
        if (c.Run == null) return;

        // A failing command is logged and shown to the user, and Executed and StateChanged are
        // still raised afterwards.
        try { await c.Run(); }
        catch (Exception e) { Log.Error($"command {id}: {e}"); App.Main?.ShowError(e.Message); }
        Executed?.Invoke(id);
        StateChanged?.Invoke();
    }

    public IEnumerable<MenuFlyoutItemBase> MenuItems(Command menu) => MenuItems(menu.Menu ?? []);

    /// <summary>Builds menu items for the ids, skipping unknown ones.</summary>
    public IEnumerable<MenuFlyoutItemBase> MenuItems(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            if (id == "-") { yield return new MenuFlyoutSeparator(); continue; }
            if (!_cmds.TryGetValue(id, out var c)) continue;
            // A command with a Menu becomes a submenu, built by recursing into its ids.
            if (c.Menu != null)
            {
                var sub = new MenuFlyoutSubItem { Text = c.Label, Icon = new ImageIcon { Source = Icons.Source(c.Icon, 16) } };
                foreach (var it in MenuItems(c)) sub.Items.Add(it);
                yield return sub;
            }
            else if (c.IsChecked != null && !c.IsTool)
            {
                // Checked and enabled states are read once, when the item is built, so they only
                // change when the menu is built again.
                var t = new ToggleMenuFlyoutItem { Text = c.Label, IsChecked = c.IsChecked(), IsEnabled = CanExecute(c) };
                if (c.Shortcut != null) t.KeyboardAcceleratorTextOverride = c.Shortcut;
                t.Click += async (_, _) => await Execute(c.Id);
                yield return t;
            }
            else
            {
                // Later commands get a localized suffix and are disabled, because CanExecute is
                // false for them.
                yield return Ui.MenuItem(c.Label + (c.Later ? " (" + L.T("ui.later") + ")" : ""),
                    () => Execute(c.Id), c.Icon, c.Shortcut, CanExecute(c));
            }
        }
    }

    public bool KeepSelected(string toolId) => ToolManager.Model.KeepSelected(toolId);
    public void ToggleKeepSelected(string toolId)
    {
        App.Main?.Cmds.Tools.ToggleKeepSelected(toolId);
        StateChanged?.Invoke();
    }
    public bool Exclusive(string toolId) => ToolManager.Model.Exclusive(toolId);
    public void ToggleExclusive(string toolId)
    {
        App.Main?.Cmds.Tools.ToggleExclusive(toolId);
        StateChanged?.Invoke();
    }

    /// <summary>Rebuilds the key map from command defaults plus user overrides (command id → shortcut text).</summary>
    public void BuildKeyMap(Dictionary<string, string> overrides)
    {
        _keys.Clear();
        _chords.Clear();
        _chordPrefixes.Clear();
        // Overrides are written into Command.Shortcut before parsing, so they replace the defaults
        // and also appear as menu accelerator text.
        foreach (var (id, text) in overrides)
            if (_cmds.TryGetValue(id, out var c)) c.Shortcut = text;

        foreach (var c in _cmds.Values)
        {
            if (string.IsNullOrEmpty(c.Shortcut)) continue;
            // Alternative shortcuts are separated by " / " and the two gestures of a chord by ",
            // "; parts that fail to parse are dropped.
            foreach (var part in c.Shortcut.Split(" / "))
            {
                var g = part.Split(", ");
                if (g.Length == 2 && KeyGesture.Parse(g[0].Trim()) is { } g1 &&
                    KeyGesture.Parse(g[1].Trim()) is { } g2)
                {
                    // TryAdd keeps the first command found for a gesture, so a conflicting
                    // shortcut is ignored.
                    _chords.TryAdd((g1, g2), c.Id);
                    _chordPrefixes.Add(g1);
                }
                else if (KeyGesture.Parse(part.Trim()) is { } g0)
                    _keys.TryAdd(g0, c.Id);
            }
        }
    }

    /// <summary>Returns true when a shortcut was handled. Non-global commands are suppressed while a text box has focus.</summary>
    public bool TryHandleKey(Windows.System.VirtualKey key, bool ctrl, bool shift, bool alt, bool textFocus)
    {
        // Pressing a modifier on its own is ignored, so pressing Ctrl between the two halves of a
        // chord does not cancel the pending prefix.
        if (key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.Menu or VirtualKey.LeftControl or VirtualKey.RightControl) return false;
        var g = new KeyGesture(key, ctrl, shift, alt);

        // Any gesture clears the pending prefix. If the pair is not a chord, the second gesture is
        // handled as a normal shortcut or a new prefix.
        if (_pendingChord is { } first)
        {
            _pendingChord = null;
            if (_chords.TryGetValue((first, g), out var id))
                return Run(id, textFocus);
            // anything else falls through to ordinary handling
        }
        // A prefix is held only outside text boxes, and only when the gesture is not also a single
        // shortcut, which takes priority.
        if (!textFocus && _chordPrefixes.Contains(g) && !_keys.ContainsKey(g))
        {
            _pendingChord = g;
            return true; // hold the prefix until the second gesture arrives
        }

        if (!_keys.TryGetValue(g, out var cmdId)) return false;
        return Run(cmdId, textFocus);
    }

    private bool Run(string id, bool textFocus)
    {
        var c = _cmds[id];
        // Returning false lets the focused text box receive the key.
        if (textFocus && c.Scope != KeyScope.Global) return false;
        if (!CanExecute(c)) return true; // swallow the shortcut even when the command is disabled
        // The task is not awaited; Execute catches the command's own exceptions.
        _ = Execute(id);
        return true;
    }

    public void NotifyStateChanged() => StateChanged?.Invoke();

    /// <summary>Ranked search for the command palette.
    /// <paramref name="englishLabel"/> supplies the English label, so an English query still matches
    /// whatever the interface language.</summary>
    public List<Command> Search(string query, Func<string, string> englishLabel)
    {
        query = query.Trim().ToLowerInvariant();
        if (query.Length == 0) return [];
        var scored = new List<(Command c, int score)>();
        foreach (var c in _cmds.Values)
        {
            if (c.Run == null && c.Menu == null) continue; // skip flyout-only helpers
            var label = c.Label.ToLowerInvariant();
            var english = englishLabel($"cmd.{c.Id}").ToLowerInvariant();
            var keys = c.Keywords.ToLowerInvariant();
            // Matches on the localized label weigh ×3, on the English label ×3−1 so the localized
            // label wins ties, and on keywords ×2. For example, "sav" against a label starting
            // "save" scores 100×3 = 300.
            var s = Math.Max(Score(label, query) * 3, Math.Max(Score(english, query) * 3 - 1, Score(keys, query) * 2));
            var tip = L.T($"cmd.{c.Id}.tip");
            // The tooltip counts only when nothing else matched. A tip equal to its lookup key is
            // treated as missing.
            if (s == 0 && tip != $"cmd.{c.Id}.tip") s = Score(tip.ToLowerInvariant(), query);
            if (s > 0) scored.Add((c, s));
        }
        // Results are sorted by score, then by label, and cut to 14.
        return scored.OrderByDescending(x => x.score).ThenBy(x => x.c.Label).Take(14).Select(x => x.c).ToList();
    }

    /// <summary>
    /// A prefix scores 100. A substring scores 80 minus its position, capped at 40, so between 41
    /// and 79. A multi-word query with every word present scores 60. An in-order subsequence of at
    /// least 3 characters scores 20: "sve" in "save" finds s at 0, v at 2 and e at 3.
    /// </summary>
    private static int Score(string text, string q)
    {
        if (text.Length == 0) return 0;
        if (text.StartsWith(q)) return 100;
        var i = text.IndexOf(q, StringComparison.Ordinal);
        if (i >= 0) return 80 - Math.Min(40, i);
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1 && words.All(w => text.Contains(w))) return 60;
        var ti = 0;
        var hits = 0;
        foreach (var ch in q)
        {
            var f = text.IndexOf(ch, ti);
            if (f < 0) return 0;
            hits++;
            ti = f + 1;
        }
        return hits == q.Length && q.Length >= 3 ? 20 : 0;
    }
}
