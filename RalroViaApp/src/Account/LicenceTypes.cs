namespace RalroVia.App.Account;

/// <summary>A device registered on a licence.</summary>
public sealed record LicenceDevice(
    string Id,
    string Name,
    DateTimeOffset? LastSeen);

/// <summary>A licence as the server lists it.</summary>
public sealed record LicenceInfo(
    string Id,
    Core.Account.Edition Edition,
    int Seats,
    int Devices,
    int Used,
    DateTimeOffset? MaintenanceUntil,
    string? Key4,
    string Email,
    string Status,
    string? Company)
{
    /// <summary>How seats are counted: "device" (a seat per computer) or "named" (a seat per person).</summary>
    public string Metering { get; init; } = "device";
}
