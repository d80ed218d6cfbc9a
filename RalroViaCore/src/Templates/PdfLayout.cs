/*
 * Lays out an A4 business document with PdfSharp: a letter, a receipt, or an item document such as
 * an invoice, offer, order or delivery note. Render sets up fonts, then a private Writer fills the
 * pages through a cursor y that it shares with every block method. NewPage draws the footer and
 * then either the first-page frame or a continuation header. Each body block calls Ensure before
 * drawing, and Ensure opens a new page and replays onNewPage (the table header) when the block
 * would run into the footer area. Page numbers are drawn last by reopening every page, because
 * only then is the page count known.
 */
using RalroVia.Core.Engine;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RalroVia.Core.Templates;

public static class PdfLayout
{
    /// <summary>Renders a document to a PdfSharp document.</summary>
    public static PdfDocument Render(RenderInput input)
    {
        // The font resolver must be in place before any XFont exists, and Writer's field
        // initialisers already create one.
        Fonts.EnsureResolver();
        var doc = new PdfDocument();
        // Write fills every page and releases its graphics contexts, so the returned document is
        // complete and can be saved.
        new Writer(doc, input).Write();
        return doc;
    }

    /// <summary>Renders to PDF bytes; PDF/A-3 is made from <see cref="Render"/>'s document by <see cref="PdfA3.Convert"/>.</summary>
    public static byte[] RenderBytes(RenderInput input)
    {
        // The using declaration disposes the document once PdfLow.Save has produced the bytes.
        using var doc = Render(input);
        return PdfLow.Save(doc);
    }

    /// <summary>
    /// A4 letter frame: sender block top right, address field, folding marks,
    /// info block, subject, table, totals and settlement. Everything in millimetres
    /// measured from the top left; only the drawing primitives convert.
    /// </summary>
    private sealed class Writer
    {
        private readonly PdfDocument _pdf;
        private readonly RenderInput _in;
        /// <summary>
        /// d and l are shortcuts to input.Doc and input.Labels; lang goes to every DocFormat call,
        /// so dates and numbers follow the label language.
        /// </summary>
        private readonly DocData d;
        private readonly PdfLabels l;
        private readonly string lang;

        /// <summary>
        /// A4 in points at 72 pt per inch, which is 210 × 297 mm.
        /// </summary>
        private const double PageW = 595.28;
        private const double PageH = 841.89;

        private static readonly XColor TextC = XColor.FromArgb(0x1C, 0x1F, 0x24);
        private static readonly XColor Muted = XColor.FromArgb(0x66, 0x6E, 0x7A);
        private static readonly XColor Rule = XColor.FromArgb(0xCC, 0xD1, 0xD9);
        private static readonly XColor FillC = XColor.FromArgb(0xF1, 0xF3, 0xF6);
        /// <summary>
        /// This context is not tied to a page, so the constructor can measure text for footer
        /// wrapping before any page or g exists; it is static and shared by all writers.
        /// </summary>
        private static readonly XGraphics Measure = XGraphics.CreateMeasureContext(new XSize(PageW, PageH), XGraphicsUnit.Point, XPageDirection.Downwards, null);

        // Millimetres measured from below the top edge.
        private static double Mm(double v) => v * 72.0 / 25.4;
        /// <summary>
        /// Turns a distance from the top edge in mm into the internal y, which counts points up
        /// from the bottom edge; e.g. Top(38) = 841.89 − 107.72 = 734.17.
        /// </summary>
        private static double Top(double v) => PageH - Mm(v);

        /// <summary>
        /// The margins at 25 mm and 190 mm leave a content column of 165 mm (467.7 pt), stored in
        /// cw.
        /// </summary>
        private readonly double left = Mm(25);
        private readonly double right = Mm(190);
        private readonly double cw;
        private readonly XFont reg9 = new("Arial", 9);
        /// <summary>
        /// Font cache keyed by weight and by size rounded to two decimals, so the many sizes that
        /// Fit tries reuse the same instances.
        /// </summary>
        private readonly Dictionary<(bool, double), XFont> _fonts = [];
        private readonly XColor accent;

        /// <summary>
        /// The current page's graphics context, which every drawing helper uses; it is null until
        /// the first NewPage, replaced on each new page, and borrowed by PageNumbers.
        /// </summary>
        private XGraphics g = null!;
        /// <summary>
        /// Current cursor in points from the bottom edge; blocks draw below it and lower it by what
        /// they used.
        /// </summary>
        private double y;
        /// <summary>
        /// Run right after Ensure opens a page; Table sets it to its header routine so the header
        /// repeats, and sets it back to null when the table ends.
        /// </summary>
        private Action? onNewPage;

        private readonly List<string> footerLines;
        private const double FooterSize = 6.6;
        private const double FooterLh = 8.2;
        /// <summary>
        /// footerTop and bottomLimit depend only on the number of footer lines, so every page
        /// reserves the same space at the bottom.
        /// </summary>
        private readonly double footerTop;
        private readonly double bottomLimit;
        private XImage? _logo;

