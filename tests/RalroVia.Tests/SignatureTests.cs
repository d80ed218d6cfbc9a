using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Signatures;
using RalroVia.Stubs;

namespace RalroVia.Tests;

public class SignatureTests
{
    static X509Certificate2 NewId() => DigitalIds.CreateSelfSigned("Test Signer", "RalroVia", "signer@example.org", "DE", 2048, 1);

    // Zero-based page, as the app's sign tool passes it; the rect is in page space (y up).
    static SignOptions Visible(string? tsa = null) => new()
    {
        Page = 0, Rect = new RectD(300, 600, 220, 60), Reason = "Freigabe", Location = "Berlin", TimestampUrl = tsa,
    };

    static async Task<byte[]> Sign(byte[] pdf, SignOptions? o = null)
    {
        using var id = NewId();
        return await PadesSigner.SignAsync(pdf, id, o ?? Visible());
    }

    /// <summary>The CMS in /Contents without the zero padding of its placeholder.</summary>
    static byte[] Cms(byte[] pdf)
    {
        using var d = PdfiumDocument.Open(pdf);
        var raw = PdfiumThread.Invoke(() => d.Signatures()).Single().Contents;
        AsnDecoder.ReadEncodedValue(raw, AsnEncodingRules.BER, out _, out _, out int length);
        return raw[..length];
    }

    [Fact]
    public async Task SignedDocumentValidatesIntactWithAnUntrustedRoot()
    {
        var input = TestPdf.Make("contract");
        var signed = await Sign(input);

        var check = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal(SignatureStatus.ValidUntrusted, check.Status);
        Assert.True(check.IntegrityOk && check.CoversWholeFile && !check.Trusted);
        Assert.Equal("Test Signer", check.Signer);
        Assert.Equal("ETSI.CAdES.detached", check.SubFilter);
        Assert.Equal("Freigabe", check.Reason);
        // An incremental update: the input is unchanged in front, and the signed revision is the file as signed.
        Assert.Equal(input, signed[..input.Length]);
        Assert.Equal(signed, SignatureValidator.SignedRevision(signed, check.Index));

        // The same container with its outer length left open (BER, as some signing tools write
        // it) is as long and still validates.
        var der = Cms(signed);
        Assert.Equal(0x82, der[1]);
        byte[] ber = [0x30, 0x80, .. der[4..], 0, 0];
        var file = System.Text.Encoding.Latin1.GetString(signed);
        int at = file.IndexOf(Convert.ToHexString(der), StringComparison.OrdinalIgnoreCase);
        var open = System.Text.Encoding.Latin1.GetBytes(file[..at] + Convert.ToHexString(ber) + file[(at + ber.Length * 2)..]);
        Assert.Equal(SignatureStatus.ValidUntrusted, Assert.Single(SignatureValidator.Validate(open)).Status);
    }

