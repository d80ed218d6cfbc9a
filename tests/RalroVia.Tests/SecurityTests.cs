/*
 * Tests the protection, redaction and sanitizing operations end to end on small generated PDFs.
 * Each test builds input bytes, runs one core operation on them, then reopens the result with
 * PdfiumDocument to check text, rendered pixels, permissions or catalog entries. Reads of an open
 * document's text, permissions, metadata or pixels are wrapped in PdfiumThread.Invoke. The shared
 * Protection options are a static read-only value, and Loaded builds a fresh fixture on every
 * call, so no test depends on another's state or order.
 */
using System.Text;
using PdfSharp.Pdf;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Ops;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Security;

namespace RalroVia.Tests;

public class SecurityTests
{
    // What the app's protection dialog stages for "open password, print low, comments, no copying".
    static readonly PdfSecurityOptions Protection = new("open", "owner",
        Print: true, PrintHighRes: false, ModifyContent: false, ExtractText: false,
        ModifyAnnotations: true, FillForms: true, Assemble: false, ExtractForAccessibility: true);

    /// <summary>
    /// Encrypts with open password "open" and owner password "owner". Opening with no password or a
    /// wrong one must throw PdfPasswordException. With the open password, the permission word
    /// Pdfium reports must match the flags in Protection: printing, annotating and form filling are
    /// allowed, while modifying, copying and assembling are refused.
    /// </summary>
    [Fact]
    public void EncryptedFileOpensOnlyWithItsPasswordAndReportsThePermissions()
    {
        var locked = PdfSecurity.Encrypt(TestPdf.Make("confidential"), Protection);
        Assert.True(PdfSecurity.IsEncrypted(locked));
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(locked));
        Assert.Throws<PdfPasswordException>(() => PdfiumDocument.Open(locked, "wrong"));

