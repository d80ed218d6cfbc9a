/*
 * Tests the account layer. The company reply JSON is parsed into company, employee, licence and
 * template data, including the legal footer it yields. Licence tokens are checked against their
 * payload, signing key, device and date, and each command is checked for the edition it needs. The
 * share encryption is checked for its round trip, its link fragment and its metadata header. The
 * Token helper signs payloads with a fresh Ed25519 key in the payload.signature form that
 * LicenceToken.Verify reads.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using RalroVia.Core.Account;

namespace RalroVia.Tests;

public class AccountTests
{
    [Fact]
    public void CompanyJsonReadsTheServerReply()
    {
        // The reply exercises normalisation: an empty country, an extra entry with an empty value,
        // an offer prefix that is only a space, and smallBusiness given as the number 1.
        const string json = """
        {
          "company": {
            "id": 42, "name": "Muster", "legalForm": "GmbH", "street": "Hauptstr. 1", "zip": "80331", "city": "München",
            "country": "", "vatId": "DE123456789", "registerCourt": "Amtsgericht München", "registerNo": "HRB 12345",
            "managingDirectors": "Anna Berg", "bank": { "name": "Stadtsparkasse", "iban": "DE89370400440532013000", "bic": "COBADEFFXXX" },
            "extra": [ { "label": "Hinweis", "value": "" }, { "label": "Sitz", "value": "München" } ],
            "numberPrefixes": { "invoice": "RE", "offer": " " }, "smallBusiness": 1, "logo": { "version": 3, "url": "/logo" }
          },
          "employee": { "name": "Anna Berg", "authority": "gf", "maySign": true, "verified": true, "signature": { "status": "approved" } },
          "licence": { "plan": "pro", "until": "2027-01-31", "seats": 5 },
          "signatureTemplate": { "locked": true, "show": { "email": true, "phone": false } }
        }
        """;
        // The second argument is the ETag header in weak form; the asserts below expect its W/
        // prefix and quotes stripped, giving abc.
        var d = CompanyJson.Parse(json, "W/\"abc\"");

        Assert.Equal("abc", d.Etag);
        // The empty country falls back to DE, smallBusiness 1 reads as true, and the logo version
        // comes from the nested logo object.
        Assert.Equal((42L, "DE", true, 3), (d.Company.Id!.Value, d.Company.Country, d.Company.SmallBusiness, d.Company.LogoVersion));
        Assert.Equal(new Bank("Stadtsparkasse", "DE89370400440532013000", "COBADEFFXXX"), d.Company.Bank);
        // The extra entry with an empty value is dropped, so only the Sitz pair remains.
        Assert.Equal(new[] { ("Sitz", "München") }, d.Company.Extra);
        // The offer prefix holds only a space and is dropped, so invoice is the only key left.
        Assert.Equal(new[] { "invoice" }, d.Company.NumberPrefixes.Keys);
        Assert.Equal(("pro", "2027-01-31", 5), (d.LicencePlan, d.LicenceUntil, d.Seats));
        Assert.True(d.Employee.MayUseCompanyBlock);
        Assert.True(d.Template!.Locked);
        // Only show keys set to true survive: email stays, phone set to false is gone.
        Assert.Equal(new[] { "email" }, d.Template.Show);

        // The legal footer the company's documents carry (AppCommands.View's RenderInput.Footer).
        Assert.Equal(new[]
        {
            "Muster GmbH · Hauptstr. 1 · 80331 München",
            "Amtsgericht München HRB 12345 · Geschäftsführung: Anna Berg",
            "USt-IdNr. DE123456789",
            "Stadtsparkasse · IBAN DE89 3704 0044 0532 0130 00 · BIC COBADEFFXXX",
            "Sitz: München",
        }, d.Company.LegalFooterLines());
    }

    /// <summary>A licence token as the licence server makes one, signed with the test's own key.</summary>
    static string Token(Ed25519PrivateKeyParameters key, string payloadJson)
    {
        // The payload is the base64url form of the UTF-8 JSON. The signed message is a fixed
        // version line, a newline and that encoded payload, so Verify has to rebuild exactly this
        // message.
        var payload = LicenceToken.ToB64Url(Encoding.UTF8.GetBytes(payloadJson));
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var msg = Encoding.UTF8.GetBytes("ralrovia-licence-v1\n" + payload);
        signer.BlockUpdate(msg, 0, msg.Length);
        // Token form: encoded payload, a dot, then the base64url signature.
        return payload + "." + LicenceToken.ToB64Url(signer.GenerateSignature());
    }

    [Fact]
    public void LicenceTokenAcceptsOnlyItsSignedPayloadOnItsDevice()
    {
        // A new key is made for every run; only its public part is passed to Verify.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var pub = key.GeneratePublicKey().GetEncoded();
        // The device id is derived from a machine id and an install id; the token's deviceHash
        // carries this value.
        var device = LicenceToken.DeviceId("3F2504E0-4F89-11D3-9A0C-0305E82C3301", "install-1");
        var now = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
        // In the $$ raw string, single braces are literal JSON and {{device}} is interpolated. The
        // payload is valid until the end of 2026, while now is 1 June 2026.
        var token = Token(key, $$"""{"v":1,"edition":"pro","licenceId":7,"deviceHash":"{{device}}","validUntil":"2026-12-31","iat":"2026-01-01"}""");

        // The machine id is compared trimmed and in lower case.
        var (check, p) = LicenceToken.Verify(token, pub, LicenceToken.DeviceId(" 3f2504e0-4f89-11d3-9a0c-0305e82c3301 ", "install-1"), now);
        Assert.Equal(TokenCheck.Valid, check);
        // With no seats in the payload, Seats reads as 1, and the numeric licenceId 7 comes back
        // as the string "7".
        Assert.Equal((Edition.Pro, "7", 1), (p!.Edition, p.LicenceId, p.Seats));
        Assert.True(FeatureGate.Allowed("tpl.einvoice", p.Edition));

        // The same signature over another payload, e.g. with the edition raised from standard.
        var std = Token(key, $$"""{"edition":"standard","licenceId":7,"deviceHash":"{{device}}","validUntil":"2026-12-31"}""");
        // Decodes the standard payload, changes its edition to pro and re-encodes it, keeping the
        // old signature. The signature then no longer covers the bytes it is sent with.
        var forged = LicenceToken.ToB64Url(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(LicenceToken.B64Url(std.Split('.')[0])).Replace("standard", "pro")))
            + "." + std.Split('.')[1];
        Assert.Equal(TokenCheck.BadSignature, LicenceToken.Verify(forged, pub, device, now).Check);
        // One year on is 1 June 2027, past validUntil 2026-12-31.
        Assert.Equal(TokenCheck.Expired, LicenceToken.Verify(token, pub, device, now.AddYears(1)).Check);
        // Same machine with another install id gives another device hash.
        Assert.Equal(TokenCheck.OtherDevice, LicenceToken.Verify(token, pub, LicenceToken.DeviceId("3F2504E0-4F89-11D3-9A0C-0305E82C3301", "install-2"), now).Check);
        // A key pair that did not sign the token.
        var other = new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded();
        // Payload and signature are intact, but they are checked against a public key that did not
        // sign them.
        Assert.Equal(TokenCheck.BadSignature, LicenceToken.Verify(token, other, device, now).Check);
    }

    [Fact]
    public void FeatureGateNeedsTheEditionOfEachCommand()
    {
        // Required gives the edition each command id needs: Standard for invoice templates, Pro
        // for e-invoices, Free for opening a file.
        Assert.Equal(Edition.Standard, FeatureGate.Required("tpl.invoice"));
        Assert.Equal(Edition.Pro, FeatureGate.Required("tpl.einvoice"));
        Assert.Equal(Edition.Free, FeatureGate.Required("file.open"));
        Assert.False(FeatureGate.Allowed("tpl.einvoice", Edition.Standard));
        // Badge names the missing edition, PRO for the e-invoice command under Free, and is null
        // when the current edition suffices.
        Assert.Equal("PRO", FeatureGate.Badge("tpl.einvoice", Edition.Free));
        Assert.Null(FeatureGate.Badge("tpl.invoice", Edition.Standard));
    }

    [Fact]
    public void ShareCryptoRoundTrip()
    {
        // The round trip: a blob encrypted with a key decrypts with that same key to the original
        // bytes.
        var key = ShareCrypto.NewKey();
        var file = TestPdf.Make("shared");
        var blob = ShareCrypto.Encrypt(key, file);
        Assert.Equal(file, ShareCrypto.Decrypt(key, blob));
        // EncryptMeta returns base64url text, which is decoded before Decrypt; the plaintext
        // equals MetaJson for the same name, type and size.
        Assert.Equal(ShareCrypto.MetaJson("a.pdf", "application/pdf", file.Length),
            Encoding.UTF8.GetString(ShareCrypto.Decrypt(key, ShareCrypto.FromB64Url(ShareCrypto.EncryptMeta(key, "a.pdf", "application/pdf", file.Length)))));

        // The key travels in the link's fragment.
        var link = ShareCrypto.LinkFor("https://share.example/s/1#old", key);
        // The link's old fragment is replaced: everything after its first # decodes back to the
        // key.
        Assert.Equal(key, ShareCrypto.FromB64Url(link[(link.IndexOf('#') + 1)..]));

        // A long type leaves the header too long; the name is shortened only while it still gets
        // shorter, so it keeps three stem characters before its long extension.
        var meta = Task.Run(() => ShareCrypto.EncryptMeta(key, "report.abcdefghi", new string('x', ShareCrypto.MaxMetaHeader), 1));
        // The ten-second wait bounds the shortening loop, so a loop that never stops fails the
        // test instead of hanging it.
        Assert.True(meta.Wait(TimeSpan.FromSeconds(10)));
        // The name keeps rep, then an ellipsis, then its full extension.
        Assert.Contains("\"rep….abcdefghi\"", Encoding.UTF8.GetString(ShareCrypto.Decrypt(key, ShareCrypto.FromB64Url(meta.Result))));

        // Flipping one bit of the last byte has to make decryption fail with a cryptographic
        // exception.
        blob[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => ShareCrypto.Decrypt(key, blob));
        // Decrypting with a different new key fails the same way.
        Assert.ThrowsAny<CryptographicException>(() => ShareCrypto.Decrypt(ShareCrypto.NewKey(), ShareCrypto.Encrypt(key, file)));
    }
}
