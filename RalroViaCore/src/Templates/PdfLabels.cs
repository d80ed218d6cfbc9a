/*
 * Holds the fixed text that document PDFs print, as one immutable record with German defaults and
 * an English instance that replaces each text through init properties. Callers pick a set with
 * For, then read titles, column headings and notes directly or through helpers that map a template
 * kind or a unit code to its text. Patterns with numbered placeholders go through F, so numbers
 * and dates are formatted with the culture tied to the set's Lang. Defaults builds the starter
 * DocData for a new document, and Cii bundles the tax and payment notes for the document's CII
 * data.
 */
namespace RalroVia.Core.Templates;

/// <summary>
/// Localised strings for document PDFs. The default is German; use <see cref="English"/>
/// for English documents.
/// </summary>
public sealed record PdfLabels
{
    /// <summary>The default label set, German.</summary>
    public static readonly PdfLabels German = new();

    /// <summary>English labels; the tax notes keep their German wording alongside.</summary>
    public static readonly PdfLabels English = new()
    {
        Lang = "en",
        TitleInvoice = "Invoice", TitleOffer = "Offer", TitleDelivery = "Delivery note", TitleOrder = "Order confirmation", TitleReceipt = "Receipt",
        NumberInvoice = "Invoice no.", NumberOffer = "Offer no.", NumberDelivery = "Delivery note no.", NumberOrder = "Order no.", NumberReceipt = "Receipt no.", NumberPending = "(assigned at export)",
        Date = "Date", ServiceDate = "Delivery date", ServicePeriod = "Service period", DeliveryDate = "Delivery date",
        CustomerNo = "Customer no.", YourRef = "Your ref.", YourRefDate = "Your message of", OurRef = "Our ref.", Contact = "Contact", Phone = "Phone", Email = "Email",
        BuyerVatId = "Your VAT ID", BuyerReference = "Buyer ref.", ValidUntil = "Valid until",
        ColPos = "Pos.", ColDescription = "Description", ColQty = "Qty", ColUnit = "Unit", ColUnitPrice = "Unit price", ColVat = "VAT", ColTotal = "Amount",
        NetAtRate = "Net {0}", VatAtRate = "VAT {0}", NetTotal = "Net total", VatTotal = "VAT total", GrossTotal = "Total amount", Total = "Total amount",
        DueBy = "Payable without deduction by {0}.", DueNow = "Payable immediately without deduction.",
        Skonto = "If paid by {0} we grant {1} cash discount ({2}); amount payable {3}.", Bank = "Bank details: {0}",
        VatIdLabel = "VAT ID", TaxNoLabel = "Tax no.",
        SmallBusinessNote = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet. (Small business: no VAT is charged under § 19 UStG.)",
        SmallBusinessReason = "Kleinunternehmer gemäß § 19 UStG",
        ReverseChargeNote = "Steuerschuldnerschaft des Leistungsempfängers (reverse charge, § 13b UStG)",
        OfferValidity = "This offer is valid until {0}.", DeliveryReceived = "Goods received complete and in good condition:", SignatureLine = "Date, signature of recipient",
        ReceiptAmount = "Amount", ReceiptFrom = "Received from", ReceiptPurpose = "For",
        ReceiptIncludesVat = "The amount includes {0} VAT ({1}). Net amount: {2}.", ReceiptPlaceDate = "Place, date", ReceiptSignature = "Amount received with thanks (signature)",
        Page = "Page {0} of {1}",
        Units = new Dictionary<string, string>
        {
            ["C62"] = "pcs", ["HUR"] = "h", ["DAY"] = "days", ["MON"] = "months", ["LS"] = "lump sum",
            ["KGM"] = "kg", ["TNE"] = "t", ["MTR"] = "m", ["MTK"] = "m²", ["MTQ"] = "m³", ["LTR"] = "l", ["KMT"] = "km",
            ["SET"] = "set", ["PR"] = "pair"
        }
    };

