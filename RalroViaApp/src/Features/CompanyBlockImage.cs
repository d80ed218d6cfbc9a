using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using RalroVia.Core.Account;

namespace RalroVia.App;

/// <summary>
/// The company signature block as an image: logo, company name in the template's accent colour, the
/// employee with title, department, contact and address, the date line and the template's footer. The
/// template's "show" switches decide which parts appear.
/// </summary>
public static class CompanyBlockImage
{
    private const int Width = 920, Pad = 24;

    /// <summary>"City, date" (today when no date is given); just the date without a city.</summary>
    public static string DateLine(string city, DateTime? date)
    {
        var d = (date ?? DateTime.Today).ToString("dd.MM.yyyy");
        return string.IsNullOrWhiteSpace(city) ? d : city.Trim() + ", " + d;
    }

    /// <summary>
    /// Renders the block as PNG. <paramref name="employee"/> replaces the stored employee (entries being
    /// edited), <paramref name="signature"/> is drawn above the name; both may be null.
    /// </summary>
    public static byte[] RenderTemplate(CompanyData d, SignatureTemplate? t, Employee? employee, byte[]? signature, string dateLine, byte[]? logo)
    {
        t ??= new SignatureTemplate { Show = ["logo", "title", "department", "phone", "email", "address", "date"] };
        var e = employee ?? d.Employee;
        var c = d.Company;
        var accent = ParseColor(t.Accent);
        var muted = Color.FromArgb(0x66, 0x6E, 0x7A);

        var lines = new List<(string Text, float Size, bool Bold, Color Color)>();
        // The company and the employee's name always stand in the block; the other parts follow the template.
        void Add(string? part, string text, float size, bool bold, Color color)
        {
            if ((part is null || t.On(part)) && !string.IsNullOrWhiteSpace(text)) lines.Add((text.Trim(), size, bold, color));
        }
        Add(null, string.Join(" ", new[] { c.Name, c.Name.Contains(c.LegalForm, StringComparison.OrdinalIgnoreCase) ? "" : c.LegalForm }.Where(x => x.Trim().Length > 0)), 30, true, accent);
        Add(null, e.AcademicTitle.Length > 0 ? $"{e.Name}, {e.AcademicTitle}" : e.Name, 26, true, Color.Black);
        Add("title", e.Title, 22, false, Color.Black);
        Add("department", e.Department.Length > 0 ? $"{t.DepartmentLabel}: {e.Department}" : "", 22, false, muted);
        Add("phone", e.Phone.Length > 0 ? e.Phone : c.Phone, 22, false, muted);
        Add("email", e.Email.Length > 0 ? e.Email : c.Email, 22, false, muted);
        Add("address", string.Join(" · ", new[] { c.Street, string.Join(" ", new[] { c.Zip, c.City }.Where(x => x.Length > 0)) }.Where(x => x.Trim().Length > 0)), 20, false, muted);
        Add("web", c.Web, 20, false, muted);
        Add("date", dateLine, 20, false, muted);
        Add("footer", t.Footer, 18, false, muted);

        using var logoImg = t.On("logo") && logo is { Length: > 0 } ? TryImage(logo) : null;
        using var sigImg = signature is { Length: > 0 } ? TryImage(signature) : null;
        const float logoH = 110, sigH = 120;
        float height = Pad * 2 + (logoImg is null ? 0 : logoH + 16) + (sigImg is null ? 0 : sigH + 8)
            + lines.Sum(l => l.Size * 1.45f);

        using var bmp = new Bitmap(Width, (int)Math.Ceiling(Math.Max(height, 2 * Pad + 1)), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            float y = Pad;
            if (logoImg is not null)
            {
                float w = logoImg.Width * logoH / Math.Max(1, logoImg.Height);
                if (w > Width - 2 * Pad) w = Width - 2 * Pad;
                g.DrawImage(logoImg, Pad, y, w, logoImg.Height * w / Math.Max(1, logoImg.Width));
                y += logoH + 16;
            }
            if (sigImg is not null)
            {
                float w = Math.Min(Width - 2 * Pad, sigImg.Width * sigH / Math.Max(1, sigImg.Height));
                g.DrawImage(sigImg, Pad, y, w, sigImg.Height * w / Math.Max(1, sigImg.Width));
                y += sigH + 8;
            }
            // An accent rule beside the text, as on the letterhead.
            if (lines.Count > 0)
                using (var pen = new Pen(accent, 4)) g.DrawLine(pen, Pad - 12, y, Pad - 12, height - Pad);
            foreach (var (text, size, bold, color) in lines)
            {
                using var font = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(color);
                g.DrawString(text, font, brush, new RectangleF(Pad, y, Width - 2 * Pad, size * 1.45f),
                    new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
                y += size * 1.45f;
            }
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    private static Image? TryImage(byte[] bytes)
    {
        try { return Image.FromStream(new MemoryStream(bytes)); }
        catch (ArgumentException) { return null; }
    }

    private static Color ParseColor(string hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        return h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out int v)
            ? Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF)
            : Color.FromArgb(0x2F, 0x5F, 0xD0);
    }
}
