namespace RalroVia.Core.Templates;

/// <summary>Wire names and prefixes for the kinds, one place for them all.</summary>
public static class TemplateKinds
{
    /// <summary>
    /// Any kind not listed, Receipt included, maps to "receipt".
    /// </summary>
    public static string ApiKind(this TemplateKind k) => k switch
    {
        TemplateKind.Invoice => "invoice",
        TemplateKind.Offer => "offer",
        TemplateKind.Delivery => "delivery",
        TemplateKind.Order => "order",
        TemplateKind.Letter => "letter",
        _ => "receipt",
    };

    /// <summary>
    /// Any kind not listed, Receipt included, gets the receipt prefix.
    /// </summary>
    public static string DefaultPrefix(this TemplateKind k) => k switch
    {
        TemplateKind.Invoice => "RE",
        TemplateKind.Offer => "AN",
        TemplateKind.Delivery => "LS",
        TemplateKind.Order => "AB",
        TemplateKind.Letter => "BR", // Brief
        _ => "QU",
    };

    /// <summary>Whether the document has a position table — a receipt and a letter do not.</summary>
    public static bool HasItems(this TemplateKind k) =>
        k is TemplateKind.Invoice or TemplateKind.Offer or TemplateKind.Delivery
            or TemplateKind.Order;

    /// <summary>Whether the document carries its own running number.</summary>
    public static bool Numbered(this TemplateKind k) => k != TemplateKind.Letter;

    /// <summary>
    /// Every kind except Letter, in enum order.
    /// </summary>
    public static IEnumerable<TemplateKind> NumberedKinds =>
        Enum.GetValues<TemplateKind>().Where(k => k.Numbered());
}

/// <summary>The VAT rates offered for items.</summary>
public static class VatRates
{
    /// <summary>
    /// Percent values, offered in this order.
    /// </summary>
    public static readonly int[] All = [19, 7, 0];
}

/// <summary>Unit codes for the e-invoice, the ones a typical calculation needs.</summary>
public static class UnitCodes
{
    /// <summary>
    /// Codes from the UN/ECE recommendation 20 list used by e-invoices.
    /// </summary>
    public static readonly string[] All =
        ["C62", "HUR", "DAY", "MON", "LS", "KGM", "TNE", "MTR", "MTK", "MTQ", "LTR",
            "KMT", "SET", "PR"];
}
