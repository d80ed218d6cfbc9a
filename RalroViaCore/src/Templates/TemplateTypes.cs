namespace RalroVia.Core.Templates;

/// <summary>
/// The business documents the template editor makes. The order is the order of
/// <see cref="TemplateKinds.NumberedKinds"/>, so new kinds go at the end.
/// </summary>
public enum TemplateKind
{
    Invoice,
    Offer,
    Delivery,
    Order,
    Receipt,
    Letter,
}

/// <summary>How VAT applies to a document.</summary>
public enum VatMode
{
    /// <summary>Regular VAT at the item rates.</summary>
    Standard,
    /// <summary>Small business under § 19 UStG: no VAT is charged.</summary>
    SmallBusiness,
    /// <summary>The recipient owes the tax (§ 13b UStG).</summary>
    ReverseCharge,
    /// <summary>Outside the scope of VAT.</summary>
    NotTaxed,
}

/// <summary>Tax category of a line or group; <see cref="TaxCategoryCodes.Code"/> gives the CII code.</summary>
public enum TaxCategory
{
    Standard,
    Zero,
    Exempt,
    ReverseCharge,
}

/// <summary>One item row as the form holds it: the numbers stay text until they are parsed.</summary>
public sealed record ItemInput(string Description, string Qty, string Unit, string Price, int Rate);

/// <summary>The texts of the e-invoice notes, in the document language (see <see cref="PdfLabels.Cii"/>).</summary>
public sealed record CiiTexts(string SmallBusinessReason, string SmallBusinessNote, string ReverseChargeReason, string PaymentTerms);
