/*
 * Keys the findings of the document check in ProblemCode, and pairs one code with an optional line
 * hint in Problem, whose Line defaults to -1 when none is given. The members carry no explicit
 * values, so each one's number is its position: adding or moving a member in the middle renumbers
 * every member after it.
 */
namespace RalroVia.Core.Templates;

/// <summary>Geschlüsselter Befund der Belegprüfung.</summary>
public enum ProblemCode
{
    /// <summary>
    /// As the first member, NameRequired has the value 0, which is also default(ProblemCode), so a
    /// field that was never set reads as this code.
    /// </summary>
    NameRequired,
    RecipientRequired,
    InvalidRecipient,
    RecipientNameRequired,
    RecipientAddressLineRequired,
    CompanyDataRequired,
    CompanyStreetRequired,
    CompanyPostalCodeRequired,
    CompanyPostalCodeFormat,
    CompanyCityRequired,
    PostalCodeFormat,
    ItemNameRequired,
    ItemDescriptionRequired,
    ItemQuantityRequired,
    ItemQuantityFormat,
    ItemUnitRequired,
    ItemPriceRequired,
    ItemPriceFormat,
    NegativePosition,
    InvoiceDateRequired,
    DateFormat,
    DateOrder,
    PurchaseDateRequired,
    VehicleIdentifierRequired,
    ColorRequired,
    MileageRequired,
    MileageFormat,
    FirstRegistrationRequired,
    ReceiptDateRequired,
    ReceiptAmountRequired,
    IbanFormat,
    IbanChecksum,
    BicFormat,
    TaxRateRequired,
    TaxRateUnknownRate,
    SmallAmountNoMixedRates,
    SmallAmountRate,
    OssNeedsForeignTarget,
    ReverseChargeMixedRate,
    IntraCommunityNeedsB2B,
    ExemptionNoteRequired,
    IntraCommunityNeedsForeignTarget,
    GateLocalWithForeignFlow,
    OutOfProfile,
    OutOfProfileLine,
    ImplausibleAmount,
    OutOfScopeVatMode,
    OutOfScopeCompanySeller,
    SenderName,
    SenderAddress,
    SenderTaxId,
    SenderCountry,
    RecipientName,
    RecipientAddress,
    RecipientCountry,
    BuyerVatId,
    ServiceDate,
    ServicePeriod,
    ExemptionNote,
    NegativeTotal,
    NoItems,
    ItemDescription,
    ItemQuantity,
    ItemPrice,
    IbanInvalid,
    PaymentDays,
    Skonto,
    ReceiptAmount,
    ReceiptPurpose,
    LetterContent
}

/// <summary>Ein Befund; <see cref="Line"/> ist ein Zeilenhinweis ohne darstellende Freitexte.</summary>
public sealed record Problem(ProblemCode Code, int Line = -1);
