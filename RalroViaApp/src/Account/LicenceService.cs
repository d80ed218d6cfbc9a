using System.Net;
using System.Text.Json.Nodes;
using RalroVia.Core.Account;

namespace RalroVia.App.Account;

/// <summary>
/// The licence of this computer. The edition is what a verified licence file (<see cref="LicenceToken"/>,
/// checked against the public key shipped in Assets/licence-public.pem) or the server's entitlements of
/// the last check-in say; nothing else unlocks. Activation, validation, the account's licences and
/// devices and the release of this seat go through the account server.
/// </summary>
public sealed class LicenceService
{
    private readonly AccountService _owner;
    /// <summary>The edition the server granted at the last check-in; kept in memory only.</summary>
    private Edition _server = Edition.Free;
    private static byte[]? _publicKey;

    public LicenceService(AccountService owner)
    {
        _owner = owner;
        VerifyStored();
    }

    /// <summary>The verified licence file of this device, or null when there is none or it failed the check.</summary>
    public LicencePayload? Payload { get; private set; }

    /// <summary>What the server said about the licence at the last activation or validation.</summary>
    public LicenceInfo? Info { get; private set; }

    /// <summary>The outcome of the last check of the stored licence file.</summary>
    public TokenCheck Check { get; private set; } = TokenCheck.Malformed;

    /// <summary>The higher of the verified licence file's edition and the server's entitlement.</summary>
    public Edition Edition => (Payload?.Edition ?? Edition.Free) > _server ? Payload!.Edition : _server;

    /// <summary>The name this computer is listed under on the licence.</summary>
    public static string DeviceName => Environment.MachineName;

    /// <summary>The device hash a licence file is bound to: machine id and install id.</summary>
    public static string DeviceHash => LicenceToken.DeviceId(MachineGuid(), Settings.Current.InstallId);

