namespace RalroVia.Core.Templates;

/// <summary>
/// Schlüssel-Wert-Speicher für Zähler und Präfixe.
/// </summary>
public interface INumberStorage
{
  long? GetLong(string key);
  void PutLong(string key, long value);
  string? GetString(string key);
  void PutString(string key, string value);
}

/// <summary>Speicher im Arbeitsspeicher.</summary>
public sealed class InMemoryNumberStorage : INumberStorage
{
  readonly Dictionary<string, object> _map = new();

  public long? GetLong(string key) =>
    _map.TryGetValue(key, out var v) && v is long l ? l : null;

  public void PutLong(string key, long value) => _map[key] = value;

  public string? GetString(string key) =>
    _map.TryGetValue(key, out var v) ? v as string : null;

  public void PutString(string key, string value) => _map[key] = value;
}

/// <summary>Eigene Nummernfolge je Dokumentart und Jahr; Speicherschlüssel über den API-Namen der Art.</summary>
public sealed class NumberSequence
{
  INumberStorage _storage;
  string _kind; // API-Name
  string _defaultPrefix;
  int _digits;

  /// <summary>Obergrenze für den Zähler.</summary>
  public const long MaxCounter = 99_999_999;

  /// <summary>
  /// Static, so every instance in the process shares one lock, because NumberRegistry creates a new
  /// NumberSequence on each call.
  /// </summary>
  private static readonly object Lock = new();
  readonly Func<DateOnly> _today;

  public NumberSequence(INumberStorage storage, string kind, string defaultPrefix, Func<DateOnly>? today = null, int digits = 4)
  {
    _storage = storage;
    _kind = kind;
    _defaultPrefix = defaultPrefix;
    _digits = digits;
    _today = today ?? (() => DateOnly.FromDateTime(DateTime.Today));
  }

  public string Kind => _kind;

  /// <summary>
  /// The year is part of the key, so each year's counter begins again at 1 when nothing is stored
  /// yet.
  /// </summary>
  string CounterKey(int year) => $"tpl.num.{_kind}.{year}";
  string PrefixKey => $"tpl.num.{_kind}.prefix";

  /// <summary>Gespeichertes Präfix, sonst die Vorgabe.</summary>
  public string Prefix => _storage.GetString(PrefixKey) ?? _defaultPrefix;

  internal void StorePrefix(string prefix) => _storage.PutString(PrefixKey, prefix);

  /// <summary>Nächste freie Nummer ohne Verbrauch.</summary>
  public long NextCounter(int? year = null)
  {
    lock (Lock)
    {
      return _storage.GetLong(CounterKey(year ?? _today().Year)) ?? 1;
    }
  }

  /// <summary>Vorschau, kein Eintrag.</summary>
  public string Peek()
  {
    var y = _today().Year;
    // NextCounter takes the lock by itself, so a concurrent Issue can take this number before it
    // is used.
    return Format(Prefix, y, NextCounter(y), _digits);
  }

  /// <summary>Nummer vergeben — der einzige Weg, der hochzählt.</summary>
  public string Issue()
  {
    lock (Lock)
    {
      var y = _today().Year;
      // Reading, incrementing and storing happen under one lock, so two calls cannot hand out the
      // same number within the process.
      var c = _storage.GetLong(CounterKey(y)) ?? 1;
      _storage.PutLong(CounterKey(y), c + 1);
      return Format(Prefix, y, c, _digits);
    }
  }

  /// <summary>
  /// Nächste Nummer setzen. Nie unter den gespeicherten Wert,
  /// sonst kollidiert die Nummer mit schon ausgegebenen Dokumenten.
  /// </summary>
  public bool SetNext(long next)
  {
    lock (Lock)
    {
      var y = _today().Year;
      var c = _storage.GetLong(CounterKey(y)) ?? 1;
      // Rejects going backwards, values below 1 and values above MaxCounter. Setting the current
      // value again is allowed.
      if (next < c || next < 1 || next > MaxCounter) return false;
      _storage.PutLong(CounterKey(y), next);
      return true;
    }
  }

  /// <summary>Präfix vorn, Jahr, Zähler. Ohne Präfix entfällt der Bindestrich am Anfang.</summary>
  public static string Format(string prefix, int year, long counter, int digits = 4)
  {
    // PadLeft only pads and never cuts, so counter 12345 with 4 digits stays "12345".
    var c = counter.ToString().PadLeft(digits, '0');
    return string.IsNullOrWhiteSpace(prefix) ? $"{year}-{c}" : $"{prefix}-{year}-{c}";
  }

  /// <summary>Buchstaben, Ziffern, Binde- und Unterstriche; zwölf Zeichen; Abschlussstriche runter.</summary>
  public static string CleanPrefix(string p) =>
    new string(p.Trim().ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Take(12).ToArray())
    .TrimEnd('-', '_');
}

/// <summary>Nummernfolgen aller Dokumentarten.</summary>
public sealed class NumberRegistry
{
  INumberStorage _storage;
  Func<DateOnly>? _today;

  public NumberRegistry(INumberStorage storage, Func<DateOnly>? today = null)
  {
    _storage = storage;
    _today = today;
  }

  public NumberSequence Sequence(TemplateKind kind) =>
    new(_storage, TemplateKinds.ApiKind(kind), TemplateKinds.DefaultPrefix(kind), _today);

  public enum PrefixResult { Ok, Invalid, Duplicate }

  /// <summary>Präfix setzen; leer heißt ohne Präfix. Ein Präfix, das eine andere Art schon nutzt, wird abgelehnt.</summary>
  public PrefixResult SetPrefix(TemplateKind kind, string raw)
  {
    var p = NumberSequence.CleanPrefix(raw);
    // Raw input made only of disallowed characters is invalid. Blank input cleans to "" and is
    // stored as "no prefix".
    if (!string.IsNullOrWhiteSpace(raw) && p.Length == 0) return PrefixResult.Invalid;
    // Compared without regard to case against each other kind's stored or default prefix. An empty
    // prefix therefore also clashes when another kind already has none.
    if (TemplateKinds.NumberedKinds.Any(k => k != kind
      && string.Equals(Sequence(k).Prefix, p, StringComparison.OrdinalIgnoreCase))) return PrefixResult.Duplicate;
    Sequence(kind).StorePrefix(p);
    return PrefixResult.Ok;
  }
}
