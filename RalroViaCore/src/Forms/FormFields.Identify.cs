using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Forms;

// Field detection on flat forms: blanks drawn as lines, boxes or runs of underscores become text
// fields, small squares check boxes, each named after the label to its left.
public static partial class FormFields
{
    /// <summary>Fields found on the given pages of a document without fields there; not added yet.</summary>
    public static List<FieldSpec> Identify(PdfiumDocument doc, IReadOnlyList<int> pages) => PdfiumThread.Invoke(() =>
    {
        var found = new List<FieldSpec>();
        var names = new HashSet<string>();
        foreach (var page in pages)
        {
            var blanks = new List<(FieldKind Kind, RectD Rect)>();
            foreach (var (type, b) in doc.PageObjects(page))
            {
                if (type != (int)Editing.PageObjectKind.Path) continue;
                if (b.W is >= 6 and <= 20 && Math.Abs(b.W - b.H) <= 2) blanks.Add((FieldKind.Checkbox, b));
                else if (b.H <= 2 && b.W >= 40) blanks.Add((FieldKind.Text, new RectD(b.X, b.Y + b.H, b.W, 16)));
                else if (b.W >= 40 && b.H is >= 12 and <= 60) blanks.Add((FieldKind.Text, b.Inflate(-1)));
            }
            var text = doc.GetText(page);
            for (int i = 0; i < text.Text.Length; i++)
            {
                if (text.Text[i] != '_') continue;
                int j = i;
                while (j < text.Text.Length && text.Text[j] == '_') j++;
                if (j - i >= 3)
                {
                    var run = Enumerable.Range(i, j - i).Select(k => text.Boxes[k]).Aggregate((a, c) => a.Union(c));
                    blanks.Add((FieldKind.Text, new RectD(run.X, run.Y, run.W, 16)));
                }
                i = j;
            }
            foreach (var (kind, rect) in blanks.OrderByDescending(x => x.Rect.MaxY).ThenBy(x => x.Rect.X))
            {
                // A box drawn around a line or a run of underscores is found twice; the first one counts.
                if (found.Any(f => f.Page == page && f.Rect.Intersects(rect))) continue;
                var label = Label(doc, page, rect);
                // Unlabelled fields are numbered like the field tools name them (Text1, Text2, …).
                var baseName = label.Length > 0 ? label : DefaultName(kind);
                var name = label.Length > 0 ? label : baseName + 1;
                for (int n = 2; !names.Add(name); n++) name = baseName + n;
                found.Add(new FieldSpec { Kind = kind, Name = name, Page = page, Rect = rect });
            }
        }
        return found;
    });

    /// <summary>The text left of a field on its line, without colon and underscores; at most 40 characters.</summary>
    static string Label(PdfiumDocument doc, int page, RectD field)
    {
        var left = doc.BoundedText(page, new RectD(Math.Max(0, field.X - 200), field.Y, Math.Min(200, field.X) - 1, Math.Max(field.H, 12)));
        var line = left.Replace("\r", "").Split('\n').LastOrDefault() ?? "";
        var label = new string(line.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-').ToArray()).Trim();
        return label.Length > 40 ? label[^40..].Trim() : label;
    }
}