        public Writer(PdfDocument pdf, RenderInput input)
        {
            _pdf = pdf;
            _in = input;
            d = input.Doc;
            l = input.Labels;
            lang = l.Lang;
            cw = right - left;

            var a = input.Accent;
            // Only "#RRGGBB" with six hex digits is accepted, e.g. "#1F4D9E" becomes (31, 77,
            // 158); null, three-digit forms or colour names fall back to the default blue.
            accent = a != null && a.StartsWith('#') && a.Length == 7 && a.Skip(1).All(Uri.IsHexDigit)
                ? XColor.FromArgb(Convert.ToInt32(a.Substring(1, 2), 16), Convert.ToInt32(a.Substring(3, 2), 16), Convert.ToInt32(a.Substring(5, 2), 16))
                : XColor.FromArgb(0x1F, 0x4D, 0x9E);

            // Blank footer entries are dropped, and each remaining entry is wrapped to the full
            // column width at 6.6 pt, so one entry can give several lines.
            footerLines = [.. input.Footer
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .SelectMany(s => Wrap(s, false, FooterSize, cw))];
            // Worked example: two footer lines give footerTop = 25.51 + 16.4 = 41.91 pt and
            // bottomLimit = 67.42 pt; the page number sits between them at footerTop + 4.5 mm.
            footerTop = Mm(9) + footerLines.Count * FooterLh;
            bottomLimit = footerTop + Mm(9);

            if (input.Logo != null)
            {
                // An image that PdfSharp rejects with one of these exception types leaves the
                // document without a logo; other exceptions propagate.
                try { _logo = XImage.FromStream(new MemoryStream(input.Logo)); }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or NotSupportedException) { _logo = null; }
            }
        }

        // ——— canvases ———

        private XFont Font(bool bold, double size)
        {
            // Rounding keeps the cache key stable for sizes that are computed by arithmetic.
            size = Math.Round(size, 2);
            if (!_fonts.TryGetValue((bold, size), out var f))
                _fonts[(bold, size)] = f = new XFont("Arial", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            return f;
        }

        /// <summary>
        /// An empty string returns 0 without creating or measuring a font.
        /// </summary>
        private double Width(string s, bool bold, double size)
            => s.Length == 0 ? 0 : Measure.MeasureString(s, Font(bold, size)).Width;

        /// <summary>Draws a line left aligned, with the baseline at <paramref name="baseline"/> from the top.</summary>
        private void Draw(double x, double baseline, string s, double size, bool bold = false, XColor? c = null)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Only here is the baseline flipped into PdfSharp's top-down coordinates; a new brush
            // is made on each call.
            g.DrawString(s, Font(bold, size), new XSolidBrush(c ?? TextC), x, PageH - baseline, XStringFormats.BaseLineLeft);
        }

        /// <summary>
        /// The x position comes from the width measured at the same font, so the text ends exactly
        /// at xRight.
        /// </summary>
        private void DrawRight(double xRight, double baseline, string s, double size, bool bold = false, XColor? c = null)
            => Draw(xRight - Width(s, bold, size), baseline, s, size, bold, c);

        private void DrawCenter(double xc, double baseline, string s, double size, bool bold = false, XColor? c = null)
            => Draw(xc - Width(s, bold, size) / 2, baseline, s, size, bold, c);

        private void Line(double x1, double y1, double x2, double y2, XColor? c = null, double w = 0.5)
            => g.DrawLine(new XPen(c ?? Rule, w), x1, PageH - y1, x2, PageH - y2);

        /// <summary>
        /// yBottom is the lower edge in the bottom-up system, so the top edge in PdfSharp
        /// coordinates is PageH − (yBottom + h).
        /// </summary>
        private void Rect(double x, double yBottom, double w, double h, XColor c)
            => g.DrawRectangle(new XSolidBrush(c), x, PageH - yBottom - h, w, h);

        private List<string> Wrap(string s, bool bold, double size, double maxW)
            => TextWrap.Wrap(s, maxW, t => Width(t, bold, size));

        /// <summary>
        /// Shrinks in 0.25 pt steps while the text is too wide; once size reaches min it is
        /// returned even if the text still does not fit. For example, a start of 15 with min 9
        /// tries 15, 14.75 and so on, down to 9 at most.
        /// </summary>
        private double Fit(string s, bool bold, double size, double maxW, double min = 6)
        {
            while (size > min && Width(s, bold, size) > maxW)
                size -= 0.25;
            return size;
        }

        // ——— pages ———

        private void NewPage()
        {
            // The previous page's context has to be released before the next page gets its own.
            g?.Dispose();
            var page = _pdf.AddPage();
            page.Width = XUnit.FromPoint(PageW);
            page.Height = XUnit.FromPoint(PageH);
            g = XGraphics.FromPdfPage(page);
            // The footer goes on every page at creation; the page number is added later by
            // PageNumbers.
            DrawFooter();
            // PageCount is 1 only on the call from Write, so the full frame appears on the first
            // page alone.
            if (_pdf.PageCount == 1) FirstPageFrame();
            else ContinuationHeader();
        }

