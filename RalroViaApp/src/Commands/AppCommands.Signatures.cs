/*
 * Implements the redaction, sanitizing and digital-signature commands of AppCommands. Each command
 * collects input through a FormDialog or a simple dialog, then hands a byte-rewriting function to
 * Edit or SignAndSave. Redaction gathers Redact annotations through PDFium on its thread, reads
 * their quad points from the session bytes with PdfLow, turns them into RedactionArea values and
 * can follow with a narrow sanitize pass. Signing runs from StartSigning, which arms a rectangle
 * tool, to SignAt, which picks an identity from IdChoices, loads it with LoadId and signs with
 * PadesSigner; CheckSignable gates both signing and timestamping. Identity management lists,
 * removes, exports and creates self-signed identities, and keeps the last identity, the timestamp
 * URL and PFX paths in Settings.Current.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Security;
using Windows.Foundation;
using Windows.System;
using RalroVia.Core.Content;
using RalroVia.Core.Forms;
using RalroVia.Core.Ops;
using RalroVia.Core.Signatures;

namespace RalroVia.App.Commands;

/// <summary>Alle App-Befehle als zentrale Schicht unter den Menüs und der Symbolleiste.</summary>
public sealed partial class AppCommands :
    IAnnotHost, ISelectionHost, IEraserHost, RalroVia.App.View.IObjectHost
{
     // ── Abschwärzen ─────────────────────────────────────

    async Task ApplyRedactions()
    {
        // Without an active tab there is nothing to redact; the session document supplies the page
        // count and the annotations.
        var tab = Tab;
        if (tab == null) return;
        var doc = tab.Session.Doc;
        // Markierungen über alle Seiten einsammeln – die Annotationen liegen in der Datei, die wir
        // editieren; das Modell mitzunehmen hieße, unsere eigenen Markierungen blind zu überprüfen.
        var marks = await PdfiumThread.Run(() =>
        {
            // Runs on the PDFium thread and collects Redact annotations page by page, so each
            // entry keeps the page and index that the quad lookup below needs.
            var all = new List<RalroVia.Core.Pdfium.AnnotInfo>();
            for (var p = 0; p < doc.PageCount; p++)
                all.AddRange(doc.Annotations(p).Where(a => a.Subtype == AnnotSubtype.Redact));
            return all;
        });
        // With no marks at all the command ends with a message before any dialog is shown.
        if (marks.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.redact.apply"), L.T("redact.nomarks"));
            return;
        }
        // Seitenbereich und Auffüll-Text hier, nicht in der Dialogzeile – die ist schmal, und das
        // Vorschlagsfeld darin hat nachweislich die Tastatur gekapert.
        var dlg = new FormDialog("redactapply", L.T("cmd.redact.apply"))
            .Note(L.F("redact.apply.text", marks.Count, marks.Select(m => m.Page).Distinct().Count()))
            .Text("overlay", L.T("redact.overlay"), "", false, L.T("redact.overlay.placeholder"))
            .Check("sanitize", L.T("redact.apply.sanitize"), true)
            .Pages("pages", tab.Session.Doc.PageCount, tab.ActiveView!.CurrentPage, false);
        dlg.PrimaryText = L.T("redact.apply.go");
        // A cancelled dialog yields null and ends the command, and so does a pages field that is
        // not a List<int> of page indices. The note above shows the mark count and the distinct
        // page count: five marks on pages 0, 0, 2, 2, 4 give 5 and 3.
        if (await dlg.ShowAsync() is not { } form || form["pages"] is not List<int> onPages) return;
        // Only marks on the chosen pages are kept; the hash set gives each lookup constant time.
        var onSet = onPages.ToHashSet();
        marks = marks.Where(m => onSet.Contains(m.Page)).ToList();
        // If the page choice excludes every mark, the same no-marks message ends the command.
        if (marks.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.redact.apply"), L.T("redact.nomarks"));
            return;
        }
        // The overlay text may be empty and is passed unchanged to every area.
        var overlay = form.S("overlay");
        // PDFium reports no attachment points for Redact marks: their /QuadPoints are read from the
        // session bytes off the UI thread, as the annotation copy does.
        var quads = await Task.Run(() =>
        {
            // Opened in import mode on the session bytes, and each mark's annotation is found by
            // page and index. Page rotation becomes a quarter-turn count, (Rotate / 90) & 3, so
            // 270 gives 3 and -90 also gives 3. When no annotation or no quads are found, the
            // mark's rectangle is used as its single quad, which keeps quads aligned index for
            // index with marks.
            using var src = RalroVia.Core.Engine.PdfLow.Open(tab.Session.Bytes, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            return marks.Select(m => RalroVia.Core.Engine.PdfLow.AnnotAt(src.Pages[m.Page], m.Index) is { } d
                && RalroVia.Core.Annotations.AnnotWriter.Read(d, m.Page, src.Pages[m.Page].Rotate / 90 & 3) is { Quads.Count: > 0 } s ? s.Quads : [m.Rect]).ToList();
        });
        // Index i pairs each mark with its quads from the list above. The interior colour is read
        // as 0xRRGGBB and zero means black; 0xFF8000, for example, becomes (1.0, 128/255 ≈ 0.502,
        // 0.0).
        var areas = marks.Select((m, i) => new RedactionArea(m.Page,
            quads[i],
            // Fülldeckung aus der Markierung – die einzige per Dialog eingestellte Farbe.
            m.InteriorColor == 0 ? Rgb.Black
                : new Rgb(((m.InteriorColor >> 16) & 0xFF) / 255.0,
                          ((m.InteriorColor >> 8) & 0xFF) / 255.0,
                          (m.InteriorColor & 0xFF) / 255.0),
            overlay)).ToList();
        // The edit callback captures this so the report can be read after Edit returns; it stays
        // null if the callback never ran.
        RedactionReport? report = null;
        var ok = await Edit(L.T("cmd.redact.apply"), bytes =>
        {
            // Redaction.Apply returns the rewritten bytes together with a report. The optional
            // sanitize pass that follows removes only hidden text and thumbnails and leaves every
            // other category alone.
            var (output, result) = Redaction.Apply(bytes, areas);
            report = result;
            if (form.B("sanitize"))
                output = Sanitize.Run(output, new SanitizeOptions
                {
                    Metadata = false, Scripts = false, Attachments = false, // nicht abgefragt
                    HiddenText = true, HiddenLayers = false, Thumbnails = true, PrivateData = false,
                }).Item1;
            return output;
        });
        // A failed or cancelled edit, or a missing report, ends the command silently.
        if (!ok || report == null) return;
        // A clean report gives a success toast with the area and removed-object counts. Otherwise
        // at most twelve leftovers are listed, with pages shown 1-based.
        if (report.Clean) _w.Toast(L.F("redact.done", report.Areas, report.ObjectsRemoved),
                                   InfoBarSeverity.Success);
        else await Dialogs.Message(L.T("cmd.redact.apply"),
            L.F("redact.leftovers", string.Join("\n", report.Leftovers.Take(12)
                .Select(x => L.F("redact.leftover", x.Page + 1, x.Why)))));
    }

    /// <summary>
    /// Asks which categories to strip, with the first seven checked and comments, fields, bookmarks
    /// and links unchecked by default, then runs Sanitize.Run as a single edit.
    /// </summary>
    async Task SanitizeDialog()
    {
        var dlg = new FormDialog("sanitize", L.T("cmd.redact.sanitize"))
            .Note(L.T("sanitize.text"))
            .Check("metadata", L.T("sanitize.metadata"), true)
            .Check("scripts", L.T("sanitize.scripts"), true)
            .Check("attachments", L.T("sanitize.attachments"), true)
            .Check("hiddentext", L.T("sanitize.hiddentext"), true)
            .Check("layers", L.T("sanitize.layers"), true)
            .Check("thumbs", L.T("sanitize.thumbs"), true)
            .Check("private", L.T("sanitize.private"), true)
            .Check("comments", L.T("sanitize.comments"), false)
            .Check("fields", L.T("sanitize.fields"), false)
            .Check("bookmarks", L.T("sanitize.bookmarks"), false)
            .Check("links", L.T("sanitize.links"), false);
        dlg.PrimaryText = L.T("sanitize.go");
        if (await dlg.ShowAsync() is not { } form) return;
        // Each checkbox key maps to one SanitizeOptions flag, even where the names differ: thumbs
        // sets Thumbnails and private sets PrivateData.
        var options = new SanitizeOptions
        {
            Metadata = form.B("metadata"), Scripts = form.B("scripts"),
            Attachments = form.B("attachments"), HiddenText = form.B("hiddentext"),
            HiddenLayers = form.B("layers"), Thumbnails = form.B("thumbs"),
            PrivateData = form.B("private"), Comments = form.B("comments"),
            FormFields = form.B("fields"), Bookmarks = form.B("bookmarks"), Links = form.B("links"),
        };
        // The edit callback fills this with the stage names Sanitize.Run reports. Each name is
        // localized as sanitize.<stage> in the toast, and an empty list gives the nothing-done
        // message.
        List<string> done = [];
        if (await Edit(L.T("cmd.redact.sanitize"), bytes =>
        {
            var (output, stages) = Sanitize.Run(bytes, options);
            done = stages;
            return output;
        }))
            _w.Toast(done.Count == 0 ? L.T("sanitize.nothing")
                : L.F("sanitize.done", string.Join(", ", done.Select(d => L.T("sanitize." + d)))),
                InfoBarSeverity.Success);
    }

    // ── Digitale Signaturen: PAdES-B, lokal erstellt, komplett bestätigbar ──

    async Task<bool> CheckSignable(DocTab tab)
    {
        // Signing is refused when new security options are pending, or when the document is
        // encrypted and its security is unchanged. In either case a message explains why and false
        // is returned.
        var security = tab.Session.Security;
        if (security.Encrypted && (!security.Changed || security.NewOptions != null) || security.NewOptions != null)
        {
            await Dialogs.Message(L.T("cmd.sign.document"), L.T("sign.encrypted"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Requires a signable active tab, then arms a rectangle tool on every view of that tab.
    /// </summary>
    async Task StartSigning()
    {
        var tab = Tab;
        if (tab == null || !await CheckSignable(tab)) return;
        _w.Toast(L.T("sign.drawhint"), InfoBarSeverity.Informational);
        foreach (var view in tab.Views)
            view.SetTool(new RectTool("sign", (v, page, rect, _) =>
            {
                // Tools.Apply runs on each drawn rectangle before the size check.
                Tools.Apply(tab);
                // Rectangles narrower than 20 or lower than 10 units are rejected with a warning.
                if (rect.W < 20 || rect.H < 10)
                {
                    _w.Toast(L.T("sign.toosmall"), InfoBarSeverity.Warning);
                    return;
                }
                // Signing starts without being awaited, so the tool callback returns at once.
                _ = SignAt(tab, page, rect);
            }, true));
    }

    /// <summary>Welche Signaturidentitäten zur Wahl stehen – Store und frei wählbare Dateien.</summary>
    static List<IdChoice> IdChoices()
    {
        // Store identities get the key store:<thumbprint> and PFX files get pfx:<path>; SignAt
        // validation and the manager rely on these prefixes.
        List<IdChoice> list = [];
        // A CryptographicException while reading the store is logged, and the list then holds only
        // PFX entries.
        try
        {
            foreach (var store in DigitalIds.FromWindowsStore())
            {
                // Expired store identities are still offered, only marked as expired; the expiry
                // date is formatted day.month.year.
                var expired = store.Expired;
                var expiry = store.NotAfter.ToString("dd.MM.yyyy");
                list.Add(new IdChoice("store:" + store.Thumbprint,
                    $"{store.Name} ({store.Issuer}, {L.T("sign.until")} {expiry})" +
                    (expired ? " – " + L.T("sign.expired") : ""), store, null));
            }
        }
        catch (CryptographicException e) { Log.Error("store: " + e.Message); }
        // Only configured PFX paths that still exist on disk are offered.
        foreach (var file in Settings.Current.DigitalIdFiles.Where(File.Exists))
            list.Add(new IdChoice("pfx:" + file, Path.GetFileName(file) + " (" + L.T("sign.pfxfile") + ")", null, file));
        return list;
    }

    /// <summary>
    /// Store choices are looked up again by thumbprint, and PFX choices are loaded with the given
    /// password. Any CryptographicException from either path is shown as a wrong-password message
    /// and yields null, as does a store certificate that can no longer be found.
    /// </summary>
    async Task<X509Certificate2?> LoadId(IdChoice choice, string pfxPassword)
    {
        try
        {
            if (choice.Store is { } store) return DigitalIds.FindInStore(store.Thumbprint) is { } cert
                ? cert
                : await MissingIdMessage();
            return DigitalIds.LoadPfx(choice.Pfx!, pfxPassword);
        }
        catch (CryptographicException) { await Dialogs.Message(L.T("cmd.sign.document"), L.T("sec.pw.wrong")); return null; }
        async Task<X509Certificate2?> MissingIdMessage()
        { await Dialogs.Message(L.T("cmd.sign.document"), L.T("sign.idmissing")); return null; }
    }

    async Task SignAt(DocTab tab, int page, RectD rect, string? replaceField = null)
    {
        // With no identities the user may create one. The list is rebuilt afterwards, and the
        // command stops if it is still empty.
        var ids = IdChoices();
        if (ids.Count == 0)
        {
            if (!await Dialogs.Confirm(L.T("cmd.sign.document"), L.T("sign.noids"), L.T("sign.createid"))) return;
            await CreateDigitalId();
            ids = IdChoices();
            if (ids.Count == 0) return;
        }
        // Freihand-Zeichnung verwalten:
        // Als Sichtbarkeit unter der Kennung direkt wählbar – es gibt nur eine; „ohne Bild“
        // bleibt die Ausnahme für besonders nüchterne Unterschriftsfelder.
        var images = FreeSignItems("sig");
        // The last used identity is preselected if it is still offered; otherwise the first entry
        // is.
        var defaultId = ids.Any(i => i.Key == Settings.Current.LastDigitalId)
            ? Settings.Current.LastDigitalId : ids[0].Key;
        var dlg = new FormDialog("sign", L.T("cmd.sign.document"))
            .Note(L.T("sign.legal"))
            .Choice("id", L.T("sign.id"), ids.Select(i => (i.Key, i.Label)).ToList(), defaultId)
            .Password("pfxpw", L.T("sec.user"))
            .Choice("reason", L.T("sig.reason"), [
                ("", L.T("sign.reason.none")), ("author", L.T("sign.reason.author")),
                ("reviewed", L.T("sign.reason.reviewed")), ("approve", L.T("sign.reason.approve")),
                ("agree", L.T("sign.reason.agree")), ("custom", L.T("sign.reason.custom")),
            ], "approve")
            .Text("reasontext", L.T("sign.reason.customtext"))
            .Text("location", L.T("sign.location"))
            .Text("contact", L.T("sign.contact"))
            .Check("image", L.T("sign.withimage"), images.Count > 0)
            .Check("ts", L.T("sign.withtimestamp"), true)
            .Text("tsa", L.T("sign.tsa"), Settings.Current.TimestampUrl);
        dlg.PrimaryText = L.T("sign.go");
        // A PFX identity needs a non-empty password before the dialog can be confirmed; store
        // identities ignore the password field.
        dlg.Validate = form => form.S("id").StartsWith("pfx:") && form.S("pfxpw").Length == 0
            ? L.T("sign.pfxpw.empty") : null;
        if (await dlg.ShowAsync() is not { } form) return;
        var choice = ids.First(i => i.Key == form.S("id"));
        // The chosen identity is saved before the certificate is loaded, and so is the trimmed URL
        // when a timestamp is requested with a non-blank URL. Both persist even if loading fails.
        Settings.Current.LastDigitalId = choice.Key;
        if (form.B("ts") && form.S("tsa").Trim().Length > 0) Settings.Current.TimestampUrl = form.S("tsa").Trim();
        Settings.Save();
        // The certificate is disposed when SignAt returns, after the awaited signing callback has
        // finished with it.
        using var cert = await LoadId(choice, form.S("pfxpw"));
        if (cert == null) return;
        // A certificate without a private key cannot sign, so the command ends with a message.
        if (!cert.HasPrivateKey) { await Dialogs.Message(L.T("cmd.sign.document"), L.T("sign.nokey")); return; }
        // Known reason keys map to their localized text, and the empty key gives an empty reason.
        // Custom, or any other key, takes the free text field.
        var reason = form.S("reason") switch {
            "" => "", "author" => L.T("sign.reason.author"), "reviewed" => L.T("sign.reason.reviewed"),
            "approve" => L.T("sign.reason.approve"), "agree" => L.T("sign.reason.agree"),
            _ => form.S("reasontext") };
        // The image is read only when it is requested and a drawing exists. The timestamp URL is
        // null when no timestamp is wanted.
        var options = new SignOptions
        {
            Page = page, Rect = rect, Reason = reason, Location = form.S("location"),
            ContactInfo = form.S("contact"),
            TimestampUrl = form.B("ts") ? form.S("tsa").Trim() : null,
            Image = form.B("image") && images.Count > 0 ? Secure.Store.Read(images[0]) : null,
            Labels = L.T("sign.labels"),
        };
        await SignAndSave(tab, async bytes =>
        {
            // When an existing field is being replaced, it is first deleted from the bytes so the
            // new signature takes its place. The output name gets the localized sign suffix.
            var original = replaceField is { } field ? FormFields.Delete(bytes, [field]) : bytes;
            return await PadesSigner.SignAsync(original, cert, options);
        }, "_" + L.T("sign.suffix"));
    }

    /// <summary>
    /// Uses the same signability gate. A cancelled or blank URL ends the command; otherwise the
    /// trimmed URL becomes the new default and a document timestamp is added through SignAndSave.
    /// </summary>
    async Task TimestampDocument()
    {
        var tab = Tab;
        if (tab == null || !await CheckSignable(tab)) return;
        if (await Dialogs.Input(L.T("cmd.sign.timestamp"), L.T("sign.timestamp.text"),
            Settings.Current.TimestampUrl) is not { } url || string.IsNullOrWhiteSpace(url)) return;
        Settings.Current.TimestampUrl = url.Trim();
        Settings.Save();
        await SignAndSave(tab, bytes => PadesSigner.TimestampDocumentAsync(bytes, url.Trim()),
            "_" + L.T("sign.tssuffix"));
    }

    async Task ValidateSignatures()
    {
        if (Tab == null) return;
        // The signatures pane is shown and asked to validate. The toast reports the total and
        // valid counts and uses success severity only when every signature is valid.
        _w.ShowLeftPane("signatures", switchTo: false);
        if (_w.Left.Pane<SignaturesPane>() is not { } pane) return;
        await pane.Validate(true);
        var all = pane.Checks;
        if (all.Count == 0) { _w.Toast(L.T("sig.none"), InfoBarSeverity.Informational); return; }
        var valid = all.Count(c => c.Status == SignatureStatus.Valid);
        _w.Toast(L.F("sig.summary", all.Count, valid),
            all.All(c => c.Status == SignatureStatus.Valid) ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    /// <summary>Macht eine Signatur ungeschehen – intern über die Revisionen,
    /// und nur, wenn sie die letzte ist.</summary>
    public async Task ClearSignature(SignatureCheck? which)
    {
        var tab = Tab;
        if (tab == null) return;
        // Validation runs off the UI thread on the same bytes the pane checks.
        var bytes = SignaturesPane.BytesToCheck(tab);
        var all = await Task.Run(() => SignatureValidator.Validate(bytes));
        if (all.Count == 0) { await Dialogs.Message(L.T("cmd.sign.clear"), L.T("sig.none")); return; }
        // Without an argument, the last signature in the validated list is cleared.
        which ??= all[^1];
        // RevisionBefore yields the bytes preceding that signature's revision, or null, which is
        // reported as the signature not being the last one.
        if (await Task.Run(() => SignatureValidator.RevisionBefore(bytes, which.Index)) is not { } before)
        {
            await Dialogs.Message(L.T("cmd.sign.clear"), L.T("sign.clear.notlast"));
            return;
        }
        if (!await Dialogs.Confirm(L.T("cmd.sign.clear"), L.F("sign.clear.text", which.Signer), L.T("cmd.sign.clear"))) return;
        // After confirmation the edit simply replaces the document with those earlier bytes.
        if (await Edit(L.T("cmd.sign.clear"), _ => before)) _w.Toast(L.T("sign.cleared"), InfoBarSeverity.Success);
    }

    // ── Digitale Kennungen für Signaturen: erstellen, verwalten ─────────

    /// <summary>Einheitliche Verwaltung der persönlichen Signaturidentitäten: übersehen und anlegen,
    /// öffentlichen Teil zum Weitergeben ausleiten, wieder entfernen.</summary>
    async Task DigitalIdManager()
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 280, Width = 520,
            HorizontalAlignment = HorizontalAlignment.Left };
        void Fill()
        {
            // Rebuilds the items from IdChoices on each call, so list positions match IdChoices
            // order. Remove and export rely on that order when they call IdChoices again.
            list.ItemsSource = IdChoices().Select(c =>
            {
                var text = c.Label;
                if (c.Store != null)
                {
                    text += "  –  " + c.Store.Issuer;
                    if (c.Store.Expired) text += "  (" + L.T("sign.expired") + ")";
                }
                else if (c.Pfx != null)
                    text = Path.GetFileName(c.Pfx) + " (" + L.T("sign.pfxfile") + ")";
                return new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
            }).ToList();
        }
        Fill();
        // Create closes the manager with the primary result, and the creation dialog opens only
        // after the manager has closed.
        var create = Ui.Button(L.T("ids.create"), () => DialogService.Current.Close(ContentDialogResult.Primary), pill: false);
        var remove = Ui.Button(L.T("ids.remove"), () =>
        {
            var choices = IdChoices();
            // No selection, or an index beyond the fresh list, does nothing. Store identities are
            // not removed here and only a hint is shown; PFX entries are dropped from settings by
            // path key, and this code leaves the file on disk untouched.
            if (list.SelectedIndex is not ( >= 0 and var n) || n >= choices.Count) return;
            var ch = choices[n];
            if (ch.Store != null)
                _w.Toast(L.T("ids.remove.store"), InfoBarSeverity.Informational);
            else if (ch.Pfx != null)
            {
                Settings.Current.DigitalIdFiles.RemoveAll(p => PathKeys.Key(p) == PathKeys.Key(ch.Pfx));
                Settings.Save(); Fill();
            }
        }, pill: false);
        var export = Ui.Button(L.T("ids.export"), async () =>
        {
            // Export applies only to store identities and writes the public certificate as a .cer
            // file named after the identity.
            if (list.SelectedIndex is not ( >= 0 and var n)) return;
            var choices = IdChoices();
            if (n >= choices.Count || choices[n].Store is not { } store) return;
            var cert = DigitalIds.FindInStore(store.Thumbprint);
            if (cert == null) return;
            DigitalIds.WriteCer(cert, await MainWindow.SaveDialogAsync(store.Name + ".cer", Dialogs.OneLine(L.T("sig.savingfile")), ".cer"));
        }, pill: false);
        var panel = Ui.Col(8, Ui.Text(L.T("ids.text"), 12.5, "Text"), list, Ui.Row(8, create, remove, export),
            Ui.Text(L.T("sign.legal"), 11.5, "TextMuted"));
        if (await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.sign.ids"), panel, L.T("ids.create"), null, L.T("ui.close"))) == ContentDialogResult.Primary)
            await CreateDigitalId();
    }

    /// <summary>Legt eine selbstsignierte Kennung an – als PFX-Datei oder im Zertifikatsspeicher des Nutzers.</summary>
    async Task CreateDigitalId()
    {
        // The name defaults to Author and the email to the account email. The key size defaults to
        // 3072 bits, and validity ranges from 1 to 30 years with a default of 5.
        var dlg = new FormDialog("createid", L.T("ids.create"))
            .Note(L.T("ids.create.text"))
            .Text("name", L.T("ids.name"), Author)
            .Text("org", L.T("ids.org"))
            .Text("email", L.T("ids.email"), Settings.Current.AccountEmail)
            .Choice("country", L.T("ids.country"), [
                ("DE", "Deutschland"), ("AT", "Österreich"), ("CH", "Schweiz"),
                ("XK", "Kosovo"), ("AL", "Albanien"), ("US", "United States"), ("GB", "United Kingdom")], "DE")
            .Choice("key", L.T("ids.keysize"), [("2048", "RSA 2048"), ("3072", "RSA 3072"), ("4096", "RSA 4096")], "3072")
            .Number("years", L.T("ids.years"), 5, 1, 30, 1)
            .Radio("where", L.T("ids.where"), [("pfx", L.T("ids.where.pfx")), ("store", L.T("ids.where.store"))], "pfx")
            .Password("pw", L.T("ids.pw"))
            .Password("pw2", L.T("sec.confirm"));
        dlg.PrimaryText = L.T("ids.create.go");
        // The name must be non-blank. For PFX storage the password needs at least six characters
        // and must match its confirmation; the store option needs neither.
        dlg.Validate = form =>
        {
            if (form.S("name").Trim().Length == 0) return L.T("ids.err.name");
            if (form.S("where") == "pfx" && form.S("pw").Length < 6) return L.T("ids.err.pw");
            if (form.S("where") == "pfx" && form.S("pw") != form.S("pw2")) return L.T("sec.err.usermatch");
            return null;
        };
        if (await dlg.ShowAsync() is not { } form) return;
        string? pfxPath = null;
        // The PFX path is asked for before the key is generated, and cancelling the save dialog
        // ends the command.
        if (form.S("where") == "pfx")
        {
            pfxPath = await Dialogs.SaveFile(form.S("name").Trim() + ".pfx", L.T("sign.pfxfile"), [".pfx"]);
            if (pfxPath == null) return;
        }
        // Cryptography, file and access errors are shown with their message and end the command
        // before any setting changes.
        try
        {
            // Key generation runs off the UI thread behind a busy indicator.
            await _w.Busy(L.T("ids.busy"), () => Task.Run(() =>
            {
                using var id = DigitalIds.CreateSelfSigned(form.S("name").Trim(), form.S("org").Trim(),
                    form.S("email").Trim(), form.S("country"), int.Parse(form.S("key")), form.I("years"));
                if (pfxPath != null) { DigitalIds.SavePfx(id, pfxPath, form.S("pw")); return; }
                // Schlüsselspeicher: einmal mit Zufallskennwort als PFX exportieren und dauerhaft
                // wieder einlesen – so landet der private Schlüssel im Benutzerprofil, das
                // Zertifikat im persönlichen Speicher des Nutzers.
                var transfer = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                using var persisted = X509CertificateLoader.LoadPkcs12(id.Export(X509ContentType.Pfx, transfer), transfer,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet, null);
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(persisted);
            }));
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        { await Dialogs.Message(L.T("ids.create"), e.Message); return; }
        // A new PFX path is added only once. The store case adds nothing here, because IdChoices
        // reads the store directly.
        if (pfxPath != null && !Settings.Current.DigitalIdFiles.Contains(pfxPath))
            Settings.Current.DigitalIdFiles.Add(pfxPath);
        Settings.Save();
        _w.Toast(L.T("ids.created"), InfoBarSeverity.Success);
    }

    /// <summary>Freihand-Zeichnungen der Art, nach Bezeichnung sortiert.</summary>
    static List<string> FreeSignItems(string kind) =>
        [.. Secure.Store.List("freesign-" + kind + "-").OrderBy(n => n, StringComparer.Ordinal)];

}
