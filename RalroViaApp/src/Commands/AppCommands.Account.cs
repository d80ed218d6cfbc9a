/*
 * Part of the command class that wires comment-style presets, the signed-in account, the company
 * block and signature, the message inbox with support threads, and sharing a document by email.
 * RegisterCompany adds the commands and a picker tool, and each command opens a dialog that calls
 * the Account service and reports failures in a message box instead of throwing. The lazily drawn
 * company block is cached in _companyBlock, which NextCompanyBlock and PlaceCompanyBlock fill on
 * demand and any Account.Changed event clears. Most flows loop or chain dialogs, for example
 * sign-in into the company step, or the inbox into a thread or the contact form.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Account;
using RalroVia.App.Features;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Account;
using RalroVia.Core.Annotations;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

/// <summary>Comment styles, the account, the company block and signature, and the inbox.</summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>
    /// Edits the stored style of each comment tool in one dialog. Values are persisted through
    /// CommentStyles whenever the tool selection changes and again on the primary button, so tools
    /// edited before switching stay saved even if the dialog is then cancelled.
    /// </summary>
    private async Task StylesDialog()
    {
        // The preset tool is chosen first, then its stored properties are edited. Switching
        // the dropdown reloads that tool's configuration without leaving the dialog.
        var tools = CommentStyles.Tools.ToList();
        // The items are localized labels in the same order as tools, so SelectedIndex doubles as
        // an index into tools.
        var list = new ComboBox
        {
            Width = 300,
            ItemsSource = tools.Select(t => L.T("cmd." + t)).ToList(),
            SelectedIndex = 0
        };
        FormDialog f = new("styles-ui", L.T("cmd.comments.styles"));
        var color = new ColorPicker { IsAlphaEnabled = false, IsMoreButtonVisible = false, Width = 300 };
        var fill = new CheckBox { Content = L.T("fmt.fill") };
        NumberBox width = new() { Minimum = 0, Maximum = 30, SmallChange = 0.5, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // The slider shows opacity while the store keeps transparency as 100 minus it: opacity 80
        // is saved as transparency 20. The minimum of 5 keeps a style from becoming fully
        // invisible.
        var opacity = new Slider { Minimum = 5, Maximum = 100, Width = 220 };
        NumberBox font = new() { Minimum = 4, Maximum = 144, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // Index of the tool whose values the form currently shows; it starts at 0 to match the
        // initial SelectedIndex.
        int last = 0;
        list.SelectionChanged += (_, _) =>
        {
            // Store what the form currently holds into the previous tool, then load the selection.
            if (last >= 0 && last < tools.Count)
            {
                // Runs before last is updated, so the form's values go to the tool being left, not
                // the one just picked.
                CommentStyles.Save(tools[last], color.Color.ToString(), fill.IsChecked ?? false,
                    width.Value, 100.0 - opacity.Value, font.Value);
            }
            // SelectedIndex can be -1; Fill then returns early and the form keeps its previous
            // values.
            last = list.SelectedIndex;
            Fill();
        };

        // Loads the stored style of tools[last] into the controls.
        void Fill()
        {
            if (last < 0 || last >= tools.Count)
            {
                return;
            }
            var s = CommentStyles.Load(tools[last]);
            color.Color = Theme.Parse(s.Color);
            fill.IsChecked = s.Fill;
            // A stored width of zero or less falls back to the tool's default line width from
            // DefaultAppearance.
            width.Value = s.Width <= 0 ? RalroVia.Core.Content.DefaultAppearance.LineWidth(tools[last]) : s.Width;
            opacity.Value = 100 - s.Transparency;
            font.Value = s.FontSize;
        }
        // Fills the form for the first tool before the dialog is shown.
        Fill();
        f.Custom(L.T("styles.tool"), list)
         .Custom(L.T("fmt.color"), color)
         .Custom("", fill)
         .Custom(L.T("fmt.width"), width)
         .Custom(L.T("fmt.opacity"), opacity)
         .Custom(L.T("fmt.fontsize"), font);
        // Restores the default colours: every palette entry is saved filled, with its default line
        // width and transparency 0.
        Button reset = Ui.Button(L.T("styles.reset"), () =>
        {
            List<(string, RalroVia.Core.Content.Rgb)> palette =
            [
                ("tool.highlight", RalroVia.Core.Content.DefaultAppearance.Highlight),
                ("tool.underline", RalroVia.Core.Content.DefaultAppearance.Markup),
                ("tool.strikeout", RalroVia.Core.Content.DefaultAppearance.Markup),
                ("tool.squiggly", RalroVia.Core.Content.DefaultAppearance.Markup),
                ("tool.squiggly", RalroVia.Core.Content.DefaultAppearance.Markup)
            ];
            foreach ((string tool, RalroVia.Core.Content.Rgb c) in palette)
            {
                // Hex turns the Rgb into the colour string that Theme.Parse reads back in Fill.
                CommentStyles.Save(tool, Hex(c), true, RalroVia.Core.Content.DefaultAppearance.LineWidth(tool), 0);
            }
            // Underline must not be filled or tinted.
            CommentStyles.Save("tool.underline", Hex(RalroVia.Core.Content.DefaultAppearance.Markup), false, 1, 0);
            // Reloads the visible tool so the form reflects the values just reset. Unlike Fill,
            // this assigns the stored width as it is.
            if (last >= 0 && last < tools.Count)
            {
                var s = CommentStyles.Load(tools[last]);
                color.Color = Theme.Parse(s.Color);
                fill.IsChecked = s.Fill;
                width.Value = s.Width;
                opacity.Value = 100 - s.Transparency;
                font.Value = s.FontSize;
            }
        });
        f.Custom("", reset);
        // Only the primary result saves the tool that is selected at that moment; earlier tools
        // were already saved on switching.
        if (await f.ShowAsync() is { } v)
        {
            int i = list.SelectedIndex;
            if (i >= 0)
            {
                CommentStyles.Save(tools[i], color.Color.ToString(), fill.IsChecked == true,
                    width.Value, 100.0 - opacity.Value, font.Value);
            }
        }
    }

    // ------------------------------------------------------------------ account, signature, company block

    private async Task Snapshot(DocumentView v, int page, RectD pdf)
    {
        // Shows a modal busy indicator that the finally block always closes, even when the request
        // or the rendering throws.
        await RalroVia.App.WorkIndicator.ModalOpen(_w, L.T("redact.snapshotting"));
        try
        {
            using PdfiumDocument visual = PdfiumDocument.Open(await v.Session.ExportBytesAsync());
            // Renders the current document state, with unsaved edits exported from the session, at
            // 144 DPI on the Pdfium thread.
            RenderedBitmap shot = await PdfiumThread.Run(() => visual.RenderPageAtDpi(page, 144));
            byte[] png = RalroVia.Core.Content.ImageXObject.Png(shot.Pixels, shot.Width, shot.Height);
            ByteArrayContent content = new(png);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            using MultipartFormDataContent form = new();
            // The form sends the document's file name (or display name if it has no path), a
            // 1-based page number and the PNG snapshot.
            form.Add(new StringContent(Path.GetFileName(v.Session.FilePath ?? v.Session.DisplayName)), "file");
            form.Add(new StringContent((page + 1).ToString()), "page");
            form.Add(content, "snapshot", "snapshot.png");
            HttpResponseMessage r = await Account.Send(HttpMethod.Post, AccountService.Base + "/users/me/redactions/snapshot", form);
            string body = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode)
            {
                // If the error body carries a reason, a localized text keyed by that reason is
                // used, otherwise the generic API error text; the caller handles the thrown
                // ApiException.
                throw new ApiException(r.StatusCode,
                    RedactionModels.Err(body) is { Reason.Length: > 0 } e
                        ? L.T($"redact.snapshot.blocked.{e.Reason}")
                        : ApiErrorCode(body, r.StatusCode));
            }
            // The returned PDF is written into the session temp folder under a name built from the
            // source session id and a fresh id, so repeated snapshots do not overwrite each other.
            string file = System.IO.Path.Combine(AppPaths.TempSession!,
                $"{v.Session.Id}-redact-{PdfSession.NewSessionId()}.pdf");
            byte[] bytes = Convert.FromBase64String(RedactionModels.File(body)!.Data);
            await File.WriteAllBytesAsync(file, bytes);
            // Registers the file with the current tab as a temp file, then opens it in a new tab
            // with the Redaction role in the same folder.
            Tab?.AddTemp(file);
            await _w.Tabs.AddTab(PdfSession.FromDisk(file), Tab?.Folder, TabRole.Redaction);
        }
        finally
        {
            await RalroVia.App.WorkIndicator.ModalClose(_w);
        }
    }

    /// <summary>
    /// Registers the account, company, inbox, contact and share commands. The enabled predicates
    /// keep company actions unavailable until the account is signed in or in company mode.
    /// </summary>
    private void RegisterCompany()
    {
        Add("company.account", "account", () => AccountDialog(), null, null, null, false, null, false, false, KeyScope.Document, "anmelden talmerio id konto firma login", false);
        Add("company.refresh", "update", async () =>
        {
            await Account.RefreshCompany();
            _w.Toast(Account.CompanyMode ? L.T("company.refreshed") : L.T("company.none"), InfoBarSeverity.Success);
        }, enabled: () => Account.SignedInEmail != null, needsDoc: false);
        Add("company.signout", "signout", () => SignOutDialog(), enabled: () => Account.SignedInEmail != null, needsDoc: false);
        // Needs an editable document and company mode; the command itself only arms the block
        // tool.
        Add("company.block", "stamp-company", () => PlaceCompanyBlock(), enabled: () => CanModify && Account.CompanyMode, needsEdit: true);
        // The block is drawn again from the company data when it is next placed.
        Account.Changed += () => _companyBlock = null;
        Add("company.signature", "place-signature", () => CompanySignatureDialog(), enabled: () => Account.CompanyMode, needsDoc: false);
        // The same InboxDialog handler is registered under two command ids, so both entries open
        // one inbox.
        Add("company.messages", "messages", () => InboxDialog(), null, null, null, false, null, false, false, KeyScope.Document, "");
        // The same inbox opens from the Help menu.
        Add("help.messages", "messages", () => InboxDialog(), null, null, null, false, null, false, false, KeyScope.Document, "");
        Add("help.contact", "contact-dev", () => ContactDialog(), null, null, null, false, null, false, false, KeyScope.Document, "problem melden fehler feedback idee kontakt");
        Add("share.email", "email", () => EmailDocument(), "Ctrl+Shift+E", needsEdit: true, keywords: "mail senden");
        Add("share.link", "share-link", () => ShareLinkDialog(), null, null, null, false, null, false, true, KeyScope.Document, "link teilen freigeben", false);
        Add("share.mylinks", "share-link", () => MyLinksDialog(), needsDoc: false);
        // Toolbar button for placing a company block: registered as a picker tool so it behaves
        // like the other annotation buttons and appears in the configurable toolbar.
        Tools.Register("tool.companyblock", () => new ClickTool("tool.companyblock", this, "stamp", NextCompanyBlock), true);
    }

    /// <summary>
    /// While signed out this is a sign-in entry point; while signed in it shows the account and
    /// company details with refresh, data deletion and sign-out.
    /// </summary>
    private async Task AccountDialog()
    {
        if (Account.SignedInEmail == null)
        {
            // Signed out. Sign-out and "delete my data" are offered while signed in only;
            // deletion without account access cannot be confirmed.
            await SignInDialog();
            return;
        }
        // The name may be absent and then shows as empty text beside the email.
        StackPanel col = Ui.Col(8, Ui.Text(L.F("account.signedin", Account.SignedInName ?? "", Account.SignedInEmail), 13));
        CompanyData? c = Account.Company;
        if (c != null)
        {
            // The employee line joins only the non-empty name, title and department with commas.
            Employee e = c.Employee;
            col.Children.Add(Ui.Text(c.Company.Name, 15, "Text", Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping.NoWrap));
            void Row(string k, string v) => col.Children.Add(Ui.Text(k + ": " + v, 12.5));
            Row(L.T("account.employee"), string.Join(", ", new[] { e.Name, e.Title, e.Department }.Where(x => x.Length > 0)));
            // Three cases: a null prefix shows "no authority", an empty prefix shows the localized
            // general-authority text, and any other prefix is shown as it is.
            Row(L.T("account.authority"), e.AuthorityPrefix is { } ap ? (ap.Length > 0 ? ap : L.T("account.authority.gf")) : L.T("account.authority.none"));
            Row(L.T("account.verified"), e.Verified ? L.T("ui.yes") : L.T("account.notverified"));
            Row(L.T("account.signature"), L.T("account.sig." + e.SignatureStatus));
            // If the licence end has at least ten characters, they are parsed as a date and shown
            // as day.month.year; shorter values show the plan name instead.
            Row(L.T("account.licence"), c.LicenceUntil.Length >= 10 ? L.F("account.until", DateTime.Parse(c.LicenceUntil[..10]).ToString("dd.MM.yyyy")) : c.LicencePlan);
            if (c.LegalNotice.Length > 0)
            {
                col.Children.Add(Ui.Text(c.LegalNotice, 11.5, "TextMuted"));
            }
        }
        else
        {
            // Without company data, two known server error strings map to their own texts and any
            // other non-empty error maps to the "none" text.
            col.Children.Add(Ui.Text(Account.CompanyError.Length > 0
                ? L.T("company.err." + (Account.CompanyError == "licence ended" ? "licence" : Account.CompanyError == "employee disabled" ? "disabled" : "none"))
                : L.T("account.nocompany"), 12.5, "TextMuted"));
        }
        // Account actions, each reachable from the surface where its data appears.
        StackPanel actions = Ui.Row(8,
            Ui.Button(L.T("cmd.company.refresh"), async () =>
            {
                await Account.RefreshCompany();
                _w.Toast(Account.CompanyMode ? L.T("company.refreshed") : L.T("company.none"),
                    InfoBarSeverity.Informational);
            }),
            Ui.Button(L.T("account.deletedata"), async () => await DeleteDataDialog()));
        col.Children.Add(actions);
        col.Children.Add(Ui.Text(L.T("account.privacy"), 11, "TextMuted"));
        ContentDialog dlg = Dialogs.Make(L.T("cmd.company.account"),
            new ScrollViewer { Content = col, MaxHeight = 560 }, L.T("ui.close"), L.T("cmd.company.signout"));
        // The secondary button is sign-out and goes through its own confirmation.
        if (await Dialogs.ShowAsync(dlg) == ContentDialogResult.Secondary)
        {
            await SignOutDialog();
        }
    }

    /// <summary>Sign-in is a two-step wizard: email + password, then the company and
    /// employee chosen from the sign-in response.</summary>
    private async Task SignInDialog()
    {
        // Step 1: credentials, with retry on a wrong password.
        while (true)
        {
            // Prefills the last used email from settings; the dialog is rebuilt on every retry, so
            // the password field starts empty again.
            FormValues? v = await new FormDialog("signin", L.T("account.signin"))
                .Note(L.T("account.signin.text"))
                .Text("email", L.T("account.email"), Settings.Current.AccountEmail, false, null, false)
                .Secret("password", L.T("account.password"), "D")
                .ShowAsync();
            if (v == null)
            {
                return;
            }
            try
            {
                // The request runs behind the busy overlay with the trimmed email and the password
                // as typed.
                SignInResponse r = await _w.Busy(L.T("account.signingin"),
                    () => Account.SignInPassword(v.S("email").Trim(), v.S("password")));
                // The strength check runs only after a successful sign-in, and a score below 3
                // shows a hint without blocking anything.
                if (Account.Score(v.S("password")) < 3)
                {
                    await Dialogs.Message(L.T("ui.hint"), L.T("account.weakpassword"));
                }
                // The company and employee step uses the response of this sign-in; returning
                // afterwards ends the retry loop.
                await PickCompanyStep(r);
                return;
            }
            catch (ApiException e)
            {
                // No user enumeration: one message for every login failure.
                await Dialogs.Message(L.T("account.signin"), e.Message);
            }
            catch (HttpRequestException e)
            {
                // A network failure ends the wizard instead of asking again; only API errors loop
                // back to step 1.
                await Dialogs.Message(L.T("account.signin"), L.F("account.offline", e.Message));
                return;
            }
        }
    }

    /// <summary>
    /// Signs out after confirmation, then refreshes the window state so commands whose enabled
    /// predicates read the account update.
    /// </summary>
    private async Task SignOutDialog()
    {
        if (!await Dialogs.Confirm(L.T("cmd.company.signout"), L.T("account.signout.text"), L.T("cmd.company.signout")))
        {
            return;
        }
        await _w.Busy(L.T("account.signingout"), () => Account.SignOut());
        _w.RefreshState();
        _w.Toast(L.T("account.signedout"), InfoBarSeverity.Success);
    }

    /// <summary>Asks for confirmation, then deletes the user's server-side data, optionally
    /// together with the account.</summary>
    private async Task DeleteDataDialog()
    {
        // The checkbox, off by default, chooses whether the account itself is deleted along with
        // the data; its value is passed straight to DeleteMyData.
        FormDialog f = new FormDialog("deletedata", L.T("account.deletedata"))
            .Note(L.T("account.deletedata.text"))
            .Check("account", L.T("account.deletedata.account"), false);
        f.PrimaryText = L.T("ui.delete");
        FormValues? r = await f.ShowAsync();
        if (r == null)
        {
            return;
        }
        try
        {
            await _w.Busy(L.T("account.deleting"), () => Account.DeleteMyData(r.B("account")));
            _w.Toast(L.T("account.deleted"), InfoBarSeverity.Success);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            // Network, timeout and API errors all show the same offline text with the exception's
            // message.
            await Dialogs.Message(L.T("account.deletedata"), L.F("account.offline", e.Message));
        }
    }

    /// <summary>The stored company block PNG as an unplaced annotation.</summary>
    private Task<AnnotSpec?> NextCompanyBlock()
    {
        // Reuses the cached block, rendering it only when the cache is empty; a null render yields
        // no annotation.
        _companyBlock ??= RenderCompanyBlock();
        if (_companyBlock == null)
        {
            return Task.FromResult<AnnotSpec?>(null);
        }
        (int w, int h) = RalroVia.Core.Content.SignatureImages.Size(_companyBlock);
        // The stamp is always 230 units wide and its height keeps the image's aspect ratio: a
        // 460×200 image gives 230×100. Math.Max keeps a zero width from dividing by zero.
        const double width = 230;
        double height = width * h / Math.Max(1, w);
        return Task.FromResult<AnnotSpec?>(new AnnotSpec
        {
            Subtype = AnnotSubtype.Stamp,
            Rect = new RectD(0, 0, width, height),
            // The block, not its surroundings: a white (or black) backdrop around the company
            // letterhead makes it look as though the block were an attachment pasted on top.
            Image = _companyBlock,
            Color = RalroVia.Core.Content.Rgb.Black,
            Contents = L.T("company.block.contents"),
            Subject = L.T("cmd.company.block"),
            Author = Author,
            Name = "TALMERIO-CompanyBlock"
        });
    }

    /// <summary>
    /// Arms the company-block tool when a document view and tab exist and a block can be rendered.
    /// </summary>
    private async Task PlaceCompanyBlock()
    {
        if (View is null || Tab is null)
        {
            return;
        }
        _companyBlock ??= RenderCompanyBlock();
        if (_companyBlock == null)
        {
            // A missing block is reported here before the tool is selected.
            await Dialogs.Message(L.T("cmd.company.block"), L.T("company.noblock"));
            return;
        }
        // The company-block tool writes the block (see NextCompanyBlock) as a stamp where the page is clicked.
        Tools.Select("tool.companyblock");
    }

    /// <summary>Company signature onboarding and management. Stroke signatures are not
    /// offered here on purpose: placing drawn signatures is off until biometric data protection
    /// is decided.</summary>
    private async Task CompanySignatureDialog()
    {
        // Collects five PNG signature files and uploads them. The loop repeats only when the
        // server reports the set as incomplete.
        while (true)
        {
            FormDialog f = new("companysig", L.T("company.signature.title"));
            // Five file slots, keyed "0" to "4", each limited to .png.
            for (int i = 0; i < 5; i++)
            {
                f.File(i.ToString(), L.T("company.signature.file") + $" {i + 1}", [".png"]);
            }
            FormValues? v = await f.ShowAsync();
            if (v == null)
            {
                return;
            }
            var bmps = new List<Ui.Upload>();
            var png = new List<Ui.Upload>();
            for (int i = 0; i < 5; i++)
            {
                string path = v.S(i.ToString());
                // Empty slots are skipped, which leaves fewer than five uploads and ends the
                // dialog at the count check below.
                if (path.Length == 0) continue;
                try
                {
                    byte[] up = await Task.Run(() => File.ReadAllBytes(path));
                    // Checks the first bytes of the PNG signature; a file that fails stops
                    // collecting, and the dialog ends after the message.
                    if (up.Length < 8 || up[0] != 0x89 || up[1] != (byte)'P')
                    {
                        await Dialogs.Message(L.T("company.signature.title"), L.T("company.signature.needspng"));
                        break;
                    }
                    // Each signature is shrunk to fit 160×48, converted to a BMP for the first
                    // list and kept unchanged as PNG for the second.
                    byte[] n = await Task.Run(() => Downscale(up, 160, 48));
                    var (nw, nh) = RalroVia.Core.Content.SignatureImages.Size(n);
                    bmps.Add(new() { ContentType = "image/png", Bytes = PackageService.Bmp(n, nw, nh), FileName = $"signature-{i}.bmp" });
                    png.Add(new() { ContentType = "image/png", Bytes = up, FileName = $"signature-{i}.png" });
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    await Dialogs.Message(L.T("company.signature.title"), e.Message);
                    break;
                }
            }
            // Nothing is sent unless all five files were read and converted.
            if (bmps.Count != 5)
            {
                return;
            }
            try
            {
                await Account.SetCompanySignature(bmps, png);
                await Dialogs.Message(L.T("company.signature.title"), L.T("company.signature.saved"));
                return;
            }
            catch (ApiException e) when (e.Message == "incomplete")
            {
                await Dialogs.Message(L.T("company.signature.title"), L.T("company.signature.needfive"));
            }
            catch (ApiException e) when (e.Message == "frontmissing" || e.Message == "frontchanged")
            {
                // Front-page errors need a separate upload first, so the dialog ends with a
                // pointer to it.
                await Dialogs.Message(L.T("company.signature.frontspec"), L.T("frontpages.needupload"));
                return;
            }
            catch (HttpRequestException e)
            {
                await Dialogs.Message(L.T("company.signature.title"), L.F("account.offline", e.Message));
                return;
            }
        }
    }

    /// <summary>Shrinks a PNG so that it fits within the given width and height.</summary>
    private static byte[] Downscale(byte[] png, int maxW, int maxH)
    {
        using System.IO.MemoryStream src = new(png);
        using System.Drawing.Bitmap bmp = new(src);
        // The scale factor is capped at 1, so images are only shrunk: an 800×200 PNG gets min(0.2,
        // 0.24) = 0.2 and becomes 160×40.
        double f = Math.Min(1, Math.Min((double)maxW / bmp.Width, (double)maxH / bmp.Height));
        // Truncating the size can round down, and Math.Max keeps each side at least one pixel.
        int w = Math.Max(1, (int)(bmp.Width * f));
        int h = Math.Max(1, (int)(bmp.Height * f));
        using System.Drawing.Bitmap dst = new(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(dst))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Draws into a 32-bit ARGB bitmap, so transparency survives the PNG encoding.
            g.DrawImage(bmp, 0, 0, w, h);
        }
        using System.IO.MemoryStream o = new();
        dst.Save(o, System.Drawing.Imaging.ImageFormat.Png);
        return o.ToArray();
    }

    /// <summary>Inbox of messages and threads; read state is sent back.</summary>
    private async Task InboxDialog()
    {
        // Loads messages and threads in one call behind the busy overlay; any load failure ends
        // the dialog with a message.
        List<InboxMessage> msgs;
        List<ThreadInfo> threads;
        try
        {
            (msgs, threads) = await _w.Busy(L.T("inbox.loading"), () => Account.Inbox());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            await Dialogs.Message(L.T("cmd.help.messages"), L.F("account.offline", e.Message));
            return;
        }
        StackPanel col = Ui.Col(6);
        col.Children.Add(Ui.Text(L.T("inbox.messages"), 13.5, "Accent", Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping.NoWrap));
        if (msgs.Count == 0)
        {
            col.Children.Add(Ui.Text(L.T("inbox.nomessages"), 12, "TextMuted", null, TextWrapping.NoWrap));
        }
        foreach (InboxMessage m in msgs)
        {
            // Unread messages get a dot prefix and semibold title; times are shown in local time.
            StackPanel b = Ui.Col(2,
                Ui.Text((m.Read ? "" : "● ") + m.Title, 13, weight: m.Read ? null : Microsoft.UI.Text.FontWeights.SemiBold),
                Ui.Text(m.Body, 12),
                Ui.Text(m.At.LocalDateTime.ToString("dd.MM.yyyy HH:mm"), 11, "TextMuted", null, TextWrapping.NoWrap));
            if (m.CtaUrl != null)
            {
                // Copies the URL into a local so the button's closure keeps this message's link.
                string url = m.CtaUrl;
                b.Children.Add(Ui.Button(m.CtaLabel ?? L.T("ui.more"), () => OpenUri(url)));
            }
            col.Children.Add(new Border { Child = b, Padding = new Thickness(8), Background = Theme.Brush("Card"), CornerRadius = new CornerRadius(4) });
            if (!m.Read)
            {
                // Marks each unread message read on the server as soon as the list is built,
                // without waiting. The empty continuation observes any failure so it is dropped
                // silently.
                _ = Account.MarkRead(m.Id).ContinueWith(_ => { });
            }
        }
        col.Children.Add(Ui.Text(L.T("inbox.threads"), 13.5, "Accent", Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping.NoWrap));
        if (threads.Count == 0)
        {
            col.Children.Add(Ui.Text(L.T("inbox.nothreads"), 12, "TextMuted", null, TextWrapping.NoWrap));
        }
        // dlg is declared before the thread rows because their click handlers capture it; it is
        // assigned once the dialog exists.
        ContentDialog? dlg = null;
        string? open = null;
        foreach (ThreadInfo t in threads)
        {
            string id = t.Id;
            Button row = Ui.Flat(Ui.Col(0,
                Ui.Text((t.Unread ? "● " : "") + t.Title, 13),
                Ui.Text(L.T("thread.kind." + t.Kind) + " · " + L.T("thread.status." + t.Status) + " · " + t.UpdatedAt.LocalDateTime.ToString("dd.MM.yyyy"), 11, "TextMuted", null, TextWrapping.NoWrap)),
                () =>
                {
                    // Clicking a thread records its id and closes the inbox; the thread opens
                    // after ShowAsync returns, since only one ContentDialog can be shown at a
                    // time.
                    open = id;
                    dlg?.Hide();
                });
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(row);
        }
        ContentDialog main = Dialogs.Make(L.T("cmd.help.messages"),
            new ScrollViewer { Content = col, MaxHeight = 560, Width = 560 },
            L.T("ui.close"), L.T("cmd.help.contact"));
        dlg = main;
        ContentDialogResult r = await Dialogs.ShowAsync(main);
        // A chosen thread takes precedence over the secondary contact button.
        if (open != null)
        {
            await ThreadDialog(open);
        }
        else if (r == ContentDialogResult.Secondary)
        {
            await ContactDialog();
        }
    }

    /// <summary>A server thread: its messages and a new-message field.</summary>
    private async Task ThreadDialog(string id)
    {
        ThreadDetail d;
        try
        {
            // Only network failures are caught here; other exceptions reach the caller.
            d = await Account.Thread(id);
        }
        catch (HttpRequestException e)
        {
            await Dialogs.Message(L.T("cmd.help.messages"), L.F("account.offline", e.Message));
            return;
        }
        var f = new FormDialog("thread", d.Title).Note(L.T("thread.kind." + d.Kind) + " · " + L.T("thread.status." + d.Status));
        foreach (ThreadMessage m in d.Messages)
        {
            // A fixed author-kind string marks support replies; every other author is labelled as
            // the user.
            bool fromSupport = m.AuthorKind == "garranor";
            f.Custom((fromSupport ? L.T("thread.garranor") : L.T("thread.you")) + " · " + m.At.LocalDateTime.ToString("dd.MM.yyyy HH:mm"),
                Ui.Text(m.Body, 12.5));
        }
        // Replies are possible only in the open, answered and pending states; otherwise the form
        // has no reply field and no send button.
        bool open = d.Status is "open" or "answered" or "pending";
        if (open)
        {
            f.Text("msg", L.T("thread.reply"), "", true);
        }
        f.PrimaryText = L.T("thread.send");
        f.ShowPrimaryButton = open;
        if (await f.ShowAsync() is not { } r)
        {
            return;
        }
        // A blank or whitespace-only reply is not sent.
        if (open && r.S("msg").Trim().Length > 0)
        {
            try
            {
                await Account.Reply(id, r.S("msg").Trim());
            }
            catch (HttpRequestException e)
            {
                await Dialogs.Message(L.T("cmd.help.messages"), L.F("account.offline", e.Message));
            }
        }
    }

    /// <summary>Thread system: a kinded, statused thread with the diagnostic package opted in.</summary>
    private async Task ContactDialog()
    {
        // The diagnostic text is built once, shown in the form for review, and sent only if its
        // checkbox, on by default, stays ticked.
        string diag = AccountService.Diagnostics();
        // Logged-in users send from their account address without retyping it.
        FormDialog f = new FormDialog("contact", L.T("cmd.help.contact"))
            .Note(L.T("contact.text"))
            .Radio("kind", L.T("contact.kind"), [
                ("bug", L.T("thread.kind.bug")),
                ("idea", L.T("thread.kind.idea")),
                ("question", L.T("thread.kind.question")),
                ("message", L.T("thread.kind.message"))], "bug")
            .Text("title", L.T("contact.title"))
            .Text("body", L.T("contact.body"), "", true)
            .Text("contact", L.T("contact.email"), Account.SignedInEmail ?? Settings.Current.AccountEmail, false,
                L.T("contact.email.hint"), required: true)
            .Check("diag", L.T("contact.diag"), true)
            .Custom("", new ScrollViewer { Content = Ui.Text(diag, 10.5, "TextMuted"), MaxHeight = 120 });
        f.PrimaryText = L.T("thread.send");
        // Sending is blocked until title and body are non-empty after trimming.
        f.Validate = x => x.S("title").Trim().Length != 0 && x.S("body").Trim().Length != 0 ? null : L.T("contact.empty");
        FormValues? v = await f.ShowAsync();
        if (v == null)
        {
            return;
        }
        try
        {
            // A blank contact address is sent as null; kind, title and body go as entered,
            // trimmed.
            await _w.Busy(L.T("account.sending"), () => Account.CreateThread(
                v.S("kind"), v.S("title").Trim(), v.S("body").Trim(),
                v.S("contact").Trim().Length > 0 ? v.S("contact").Trim() : null,
                v.B("diag") ? diag : null));
            await Dialogs.Message(L.T("cmd.help.contact"), L.T("contact.sent"));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiException)
        {
            await Dialogs.Message(L.T("cmd.help.contact"), L.F("account.offline", e.Message));
        }
    }

    /// <summary>A temporary copy of the document for sharing; never the original.</summary>
    private async Task<string?> TempCopy(DocTab tab)
    {
        // Documents whose protection still needs passwords are not copied and the caller gets
        // null.
        if (tab.Session.ProtectionNeedsPasswords)
        {
            await Dialogs.Message(L.T("cmd.share.email"), L.T("share.needpasswords"));
            return null;
        }
        // Each share gets a fresh folder named from eight hex characters of a new GUID, so copies
        // of the same name do not collide.
        string folder = Path.Combine(AppPaths.Temp, "share-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        // Appends .pdf when the display name lacks it, compared case-insensitively.
        string name = tab.Session.DisplayName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? tab.Session.DisplayName : tab.Session.DisplayName + ".pdf";
        // Any character that is invalid in file names becomes an underscore.
        string path = Path.Combine(folder, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
        // BytesForSaving runs on the thread pool and the copy is written from its result, leaving
        // the original file unchanged.
        byte[] bytes = await Task.Run(tab.Session.BytesForSaving);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// Writes a temp copy, then opens a mail draft with it attached, using the file name without
    /// extension as the subject.
    /// </summary>
    private async Task EmailDocument()
    {
        DocTab? tab = Tab;
        if (tab == null)
        {
            return;
        }
        var temp = await TempCopy(tab);
        if (temp == null)
        {
            return;
        }
        string path = temp;
        IntPtr hwnd = _w.Hwnd;
        string subject = Path.GetFileNameWithoutExtension(path);
        // Bridges the result of the dedicated mail thread back to this async method.
        var done = new TaskCompletionSource<bool>();
        // MAPI must run on a thread whose message loop belongs to it (STA), not the UI loop.
        var t = new Thread(() =>
        {
            try
            {
                // Any exception counts as failure after logging, so the await below always
                // completes.
                done.SetResult(Mail.Compose(hwnd, subject, "", [path]));
            }
            catch (Exception e)
            {
                Log.Error("mail: " + e.Message);
                done.SetResult(false);
            }
        });
        t.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if the mail client never returns.
        t.IsBackground = true;
        t.Start();
        // When no draft could be opened, the user is told and the folder of the copy is opened for
        // attaching it by hand.
        if (!await done.Task)
        {
            await Dialogs.Message(L.T("cmd.share.email"), L.T("share.nomail"));
            await OpenFolderOf(path);
        }
    }
}