    /// <summary>
    /// Lang is the only property the code here reads for behaviour: F and Cii pass it to DocFormat
    /// for culture and date formatting. A set given English texts but left at the default Lang
    /// would still format its values as "de".
    /// </summary>
    public string Lang { get; init; } = "de";

    /// <summary>
    /// Titles are reached through Title by template kind; a new kind needs both a property here and
    /// an arm in Title, or it prints an empty title.
    /// </summary>
    public string TitleInvoice { get; init; } = "Rechnung";
    public string TitleOffer { get; init; } = "Angebot";
    public string TitleDelivery { get; init; } = "Lieferschein";
    public string TitleOrder { get; init; } = "Auftragsbestätigung";
    public string TitleReceipt { get; init; } = "Quittung";

    public string NumberInvoice { get; init; } = "Rechnungsnr.";
    public string NumberOffer { get; init; } = "Angebotsnr.";
    public string NumberDelivery { get; init; } = "Lieferschein-Nr.";
    public string NumberOrder { get; init; } = "Auftragsnr.";
    public string NumberReceipt { get; init; } = "Quittungsnr.";
    public string NumberPending { get; init; } = "(wird beim Export vergeben)";

    public string Date { get; init; } = "Datum";
    public string ServiceDate { get; init; } = "Leistungsdatum";
    public string ServicePeriod { get; init; } = "Leistungszeitraum";
    public string DeliveryDate { get; init; } = "Lieferdatum";

    public string CustomerNo { get; init; } = "Kundennr.";
    public string YourRef { get; init; } = "Ihr Zeichen";
    public string YourRefDate { get; init; } = "Ihre Nachricht vom";
    public string OurRef { get; init; } = "Unser Zeichen";
    public string Contact { get; init; } = "Ansprechpartner";
    public string Phone { get; init; } = "Telefon";
    public string Email { get; init; } = "E-Mail";

    public string BuyerVatId { get; init; } = "Ihre USt-IdNr.";
    /// <summary>
    /// The German default names the Leitweg-ID while the English set says "Buyer ref."; both are
    /// the same property, so both label the same field.
    /// </summary>
    public string BuyerReference { get; init; } = "Leitweg-ID";
    public string ValidUntil { get; init; } = "Gültig bis";

    public string ColPos { get; init; } = "Pos.";
    public string ColDescription { get; init; } = "Bezeichnung";
    public string ColQty { get; init; } = "Menge";
    public string ColUnit { get; init; } = "Einheit";
    public string ColUnitPrice { get; init; } = "Einzelpreis";
    public string ColVat { get; init; } = "USt";
    public string ColTotal { get; init; } = "Betrag";

    /// <summary>
    /// {0} receives the rate; F fills it, and string.Format throws FormatException when a pattern
    /// cites an index beyond the arguments supplied.
    /// </summary>
    public string NetAtRate { get; init; } = "Netto {0}";
    public string VatAtRate { get; init; } = "USt {0}";
    public string NetTotal { get; init; } = "Summe netto";
    public string VatTotal { get; init; } = "Summe USt";
    /// <summary>
    /// GrossTotal and Total carry identical wording in both sets, so the printed sum reads the same
    /// whichever one a layout uses.
    /// </summary>
    public string GrossTotal { get; init; } = "Gesamtbetrag";
    public string Total { get; init; } = "Gesamtbetrag";

    /// <summary>
    /// Cii fills DueBy's placeholder with the due date already formatted as text; DueNow has no
    /// placeholder and is used as it stands.
    /// </summary>
    public string DueBy { get; init; } = "Zahlbar ohne Abzug bis {0}.";
    public string DueNow { get; init; } = "Zahlbar sofort ohne Abzug.";
    /// <summary>
    /// Four placeholders, {0} the payment deadline and {3} the amount payable, so callers must pass
    /// four arguments through F or string.Format throws.
    /// </summary>
    public string Skonto { get; init; } = "Bei Zahlung bis {0} gewähren wir {1} Skonto ({2}); Zahlbetrag {3}.";
    public string Bank { get; init; } = "Bankverbindung: {0}";