        /// <summary>Continuation pages: small header line, no frame fields.</summary>
        private void ContinuationHeader()
        {
            var s = d.Sender;
            // The sender name shrinks to fit 55 % of the column, leaving room for the
            // right-aligned kind and number on the same baseline.
            Draw(left, Top(14), s.Name, Fit(s.Name, true, 8.5, cw * 0.55, 6), true, Muted);
            // Letters show only the number text; empty parts are dropped, so no stray spaces
            // appear.
            var meta = string.Join(" ", new[] { d.Kind == TemplateKind.Letter ? "" : l.Title(d.Kind), _in.NumberText }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            DrawRight(right, Top(14), meta, 8.5, false, Muted);
            Line(left, Top(16.5), right, Top(16.5), w: 0.5);
            // On continuation pages the body starts 24 mm below the top edge.
            y = Top(24);
        }

        // ——— frame ———

        /// <summary>
        /// Starts a new page when the block does not fit above the page number. The limit moves
        /// with the footer, so a long French footer does not print across the last lines.
        /// </summary>
        private void Ensure(double h)
        {
            // h is the height the block needs below y; e.g. with y = 100 and bottomLimit = 67.42,
            // a 40 pt block opens a new page and a 30 pt block stays.
            if (y - h >= bottomLimit) return;
            NewPage();
            // Runs after the continuation header, so a repeated table header lands at the top of
            // the body.
            onNewPage?.Invoke();
        }

        /// <summary>Centered legal footer above the page number.</summary>
        private void DrawFooter()
        {
            if (footerLines.Count == 0) return;
            // Fine rule above the text, so the footer reads as separate from the body.
            Line(left, footerTop + 3, right, footerTop + 3);
            var baseTop = footerTop - FooterSize;
            foreach (var t in footerLines)
            {
                DrawCenter(left + cw / 2, baseTop, t, FooterSize, false, Muted);
                baseTop -= FooterLh;
            }
        }

        /// <summary>
        /// Title shown below the frame: the subject line when one is set, otherwise the
        /// kind's title; for letters the subject as it stands.
        /// </summary>
        private string DocTitle()
        {
            // A letter's subject is returned untrimmed and may be empty; Draw skips empty strings.
            if (d.Kind == TemplateKind.Letter) return d.Subject;
            return d.Subject.Trim().Length > 0 ? d.Subject.Trim() : l.Title(d.Kind);
        }

        /// <summary>
        /// First page: sender block, fold marks, address field (not on receipts), info block
        /// and the title, which sets where the body starts.
        /// </summary>
        private void FirstPageFrame()
        {
            Header();
            FoldMarks();
            if (d.Kind != TemplateKind.Receipt) AddressField();
            var infoBottom = InfoBlock();
            // Receipts put the title at 56 mm. Other kinds use 103.5 mm unless the info block
            // reaches further down: 14 rows return Top(111.8), which gives Top(117.8), and
            // Math.Min picks the lower position.
            var titleY = d.Kind == TemplateKind.Receipt ? Top(56) : Math.Min(Top(103.5), infoBottom - Mm(6));
            var title = DocTitle();
            // Letters wrap the subject over the full column at 10.5 pt bold in 14 pt steps; other
            // kinds use one accent line shrunk to fit 95 mm.
            if (d.Kind == TemplateKind.Letter)
            {
                var ty = titleY;
                foreach (var t in Wrap(title, true, 10.5, cw))
                {
                    Draw(left, ty, t, 10.5, true);
                    ty -= 14;
                }
                y = ty - 4;
            }
            else
            {
                Draw(left, titleY, title, Fit(title, true, 15, Mm(95), 6), true, accent);
                y = titleY - Mm(8);
            }
            // A receipt's title sits level with the info block, so its body also has to start at
            // least 8 mm below the position InfoBlock returned.
            if (d.Kind == TemplateKind.Receipt) y = Math.Min(y, infoBottom - Mm(8));
        }

        /// <summary>Sender block, logo, and the rule that closes the frame.</summary>
        private void Header()
        {
            var s = d.Sender;
            double logoW = 0;
            if (_logo != null)
            {
                // The box is 55 mm wide and 24 high from the top; the logo is scaled to fit inside,
                // keeping its own proportions. The text column stops short of the logo.
                double maxW = Mm(55), maxH = Mm(24);
                // k keeps the aspect ratio and may exceed 1; e.g. a 200 × 100 pt logo gives k =
                // min(0.78, 0.68) = 0.68 and is drawn 136.1 × 68.0 pt.
                var k = Math.Min(maxW / _logo.PointWidth, maxH / _logo.PointHeight);
                var w = _logo.PointWidth * k;
                var h = _logo.PointHeight * k;
                // PageH − Top(11) equals Mm(11), the top edge in top-down coordinates; the logo is
                // aligned to the right margin.
                g.DrawImage(_logo, right - w, PageH - Top(11), w, h);
                // The text column stops 6 mm short of the logo.
                logoW = w + Mm(6);
            }
            var textW = cw - logoW;

            var ny = Top(19);
            // The name is the only larger text in the sender block: 15 pt in the accent colour,
            // shrunk to fit a long name.
            var nameSize = Fit(s.Name, true, 15, textW, 9);
            Draw(left, ny, s.Name, nameSize, true, accent);

            var five = Top(24.5); // baseline of the smaller lines
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(s.Addition)) lines.Add(s.Addition.Trim());
            // Street, city line and country line are joined with middle dots, and empty parts are
            // dropped; "DE" is passed as the reference country for the sender's line.
            lines.Add(string.Join(" · ", new[] { s.Street.Trim(), s.ZipCity, DocFormat.CountryLine(s.CountryCode, "DE", lang) }.Where(x => x.Length > 0)));
            var contact = string.Join(" · ", new[] { s.Phone, s.Email, s.Web }.Select(x => x.Trim()).Where(x => x.Length > 0));
            if (contact.Length > 0) lines.Add(contact);
            // At most three small lines are drawn, 10 pt apart from 24.5 mm down, and each shrinks
            // to the text width.
            foreach (var t in lines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(3))
            {
                Draw(left, five, t, Fit(t, false, 8, textW, 6), false, Muted);
                five -= 10;
            }
            // An accent rule at 38 mm closes the first-page header; continuation pages draw a
            // plain rule instead.
            Line(left, Top(38), right, Top(38), accent, 0.8);
        }

