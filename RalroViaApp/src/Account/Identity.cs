using System.Runtime.InteropServices;
using Windows.System;

namespace RalroVia.App.Account;

/// <summary>
/// Name the printed document is signed with. Resolution order:
/// <list type="number">
/// <item><description>manual override from Settings (empty = automatic),</description></item>
/// <item><description>the company employee, with academic title where one is set,</description></item>
/// <item><description>the signed-in account's name,</description></item>
/// <item><description>the Windows account's display name.</description></item>
/// </list>
/// </summary>
public static class Identity
{
    // Cache the Windows name.
    private static string? _windowsName;

    // EXTENDED_NAME_FORMAT.NameDisplay
    private const int NameDisplay = 3;

    public static string AuthorName(AccountService acc)
    {
        var settings = Settings.Current;
        // A whitespace-only override counts as automatic; otherwise it is returned trimmed.
        if (!string.IsNullOrWhiteSpace(settings.AuthorOverride))
            return settings.AuthorOverride.Trim();

        var emp = acc?.Company?.Employee;
        // An employee with an empty name is skipped; the title is appended after a comma, e.g.
        // "Ana Ruiz, PhD".
        if (emp is not null && emp.Name.Length > 0)
            return emp.AcademicTitle.Length > 0 ? $"{emp.Name}, {emp.AcademicTitle}" : emp.Name;

        if (!string.IsNullOrWhiteSpace(acc?.SignedInName))
            return acc!.SignedInName!;

        return WindowsName();
    }

    /// <summary>The name resolved while the manual override is ignored.</summary>
    public static string AutomaticName(AccountService acc)
    {
        var saved = Settings.Current.AuthorOverride;
        // Clearing the override makes AuthorName fall through to the automatic sources; finally
        // restores it even if resolution throws. This mutates shared Settings state while it runs.
        Settings.Current.AuthorOverride = "";
        try { return AuthorName(acc); }
        finally { Settings.Current.AuthorOverride = saved; }
    }

    public static string WindowsName()
    {
        if (_windowsName is not null) return _windowsName;

        string? name = null;
        try
        {
            // The size is passed in and updated by the call; a display name longer than 256
            // characters makes the call fail and falls back to Environment.UserName.
            uint size = 256;
            var buf = new System.Text.StringBuilder((int)size);
            if (GetUserNameEx(NameDisplay, buf, ref size) && buf.Length > 0)
                name = buf.ToString();
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }

        // The fallback is cached too, so a failed lookup is not retried on every call.
        _windowsName = string.IsNullOrWhiteSpace(name) ? Environment.UserName : name;
        return _windowsName;
    }

    /// <summary>Replaces the cached name with the WinRT user profile's display name,
    /// or its first and last name, unless a name other than the plain user name is
    /// already cached.</summary>
    public static async Task LoadWindowsDisplayName()
    {
        // A cached name that differs from Environment.UserName already came from GetUserNameEx or
        // an earlier load, so it is kept; only the plain-user-name fallback gets replaced.
        if (_windowsName is not null && _windowsName != Environment.UserName) return;
        try
        {
            var users = await User.FindAllAsync();
            var self  = users.FirstOrDefault();
            if (self is null) return;

            var full  = await self.GetPropertyAsync(KnownUserProperties.DisplayName) as string;
            if (string.IsNullOrWhiteSpace(full))
            {
                // First + last, where a first name is recorded.
                var first  = await self.GetPropertyAsync(KnownUserProperties.FirstName) as string;
                var last   = await self.GetPropertyAsync(KnownUserProperties.LastName)  as string;
                // Blank parts are dropped, so a lone last name gives "Ruiz" with no leading space.
                full = string.Join(" ", new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            if (!string.IsNullOrWhiteSpace(full)) _windowsName = full;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
                                      or COMException or InvalidOperationException)
        {
            // Profile access may be denied or unavailable; the cached name stays as it was.
            Log.Error($"display name: {ex.Message}");
        }
    }

    [DllImport("secur32.dll", EntryPoint = "GetUserNameEx", CharSet = CharSet.Unicode)]
    private static extern bool GetUserNameEx(int format,
        System.Text.StringBuilder name, ref uint size);
}
