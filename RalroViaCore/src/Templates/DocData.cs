/*
 * Holds the input for one generated document as an immutable record with defaults, and derives due
 * dates from it. Payment and discount terms are stored as text and parsed by one helper that
 * accepts only whole numbers from 0 to 3650. DueDate and SkontoDate add the parsed days to Date,
 * and fall back when the text does not parse.
 */
namespace RalroVia.Core.Templates;

public sealed record DocData
{
    public required TemplateKind Kind { get; init; }
    public string Language { get; init; } = "de";

    public Sender Sender { get; init; } = new();
    public Party Recipient { get; init; } = new();

    /// <summary>Dokumentnummer.</summary>
    public string Number { get; init; } = "";
    /// <summary>
    /// DateTime.Today is read when each instance is created, so the default is the local date at
    /// construction time.
    /// </summary>
    public DateOnly Date { get; init; } = DateOnly.FromDateTime(DateTime.Today);

    public DateOnly? ServiceDate { get; init; }
    public DateOnly? ServiceEnd { get; init; }
    public string CustomerNo { get; init; } = "";
    public string YourRef { get; init; } = "";
    public DateOnly? YourRefDate { get; init; }
    public string OurRef { get; init; } = "";
    /// <summary>Referenz des Käufers.</summary>
    public string BuyerReference { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Intro { get; init; } = "";
    public string Closing { get; init; } = "";
    public string Notes { get; init; } = "";

    /// <summary>
    /// Unless Items is set, it holds exactly one entry, so a new record never starts with an empty
    /// item list.
    /// </summary>
    public IReadOnlyList<ItemInput> Items { get; init; } = [new ItemInput("", "1", "C62", "", 19)];

    public VatMode VatMode { get; init; } = VatMode.Standard;
    /// <summary>Hinweis zur Steuerbefreiung.</summary>
    public string ExemptionNote { get; init; } = "";

    public string PaymentDays { get; init; } = "14";
    public string SkontoPercent { get; init; } = "";
    public string SkontoDays { get; init; } = "";

    public DateOnly? ValidUntil { get; init; }
    /// <summary>Ob ein Lieferschein Preise zeigt.</summary>
    public bool ShowPrices { get; init; }

    public string Amount { get; init; } = "";
    /// <summary>
    /// Tax rate in whole percent, matching the default VatMode.Standard.
    /// </summary>
    public int ReceiptRate { get; init; } = 19;
    public string Purpose { get; init; } = "";
    public string Place { get; init; } = "";

    public string Salutation { get; init; } = "";
    public string Body { get; init; } = "";

    public string Signer { get; init; } = "";
    public string SignerTitle { get; init; } = "";

    /// <summary>Ob Preise erscheinen: immer, außer beim Lieferschein ohne <see cref="ShowPrices"/>.</summary>
    public bool PricesShown => Kind != TemplateKind.Delivery || ShowPrices;

    private static int? Days(string s)
    {
      // The text is trimmed first, so " 14 " gives 14, while "", "abc", "-1" or "3651" give null.
      if (!int.TryParse(s.Trim(), out var d) || d < 0 || d > 3650) return null;
      return d;
    }

    public int? PaymentDaysInt() => Days(PaymentDays);
    public int? SkontoDaysInt() => Days(SkontoDays);

    /// <summary>Dokumentdatum plus Zahlungsziel; ohne gültiges Ziel das Dokumentdatum.</summary>
    public DateOnly DueDate()
    {
      var d = PaymentDaysInt();
      if (d is null) return Date;
      // With PaymentDays "14" the due date is fourteen days after Date, and "0" gives Date itself.
      return Date.AddDays(d.Value);
    }

    /// <summary>Dokumentdatum plus Skontofrist; ohne gültige Frist keines.</summary>
    public DateOnly? SkontoDate()
    {
      var d = SkontoDaysInt();
      // SkontoDays defaults to "", which fails parsing, so a record with default values has no
      // discount date.
      if (d is null) return null;
      return Date.AddDays(d.Value);
    }
}