        using var doc = PdfiumDocument.Open(locked, "open");
        Assert.Contains("confidential", PdfiumThread.Invoke(() => doc.PageTextString(0)));
        // SecurityState derives the May* flags from the raw permission word. Encrypted is set by
        // hand here because only the permissions are read from the document.
        var state = new SecurityState { Encrypted = true, Permissions = PdfiumThread.Invoke(() => doc.Permissions) };
        Assert.True(state.MayPrint && state.MayAnnotate && state.MayFillForms);
        Assert.False(state.MayModify || state.MayCopy || state.MayAssemble);
    }

    /// <summary>
    /// The open password lets a reader view the file, but Decrypt must refuse it with
    /// UnauthorizedAccessException. The owner password yields bytes that IsEncrypted reports as
    /// plain and that open without any password.
    /// </summary>
    [Fact]
    public void DecryptNeedsTheOwnerPassword()
    {
        var locked = PdfSecurity.Encrypt(TestPdf.Make("confidential"), Protection);
        Assert.Throws<UnauthorizedAccessException>(() => PdfSecurity.Decrypt(locked, "open"));
        var plain = PdfSecurity.Decrypt(locked, "owner");
        Assert.False(PdfSecurity.IsEncrypted(plain));
        using var doc = PdfiumDocument.Open(plain);
        Assert.Contains("confidential", PdfiumThread.Invoke(() => doc.PageTextString(0)));
    }

    /// <summary>
    /// Finds the number through the built-in pattern with id "iban", then paints a black box over
    /// exactly the rects of that match.
    /// </summary>
    [Fact]
    public void RedactingAFoundIbanRemovesItsTextAndPaintsTheBox()
    {
        var input = TestPdf.Make("IBAN DE89 3704 0044 0532 0130 00");
        Redaction.Match hit;
        // The finder works on an open document that is disposed before Apply, which takes the raw
        // input bytes rather than the Pdfium document.
        using (var doc = PdfiumDocument.Open(input))
            hit = Assert.Single(Redaction.Find(doc, Redaction.Patterns.First(p => p.Id == "iban").Regex, true, false, false));
        // The match is the number alone; the "IBAN " label in front of it is not part of the hit.
        Assert.Equal("DE89 3704 0044 0532 0130 00", hit.Text);

        var (output, report) = Redaction.Apply(input, [new RedactionArea(hit.Page, hit.Rects, Rgb.Black)]);
        // Clean and a positive ObjectsRemoved show that content under the box was taken out of the
        // page and not only painted over; the Find and text checks below confirm it from the
        // reader's side.
        Assert.True(report.Clean);
        Assert.True(report.ObjectsRemoved > 0);
        using var after = PdfiumDocument.Open(output);
        Assert.Empty(PdfiumThread.Invoke(() => after.Find(0, "3704", false, false)));
        Assert.DoesNotContain("DE89", PdfiumThread.Invoke(() => after.PageTextString(0)));
        var bmp = PdfiumThread.Invoke(() => after.RenderPage(0, 595));
        // The box is mapped from page space to pixel rows by flipping y against the 842 pt page
        // height. A rect with Y 740 and MaxY 760 covers rows 82 to 102. The check shrinks it by 2
        // px on every side so anti-aliased edge pixels do not count.
        var r = hit.Rects[0];
        // Inside the box (page space, y up, 1 px per point) everything is black; the page below stays white.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, (int)r.X + 2, 842 - (int)r.MaxY + 2, (int)r.Right - 2, 842 - (int)r.Y - 2) > 0.99);
        // Rows 300 to 842 lie well below the single line of text, so they must contain no dark
        // pixel at all.
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 0, 300, 595, 842));
    }

    /// <summary>
    /// Redacts only the "3704" group and asks Apply to write "XX" inside the painted box, then
    /// checks both the overlay text and the words left outside the box.
    /// </summary>
    [Fact]
    public void RedactionKeepsTextOutsideTheBoxAndDrawsTheOverlayText()
    {
        var input = TestPdf.Make("IBAN DE89 3704 0044 0532 0130 00");
        Redaction.Match hit;
        using (var doc = PdfiumDocument.Open(input))
            hit = Redaction.Find(doc, "3704", false, true, true).Single();
        // The fourth RedactionArea argument is the overlay text drawn into the box.
        var (output, report) = Redaction.Apply(input, [new RedactionArea(hit.Page, hit.Rects, Rgb.Black, "XX")]);
        // The overlay text inside the box is not reported as a leftover.
        Assert.True(report.Clean);
        using var after = PdfiumDocument.Open(output);
        string text = PdfiumThread.Invoke(() => after.PageTextString(0));
        Assert.Contains("XX", text);
        Assert.DoesNotContain("3704", text);
        // The rest of the line survives as an image patch: the area left of the box is still inked.
        var bmp = PdfiumThread.Invoke(() => after.RenderPage(0, 595));
        // The band from x 72 up to 2 px short of the box, rows 75 to 105, holds the words before
        // the match, and it must still show ink.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 72, 75, (int)hit.Rects[0].X - 2, 105) > 0.05);
    }

    /// <summary>
    /// Draws two lines of 24 pt text and marks the end of line one and the start of line two as one
    /// Redact annotation. Its Rect is the union of both quads, so it also covers "Name:" and
    /// "DE89". Those two words must survive, which shows that Apply blacks out the quads and not
    /// the bounding rect.
    /// </summary>
    [Fact]
    public void RedactionMarkOverTwoLinesBlacksOutOnlyItsQuads()
    {
        var input = TestPdf.Draw(g =>
        {
            var font = new PdfSharp.Drawing.XFont("Arial", 24);
            foreach (var (t, x, y) in new[] { ("Name:", 72, 100), ("Erika Muster", 180, 100), ("Konto", 72, 140), ("DE89", 180, 140) })
                g.DrawString(t, font, PdfSharp.Drawing.XBrushes.Black, x, y);
        });
        // The mark as the redact tool makes it: the end of the first line and the start of the next.
        var quads = TestPdf.Find(input, 0, "Erika Muster").Concat(TestPdf.Find(input, 0, "Konto")).ToList();
        var marked = AnnotWriter.Add(input, [new AnnotSpec { Subtype = AnnotSubtype.Redact, Page = 0, Quads = quads, Rect = quads[0].Union(quads[1]) }]);
        // The quads are read back from the saved annotation with AnnotWriter.Read, so they go
        // through a write and read round trip before redaction.
        using var src = PdfLow.Open(marked, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        var (output, report) = Redaction.Apply(marked, [new RedactionArea(0, AnnotWriter.Read(PdfLow.AnnotAt(src.Pages[0], 0)!, 0, 0)!.Quads, Rgb.Black)]);
        Assert.True(report.Clean);
        var text = TestPdf.Texts(output)[0];
        Assert.Contains("Name:", text);
        Assert.Contains("DE89", text);
        Assert.DoesNotContain("Muster", text);
        Assert.DoesNotContain("Konto", text);
    }

    /// <summary>A page with metadata, an XMP stream, JavaScript (open action and name tree) and an attachment.</summary>
    static byte[] Loaded() => PdfLow.Edit(TestPdf.Make("public text"), doc =>
    {
        // Each entry below plants something Sanitize has to find: Info title and author, an XMP
        // stream, a JavaScript open action, a JavaScript name tree entry and an embedded file.
        doc.Info.Title = "Secret title";
        doc.Info.Author = "Jane Roe";
        var catalog = doc.Internals.Catalog;
        // The marker text inside this packet is what the test later searches for to prove that the
        // old XMP stream is gone.
        catalog.Elements["/Metadata"] = PdfLow.Ref(PdfLow.Stream(doc, Encoding.UTF8.GetBytes("<x:xmpmeta xmlns:x='adobe:ns:meta/'>xmp-private-note</x:xmpmeta>"), false));
        PdfDictionary Js(string code)
        {
            var a = new PdfDictionary(doc);
            a.Elements["/S"] = new PdfName("/JavaScript");
            a.Elements["/JS"] = new PdfString(code);
            return a;
        }
        catalog.Elements["/OpenAction"] = Js("app.alert('open')");
        // The attachment follows the file specification layout. An EmbeddedFile stream is
        // referenced from the /EF dictionary of a /Filespec, and that spec is listed under its
        // file name in the /EmbeddedFiles name tree.
        var file = PdfLow.Stream(doc, Encoding.UTF8.GetBytes("attached secret"), false);
        file.Elements["/Type"] = new PdfName("/EmbeddedFile");
        var spec = new PdfDictionary(doc);
        spec.Elements["/Type"] = new PdfName("/Filespec");
        spec.Elements["/F"] = new PdfString("notes.txt");
        var ef = new PdfDictionary(doc);
        ef.Elements["/F"] = PdfLow.Ref(file);
        spec.Elements["/EF"] = ef;
        // Tree makes a flat name tree node whose /Names array holds one key followed by its value.
        PdfDictionary Tree(PdfString key, PdfItem value)
        {
            var t = new PdfDictionary(doc);
            t.Elements["/Names"] = new PdfArray(doc, key, value);
            return t;
        }
        var names = new PdfDictionary(doc);
        names.Elements["/JavaScript"] = Tree(new PdfString("init"), Js("app.alert('init')"));
        names.Elements["/EmbeddedFiles"] = Tree(new PdfString("notes.txt"), PdfLow.Ref(spec));
        catalog.Elements["/Names"] = names;
    });

    [Fact]
    public void SanitizeDropsMetadataJavaScriptAndAttachments()
    {
        var input = Loaded();
        // Pdfium must see the attachment and the title before sanitizing, so the empty results
        // afterwards come from Sanitize and not from a fixture Pdfium cannot read.
        using (var before = PdfiumDocument.Open(input))
        {
            Assert.Single(PdfiumThread.Invoke(() => before.Attachments()));
            Assert.Equal("Secret title", PdfiumThread.Invoke(() => before.Meta("Title")));
        }

        var (output, stages) = Sanitize.Run(input, new SanitizeOptions { Metadata = true, Scripts = true, Attachments = true });
        // The stage list names what was removed, in this order.
        Assert.Equal(["metadata", "scripts", "attachments"], stages);
        using (var after = PdfiumDocument.Open(output))
        {
            Assert.Empty(PdfiumThread.Invoke(() => after.Attachments()));
            Assert.True(string.IsNullOrEmpty(PdfiumThread.Invoke(() => after.Meta("Title"))));
            Assert.True(string.IsNullOrEmpty(PdfiumThread.Invoke(() => after.Meta("Author"))));
            Assert.Contains("public text", PdfiumThread.Invoke(() => after.PageTextString(0)));
        }
        // The catalog is inspected at the object level to check for the open action, the XMP
        // marker and the name trees directly.
        using var doc = PdfLow.Open(output);
        var catalog = doc.Internals.Catalog;
        Assert.False(catalog.Elements.ContainsKey("/OpenAction"));
        // PDFsharp writes a fresh XMP packet from the (now empty) document info on every save; the old one is gone.
        string xmp = PdfLow.Dict(catalog.Elements["/Metadata"]) is { Stream: { } st } ? Encoding.UTF8.GetString(st.UnfilteredValue) : "";
        Assert.DoesNotContain("xmp-private-note", xmp);
        Assert.DoesNotContain("Jane Roe", xmp);
        // /Names itself may remain, but neither the JavaScript tree nor the EmbeddedFiles tree may
        // be left in it.
        var names = PdfLow.Dict(catalog.Elements["/Names"])!;
        Assert.False(names.Elements.ContainsKey("/JavaScript") || names.Elements.ContainsKey("/EmbeddedFiles"));
        // Searching the whole output as Latin-1 catches script source left anywhere in the raw
        // bytes, not only in the catalog.
        Assert.DoesNotContain("app.alert", Encoding.Latin1.GetString(output));
    }

    /// <summary>
    /// When no selected option finds anything, Run returns an empty stage list and the very same
    /// array instance, so a no-op can be detected by reference.
    /// </summary>
    [Fact]
    public void SanitizeWithNothingToRemoveReturnsTheInput()
    {
        var input = TestPdf.Make("plain");
        var (output, stages) = Sanitize.Run(input, new SanitizeOptions { Scripts = true, Attachments = true, Thumbnails = true, Comments = true, Links = true });
        Assert.Empty(stages);
        Assert.Same(input, output);
    }

    /// <summary>
    /// Adds three text runs: one in render mode 3 (3 Tr, invisible), one in the layer that /D /OFF
    /// hides by default, and one in a visible layer. Sanitizing must drop only the first two.
    /// </summary>
    [Fact]
    public void SanitizeRemovesInvisibleTextAndHiddenLayersOnly()
    {
        var input = PdfLow.Edit(TestPdf.Make("visible words"), doc =>
        {
            var page = doc.Pages[0];
            var resources = PdfLow.Dict(page.Elements["/Resources"])!;
            // A Helvetica font is registered as /FH in the page resources so the appended content
            // can select it.
            PdfLow.Dict(resources.Elements["/Font"])!.Elements["/FH"] = Appearance.StandardFont(doc, "Helvetica");
            // Two layers, "off" hidden by default; their text sits in /OC marked content.
            PdfDictionary Layer(string name)
            {
                var g = new PdfDictionary(doc);
                g.Elements["/Type"] = new PdfName("/OCG");
                g.Elements["/Name"] = new PdfString(name);
                doc.Internals.AddObject(g);
                return g;
            }
            PdfDictionary on = Layer("on"), off = Layer("off");
            // /Properties maps the names /L1 and /L2 used by BDC in the content to the two layer
            // dictionaries. /OCProperties lists both groups and switches the /L2 group off in the
            // default configuration.
            var props = new PdfDictionary(doc);
            props.Elements["/L1"] = on.Reference;
            props.Elements["/L2"] = off.Reference;
            resources.Elements["/Properties"] = props;
            var d = new PdfDictionary(doc);
            d.Elements["/OFF"] = new PdfArray(doc, off.Reference!);
            var ocp = new PdfDictionary(doc);
            ocp.Elements["/OCGs"] = new PdfArray(doc, on.Reference!, off.Reference!);
            ocp.Elements["/D"] = d;
            doc.Internals.Catalog.Elements["/OCProperties"] = ocp;
            // AppendContent adds a stream after the existing page content, so the "visible words"
            // text stays untouched.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(
                "q BT /FH 12 Tf 3 Tr 72 500 Td (invisible words) Tj ET Q\n" +
                "/OC /L2 BDC BT /FH 12 Tf 72 450 Td (layer off) Tj ET EMC\n" +
                "/OC /L1 BDC BT /FH 12 Tf 72 400 Td (layer on) Tj ET EMC\n"));
        });
        // The invisible run can be extracted before sanitizing, so its absence afterwards is
        // caused by Sanitize.
        using (var before = PdfiumDocument.Open(input))
            Assert.Contains("invisible words", PdfiumThread.Invoke(() => before.PageTextString(0)));

        var (output, stages) = Sanitize.Run(input, new SanitizeOptions { HiddenText = true, HiddenLayers = true });
        // HiddenText reports the stage "hiddentext" and HiddenLayers reports "layers".
        Assert.Equal(["hiddentext", "layers"], stages);
        using var after = PdfiumDocument.Open(output);
        string text = PdfiumThread.Invoke(() => after.PageTextString(0));
        Assert.Contains("visible words", text);
        Assert.Contains("layer on", text);
        Assert.DoesNotContain("invisible", text);
        Assert.DoesNotContain("layer off", text);
    }
}
