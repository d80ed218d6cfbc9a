/*
 * Turns an invoice document into UN/CEFACT Cross Industry Invoice XML text. Build takes the totals
 * it is given, or computes them from the document, and falls back to default German legal texts
 * when none are passed. It then writes the context, header notes, line items, seller and buyer,
 * delivery, VAT breakdown, payment terms and sums in the element order the schema expects. Line
 * amounts and tax groups come from the totals, while quantity, price, unit and name are read again
 * from the raw item strings; the two lists are matched by index. All element text goes through
 * Escape inside a private builder that tracks the nesting depth for indentation.
 */
using System.Globalization;
using System.Text;

namespace RalroVia.Core.Templates;

/// <summary>
/// E-invoice: the invoice as an UN/CEFACT Cross Industry Invoice (CII, D16B) for the EN 16931
/// profile (urn:cen.eu:en16931:2017) and the XRechnung 3.0 profile. The output is indented by two
/// spaces per level; dates use udt:DateTimeString with format="102" (CCYYMMDD).
/// </summary>
public static class CiiXml
{
    public const string GuidelineEn16931 = "urn:cen.eu:en16931:2017";

    /// <summary>XRechnung 3.0 profile identifier (CIUS of EN 16931).</summary>
    public const string GuidelineXRechnung =
        "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";

