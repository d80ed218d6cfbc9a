/*
 * Checks a document before it is issued and returns the problems found. Validate works out the
 * totals when none are passed in, then hands off to one checker per document kind. Each checker
 * adds Problem entries to its own list through the shared Sender, Recipient, Items and Payment
 * helpers, so problems come out in the order the checks run. Blank item rows are skipped both here
 * and in UsedItems, which InvoiceCalc.Calc also uses, so validation and totals see the same rows.
 */
using System.Text.RegularExpressions;

namespace RalroVia.Core.Templates;

/// <summary>Checks a document for missing or invalid entries before it is issued.</summary>
public static partial class Validation
{
    /// <summary>
    /// Exactly two uppercase letters A–Z: "DE" passes, while "de" and "DEU" fail.
    /// </summary>
    [GeneratedRegex("^[A-Z]{2}$")]
    private static partial Regex CountryRx();

    public static List<Problem> Validate(DocData doc, Totals? totals = null,
        bool eInvoice = false)
    {
        // Totals passed in are used as they are and are only computed when null, so the
        // small-amount and negative-total checks rely on the caller's totals matching the
        // document.
        totals ??= InvoiceCalc.Calc(doc);

        // Any kind not listed here is checked as a letter.
        return doc.Kind switch
        {
            TemplateKind.Invoice => Invoice(doc, totals, eInvoice),
            TemplateKind.Offer or TemplateKind.Order => Priced(doc),
            TemplateKind.Delivery => Delivery(doc),
            TemplateKind.Receipt => Receipt(doc),
            _ => Letter(doc),
        };
    }

    /// <summary>
    /// Whether the small-amount rules apply: a plain invoice, not an e-invoice and not
    /// under the reverse charge, whose total counts as a small amount.
    /// </summary>
    public static bool IsSmallAmountInvoice(DocData doc, Totals totals, bool eInvoice) =>
        doc.Kind == TemplateKind.Invoice && !eInvoice && totals.IsSmallAmount &&
        doc.VatMode != VatMode.ReverseCharge;

    private static List<Problem> Invoice(DocData doc, Totals totals, bool eInvoice)
    {
        var p = new List<Problem>();
        // Depends on the totals: a gross of 250.00 still counts as a small amount, but 250.01 does
        // not.
        bool small = IsSmallAmountInvoice(doc, totals, eInvoice);

        Sender(doc, p);

        if (!small)
        {
            // Outside the small-amount case the sender's tax number, the recipient
            // and the service date are required.
            if (string.IsNullOrWhiteSpace(doc.Sender.VatId)
                && string.IsNullOrWhiteSpace(doc.Sender.TaxNo))
                p.Add(new Problem(ProblemCode.SenderTaxId));
            Recipient(doc, p);

            // The performance date is mandatory on every invoice that needs a recipient.
            if (doc.ServiceDate is null)
                p.Add(new Problem(ProblemCode.ServiceDate));
        }

        // Runs only when both dates are set, and a one-day period passes because the comparison is
        // strict.
        if (doc.ServiceDate is { } from && doc.ServiceEnd is { } until && until < from)
            p.Add(new Problem(ProblemCode.ServicePeriod));

        Items(doc, p, true);

        // Zero-rated items need an exemption note, except on a small-amount
        // invoice that is not an e-invoice.
        if (doc.VatMode == VatMode.Standard
            && UsedItems(doc).Any(i => i.Rate == 0)
            && string.IsNullOrWhiteSpace(doc.ExemptionNote)
            && (!small || eInvoice))
            p.Add(new Problem(ProblemCode.ExemptionNote));

        // On an e-invoice the reverse charge needs the recipient's VAT number.
        if (doc.VatMode == VatMode.ReverseCharge && eInvoice
            && string.IsNullOrWhiteSpace(doc.Recipient.VatId))
            p.Add(new Problem(ProblemCode.BuyerVatId));

        if (eInvoice)
        {
            if (!CountryRx().IsMatch(doc.Sender.CountryCode))
                p.Add(new Problem(ProblemCode.SenderCountry));
            if (!CountryRx().IsMatch(doc.Recipient.CountryCode))
                p.Add(new Problem(ProblemCode.RecipientCountry));

            // An e-invoice cannot carry a negative total.
            if (totals.Gross < 0)
                p.Add(new Problem(ProblemCode.NegativeTotal));
        }

        Payment(doc, p);
        // Duplicates are removed using Problem's equality, so a code raised twice for the same row
        // is reported once.
        return p.Distinct().ToList();
    }

    private static List<Problem> Priced(DocData doc)
    {
        var p = new List<Problem>();
        Sender(doc, p);
        Recipient(doc, p);
        Items(doc, p, true);
        return p.Distinct().ToList();
    }