    private static string MachineGuid()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string g && g.Length > 0) return g;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { Log.Error("machine id: " + e.Message); }
        return Environment.MachineName;
    }

    /// <summary>The maker's public key as shipped beside the program; without it no licence file verifies.</summary>
    private static byte[]? PublicKey
    {
        get
        {
            if (_publicKey is not null) return _publicKey;
            var path = Path.Combine(AppPaths.AppDir, "Assets", "licence-public.pem");
            try { _publicKey = File.Exists(path) ? LicenceToken.ParsePublicKey(File.ReadAllText(path)) : null; }
            catch (IOException e) { Log.Error("licence key: " + e.Message); }
            return _publicKey;
        }
    }

    /// <summary>Checks the stored licence file; only a valid one becomes <see cref="Payload"/>.</summary>
    private void VerifyStored()
    {
        var token = Settings.Current.LicenceToken;
        if (string.IsNullOrWhiteSpace(token)) { Payload = null; Check = TokenCheck.Malformed; return; }
        var (check, payload) = LicenceToken.Verify(token, PublicKey ?? [], DeviceHash, DateTimeOffset.UtcNow);
        Check = check;
        Payload = check == TokenCheck.Valid ? payload : null;
        if (check != TokenCheck.Valid) Log.Error("licence file: " + check);
    }

    /// <summary>
    /// Activates a key on this computer, or with a null key the licence of the signed-in account. The
    /// server answers with a licence file for this device and the licence's data.
    /// </summary>
    public async Task Activate(string? key)
    {
        JsonNode? r = await _owner.Call(HttpMethod.Post, "/licence/activate", new { key, device = DeviceHash, name = DeviceName });
        Apply(r);
        _owner.NotifyChanged();
    }

    /// <summary>Takes the entitlements of a check-in: the edition the server grants, and a renewed licence file if it sends one.</summary>
    public Task OnEntitlements(JsonObject? e)
    {
        _server = ParseEdition((string?)e?["edition"]);
        if ((string?)e?["token"] is { Length: > 0 } token && token != Settings.Current.LicenceToken)
        {
            Settings.Current.LicenceToken = token;
            Settings.Save();
        }
        VerifyStored();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-checks the stored licence file and asks the server whether it still stands. A licence the server
    /// no longer knows or has revoked is removed; offline the verified file keeps working until it runs out.
    /// </summary>
    public async Task Refresh()
    {
        VerifyStored();
        var token = Settings.Current.LicenceToken;
        if (string.IsNullOrWhiteSpace(token)) { Info = null; return; }
        try
        {
            Apply(await _owner.Call(HttpMethod.Post, "/licence/validate", new { token, device = DeviceHash }));
        }
        catch (ApiException e) when (e.Status is HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.Gone)
        {
            Log.Error("licence revoked: " + e.Error);
            Settings.Current.LicenceToken = "";
            Settings.Save();
            Payload = null;
            Info = null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException) { Log.Error("licence check: " + e.Message); }
        _owner.NotifyChanged();
    }

    /// <summary>The licences of the signed-in account with the devices registered on each.</summary>
    public async Task<List<(LicenceInfo Licence, List<LicenceDevice> Devices)>> Mine()
    {
        JsonNode? r = await _owner.Call(HttpMethod.Get, "/licence/mine");
        var list = new List<(LicenceInfo, List<LicenceDevice>)>();
        foreach (var l in (r?["licences"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var devices = (l["deviceList"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(d => new LicenceDevice(d["id"]?.ToString() ?? "", (string?)d["name"] ?? "", Date(d["lastSeen"])))
                .ToList();
            list.Add((ParseInfo(l), devices));
        }
        return list;
    }

    /// <summary>Gives this computer's seat back. On success the licence file is removed and the edition falls back.</summary>
    public async Task<bool> ReleaseAsync()
    {
        var token = Settings.Current.LicenceToken;
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            await _owner.Call(HttpMethod.Post, "/licence/release", new { token, device = DeviceHash });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            Log.Error("licence release: " + e.Message);
            return false;
        }
        Settings.Current.LicenceToken = "";
        Settings.Save();
        Payload = null;
        Info = null;
        _server = Edition.Free;
        _owner.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Whether the maintenance period covers a release of that date: null when that is unknown (no date,
    /// no licence data or no maintenance end).
    /// </summary>
    public bool? Covers(DateTimeOffset? releasedAt)
    {
        if (releasedAt is not { } released) return null;
        if (Payload is null && Info is null) return null;
        if ((Payload?.MaintenanceUntil ?? Info?.MaintenanceUntil) is not { } until) return null;
        return released <= until;
    }

    /// <summary>Stores the licence file of an answer and its licence data; the server's status "active" is its word on the edition.</summary>
    private void Apply(JsonNode? r)
    {
        if ((string?)r?["token"] is { Length: > 0 } token)
        {
            Settings.Current.LicenceToken = token;
            Settings.Save();
        }
        if (r?["licence"] is JsonObject l)
        {
            Info = ParseInfo(l);
            if (Info.Status == "active" && Info.Edition > _server) _server = Info.Edition;
        }
        VerifyStored();
    }

    private static LicenceInfo ParseInfo(JsonObject l) => new(
        l["id"]?.ToString() ?? "",
        ParseEdition((string?)l["edition"]),
        (int?)l["seats"] ?? 1,
        (int?)l["devicesPerSeat"] ?? 1,
        (int?)l["used"] ?? 0,
        Date(l["maintenanceUntil"]),
        (string?)l["key4"],
        (string?)l["email"] ?? "",
        (string?)l["status"] ?? "",
        (string?)l["company"])
    { Metering = (string?)l["metering"] ?? "device" };

    private static Edition ParseEdition(string? s) => s switch
    {
        "pro" => Edition.Pro,
        "standard" => Edition.Standard,
        _ => Edition.Free,
    };

    private static DateTimeOffset? Date(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}
