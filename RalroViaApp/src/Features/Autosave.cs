/*
 * Keeps recovery copies of open, changed document tabs and offers them again at the next start.
 * Each tab gets a hex id on first use. The document bytes go to Secure.Store under "recovery-"
 * plus that id, and a JSON file named after the id in the recovery folder records the id, path,
 * name and save time. OnChanged writes at most once per interval on a background task, SaveNow
 * writes at once on the calling thread, and Discard deletes a tab's copy. OfferRestore reads every
 * JSON file, reopens the stored bytes if the user agrees, then deletes the listed entries.
 */
using System.Text.Json;
using RalroVia.App.Shell;

namespace RalroVia.App.Features;

/// <summary>Regelmäßig gesicherte Kopien offener, geänderter Dokumente.</summary>
public static class Autosave
{
    static string Folder => AppPaths.File("recovery");

    /// <summary>
    /// Per-tab recovery id and time of the last write; the id ties the Secure.Store entry to its
    /// JSON file.
    /// </summary>
    static readonly Dictionary<DocTab, (string id, DateTime last)> State = [];

    sealed record Meta(string Id, string? Path, string Name, DateTime Saved);

    public static void OnChanged(DocTab tab)
    {
        if (!Settings.Current.Autosave || !tab.Session.Dirty) { return; }
        if (!State.TryGetValue(tab, out var s)) { s = (Guid.NewGuid().ToString("N"), DateTime.MinValue); }
        // The interval is at least one minute, so AutosaveMinutes 0 waits 1 minute. A new tab has
        // last = MinValue, so its first change writes at once. Storing s before returning keeps a
        // newly made id.
        if (DateTime.Now - s.last < TimeSpan.FromMinutes(Math.Max(1, Settings.Current.AutosaveMinutes))) { State[tab] = s; return; }
        // The time is set before writing, so a failed write is not retried until the interval
        // passes again.
        State[tab] = (s.id, DateTime.Now);
        // The bytes and metadata are taken here, before Task.Run, so the background task does not
        // read the session.
        var bytes = tab.Session.Bytes;
        var meta = new Meta(s.id, tab.Session.FilePath, tab.Session.DisplayName, DateTime.Now);
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Folder);
                Secure.Store.Write("recovery-" + meta.Id, bytes);
                System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, meta.Id + ".json"), JsonSerializer.Serialize(meta));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { Log.Error("autosave: " + ex.Message); }
        });
    }

    /// <summary>Schreibt sofort und synchron (beim Beenden, wenn der Prozess gleich endet).</summary>
    public static void SaveNow(DocTab tab)
    {
        // Unlike OnChanged, this ignores the Autosave setting, the dirty flag and the interval.
        if (!State.TryGetValue(tab, out var s)) { s = (Guid.NewGuid().ToString("N"), DateTime.MinValue); }
        State[tab] = (s.id, DateTime.Now);
        try
        {
            Directory.CreateDirectory(Folder);
            Secure.Store.Write("recovery-" + s.id, tab.Session.Bytes);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, s.id + ".json"),
                JsonSerializer.Serialize(new Meta(s.id, tab.Session.FilePath, tab.Session.DisplayName, DateTime.Now)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Log.Error("recovery on quit: " + ex.Message); }
    }

    public static void Discard(DocTab tab)
    {
        // A tab that was never written has no entry, so there is nothing to delete.
        if (!State.Remove(tab, out var s)) { return; }
        Remove(s.id);
    }

    static void Remove(string id)
    {
        try
        {
            Secure.Store.Delete("recovery-" + id);
            var mf = System.IO.Path.Combine(Folder, id + ".json");
            if (System.IO.File.Exists(mf)) { System.IO.File.Delete(mf); }
        }
        catch (IOException) { }
    }

    public static async Task OfferRestore(MainWindow w)
    {
        if (!Directory.Exists(Folder)) { return; }
        List<Meta> metas = [];
        foreach (var mf in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try { if (JsonSerializer.Deserialize<Meta>(await File.ReadAllTextAsync(mf)) is { } m) { metas.Add(m); } }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        if (metas.Count == 0) { return; }
        // Each entry becomes one line with the name and save time, for example "• report
        // (03.04.2024 14:05)".
        var list = string.Join("\n", metas.Select(m => $"• {m.Name} ({m.Saved:dd.MM.yyyy HH:mm})"));
        if (await Dialogs.Confirm(L.T("recovery.title"), L.F("recovery.text", list), L.T("recovery.restore"), L.T("recovery.discard")))
        {
            foreach (var m in metas)
            {
                var bytes = Secure.Store.Read("recovery-" + m.Id);
                // A JSON file whose bytes are gone from the store is skipped.
                if (bytes is null) { continue; }
                // The file path passed is null, so the restored tab is not tied to the original
                // file; the banner shows that path, or the name if there is none.
                var tab = await w.OpenBytesAsync(bytes, null, m.Name);
                tab?.AddBanner(L.F("recovery.banner", m.Saved.ToString("dd.MM.yyyy HH:mm"), m.Path ?? m.Name), Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
            }
        }
        // This runs after either answer, so each listed copy is offered only once.
        foreach (var m in metas) { Remove(m.Id); }
    }
}
