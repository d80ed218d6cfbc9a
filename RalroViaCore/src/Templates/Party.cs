namespace RalroVia.Core.Templates;

/// <summary>One of the addresses a document carries. An empty Party is a valid
/// value.</summary>
public sealed record Party
{
    public string Name { get; init; } = "";
    public string Addition { get; init; } = "";
    public string Street { get; init; } = "";
    public string Zip { get; init; } = "";
    public string City { get; init; } = "";
    /// <summary>
    /// A new Party defaults to Germany.
    /// </summary>
    public string Country { get; init; } = "DE";
    public string VatId { get; init; } = "";
    public string Email { get; init; } = "";

    public bool HasName => !string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Zip is not required, so street and city alone count as an address.
    /// </summary>
    public bool HasAddress =>
        !string.IsNullOrWhiteSpace(Street) && !string.IsNullOrWhiteSpace(City);

    /// <summary>
    /// Email, VAT number and country are ignored here, so a Party holding only those is still
    /// empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Street)
        && string.IsNullOrWhiteSpace(City);

    /// <summary>The country as trimmed upper case, "DE" when none is given.</summary>
    public string CountryCode =>
        !string.IsNullOrWhiteSpace(Country) ? Country.Trim().ToUpperInvariant() : "DE";

    /// <summary>What the address selector compares against the saved ones.</summary>
    public string Key => string.Join("|",
        new[] { Name, Street, Zip, City }.Select(s => s.Trim().ToLowerInvariant()));
}
