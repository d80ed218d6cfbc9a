using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalroVia.Core.Signatures;

/// <summary>A signing identity in the current user's certificate store.</summary>
public sealed class DigitalId
{
    public string Thumbprint { get; init; } = "";
    public string Name { get; init; } = "";
    public string Issuer { get; init; } = "";
    public DateTime NotAfter { get; init; }
    public bool Expired => NotAfter < DateTime.Now;
}

/// <summary>Signing identities: the current user's "My" store, PFX files, .cer export and self-signed creation.</summary>
public static class DigitalIds
{
    /// <summary>The store's certificates that have a private key.</summary>
    public static IEnumerable<DigitalId> FromWindowsStore()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(c => c.HasPrivateKey).Select(c => new DigitalId
        {
            Thumbprint = c.Thumbprint,
            Name = c.GetNameInfo(X509NameType.SimpleName, false),
            Issuer = c.GetNameInfo(X509NameType.SimpleName, true),
            NotAfter = c.NotAfter,
        }).ToList();
    }

    public static X509Certificate2? FindInStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
    }

    /// <summary>A wrong password throws CryptographicException.</summary>
    public static X509Certificate2 LoadPfx(string path, string password) =>
        X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable);

    public static void SavePfx(X509Certificate2 cert, string path, string password) =>
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, password));

    /// <summary>The public part as DER; a null path (dialog cancelled) writes nothing.</summary>
    public static void WriteCer(X509Certificate2 cert, string? path)
    {
        if (path is null) return;
        File.WriteAllBytes(path, cert.Export(X509ContentType.Cert));
    }

    /// <summary>An RSA identity for signing documents, valid from now for the given years.</summary>
    public static X509Certificate2 CreateSelfSigned(string name, string org, string email, string country, int keySize, int years)
    {
        var dn = new X500DistinguishedNameBuilder();
        dn.AddCommonName(name);
        if (org.Length > 0) dn.AddOrganizationName(org);
        if (email.Length > 0) dn.AddEmailAddress(email);
        if (country.Length > 0) dn.AddCountryOrRegion(country);
        using var rsa = RSA.Create(keySize);
        var req = new CertificateRequest(dn.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        // Document signing (1.3.6.1.4.1.311.10.3.12) and e-mail protection, as Acrobat's self-signed IDs carry.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.4.1.311.10.3.12"), new Oid("1.3.6.1.5.5.7.3.4") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        if (email.Length > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress(email);
            req.CertificateExtensions.Add(san.Build());
        }
        var now = DateTimeOffset.UtcNow;
        return req.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(years));
    }
}
