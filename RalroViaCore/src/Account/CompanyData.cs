using RalroVia.Core.Templates;

namespace RalroVia.Core.Account;

/// <summary>What the account server knows about the company, the signed-in employee and the licence (see <see cref="CompanyJson"/>).</summary>
public sealed record CompanyData
{
    public string Etag { get; init; } = "";
    public Company Company { get; init; } = new();
    public Employee Employee { get; init; } = new();
    public string LicencePlan { get; init; } = "";
    /// <summary>ISO date as the server sends it; "" when open-ended.</summary>
    public string LicenceUntil { get; init; } = "";
    public int Seats { get; init; }
    public SignatureTemplate? Template { get; init; }
    public string LegalNotice { get; init; } = "";
}

/// <summary>Bank account of the company.</summary>
public sealed record Bank(string Name, string Iban, string Bic);

/// <summary>The company's master data: address, contact, tax and register data, bank, branding.</summary>
public sealed record Company
{
    public long? Id { get; init; }
    public string Name { get; init; } = "";
    public string LegalForm { get; init; } = "";
    public string Street { get; init; } = "";
    public string Zip { get; init; } = "";
    public string City { get; init; } = "";
    public string Country { get; init; } = "DE";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Web { get; init; } = "";
    public string VatId { get; init; } = "";
    public string TaxNo { get; init; } = "";
    public string RegisterCourt { get; init; } = "";
    public string RegisterNo { get; init; } = "";
    public string ManagingDirectors { get; init; } = "";
    public Bank? Bank { get; init; }
    /// <summary>Free footer text of the company's documents.</summary>
    public string Footer { get; init; } = "";
    /// <summary>Further labelled entries for the footer.</summary>
    public List<(string Label, string Value)> Extra { get; init; } = [];
    /// <summary>Number prefixes by document kind (API name).</summary>
    public Dictionary<string, string> NumberPrefixes { get; init; } = [];
    public bool SmallBusiness { get; init; }
    public int LogoVersion { get; init; }
    public int StampVersion { get; init; }
    public string BrandColor { get; init; } = "";
    public string LogoUrl { get; init; } = "";
    public string StampUrl { get; init; } = "";

    /// <summary>
    /// The legally required footer of business letters (§ 35a GmbHG, § 37a HGB): name and legal
    /// form with address, register, managing directors, tax numbers, bank, then the company's own
    /// footer text and extra entries. Lines with nothing in them are left out.
    /// </summary>
    public List<string> LegalFooterLines()
    {
        static string Join(string sep, params string[] parts) => string.Join(sep, parts.Select(p => p.Trim()).Where(p => p.Length > 0));
        // The legal form is added unless the name already carries it ("Muster GmbH").
        var name = Name.Contains(LegalForm.Trim(), StringComparison.OrdinalIgnoreCase) ? Name : Join(" ", Name, LegalForm);
        return new[]
        {
            Join(" · ", name, Street, Join(" ", Zip, City)),
            Join(" · ", Join(" ", RegisterCourt, RegisterNo),
                ManagingDirectors.Trim().Length > 0 ? "Geschäftsführung: " + ManagingDirectors.Trim() : ""),
            Join(" · ", VatId.Trim().Length > 0 ? "USt-IdNr. " + VatId.Trim() : "",
                TaxNo.Trim().Length > 0 ? "St.-Nr. " + TaxNo.Trim() : ""),
            Bank is null ? "" : Join(" · ", Bank.Name, Bank.Iban.Trim().Length > 0 ? "IBAN " + Iban.Format(Bank.Iban) : "",
                Bank.Bic.Trim().Length > 0 ? "BIC " + Bank.Bic.Trim() : ""),
            Footer.Trim(),
            Join(" · ", [.. Extra.Select(e => Join(": ", e.Label, e.Value))]),
        }.Where(l => l.Length > 0).ToList();
    }
}

/// <summary>The employee's own entries of the signature template, as the employee sends them to the server.</summary>
public sealed record EmployeeTemplate(Employee Employee);
