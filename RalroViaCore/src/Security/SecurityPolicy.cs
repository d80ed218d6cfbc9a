namespace RalroVia.Core.Security;

/// <summary>
/// A saved protection setting (stored in the settings as JSON, never with passwords): whether an
/// open password is asked for, and what the permissions allow. <see cref="Print"/> is "none", "low"
/// or "high"; <see cref="Changes"/> is "none", "assemble", "forms", "comments" or "all".
/// </summary>
public sealed class SecurityPolicy
{
    public string Name { get; set; } = "";
    public bool OpenPassword { get; set; }
    public bool Restrict { get; set; }
    public string Print { get; set; } = "high";
    public string Changes { get; set; } = "none";
    public bool Copy { get; set; }
    public bool Accessibility { get; set; } = true;
}
