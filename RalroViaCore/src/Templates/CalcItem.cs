namespace RalroVia.Core.Templates;

/// <summary>One line as input to the invoice calculation: quantity, price and VAT rate in percent.</summary>
public sealed record CalcItem(decimal Qty, decimal Price, int RatePercent);
