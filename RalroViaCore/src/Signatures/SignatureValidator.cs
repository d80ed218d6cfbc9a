/*
 * Checks each signature in a PDF and reports integrity, who signed, when, and whether the chain is
 * trusted. Validate reads the raw signature records and hands each one to Check. Check rebuilds
 * the signed bytes from the byte range and trims /Contents to its own DER length. It then verifies
 * the data either as an RFC 3161 token or as CMS SignedData, builds a chain with revocation
 * checking off, and derives a status. Cryptographic and byte-range failures come back as Fail
 * records instead of exceptions. SignedRevision and RevisionBefore cut earlier revisions out of
 * the same bytes.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Signatures;

/// <summary>
/// Validation of the signatures in a document, enough to show an
/// Acrobat-style verdict: are the signed bytes intact, who signed, when,
/// and is the chain trusted. Revocation is not checked, so missing or
/// unverifiable revocation data never downgrades an otherwise valid
/// signature.
///
/// Handles the SubFilters adbe.pkcs7.detached, ETSI.CAdES.detached,
/// ETSI.RFC3161 time stamps and adbe.pkcs7.sha1.
/// </summary>
public sealed record SignatureCheck(
    int Index,
    SignatureStatus Status,
    string Signer,
    string Issuer,
    DateTimeOffset? SigningTime,
    bool HasTimestamp,
    DateTimeOffset? TimestampTime,
    string SubFilter,
    string Reason,
    bool CoversWholeFile,
    bool IntegrityOk,
    bool Trusted,
    string Detail,
    X509Certificate2? Certificate);

public static class SignatureValidator
{
    /// <summary>
    /// The document is disposed when Validate returns. Signatures() is run through
    /// PdfiumThread.Invoke. Records with both an empty ByteRange and empty Contents are skipped.
    /// Exceptions other than CryptographicException raised inside Check propagate to the caller.
    /// </summary>
    public static List<SignatureCheck> Validate(byte[] pdf)
    {
        using PdfiumDocument d = PdfiumDocument.Open(pdf);
        return PdfiumThread.Invoke(() => d.Signatures())
            .Where(r => r.ByteRange.Length != 0 || r.Contents.Length != 0)
            .Select(r => Check(pdf, r))
            .ToList();
    }

    private static SignatureCheck Check(byte[] pdf, SignatureRaw r)
    {
        // These are declared outside the try so the catch can still report a signer and
        // certificate that were read before the failure.
        string signer = "", issuer = "";
        // This is the dictionary time. A signing-time attribute inside the CMS replaces it further
        // down.
        DateTimeOffset? signingTime = ParseTime(r.Time);
        bool hasTs = false;
        DateTimeOffset? tsTime = null;
        X509Certificate2? cert = null;

        try
        {
            if (r.ByteRange.Length != 4)
                return Fail(r, SignatureStatus.Invalid, "byte range");
            long o1 = r.ByteRange[0], l1 = r.ByteRange[1], o2 = r.ByteRange[2], l2 = r.ByteRange[3];
            // The first range must start at byte 0, the second must not start inside the first,
            // and the second must end within the file. Example: [0, 1000, 9000, 500] on a
            // 9500-byte file gives 1500 signed bytes, leaving out bytes 1000 to 8999.
            if (o1 != 0 || l1 < 0 || l2 < 0 || o2 < l1 || o2 + l2 > pdf.Length)
                return Fail(r, SignatureStatus.Invalid, "byte range outside the file");

            byte[] signed = new byte[l1 + l2];
            Buffer.BlockCopy(pdf, 0, signed, 0, (int)l1);
            Buffer.BlockCopy(pdf, (int)o2, signed, (int)l1, (int)l2);
            byte[] cms = TrimDer(r.Contents);
            string sf = r.SubFilter;

            if (sf == "ETSI.RFC3161")
            {
                if (!Rfc3161TimestampToken.TryDecode(cms, out var token, out _))
                    return Fail(r, SignatureStatus.Invalid, "time stamp token");
                // The call checks the token's signature and that its imprint matches the signed
                // bytes. x receives the token's signer certificate, or null.
                bool ok = token.VerifySignatureForData(signed, out var x, null);
                cert = x;
                signer = x?.GetNameInfo(X509NameType.SimpleName, false) ?? "";
                issuer = x?.GetNameInfo(X509NameType.SimpleName, true) ?? "";
                // The signature counts as covering the whole file when only NUL, LF, CR or space
                // bytes follow the second range.
                bool whole = o2 + l2 == pdf.Length || OnlyTrailingWhitespace(pdf, o2 + l2);
                bool tsTrusted = false;
                // The token's embedded certificates serve as extra chain material. Unlike the CMS
                // path, no IgnoreNotTimeValid flag is set here.
                if (x is not null)
                {
                    using var chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    foreach (var c in token.AsSignedCms().Certificates) chain.ChainPolicy.ExtraStore.Add(c);
                    tsTrusted = chain.Build(x);
                }
                // For a token, both SigningTime and TimestampTime are the token's own time. A
                // failed check gives DoesNotVerify, bytes after the range give ValidUnchecked, and
                // otherwise trust picks Valid or ValidUntrusted.
                return new SignatureCheck(r.Index,
                    ok ? (whole ? (tsTrusted ? SignatureStatus.Valid : SignatureStatus.ValidUntrusted)
                              : SignatureStatus.ValidUnchecked) : SignatureStatus.DoesNotVerify,
                    signer, issuer, token.TokenInfo.Timestamp, true, token.TokenInfo.Timestamp,
                    sf, r.Reason, whole, ok, tsTrusted, "", x);
            }

            // Any other SubFilter returns Unsupported before any decoding is attempted.
            if (sf != "ETSI.CAdES.detached" && sf != "adbe.pkcs7.detached" && sf != "adbe.pkcs7.sha1")
                return Fail(r, SignatureStatus.Unsupported, $"SubFilter {sf}");

            // The two detached SubFilters take the rebuilt signed bytes as external content.
            var s = new SignedCms(new ContentInfo(signed), sf != "adbe.pkcs7.sha1");
            if (sf == "adbe.pkcs7.sha1")
                s = new SignedCms(); // the digest of the signed bytes is embedded as content
            s.Decode(cms);
            // Only the first SignerInfo is examined.
            SignerInfo si = s.SignerInfos[0];
            cert = si.Certificate;
            signer = cert?.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? "";

            bool integrity;
            try
            {
                if (sf == "adbe.pkcs7.sha1")
                {
                    // the old (broken) flavor: the signature covers the SHA-1
                    // of the content rather than the content itself
                    byte[] expected = System.Security.Cryptography.SHA1.HashData(signed);
                    // integrity here means the embedded content equals the SHA-1 of the signed
                    // bytes. If CheckSignature then throws, the catch resets integrity to false.
                    integrity = s.ContentInfo.Content.AsSpan().SequenceEqual(expected);
                    si.CheckSignature(true);
                }
                else
                {
                    // Passing true verifies only the signature and skips certificate validation,
                    // since the chain is built separately below.
                    si.CheckSignature(true);
                    integrity = true;
                }
            }
            catch (CryptographicException) { integrity = false; }

            // A signing-time attribute overrides the dictionary time. When there are several, the
            // last one wins.
            foreach (var attr in si.SignedAttributes)
                if (attr.Oid.Value == "1.2.840.113549.1.9.5" && attr.Values.Count > 0 && attr.Values[0] is Pkcs9SigningTime st)
                    signingTime = st.SigningTime;

            foreach (var attr in si.UnsignedAttributes)
            {
                if (attr.Oid.Value == "1.2.840.113549.1.9.16.2.14" && attr.Values.Count > 0)
                {
                    // hasTs is set even if the token fails to decode, in which case tsTime stays
                    // null. Only the token's time is read here.
                    hasTs = true;
                    if (Rfc3161TimestampToken.TryDecode(attr.Values[0].RawData, out var tok, out _))
                        tsTime = tok.TokenInfo.Timestamp;
                }
            }

            bool cover = o2 + l2 == pdf.Length || OnlyTrailingWhitespace(pdf, o2 + l2);
            bool trusted = false;
            string chainProblems = "";
            if (cert is not null)
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Certificates that are expired or not yet valid do not fail the chain. The CMS
                // certificates are added as intermediates, and the default system trust still
                // decides the root.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                foreach (var c in s.Certificates) chain.ChainPolicy.ExtraStore.Add(c);
                trusted = chain.Build(cert);
                if (!trusted)
                    chainProblems = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct());
            }

            // Precedence: integrity first, then coverage, then trust.
            var status = !integrity ? SignatureStatus.DoesNotVerify
                       : !cover ? SignatureStatus.ValidUnchecked
                       : trusted ? SignatureStatus.Valid : SignatureStatus.ValidUntrusted;

            return new SignatureCheck(r.Index, status, signer, issuer, signingTime, hasTs, tsTime,
                                      sf, r.Reason, cover, integrity, trusted, chainProblems, cert);
        }
        catch (CryptographicException ex)
        {
            // Signer, issuer and certificate keep whatever was read before the exception.
            return Fail(r, SignatureStatus.Invalid, ex.Message, signer, issuer, cert);
        }
    }

    /// <summary>
    /// What the document looked like when a signature was made — the bytes up
    /// to the end of that signature's byte range. Useful to tell whether a
    /// signature was broken at signing time or by a later change.
    /// </summary>
    public static byte[]? SignedRevision(byte[] pdf, int index)
    {
        using PdfiumDocument d = PdfiumDocument.Open(pdf);
        // index is matched against the record's Index, not its position in the list.
        SignatureRaw? r = PdfiumThread.Invoke(() => d.Signatures())
            .FirstOrDefault(x => x.Index == index);
        if (r is null || r.ByteRange.Length != 4) return null;
        long signedEnd = (long)r.ByteRange[2] + r.ByteRange[3];
        // The result is the prefix up to the end of the second range. With [0, 1000, 9000, 500]
        // that is the first 9500 bytes. A sum that is negative or past the end of the file yields
        // null.
        return signedEnd >= 0 && signedEnd <= pdf.Length ? pdf[..(int)signedEnd] : null;
    }

    /// <summary>
    /// The bytes as they were before signature <paramref name="index"/> was
    /// added — the revision ending at the last %%EOF before it. Only available
    /// for the last signature in the file; null otherwise.
    /// </summary>
    public static byte[]? RevisionBefore(byte[] pdf, int index)
    {
        using PdfiumDocument d = PdfiumDocument.Open(pdf);
        List<SignatureRaw> raw = PdfiumThread.Invoke(() => d.Signatures());
        SignatureRaw? r = raw.FirstOrDefault(x => x.Index == index);
        if (r is null || r.ByteRange.Length != 4) return null;
        
        // If another signature's first range is longer, this is not the last signature, so null is
        // returned.
        if (raw.Any(x => x.ByteRange.Length == 4 && x.ByteRange[1] > r.ByteRange[1])) return null;

        if (r.ByteRange[1] < 0) return null;
        // The search is limited to the bytes before this signature's /Contents gap. Latin1 maps
        // each byte to one char, so string indexes equal byte offsets.
        string tail = Encoding.Latin1.GetString(pdf, 0, Math.Min(pdf.Length, r.ByteRange[1]));
        int eof = tail.LastIndexOf("%%EOF", StringComparison.Ordinal);
        if (eof < 0) return null;
        
        // The result runs past the five marker characters and any CR or LF bytes after them.
        // Example: "%%EOF\r\n" at offset 4000 ends at 4007.
        int end = eof + 5;
        while (end < pdf.Length && pdf[end] is 10 or 13) end++;
        return pdf[..end];
    }

    /// <summary>
    /// An empty tail, where from equals the file length, counts as whitespace.
    /// </summary>
    private static bool OnlyTrailingWhitespace(byte[] pdf, long from)
    {
        for (long i = from; i < pdf.Length; i++)
            if (pdf[i] is not (0 or 10 or 13 or 32)) return false;
        return true;
    }

    /// <summary>
    /// Fail reports every flag as false and no timestamp, using the dictionary time.
    /// </summary>
    private static SignatureCheck Fail(SignatureRaw r, SignatureStatus s, string detail,
        string signer = "", string issuer = "", X509Certificate2? cert = null) =>
        new(r.Index, s, signer, issuer, ParseTime(r.Time), false, null, r.SubFilter, r.Reason,
            false, false, false, detail, cert);

    /// <summary>
    /// /Contents is hex-decoded including the declared-size padding, which
    /// makes the CMS stream carry trailing garbage that a BER decoder rejects.
    /// Read the element's own length and keep just that.
    /// </summary>
    private static byte[] TrimDer(byte[] contents)
    {
        // Input that is shorter than 4 bytes or does not start with a SEQUENCE tag is returned
        // unchanged.
        if (contents.Length < 4 || contents[0] != 0x30) return contents;
        int len, head;
        if (contents[1] < 0x80) (len, head) = (contents[1], 2);
        else
        {
            // The long form gives the number of length bytes. Example: 30 82 05 DC yields n=2, a
            // length of 0x05DC=1500, a 4-byte header and an end of 1504.
            int n = contents[1] & 0x7F;
            // Indefinite length: the element ends at its end-of-contents marker.
            if (n == 0)
            {
                try
                {
                    // The BER reader locates the end-of-contents marker. On failure the input is
                    // returned untrimmed.
                    AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out int used);
                    return contents[..used];
                }
                catch (AsnContentException) { return contents; }
            }
            // More than four length bytes, or a truncated header, leaves the input unchanged.
            if (n > 4 || 2 + n > contents.Length) return contents;
            long declared = 0;
            for (int i = 0; i < n; i++) declared = (declared << 8) | contents[2 + i];
            len = (int)Math.Min(declared, int.MaxValue);
            head = 2 + n;
        }
        // End is capped at the array length, so an oversized declared length keeps every byte.
        int end = (int)Math.Min(contents.Length, (long)head + len);
        return contents[..end];
    }

    private static DateTimeOffset? ParseTime(string pdfDate)
    {
        // The string needs "D:" plus 14 digits. Shorter forms, such as one with only a date,
        // return null.
        if (!pdfDate.StartsWith("D:") || pdfDate.Length < 16) return null;
        if (!DateTime.TryParseExact(pdfDate.AsSpan(2, 14), "yyyyMMddHHmmss",
                                    null, System.Globalization.DateTimeStyles.None, out var dt))
            return null;
        // Apostrophes are removed, so "-05'30'" becomes "-0530", giving h=5, m=30 and an offset of
        // -5:30. "Z" or an empty suffix means UTC.
        string tz = pdfDate[16..].Replace("'", "");
        TimeSpan off = TimeSpan.Zero;
        if (tz.Length >= 3 && (tz[0] == '+' || tz[0] == '-') && int.TryParse(tz.AsSpan(1, 2), out int h))
            off = new TimeSpan(h, tz.Length >= 5 && int.TryParse(tz.AsSpan(3, 2), out int m) ? m : 0, 0)
                  * (tz[0] == '-' ? -1 : 1);
        return new DateTimeOffset(dt, off);
    }
}