        private void FoldMarks()
        {
            // Marks at 105 and 210 mm sit in the left margin; the longer mark at 148.5 mm is half
            // of the 297 mm page height.
            Line(Mm(4), Top(105), Mm(9), Top(105), Muted, 0.4);
            Line(Mm(4), Top(210), Mm(9), Top(210), Muted, 0.4);
            Line(Mm(4), Top(148.5), Mm(11), Top(148.5), Muted, 0.4);
        }

        /// <summary>Return line above the recipient, DIN 5008 window below it.</summary>
        private void AddressField()
        {
            var x = Mm(25);
            // The return line and the recipient lines are limited to 78 mm (85 mm minus 5 and 2
            // mm).
            var cap = Mm(85) - Mm(5) - Mm(2);
            var ret = d.Sender.ReturnLine();
            if (!string.IsNullOrWhiteSpace(ret))
            {
                var size = Fit(ret, false, 6.5, cap, 5);
                Draw(x, Top(59.5), ret, size, false, Muted);
                // The underline ends at the drawn text width, but never past the cap.
                Line(x, Top(60.6), x + Math.Min(Width(ret, false, size), cap), Top(60.6), Muted, 0.3);
            }

            var p = d.Recipient;
            var recipientLines = new[]
            {
                p.Name.Trim(), p.Addition.Trim(), p.Street.Trim(),
                string.Join(" ", new[] { p.Zip.Trim(), p.City.Trim() }.Where(s => s.Length > 0)),
                DocFormat.CountryLine(p.CountryCode, d.Sender.CountryCode, lang),
            }.Where(s => s.Length > 0).Take(6);

            var ny = Top(66.5);
            // 4.23 mm is about 12 pt, the line pitch for 10 pt recipient text.
            var step = Mm(4.23);
            foreach (var t in recipientLines)
            {
                Draw(x, ny, t, Fit(t, false, 10, cap, 7), false);
                ny -= step;
            }
        }

        /// <summary>Document data right of the address field, never below it.</summary>
        private double InfoBlock()
        {
            var rows = InfoRows();
            // Labels start at 125 mm and get 31 mm before the values at 158 mm; values may be up
            // to 45 mm wide.
            const double labelX = 125.0, valueX = 158.0;
            var maxW = Mm(203) - Mm(158);
            var ry = Top(53);
            foreach (var (label, value) in rows)
            {
                Draw(Mm(labelX), ry, label, Fit(label, false, 7.5, Mm(valueX) - Mm(labelX) - Mm(2), 5.5), false, Muted);
                Draw(Mm(valueX), ry, value, Fit(value, false, 8.5, maxW, 6), false);
                ry -= Mm(4.2);
            }
            // ry has already moved one 4.2 mm step past the last row; with no rows it stays at
            // Top(53).
            return ry; // lowest baseline used by the block
        }

