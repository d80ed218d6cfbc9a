/*
 * Offers an available update in a dialog and either opens a non-executable download in the browser
 * or downloads, checks and runs a setup program. Show builds the dialog, and its primary button
 * works in two stages that share the local setup path and cancellation source. The first click
 * calls Download, which streams into a .part file, resumes it with an HTTP Range request and
 * checks SHA-256 before moving it into place. A later click calls InstallAndQuit, which records
 * the running version in Settings.UpdatedFrom, and ShowUpdatedToast reads that value on the next
 * launch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Account;

namespace RalroVia.App.Features;

/// "New version available" — notes, progress while the download lands in %TEMP%, then run
/// the installer. When a sha256 is published, a mismatch deletes the file and refuses.
/// The installer is started, then this process quits.
public static class UpdateDialog
{
    public static async Task Show(MainWindow w, UpdateInfo u)
    {
        // Trims each line, drops blank ones and keeps at most four, so null Notes gives an empty
        // block.
        var notes = string.Join("\n", (u.Notes ?? "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0).Take(4));
        var body = Ui.Text(L.F("update.isthere", u.Version), 20, "Text", FontWeights.SemiBold,
                    TextWrapping.NoWrap);
        var sub = Ui.Text(L.F("update.youhave", AccountService.AppVersion)
                        + (u.FileSize > 0 ? " · " + Mb(u.FileSize) : ""), 12, "TextMuted");
        var txt = Ui.Text(notes, 12.5, "Text", null, TextWrapping.Wrap);
        txt.MaxLines = 5;                          // a flood of bullets stays bounded
        var news = new HyperlinkButton { Content = L.T("update.whatsnew"), Padding = new Thickness(0, 2, 0, 2) };
        news.Click += (_, _) => Windows.System.Launcher.LaunchUriAsync(new Uri("https://pdf.example/windows#neu"));
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6,
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        var status = Ui.Text("", 12, "TextMuted", null, TextWrapping.NoWrap);
        status.Visibility = Visibility.Collapsed;
        var mascot = Ui.Mascot("update", 72);
        mascot.VerticalAlignment = VerticalAlignment.Top;
        var col = Ui.Col(6, body, sub, txt, news, bar, status);
        col.Width = 380;
        var content = Ui.Row(16, mascot, col);

        // Only true when FileUrl is non-empty and neither FileName nor FileUrl ends in ".exe",
        // ignoring case. For example, a ".zip" URL opens in the browser instead of being
        // downloaded, while an empty FileUrl falls through to Download's default URL.
        var zipOnly = !u.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                      && !u.FileUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                      && u.FileUrl.Length > 0;
        var d = Dialogs.Make("", content, zipOnly ? L.T("update.download") : L.T("update.now"), null,
                             L.T("update.later"));
        // Both values outlive a single click: setup switches the next click from download to
        // install, and cts is also read by the close handler and after the dialog ends.
        string? setup = null;
        CancellationTokenSource? cts = null;
        d.PrimaryButtonClick += async (dlg, e) =>
        {
            // e.Cancel stays false on this path, so the dialog closes normally after launching the
            // browser.
            if (zipOnly)
            {
                Windows.System.Launcher.LaunchUriAsync(
                    new Uri(u.FileUrl.Length > 0 ? u.FileUrl : u.Url));
                return;
            }
            e.Cancel = true;                       // the dialog stays while we work
            // Second stage: a setup is already downloaded and verified, so hide and start it, and
            // show a Process.Start failure in the status line.
            if (setup != null) { try { d.Hide(); InstallAndQuit(w, setup); } catch (Win32Exception ex) { status.Text = L.F("update.failed", ex.Message); } return; }

            // Disabling the primary button keeps a second download from starting, and the close
            // button now acts as Cancel through the handler below.
            d.IsPrimaryButtonEnabled = false;
            d.CloseButtonText = L.T("ui.cancel");
            bar.Visibility = Visibility.Visible;
            status.Visibility = Visibility.Visible;
            cts = new CancellationTokenSource();
            try
            {
                setup = await Download(u, cts.Token, (got, total, speed) =>
                {
                    // Example: 5 MB of 20 MB gives 25, and an unknown total of zero or less
                    // switches the bar to indeterminate.
                    bar.Value = total > 0 ? got * 100.0 / total : 0;
                    bar.IsIndeterminate = total <= 0;
                    // speed arrives in bytes per second and is divided by 1048576 to show MB/s.
                    status.Text = L.F("update.progress", Mb(got), total > 0 ? Mb(total) : "?",
                                      (speed / 1048576).ToString("0.0"));
                });
                status.Text = L.T("update.verified");
                d.PrimaryButtonText = L.T("update.installrestart");
                d.IsPrimaryButtonEnabled = true;
                d.CloseButtonText = L.T("update.later");
            }
            catch (OperationCanceledException)
            {
                status.Text = L.T("update.cancelled");
                d.PrimaryButtonText = L.T("update.now");
                d.IsPrimaryButtonEnabled = true;
            }
            catch (InvalidDataException)
            {
                status.Text = L.T("update.badhash");            // the checksum is the whole point
                d.PrimaryButtonText = L.T("update.now");
                d.IsPrimaryButtonEnabled = true;
                bar.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                Log.Error("update download: " + ex.Message);
                status.Text = L.F("update.failed", ex.Message);
                d.PrimaryButtonText = L.T("update.now");
                d.IsPrimaryButtonEnabled = true;
            }
        };
        // Closing during a download cancels it, and Download then throws
        // OperationCanceledException.
        d.CloseButtonClick += (_, _) => cts?.Cancel();
        await Dialogs.ShowAsync(d);
        // However the dialog ended, an unfinished download is stopped, while cts stays null if no
        // download ever started.
        cts?.Cancel();
    }

    /// Fire the downloaded setup, mark the version, quit.
    public static void InstallAndQuit(MainWindow w, string setup)
    {
        // The setup path is started through the shell with fixed silent-install arguments.
        Process.Start(new ProcessStartInfo(setup, "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1") { UseShellExecute = true });
        Settings.Current.UpdatedFrom = AccountService.AppVersion;   // the new process says "updated"
        // Saved before quitting so the next launch reads it in ShowUpdatedToast.
        Settings.Save();
        w.QuitForUpdate();
    }

    /// <summary>
    /// Example: 5,242,880 bytes divided by 1024×1024 gives "5.0 MB".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0") + " MB";

    /// Stream the setup to %TEMP%, then SHA-256 it and compare; returns the path.
    internal static async Task<string> Download(UpdateInfo u, CancellationToken ct,
                                                Action<long, long, double> progress)
    {
        var url = u.FileUrl.Length > 0 ? u.FileUrl : "https://pdf.example/download/windows";
        // GetFileName strips any directory part of the published name, so the file always lands
        // directly in the temp folder.
        var name = u.FileName.Length > 0 ? Path.GetFileName(u.FileName)
                                         : "RALROVIA-Editor-Setup-" + u.Version + "-x64.exe";
        var target = Path.Combine(Path.GetTempPath(), name);
        // The .part file is what makes a resume possible: download, get interrupted (sleep, network),
        // come back later — the checksum is computed over the whole file afterwards, so an appended
        // resume is covered too.
        var part = target + ".part";
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RALROVIA-Editor-Windows/" + AccountService.AppVersion);
        // Bytes already on disk from an earlier attempt decide whether to resume.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks for everything from offset have to the end.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0;  // server ignored Range
        resp.EnsureSuccessStatusCode();
        // Example: a 4 MB part plus a 206 reply of 16 MB gives 20 MB, and without Content-Length
        // the published FileSize is used.
        long total = resp.Content.Headers.ContentLength is { } len ? len + have : u.FileSize; // 206's length is what's left — add the part back in
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        {
            // Append only when the server honoured the range, and Create otherwise truncates any
            // stale part.
            await using var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                                 FileAccess.Write, FileShare.None, 1 << 16, true);
            var buf = new byte[1 << 16];
            long got = have;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastReport = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                got += n;
                // The last chunk may arrive within the 150 ms window, so the final progress call
                // can show less than the full size.
                if (sw.ElapsedMilliseconds - lastReport > 150)
                {                                  // throttle UI updates
                    lastReport = sw.ElapsedMilliseconds;
                    var speed = (got - have) / Math.Max(0.001, sw.Elapsed.TotalSeconds);  // THIS session's bytes, not the resumed prefix
                    // Progress is posted to the UI queue because labels and bar can't be touched
                    // from here, and nothing is reported while UiQueue is null.
                    App.UiQueue?.TryEnqueue(() => progress(got, total, speed));
                }
            }
        }
        string hash;
        await using (var f = File.OpenRead(part))
        {
            // The hash covers the whole .part, resumed prefix included, as uppercase hex.
            hash = Convert.ToHexString(await SHA256.HashDataAsync(f, ct));
        }
        // With no published hash the check is skipped and the file is accepted.
        if (!string.IsNullOrWhiteSpace(u.Sha256) &&
            !hash.Equals(u.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Deleting the part makes the next attempt download from scratch instead of resuming
            // bad data.
            File.Delete(part);
            throw new InvalidDataException("sha256");
        }
        if (File.Exists(target)) File.Delete(target);         // overwritten only now
        File.Move(part, target);                // checked above — a mismatch never gets here
        return target;
    }

    /// "Updated to X" once per version on first launch after an update.
    public static void ShowUpdatedToast(MainWindow w)
    {
        var s = Settings.Current;
        if (s.UpdatedFrom.Length > 0 && s.UpdatedFrom != AccountService.AppVersion)
        {
            w.Toast(L.F("update.done", AccountService.AppVersion), InfoBarSeverity.Success);
            s.UpdatedFrom = ""; Settings.Save();
        }
        else if (s.UpdatedFrom == AccountService.AppVersion) { s.UpdatedFrom = ""; Settings.Save(); }
    }
}
