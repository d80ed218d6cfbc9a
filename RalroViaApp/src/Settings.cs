using System.Text.Json;
using System.Text.Json.Nodes;
using RalroVia.App.Features;

namespace RalroVia.App;

/// <summary>
/// The user's settings, kept as settings.json in the user's data folder. Defaults are those of the
/// preferences layout (PrefLayout); PreferencesDialog binds to these properties by name.
/// </summary>
public sealed class Settings
{
    public static Settings Current { get; set; } = new();

    private static string FilePath => AppPaths.File("settings.json");

    /// <summary>Reads settings.json; a missing or unreadable file gives the defaults (the bad file is kept as .bad).</summary>
    public static void Load()
    {
        Settings? s = null;
        try
        {
            if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Error("settings: " + e.Message);
            try { File.Copy(FilePath, FilePath + ".bad", true); } catch (IOException) { }
        }
        s ??= new Settings();
        if (s.InstallId.Length == 0) s.InstallId = Guid.NewGuid().ToString("N");
        Current = s;
    }

    /// <summary>Writes the current settings; a temp file is moved over the old one so a crash never leaves half a file.</summary>
    public static void Save()
    {
        try
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("settings save: " + e.Message); }
    }

    /// <summary>Puts a file at the top of the recent list (keeping its pin) and saves.</summary>
    public void AddRecent(string path, int page)
    {
        var old = FindRecent(path);
        if (old != null) Recent.Remove(old);
        Recent.Insert(0, new RecentFile { Path = path, Opened = DateTime.Now, Pinned = old?.Pinned ?? false, Page = page });
        // Pinned entries are never dropped; the oldest unpinned go once the list is over RecentMax.
        for (var i = Recent.Count - 1; i >= 0 && Recent.Count > RecentMax; i--)
            if (!Recent[i].Pinned) Recent.RemoveAt(i);
        Save();
    }

    /// <summary>The recent-list entry of a file (paths compared as Windows does), or null.</summary>
    public RecentFile? FindRecent(string path) => Recent.FirstOrDefault(r => PathKeys.Key(r.Path) == PathKeys.Key(path));

    // ---------- identity and account ----------
    public string InstallId { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string CompanyEtag { get; set; } = "";
    public string LicenceToken { get; set; } = "";
    public string Author { get; set; } = "";
    public string AuthorOverride { get; set; } = "";
    public string IdentityOrg { get; set; } = "";
    public string IdentityEmail { get; set; } = "";

    // ---------- documents ----------
    public List<RecentFile> Recent { get; set; } = [];
    public int RecentMax { get; set; } = 30;
    public bool OpenAtLastPage { get; set; } = true;
    public bool RestoreSession { get; set; }
    /// <summary>The files open when the program last closed.</summary>
    public List<string> Session { get; set; } = [];
    public List<string> Places { get; set; } = [];
    public bool Autosave { get; set; } = true;
    public int AutosaveMinutes { get; set; } = 5;
    public bool OpenLinksAsk { get; set; } = true;
    public bool AutoDetectUrls { get; set; } = true;

    // ---------- window and display ----------
    public string Language { get; set; } = "de";
    public string Theme { get; set; } = "system";
    public string AccentColor { get; set; } = "";
    public bool RibbonCollapsed { get; set; }
    public List<string> QuickAccess { get; set; } = [];
    public bool ShowInfoBars { get; set; } = true;
    public double LeftPaneWidth { get; set; } = 220;
    public double RightPaneWidth { get; set; } = 280;
    public bool FullScreenNavBar { get; set; } = true;
    public string FullScreenBackground { get; set; } = "#000000";
    public string DefaultLayout { get; set; } = "auto";
    public string DefaultZoom { get; set; } = "auto";
    public bool SmoothText { get; set; } = true;
    public bool SmoothImages { get; set; } = true;
    public bool SmoothLineArt { get; set; } = true;
    public int PageCacheMb { get; set; } = 250;
    public string Units { get; set; } = "pt";
    public int MeasureDecimals { get; set; } = 2;
    public int SnapshotDpi { get; set; } = 150;
    public bool CheckUpdates { get; set; } = true;
    public string UpdateDismissed { get; set; } = "";
    public string UpdatedFrom { get; set; } = "";
    public bool DefaultPdfNeverAsk { get; set; }
    public int DefaultPdfAsked { get; set; }
    public int PdfsOpened { get; set; }

    // ---------- tools and comments ----------
    public string DefaultTool { get; set; } = "tool.hand";
    public Dictionary<string, bool> ToolKeepSelected { get; set; } = [];
    public Dictionary<string, bool> ToolExclusive { get; set; } = [];
    public JsonObject CommentStyles { get; set; } = new();
    public List<string> CustomStamps { get; set; } = [];
    public bool ShowCommentPopups { get; set; } = true;
    public bool CopyTextToMarkup { get; set; }
    public bool AutoSelectNewComment { get; set; } = true;
    public bool SpellCheckComments { get; set; } = true;
    public string CommentsGroup { get; set; } = "page";
    public HashSet<string> CommentsShow { get; set; } = ["authors", "dates", "wrap"];
    public bool BookmarkFollowPage { get; set; } = true;
    public bool BookmarkHighlightDest { get; set; }
    public string BookmarkTextSize { get; set; } = "medium";
    public bool HighlightFields { get; set; }
    public bool PrintCommentsDefault { get; set; } = true;

    // ---------- signatures and protection ----------
    public List<string> DigitalIdFiles { get; set; } = [];
    public string LastDigitalId { get; set; } = "";
    public string TimestampUrl { get; set; } = "http://timestamp.digicert.com";
    public List<RalroVia.Core.Security.SecurityPolicy> SecurityPolicies { get; set; } = [];

    // ---------- conversion, scan, speech ----------
    public string OcrLanguage { get; set; } = "de-DE";
    public string ScanPreset { get; set; } = "";
    public string ReadAloudVoice { get; set; } = "";
    public double ReadAloudRate { get; set; } = 1.0;
    public string ReadAloudUnit { get; set; } = "sentences";
    public bool ReadAloudAutoScroll { get; set; } = true;

    // ---------- business documents ----------
    public RalroVia.Core.Templates.Sender TemplateSender { get; set; } = new();
    public List<RalroVia.Core.Templates.Party> Recipients { get; set; } = [];
    public string LogoPath { get; set; } = "";
    public bool EInvoice { get; set; }
}
