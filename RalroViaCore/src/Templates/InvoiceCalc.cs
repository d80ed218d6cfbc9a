using System.Collections.Generic;
using System.Linq;

namespace RalroVia.Core.Templates;

/// <summary>Eine Position für die Berechnung: Menge, Einzelpreis, MwSt.-Satz (%).</summary>
public readonly record struct CalcItem(decimal Qty, decimal Price, int RatePercent);

/// <summary>Eine fertig verteilte Position.</summary>
public sealed record CalcLine(decimal Net, TaxCategory Category, decimal Rate);

/// <summary>Eine Steuergruppe im Ausweis: je Kategorie und Rate eine Zeile.</summary>
public sealed record TaxGroup(TaxCategory Category, decimal Rate, decimal Basis, decimal Tax);

/// <summary>
/// Der Rechenkern: jede Berechnung ist eine benannte Operation mit kaufmännischer Rundung auf Cent.
/// Alles Dezimal, keine Gleitkommazahlen.
/// </summary>
public static class InvoiceCalc
{
    /// <summary>Kleinbetragsgrenze: 250,00 Euro Brutto.</summary>
    public static readonly decimal SmallAmountLimit = 250.00m;

    /// <summary>Nettobetrag einer Position: Menge × Einzelpreis, kaufmännisch gerundet.</summary>
    public static decimal LineNet(decimal qty, decimal price) => Money.Round(qty * price);

    /// <summary>MwSt.-Satz einer Position in Prozent (19 = 19 %) nach Modus: außerhalb des Regelmodus immer 0.</summary>
    public static decimal EffectiveRate(VatMode mode, int ratePercent) =>
        mode == VatMode.Standard ? ratePercent + 0.00m : 0.00m;

    /// <summary>
    /// Steuerkategorie einer Position - der Ausnahmefall gewinnt: Kleinunternehmer und
    /// Übernahme der Steuer durch den Empfänger sind hart gesetzt; sonst richtet sich
    /// die Position nach ihrem Satz (Satz null mit Befreiungshinweis = steuerfrei, sonst Nullsatz).
    /// </summary>
    public static TaxCategory Category(VatMode mode, int ratePercent, bool hasExemptionNote) => mode switch
    {
        VatMode.SmallBusiness => TaxCategory.Exempt,
        VatMode.ReverseCharge => TaxCategory.ReverseCharge,
        _ => ratePercent > 0 ? TaxCategory.Standard : hasExemptionNote ? TaxCategory.Exempt : TaxCategory.Zero,
    };

    /// <summary>Umsatzsteuer einer Basis bei einem Satz in Prozent (19 = 19 %), kaufmännisch gerundet.</summary>
    public static decimal Tax(decimal basis, decimal rate) => Money.Round(basis * rate / 100m);

    /// <summary>Skonto-Betrag vom Bruttobetrag (<paramref name="percent"/> in Prozent, 2 = 2 %), kaufmännisch gerundet.</summary>
    public static decimal Skonto(decimal gross, decimal percent) => Money.Round(gross * percent / 100m);

