using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace RalroVia.Core.Account;

/// <summary>Welche Oberflaeche freigeschaltet ist.</summary>
public enum Edition
{
    Free = 0,
    Standard = 1,
    Pro = 2,
}

/// <summary>Ergebnis der Signaturpruefung.</summary>
public enum TokenCheck
{
    Valid,
    Malformed,
    BadSignature,
    Expired,
    OtherDevice,
    NoKey,
}

/// <summary>
/// Der Inhalt des Lizenzschluessels nach der Signaturpruefung.
/// </summary>
/// <param name="V">Format-Version.</param>
/// <param name="Edition">Freigeschaltete Oberflaeche.</param>
/// <param name="LicenceId">Kennung der Lizenz.</param>
/// <param name="DeviceHash">Geraetehash, an den der Schluessel gebunden ist.</param>
/// <param name="Seats">Zahl der Plaetze; fehlt sie, gilt 1.</param>
/// <param name="MaintenanceUntil">Wartung bis zu diesem Datum, falls angegeben.</param>
/// <param name="ValidUntil">Schluessel gilt bis zu diesem Datum.</param>
/// <param name="Issued">Ausstellungsdatum.</param>
public sealed record LicencePayload(
    int V,
    Edition Edition,
    string LicenceId,
    string DeviceHash,
    int Seats,
    DateTimeOffset? MaintenanceUntil,
    DateTimeOffset ValidUntil,
    DateTimeOffset Issued);

/// <summary>
/// Prueft den Lizenzschluessel: base64url-Nutzlast, Punkt, base64url-Ed25519-Signatur
/// ueber Kontext und Nutzlast.
/// </summary>
public static class LicenceToken
{
    /// <summary>
    /// Signed together with the payload text, so a signature made for another context cannot be
    /// reused here; changing it invalidates every issued key.
    /// </summary>
    const string Context = "ralrovia-licence-v1\n";

    /// <summary>Schluessel gegen den oeffentlichen Ed25519-Schluessel pruefen.</summary>
    public static (TokenCheck Check, LicencePayload? Payload) Verify(
        string token, byte[] publicKey, string deviceHash, DateTimeOffset now)
    {
        // Ed25519 public keys are exactly 32 bytes and signatures exactly 64.
        if (publicKey is not { Length: 32 })
            return (TokenCheck.NoKey, null);
        if (string.IsNullOrWhiteSpace(token))
            return (TokenCheck.Malformed, null);

        // A token with a second dot, such as a.b.c, is rejected instead of ignoring the tail.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2)
            return (TokenCheck.Malformed, null);

        byte[] sig;
        try { sig = B64Url(parts[1]); }
        catch (FormatException) { return (TokenCheck.Malformed, null); }

        if (sig.Length != 64)
            return (TokenCheck.Malformed, null);

        // Ed25519: die signierte Nachricht ist der Kontext und die base64url-Nutzlast in Bytes
        var v = new Ed25519Signer();
        v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        // The signature covers the base64url text as sent, not the decoded JSON, so the payload is
        // checked before it is ever parsed.
        var ctx = Encoding.UTF8.GetBytes(Context + parts[0]);
        v.BlockUpdate(ctx, 0, ctx.Length);
        if (!v.VerifySignature(sig))
            return (TokenCheck.BadSignature, null);

        LicencePayload p;
        try { p = Parse(Encoding.UTF8.GetString(B64Url(parts[0]))); }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return (TokenCheck.Malformed, null);
        }

