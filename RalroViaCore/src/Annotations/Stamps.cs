using System.Text.Json.Serialization;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Annotations;

/// <summary>
/// A stamp as the gallery lists it and the settings store it (JSON). Text and SubText may hold
/// macros ({Datum}, {Benutzer} …). Group is "standard" for the built-in ones, else "company",
/// "image" or "custom". Width and Height of 0 let the stamp size itself.
/// </summary>
public sealed record StampDef(string Id, string Text, string SubText, string Color, string Group, string? ImagePath,
    double Width, double Height, string Shape = "")
{
    [JsonIgnore]
    public bool IsImage => !string.IsNullOrEmpty(ImagePath);
}

/// <summary>The built-in stamps and the annotation a stamp becomes.</summary>
public static class Stamps
{
    public static IReadOnlyList<StampDef> BuiltIn { get; } =
    [
        new("approved", "GENEHMIGT", "{Datum} · {Benutzer}", "#1e8e3e", "standard", null, 0, 0, "round"),
        new("checked", "GEPRÜFT", "{Datum} · {Benutzer}", "#1f5fbf", "standard", null, 0, 0, "round"),
        new("received", "EINGEGANGEN", "{Datum}", "#1f5fbf", "standard", null, 0, 0, "rect"),
        new("paid", "BEZAHLT", "{Datum}", "#1e8e3e", "standard", null, 0, 0, "rect"),
        new("booked", "GEBUCHT", "{Datum}", "#1f5fbf", "standard", null, 0, 0, "rect"),
        new("rejected", "ABGELEHNT", "{Datum} · {Benutzer}", "#c62828", "standard", null, 0, 0, "round"),
        new("draft", "ENTWURF", "", "#c62828", "standard", null, 0, 0, "double"),
        new("confidential", "VERTRAULICH", "", "#c62828", "standard", null, 0, 0, "double"),
        new("copy", "KOPIE", "", "#6a3fc8", "standard", null, 0, 0, "ellipse"),
        new("final", "ENDGÜLTIG", "", "#1f2328", "standard", null, 0, 0, "round"),
    ];

    /// <summary>
    /// The stamp annotation for def with its macros expanded. Rect holds only the size (at the
    /// origin); the tool places it where the user clicks. An image stamp draws image.
    /// </summary>
    public static AnnotSpec Spec(StampDef def, MacroContext ctx, int page, string author, byte[]? image)
    {
        string text = Macros.Expand(def.Text, ctx), sub = Macros.Expand(def.SubText, ctx);
        double w = def.Width, h = def.Height;
        if (image is not null && (w <= 0 || h <= 0))
        {
            // Images keep their aspect ratio at 150 pt wide.
            var (pw, ph) = ImageXObject.Size(image);
            (w, h) = (150, 150.0 * ph / Math.Max(1, pw));
        }
        else if (w <= 0 || h <= 0)
        {
            w = Math.Max(WinAnsi.Measure(text, 22, true), WinAnsi.Measure(sub, 9)) + 30;
            h = sub.Length > 0 ? 46 : 36;
        }
        return new AnnotSpec
        {
            Subtype = AnnotSubtype.Stamp,
            Page = page,
            Rect = new RectD(0, 0, w, h),
            Color = Rgb.FromHex(def.Color),
            BorderWidth = 2,
            StampText = image is null ? text : "",
            StampSubText = image is null ? sub : "",
            StampShape = def.Shape,
            Image = image!,
            Author = author,
            Subject = text,
            Contents = sub.Length > 0 ? text + " · " + sub : text,
        };
    }
}
