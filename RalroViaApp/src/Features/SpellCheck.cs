using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RalroVia.App;

/// <summary>One misspelling in a checked text: where it is, the word, and the replacement the checker proposes, if any.</summary>
public sealed record SpellIssue(int Start, int Length, string Word, string? Replacement);

/// <summary>
/// The Windows spell checker (Spelling API, spellcheck.h, Windows 8 and later) for one language. Words
/// ignored stay ignored for this checker's life; added words go to the user's dictionary.
/// </summary>
public sealed class SpellCheck : IDisposable
{
    private ISpellChecker? _checker;

    private SpellCheck(ISpellChecker checker) => _checker = checker;

    /// <summary>The checker for a language tag such as "de-DE", or null when Windows has none for it.</summary>
    public static SpellCheck? Create(string lang)
    {
        try
        {
            var factory = (ISpellCheckerFactory)new SpellCheckerFactory();
            try
            {
                factory.IsSupported(lang, out int supported);
                if (supported == 0) return null;
                factory.CreateSpellChecker(lang, out var checker);
                return checker is null ? null : new SpellCheck(checker);
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException)
        {
            Log.Error("spell checker: " + e.Message);
            return null;
        }
    }

    private ISpellChecker Checker => _checker ?? throw new ObjectDisposedException(nameof(SpellCheck));

    /// <summary>The misspellings of the text, in order.</summary>
    public IEnumerable<SpellIssue> Check(string text)
    {
        var list = new List<SpellIssue>();
        if (string.IsNullOrEmpty(text)) return list;
        Checker.Check(text, out var errors);
        try
        {
            while (errors.Next(out var e) == 0 && e is not null)
            {
                try
                {
                    e.get_StartIndex(out uint start);
                    e.get_Length(out uint length);
                    e.get_CorrectiveAction(out int action);
                    string? replacement = null;
                    // CORRECTIVE_ACTION_REPLACE (2) carries the replacement; DELETE (3) means an empty one.
                    if (action == 2) { e.get_Replacement(out var p); replacement = TakeString(p); }
                    else if (action == 3) replacement = "";
                    int s = (int)start, n = (int)Math.Min(length, (uint)(text.Length - s));
                    list.Add(new SpellIssue(s, n, text.Substring(s, n), replacement));
                }
                finally { Marshal.ReleaseComObject(e); }
            }
        }
        finally { Marshal.ReleaseComObject(errors); }
        return list;
    }

    /// <summary>Ignores the word for the rest of this checker's life.</summary>
    public void Ignore(string word) => Checker.Ignore(word);

    /// <summary>Adds the word to the user's dictionary.</summary>
    public void Add(string word) => Checker.Add(word);

    public void Dispose()
    {
        if (_checker is not null) Marshal.ReleaseComObject(_checker);
        _checker = null;
    }

    private static string? TakeString(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    // ---- COM declarations of spellcheck.h (only the leading methods used here, in vtable order) ----

    [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
    private class SpellCheckerFactory { }

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        void get_SupportedLanguages(out IEnumString value);
        void IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out int value);
        void CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out ISpellChecker value);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        void get_LanguageTag(out IntPtr value);
        void Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError value);
        void Suggest([MarshalAs(UnmanagedType.LPWStr)] string word, out IEnumString value);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>S_OK (0) with an error, S_FALSE (1) at the end.</summary>
        [PreserveSig] int Next(out ISpellingError value);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        void get_StartIndex(out uint value);
        void get_Length(out uint value);
        void get_CorrectiveAction(out int value);
        void get_Replacement(out IntPtr value);
    }
}
