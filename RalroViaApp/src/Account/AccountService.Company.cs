using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroVia.Core.Account;
using RalroVia.Core.Templates;

namespace RalroVia.App.Account;

/// <summary>The company, sign-in, signature, share and template part of the account.</summary>
public sealed partial class AccountService
{
    /// <summary>The account server's base address (RALROVIA_API or the product's server).</summary>
    public static string Base => BaseUrl;

    internal void NotifyChanged() => Raise();

    /// <summary>
    /// Sends a prepared body to an absolute address of the account server and hands back the raw answer,
    /// for services that read status and body themselves (the redaction snapshot).
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpMethod m, string url, HttpContent content)
    {
        var r = new HttpRequestMessage(m, url) { Content = content };
        r.Headers.Add("X-Install-Id", Settings.Current.InstallId);
        r.Headers.AcceptLanguage.ParseAdd(L.Language == "en" ? "en" : "de");
        return await _http.SendAsync(r);
    }

    // MARK: Company

    /// <summary>
    /// Fetches the company, the employee and the licence plan (only when the etag changed) with the logo,
    /// stamp and approved signature, and caches them. A company the server no longer grants is wiped.
    /// </summary>
    public async Task RefreshCompany()
    {
        var req = Req(HttpMethod.Get, "/company");
        if (Company is not null && Settings.Current.CompanyEtag.Length > 0)
            req.Headers.IfNoneMatch.Add(new EntityTagHeaderValue("\"" + Settings.Current.CompanyEtag + "\""));
        using HttpResponseMessage resp = await _http.SendAsync(req);
        if (resp.StatusCode == HttpStatusCode.NotModified) return;
        string body = await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        {
            // No company for this account (any more): what was cached goes.
            try { CompanyError = (string?)JsonNode.Parse(body)?["error"] ?? ""; } catch (JsonException) { CompanyError = ""; }
            if (Company is not null) { Wipe(); ShowCompanyError(CompanyError); }
            Raise();
            return;
        }
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(resp.StatusCode, resp.ReasonPhrase ?? resp.StatusCode.ToString());

        CompanyData data = CompanyJson.Parse(body, resp.Headers.ETag?.Tag ?? "");
        Secure.Store.WriteText(CompanyKey, body);
        Company = data;
        CompanyError = "";
        await Image(LogoKey, data.Company.LogoUrl);
        await Image(StampKey, data.Employee.MayStamp ? data.Company.StampUrl : null);
        await Image(SignatureKey, data.Employee.SignatureUrl);
        Settings.Current.CompanyEtag = data.Etag;
        Settings.Save();
        Raise();
    }

    /// <summary>The start data of a new business document in company mode: the company as sender, the employee as signer.</summary>
    public DocData TemplateData(TemplateKind kind)
    {
        var c = Company?.Company ?? new Company();
        var e = Company?.Employee ?? new Employee();
        var sender = new Sender
        {
            Name = string.Join(" ", new[] { c.Name, c.Name.Contains(c.LegalForm, StringComparison.OrdinalIgnoreCase) ? "" : c.LegalForm }.Where(x => x.Trim().Length > 0)),
            Street = c.Street, Zip = c.Zip, City = c.City, Country = c.Country,
            Phone = e.Phone.Length > 0 ? e.Phone : c.Phone, Email = e.Email.Length > 0 ? e.Email : c.Email, Web = c.Web,
            ContactName = e.Name, VatId = c.VatId, TaxNo = c.TaxNo,
            BankName = c.Bank?.Name ?? "", Iban = c.Bank?.Iban ?? "", Bic = c.Bank?.Bic ?? "",
        };
        return new DocData
        {
            Kind = kind,
            Sender = sender,
            VatMode = c.SmallBusiness ? VatMode.SmallBusiness : VatMode.Standard,
            Signer = e.AcademicTitle.Length > 0 ? $"{e.Name}, {e.AcademicTitle}" : e.Name,
            SignerTitle = e.Title,
        };
    }

    /// <summary>Saves the employee's own entries of the company's signature template.</summary>
    public async Task SaveOwnTemplate(EmployeeTemplate t)
    {
        await Send(Req(HttpMethod.Put, "/company/me/template", new
        {
            name = t.Employee.Name, academicTitle = t.Employee.AcademicTitle,
            department = t.Employee.Department, phone = t.Employee.Phone,
        }));
        await RefreshCompany();
    }

    /// <summary>
    /// Uploads the company signature set: each image as a small bitmap and as the original PNG. The server
    /// answers "incomplete", "frontmissing" or "frontchanged" when the set is refused.
    /// </summary>
    public async Task SetCompanySignature(List<Ui.Upload> bmps, List<Ui.Upload> pngs)
    {
        var form = new MultipartFormDataContent();
        foreach (var (list, field) in new[] { (bmps, "bmp"), (pngs, "png") })
            foreach (var u in list)
            {
                var part = new ByteArrayContent(u.Bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(u.ContentType);
                form.Add(part, field, u.FileName);
            }
        var req = Req(HttpMethod.Put, "/company/signature/set");
        req.Content = form;
        await Send(req);
        await RefreshCompany();
    }

    // MARK: Sign-in with password

    /// <summary>Signs in with e-mail and password; the answer lists the companies the account may work for.</summary>
    public async Task<SignInResponse> SignInPassword(string email, string password)
    {
        JsonNode? r = await Send(Req(HttpMethod.Post, "/account/signin", new { email, password }), retryUnknown: false);
        if (r?["account"] is JsonObject a) SetAccount((string?)a["email"], (string?)a["name"]);
        // As with the code sign-in, the company is fetched fresh for the new account.
        Settings.Current.CompanyEtag = "";
        bool active = (bool?)r?["company"]?["active"] == true;
        if (active) await RefreshCompany();
        Raise();
        return new SignInResponse
        {
            Email = SignedInEmail ?? email,
            Name = SignedInName ?? "",
            CompanyActive = active,
            Companies = (r?["companies"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(c => new CompanyChoice(c["id"]?.ToString() ?? "", (string?)c["name"] ?? "", (string?)c["role"] ?? "member"))
                .ToList(),
        };
    }

    /// <summary>
    /// Password strength from 0 (very weak) to 4 (strong): length and the kinds of characters used, less
    /// for repeats and for the common patterns.
    /// </summary>
    public int Score(string password)
    {
        if (string.IsNullOrEmpty(password)) return 0;
        int kinds = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        int distinct = password.Distinct().Count();
        int score = password.Length switch { < 8 => 0, < 10 => 1, < 14 => 2, _ => 3 };
        if (kinds >= 3) score++;
        if (distinct < password.Length / 2) score--;
        string low = password.ToLowerInvariant();
        if (new[] { "password", "passwort", "123456", "qwert", "asdf", "letmein", "ralrovia" }.Any(low.Contains)) score -= 2;
        return Math.Clamp(score, 0, 4);
    }

    // MARK: Share links

    /// <summary>
    /// The account's share links as the server lists them (expiry, downloads), joined with the links made
    /// on this computer, which alone carry the key.
    /// </summary>
    public async Task<IReadOnlyList<ShareLink>> MyShares()
    {
        JsonNode? r = await Send(Req(HttpMethod.Get, "/shares"));
        var saved = SavedShares().ToDictionary(s => s.Id);
        var list = new List<ShareLink>();
        foreach (var s in (r?["shares"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string id = s["id"]?.ToString() ?? "";
            if (!saved.TryGetValue(id, out var local) || local.Key.Length == 0) continue;
            list.Add(local with
            {
                ExpiresAt = DateTimeOffset.TryParse((string?)s["expiresAt"], out var x) ? x : local.ExpiresAt,
                Size = (long?)s["size"] ?? local.Size,
                Downloads = (int?)s["downloads"] ?? 0,
            });
        }
        return list;
    }

    /// <summary>Fetches a shared file, decrypts it with the link's key and stores it in the temp folder; returns its path.</summary>
    public async Task<string> DownloadShared(string url, string key, string name)
    {
        int hash = url.IndexOf('#');
        var req = new HttpRequestMessage(HttpMethod.Get, hash >= 0 ? url[..hash] : url);
        req.Headers.Add("X-Install-Id", Settings.Current.InstallId);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        using HttpResponseMessage resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(resp.StatusCode, resp.StatusCode == HttpStatusCode.Gone ? "expired" : resp.ReasonPhrase ?? resp.StatusCode.ToString());
        byte[] blob = await resp.Content.ReadAsByteArrayAsync();
        byte[] plain;
        try { plain = ShareCrypto.Decrypt(ShareCrypto.FromB64Url(key), blob); }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException)
        {
            throw new ApiException(HttpStatusCode.UnprocessableEntity, e.Message);
        }
        string safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string path = Path.Combine(AppPaths.Temp, safe.Length > 0 ? safe : "shared.pdf");
        await File.WriteAllBytesAsync(path, plain);
        return path;
    }
}