    /// <summary>
    /// XML-escape a string: &amp; &lt; &gt; &quot; &apos;; \t \n \r pass; other control chars
    /// and U+FFFE/U+FFFF become " "; all other characters (including umlauts) stay.
    /// </summary>
    public static string Escape(string s)
    {
        // The extra 16 characters only size the buffer in advance; any escaped entity that grows
        // the text beyond that simply enlarges the builder.
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); continue;
                case '<': sb.Append("&lt;"); continue;
                case '>': sb.Append("&gt;"); continue;
                case '"': sb.Append("&quot;"); continue;
                case '\'': sb.Append("&apos;"); continue;
                // These three control characters are allowed in XML 1.0 and stay as they are, so
                // multi-line notes and descriptions keep their line breaks.
                case '\t' or '\n' or '\r': sb.Append(c); continue;
            }
            // XML 1.0: U+FFFE/FFFF are not characters even though C# takes them as chars.
            if (c < 0x20 || c == '\uFFFE' || c == '\uFFFF')
                sb.Append(' ');
            else
                sb.Append(c);
        }
        // Non-BMP characters arrive as two surrogate chars, both above 0x20, so the final branch
        // copies them unchanged and the pair stays intact.
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps the digits free of the current culture, so a value of 5 March 2024
    /// always becomes 20240305.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Money.Plain rounds half away from zero to exactly two decimals with a dot and no grouping,
    /// so 12.345 becomes "12.35" and -3 becomes "-3.00".
    /// </summary>
    private static string Amt(decimal v) => Money.Plain(v);

    /// <summary>
    /// The rate is always written with two decimals: 19 becomes "19.00" and 7.125 becomes "7.13".
    /// </summary>
    private static string Rate(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero)
        .ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quantities carry no forced decimals and keep up to twelve: 3 becomes "3" and 1.5 becomes
    /// "1.5".
    /// </summary>
    private static string Qty(decimal v) => v.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>Net price without exponent at full precision, but with at least two decimals (0 becomes 0.00).</summary>
    private static string PriceText(decimal v)
    {
        // The decimals are counted on the trimmed text: 12.5 gives "12.5", which has one decimal,
        // so the two-decimal form "12.50" is used; 1.2345 has four decimals and is kept; 0 gives
        // "0" with no dot, so it becomes "0.00".
        var iv = v.ToString("0.############", CultureInfo.InvariantCulture);
        var dot = iv.IndexOf('.');
        var dec = dot < 0 ? 0 : iv.Length - dot - 1;
        return dec >= 2 ? iv : v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// BT-120 exemption reason: for category E the small-business text or the optional exemption note;
    /// for AE the reverse-charge text.
    /// </summary>
    private static string? ExemptionReason(TaxCategory cat, DocData doc, CiiTexts texts) => cat switch
    {
        TaxCategory.Exempt => doc.VatMode == VatMode.SmallBusiness
            ? texts.SmallBusinessReason
            : string.IsNullOrWhiteSpace(doc.ExemptionNote) ? null : doc.ExemptionNote.Trim(),
        TaxCategory.ReverseCharge => texts.ReverseChargeReason,
        _ => null,
    };

    /// <summary>BuildCII.</summary>
    public static string Build(
        DocData doc,
        Totals? totals = null,
        CiiTexts? texts = null,
        string guideline = GuidelineEn16931)
    {
        totals ??= InvoiceCalc.Calc(doc);
        // These texts are used only when the caller passes none; callers with another document
        // language must pass their own.
        texts ??= new CiiTexts(
            "Kleinunternehmer gemäß § 19 UStG",
            "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.",
            "Steuerschuldnerschaft des Leistungsempfängers",
            "");

        var items = Validation.UsedItems(doc);
        var x = new XmlBuilder();
        // The XML declaration is appended straight to the buffer, before any Open call, so it
        // stays at depth zero with no indentation.
        x.Sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");

        x.Open("rsm:CrossIndustryInvoice",
            " xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\"" +
            " xmlns:qdt=\"urn:un:unece:uncefact:data:standard:QualifiedDataType:100\"" +
            " xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\"" +
            " xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"" +
            " xmlns:udt=\"urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100\"");

        // --- context
        x.Open("rsm:ExchangedDocumentContext", "");
        x.Open("ram:GuidelineSpecifiedDocumentContextParameter", "");
        x.Leaf("ram:ID", guideline);
        x.Close("ram:GuidelineSpecifiedDocumentContextParameter");
        x.Close("rsm:ExchangedDocumentContext");

        // --- document header
        x.Open("rsm:ExchangedDocument", "");
        x.Leaf("ram:ID", doc.Number);
        // 380 is the UNTDID 1001 code for a commercial invoice; every document built here carries
        // it, whatever the document holds.
        x.Leaf("ram:TypeCode", "380");
        x.DateTime("ram:IssueDateTime", doc.Date);

        // document notes: VAT-mode text, exemption note and free notes
        var notes = new List<string>();
        // The notes are written in a fixed order: the VAT-mode text first, then the exemption note
        // for untaxed documents, then the free notes. Each one becomes its own IncludedNote.
        if (doc.VatMode == VatMode.SmallBusiness)
            notes.Add(texts.SmallBusinessNote);
        if (doc.VatMode == VatMode.ReverseCharge)
            notes.Add(texts.ReverseChargeReason);
        if (doc.VatMode == VatMode.NotTaxed && !string.IsNullOrWhiteSpace(doc.ExemptionNote))
            notes.Add(doc.ExemptionNote.Trim());
        if (!string.IsNullOrWhiteSpace(doc.Notes))
            notes.Add(doc.Notes.Trim());
        foreach (var n in notes)
        {
            x.Open("ram:IncludedNote");
            x.Leaf("ram:Content", n);
            x.Close("ram:IncludedNote");
        }
        x.Close("rsm:ExchangedDocument");

        // --- transaction
        x.Open("rsm:SupplyChainTradeTransaction", "");

        // line items; the line total is already the calculated value including the
        // negative handling and rounding
        for (var k = 0; k < items.Count; k++)
        {
            // Items and calculated lines are paired by position; if the totals hold fewer lines,
            // the extra items are dropped rather than written without amounts.
            if (k >= totals.Lines.Count)
                break;
            var item = items[k];
            var line = totals.Lines[k];
            // Unparseable or empty fields fall back to quantity 1 and price 0, so a line is still
            // written; its amount always comes from the calculated line.
            var q = Money.Parse(item.Qty) ?? 1m;
            var pRaw = Money.Parse(item.Price) ?? 0m;
            // on negative prices keep quantity x price = line total, the price itself stays positive
            if (pRaw < 0) { pRaw = -pRaw; q = -q; }

            x.Open("ram:IncludedSupplyChainTradeLineItem", "");
            x.Open("ram:AssociatedDocumentLineDocument", "");
            x.Leaf("ram:LineID", (k + 1).ToString(CultureInfo.InvariantCulture));
            x.Close("ram:AssociatedDocumentLineDocument");
            x.Open("ram:SpecifiedTradeProduct", "");
            // first line = article name, the rest = optional description (BT-153 / BT-154)
            var d = item.Description.Trim().Replace("\r\n", "\n").Split('\n');
            x.Leaf("ram:Name", string.IsNullOrWhiteSpace(d[0]) ? "-" : d[0]);
            var descRest = string.Join("\n", d.Skip(1)).Trim();
            if (descRest.Length > 0)
                x.Leaf("ram:Description", descRest);
            x.Close("ram:SpecifiedTradeProduct");

            x.Open("ram:SpecifiedLineTradeAgreement", "");
            x.Open("ram:NetPriceProductTradePrice", "");
            x.Leaf("ram:ChargeAmount", PriceText(pRaw));
            x.Close("ram:NetPriceProductTradePrice");
            x.Close("ram:SpecifiedLineTradeAgreement");

            x.Open("ram:SpecifiedLineTradeDelivery", "");
            // Leaf escapes only the element value, not the attribute string, so the unit is
            // escaped here; blank units fall back to C62.
            x.Leaf("ram:BilledQuantity", Qty(q), " unitCode=\"" + Escape(string.IsNullOrWhiteSpace(item.Unit) ? "C62" : item.Unit) + "\"");
            x.Close("ram:SpecifiedLineTradeDelivery");

            x.Open("ram:SpecifiedLineTradeSettlement", "");
            x.Open("ram:ApplicableTradeTax", "");
            x.Leaf("ram:TypeCode", "VAT");
            // Code() maps Standard, Zero and Exempt to S, Z and E, and any other category to AE.
            x.Leaf("ram:CategoryCode", line.Category.Code());
            x.Leaf("ram:RateApplicablePercent", Rate(line.Rate));
            x.Close("ram:ApplicableTradeTax");
            x.Open("ram:SpecifiedTradeSettlementLineMonetarySummation", "");
            x.Leaf("ram:LineTotalAmount", Amt(line.Net));
            x.Close("ram:SpecifiedTradeSettlementLineMonetarySummation");
            x.Close("ram:SpecifiedLineTradeSettlement");
            x.Close("ram:IncludedSupplyChainTradeLineItem");
        }

        var s = doc.Sender;
        var e = doc.Recipient;

        // --- agreement: seller / buyer (CII: SellerTradeParty / BuyerTradeParty)
        x.Open("ram:ApplicableHeaderTradeAgreement", "");

        // BT-10 buyer reference
        if (!string.IsNullOrWhiteSpace(doc.BuyerReference))
            x.Leaf("ram:BuyerReference", doc.BuyerReference.Trim());

        // seller
        x.Open("ram:SellerTradeParty", "");
        // The seller email is written twice: once as the contact address inside
        // DefinedTradeContact and once below as the party's electronic address with scheme EM.
        x.Leaf("ram:Name", s.Name.Trim());
        if (!string.IsNullOrWhiteSpace(s.ContactName) || !string.IsNullOrWhiteSpace(s.Phone) || !string.IsNullOrWhiteSpace(s.Email))
        {
            x.Open("ram:DefinedTradeContact", "");
            if (!string.IsNullOrWhiteSpace(s.ContactName))
                x.Leaf("ram:PersonName", s.ContactName.Trim());
            if (!string.IsNullOrWhiteSpace(s.Phone))
            {
                x.Open("ram:TelephoneUniversalCommunication", "");
                x.Leaf("ram:CompleteNumber", s.Phone.Trim());
                x.Close("ram:TelephoneUniversalCommunication");
            }
            if (!string.IsNullOrWhiteSpace(s.Email))
            {
                x.Open("ram:EmailURIUniversalCommunication", "");
                x.Leaf("ram:URIID", s.Email.Trim());
                x.Close("ram:EmailURIUniversalCommunication");
            }
            x.Close("ram:DefinedTradeContact");
        }
        Address(x, s.Zip, s.Street, s.Addition, s.City, s.CountryCode);
        if (!string.IsNullOrWhiteSpace(s.Email))
        {
            x.Open("ram:URIUniversalCommunication", "");
            x.Leaf("ram:URIID", s.Email.Trim(), " schemeID=\"EM\"");
            x.Close("ram:URIUniversalCommunication");
        }
        // BT-32 tax number = FC; BT-31 VAT ID = VA with spaces removed
        if (!string.IsNullOrWhiteSpace(s.TaxNo))
        {
            x.Open("ram:SpecifiedTaxRegistration", "");
            x.Leaf("ram:ID", s.TaxNo.Trim(), " schemeID=\"FC\"");
            x.Close("ram:SpecifiedTaxRegistration");
        }
        if (!string.IsNullOrWhiteSpace(s.VatId))
        {
            x.Open("ram:SpecifiedTaxRegistration", "");
            // Spaces are removed inside the VAT ID, so "DE 123 456" is written as "DE123456"; the
            // tax number above keeps its inner spaces.
            x.Leaf("ram:ID", s.VatId.Replace(" ", "").Trim(), " schemeID=\"VA\"");
            x.Close("ram:SpecifiedTaxRegistration");
        }
        x.Close("ram:SellerTradeParty");

        // buyer
        x.Open("ram:BuyerTradeParty", "");
        x.Leaf("ram:Name", e.Name.Trim());
        Address(x, e.Zip, e.Street, e.Addition, e.City, e.CountryCode);
        if (!string.IsNullOrWhiteSpace(e.Email))
        {
            x.Open("ram:URIUniversalCommunication", "");
            x.Leaf("ram:URIID", e.Email.Trim(), " schemeID=\"EM\"");
            x.Close("ram:URIUniversalCommunication");
        }
        if (!string.IsNullOrWhiteSpace(e.VatId))
        {
            x.Open("ram:SpecifiedTaxRegistration", "");
            x.Leaf("ram:ID", e.VatId.Replace(" ", "").Trim(), " schemeID=\"VA\"");
            x.Close("ram:SpecifiedTaxRegistration");
        }
        x.Close("ram:BuyerTradeParty");

        // buyer order reference (customer reference)
        if (!string.IsNullOrWhiteSpace(doc.YourRef))
        {
            x.Open("ram:BuyerOrderReferencedDocument", "");
            x.Leaf("ram:IssuerAssignedID", doc.YourRef.Trim());
            x.Close("ram:BuyerOrderReferencedDocument");
        }
        x.Close("ram:ApplicableHeaderTradeAgreement");

        // a single delivery date goes into ActualDeliverySupplyChainEvent; otherwise the delivery
        // block stays empty (a period goes into the billing period below)
        var sd = doc.ServiceDate;
        var se = doc.ServiceEnd;
        // A period exists only when start and end are both set and differ. A matching start and
        // end counts as a single delivery date. An end without a start gives neither a delivery
        // date nor a billing period.
        var hasPeriod = sd is not null && se is not null && se != sd;
        if (sd is { } sd1 && !hasPeriod)
        {
            x.Open("ram:ApplicableHeaderTradeDelivery", "");
            x.Open("ram:ActualDeliverySupplyChainEvent", "");
            x.DateTime("ram:OccurrenceDateTime", sd1);
            x.Close("ram:ActualDeliverySupplyChainEvent");
            x.Close("ram:ApplicableHeaderTradeDelivery");
        }
        else x.Empty("ram:ApplicableHeaderTradeDelivery");

        // --- settlement: VAT breakdown, payment terms, totals (header level, after the lines)
        x.Open("ram:ApplicableHeaderTradeSettlement", "");
        // The invoice number doubles as the payment reference whenever it is not blank.
        if (!string.IsNullOrWhiteSpace(doc.Number))
            x.Leaf("ram:PaymentReference", doc.Number);
        // The currency is fixed to EUR; the same code appears below as the currencyID of the tax
        // total.
        x.Leaf("ram:InvoiceCurrencyCode", "EUR");

        // BT-81 payment-means code: 58 = SEPA credit transfer, 1 = unspecified without IBAN.
        // With an IBAN also BT-84 account and BT-86 BIC.
        x.Open("ram:SpecifiedTradeSettlementPaymentMeans", "");
        var iban = Iban.Normalize(s.Iban);
        // Only a non-empty normalized IBAN switches the code to 58 and adds the account; the BIC
        // is written only together with an IBAN.
        if (iban.Length > 0)
        {
            x.Leaf("ram:TypeCode", "58");
            x.Open("ram:PayeePartyCreditorFinancialAccount", "");
            x.Leaf("ram:IBANID", iban);
            x.Close("ram:PayeePartyCreditorFinancialAccount");
            if (!string.IsNullOrWhiteSpace(s.Bic))
            {
                x.Open("ram:PayeeSpecifiedCreditorFinancialInstitution", "");
                // Example: "deut de ff" becomes "DEUTDEFF".
                x.Leaf("ram:BICID", s.Bic.Replace(" ", "").Trim().ToUpperInvariant());
                x.Close("ram:PayeeSpecifiedCreditorFinancialInstitution");
            }
        }
        else
        {
            x.Leaf("ram:TypeCode", "1");
        }
        x.Close("ram:SpecifiedTradeSettlementPaymentMeans");

        // VAT breakdown per category (BT-116..BT-121): tax, basis, category and rate
        foreach (var g in totals.Groups)
        {
            // Each block follows the fixed child sequence of the schema, with the reason text
            // between TypeCode and BasisAmount and the reason code after CategoryCode; moving a
            // Leaf call can break validation.
            x.Open("ram:ApplicableTradeTax", "");
            x.Leaf("ram:CalculatedAmount", Amt(g.Tax));
            x.Leaf("ram:TypeCode", "VAT");
            // The reason element is left out when ExemptionReason returns null, which covers
            // standard and zero-rated groups and exempt groups without a note outside
            // small-business mode.
            var reason = ExemptionReason(g.Category, doc, texts);
            if (reason is not null)
                x.Leaf("ram:ExemptionReason", reason);
            x.Leaf("ram:BasisAmount", Amt(g.Basis));
            x.Leaf("ram:CategoryCode", g.Category.Code());
            if (g.Category == TaxCategory.ReverseCharge)
                x.Leaf("ram:ExemptionReasonCode", "VATEX-EU-AE");
            x.Leaf("ram:RateApplicablePercent", Rate(g.Rate));
            x.Close("ram:ApplicableTradeTax");
        }

        // BT-73/74 billing period
        if (hasPeriod)
        {
            x.Open("ram:BillingSpecifiedPeriod", "");
            // hasPeriod already proves that both dates are set, so the null-forgiving accesses
            // cannot fail here.
            x.DateTime("ram:StartDateTime", sd!.Value);
            x.DateTime("ram:EndDateTime", se!.Value);
            x.Close("ram:BillingSpecifiedPeriod");
        }

        // BT-20 payment terms: custom text plus the XRechnung Skonto line when Skonto applies and
        // both days and percent are given; BT-9 due date as ram:DueDateDateTime.
        x.Open("ram:SpecifiedTradePaymentTerms", "");
        var terms = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(texts.PaymentTerms))
            terms.Append(texts.PaymentTerms.Trim());
        var skPct = Money.Parse(doc.SkontoPercent);
        var skDays = doc.SkontoDaysInt();
        // The Skonto line is added only when the totals hold a Skonto and both the percent and the
        // days parse. Example: 14 days at 2 % gives "#SKONTO#TAGE=14#PROZENT=2.00#" followed by a
        // newline, placed after any custom terms text.
        if (totals.Skonto is not null && skPct is not null && skDays is { } days)
        {
            var p = skPct.Value;
            if (terms.Length > 0)
                terms.Append('\n');
            terms.Append("#SKONTO#TAGE=").Append(days).Append("#PROZENT=")
                 .Append(Math.Round(p, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture))
                 .Append("#\n");
        }
        // The description is left out when there is neither terms text nor a Skonto line, but the
        // due date below is always written.
        if (terms.Length > 0)
            x.Leaf("ram:Description", terms.ToString());
        x.DateTime("ram:DueDateDateTime", doc.DueDate());
        x.Close("ram:SpecifiedTradePaymentTerms");

        x.Open("ram:SpecifiedTradeSettlementHeaderMonetarySummation", "");
        // The line total and the tax basis share the net sum, and the grand total and the payable
        // amount share the gross sum, because no allowances, charges or prepayments are written.
        x.Leaf("ram:LineTotalAmount", Amt(totals.Net));
        x.Leaf("ram:TaxBasisTotalAmount", Amt(totals.Net));
        x.Leaf("ram:TaxTotalAmount", Amt(totals.Tax), " currencyID=\"EUR\"");
        x.Leaf("ram:GrandTotalAmount", Amt(totals.Gross));
        x.Leaf("ram:DuePayableAmount", Amt(totals.Gross));
        x.Close("ram:SpecifiedTradeSettlementHeaderMonetarySummation");

        x.Close("ram:ApplicableHeaderTradeSettlement");
        x.Close("rsm:SupplyChainTradeTransaction");
        x.Close("rsm:CrossIndustryInvoice");

        return x.Sb.ToString();
    }

    private static void Address(XmlBuilder x, string zip, string street, string addition, string city, string country)
    {
        x.Open("ram:PostalTradeAddress", "");
        // Blank address parts are left out entirely; the country code is always written as passed,
        // without trimming.
        if (!string.IsNullOrWhiteSpace(zip))
            x.Leaf("ram:PostcodeCode", zip.Trim());
        if (!string.IsNullOrWhiteSpace(street))
            x.Leaf("ram:LineOne", street.Trim());
        if (!string.IsNullOrWhiteSpace(addition))
            x.Leaf("ram:LineTwo", addition.Trim());
        if (!string.IsNullOrWhiteSpace(city))
            x.Leaf("ram:CityName", city.Trim());
        x.Leaf("ram:CountryID", country);
        x.Close("ram:PostalTradeAddress");
    }

    /// <summary>The XML builder with an explicit nesting depth (deterministic output).</summary>
    private sealed class XmlBuilder
    {
        public readonly StringBuilder Sb = new();
        /// <summary>
        /// The nesting depth sets the indentation at two spaces per level. Every Open must be
        /// matched by a Close, because Close neither checks the tag name nor guards against the
        /// depth going below zero.
        /// </summary>
        private int _depth;

        private void Indent() => Sb.Append(' ', _depth * 2);

        public void Open(string tag, string attrs = "")
        {
            Indent();
            Sb.Append('<').Append(tag).Append(attrs).Append(">\n");
            _depth++;
        }

        public void Close(string tag)
        {
            // The depth is lowered before indenting, so a closing tag lines up with its opening
            // tag.
            _depth--;
            Indent();
            Sb.Append("</").Append(tag).Append(">\n");
        }

        public void Leaf(string tag, string value, string attrs = "")
        {
            Indent();
            // Only the value is escaped; the attrs string is appended as it is, so callers must
            // pass attribute text that is already valid XML.
            Sb.Append('<').Append(tag).Append(attrs).Append('>')
              .Append(Escape(value)).Append("</").Append(tag).Append(">\n");
        }

        public void Empty(string tag)
        {
            Indent();
            Sb.Append('<').Append(tag).Append("/>\n");
        }

        /// <summary>DateTime element &lt;tag&gt;&lt;udt:DateTimeString format="102"&gt;CCYYMMDD&lt;/...&gt;&lt;/tag&gt;.</summary>
        public void DateTime(string tag, DateOnly date)
        {
            Open(tag, "");
            // Format code 102 tells the receiver that the text is CCYYMMDD, which matches the
            // output of D.
            Leaf("udt:DateTimeString", D(date), " format=\"102\"");
            Close(tag);
        }
    }
}