    public string VatIdLabel { get; init; } = "USt-IdNr.";
    public string TaxNoLabel { get; init; } = "St.-Nr.";

    /// <summary>
    /// Cii hands these three texts to CiiTexts without formatting, so any placeholder put into them
    /// would appear literally.
    /// </summary>
    public string SmallBusinessNote { get; init; } = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.";
    public string SmallBusinessReason { get; init; } = "Kleinunternehmer gemäß § 19 UStG";
    public string ReverseChargeNote { get; init; } = "Steuerschuldnerschaft des Leistungsempfängers";

    public string OfferValidity { get; init; } = "Dieses Angebot ist gültig bis {0}.";
    public string DeliveryReceived { get; init; } = "Ware vollständig und in einwandfreiem Zustand erhalten:";
    public string SignatureLine { get; init; } = "Datum, Unterschrift Empfänger";

    public string ReceiptAmount { get; init; } = "Betrag";
    public string ReceiptFrom { get; init; } = "Erhalten von";
    public string ReceiptPurpose { get; init; } = "Für";
    /// <summary>
    /// Three placeholders, the last ({2}) being the net amount.
    /// </summary>
    public string ReceiptIncludesVat { get; init; } = "Im Betrag sind {0} USt ({1}) enthalten. Nettobetrag: {2}.";
    public string ReceiptPlaceDate { get; init; } = "Ort, Datum";
    public string ReceiptSignature { get; init; } = "Betrag dankend erhalten (Unterschrift)";

    /// <summary>
    /// {0} is the current page and {1} the page count.
    /// </summary>
    public string Page { get; init; } = "Seite {0} von {1}";

    /// <summary>Unit names by UN/ECE code; the codes themselves stay in the XML.</summary>
    public IReadOnlyDictionary<string, string> Units { get; init; } = new Dictionary<string, string>
    {
        ["C62"] = "Stk.", ["HUR"] = "Std.", ["DAY"] = "Tage", ["MON"] = "Monate", ["LS"] = "pauschal",
        ["KGM"] = "kg", ["TNE"] = "t", ["MTR"] = "m", ["MTK"] = "m²", ["MTQ"] = "m³", ["LTR"] = "l", ["KMT"] = "km",
        ["SET"] = "Satz", ["PR"] = "Paar"
    };

    /// <summary>
    /// Only the exact string "en" selects English; null, "de", "EN" or any other value gives
    /// German. Each call returns one of the two shared static instances rather than a new record.
    /// </summary>
    public static PdfLabels For(string? lang) => lang == "en" ? English : German;

    /// <summary>
    /// Kinds without an arm, such as Letter, yield an empty string, so the caller gets no title
    /// rather than an exception.
    /// </summary>
    public string Title(TemplateKind k) => k switch
    {
        TemplateKind.Invoice => TitleInvoice,
        TemplateKind.Offer => TitleOffer,
        TemplateKind.Delivery => TitleDelivery,
        TemplateKind.Order => TitleOrder,
        TemplateKind.Receipt => TitleReceipt,
        _ => ""
    };

    /// <summary>
    /// Each listed kind maps to its own number label; Letter and any other unlisted kind fall back
    /// to OurRef, so the header still has a reference label.
    /// </summary>
    public string NumberLabel(TemplateKind k) => k switch
    {
        TemplateKind.Invoice => NumberInvoice,
        TemplateKind.Offer => NumberOffer,
        TemplateKind.Delivery => NumberDelivery,
        TemplateKind.Order => NumberOrder,
        TemplateKind.Receipt => NumberReceipt,
        _ => OurRef
    };

