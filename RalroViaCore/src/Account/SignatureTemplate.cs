using System.Text.Json.Serialization;

namespace RalroVia.Core.Account;

// Signature template. Which parts are shown, accent
// colour, department label, footer and the admin lock. The lines are
// COMPUTED from employee + company data (Lines), so changes in
// base data take effect immediately.
public sealed record SignatureTemplate
{
    // Lock: only admins may change the signature (set by validation).
    public bool Locked { get; init; }
    public string Accent { get; init; } = "#2f5fd0";
    // Which parts are visible. Fixed set of ids.
    public HashSet<string> Show { get; init; } = new();
    public string DepartmentLabel { get; init; } = "Abteilung";
    public string Footer { get; init; } = "";

    public bool On(string part) => Show.Contains(part);

    // Computes the visible lines as (kind, text) pairs from the base data.
    public List<(string Kind, string Text)> Lines(CompanyData d)
    {
        var e = d.Employee;
        var c = d.Company;
        var lines = new List<(string Kind, string Text)>();

        // AuthorityLabel and Name joined with one space, blanks dropped, e.g. "Dr." + "Anna Berg"
        // gives "Dr. Anna Berg", and with both blank the name line is skipped.
        var name = string.Join(" ", new[]
        {
            On("authority") ? e.AuthorityLabel : "",
            e.Name,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (On("academicTitle") && !string.IsNullOrWhiteSpace(e.AcademicTitle))
        {
            // A title with no name still yields a line starting with ", ".
            name += ", " + e.AcademicTitle;
        }
        if (name.Length > 0)
        {
            lines.Add(("name", name));
        }

        // Department label from template, value falls back to the job title.
        var lineValue = !string.IsNullOrWhiteSpace(e.Department) ? e.Department : e.Title;
        if (On("department") && !string.IsNullOrWhiteSpace(lineValue))
        {
            // A blank DepartmentLabel drops the "label: " part and leaves only the value.
            lines.Add(("department", (string.IsNullOrWhiteSpace(DepartmentLabel)
                ? ""
                : DepartmentLabel + ": ") + lineValue));
        }

        var contact = new List<string>();
        if (On("email") && !string.IsNullOrWhiteSpace(e.Email)) { contact.Add("E-Mail: " + e.Email); }
        if (On("phone") && !string.IsNullOrWhiteSpace(e.Phone)) { contact.Add("Tel.: " + e.Phone); }
        if (contact.Count > 0)
        {
            // Email and phone share one line, three spaces apart, and it is skipped when neither
            // is shown or filled.
            lines.Add(("contact", string.Join("   ", contact)));
        }

        if (On("companyName") && !string.IsNullOrWhiteSpace(c.Name))
        {
            lines.Add(("company", c.Name));
        }

        if (On("address"))
        {
            // Zip and City are joined first, then joined to Street with ", ", e.g. "Hauptstr. 1,
            // 10115 Berlin"; blank parts drop out without stray separators.
            var addr = string.Join(", ", new[] {
                    c.Street,
                    string.Join(" ", new[] { c.Zip, c.City }.Where(s => !string.IsNullOrWhiteSpace(s)))
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (addr.Length > 0)
            {
                lines.Add(("address", addr));
            }
        }

        // Phone/fax: the model has one phone field.
        if (On("phoneFax") && !string.IsNullOrWhiteSpace(c.Phone))
        {
            lines.Add(("companyphone", "Tel. " + c.Phone));
        }

        // Web and company email share one "web" line split by " | ", so either alone prints with
        // no separator.
        var web = new[]
        {
            On("web") ? c.Web : "",
            On("companyEmail") ? c.Email : "",
        }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (web.Count > 0)
        {
            lines.Add(("web", string.Join(" | ", web)));
        }

        if (On("footer") && !string.IsNullOrWhiteSpace(Footer))
        {
            lines.Add(("footer", Footer));
        }

        // Lines follow a fixed order, not the order of ids in Show; unknown ids in Show have no
        // effect.
        return lines;
    }
}
