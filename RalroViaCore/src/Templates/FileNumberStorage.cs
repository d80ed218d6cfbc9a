using System.Text.Json.Nodes;

namespace RalroVia.Core.Templates;

/// <summary>
/// Zähler und Präfixe in einer JSON-Datei. Jeder Zugriff liest die Datei neu, damit mehrere
/// Instanzen (jeder Dialog baut eine) nie mit einem veralteten Stand hochzählen.
/// </summary>
public sealed class FileNumberStorage : INumberStorage
{
  readonly string _path;

  /// <summary>Ohne Pfad: numbers.json im Anwendungsdatenordner des Benutzers.</summary>
  public FileNumberStorage(string? path = null)
  {
    _path = path ?? Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalroVia", "numbers.json");
  }

  JsonObject Load() =>
    File.Exists(_path) && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject o ? o : new JsonObject();

  void Put(string key, JsonNode value)
  {
    var o = Load();
    o[key] = value;
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
    // Written beside the file and moved over it, so a crash never leaves a half-written file that
    // would restart every counter at 1.
    var tmp = _path + ".tmp";
    File.WriteAllText(tmp, o.ToJsonString());
    File.Move(tmp, _path, true);
  }

  public long? GetLong(string key) =>
    Load()[key] is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;

  public void PutLong(string key, long value) => Put(key, value);

  public string? GetString(string key) =>
    Load()[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

  public void PutString(string key, string value) => Put(key, value);
}
