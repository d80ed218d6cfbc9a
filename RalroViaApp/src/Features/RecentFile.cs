namespace RalroVia.App.Features;

/// <summary>One entry of the recent-documents list (Settings.Recent).</summary>
public sealed class RecentFile
{
    public string Path { get; set; } = "";
    public DateTime Opened { get; set; }
    public bool Pinned { get; set; }
    /// <summary>The page the document was left at (0-based).</summary>
    public int Page { get; set; }
}