    /// <summary>
    /// Verteilt die Positionen und summiert je Steuerkategorie und Rate (§ 14 UStG:
    /// pro Steuersatz der Satz, der Nettobetrag, der Steuerbetrag).
    /// </summary>
    public static Totals Calc(
        IReadOnlyList<CalcItem> items, VatMode mode, bool hasExemptionNote = false, decimal? skontoPercent = null)
    {
        // Each line net is rounded to the cent before any summing, so group bases add up exactly
        // from the printed line amounts rather than from unrounded products.
        var lines = items.Select(it => new CalcLine(
            LineNet(it.Qty, it.Price),
            Category(mode, it.RatePercent, hasExemptionNote),
            EffectiveRate(mode, it.RatePercent))).ToList();

        // Grouping key is category plus effective rate; outside standard mode every rate is 0, so
        // lines split only by category, e.g. exempt and zero-rated stay separate groups.
        var groups = lines.GroupBy(l => (l.Category, l.Rate))
            .Select(g =>
            {
                // Tax is computed once per group on the summed basis, not per line; lines of 10.00
                // and 10.00 at 19 % give 3.80, never two separately rounded amounts.
                var basis = g.Aggregate(0.00m, (acc, l) => acc + l.Net);
                return new TaxGroup(g.Key.Category, g.Key.Rate, basis, Tax(basis, g.Key.Rate));
            })
            .OrderByDescending(g => g.Rate)
            .ThenBy(g => (int)g.Category)
            .ToList();

        // Net sums the lines directly, which equals the sum of group bases because every line
        // falls in exactly one group.
        var net = lines.Aggregate(0.00m, (acc, l) => acc + l.Net);
        var taxSum = groups.Aggregate(0.00m, (acc, g) => acc + g.Tax);
        var gross = net + taxSum;

        // A null, zero or negative percentage yields no discount at all, and both Skonto and
        // PayableWithSkonto stay null together.
        var skonto = skontoPercent is { } pct && pct > 0 ? Skonto(gross, pct) : (decimal?)null;
        // Discount is taken from gross; at 2 % of 119.00 the discount is 2.38 and payable 116.62.
        return new Totals(lines, groups, net, taxSum, gross, skonto, skonto is { } s ? gross - s : null);
    }

    /// <summary>Kalkulation nach Vorlagenart: Gegenstück zu <see cref="Calc(IReadOnlyList{CalcItem},VatMode,bool,decimal?)"/> für den gelesenen Dokumentzustand; Vorlagenarten ohne Positionen ergeben <see cref="Totals.Empty"/>.</summary>
    public static Totals Calc(DocData doc)
    {
        // Kinds without items return the shared empty totals, which carry no payment terms even if
        // a discount percentage is set.
        if (!TemplateKinds.HasItems(doc.Kind)) return Totals.Empty;
        // Unparseable quantity or price counts as 0, so such a line contributes a zero net instead
        // of failing.
        var items = Validation.UsedItems(doc).Select(it =>
            new CalcItem(Money.Parse(it.Qty) ?? 0m, Money.Parse(it.Price) ?? 0m, it.Rate)).ToList();
        return Calc(items, doc.VatMode, !string.IsNullOrWhiteSpace(doc.ExemptionNote), Money.Parse(doc.SkontoPercent));
    }

    /// <summary>Quittungszerlegung: Brutto → (Netto, Steuer) bei einem MwSt.-Satz; außerhalb des Regelmodus und bei Satz 0 bleibt der Brutto unangetastet.</summary>
    public static (decimal Net, decimal Tax) ReceiptSplit(decimal gross, int ratePercent, VatMode mode)
    {
        var g = Money.Round(gross);
        // Rate 0 or below, or any non-standard mode, returns the rounded gross as net with zero
        // tax.
        if (mode != VatMode.Standard || ratePercent <= 0) return (g, 0.00m);
        // Net is rounded first and tax is the remainder, so net plus tax always equals the rounded
        // gross; 119.00 at 19 % gives 100.00 and 19.00.
        var net = Money.Round(g / (1 + ratePercent / 100m));
        return (net, g - net);
    }
}

/// <summary>
/// Der Ausweis einer durchgerechneten Matrix. <see cref="Gross"/> ist Netto plus Steuer.
/// Für Vorlagenarten ohne Positionen ist das Ergebnis <see cref="Empty"/>.
/// </summary>
public sealed record Totals(
    IReadOnlyList<CalcLine> Lines,
    IReadOnlyList<TaxGroup> Groups,
    decimal Net,
    decimal Tax,
    decimal Gross,
    decimal? Skonto = null,
    decimal? PayableWithSkonto = null)
{
    /// <summary>Leerausweis: keine Positionen, keine Zahlungsbedingungen.</summary>
    public static readonly Totals Empty = new([], [], 0.00m, 0.00m, 0.00m);

    /// <summary>Kleinbetrag: Brutto zwischen 0 und einschließlich 250 €.</summary>
    public bool IsSmallAmount => Gross >= 0.00m && Gross <= InvoiceCalc.SmallAmountLimit;

    /// <summary>Die Sätze, die wirklich vorkommen, absteigend.</summary>
    public IEnumerable<decimal> RatesUsed => Groups.Select(g => g.Rate).Distinct();
}
