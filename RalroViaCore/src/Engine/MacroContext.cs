namespace RalroVia.Core.Engine;

/// <summary>All variable information (bates, date, page, and so on) to reflect in Header/Footer/Stamp and so on. Tokens are expanded by <see cref="MacroExpander"/>.</summary>
public sealed record MacroContext
{
    /// <summary>Current page number (1-origin, unprefixed counter).</summary>
    public int Page { get; init; } = 1;
    /// <summary>Total number of pages of the document (for "N of M").</summary>
    public int Pages { get; init; } = 1;
    /// <summary>Page label expression ("Cover", "A-3", and so on). Blank when not declared.</summary>
    public string PageLabel { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string Title { get; init; } = "";
    public string Author { get; init; } = "";
    public string Subject { get; init; } = "";
    /// <summary>
    /// Captured when the record is created, so every expansion from one context shows the same
    /// time.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;
    /// <summary>Bates (marker application) starting number.</summary>
    public long Bates { get; init; } = 1;
    public string BatesPrefix { get; init; } = "";
    public string BatesSuffix { get; init; } = "";
    /// <summary>
    /// Intended zero-padding width for the Bates number, for example 6 turns 42 into 000042.
    /// </summary>
    public int BatesDigits { get; init; } = 6;
    /// <summary>Starting document index of the current batch (merge wizard etc.). Series number for {#DOC}/{DOCUMENT}.</summary>
    public int DocumentIndex { get; init; } = 1;
    /// <summary>General-purpose sequence number. The position within the selection, not tied to the document as a whole.</summary>
    public long Sequence { get; init; } = 1;
    /// <summary>
    /// Defaults to the operating system login name of the running process.
    /// </summary>
    public string User { get; init; } = Environment.UserName;
}
