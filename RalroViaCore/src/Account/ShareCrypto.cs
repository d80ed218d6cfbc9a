using System.Security.Cryptography;
using System.Text;

namespace RalroVia.Core.Account;

/// <summary>
/// AES-256-GCM fuer geteilte Links: der Blob besteht aus IV, Geheimtext und Tag.
/// </summary>
/// <remarks>Der Schluessel reist im Fragment des Links mit, siehe <see cref="LinkFor"/>.</remarks>
public static class ShareCrypto
{
    /// <summary>Laenge des Schluessels in Byte (AES-256).</summary>
    public const int KeyBytes = 32;

    /// <summary>Laenge des GCM-IV in Byte.</summary>
    public const int IvBytes = 12;

    /// <summary>Laenge des GCM-Tags in Byte.</summary>
    public const int TagBytes = 16;

    /// <summary>Hoechstlaenge der verschluesselten Metadaten als base64url-Text.</summary>
    public const int MaxMetaHeader = 2048;

    /// <summary>Neuer Schluessel aus dem kryptografischen Zufallsgenerator.</summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    /// <summary>Neuer 12-Byte-IV.</summary>
    public static byte[] NewIv() => RandomNumberGenerator.GetBytes(IvBytes);

    /// <summary>Verschluesseln; das Ergebnis ist IV, Geheimtext und Tag.</summary>
    public static byte[] Encrypt(byte[] key, ReadOnlySpan<byte> plain, byte[]? iv = null)
    {
        // AES-256 needs 32 bytes and GCM here a 12-byte nonce; reusing an iv with the same key
        // breaks GCM confidentiality and integrity.
        if (key.Length != KeyBytes) throw new ArgumentException("key must be 32 bytes");
        iv ??= NewIv();
        if (iv.Length != IvBytes) throw new ArgumentException("iv must be 12 bytes");
        // Layout is IV (12) | ciphertext (same length as plain) | tag (16), so 100 bytes become
        // 128.
        var blob = new byte[IvBytes + plain.Length + TagBytes];
        iv.CopyTo(blob, 0);
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(iv, plain, blob.AsSpan(IvBytes, plain.Length), blob.AsSpan(IvBytes + plain.Length, TagBytes));
        return blob;
    }

    /// <summary>Invert <see cref="Encrypt"/>; throws on a wrong key or a tampered blob.</summary>
    public static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> blob)
    {
        // 28 bytes is the minimum, which decodes to an empty plaintext.
        if (blob.Length < IvBytes + 16) throw new ArgumentException("blob too short");
        var n = blob.Length - IvBytes - TagBytes;
        var plain = new byte[n];
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Decrypt(blob[..IvBytes], blob.Slice(IvBytes, n), blob.Slice(IvBytes + n, TagBytes), plain);
        return plain;
    }

    /// <summary>Metadata block — file name, MIME type, size — as JSON before encryption.</summary>
    public static string MetaJson(string name, string type, long size)
        => "{\"name\":" + JsonString(name) + ",\"type\":" + JsonString(type) + ",\"size\":" + size + "}";

    /// <summary>
    /// Metadaten verschluesseln und als base64url liefern. Ist das Ergebnis laenger als
    /// <see cref="MaxMetaHeader"/>, wird der Dateiname gekuerzt, bis es passt, der Name
    /// hoechstens 8 Zeichen hat oder sich nicht weiter kuerzen laesst.
    /// </summary>
    public static string EncryptMeta(byte[] key, string name, string type, long size, byte[]? iv = null)
    {
        // One iv for every attempt; only the last blob is returned, so only it is ever used.
        iv ??= NewIv();
        var n = name;
        while (true)
        {
            var h = B64Url(Encrypt(key, Encoding.UTF8.GetBytes(MetaJson(n, type, size)), iv));
            // Stops at 8 characters, or when the name cannot get shorter, even if still too
            // long, so the result can exceed MaxMetaHeader.
            if (h.Length <= MaxMetaHeader || n.Length <= 8) return h;
            var s = Shorten(n);
            if (s == n) return h;
            n = s;
        }
    }

    // Endung bleibt, Stamm wird knapp, damit der Name wiedererkennbar bleibt.
    static string Shorten(string name)
    {
        var i = name.LastIndexOf('.');
        // An extension counts only up to 10 characters including the dot; a leading dot as in
        // ".bashrc" is not one.
        var ext = i > 0 && name.Length - i <= 10 ? name[i..] : "";
        var stem = name[..^ext.Length];
        // Keeps three quarters of the stem, at least one character: a 40-char stem becomes 30 plus
        // the ellipsis.
        var keep = Math.Max(1, stem.Length * 3 / 4);
        return stem[..keep].TrimEnd() + "…" + ext;
    }

    /// <summary>base64url ohne Gleichzeichen.</summary>
    public static string B64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>base64url lesen, mit oder ohne Gleichzeichen.</summary>
    public static byte[] FromB64Url(string s)
    {
        // Trims existing padding first, so padded and unpadded input both decode.
        s = s.Trim().TrimEnd('=').Replace('-', '+').Replace('_', '/');
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    /// <summary>Link with the key in the fragment — fragments never reach the server.</summary>
    public static string LinkFor(string url, byte[] key)
    {
        // Any existing fragment is replaced, never appended to.
        var i = url.IndexOf('#');
        return (i >= 0 ? url[..i] : url) + "#" + B64Url(key);
    }

    internal static string JsonString(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                // uebrige Steuerzeichen sowie U+2028/U+2029 als \uXXXX
                default:
                    // Lone surrogates pass through unchanged and become U+FFFD when encoded as
                    // UTF-8.
                    if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        return sb.Append('"').ToString();
    }
}