        // Device is checked before expiry, so a key for another device reports OtherDevice even
        // when it is also expired; both failures still return the payload.
        if (!string.Equals(p.DeviceHash, deviceHash, StringComparison.OrdinalIgnoreCase))
            return (TokenCheck.OtherDevice, p);
        if (now > p.ValidUntil)
            return (TokenCheck.Expired, p);
        return (TokenCheck.Valid, p);
    }

    /// <summary>
    /// Throws FormatException, JsonException, InvalidOperationException or KeyNotFoundException on
    /// bad input; Verify maps all of them to Malformed.
    /// </summary>
    static LicencePayload Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;

        // fehlt die Version, gilt v:1
        var v = r.TryGetProperty("v", out var vv) ? vv.GetInt32() : 1;

        var edyField = r.GetProperty("edition").GetString()
            ?? throw new FormatException("edition");
        // Only "pro" and "standard" are valid; a key can never carry Free.
        var edition = edyField switch
        {
            "pro" => Edition.Pro,
            "standard" => Edition.Standard,
            _ => throw new FormatException("edition"),
        };

        var seats = r.TryGetProperty("seats", out var vs) && vs.ValueKind == JsonValueKind.Number
            ? vs.GetInt32() : 1;

        DateTimeOffset? Date(string field)
        {
            if (!r.TryGetProperty(field, out var f) || f.ValueKind != JsonValueKind.String)
                return null;
            // Dates without an offset are read as UTC; unparseable dates count as absent.
            return DateTimeOffset.TryParse(f.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var d) ? d : null;
        }

        var maintenanceUntil = Date("maintenanceUntil");
        var validUntil = Date("validUntil") ?? throw new FormatException("validUntil");
        var issued = Date("iat") ?? DateTimeOffset.MinValue;
        var deviceHash = r.GetProperty("deviceHash").GetString() ?? "";

        // ToString keeps numeric ids as their text, so 123 and "123" both work.
        return new LicencePayload(v, edition, r.GetProperty("licenceId").ToString(), deviceHash,
            seats, maintenanceUntil, validUntil, issued);
    }

    /// <summary>base64url ohne Auffuellung nach RFC 4648 lesen.</summary>
    public static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // A length remainder of 1 gets no padding and makes FromBase64String throw.
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    /// <summary>base64url ohne Auffuellung nach RFC 4648.</summary>
    public static string ToB64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Geraetehash: SHA-256 ueber Rechner-Kennung und Installations-Kennung.
    /// Die Rechner-Kennung wird getrimmt und klein geschrieben, die Installations-Kennung unveraendert
    /// angehaengt; das Ergebnis ist Hex in Kleinbuchstaben.
    /// </summary>
    public static string DeviceId(string machineGuid, string installId)
    {
        // Only the machine id is normalised, so " ABC " and "abc" match, but the install id must
        // match exactly.
        var raw = Encoding.UTF8.GetBytes(machineGuid.Trim().ToLowerInvariant() + installId);
        return Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
    }

    /// <summary>
    /// Der oeffentliche Schluessel, so wie er im Programm liegt: 32 Bytes, base64url oder base64.
    /// Bei PEM gelten die letzten 32 Bytes des DER; Zeilen mit # werden uebergangen.
    /// </summary>
    public static byte[]? ParsePublicKey(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Leading # comments and blank lines are dropped before the format is decided.
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        // When a raw key line precedes a PEM block, that first line is used instead of the PEM.
        var begin = lines.TakeWhile(l => !l.StartsWith("-----")).FirstOrDefault();
        if (begin is not null && lines.Any(l => l.Contains("BEGIN PUBLIC KEY")))
            text = begin;
        else
            text = string.Join("\n", lines);

        try
        {
            byte[] raw;
            if (text.Contains("BEGIN PUBLIC KEY"))
            {
                var body = text.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim());
                var der = Convert.FromBase64String(string.Concat(body));
                // For an Ed25519 SubjectPublicKeyInfo the key is the last 32 of its 44 bytes.
                return der.Length < 32 ? null : der[^32..];
            }
            // A dash or underscore marks base64url; otherwise plain base64 is assumed.
            raw = text.Contains('-') || text.Contains('_') ? B64Url(text) : Convert.FromBase64String(text);
            return raw.Length == 32 ? raw : null;
        }
        catch (FormatException) { return null; }
    }
}