        private List<(string label, string value)> InfoRows()
        {
            var rows = new List<(string label, string value)>();
            var s = d.Sender;
            // Rows are printed in the order they are added here, from top to bottom.
            if (TemplateKinds.Numbered(d.Kind)) rows.Add((l.NumberLabel(d.Kind), _in.NumberText));
            if (d.Kind != TemplateKind.Letter) rows.Add((l.Date, DocFormat.Date(d.Date, lang)));
            if (!string.IsNullOrWhiteSpace(d.CustomerNo)) rows.Add((l.CustomerNo, d.CustomerNo.Trim()));
            var svc = d.ServiceDate;
            switch (d.Kind)
            {
                case TemplateKind.Invoice:
                    if (svc != null)
                    {
                        var se = d.ServiceEnd;
                        // A period is shown only when an end date exists and differs from the
                        // start; an end date without a start date gives no row.
                        rows.Add(se != null && se != svc
                            ? (l.ServicePeriod, DocFormat.Date(svc.Value, lang) + " – " + DocFormat.Date(se.Value, lang))
                            : (l.ServiceDate, DocFormat.Date(svc.Value, lang)));
                    }
                    break;
                case TemplateKind.Delivery:
                case TemplateKind.Order:
                    if (svc != null) rows.Add((l.DeliveryDate, DocFormat.Date(svc.Value, lang)));
                    break;
                case TemplateKind.Offer:
                    if (d.ValidUntil != null) rows.Add((l.ValidUntil, DocFormat.Date(d.ValidUntil.Value, lang)));
                    break;
            }
            if (!string.IsNullOrWhiteSpace(d.YourRef)) rows.Add((l.YourRef, d.YourRef.Trim()));
            if (d.YourRefDate is { } yrd) rows.Add((l.YourRefDate, DocFormat.Date(yrd, lang)));
            if (d.Kind == TemplateKind.Letter && !string.IsNullOrWhiteSpace(d.OurRef))
                rows.Add((l.OurRef, d.OurRef.Trim()));
            if (d.Kind == TemplateKind.Invoice)
            {
                if (!string.IsNullOrWhiteSpace(d.Recipient.VatId)) rows.Add((l.BuyerVatId, d.Recipient.VatId.Trim()));
                if (!string.IsNullOrWhiteSpace(d.BuyerReference)) rows.Add((l.BuyerReference, d.BuyerReference.Trim()));
            }
            if (!string.IsNullOrWhiteSpace(s.ContactName)) rows.Add((l.Contact, s.ContactName.Trim()));
            if (!string.IsNullOrWhiteSpace(s.Phone)) rows.Add((l.Phone, s.Phone.Trim()));
            if (!string.IsNullOrWhiteSpace(s.Email)) rows.Add((l.Email, s.Email.Trim()));
            // Letters list the date as their last row, while other kinds add it near the top.
            if (d.Kind == TemplateKind.Letter) rows.Add((l.Date, DocFormat.Date(d.Date, lang)));
            return rows;
        }

        // ——— blocks ———

