using RalroVia.Core.Content;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>
/// Full annotation specification: everything the writer needs to create, update and
/// deep-edit any supported PDF annotation. Records are immutable, so a modified copy is
/// produced with <c>with</c> expressions at the call site.
/// </summary>
public sealed record AnnotSpec
{
    public required AnnotSubtype Subtype { get; init; }
    public int Page { get; init; }
    public RectD Rect { get; init; }

    // --- appearance ---
    public Rgb Color { get; init; } = Rgb.Red;
    /// <summary>
    /// Null means no interior fill, which is distinct from any colour value.
    /// </summary>
    public Rgb? Interior { get; init; }
    /// <summary>
    /// Expected to lie in 0..1, where 1.0 is fully opaque.
    /// </summary>
    public double Opacity { get; init; } = 1.0;
    public double BorderWidth { get; init; } = 1.0;
    /// <summary>
    /// Left null when unset; readers must treat null as a solid border.
    /// </summary>
    public double[] Dash { get; init; }

    // --- generic dict fields ---
    public string Contents { get; init; } = "";
    public string Author { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// This default is evaluated separately for each new instance, so two specs built moments apart
    /// carry different timestamps unless Created is set explicitly.
    /// </summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;
    public int PageRotation { get; init; }
    public string Intent { get; init; } = "";

    // --- geometry ---
    public IReadOnlyList<RectD> Quads { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<PointD>> Ink { get; init; } = [];
    public IReadOnlyList<PointD> Vertices { get; init; } = [];
    public PointD? Start { get; init; }
    public PointD? End { get; init; }
    public LineEnding StartEnding { get; init; }
    public LineEnding EndEnding { get; init; }

    // --- freetext ---
    public double FontSize { get; init; } = 12;
    public Rgb FontColor { get; init; } = Rgb.Black;
    public int Align { get; init; }
    public bool Bold { get; init; }
    public IReadOnlyList<PointD> Callout { get; init; } = [];
    public RectD? TextBox { get; init; }
    public bool Cloudy { get; init; }

    // --- text / file / stamp / image ---
    public string Icon { get; init; } = "Comment";
    public bool OpenPopup { get; init; }
    /// <summary>
    /// Null when the annotation carries no attachment.
    /// </summary>
    public byte[] FileData { get; init; }
    public string FileName { get; init; } = "";
    public string StampText { get; init; } = "";
    public string StampSubText { get; init; } = "";
    public string StampShape { get; init; } = "";
    /// <summary>
    /// Null when the annotation carries no image.
    /// </summary>
    public byte[] Image { get; init; }

    // --- link / widget ---
    public string Uri { get; init; } = "";
    /// <summary>
    /// Defaults to -1 because 0 is a valid page index; any negative value means the link has no
    /// internal destination.
    /// </summary>
    public int DestPage { get; init; } = -1;
    /// <summary>
    /// Null leaves the vertical scroll position at the destination unspecified.
    /// </summary>
    public double? DestY { get; init; }
    public bool BorderVisible { get; init; }

    // --- measurement ---
    public string MeasureLabel { get; init; } = "";
    public MeasureScale Scale { get; init; }

    // --- reply / review model ---
    /// <summary>Index of the annotation this one replies to; -1 = none.</summary>
    public int InReplyTo { get; init; } = -1;

    /// <summary>Review state.</summary>
    public string State { get; init; } = "";

    /// <summary>State model the review state belongs to.</summary>
    public string StateModel { get; init; } = "";

    // --- overlay ---
    public string OverlayText { get; init; } = "";

    // --- visibility / lock ---
    public bool Hidden { get; init; }
    public bool Locked { get; init; }
}
