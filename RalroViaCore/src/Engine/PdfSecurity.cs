using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using RalroVia.Core.Pdfium;

namespace RalroVia.Core.Engine;

/// <summary>
/// Document encryption. PDFsharp encrypts on save with AES-256; removal is
/// PDFium's business: it opens encrypted files with their password and saves
/// a plain document.
/// </summary>
public static class PdfSecurity
{
    /// <summary>
    /// Encrypt a plain document with AES-256 (PDFsharp's V5 encryption).
    /// </summary>
    public static byte[] Encrypt(byte[] plain, PdfSecurityOptions o)
    {
        // Null and empty count alike here. At least one of the two passwords must be given.
        if (string.IsNullOrEmpty(o.OwnerPassword) && string.IsNullOrEmpty(o.UserPassword))
            throw new ArgumentException("a password is required");
        using var doc = PdfReader.Open(new MemoryStream(plain), PdfDocumentOpenMode.Modify);
        var settings = doc.SecuritySettings;
        settings.UserPassword = o.UserPassword;
        // without an owner password a random one is set, so the permissions stay in force
        settings.OwnerPassword = string.IsNullOrEmpty(o.OwnerPassword)
            ? Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            : o.OwnerPassword;
        settings.PermitPrint = o.Print;
        // Full-quality printing is granted only together with printing.
        settings.PermitFullQualityPrint = o.Print && o.PrintHighRes;
        settings.PermitModifyDocument = o.ModifyContent;
        settings.PermitExtractContent = o.ExtractText;
        settings.PermitAnnotations = o.ModifyAnnotations;
        settings.PermitFormsFill = o.FillForms;
        settings.PermitAssembleDocument = o.Assemble;
        doc.SecurityHandler.SetEncryptionToV5(true);
        using var saved = new MemoryStream();
        doc.Save(saved, false);
        return saved.ToArray();
    }

    /// <summary>
    /// Plain bytes of an encrypted document, opened by PDFium with the password;
    /// only a password that grants every permission will do.
    /// </summary>
    public static byte[] Decrypt(byte[] encrypted, string password)
    {
        using var doc = PdfiumDocument.Open(encrypted, password);
        // Work on the PDFium document runs through PdfiumThread.
        return PdfiumThread.Invoke(() =>
        {
            // Only a password that leaves every permission bit set passes. One that opens the file
            // with fewer rights throws.
            if (doc.Permissions != uint.MaxValue)
                throw new UnauthorizedAccessException("the permissions password is needed");
            return doc.Save(false, true);
        });
    }

    /// <summary>True when PDFium has to be asked for a password to open the document.</summary>
    public static bool IsEncrypted(byte[] bytes)
    {
        try
        {
            using var doc = PdfiumDocument.Open(bytes);
            // A security revision above 0 means the document is encrypted. A password demand on
            // open counts as encrypted too.
            return PdfiumThread.Invoke(() => doc.SecurityRevision) > 0;
        }
        catch (PdfPasswordException) { return true; }
    }
}
