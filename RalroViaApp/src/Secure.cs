using System.Security.Cryptography;
using System.Text;

namespace RalroVia.App;

/// <summary>The user's protected store (account and company data, signature images, recovery copies).</summary>
public static class Secure
{
    public static SecureStore Store { get; } = new(AppPaths.File("secure"));
}

/// <summary>
/// Key/value store of byte blobs, each a file encrypted with Windows DPAPI for the current user, so
/// another account on the machine cannot read it.
/// </summary>
public sealed class SecureStore(string folder)
{
    private static readonly byte[] Entropy = "RALROVIA.SecureStore"u8.ToArray();

    private string PathOf(string key) => Path.Combine(folder, Uri.EscapeDataString(key) + ".dat");

    public void Write(string k, byte[] b)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(PathOf(k), ProtectedData.Protect(b, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>The stored bytes, or null when the key is not there.</summary>
    public byte[]? Read(string k)
    {
        var p = PathOf(k);
        if (!File.Exists(p)) return null;
        return ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
    }

    public void WriteText(string k, string t) => Write(k, Encoding.UTF8.GetBytes(t));

    public string? ReadText(string k) => Read(k) is { } b ? Encoding.UTF8.GetString(b) : null;

    public void Delete(string k)
    {
        var p = PathOf(k);
        if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>The keys that start with <paramref name="prefix"/>.</summary>
    public IEnumerable<string> List(string prefix)
    {
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.dat")
            .Select(f => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f)))
            .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();
    }
}
