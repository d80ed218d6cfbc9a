using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RalroVia.Core.Engine;
using RalroVia.Core.Templates;

namespace RalroVia.Tests;

public class TemplateTests
{
    static readonly Sender Seller = new()
    {
        Name = "Muster Werkstatt", Street = "Hauptstr. 1", Zip = "10115", City = "Berlin",
        VatId = "DE123456789", Iban = "DE89 3704 0044 0532 0130 00", Bic = "COBADEFFXXX", BankName = "Commerzbank",
    };

    /// <summary>An invoice as the editor collects it: 2 × 100,00 at 19 % and 3 × 10,50 at 7 %.</summary>
    static DocData Invoice() => PdfLabels.Defaults(TemplateKind.Invoice, "de") with
    {
        Sender = Seller,
        Recipient = new Party { Name = "Kunde AG", Street = "Ringweg 5", Zip = "80331", City = "München" },
        Number = "RE-2026-0001",
        Date = new DateOnly(2026, 3, 2),
        ServiceDate = new DateOnly(2026, 3, 1),
        Items = [new ItemInput("Wartung", "2", "HUR", "100,00", 19), new ItemInput("Filter", "3", "C62", "10,50", 7)],
    };

    /// <summary>What the app's RenderFactory hands to PdfLayout outside company mode.</summary>
    static RenderInput Input(DocData doc, Totals totals)
    {
        var labels = PdfLabels.For(doc.Language);
        return new RenderInput(doc, totals, labels, doc.Sender.FooterLines(labels.VatIdLabel, labels.TaxNoLabel), doc.Number);
    }

    static string Text(byte[] pdf) => string.Join("\n", TestPdf.Texts(pdf));

    [Fact]
    public void InvoiceWithTwoRatesRendersTheCalculatedTotals()
    {
        var doc = Invoice();
        var totals = InvoiceCalc.Calc(doc);
        // 200,00 at 19 % gives 38,00; 31,50 at 7 % gives 2,205, rounded half away from zero to 2,21.
        Assert.Equal((231.50m, 40.21m, 271.71m), (totals.Net, totals.Tax, totals.Gross));
        Assert.Equal(new[] { 19m, 7m }, totals.Groups.Select(g => g.Rate));

        var text = Text(PdfLayout.RenderBytes(Input(doc, totals)));
        Assert.Contains("Rechnung", text);
        Assert.Contains("Netto 19 % 200,00 €", text);
        Assert.Contains("USt 7 % 2,21 €", text);
        Assert.Contains("Summe netto 231,50 €", text);
        Assert.Contains("Gesamtbetrag 271,71 €", text);
        // The footer is the sender's, with the document language's labels.
        Assert.Contains("USt-IdNr. DE123456789", text);
        // A mistyped accent colour falls back to the default one instead of failing the render.
        Assert.Contains("Gesamtbetrag 271,71 €", Text(PdfLayout.RenderBytes(Input(doc, totals) with { Accent = "#1F4D9G" })));
    }

    [Fact]
    public void EveryKindRendersItsOwnDocument()
    {
        foreach (var kind in Enum.GetValues<TemplateKind>())
        {
            var doc = Invoice() with
            {
                Kind = kind, Amount = "119,00", Purpose = "Anzahlung", Subject = kind == TemplateKind.Letter ? "Ihre Anfrage" : "",
                Body = "Text des Briefes", Items = TemplateKinds.HasItems(kind) ? Invoice().Items : [],
            };
            var text = Text(PdfLayout.RenderBytes(Input(doc, InvoiceCalc.Calc(doc))));
            var l = PdfLabels.German;
            Assert.Contains(kind == TemplateKind.Letter ? "Ihre Anfrage" : l.Title(kind), text);
            // Only documents with items have a table; a receipt splits its amount instead.
            Assert.Equal(TemplateKinds.HasItems(kind), text.Contains("Wartung"));
            if (kind == TemplateKind.Receipt) Assert.Contains("19 % USt (19,00 €)", text);
            if (kind == TemplateKind.Letter) Assert.Contains("Text des Briefes", text);
        }
    }

