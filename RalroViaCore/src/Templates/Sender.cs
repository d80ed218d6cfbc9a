namespace RalroVia.Core.Templates;

/// <summary>
/// The issuer of a document: the address as in <see cref="Party"/>, plus contact, tax and bank
/// data for the sender block, the footer and the e-invoice.
/// </summary>
public sealed record Sender
{
    public string Name { get; init; } = "";
    public string Addition { get; init; } = "";
    public string Street { get; init; } = "";
    public string Zip { get; init; } = "";
    public string City { get; init; } = "";
    public string Country { get; init; } = "DE";

    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Web { get; init; } = "";
    public string ContactName { get; init; } = "";

    public string VatId { get; init; } = "";
    public string TaxNo { get; init; } = "";

    public string Iban { get; init; } = "";
    public string Bic { get; init; } = "";
    public string BankName { get; init; } = "";

    /// <summary>The country as trimmed upper case, "DE" when none is given.</summary>
    public string CountryCode =>
        !string.IsNullOrWhiteSpace(Country) ? Country.Trim().ToUpperInvariant() : "DE";

    /// <summary>Zip and city joined by a space; blank parts drop out.</summary>
    public string ZipCity => string.Join(" ", new[] { Zip.Trim(), City.Trim() }.Where(s => s.Length > 0));

    /// <summary>As for <see cref="Party.HasAddress"/>: street and city.</summary>
    public bool HasAddress =>
        !string.IsNullOrWhiteSpace(Street) && !string.IsNullOrWhiteSpace(City);

    /// <summary>The one-line return address above the address window (DIN 5008): name · street · zip city.</summary>
    public string ReturnLine() =>
        string.Join(" · ", new[] { Name.Trim(), Street.Trim(), ZipCity }.Where(s => s.Length > 0));

    /// <summary>
    /// Footer lines of a document: address, contact, tax numbers with the document language's
    /// labels, bank. Lines with nothing in them are left out.
    /// </summary>
    public List<string> FooterLines(string vatIdLabel, string taxNoLabel)
    {
        static string Join(params string[] parts) => string.Join(" · ", parts.Select(p => p.Trim()).Where(p => p.Length > 0));
        return new[]
        {
            Join(Name, Addition, Street, ZipCity),
            Join(Phone, Email, Web),
            Join(VatId.Trim().Length > 0 ? vatIdLabel + " " + VatId.Trim() : "",
                TaxNo.Trim().Length > 0 ? taxNoLabel + " " + TaxNo.Trim() : ""),
            Join(BankName, Iban.Trim().Length > 0 ? "IBAN " + Templates.Iban.Format(Iban) : "",
                Bic.Trim().Length > 0 ? "BIC " + Bic.Trim() : ""),
        }.Where(l => l.Length > 0).ToList();
    }
}
