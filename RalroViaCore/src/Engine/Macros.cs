/*
 * Expands brace tokens in a template string into values from a MacroContext, file path parts,
 * environment variables and the machine name. Expand finds each token with one regex and passes
 * its name and format to Value. Value maps German and English aliases to a string, or returns null
 * so the token stays as written. Roman and Alpha give the letter forms of the page token. FileName
 * runs Expand and then replaces characters not allowed in file names, and List pairs token names
 * with example output for display.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace RalroVia.Core.Engine;

/// <summary>
/// Macros for page numbers, dates and file names -- in footers, headers,
/// stamps and filenames. The token language:
///
/// {Seite} {Seiten} {Seite:000} {Seite:roman} {Seite:alpha} {Seitenbezeichnung}
/// {Datum} {Datum:dd.MM.yyyy HH:mm} {Zeit} {Jahr} {Monat} {Tag} {Stunde} ...
/// {Dateiname} {Datei} {Erweiterung} {Ordner} {Pfad}
/// {Titel} {Autor} {Betreff} {Benutzer} {Computer}
/// {Bates} {Bates:8} {Index} {Umgebung:NAME}
///
/// Names are matched case-insensitively and are accepted in German and
/// English (Seite/Page, Datum/Date, Pfad/Path).
/// </summary>
public static partial class Macros
{
    /// <summary>
    /// Matches a doubled brace, or a token whose name has no braces or colon, with an optional
    /// format after the first colon; the format may hold colons, as in "{Datum:dd.MM.yyyy HH:mm}".
    /// </summary>
    [GeneratedRegex(@"\{\{|\}\}|\{([^{}:]+)(?::([^{}]*))?\}")]
    private static partial Regex Rx();

    public static string Expand(string template, MacroContext c)
    {
        return Rx().Replace(template, m =>
        {
            // Doubled braces are escapes, so "{{Seite}}" comes out as the literal text "{Seite}"
            // instead of a page number.
            if (m.Value == "{{") return "{";
            if (m.Value == "}}") return "}";
            var name = m.Groups[1].Value.Trim().ToLowerInvariant();
            // A present but empty format, as in "{Datum:}", yields "" rather than null.
            var fmt = m.Groups[2].Success ? m.Groups[2].Value : null;
            // Value returns null only for names it does not know, so a misspelt token appears
            // unchanged in the output.
            return Value(name, fmt, c) ?? m.Value;
        });
    }

    private static string? Value(string name, string? fmt, MacroContext c)
    {
        // Custom date formats such as "MMMM" produce German month and day names.
        var de = CultureInfo.GetCultureInfo("de-DE");
        switch (name)
        {
            case "seite":
            case "page":
            case "pagenumber":
            {
                // The all-zero check comes before the integer parse because "000" also parses as
                // 0, which would pad nothing. For page 7, "000" gives "007", "4" gives "0007", and
                // a single "0" falls through to the parse and gives "7". Roman and alpha names are
                // case-sensitive: the lower-case name gives lower-case output.
                var s = fmt switch
                {
                    "roman" => Roman(c.Page).ToLowerInvariant(),
                    "ROMAN" => Roman(c.Page),
                    "alpha" => Alpha(c.Page).ToLowerInvariant(),
                    "ALPHA" => Alpha(c.Page),
                    _ when fmt is { Length: > 1 } && fmt.All(ch => ch == '0') => c.Page.ToString(CultureInfo.InvariantCulture).PadLeft(fmt.Length, '0'),
                    _ when int.TryParse(fmt, out var d) => c.Page.ToString(CultureInfo.InvariantCulture).PadLeft(d, '0'),
                    _ => c.Page.ToString(CultureInfo.InvariantCulture),
                };
                return s;
            }
            case "seiten":
            case "pages":
            case "numberofpages":
                return c.Pages.ToString(CultureInfo.InvariantCulture);
            case "seitenbezeichnung":
            case "pagelabel":
                // An empty label falls back to the plain page number.
                return c.PageLabel.Length > 0 ? c.PageLabel : c.Page.ToString(CultureInfo.InvariantCulture);
            case "datum":
            case "date":
                return c.Now.ToString(string.IsNullOrEmpty(fmt) ? "dd.MM.yyyy" : fmt, de);
            case "zeit":
            case "time":
                return c.Now.ToString(string.IsNullOrEmpty(fmt) ? "HH:mm" : fmt, de);
            case "jahr":
            case "year":
                return c.Now.ToString("yyyy", de);
            case "monat":
            case "month":
                return c.Now.ToString(fmt ?? "MM", de);
            case "tag":
            case "day":
                return c.Now.ToString(fmt ?? "dd", de);
            case "stunde":
            case "hour":
                return c.Now.ToString("HH", de);
            case "minute":
                return c.Now.ToString("mm", de);
            case "sekunde":
            case "seconds":
                return c.Now.ToString("ss", de);
            case "dateiname":
            case "filename":
                return Path.GetFileNameWithoutExtension(c.FilePath);
            case "datei":
            case "file":
                return Path.GetFileName(c.FilePath);
            case "erweiterung":
            case "extension":
                return Path.GetExtension(c.FilePath).TrimStart('.');
            case "ordner":
            case "folder":
                // The name of the folder holding the file, so ...\Projekte\Angebot.pdf gives
                // Projekte; a null directory becomes "".
                return Path.GetFileName(Path.GetDirectoryName(c.FilePath) ?? "");
            case "pfad":
            case "path":
                return c.FilePath;
            case "titel":
            case "title":
                return c.Title;
            case "autor":
            case "author":
                return c.Author;
            case "betreff":
            case "subject":
                return c.Subject;
            case "benutzer":
            case "user":
            case "username":
                return c.User;
            case "computer":
            case "computername":
                return Environment.MachineName;
            case "bates":
                // {Bates:n} pads to n digits, {Bates} to the context's digit count
                var digits = int.TryParse(fmt, out var bd) ? bd : c.BatesDigits;
                return c.BatesPrefix + c.Bates.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0') + c.BatesSuffix;
            case "index":
            case "documentindex":
                return c.DocumentIndex.ToString(CultureInfo.InvariantCulture);
            case "autonumber":
            case "nummer":
            case "sequence":
                // Same padding rule as Bates, but with no format or a non-numeric one the sequence
                // number is not padded.
                return int.TryParse(fmt, out var an) ? c.Sequence.ToString(CultureInfo.InvariantCulture).PadLeft(an, '0') : c.Sequence.ToString(CultureInfo.InvariantCulture);
            case "umgebung":
            case "env":
                // The format is the variable name; "{Umgebung}" and an unset variable both expand
                // to an empty string.
                return fmt == null ? "" : Environment.GetEnvironmentVariable(fmt) ?? "";
        }
        return null; // unknown tokens are left as written
    }

    /// <summary>1492 -> MCDXCII. Roman numerals for page labels and stamps.</summary>
    public static string Roman(int n)
    {
        // Zero, negatives and values above 3999 come back as decimal digits.
        if (n <= 0 || n > 3999) return n.ToString(CultureInfo.InvariantCulture);
        var text = new System.Text.StringBuilder();
        ReadOnlySpan<(int, string)> table =
        [
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        ];
        // Greedy descent, largest value first; the subtractive pairs let 14 become X then IV,
        // giving XIV.
        foreach (var (value, roman) in table)
        {
            while (n >= value)
            {
                text.Append(roman);
                n -= value;
            }
        }
        return text.ToString();
    }

    /// <summary>1 -> A, 2 -> B, 27 -> AA.</summary>
    public static string Alpha(int n)
    {
        if (n <= 0) return "";
        // The letter cycles with (n - 1) mod 26 and repeats once more every 26 numbers: 28 gives
        // 27 % 26 = 1, so B, repeated 27 / 26 + 1 = 2 times, BB; 53 gives AAA.
        var letter = (char)('A' + (n - 1) % 26);
        var repeat = (n - 1) / 26 + 1;
        return new string(letter, repeat);
    }

    /// <summary>
    /// An output filename from a template: "{Dateiname}_{Bates:6}".extension is
    /// the caller's job -- this only expands the macros and strips characters
    /// Windows does not accept in names.
    /// </summary>
    public static string FileName(string template, MacroContext c)
    {
        var name = Expand(template, c);
        // Runs on the expanded text, so rejected characters coming from macro values, such as
        // separators in {Pfad}, become underscores too.
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return name.Trim();
    }

    /// <summary>For the GUI's list of available macros.</summary>
    public static readonly Info[] List =
    [
        new("Seite", "3"), new("Seiten", "12"), new("Seitenbezeichnung", "iii"),
        new("Seite:roman", "iii"), new("Seite:ROMAN", "III"), new("Seite:alpha", "c"),
        new("Datum", "23.10.2026"), new("Datum:dd.MM.yyyy HH:mm", "23.10.2026 14:05"),
        new("Zeit", "14:05"), new("Jahr", "2026"), new("Monat", "10"),
        new("Tag", "23"), new("Stunde", "14"), new("Minute", "05"), new("Sekunde", "09"),
        new("Dateiname", "Angebot"), new("Datei", "Angebot.pdf"), new("Erweiterung", "pdf"),
        new("Ordner", "Projekte"), new("Pfad", @"C:\Projekte\Angebot.pdf"),
        new("Titel", "Angebot 2026"), new("Autor", "Anna Beispiel"), new("Betreff", ""),
        new("Benutzer", "anna"), new("Computer", "PC-01"),
        new("Bates", "000123"), new("Bates:8", "00000123"), new("Index", "1"),
        new("Nummer", "1"),
        new("Umgebung:USERDOMAIN", "MUSTER"),
    ];

    /// <summary>
    /// Name is the token text without braces, including any format; Example is fixed sample output,
    /// not computed.
    /// </summary>
    public sealed record Info(string Name, string Example);
}