    [Fact]
    public async Task VisibleAppearanceIsDrawnInsideTheRect()
    {
        var signed = await Sign(TestPdf.Make("contract"));
        using var d = PdfiumDocument.Open(signed);
        // The signature widget is a form field, drawn with the form layer.
        var bmp = await PdfiumThread.Run(() => d.RenderPage(0, 595, RenderOptions.Annotations | RenderOptions.FormFields));
        // Rect 300..520 × 600..660 in page space is 182..242 px from the top of an 842 pt page.
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, 300, 182, 520, 242) > 0.01);
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 0, 300, 595, 842));
    }

    [Fact]
    public async Task AppearanceWithImageStaysInsideTheRectOnARotatedPage()
    {
        // A black 8 × 4 PNG (with alpha), as the app's stored hand-drawn signature is handed over.
        var png = TestPdf.Png(8, 4, 0, 0, 0);
        var rotated = RalroVia.Core.Engine.PdfLow.Edit(TestPdf.Make("contract"), d => d.Pages[0].Rotate = 90);
        var signed = await Sign(rotated, Visible() with { Image = png });
        Assert.Equal(SignatureStatus.ValidUntrusted, Assert.Single(SignatureValidator.Validate(signed)).Status);

        using var doc = PdfiumDocument.Open(signed);
        var geo = doc.Geometry[0];
        var bmp = await PdfiumThread.Run(() => doc.RenderPage(0, (int)geo.Width, RenderOptions.Annotations | RenderOptions.FormFields));
        // The rect 300..520 × 600..660 in page space, in display pixels of the turned page.
        var (x0, y0) = geo.ToDisplay(300, 660);
        var (x1, y1) = geo.ToDisplay(520, 600);
        int l = (int)Math.Min(x0, x1), r = (int)Math.Max(x0, x1), t = (int)Math.Min(y0, y1), b = (int)Math.Max(y0, y1);
        Assert.True(TestPdf.Dark(bmp.Pixels, bmp.Width, l, t, r, b) > 0.1);
        // Nothing is drawn beside the rect on the display's left half (the page text sits on the right).
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, 0, 0, l - 1, bmp.Height));
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, l, 0, r, t - 1));
        Assert.Equal(0, TestPdf.Dark(bmp.Pixels, bmp.Width, l, b + 1, r, bmp.Height));
    }

    [Fact]
    public async Task ChangingAByteAfterSigningBreaksTheSignature()
    {
        var signed = await Sign(TestPdf.Make("contract"));
        // The reason sits in the signature dictionary after /Contents, inside the signed range.
        var text = System.Text.Encoding.Latin1.GetString(signed);
        int at = text.LastIndexOf("(Freigabe)", StringComparison.Ordinal) + 1;
        signed[at] = (byte)'V';

        var check = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal(SignatureStatus.DoesNotVerify, check.Status);
        Assert.False(check.IntegrityOk);
    }

    [Fact]
    public async Task ASecondSignatureLeavesTheFirstIntactButNoLongerCoveringTheFile()
    {
        var once = await Sign(TestPdf.Make("contract"));
        var twice = await Sign(once, Visible() with { Rect = new RectD(300, 500, 220, 60) });

        var checks = SignatureValidator.Validate(twice);
        Assert.Equal(2, checks.Count);
        Assert.Equal(SignatureStatus.ValidUnchecked, checks[0].Status);
        Assert.True(checks[0].IntegrityOk && !checks[0].CoversWholeFile);
        Assert.Equal(SignatureStatus.ValidUntrusted, checks[1].Status);
        // The first signature's revision is the once-signed file; only the last one can be cleared.
        Assert.Equal(once, SignatureValidator.SignedRevision(twice, checks[0].Index));
        Assert.Null(SignatureValidator.RevisionBefore(twice, checks[0].Index));
        Assert.Equal(once, SignatureValidator.RevisionBefore(twice, checks[1].Index));
    }

    [Fact]
    public async Task RevisionBeforeDropsTheSignature()
    {
        var input = TestPdf.Make("contract");
        var signed = await Sign(input);
        var before = SignatureValidator.RevisionBefore(signed, 0);
        Assert.Equal(input, before);
        Assert.Empty(SignatureValidator.Validate(before!));
    }

    [Fact]
    public async Task SignatureTimeStampFromTheAuthorityVerifies()
    {
        using var tsa = new TimestampAuthority();
        var signed = await Sign(TestPdf.Make("contract"), Visible(tsa.Url));

        var check = Assert.Single(SignatureValidator.Validate(signed));
        Assert.Equal(SignatureStatus.ValidUntrusted, check.Status);
        Assert.True(check.HasTimestamp);
        Assert.NotNull(check.TimestampTime);
        // The token in the unsigned attributes is over this signature value and signed by the authority.
        var cms = new SignedCms();
        cms.Decode(Cms(signed));
        var si = cms.SignerInfos[0];
        var attr = si.UnsignedAttributes.Cast<CryptographicAttributeObject>().Single(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14");
        Assert.True(Rfc3161TimestampToken.TryDecode(attr.Values[0].RawData, out var token, out _));
        Assert.True(token!.VerifySignatureForSignerInfo(si, out var signer));
        Assert.Equal(tsa.Certificate.Thumbprint, signer!.Thumbprint);
    }

    [Fact]
    public async Task DocumentTimeStampCoversTheFile()
    {
        using var tsa = new TimestampAuthority();
        var stamped = await PadesSigner.TimestampDocumentAsync(TestPdf.Make("contract"), tsa.Url);

        var check = Assert.Single(SignatureValidator.Validate(stamped));
        Assert.Equal("ETSI.RFC3161", check.SubFilter);
        Assert.Equal(SignatureStatus.ValidUntrusted, check.Status);
        Assert.True(check.IntegrityOk && check.CoversWholeFile && check.HasTimestamp);
        Assert.Equal("RalroVia Test TSA", check.Signer);
    }

    [Fact]
    public async Task EncryptedDocumentsAndKeylessCertificatesAreRefused()
    {
        var locked = RalroVia.Core.Engine.PdfSecurity.Encrypt(TestPdf.Make("x"),
            new RalroVia.Core.Engine.PdfSecurityOptions("", "owner", true, true, false, true, true, true, false, true));
        await Assert.ThrowsAsync<NotSupportedException>(() => Sign(locked));
        using var id = NewId();
        using var publicOnly = X509CertificateLoader.LoadCertificate(id.RawData);
        await Assert.ThrowsAsync<InvalidOperationException>(() => PadesSigner.SignAsync(TestPdf.Make("x"), publicOnly, Visible()));
    }

    [Fact]
    public void DigitalIdRoundTripsThroughPfxAndCer()
    {
        using var id = NewId();
        Assert.True(id.HasPrivateKey);
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string pfx = Path.Combine(dir.FullName, "id.pfx"), cer = Path.Combine(dir.FullName, "id.cer");
            DigitalIds.SavePfx(id, pfx, "secret1");
            using (var back = DigitalIds.LoadPfx(pfx, "secret1"))
                Assert.True(back.HasPrivateKey && back.Thumbprint == id.Thumbprint);
            Assert.ThrowsAny<CryptographicException>(() => DigitalIds.LoadPfx(pfx, "wrong"));
            DigitalIds.WriteCer(id, cer);
            using var pub = X509CertificateLoader.LoadCertificateFromFile(cer);
            Assert.False(pub.HasPrivateKey);
            Assert.Equal(id.Thumbprint, pub.Thumbprint);
        }
        finally { dir.Delete(true); }
    }
}
