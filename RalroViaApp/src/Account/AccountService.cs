/*
 * Talks to the editor's remote HTTP API and turns its JSON replies into local state: the signed-in
 * account, company data and images, update offers, inbox and support threads, and encrypted share
 * links. Every request is built by Req and sent through Send. Send throws ApiException on error
 * statuses and, after a 401, forces one check-in and resends a copy of the request. CheckIn is the
 * central refresh: it runs at start-up and again when the network comes back, and it updates
 * links, account, company status, banners, the update offer and entitlements. State that outlives
 * a session is kept in Secure.Store. Listeners learn of changes through Changed, which is always
 * queued onto the UI dispatcher.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroVia.App.Features;
using RalroVia.Core.Account;
using RalroVia.Core.Templates;

namespace RalroVia.App.Account;

public sealed partial class AccountService
{
    /// <summary>
    /// Sent as "build" in each check-in; a server offer becomes Update only when its versionCode is
    /// strictly greater than this.
    /// </summary>
    public const int VersionCode = 121;

    private readonly MainWindow _w;
    private readonly HttpClient _http;

    public static string AppVersion
    {
        get { Version? v = typeof(AccountService).Assembly.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>
    /// Read again on every access; a non-empty environment variable overrides the default, and
    /// trailing slashes are trimmed so that paths starting with "/" join without a double slash.
    /// </summary>
    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("RALROVIA_API") is { Length: > 0 } e ? e
            : "https://pdf.example/api/v1").TrimEnd('/');

    /// <summary>
    /// False when BaseUrl is not an absolute URI; otherwise true for loopback hosts and for hosts
    /// ending in ".localhost" or ".test".
    /// </summary>
    public bool ApiIsLocal =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? u)
        && (u.IsLoopback || u.Host.EndsWith(".localhost") || u.Host.EndsWith(".test"));

    public string? SignedInName { get; private set; }
    public string? SignedInEmail { get; private set; }
    public int Unread { get; private set; }
    public UpdateInfo? Update { get; private set; }
    public CompanyData? Company { get; private set; }
    public string CompanyError { get; private set; } = "";
    public LicenceService Licence { get; }
    public JsonObject? Entitlements { get; private set; }

    /// <summary>
    /// Defaults that CheckIn overwrites or extends with string entries from the server; ParseUpdate
    /// falls back to "site", and the repair banner reads "account" with its own fallback.
    /// </summary>
    public Dictionary<string, string> Links { get; } = new()
    {
        ["site"] = "https://pdf.example",
        ["privacy"] = "https://pdf.example/datenschutz",
        ["legal"] = "https://pdf.example/impressum",
        ["deleteData"] = "https://pdf.example/daten-loeschen",
    };

    /// <summary>
    /// Starts true; IsOnline and connectivity events update it, a check-in with a response sets it
    /// true, and transport failures or timeouts set it false.
    /// </summary>
    public bool Online { get; private set; } = true;

    /// <summary>
    /// LoadCache runs before the LicenceService is built from this instance, so the cached account
    /// and company are already set when it receives the reference.
    /// </summary>
    public AccountService(MainWindow w)
    {
        _w = w;
        // A request exceeding 25 seconds surfaces as TaskCanceledException, which CheckIn treats
        // as going offline.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"RALROVIA-Editor-Windows/{AppVersion}");
        LoadCache();
        Licence = new(this);
    }

    // MARK: Lifecycle

    public void StartAsync()
    {
        // The connectivity test runs in the event handler while the state change is queued to the
        // UI queue; wasOff is true only on an offline-to-online transition, and only then does it
        // start an unforced check-in, which the 30-second throttle can still skip.
        global::Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged +=
            (_) => { bool on = IsOnline(); App.UiQueue?.TryEnqueue(() => { bool wasOff = on && !Online; Online = on; if (wasOff) _ = CheckIn(); }); };
        Online = IsOnline();
        // The task is discarded; CheckIn catches its own network, API and JSON errors.
        _ = CheckIn();
    }

    private static bool IsOnline()
    {
        // True only when the current profile reports InternetAccess; with no profile the
        // comparison is false.
        try { var p = global::Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            return p?.GetNetworkConnectivityLevel() == global::Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Secure.Store keys for the cached company JSON and its three images; Wipe deletes all four.
    /// </summary>
    private const string CompanyKey = "company.json", LogoKey = "company.logo",
        StampKey = "company.stamp", SignatureKey = "company.signature";
    public event Action? Changed;

    private void LoadCache()
    {
        try
        {
            // Both reads share one try block, so a company cache that fails to parse also leaves
            // the cached account unloaded; the error is only logged.
            if (Secure.Store.ReadText(CompanyKey) is { } c) Company = CompanyJson.Parse(c, "");
            if (Secure.Store.ReadText("account.json") is { } a && JsonNode.Parse(a) is JsonObject o)
            { SignedInEmail = (string?)o["email"]; SignedInName = (string?)o["name"]; }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { Log.Error($"company cache: {e.Message}"); }
    }

    /// <summary>
    /// Listeners always run on the UI queue whatever thread raises; with no UiQueue nothing is
    /// raised.
    /// </summary>
    private void Raise() => App.UiQueue?.TryEnqueue(() => Changed?.Invoke());

    private HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
    {
        var r = new HttpRequestMessage(m, BaseUrl + path);
        r.Headers.Add("X-Install-Id", Settings.Current.InstallId);
        // Any language other than "en" is sent as "de".
        r.Headers.AcceptLanguage.ParseAdd(L.Language == "en" ? "en" : "de");
        if (body is not null)
            r.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return r;
    }

    public Task<JsonNode?> Call(HttpMethod m, string path, object? body = null)
        => Send(Req(m, path, body));

    private async Task<JsonNode?> Send(HttpRequestMessage r, bool retryUnknown = true)
    {
        // Transport errors and timeouts from SendAsync propagate to the caller unchanged.
        HttpResponseMessage resp = await _http.SendAsync(r);
        try
        {
            string s = await resp.Content.ReadAsStringAsync();
            // The body is read first so the error text is available. A 401 forces one check-in and
            // resends. The check-in path itself is excluded, and retryUnknown is false on the
            // second attempt, so there is at most one retry. If a check-in is already running, the
            // forced one returns at once and the resend still happens.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && retryUnknown && !r.RequestUri!.AbsolutePath.EndsWith("/checkin"))
            {
                await CheckIn(force: true);
                // A message that has been sent cannot be sent again, so a copy goes out; it is
                // disposed after the retry completes.
                using var again = Clone(r);
                return await Send(again, retryUnknown: false);
            }
            if (!resp.IsSuccessStatusCode)
            {
                // The message is the server's "error" string, else the reason phrase, else the
                // status name; a 404 with {"error":"not found"} throws ApiException(NotFound, "not
                // found").
                string err = ""; try { err = (string?)JsonNode.Parse(s)?["error"] ?? ""; } catch (JsonException) { }
                throw new ApiException(resp.StatusCode, err.Length > 0 ? err : resp.ReasonPhrase ?? resp.StatusCode.ToString());
            }
            // Returns null for 204 or an empty body, which callers treat as "no data".
            return resp.StatusCode == HttpStatusCode.NoContent || s.Length == 0 ? null : JsonNode.Parse(s);
        }
        finally { resp.Dispose(); }
    }

    private static HttpRequestMessage Clone(HttpRequestMessage r)
    {
        // Headers are copied without revalidation; content is read synchronously through .Result.
        var c = new HttpRequestMessage(r.Method, r.RequestUri);
        foreach (var h in r.Headers) c.Headers.TryAddWithoutValidation(h.Key, h.Value);
        // StringContent bodies are copied as JSON; other bodies (signature upload, share upload)
        // are copied as bytes with their content type.
        if (r.Content is StringContent sc) c.Content = new StringContent(sc.ReadAsStringAsync().Result, Encoding.UTF8, "application/json");
        else if (r.Content is not null)
        {
            c.Content = new ByteArrayContent(r.Content.ReadAsByteArrayAsync().Result);
            c.Content.Headers.ContentType = r.Content.Headers.ContentType;
        }
        return c;
    }

    // MARK: Check-in / OTA

    private DateTime _lastCheckIn = DateTime.MinValue;
    /// <summary>
    /// _checking blocks overlapping check-ins; _lastCheckIn is stamped at the start, so failed
    /// attempts also count toward the throttle.
    /// </summary>
    private bool _checking;

    public async Task CheckIn(bool force = false)
    {
        // Unless forced, a call within 30 seconds of the previous start returns; a call 20 seconds
        // after the previous start does nothing.
        if (_checking || (!force && DateTime.UtcNow - _lastCheckIn < TimeSpan.FromSeconds(30))) return;
        _checking = true; _lastCheckIn = DateTime.UtcNow;
        try
        {
            // Builds from 22000 are labelled Windows 11, so 22631 gives "Windows 11 (22631)" and
            // 19045 gives "Windows 10 (19045)".
            Version os = Environment.OSVersion.Version;
            var resp = await Send(Req(HttpMethod.Post, "/checkin", new
            {
                version = AppVersion, build = VersionCode, osBuild = os.Build,
                os = $"{(os.Build >= 22000 ? "Windows 11" : "Windows 10")} ({os.Build})",
                device = "desktop", language = CultureInfo.CurrentUICulture.Name,
                install = "site"
            }));
            // An empty reply ends here; the finally block still clears _checking and raises
            // Changed.
            if (resp is null) return;
            Online = true;
            Unread = (int?)resp["unread"] ?? 0;
            // A missing "update", an offer for another platform, or one that is not newer clears
            // Update.
            Update = resp["update"] is JsonObject u ? ParseUpdate(u) is { } ui && ui.VersionCode > VersionCode ? ui : null : null;

            // Only string values are taken; other link values are ignored.
            if (resp["links"] is JsonObject links)
                foreach (var (k, v) in links) if (v is JsonValue jv && jv.TryGetValue<string>(out string? s) && s is not null) Links[k] = s;

            // The indexer returns null both for an explicit null and for a missing key, so
            // ContainsKey separates them. Only an explicit null while signed in signs out locally
            // and wipes company data.
            if (resp["account"] is JsonObject acct) SetAccount((string?)acct["email"], (string?)acct["name"]);
            else if (resp["account"] is null && SignedInEmail is not null && resp.AsObject().ContainsKey("account")) { SetAccount(null, null); Wipe(); }

            if (resp["company"] is JsonObject co)
            {
                // Only an explicit false counts as inactive; a missing "active" falls through to
                // the etag comparison.
                if ((bool?)co["active"] == false)
                {
                    CompanyError = (string?)co["error"] ?? "";
                    // CompanyError is always recorded, but cached data is wiped and the toast
                    // shown only if a company was cached.
                    if (Company is not null) { Wipe(); ShowCompanyError(CompanyError); }
                }
                else if ((string?)co["etag"] is { } tag && tag != Settings.Current.CompanyEtag)
                    await RefreshCompany();
            }

            // Banner + update popup
            if (resp["banner"] is JsonObject banner)
            {
                // A missing title or body becomes an empty string; the url stays null when absent.
                string title = (string?)banner["title"] ?? "", text = (string?)banner["body"] ?? "";
                App.UiQueue?.TryEnqueue(() => _w.ShowAppBanner(title, text, (string?)banner["url"], null, null, false));
            }
            // A banner stays hidden once the user dismissed that exact version string; a newer
            // version shows again. With automatic update checks off, no offer is shown here.
            if (Settings.Current.CheckUpdates && Update is { } upd && Settings.Current.UpdateDismissed != upd.Version)
            {
                // Covers is three-valued: true adds the covered note; false adds the not-covered
                // note and switches to repair mode; null adds no note.
                bool? covers = Licence.Covers(upd.ReleasedAt);
                bool repair = covers is false;
                string coverNote = covers is not true
                    ? (covers is false ? L.T("update.notcovered") : "")
                    : L.T("update.covered");
                // In repair mode the banner links to the account page and offers no update dialog
                // action.
                App.UiQueue?.TryEnqueue(() => _w.ShowAppBanner(
                    L.F("update.available", upd.Version),
                    (coverNote.Length > 0 ? coverNote + " " : "") + upd.Notes,
                    repair ? Links.GetValueOrDefault("account", "https://pdf.example/account") : upd.Url,
                    upd.Version,
                    repair ? null : new Action(() => UpdateDialog.Show(_w, upd)),
                    repair));
            }
            // A missing "entitlements" sets null; it is handed to Licence before Licence.Refresh
            // runs.
            Entitlements = resp["entitlements"] as JsonObject;
            await Licence.OnEntitlements(Entitlements);
            await Licence.Refresh();
            // Costs an extra inbox request, made only for signed-in users with unread items.
            if (Unread > 0 && SignedInEmail is not null) await ShowNewsBanner();
        }
        catch (HttpRequestException) { Online = false; }
        catch (TaskCanceledException) { Online = false; }
        catch (ApiException e) { Log.Error($"checkin: {e.Message}"); }
        catch (JsonException e) { Log.Error($"checkin json: {e.Message}"); }
        finally { _checking = false; Raise(); }
    }

    /// <summary>
    /// Clearing deletes the cached account file. Settings.AccountEmail is only written on sign-in
    /// and keeps the last email after sign-out.
    /// </summary>
    private void SetAccount(string? email, string? name)
    {
        SignedInEmail = email; SignedInName = name;
        if (email is null) Secure.Store.Delete("account.json");
        else Secure.Store.WriteText("account.json", JsonSerializer.Serialize(new { email, name }));
        if (email is not null) { Settings.Current.AccountEmail = email; Settings.Save(); }
    }

    /// <summary>
    /// Company features need both cached company data and a signed-in account.
    /// </summary>
    public bool CompanyMode => Company is not null && SignedInEmail is not null;

    private async Task Image(string key, string? url)
    {
        // An empty URL deletes any cached image for that key.
        if (string.IsNullOrEmpty(url)) { Secure.Store.Delete(key); return; }
        // Any URL starting with "http" (including https) is used as is. Relative URLs resolve
        // against BaseUrl, which has no trailing slash, so with a path of /api/v1 "logo.png"
        // resolves to /api/logo.png.
        string abs = url.StartsWith("http") ? url : new Uri(new Uri(BaseUrl), url).ToString();
        var req = new HttpRequestMessage(HttpMethod.Get, abs);
        req.Headers.Add("X-Install-Id", Settings.Current.InstallId);
        // Sent directly rather than through Send, so there is no 401 retry and no language header;
        // transport errors propagate.
        HttpResponseMessage resp = await _http.SendAsync(req);
        // A failed status deletes the cached copy instead of keeping a stale one.
        try { if (resp.IsSuccessStatusCode) Secure.Store.Write(key, await resp.Content.ReadAsByteArrayAsync()); else Secure.Store.Delete(key); }
        finally { resp.Dispose(); }
    }

    /// <summary>
    /// Each getter reads the store on every access and returns null unless the company state allows
    /// it: stamp needs MayStamp, signature needs status "approved".
    /// </summary>
    public byte[]? Logo => Company is not null ? Secure.Store.Read(LogoKey) : null;
    public byte[]? Stamp => Company?.Employee.MayStamp == true ? Secure.Store.Read(StampKey) : null;
    public byte[]? ApprovedSignature => Company?.Employee.SignatureStatus == "approved" ? Secure.Store.Read(SignatureKey) : null;

    public void Wipe()
    {
        Company = null;
        foreach (string k in new[] { CompanyKey, LogoKey, StampKey, SignatureKey }) Secure.Store.Delete(k);
        // Clearing the etag means the next check-in that reports any etag triggers a company
        // refresh.
        Settings.Current.CompanyEtag = ""; Settings.Save();
        Raise();
    }

    /// <summary>
    /// The two known server errors get their own texts; anything else, including an empty string,
    /// gets the generic one.
    /// </summary>
    private void ShowCompanyError(string err) => App.UiQueue?.TryEnqueue(() => _w.Toast(
        err switch { "licence ended" => L.T("company.err.licence"), "employee disabled" => L.T("company.err.disabled"), _ => L.T("company.err.none") },
        InfoBarSeverity.Warning));

    // MARK: Employee self-edit

    public async Task<string> CompanyNumber(TemplateKind kind)
    {
        JsonNode? r = await Send(Req(HttpMethod.Post, "/company/number", new { kind = TemplateKinds.ApiKind(kind) }));
        // A null reply or a missing number becomes ApiException(BadGateway, "no number").
        return (string?)r?["number"] ?? throw new ApiException(HttpStatusCode.BadGateway, "no number");
    }

    public async Task UpdateMe(string name, string academicTitle, string title, string department, string phone)
    {
        // RefreshCompany runs after a successful write so the cached company shows the edit; a
        // failed write throws before it.
        await Send(Req(HttpMethod.Put, "/company/me", new { name, academicTitle, title, department, phone }));
        await RefreshCompany();
    }

    public async Task<string> EmailSignatureHtml()
    {
        // Bypasses Send because the body is returned as raw text, not parsed JSON, so there is no
        // 401 retry, and the error fallback is the reason phrase or an empty string.
        HttpResponseMessage resp = await _http.SendAsync(Req(HttpMethod.Get, "/company/email-signature"));
        try
        {
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string err = ""; try { err = (string?)JsonNode.Parse(body)?["error"] ?? ""; } catch (JsonException) { }
                throw new ApiException(resp.StatusCode, err.Length > 0 ? err : resp.ReasonPhrase ?? "");
            }
            return body;
        }
        finally { resp.Dispose(); }
    }

    public async Task UploadSignature(byte[] png)
    {
        // The PNG body replaces the JSON content; on a 401 retry Clone copies it as bytes with its
        // content type.
        var req = Req(HttpMethod.Put, "/company/signature");
        req.Content = new ByteArrayContent(png);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        await Send(req);
        await RefreshCompany();
    }

    public async Task DeleteSignature() { await Send(Req(HttpMethod.Delete, "/company/signature")); await RefreshCompany(); }

    // MARK: Sign-in / verify / sign-out

    public async Task<int> RequestCode(string email)
        => (int?)(await Send(Req(HttpMethod.Post, "/account/code", new { email })))?["minutes"] ?? 10;

    public async Task Verify(string email, string code)
    {
        // The etag is cleared whether or not a company is active, so a later check-in with an etag
        // triggers a refresh.
        JsonNode? r = await Send(Req(HttpMethod.Post, "/account/verify", new { email, code }));
        if (r?["account"] is JsonObject a) SetAccount((string?)a["email"], (string?)a["name"]);
        Settings.Current.CompanyEtag = "";
        if (r?["company"] is JsonObject c && (bool?)c["active"] == true) await RefreshCompany();
        Raise();
    }

    public async Task SignOut()
    {
        // Server-side failure is only logged and the local sign-out still proceeds; a JSON parse
        // error is not caught here.
        try { await Send(Req(HttpMethod.Post, "/account/signout")); }
        catch (Exception e) when (e is HttpRequestException or ApiException or TaskCanceledException) { Log.Error($"signout: {e.Message}"); }
        SetAccount(null, null);
        Wipe();
    }

    public async Task<bool> DeleteMyData(bool account)
    {
        // On failure the exception propagates before anything is cleared locally. A reply without
        // "ok" counts as success.
        JsonNode? r = await Send(Req(HttpMethod.Post, "/delete", new { account }));
        if (account) { SetAccount(null, null); Wipe(); }
        return (bool?)r?["ok"] ?? true;
    }

    // MARK: Inbox / threads

    public async Task<(List<InboxMessage> Messages, List<ThreadInfo> Threads)> Inbox()
    {
        JsonNode? r = await Send(Req(HttpMethod.Get, "/inbox"));
        // Missing arrays yield empty lists; ids go through ToString so numeric ids also work.
        var msgs = (r?["messages"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(m => new InboxMessage(
                m["id"]?.ToString() ?? "",
                (string?)m["title"] ?? "", (string?)m["body"] ?? "",
                (string?)m["cta"]?["label"], (string?)m["cta"]?["url"],
                Time(m["at"]), (bool?)m["read"] == true, (bool?)m["banner"] == true))
            .ToList();
        var threads = (r?["threads"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(t => new ThreadInfo(
                t["id"]?.ToString() ?? "", (string?)t["kind"] ?? "", (string?)t["title"] ?? "",
                (string?)t["status"] ?? "", Time(t["updatedAt"]), (bool?)t["unread"] == true))
            .ToList();
        // Recomputed from both lists, replacing the count from the last check-in.
        Unread = msgs.Count(m => !m.Read) + threads.Count(t => t.Unread);
        Raise();
        return (msgs, threads);
    }

    public Task MarkRead(string id) => Send(Req(HttpMethod.Post, $"/inbox/{Uri.EscapeDataString(id)}/read"));

    /// <summary>Newest unread banner message from the inbox, shown as an in-window bar.</summary>
    private async Task ShowNewsBanner()
    {
        try
        {
            var (msgs, _) = await Inbox();
            // Picks the newest unread banner message; items with unparseable times carry MinValue
            // and sort last.
            if (msgs.Where(x => x.Banner && !x.Read).OrderByDescending(x => x.At).FirstOrDefault() is not { } m) return;
            // The first callback marks the message read and opens the messages command; the second
            // only marks it read; both discard the MarkRead task.
            App.UiQueue?.TryEnqueue(() => _w.ShowNewsBanner(m.Title, m.Body,
                () => { MarkRead(m.Id); _w.Commands.Execute("company.messages"); },
                () => MarkRead(m.Id)));
        }
        catch (Exception e) when (e is HttpRequestException or ApiException or TaskCanceledException) { Log.Error($"news: {e.Message}"); }
    }

    /// <summary>
    /// Returns an empty string when the reply has no id.
    /// </summary>
    public async Task<string> CreateThread(string kind, string title, string body, string contact, string diag)
        => (await Send(Req(HttpMethod.Post, "/threads", new { kind, title, body, contact, diag })))?["id"]?.ToString() ?? "";

    public async Task<(ThreadInfo Info, List<ThreadMessage> Messages)> Thread(string id)
    {
        JsonNode? r = await Send(Req(HttpMethod.Get, $"/threads/{Uri.EscapeDataString(id)}"));
        // The update time is set to now and unread to false rather than read from the response.
        var info = new ThreadInfo(id, (string?)r?["kind"] ?? "", (string?)r?["title"] ?? "",
            (string?)r?["status"] ?? "", DateTimeOffset.Now, false);
        var msgs = (r?["messages"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(m => new ThreadMessage((bool?)m["fromAdmin"] == true, (string?)m["author"] ?? "", (string?)m["body"] ?? "", Time(m["at"])))
            .ToList();
        return (info, msgs);
    }

    public Task Reply(string id, string body) => Send(Req(HttpMethod.Post, $"/threads/{Uri.EscapeDataString(id)}/messages", new { body }));

    /// <summary>
    /// Only string values that parse as dates are accepted; anything else yields MinValue, which
    /// ParseUpdate treats as missing.
    /// </summary>
    private static DateTimeOffset Time(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out string? s) && DateTimeOffset.TryParse(s, out var d) ? d : DateTimeOffset.MinValue;

    // MARK: Diagnostics

    public static string Diagnostics()
    {
        var s = new StringBuilder();
        s.Append($"RALROVIA Editor {AppVersion} (Windows, {Environment.OSVersion.VersionString}, {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})\n");
        s.Append($".NET {Environment.Version}, {CultureInfo.CurrentUICulture.Name}\n");
        try
        {
            string p = AppPaths.File("app.log");
            // Appends the last 30 log lines; read errors are ignored.
            if (File.Exists(p)) { var tail = File.ReadAllLines(p).TakeLast(30); s.Append("--- log ---\n").Append(string.Join("\n", tail)); }
        }
        catch (IOException) { }
        string t = s.ToString();
        // Keeps the last 6000 characters, so a 7000-character report loses its first 1000, header
        // lines first.
        return t.Length <= 6000 ? t : t[^6000..];
    }

    // MARK: Share links
    private const string SharesKey = "shares.json";

    public List<ShareLink> SavedShares()
    {
        // A missing or malformed store entry yields an empty list.
        try { return Secure.Store.ReadText(SharesKey) is { } t
                ? JsonSerializer.Deserialize<List<ShareLink>>(t) ?? []
                : [] ; }
        catch (JsonException) { return []; }
    }

    private void SaveShares(List<ShareLink> list)
    {
        // Expired links are dropped on every save.
        Secure.Store.WriteText(SharesKey, JsonSerializer.Serialize(list.Where(s => s.ExpiresAt > DateTimeOffset.Now).ToList()));
    }

    public async Task<ShareLink> CreateShare(byte[] file, string name, int days)
    {
        // A fresh key per share encrypts both file and metadata; only the ciphertext and encrypted
        // metadata header are uploaded, and the key is passed to LinkFor to build the link.
        byte[] key = ShareCrypto.NewKey();
        byte[] cipher = ShareCrypto.Encrypt(key, file);
        string meta = ShareCrypto.EncryptMeta(key, name, "application/pdf", file.LongLength);
        // The requested days are clamped to 1..30, so 45 is sent as 30.
        HttpRequestMessage req = Req(HttpMethod.Post, $"/shares?days={Math.Clamp(days, 1, 30)}", null);
        req.Content = new ByteArrayContent(cipher);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Headers.Add("X-Share-Meta", meta);
        JsonNode? r = await Send(req);
        var link = new ShareLink(
            r?["id"]?.ToString() ?? "", name,
            ShareCrypto.LinkFor((string?)r?["url"] ?? "", key),
            (string?)r?["deleteToken"] ?? "",
            DateTimeOffset.TryParse((string?)r?["expiresAt"], out var x) ? x : DateTimeOffset.Now.AddDays(days),
            file.LongLength);
        // The new link is inserted first, so the saved list stays newest-first.
        var list = SavedShares(); list.Insert(0, link); SaveShares(list);
        return link;
    }

    public async Task DeleteShare(ShareLink link)
    {
        HttpRequestMessage req = Req(HttpMethod.Delete, $"/shares/{Uri.EscapeDataString(link.Id)}");
        req.Headers.Add("X-Delete-Token", link.DeleteToken);
        // A 410 Gone counts as already deleted; any other error propagates and the saved entry is
        // kept.
        try { await Send(req); } catch (ApiException e) when (e.Status == HttpStatusCode.Gone) { }
        SaveShares(SavedShares().Where(s => s.Id != link.Id).ToList());
    }

    // MARK: Version check

    private UpdateInfo? ParseUpdate(JsonObject o)
    {
        string? platform = (string?)o["platform"];
        // A missing platform is accepted as Windows; any other named platform gives null.
        if (platform is { } && !platform.Equals("windows", StringComparison.OrdinalIgnoreCase)) return null;
        JsonObject? file = o["file"] as JsonObject;
        // Prefers the file object's hash, then a top-level one.
        string? sha = (string?)file?["sha256"] ?? (string?)o["sha256"];
        return new UpdateInfo((string?)o["version"] ?? "", (int?)o["versionCode"] ?? 0,
            (string?)o["url"] ?? Links["site"], (string?)o["notes"] ?? "",
            Time(o["releasedAt"]) is var d && d != DateTimeOffset.MinValue ? d : null, sha)
        { FileUrl = (string?)file?["url"] ?? "", FileName = (string?)file?["name"] ?? "",
          FileSize = (long?)file?["size"] ?? 0, Platform = platform ?? "windows" };
    }

    public async Task<UpdateInfo?> CheckVersion()
    {
        JsonNode? r = await Send(Req(HttpMethod.Get, "/version?platform=windows"));
        if (r is not JsonObject o) return null;
        UpdateInfo? i = ParseUpdate(o);
        // Update is set only for a newer version, but the parsed offer is returned either way; a
        // non-object reply returns null and leaves Update unchanged.
        Update = i is not null && i.VersionCode > VersionCode ? i : null;
        Raise();
        return i;
    }
}