    /// <summary>The UN/ECE code spelled out ("C62" → "Stk."). Falls back to the code itself.</summary>
    public string Unit(string code) => Units.TryGetValue(code, out var u) ? u : code;

    /// <summary>
    /// Arguments are formatted with the provider DocFormat.Culture gives for Lang rather than the
    /// thread's current culture; arguments already turned into strings pass through unchanged.
    /// </summary>
    public string F(string pattern, params object[] args) => string.Format(DocFormat.Culture(Lang), pattern, args);

    /// <summary>
    /// Starter content per template, in German or English.
    /// </summary>
    public static DocData Defaults(TemplateKind kind, string lang)
    {
        // As in For, only the exact "en" picks the English texts, yet Language keeps the value
        // given, so "fr" produces German starter text on a document whose Language is "fr".
        var en = lang == "en";
        // blank supplies every field not set below; each arm copies it with a with expression, so
        // blank itself is never changed and its Date serves as the base for the dates derived
        // below.
        var blank = new DocData { Kind = kind, Language = lang };
        // Only invoices keep DocData's default PaymentDays; every other kind clears it to "".
        // Invoices and delivery notes set ServiceDate to the document date, and offers get
        // ValidUntil 30 days after it through AddDays, which rolls over month ends. Letters and
        // unlisted kinds start with an empty Items list, while invoice, offer, delivery and order
        // keep DocData's default items.
        return kind switch
        {
            TemplateKind.Invoice => blank with
            {
                Intro = en ? "Thank you for your order. We invoice the following:" : "Vielen Dank für Ihren Auftrag. Wir berechnen Ihnen folgende Leistungen:",
                Closing = en ? "Kind regards" : "Mit freundlichen Grüßen",
                ServiceDate = blank.Date
            },
            TemplateKind.Offer => blank with
            {
                Intro = en ? "Thank you for your enquiry. We are pleased to offer:" : "Vielen Dank für Ihre Anfrage. Gerne bieten wir Ihnen an:",
                Closing = en ? "We look forward to your order." : "Wir freuen uns auf Ihren Auftrag.",
                ValidUntil = blank.Date.AddDays(30),
                PaymentDays = ""
            },
            TemplateKind.Delivery => blank with
            {
                Intro = en ? "We deliver the following goods:" : "Wir liefern Ihnen folgende Waren:",
                ServiceDate = blank.Date,
                PaymentDays = ""
            },
            TemplateKind.Order => blank with
            {
                Intro = en ? "Thank you for your order, which we confirm as follows:" : "Vielen Dank für Ihren Auftrag, den wir wie folgt bestätigen:",
                Closing = en ? "Kind regards" : "Mit freundlichen Grüßen",
                PaymentDays = ""
            },
            TemplateKind.Letter => blank with
            {
                Salutation = en ? "Dear Sir or Madam," : "Sehr geehrte Damen und Herren,",
                Closing = en ? "Kind regards" : "Mit freundlichen Grüßen",
                Items = [],
                PaymentDays = ""
            },
            _ => blank with { Items = [], PaymentDays = "" }
        };
    }

    /// <summary>The texts for the notes of a document's CII data — see <see cref="CiiTexts"/>.</summary>
    public CiiTexts Cii(DocData doc)
    {
        // A due date is printed only when PaymentDaysInt matches the pattern > 0; zero, a negative
        // value or a null result falls to DueNow. For example, 14 gives DueBy filled with
        // DueDate() rendered by DocFormat.Date in this set's Lang.
        var due = doc.PaymentDaysInt() is > 0
            ? F(DueBy, DocFormat.Date(doc.DueDate(), Lang))
            : DueNow;
        // CiiTexts is built by position from four strings, so swapping two arguments would compile
        // yet put one note in another's slot; the order is reason, small-business note,
        // reverse-charge note, then the due text.
        return new CiiTexts(SmallBusinessReason, SmallBusinessNote, ReverseChargeNote, due);
    }
}
