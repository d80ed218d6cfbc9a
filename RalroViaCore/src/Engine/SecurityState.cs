namespace RalroVia.Core.Engine;

/// <summary>
/// What a document asks for to open and what it allows.
/// </summary>
public sealed class SecurityState
{
    /// <summary>The document is encrypted.</summary>
    public bool Encrypted { get; set; }

    /// <summary>The open password (user password) is needed, not only an owner password.</summary>
    public bool UserPasswordRequired { get; set; }

    /// <summary>The user (open) password of the document.</summary>
    public string? UserPassword { get; set; }

    /// <summary>The owner password of the document.</summary>
    public string? OwnerPassword { get; set; }

    /// <summary>PDF /P permission flags; all bits set by default.</summary>
    public uint Permissions { get; set; } = 0xFFFFFFFF;

    /// <summary>The file's own /P permission flags, written again on save; unlocking widens only <see cref="Permissions"/>.</summary>
    public uint FilePermissions { get; set; } = 0xFFFFFFFF;

    /// <summary>True once the protection was changed.</summary>
    public bool Changed { get; set; }

    /// <summary>The new protection settings.</summary>
    public PdfSecurityOptions? NewOptions { get; set; }

    /// <summary>
    /// With the default of all bits set, every May property is true for a plain document.
    /// </summary>
    public bool MayModify  => (Permissions & P_MODIFY) != 0;
    public bool MayPrint   => (Permissions & P_PRINT) != 0;
    public bool MayCopy    => (Permissions & P_COPY) != 0;
    public bool MayAnnotate => (Permissions & P_ANNOTATE) != 0;
    /// <summary>
    /// Form filling is also allowed whenever annotating is.
    /// </summary>
    public bool MayFillForms => (Permissions & P_FILL_FORMS) != 0 || MayAnnotate;
    /// <summary>
    /// Assembling is also allowed whenever modifying is.
    /// </summary>
    public bool MayAssemble => (Permissions & P_ASSEMBLE) != 0 || MayModify;

    /// <summary>
    /// PDF numbers permission bits from 1, so bit 3 (print) is 1 &lt;&lt; 2 and bit 11 (assemble)
    /// is 1 &lt;&lt; 10.
    /// </summary>
    private const uint P_PRINT = 1u << 2, P_MODIFY = 1u << 3, P_COPY = 1u << 4, P_ANNOTATE = 1u << 5,
        P_FILL_FORMS = 1u << 8, P_ASSEMBLE = 1u << 10;
}

/// <summary>
/// What cached state a pipeline step invalidates when it runs over a document.
/// </summary>
public sealed class ChangeInfo
{
    /// <summary>
    /// ChangeInfo.All sets only this flag, so Structure alone means every cache is stale.
    /// </summary>
    public bool Structure { get; init; }

    public bool Bookmarks { get; init; }

    public bool Annotations { get; init; }
    public bool Fields { get; init; }

    /// <summary>Zero-based pages whose content changed (annotations, overlays,
    /// forms). Empty with <see cref="Structure"/> means everything.</summary>
    public IReadOnlyCollection<int> Pages { get; init; } = [];

    /// <summary>Every cache is stale.</summary>
    public static readonly ChangeInfo All = new() { Structure = true };

    public static ChangeInfo ForPages(params int[] pages) => new() { Pages = pages, Annotations = true };
    public static ChangeInfo ForAnnots(params int[] pages) => new() { Pages = pages, Annotations = true };
}