    private static List<Problem> Delivery(DocData doc)
    {
        var p = new List<Problem>();
        Sender(doc, p);
        Recipient(doc, p);
        // A delivery note can leave its prices out; then they are not checked.
        Items(doc, p, doc.ShowPrices);
        return p.Distinct().ToList();
    }

    private static List<Problem> Receipt(DocData doc)
    {
        var p = new List<Problem>();
        Sender(doc, p);
        // A receipt needs the recipient's name but not their address.
        if (!doc.Recipient.HasName)
            p.Add(new Problem(ProblemCode.RecipientName));

        var amount = Money.Parse(doc.Amount);
        // The amount must parse and be positive, so an empty field, "0", a negative value and
        // unreadable text all fail.
        if (amount is null or <= 0)
            p.Add(new Problem(ProblemCode.ReceiptAmount));

        if (string.IsNullOrWhiteSpace(doc.Purpose))
            p.Add(new Problem(ProblemCode.ReceiptPurpose));
        // Unlike the invoice-style checkers, this list is returned without removing duplicates.
        return p;
    }

    private static List<Problem> Letter(DocData doc)
    {
        var p = new List<Problem>();
        Sender(doc, p);
        Recipient(doc, p);
        // Either a subject or a body is enough.
        if (string.IsNullOrWhiteSpace(doc.Subject) && string.IsNullOrWhiteSpace(doc.Body))
            p.Add(new Problem(ProblemCode.LetterContent));
        return p;
    }

    private static void Sender(DocData doc, List<Problem> p)
    {
        if (string.IsNullOrWhiteSpace(doc.Sender.Name))
            p.Add(new Problem(ProblemCode.SenderName));
        if (!doc.Sender.HasAddress)
            p.Add(new Problem(ProblemCode.SenderAddress));
    }

    private static void Recipient(DocData doc, List<Problem> p)
    {
        if (!doc.Recipient.HasName)
            p.Add(new Problem(ProblemCode.RecipientName));
        if (!doc.Recipient.HasAddress)
            p.Add(new Problem(ProblemCode.RecipientAddress));
    }

    private static void Items(DocData doc, List<Problem> p, bool prices)
    {
        // The index is the row's position in doc.Items with blank rows still counted, so item
        // problems point at the row the user sees.
        var used = doc.Items.Select((it, i) => (it, i)).Where(x => !IsBlankLine(x.it))
            .ToList();
        if (used.Count == 0)
        {
            p.Add(new Problem(ProblemCode.NoItems));
            // With no used rows, the per-row checks are skipped.
            return;
        }

        foreach (var (it, i) in used)
        {
            if (string.IsNullOrWhiteSpace(it.Description))
                p.Add(new Problem(ProblemCode.ItemDescription, i));
            // A quantity of zero or one that cannot be parsed is flagged, while a negative
            // quantity passes.
            if (Money.Parse(it.Qty) is null or 0)
                p.Add(new Problem(ProblemCode.ItemQuantity, i));
            // Only an unreadable price is flagged, so a price of 0 or a negative price passes.
            if (prices && Money.Parse(it.Price) is null)
                p.Add(new Problem(ProblemCode.ItemPrice, i));
        }
    }

    /// <summary>
    /// A row with no description and no price counts as blank if its quantity is empty or exactly
    /// "1" after trimming, so a row holding only quantity 1 is ignored.
    /// </summary>
    public static bool IsBlankLine(ItemInput it) =>
        string.IsNullOrWhiteSpace(it.Description) && string.IsNullOrWhiteSpace(it.Price)
        && (string.IsNullOrWhiteSpace(it.Qty) || it.Qty.Trim() == "1");

    public static List<ItemInput> UsedItems(DocData doc) =>
        doc.Items.Where(it => !IsBlankLine(it)).ToList();

    private static void Payment(DocData doc, List<Problem> p)
    {
        // An empty IBAN is allowed, and only a filled-in one is checked.
        if (!string.IsNullOrWhiteSpace(doc.Sender.Iban) && !Iban.IsValid(doc.Sender.Iban))
            p.Add(new Problem(ProblemCode.IbanInvalid));
        if (!string.IsNullOrWhiteSpace(doc.PaymentDays) && doc.PaymentDaysInt() is null)
            p.Add(new Problem(ProblemCode.PaymentDays));

        // Filling in either discount field triggers the whole discount check.
        if (!string.IsNullOrWhiteSpace(doc.SkontoPercent) ||
            !string.IsNullOrWhiteSpace(doc.SkontoDays))
        {
            var pct = Money.Parse(doc.SkontoPercent);
            int? days = doc.SkontoDaysInt();
            int? pay = doc.PaymentDaysInt();
            // The discount has to be earned before the bill is due.
            bool ok = pct is > 0 and < 100 && days is { } d
                && (pay is not { } payDays || d <= payDays);
            if (!ok)
                p.Add(new Problem(ProblemCode.Skonto));
        }
    }
}
