using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Signatures;

/// <summary>
/// Signatur-Optionen. <see cref="Page"/> ist 0-basiert; <see cref="Rect"/> ist
/// in PDF-Punkten mit unterer linken Ecke als Ursprung.
/// </summary>
public sealed record SignOptions
{
    /// <summary>
    /// Zero-based, so the first page is 0.
    /// </summary>
    public int Page { get; init; }
    public RectD? Rect { get; init; }
    public string Reason { get; init; } = "";
    public string Location { get; init; } = "";
    public string ContactInfo { get; init; } = "";
    /// <summary>
    /// Null leaves the timestamp server unset.
    /// </summary>
    public string? TimestampUrl { get; init; }
    public byte[]? Image { get; init; }
    public string FieldName { get; init; } = "";
    /// <summary>
    /// Defaults to the time the options object is created, not when signing happens, so reuse of
    /// one instance keeps the earlier timestamp.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;
    // Format: "Digital signiert von|Datum|Grund|Ort"
    public string Labels { get; init; } = "Digital signiert von|Datum|Grund|Ort";
}
