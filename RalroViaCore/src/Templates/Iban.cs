namespace RalroVia.Core.Templates;

/// <summary>
/// IBAN-Prüfung nach ISO 13616: Großbuchstaben, Leerzeichen weg, Länge 15–34,
/// Buchstaben und Ziffern, Mod-97 = 1. Nur Schreibfehler fallen auf, ob die Bank existiert, wird nicht geprüft.
/// Deutsche IBAN zusätzlich exakt 22 Zeichen.
/// </summary>
public static class Iban
{
  public static string Normalize(string s) =>
    s.Replace(" ", "").Replace("\u00A0", "").ToUpperInvariant();

  public static bool IsValid(string s)
  {
    var n = Normalize(s);
    if (n.Length is < 15 or > 34) return false;
    // The code < 128 test keeps out non-ASCII letters and digits that char.IsLetterOrDigit would
    // accept and that the letter-to-number step below cannot map.
    if (!n.All(c => c < 128 && char.IsLetterOrDigit(c))) return false;
    if (!(char.IsLetter(n[0]) && char.IsLetter(n[1]) && char.IsDigit(n[2]) && char.IsDigit(n[3]))) return false;
    if (n.StartsWith("DE", StringComparison.Ordinal) && n.Length != 22) return false;
    // Mod-97 check: the first four characters move to the end, and each letter counts as 10 to 35.
    var r = n[4..] + n[..4];
    int m = 0;
    foreach (var ch in r)
    {
      var v = char.IsDigit(ch) ? ch - '0' : ch - 'A' + 10;
      // A letter value has two digits, so it shifts by 100. Reducing at every step keeps m below
      // 97, so even 34 characters cannot overflow an int.
      m = v >= 10 ? (m * 100 + v) % 97 : (m * 10 + v) % 97;
    }
    return m == 1;
  }

  public static string Format(string s) =>
    string.Join(" ", Normalize(s).Chunk(4).Select(c => new string(c)));
}