    [Fact]
    public void ValidationReportsMissingRecipientAndInvalidIban()
    {
        Assert.Empty(Validation.Validate(Invoice()));

        var doc = Invoice() with { Recipient = new Party(), Sender = Seller with { Iban = "DE89 3704 0044 0532 0130 01" } };
        var codes = Validation.Validate(doc).Select(p => p.Code).ToList();
        Assert.Equal(new[] { ProblemCode.RecipientName, ProblemCode.RecipientAddress, ProblemCode.IbanInvalid }, codes);

        // A small amount needs no recipient unless it goes out as an e-invoice.
        var small = doc with { Sender = Seller, Items = [new ItemInput("Filter", "1", "C62", "10,00", 19)] };
        Assert.Empty(Validation.Validate(small));
        Assert.Contains(ProblemCode.RecipientName, Validation.Validate(small, eInvoice: true).Select(p => p.Code));
    }

    [Fact]
    public void EInvoiceEmbedsTheXmlWithTheSameTotals()
    {
        var doc = Invoice();
        var totals = InvoiceCalc.Calc(doc);
        var xml = CiiXml.Build(doc, totals, PdfLabels.German.Cii(doc));
        using var rendered = PdfLayout.Render(Input(doc, totals));
        var pdf = PdfA3.Convert(rendered, "Rechnung RE-2026-0001", doc.Sender.Name, Encoding.UTF8.GetBytes(xml));

        var back = PdfA3.EmbeddedXml(pdf);
        Assert.NotNull(back);
        var ram = (XNamespace)"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        var sum = XDocument.Parse(Encoding.UTF8.GetString(back)).Descendants(ram + "SpecifiedTradeSettlementHeaderMonetarySummation").Single();
        Assert.Equal("231.50", sum.Element(ram + "TaxBasisTotalAmount")!.Value);
        Assert.Equal("40.21", sum.Element(ram + "TaxTotalAmount")!.Value);
        Assert.Equal("271.71", sum.Element(ram + "GrandTotalAmount")!.Value);

        // PDF/A-3: the XMP names part 3 and the Factur-X file and agrees with the Info producer;
        // the OutputIntent holds an RGB ICC profile.
        using var read = PdfLow.Open(pdf, PdfDocumentOpenMode.Import);
        var xmp = Encoding.UTF8.GetString(PdfLow.Dict(read.Internals.Catalog.Elements["/Metadata"])!.Stream.Value);
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", xmp);
        Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", xmp);
        Assert.Contains("<pdf:Producer>" + read.Info.Producer + "</pdf:Producer>", xmp);
        // The XML is an associated file of the document, typed text/xml.
        var spec = PdfLow.Dict(PdfLow.Array(read.Internals.Catalog.Elements["/AF"])!.Elements[0])!;
        Assert.Equal("Alternative", PdfLow.Str(spec, "/AFRelationship"));
        Assert.Equal("/text/xml", PdfLow.Dict(PdfLow.Dict(spec.Elements["/EF"])!.Elements["/F"])!.Elements.GetName("/Subtype"));
        var intent = PdfLow.Dict(PdfLow.Array(read.Internals.Catalog.Elements["/OutputIntents"])!.Elements[0])!;
        var icc = PdfLow.Dict(intent.Elements["/DestOutputProfile"])!.Stream;
        Assert.True(icc.TryUncompress());
        Assert.Equal("RGB acsp", Encoding.ASCII.GetString(icc.Value, 16, 4) + Encoding.ASCII.GetString(icc.Value, 36, 4));
        Assert.Contains("Gesamtbetrag 271,71 €", Text(pdf));
    }

    [Fact]
    public void NumbersContinueAcrossANewFileStorage()
    {
        var path = Path.Combine(Path.GetTempPath(), "ralrovia-numbers-" + Guid.NewGuid() + ".json");
        try
        {
            var today = () => new DateOnly(2026, 3, 2);
            var first = new NumberRegistry(new FileNumberStorage(path), today);
            Assert.Equal("RE-2026-0001", first.Sequence(TemplateKind.Invoice).Issue());
            Assert.Equal("RE-2026-0002", first.Sequence(TemplateKind.Invoice).Issue());
            Assert.Equal(NumberRegistry.PrefixResult.Ok, first.SetPrefix(TemplateKind.Offer, "ang"));

            var second = new NumberRegistry(new FileNumberStorage(path), today);
            Assert.Equal("RE-2026-0003", second.Sequence(TemplateKind.Invoice).Issue());
            Assert.Equal("ANG-2026-0001", second.Sequence(TemplateKind.Offer).Peek());
            // A prefix another kind already uses is refused, also when it was stored by the first.
            Assert.Equal(NumberRegistry.PrefixResult.Duplicate, second.SetPrefix(TemplateKind.Order, "ANG"));
            Assert.False(second.Sequence(TemplateKind.Invoice).SetNext(2));
        }
        finally { File.Delete(path); }
    }
}
