/*
 * Turns a server JSON response into a CompanyData with its company, employee, licence and
 * signature-template parts. Parse(string) parses the text and hands the node to Parse(JsonNode).
 * That method reads each field through the lenient helpers Str, Flag, Long and Int, which fall
 * back to defaults when a field is missing or has the wrong type, so a missing section gives empty
 * values rather than an exception. The ETag comes from the body first and from CleanEtag of the
 * header second.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroVia.Core.Account;

public static class CompanyJson
{
    /// <summary>
    /// Returns the string value as is, while numbers and booleans come back as their JSON text (42
    /// gives "42", true gives "true"); a missing key, null, an object or an array gives def.
    /// </summary>
    static string Str(JsonNode? o, string key, string def = "")
    {
        var v = o?[key];
        if (v is null) return def;
        if (v is JsonValue jv)
        {
            if (jv.TryGetValue<string>(out var s)) return s ?? def;
            var kind = jv.GetValueKind();
            if (kind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                return jv.ToJsonString();
        }
        return def;
    }

    /// <summary>
    /// Only JSON true, a nonzero integer or the exact lowercase string "true" count as set; "True",
    /// "yes" and a missing key are false.
    /// </summary>
    static bool Flag(JsonNode? o, string key)
        => o?[key] is JsonValue jv
           && (jv.GetValueKind() == JsonValueKind.True
               || (jv.TryGetValue<int>(out var i) && i != 0)
               || (jv.TryGetValue<string>(out var s) && s == "true"));

    /// <summary>
    /// A missing key or a value that does not read as a long gives 0.
    /// </summary>
    static long Long(JsonNode? o, string key)
        => o?[key] is JsonValue jv && jv.TryGetValue<long>(out var v) ? v : 0;

    static int Int(JsonNode? o, string key)
        => o?[key] is JsonValue jv && jv.TryGetValue<int>(out var v) ? v : 0;

    /// <summary>Die JSON-Antwort des Servers in <see cref="CompanyData"/> uebersetzen.</summary>
    public static CompanyData Parse(string json, string headerEtag = "")
        => Parse(JsonNode.Parse(json)!, headerEtag);

    /// <summary>Aus dem Antwort-Objekt, Feld fuer Feld.</summary>
    public static CompanyData Parse(JsonNode o, string headerEtag = "")
    {
        var cj = o["company"] as JsonObject;
        var ej = o["employee"] as JsonObject;
        var lj = o["licence"] as JsonObject;

        var bankJ = cj?["bank"] as JsonObject;
        Bank? bank = bankJ is null ? null : new Bank(Str(bankJ, "name"), Str(bankJ, "iban"), Str(bankJ, "bic"));
        // A bank block whose IBAN and name are both blank is dropped, even if it holds a BIC.
        if (bank is not null && string.IsNullOrWhiteSpace(bank.Iban) && string.IsNullOrWhiteSpace(bank.Name))
            bank = null;

        var extra = new List<(string, string)>();
        // Entries with a blank value are skipped, while an empty label is kept.
        if (cj?["extra"] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonObject x && !string.IsNullOrWhiteSpace(Str(x, "value")))
                    extra.Add((Str(x, "label"), Str(x, "value")));

        var np = new Dictionary<string, string>();
        if (cj?["numberPrefixes"] is JsonObject npj)
            foreach (var kv in npj)
            {
                var v = Str(npj, kv.Key);
                // Only prefixes with non-blank values are kept; a numeric value is stored as its
                // text, such as "7".
                if (!string.IsNullOrWhiteSpace(v)) np[kv.Key] = v;
            }

        var logoJ = cj?["logo"] as JsonObject;
        var stampJ = cj?["stamp"] as JsonObject;
        var sigJ = ej?["signature"] as JsonObject;

        var company = new Company
        {
            Id = (long?)Long(cj, "id"),
            Name = Str(cj, "name"), LegalForm = Str(cj, "legalForm"),
            Street = Str(cj, "street"), Zip = Str(cj, "zip"), City = Str(cj, "city"),
            Country = string.IsNullOrWhiteSpace(Str(cj, "country", "DE")) ? "DE" : Str(cj, "country", "DE"),
            Phone = Str(cj, "phone"), Email = Str(cj, "email"), Web = Str(cj, "web"),
            VatId = Str(cj, "vatId"), TaxNo = Str(cj, "taxNo"),
            RegisterCourt = Str(cj, "registerCourt"), RegisterNo = Str(cj, "registerNo"),
            ManagingDirectors = Str(cj, "managingDirectors"),
            Bank = bank, Footer = Str(cj, "footer"), Extra = extra, NumberPrefixes = np,
            SmallBusiness = Flag(cj, "smallBusiness"),
            LogoVersion = Int(logoJ, "version"), StampVersion = Int(stampJ, "version"),
            BrandColor = Str(cj, "brandColor"), LogoUrl = Str(logoJ, "url"), StampUrl = Str(stampJ, "url"),
        };
        // Authority falls back to "none", role to "member" and signature status to "none" when the
        // value is missing or blank.
        var employee = new Employee
        {
            Email = Str(ej, "email"), Name = Str(ej, "name"), Title = Str(ej, "title"),
            Authority = string.IsNullOrWhiteSpace(Str(ej, "authority", "none")) ? "none" : Str(ej, "authority", "none"),
            AuthorityLabel = Str(ej, "authorityLabel"),
            Role = string.IsNullOrWhiteSpace(Str(ej, "role", "member")) ? "member" : Str(ej, "role", "member"),
            Verified = Flag(ej, "verified"), VerifiedAt = Str(ej, "verifiedAt"),
            Phone = Str(ej, "phone"), Department = Str(ej, "department"),
            AcademicTitle = Str(ej, "academicTitle"),
            MayStamp = Flag(ej, "mayStamp"), MaySign = Flag(ej, "maySign"),
            SignatureStatus = sigJ is null || string.IsNullOrWhiteSpace(Str(sigJ, "status", "none")) ? "none" : Str(sigJ, "status", "none"),
            SignatureVersion = Int(sigJ, "version"), SignatureUrl = Str(sigJ, "url"),
        };

        // A non-blank etag in the body wins over the header value.
        var etag = Str(o, "etag");
        return new CompanyData
        {
            Etag = string.IsNullOrWhiteSpace(etag) ? CleanEtag(headerEtag) : etag,
            Company = company,
            Employee = employee,
            LicencePlan = Str(lj, "plan"), LicenceUntil = Str(lj, "until"), Seats = Int(lj, "seats"),
            Template = ParseTemplate(o["signatureTemplate"] as JsonObject ?? cj?["signatureTemplate"] as JsonObject),
            LegalNotice = Str(o, "legalNotice"),
        };
    }

    /// <summary>
    /// Returns null when no template object exists. Show gathers the keys whose Flag is true. A
    /// missing key gives the department label "Abteilung", but an empty string stays empty.
    /// </summary>
    static SignatureTemplate? ParseTemplate(JsonObject? t)
    {
        if (t is null) return null;
        var show = new HashSet<string>();
        if (t["show"] is JsonObject so)
            foreach (var k in so)
                if (Flag(so, k.Key)) show.Add(k.Key);
        return new SignatureTemplate
        {
            Locked = Flag(t, "locked"),
            Accent = string.IsNullOrWhiteSpace(Str(t, "accent")) ? "#2f5fd0" : Str(t, "accent"),
            Show = show,
            DepartmentLabel = Str(t, "departmentLabel", "Abteilung"),
            Footer = Str(t, "footer"),
        };
    }

    /// <summary>Das ETag aus dem Antwortheader saeubern: Praefix W/ und Anfuehrungszeichen entfernen.</summary>
    public static string CleanEtag(string h)
    {
        // Turns W/"abc" and "abc" alike into abc; surrounding spaces are removed first.
        var t = h.Trim();
        return t.StartsWith("W/", StringComparison.Ordinal) ? t[2..].Trim('"') : t.Trim('"');
    }
}
