using RalroVia.App.Account;
using RalroVia.App.View;

using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    // ── Licence ──────────────────────────────────────────────────────────

    /// <summary>The features that unlock the thing the user tried first, cheapest edition first.</summary>
    private static IEnumerable<string> HighlightsFor(Core.Account.Edition e, string commandId)
    {
        var list = Highlights[e].ToList();
        // Put the relevant line first so the dialog answers the question that was asked.
        string? want = commandId switch
        {
            _ when commandId.StartsWith("marks.") || commandId.StartsWith("pages.") => e == Core.Account.Edition.Standard ? "hl.std.marks" : null,
            _ when commandId.StartsWith("export.") || commandId.StartsWith("convert.") => e == Core.Account.Edition.Standard ? "hl.std.export" : null,
            _ when commandId.StartsWith("ocr.") => "hl.pro.ocr",
            _ when commandId.StartsWith("redact.") || commandId == "tool.redact" => "hl.pro.redact",
            _ when commandId.StartsWith("sign.") => "hl.pro.sign",
            _ => null,
        };
        // The feature is moved only if it is actually in this edition's list. For example,
        // "ocr.run" against Standard leaves the order unchanged.
        if (want is not null && list.Remove(want)) list.Insert(0, want);
        // Keys are translated only after reordering, because the match is made on the untranslated
        // key.
        return list.Select(L.T);
    }

    private static HyperlinkButton Link(string text, Action a)
    {
        var b = new HyperlinkButton { Content = text, Padding = new(2, 1, 2, 1), IsTabStop = false };
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>Licence endpoints answer with {"error": ...} and a meaningful status. A readable server message is
    /// shown as is; otherwise say the likeliest thing for the status rather than "NotFound".</summary>
    private async Task ShowLicenceError(string title, Exception e)
    {
        // A server message is shown only if it reads like a sentence: it has lower case and a
        // space, and does not mention "Exception". Other messages fall through to a text chosen by
        // the status code.
        string text = e is Account.ApiException { Error.Length: > 0 } ae && !ae.Error.Contains("Exception") && ae.Error.Any(char.IsLower) && ae.Error.Contains(' ') ? ae.Error
            : e is Account.ApiException { Status: System.Net.HttpStatusCode.NotFound } ? L.T("licerr.unknown")
            : e is Account.ApiException { Status: System.Net.HttpStatusCode.Conflict } ? L.T("licerr.full")
            : e is Account.ApiException { Status: System.Net.HttpStatusCode.Forbidden } ? L.T("licerr.revoked")
            : L.T("licerr.offline");
        // The raw status and server text stay available through the copy link, even when the
        // friendly text replaced them above.
        string codeDetails = e is Account.ApiException a ? $"{(int)a.Status} {a.Status}: {a.Error}" : $"{e.GetType().Name}: {e.Message}";
        var panel = Ui.Col(10, Hero("plain", title, text),
            Link(L.T("licerr.copy"), () => { var p = new DataPackage(); p.SetText(codeDetails); Clipboard.SetContent(p); }));
        panel.MaxWidth = 460;
        await Dialogs.ShowAsync(Dialogs.Make("", panel, "", null, L.T("ui.ok")));
    }

    /// <summary>Shown when a feature is used without a licence covering it. Offers key entry and the cloud
    /// sign-in, and says nothing gets watermarked.</summary>
    public async Task UnlockDialog(string commandId)
    {
        var need = Core.Account.FeatureGate.Required(commandId);
        string label = _reg.TryGet(commandId, out var cd) ? cd.Label : commandId; // no leading marker — the hero says "uses a feature"
        var panel = new StackPanel { Spacing = 12, Width = 460 };
        panel.Children.Add(Hero("key", L.F("unlock.headline", EditionName(need)),
            L.F("unlock.body." + need.ToString().ToLowerInvariant(), label), 72));
        var list = Ui.Col(6);
        foreach (var h in HighlightsFor(need, commandId)) list.Children.Add(Ui.Check(h));
        panel.Children.Add(Ui.Card(Ui.Col(10,
            list,
            Ui.Text(Price(need), color: need == Core.Account.Edition.Pro ? "Pro" : "OnPrimaryContainer", bold: true)),
            need == Core.Account.Edition.Pro ? "ProContainer" : "PrimaryContainer"));
        // The dialog is declared before the links that hide it; the lambdas run only on click,
        // after it has been assigned.
        ContentDialog? dlg = null;
        panel.Children.Add(Ui.Row(4,
            Ui.Text(L.T("unlock.bought"), 12.5, color: "TextMuted"),
            Link(L.T("unlock.key"), () => { dlg!.Hide(); _ = EnterKey(); }),
            Ui.Text("·", 12.5, color: "TextMuted"),
            Link(L.T("unlock.signin"), () => { dlg!.Hide(); _ = SignInForLicence(); })));
        panel.Children.Add(Ui.Text("✓ " + L.T("unlock.nomarks"), 12, color: "TextMuted", wrap: TextWrapping.Wrap));
        dlg = Dialogs.Make("", panel, L.F("unlock.see", EditionName(need)), null, L.T("unlock.notnow"));
        // Only the primary button opens the purchase page; closing or "not now" does nothing.
        if (await Dialogs.ShowAsync(dlg) == ContentDialogResult.Primary) await Open(BuyUrl);
    }

    /// <summary>Accepts the key with or without dashes and upper/lower case, spaces included — people copy
    /// from e-mail. An unparseable key goes to the server unchanged; it says so rather than silently
    /// "activating" a string the Worker will reject.</summary>
    public static string NormalizeKey(string raw)
    {
        string n = new(raw.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Only an input that is letters and digits after stripping, starts with the product prefix
        // and has exactly 29 characters is re-dashed. Anything else comes back trimmed and
        // upper-cased so the server can give its own verdict.
        return n.StartsWith("RALROVIA") && n.Length == 29 ? $"RALROVIA-{n[8]}-{string.Join("-", Enumerable.Range(0, 4).Select(i => n.Substring(9 + i * 5, 5)))}" : raw.Trim().ToUpperInvariant();
    }

    /// <summary>Key entry, live-validated against the key format — spaces and lower case are normalised away.</summary>
    private async Task EnterKey()
    {
        var box = new TextBox { PlaceholderText = "RALROVIA-P-XXXXX-XXXXX-XXXXX-XXXXX", Width = 400, FontFamily = new("Consolas") };
        var err = Ui.Text("", 12, "Danger", wrap: TextWrapping.Wrap); err.Visibility = Visibility.Collapsed;
        var panel = Ui.Col(10, Hero("key", L.T("unlock.key"), L.T("licence.key.text")), box, err);
        var dlg = Dialogs.Make("", panel, L.T("licence.activate"), null, L.T("ui.cancel"));
        dlg.IsPrimaryButtonEnabled = false;
        box.TextChanged += (_, _) =>
        {
            // The key is checked after normalising, so pasted spaces, lower case or missing dashes
            // do not disable the button.
            bool ok = KeyFormat.IsMatch(NormalizeKey(box.Text));
            dlg.IsPrimaryButtonEnabled = ok;
            // The format error stays hidden until at least 20 characters are typed, so it does not
            // flash while the user is still typing.
            err.Visibility = !ok && box.Text.Trim().Length >= 20 ? Visibility.Visible : Visibility.Collapsed;
            err.Text = L.T("licence.key.format");
        };
        if (await Dialogs.ShowAsync(dlg) != ContentDialogResult.Primary) return;
        string key = NormalizeKey(box.Text);
        // The edition is captured before activating so the confirmation card can be given the
        // state it started from.
        var before = Edition;
        try { await _w.Busy(L.T("licence.activating"), async () => { await Account.Licence.Activate(key); return true; }); await ActivatedCard(before); }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { await ShowLicenceError(L.T("unlock.key"), e); }
    }

    /// <summary>Confirms the activation and lists what the active edition unlocks.</summary>
    private async Task ActivatedCard(Core.Account.Edition before)
    {
        var now = Edition;
        var col = new StackPanel { Spacing = 12, Width = 440 };
        col.Children.Add(Hero("thumbs", "✓ " + L.F("licence.active.title", EditionName(now)), L.T("licence.active.text")));
        var list = Ui.Col(6);
        // Free is excluded and editions up to the current one are included, so Professional lists
        // the Standard features too.
        foreach (var e in new[] { Core.Account.Edition.Standard, Core.Account.Edition.Pro }.Where(x => x != Core.Account.Edition.Free && x <= now))
            foreach (var h in Highlights[e]) list.Children.Add(Ui.Check(L.T(h)));
        // With nothing listed, the empty card is left out instead of showing an empty box.
        if (list.Children.Count > 0) col.Children.Add(Ui.Card(list, "PrimaryContainer"));
        await Dialogs.ShowAsync(Dialogs.Make("", col, L.T("licence.active.go"), null, null));
    }

    /// <summary>Signs in if needed, then fetches and activates the account's licence.</summary>
    private async Task SignInForLicence()
    {
        // The user may cancel sign-in, so the e-mail is checked again after the dialog instead of
        // assuming it succeeded.
        if (Account.SignedInEmail is null) await SignInDialog();
        if (Account.SignedInEmail is null) return;
        var before = Edition;
        // Null asks for the signed-in account's licence rather than a typed key.
        try { await _w.Busy(L.T("licence.activating"), async () => { await Account.Licence.Activate(null); return true; }); await ActivatedCard(before); }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { await ShowLicenceError(L.T("unlock.signin"), e); }
    }

    /// <summary>"Licence no longer valid" with a way out: renew on the website, or use another key.</summary>
    private async Task LicenceLostDialog(bool company)
    {
        var col = new StackPanel { Spacing = 12, Width = 460 };
        col.Children.Add(Hero("wave", L.T("licence.lost.title"), L.T("licence.lost.text")));
        var r = await Dialogs.ShowAsync(Dialogs.Make("", col,
            L.T(company ? "licence.lost.company" : "licence.lost.renew"), L.T("unlock.key"), L.T("ui.ok")));
        if (r == ContentDialogResult.Primary) await Open(company ? CompanyPlanUrl : BuyUrl);
        else if (r == ContentDialogResult.Secondary) await EnterKey();
    }

    /// <summary>What you have / what stops / what runs out, and the ways to manage it — on any edition; for a
    /// free build it shows the two unlock options instead of a licence.</summary>
    private async Task LicenceDialog()
    {
        var lic = Account.Licence;
        var info = lic.Info;            // metadata from the last validation — shown with what's on the chip
        var payload = lic.Payload;      // the verified licence file
        var ed = lic.Edition;
        // The verified licence file takes precedence over the last server metadata for the
        // maintenance date.
        var until = payload?.MaintenanceUntil
            ?? info?.MaintenanceUntil;
        // Assigned at the end so the buttons built below can close this dialog before opening
        // another one.
        ContentDialog? dlg = null;

        var col = new StackPanel { Spacing = 14, Width = 580 };
        var head = Ui.Col(6, Ui.Text("RALROVIA Editor", 13, color: "TextMuted"),
            Ui.Text(EditionName(ed), 28, color: ed == Core.Account.Edition.Pro ? "Pro" : ed == Core.Account.Edition.Standard ? "Accent" : "Text", bold: true));
        head.Children.Add(ed == Core.Account.Edition.Free ? Ui.Chip(L.T("licence.chip.free"), "PrimaryContainer", "OnPrimaryContainer")
            : Ui.Chip(until is null ? L.T("licence.chip.activeplain") : L.F("licence.chip.active", until.Value.ToLocalTime().ToString("dd.MM.yyyy")), "PrimaryContainer", "Success"));
        var summary = Ui.Grid("auto,*", "auto"); summary.ColumnSpacing = 18;
        summary.Children.Add(Ui.At(Ui.Mascot(ed == Core.Account.Edition.Free ? "wave" : "thumbs", 80), 0));
        head.VerticalAlignment = VerticalAlignment.Center;
        summary.Children.Add(Ui.At(head, 1));
        col.Children.Add(Ui.Card(summary, ed == Core.Account.Edition.Pro ? "ProContainer" : "MascotBg"));

        if (ed == Core.Account.Edition.Free)
        {
            col.Children.Add(Ui.Text(L.T("licence.free.text"), color: "Text", wrap: TextWrapping.Wrap));
            var cmp = Ui.Grid("*,*", "auto"); cmp.ColumnSpacing = 10;
            cmp.Children.Add(Ui.At(CompareCard(Core.Account.Edition.Standard), 0));
            cmp.Children.Add(Ui.At(CompareCard(Core.Account.Edition.Pro), 1));
            col.Children.Add(cmp);
            col.Children.Add(Ui.Row(10, Ui.Button(L.T("licence.upgrade"), () => Open(BuyUrl), primary: true),
                Ui.Button(L.T("unlock.key"), () => { dlg!.Hide(); _ = EnterKey(); })));
            if (Account.SignedInEmail is null) col.Children.Add(Link(L.T("unlock.signin"), () => { dlg!.Hide(); _ = SignInForLicence(); }));
        }
        else
        {
            // Six auto rows match the most Row calls below; r advances only for the rows actually
            // added.
            var rows = Ui.Grid("170,*", string.Join(",", Enumerable.Repeat("auto", 6)));
            rows.RowSpacing = 6;
            int r = 0;
            if (info?.Key4.Length > 0) Row(L.T("licence.key4"), "RALROVIA-…-" + info.Key4);
            if (info?.Company is { Length: > 0 } co) Row(L.T("licence.company"), L.T("licence.company.plan"));
            // Total device slots are seats times devices per seat. A devices value of 0 counts as
            // 1, so 3 seats with 0 gives 3.
            if (info is not null) Row(L.T("licence.seats"), L.F("licence.seats.value", info.Used, info.Seats * Math.Max(1, info.Devices), info.Seats));
            if (info?.Email is { Length: > 0 }) Row(L.T("licence.email"), info.Email);
            // Each entry of the sources array is looked up as a translation key suffix.
            if (Account.Entitlements?["sources"] is JsonArray src && src.Count > 0) Row(L.T("licence.sources"), string.Join(", ", src.Select(s => L.T("licence.source." + (string)s!))));
            col.Children.Add(rows);
            void Row(string l, string v) { rows.Children.Add(Ui.At(Ui.Text(l, 12, color: "TextMuted"), 0, r)); rows.Children.Add(Ui.At(Ui.Text(v, 12, color: "Text", wrap: TextWrapping.Wrap), 1, r)); r++; }
            // "Runs out" is a status (neutral card), renewing it is an action — a filled success button next to
            // "Activated" / "Renew" / "Active" read like three headings at once.
            if (until is not null && until.Value - DateTimeOffset.UtcNow < TimeSpan.FromDays(60))
                col.Children.Add(Ui.Card(Ui.Row(12, Ui.Text(L.F("licence.renew.text", until.Value.ToLocalTime().ToString("dd.MM.yyyy")), 12.5, "OnPrimaryContainer", wrap: TextWrapping.Wrap), Ui.Button(L.T("licence.renew"), () => Open(AccountUrl), primary: true)), "PrimaryContainer", 12));

            // Separate from the licence itself: diagnostics and device management. Opened closed — it is
            // troubleshooting material, not a status.
            var adv = Ui.Col(6);
            if (payload is not null) adv.Children.Add(Ui.Text(L.F("licence.offline.line", payload.ValidUntil.ToLocalTime().ToString("dd.MM.yyyy")), 12, color: "TextMuted", wrap: TextWrapping.Wrap));
            adv.Children.Add(Ui.Text(L.T("licence.device") + ": " + RalroVia.App.Account.LicenceService.DeviceName, 12, color: "TextMuted"));
            // Device listing needs an account. A failed lookup is only logged, so the dialog still
            // opens.
            if (Account.SignedInEmail is not null)
                try
                {
                    foreach (var (_, devices) in await lic.Mine())
                        foreach (var d in devices)
                            adv.Children.Add(Ui.Text("• " + d.Name + (d.LastSeen is { } t ? "  (" + t.ToLocalTime().ToString("g") + ")" : ""), 12));
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException) { Log.Error("licence mine: " + e.Message); }
            // Releases this computer's seat; the link then says whether that worked.
            if (!string.IsNullOrEmpty(Settings.Current.LicenceToken))
            {
                var rel = new HyperlinkButton { Content = Ui.Text(L.T("licence.release"), 12.5, "Danger"), Padding = new(0, 4, 0, 2) };
                rel.Click += async (_, _) =>
                {
                    // On failure, the text explains why: no licence info means the server could
                    // not be reached, and named metering means the seat is bound to a person
                    // rather than this device.
                    var status = await lic.ReleaseAsync() ? L.T("licence.released")
                        : lic.Info is null ? L.T("licence.released.unreachable")
                        : lic.Info.Metering == "named" ? L.T("licence.released.named")
                        : L.T("licence.released.failed");
                    // The link is disabled after one attempt so a release is not repeated.
                    rel.IsEnabled = false; rel.Content = Ui.Text(status, 12.5, "Success", wrap: TextWrapping.Wrap);
                };
                adv.Children.Add(rel);
            }
            col.Children.Add(new Expander { Header = L.T("licence.advanced"), Content = adv, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left });
        }
        col.Children.Add(Ui.Text("✓ " + L.T("unlock.nomarks"), 12, color: "TextMuted", wrap: TextWrapping.Wrap));
        // Wrapped in a scroll viewer capped at 640 because the advanced section and device list
        // can grow.
        dlg = Dialogs.Make("", new ScrollViewer { Content = col, MaxHeight = 640, Padding = new(0, 0, 8, 0) }, "", null, L.T("ui.close"));
        await Dialogs.ShowAsync(dlg);

        FrameworkElement CompareCard(Core.Account.Edition e)
        {
            var list = Ui.Col(4);
            foreach (var h in Highlights[e]) list.Children.Add(Ui.Check(L.T(h), 12.5));
            return Ui.Card(Ui.Col(6, Ui.Text(EditionName(e), color: e == Core.Account.Edition.Pro ? "Pro" : "Accent", bold: true), list), "SurfaceNeutral");
        }
    }

    private void RegisterLinks()
    {
        // Both commands are available only while the document can be modified.
        Add("links.urls", "link-urls", () => LinkUrls(), enabled: () => CanModify, scope: KeyScope.Document);
        Add("links.removeweb", "unlink", () => RemoveWebLinks(), enabled: () => CanModify, scope: KeyScope.Document);
    }

    private async Task AddLinkAt(DocumentView v, int page, RectD rect)
    {
        Tools.Done("tool.link");
        // Rectangles under 2 units in either direction are treated as a stray click and add no
        // link.
        if (rect.W < 2 || rect.H < 2) return;
        var vals = await new FormDialog("link", L.T("cmd.tool.link"))
            .Radio("kind", L.T("link.target"), [("url", L.T("link.url")), ("page", L.T("link.page"))], "url")
            .Text("url", L.T("link.url"), "https://")
            .Number("page", L.T("link.page"), v.CurrentPage + 1, 1, v.PageCount)
            .Check("visible", L.T("link.visible"), false).ShowAsync();
        if (vals is null) return;
        bool isUrl = vals.S("kind") == "url"; string url = vals.S("url").Trim();
        // Only absolute URIs are accepted, so a relative path or the bare prefix with nothing
        // valid after it is refused before editing.
        if (isUrl && !Uri.TryCreate(url, UriKind.Absolute, out _)) { await Dialogs.Message(L.T("err.title"), L.T("dlg.url.invalid")); return; }
        // A URL link passes page -1, and a page link passes an empty URL. The page is converted
        // from the one-based form value to zero-based.
        await Edit(L.T("cmd.tool.link"), b => Links.Add(b, page, rect, isUrl ? url : "", isUrl ? -1 : vals.I("page") - 1, visible: vals.B("visible")), ChangeInfo.ForAnnots(page));
    }
}
