namespace RalroVia.App.Account;

/// <summary>An update offered by the server (<c>/checkin</c> or <c>/version</c>), shown by <see cref="Features.UpdateDialog"/>.</summary>
public sealed record UpdateInfo(string Version, int VersionCode, string Url, string Notes, DateTimeOffset? ReleasedAt, string? Sha256)
{
    /// <summary>Direct download of the installer; empty when the server only names a page.</summary>
    public string FileUrl { get; init; } = "";
    public string FileName { get; init; } = "";
    public long FileSize { get; init; }
    public string Platform { get; init; } = "windows";
}

/// <summary>A message of the account inbox.</summary>
public sealed record InboxMessage(string Id, string Title, string Body, string? CtaLabel, string? CtaUrl, DateTimeOffset At, bool Read, bool Banner);

/// <summary>The head of a support thread.</summary>
public sealed record ThreadInfo(string Id, string Kind, string Title, string Status, DateTimeOffset UpdatedAt, bool Unread);

/// <summary>One message of a support thread.</summary>
public sealed record ThreadMessage(bool FromAdmin, string Author, string Body, DateTimeOffset At)
{
    /// <summary>"garranor" for the support team, "user" for the account's own messages.</summary>
    public string AuthorKind => FromAdmin ? "garranor" : "user";
}

/// <summary>A support thread with its messages, as <see cref="AccountService.Thread"/> returns it.</summary>
public sealed class ThreadDetail
{
    public string Title { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Status { get; init; } = "";
    public List<ThreadMessage> Messages { get; init; } = [];

    public static implicit operator ThreadDetail((ThreadInfo Info, List<ThreadMessage> Messages) t) =>
        new() { Title = t.Info.Title, Kind = t.Info.Kind, Status = t.Info.Status, Messages = t.Messages };
}

/// <summary>An end-to-end encrypted share link; the key travels only in the link's fragment.</summary>
public sealed record ShareLink(string Id, string Name, string Url, string DeleteToken, DateTimeOffset ExpiresAt, long Size)
{
    /// <summary>The decryption key (base64url), taken from the fragment of <see cref="Url"/> when not set.</summary>
    public string Key
    {
        get => _key ?? (Url.IndexOf('#') is var i and >= 0 ? Url[(i + 1)..] : "");
        init => _key = value;
    }
    private readonly string? _key;

    /// <summary>How often the file was fetched, as the server counts it.</summary>
    public int Downloads { get; init; }
}

/// <summary>A company the signed-in account belongs to, offered for choice after sign-in.</summary>
public sealed record CompanyChoice(string Id, string Name, string Role);

/// <summary>The answer to a password sign-in: the account and the companies it may work for.</summary>
public sealed class SignInResponse
{
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public List<CompanyChoice> Companies { get; init; } = [];
    /// <summary>True when the server already made a company active for this sign-in.</summary>
    public bool CompanyActive { get; init; }
}