        /// <summary>Wrapped flowing text across the full column width.</summary>
        private void Paragraph(string s, double size = 9.5, bool bold = false, XColor? c = null, double after = 4)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            // The line height scales with size, e.g. 10 pt letter text steps 14 pt.
            var lh = size * 1.4; // 13.3 pt on 9.5
            foreach (var t in Wrap(s.Trim(), bold, size, cw))
            {
                // Checking each line lets a long paragraph break across pages between lines.
                Ensure(lh);
                // The baseline sits one font size below y; blank wrapped lines still advance the
                // cursor.
                if (t.Length > 0) Draw(left, y - size, t, size, bold, c);
                y -= lh;
            }
            // after adds space below the whole paragraph, not below each line.
            y -= after;
        }

        /// <summary>
        /// Position table. Optional columns follow the document's VAT mode. Header, rule and
        /// header repetition on continuation pages.
        /// </summary>
        private void Table()
        {
            // The VAT column appears only in standard VAT mode and only when prices are shown.
            var showVat = d.VatMode == VatMode.Standard && d.PricesShown;
            // A width of 0 marks the description column, which takes whatever the fixed columns
            // leave.
            var cols = new List<Col> { new(l.ColPos, Mm(9), false), new(l.ColDescription, 0, false) };
            if (d.PricesShown)
            {
                cols.Add(new(l.ColQty, Mm(17), true));
                cols.Add(new(l.ColUnit, Mm(14), false));
                cols.Add(new(l.ColUnitPrice, Mm(25), true));
                if (showVat) cols.Add(new(l.ColVat, Mm(12), true));
                cols.Add(new(l.ColTotal, Mm(26), true));
            }
            else
            {
                cols.Add(new(l.ColQty, Mm(17), true));
                cols.Add(new(l.ColUnit, Mm(14), false));
            }
            var fixedW = cols.Sum(c => c.Width);
            // With all columns, the fixed widths add up to 103 mm, leaving 62 mm for the
            // description; without VAT it is 74 mm, and without prices 125 mm.
            var widths = cols.Select(c => c.Width == 0 ? cw - fixedW : c.Width).ToArray();
            var xs = new double[cols.Count];
            var xpos = left;
            // xs holds each column's left edge, built by adding up the widths from the left
            // margin.
            for (var i = 0; i < cols.Count; i++) { xs[i] = xpos; xpos += widths[i]; }
            var pad = Mm(1.5);
            var headH = Mm(6.5);

            void header()
            {
                Rect(left, y - headH, cw, headH, FillC);
                for (var i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    var size = Fit(c.Title, true, 7.5, widths[i] - 2 * pad, 5.5);
                    if (c.RightAlign) DrawRight(xs[i] + widths[i] - pad, y - Mm(4.4), c.Title, size, true, Muted);
                    else Draw(xs[i] + pad, y - Mm(4.4), c.Title, size, true, Muted);
                }
                // The header uses 6.5 mm for the fill plus a 1.2 mm gap, 7.7 mm in all.
                y -= headH + Mm(1.2);
            }

            // Reserving 12 mm more than the header keeps the header from standing alone at the
            // foot of a page.
            Ensure(headH + Mm(12));
            header();
            // This is set only after the first header is drawn, so Ensure repeats it on later
            // pages only.
            onNewPage = header;

            var items = Validation.UsedItems(d);
            for (var n = 0; n < items.Count; n++)
            {
                var it = items[n];
                var qty = Money.Parse(it.Qty) ?? 0;
                var price = Money.Parse(it.Price) ?? 0;
                // Line nets come from the totals by index, so the table matches the totals block;
                // LineNet is the fallback when the totals have fewer lines.
                var net = n < _in.Totals.Lines.Count ? _in.Totals.Lines[n].Net : InvoiceCalc.LineNet(qty, price);
                var desc = Wrap(it.Description.Trim().Length > 0 ? it.Description.Trim() : "–", false, 9, widths[1] - 2 * pad);
                // One cell per column: pos, description, then qty and measuring unit, so they read as one figure.
                var cells = new List<string> { (n + 1).ToString(), "", DocFormat.Number(qty, lang, 0), l.Unit(it.Unit) };
                if (d.PricesShown)
                {
                    cells.Add(DocFormat.Price(price, lang));
                    if (showVat) cells.Add(DocFormat.Percent(it.Rate, lang));
                    cells.Add(DocFormat.MoneyText(net, lang));
                }

                // Up to three description lines are kept on one page together with the figures;
                // the loop below checks each further line on its own, and a break inside a
                // position repeats the table header.
                Ensure(Math.Min(desc.Count, 3) * 11.6 + Mm(2.4));
                // Extra space above every position, the first one below the header too:
                // without it the first description crowded the "Pos. | Description" row.
                y -= Mm(1.0);
                for (var di = 0; di < desc.Count; di++)
                {
                    if (di > 0) Ensure(11.6);
                    // The baseline is 9 pt below y for the 9 pt text, and the figures share the
                    // first description line's baseline.
                    var line = y - 9;
                    if (di == 0)
                        for (var i = 0; i < cols.Count; i++)
                        {
                            if (i == 1) continue; // the description sits in its own wrapping column
                            var text = cells[i];
                            // Long values such as "0,15 EUR/Stunde" shrink instead of running
                            // over into the next column.
                            var size = Fit(text, false, 9, widths[i] - 2 * pad, 6);
                            if (cols[i].RightAlign) DrawRight(xs[i] + widths[i] - pad, line, text, size);
                            else Draw(xs[i] + pad, line, text, size);
                        }
                    Draw(xs[1] + pad, line, desc[di], 9);
                    y -= 11.6;
                }
                // Rule below each position.
                y -= Mm(1.0);
                // The rule is drawn at the cursor after a 1 mm gap below the position.
                Line(left, y, right, y);
            }
            // Cleared so that later blocks opening a page do not draw a table header.
            onNewPage = null;
            y -= Mm(2);
        }

        /// <summary>Totals bottom right: a fixed-width block that ends at the right margin.</summary>
        private void TotalsBlock()
        {
            var t = _in.Totals;
            string Pct(decimal q) => DocFormat.Percent(q, lang);

            var rows = new List<(string, string, bool)>();
            switch (d.VatMode)
            {
                case VatMode.Standard:
                    // Per-rate net rows appear only with more than one rate group; with a single
                    // rate, the net total stands alone.
                    if (t.Groups.Count > 1)
                        foreach (var grp in t.Groups)
                            rows.Add((l.F(l.NetAtRate, Pct(grp.Rate)), DocFormat.MoneyText(grp.Basis, lang), false));
                    rows.Add((l.NetTotal, DocFormat.MoneyText(t.Net, lang), false));
                    foreach (var grp in t.Groups)
                        rows.Add((l.F(l.VatAtRate, Pct(grp.Rate)), DocFormat.MoneyText(grp.Tax, lang), false));
                    rows.Add((l.GrossTotal, DocFormat.MoneyText(t.Gross, lang), true));
                    break;
                case VatMode.SmallBusiness:
                    rows.Add((l.Total, DocFormat.MoneyText(t.Gross, lang), true));
                    break;
                case VatMode.ReverseCharge:
                    rows.Add((l.NetTotal, DocFormat.MoneyText(t.Net, lang), false));
                    rows.Add((l.Total, DocFormat.MoneyText(t.Gross, lang), true));
                    break;
            }

            var rowH = Mm(5);
            // The whole totals block is kept on one page.
            Ensure(rows.Count * rowH + Mm(6));
            const double x1 = 112;
            foreach (var (name, val, bold) in rows)
            {
                if (bold)
                {
                    // The bold final total gets a dark rule above it and 1.4 mm of extra space.
                    Line(Mm(x1), y - Mm(0.8), right, y - Mm(0.8), TextC, 0.6);
                    y -= Mm(1.4);
                }
                var size = bold ? 10.5 : 9.0;
                // Labels start at 112 mm and shrink to 45 mm; values are right-aligned 1.5 mm
                // inside the margin at a fixed size.
                Draw(Mm(x1), y - size, name, Fit(name, bold, size, Mm(45), 6), bold);
                DrawRight(right - Mm(1.5), y - size, val, size, bold);
                y -= rowH;
            }
            y -= Mm(4);
        }

        /// <summary>
        /// One signature line with its caption, at the current position, for example for
        /// the signing the deliverer confirms by and the signing party of a receipt.
        /// </summary>
        private void SignatureLineAt(string label)
        {
            // 24 mm is exactly what this method uses: a 16 mm gap to sign in plus 8 mm for the
            // caption.
            Ensure(Mm(24));
            y -= Mm(16);
            Line(left, y, left + Mm(75), y, TextC, 0.5);
            Draw(left, y - 9, label, 7.5, false, Muted);
            y -= Mm(8);
        }

        // ——— documents ———

        public void Write()
        {
            // The first page's frame sets y to where the body begins.
            NewPage();
            switch (d.Kind)
            {
                case TemplateKind.Letter: Letter(); break;
                case TemplateKind.Receipt: Receipt(); break;
                default: ItemsDocument(); break;
            }
            // The last page's context is released before PageNumbers opens the pages again.
            g?.Dispose();
            g = null!;
            PageNumbers();
        }

        /// <summary>Invoice, offer, order and delivery note.</summary>
        private void ItemsDocument()
        {
            Paragraph(d.Intro, after: Mm(3));

            Table();
            if (d.PricesShown)
                TotalsBlock();

            switch (d.VatMode)
            {
                case VatMode.SmallBusiness:
                    Paragraph(l.SmallBusinessNote);
                    break;
                case VatMode.ReverseCharge:
                    Paragraph(l.ReverseChargeNote, bold: true);
                    break;
                default:
                    // Exemption note only with a 0 % item.
                    if (!string.IsNullOrWhiteSpace(d.ExemptionNote)
                        && Validation.UsedItems(d).Any(it => it.Rate == 0))
                        Paragraph(d.ExemptionNote);
                    break;
            }

            if (d.Kind == TemplateKind.Invoice) PaymentTexts();
            else if (d.Kind == TemplateKind.Offer && d.ValidUntil is { } vu)
                Paragraph(l.F(l.OfferValidity, DocFormat.Date(vu, lang)));

            Paragraph(d.Notes);
            Paragraph(d.Closing);

            // Delivery notes end with a receipt confirmation and a signature line.
            if (d.Kind == TemplateKind.Delivery)
            {
                y -= Mm(2);
                Paragraph(l.DeliveryReceived, 9);
                SignatureLineAt(l.SignatureLine);
            }
        }

        /// <summary>Payment terms, optional skonto and the bank block, for the invoice only.</summary>
        private void PaymentTexts()
        {
            var t = _in.Totals;
            var days = d.PaymentDaysInt();
            // With no payment days, or zero or negative days, the invoice is due immediately.
            if (days != null && days > 0)
                Paragraph(l.F(l.DueBy, DocFormat.Date(d.DueDate(), lang)), bold: false, after: 2);
            else
                Paragraph(l.DueNow, bold: false, after: 2);

            // The skonto line needs a skonto date, a parsable percent and a computed skonto
            // amount; the payable amount falls back to the gross total.
            if (d.SkontoDate() is { } skDate && Money.Parse(d.SkontoPercent) is { } skPct && t.Skonto is { } skVal)
                Paragraph(l.F(l.Skonto, DocFormat.Date(skDate, lang), DocFormat.Percent(skPct, lang),
                    DocFormat.MoneyText(skVal, lang), DocFormat.MoneyText(t.PayableWithSkonto ?? t.Gross, lang)), bold: false, after: 2);

            var s = d.Sender;
            if (!string.IsNullOrWhiteSpace(s.Iban))
            {
                var bank = string.Join(" · ", new[] { s.BankName.Trim(), "IBAN " + Iban.Format(s.Iban), string.IsNullOrWhiteSpace(s.Bic) ? "" : "BIC " + s.Bic.Trim() }.Where(x => x.Length > 0));
                Paragraph(l.F(l.Bank, bank));
            }
            else y -= 2;
        }

        /// <summary>Receipt: amount as headline figure, basis and VAT line kept apart.</summary>
        private void Receipt()
        {
            // VAT mode and rate decide: the amount includes VAT unless the seller is a
            // small business (then the small business note is printed).
            var amount = Money.Parse(d.Amount) ?? 0m;
            // The split gives net and tax as parts of the entered amount; a missing or unparsable
            // amount counts as 0.
            var (net, tax) = InvoiceCalc.ReceiptSplit(amount, d.ReceiptRate, d.VatMode);
            // box remembers the top of the framed area, because the frame height is known only
            // after the content is drawn.
            var box = y;
            var bx = left + Mm(5);
            y -= Mm(6);
            Draw(bx, y - 8, l.ReceiptAmount, 8, false, Muted);
            y -= Mm(5);
            Draw(bx, y - 16, DocFormat.MoneyText(amount, lang), 16, true, accent);
            y -= Mm(9);

            // Small businesses get their note; standard mode with a rate above 0 gets the
            // includes-VAT line; everything else, such as reverse charge or 0 %, gets no VAT line.
            var vatNote = d.VatMode == VatMode.SmallBusiness ? l.SmallBusinessNote
                : d.ReceiptRate > 0 && d.VatMode == VatMode.Standard
                    ? l.F(l.ReceiptIncludesVat, DocFormat.Percent(d.ReceiptRate, lang), DocFormat.MoneyText(tax, lang), DocFormat.MoneyText(net, lang))
                    : "";
            var vatMax = cw - Mm(10);
            foreach (var t in Wrap(vatNote, false, 8.5, vatMax))
            {
                Draw(bx, y - 8.5, t, 8.5, false, Muted);
                y -= 12;
            }
            y -= Mm(3);

            var p = d.Recipient;
            // The payer is the recipient's name and address on one comma-separated line.
            var from = string.Join(", ", new[] { p.Name.Trim(), p.Addition.Trim(), p.Street.Trim(), string.Join(" ", new[] { p.Zip.Trim(), p.City.Trim() }.Where(s => s.Length > 0)) }.Where(s => s.Length > 0));
            var meta = new[]
            {
                (l.ReceiptFrom, from),
                (l.ReceiptPurpose, d.Purpose.Trim()),
                (l.ReceiptPlaceDate, string.Join(", ", new[] { d.Place.Trim(), DocFormat.Date(d.Date, lang) }.Where(s => s.Length > 0))),
            };
            foreach (var (label, value) in meta)
            {
                Draw(bx, y - 8, label, 8, false, Muted);
                y -= Mm(4.2);
                // An empty value is printed as a dash, so no label stands without a value.
                foreach (var t in Wrap(value.Length > 0 ? value : "–", false, 10, vatMax))
                {
                    Draw(bx, y - 10, t, 10);
                    y -= 13.5;
                }
                y -= Mm(2.5);
            }
            // Frame around the receipt box content.
            y -= Mm(2);
            // The rectangle's top edge is at box, and its height box − y reaches down to the
            // current cursor.
            g.DrawRectangle(new XPen(Rule, 0.8), left, PageH - box, cw, box - y);
            y -= Mm(4);

            Paragraph(d.Notes);
            SignatureLineAt(l.ReceiptSignature);
        }

        /// <summary>Letter: free form with an optional closing text above the signature lines.</summary>
        private void Letter()
        {
            y -= Mm(4);
            var small = 10.0;
            // Salutation and body use 10 pt, with one font size of space after each.
            Paragraph(d.Salutation, small, false, after: small);
            Paragraph(d.Body, small, false, after: small);
            var signLines = new[] { d.Signer.Trim(), d.SignerTitle.Trim() }.Where(x => x.Length > 0).ToList();
            // Makes sure there is 30 mm of room before the closing text and the signature gap.
            Ensure(Mm(30));
            // The closing text is optional: without one, the signing party follows directly.
            Paragraph(d.Closing.Trim(), small, false, after: 0);
            // Leaves 15 mm between the closing and the signer lines for a handwritten signature.
            y -= Mm(15);
            foreach (var t in signLines)
                Paragraph(t, small, false, after: 0);
        }

        /// <summary>"Page 1 of 3" bottom right: known once all pages exist.</summary>
        private void PageNumbers()
        {
            // The total count is needed for "of N", so this runs only after all pages exist.
            var count = _pdf.PageCount;
            for (var i = 0; i < count; i++)
            {
                // Append mode draws over the existing page content; using disposes each context
                // after its page.
                using var pg = XGraphics.FromPdfPage(_pdf.Pages[i], XGraphicsPdfPageOptions.Append);
                // The drawing helpers draw through the field g, so it points at each page's
                // context in turn.
                g = pg;
                DrawRight(right, footerTop + Mm(4.5), l.F(l.Page, i + 1, count), 7.5, false, Muted);
            }
            g = null!;
        }

        /// <summary>
        /// Width 0 marks the column that fills the remaining width; RightAlign is set for numeric
        /// columns.
        /// </summary>
        private sealed record Col(string Title, double Width, bool RightAlign);
    }
}
