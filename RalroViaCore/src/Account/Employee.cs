using System.Text.Json.Serialization;

namespace RalroVia.Core.Account;

/// <summary>
/// Account record; the Json-ignored members below are derived from the stored ones on each read, so
/// they need no persisting or syncing.
/// </summary>
public sealed record Employee
{
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    // Siegelbefugnis: "none" | "ia" | "iv" | "ppa" | "gf" | "sup" | "al"
    public string Authority { get; init; } = "none";
    public string AuthorityLabel { get; init; } = "";
    public string Role { get; init; } = "member";

    /// <summary>
    /// MayUseCompanyBlock needs Verified, a non-null prefix and an "approved" status all at once;
    /// an empty prefix for "gf" still counts as allowed.
    /// </summary>
    public bool Verified { get; init; }
    public string VerifiedAt { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Department { get; init; } = "";
    public string AcademicTitle { get; init; } = "";
    public bool MayStamp { get; init; }
    /// <summary>
    /// MaySign gates AuthorityPrefix: when false the prefix is null whatever Authority holds.
    /// </summary>
    public bool MaySign { get; init; }
    // none, pending, approved, rejected
    public string SignatureStatus { get; init; } = "none";
    public int SignatureVersion { get; init; }
    public string SignatureUrl { get; init; } = "";

    // Qualifying prefix for the signature, from the hierarchy.
    // ia = i.A., iv = i.V., ppa = ppa., gf = no prefix (Geschäftsführer).
    // Not to be confused with the authority level, which only expresses
    // WHO MAY sign, not HOW they sign.
    [JsonIgnore]
    public string? AuthorityPrefix => MaySign
        ? Authority switch
        {
            "ia" => "i. A.",
            "iv" => "i. V.",
            "ppa" => "ppa.",
            "gf" => "",
            _ => null,
        }
        : null;

    // May the employee use the company letterhead on the document?
    [JsonIgnore]
    public bool MayUseCompanyBlock =>
        Verified && AuthorityPrefix != null && SignatureStatus == "approved";

    // "Pending verification" is the state between the account being
    // created and an administrator confirming via the invitation
    // email. During this phase the app is fully usable but the
    // signature field is marked as pending.
    [JsonIgnore] public bool WaitingForVerification => !Verified;
}
