/*
 * Lists the digital signatures of the current document tab, each with a status icon, signer, time
 * and reason, and offers validating again, opening the signed revision, a detail dialog and
 * clearing a signature. Validation runs SignatureValidator off the UI thread on the bytes
 * BytesToCheck picks, and the session version kept in _version skips repeat work unless forced.
 * Every action reads the shared _doc; async methods capture it first and drop their result if the
 * tab changed while they waited. Selecting an entry reveals its signature field on the page, and
 * double-tapping opens the details.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Signatures;
using RalroVia.App.Shell;

namespace RalroVia.App.Panes;

public sealed class SignaturesPane : IPane
{
    private readonly MainWindow _w;
    private readonly Grid _root;
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _empty;

    private DocTab? _doc;
    /// <summary>
    /// -1 matches no session version, so the next Validate always runs; SetDocument resets it for
    /// this reason.
    /// </summary>
    private int _version = -1;
    private List<SignatureCheck> _checks = new();

    public string Id => "signatures";
    public string Icon => "sign";
    public FrameworkElement View => _root;

    public SignaturesPane(MainWindow w)
    {
        _w = w;
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var tools = Ui.Row(2, Ui.Flat(Icons.Image("validate"), () => Validate(true), L.T("cmd.sign.validate")),
                              Ui.Flat(Icons.Image("open"), () => OpenSignedVersion(), L.T("sig.signedversion")),
                              Ui.Flat(Icons.Image("info"), () => Details(), L.T("sig.details")),
                              Ui.Flat(Icons.Image("delete"), () => _w.Cmds.ClearSignature(Selected), L.T("cmd.sign.clear")));
        tools.Margin = new Thickness(6, 0, 6, 4);
        _root.Children.Add(Ui.At(tools, 0, 0));
        var body = new Grid();
        body.Children.Add(_list);
        _empty = Ui.Text("", 12.5, "TextMuted");
        _empty.Margin = new Thickness(12);
        body.Children.Add(_empty);
        _root.Children.Add(Ui.At(body, 0, 1));
        _list.DoubleTapped += (_, _) => Details();
        // Reveal is started without awaiting, so selection changes never block on the Pdfium
        // lookups.
        _list.SelectionChanged += (_, _) => { if (Selected != null && _doc != null) Reveal(Selected); };
    }

    /// <summary>
    /// The Tag is the SignatureCheck attached to each item when Validate builds the list.
    /// </summary>
    public SignatureCheck? Selected => (_list.SelectedItem as ListViewItem)?.Tag as SignatureCheck;
    public IReadOnlyList<SignatureCheck> Checks => _checks;

    public void SetDocument(DocTab tab) { _doc = tab; _version = -1; _ = Validate(); }
    /// <summary>
    /// Only structure or field changes trigger a run, and Validate still returns early if the
    /// session version did not move.
    /// </summary>
    public void OnDocumentChanged(ChangeInfo change) { if (change.Structure || change.Fields) _ = Validate(); }
    public void OnPageChanged() { }
    public void OnShown() => _ = Validate();

    public static string StatusText(SignatureStatus s) => s switch
    {
        SignatureStatus.Valid => L.T("sig.status.valid"),
        SignatureStatus.ValidUntrusted => L.T("sig.status.untrusted"),
        SignatureStatus.ValidUnchecked => L.T("sig.status.changed"),
        SignatureStatus.Unsupported => L.T("sig.status.unsupported"),
        _ => L.T("sig.status.invalid"),
    };

    public static string StatusIcon(SignatureStatus s) => s switch
    {
        SignatureStatus.Valid => "sig-valid",
        SignatureStatus.ValidUntrusted or SignatureStatus.ValidUnchecked => "sig-warn",
        _ => "sig-invalid",
    };

    /// <summary>
    /// The file on disk is preferred only when the session is unsaved-free, has a path, is not
    /// encrypted and the file exists; an IOException while reading falls back to the in-memory
    /// bytes, other exceptions propagate.
    /// </summary>
    public static byte[] BytesToCheck(DocTab tab)
    {
        var s = tab.Session;
        if (!s.Dirty && s.FilePath != null && !s.Security.Encrypted && File.Exists(s.FilePath))
            try { return File.ReadAllBytes(s.FilePath); } catch (IOException) { }
        return s.Bytes;
    }

    public async Task Validate(bool force = false)
    {
        var tab = _doc;
        // Without a tab the list, message and cached checks are all emptied.
        if (tab == null) { _list.Items.Clear(); _empty.Text = ""; _checks = new(); return; }
        if (!force && _version == tab.Session.Version) return;
        // The version is recorded before awaiting, so a second unforced call for the same version
        // returns at once instead of validating twice.
        _version = tab.Session.Version;
        _empty.Text = L.T("sig.checking");
        var data = BytesToCheck(tab);
        List<SignatureCheck> checks;
        try { checks = await Task.Run(() => SignatureValidator.Validate(data)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Error("validate: " + ex.Message); checks = new(); }
        // The user may have switched tabs during the await; the stale result is then discarded and
        // nothing on screen changes.
        if (tab != _doc) return;
        _checks = checks;
        _list.Items.Clear();
        foreach (var c in checks)
        {
            // An RFC 3161 sub-filter marks a document timestamp rather than a personal signature,
            // so the signer is wrapped in that label.
            var who = c.SubFilter == "ETSI.RFC3161" ? L.F("sig.doctimestamp", c.Signer) : c.Signer;
            var line = Ui.Row(8, Icons.Image(StatusIcon(c.Status), 20),
                Ui.Col(1, Ui.Text(who.Length > 0 ? who : L.T("sig.unknownsigner"), 12.5, "Text", Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping.NoWrap),
                          Ui.Text(StatusText(c.Status), 11.5, c.Status == SignatureStatus.Valid ? "Success"
                              : c.Status is SignatureStatus.ValidUntrusted or SignatureStatus.ValidUnchecked ? "Warning" : "Danger"),
                          Ui.Text((c.SigningTime?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "")
                              + (c.HasTimestamp ? " · " + L.T("sig.hastimestamp") : "")
                              + (c.Reason.Length > 0 ? " · " + c.Reason : ""), 11, "TextMuted")));
            _list.Items.Add(new ListViewItem { Content = line, Tag = c });
        }
        _empty.Text = checks.Count == 0 ? L.T("sig.none") : "";
    }

    private async Task Reveal(SignatureCheck c)
    {
        var tab = _doc;
        if (tab == null) return;
        var raws = await PdfiumThread.Run(() => tab.Session.Doc.Signatures());
        // A check's Index is taken as its position among the document's signature fields; with two
        // such fields, Index 2 is out of range and nothing is revealed, and a field no more than 1
        // wide is treated as invisible and skipped too.
        var sigFields = (await PdfiumThread.Run(() => tab.Session.Doc.Fields())).Where(f => f.Type == FieldType.Signature).ToList();
        if (c.Index < sigFields.Count && sigFields[c.Index].Rect.W > 1)
            tab.ActiveView.Reveal(sigFields[c.Index].Page, sigFields[c.Index].Rect);
    }

    private async Task OpenSignedVersion()
    {
        var c = Selected;
        var tab = _doc;
        if (c == null || tab == null) return;
        var data = BytesToCheck(tab);
        var rev = await Task.Run(() => SignatureValidator.SignedRevision(data, c.Index));
        // A null revision means none could be extracted, and no tab is opened.
        if (rev == null) return;
        // The new tab is named from the display name without extension plus the localized suffix
        // and ".pdf".
        var doc = await _w.OpenBytesAsync(rev, null, Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + " " + L.T("sig.signedversion.suffix") + ".pdf");
        doc?.AddBanner(L.T("sig.signedversion.banner"), InfoBarSeverity.Informational);
    }

    public async Task Details(SignatureCheck? c = null)
    {
        c ??= Selected;
        if (c == null) return;
        var col = Ui.Col(6);
        col.Children.Add(Ui.Row(8, Icons.Image(StatusIcon(c.Status), 24), Ui.Text(StatusText(c.Status), 14, "Text", Microsoft.UI.Text.FontWeights.SemiBold)));
        // Rows with empty values are left out, so for instance a missing issuer shows no issuer
        // line at all.
        void row(string k, string v) { if (v.Length > 0) col.Children.Add(Ui.Row(8, Ui.Text(k + ":", 12.5, "TextMuted", null, TextWrapping.NoWrap), Ui.Text(v, 12.5))); }
        row(L.T("sig.signer"), c.Signer);
        row(L.T("sig.issuer"), c.Issuer);
        row(L.T("sig.time"), c.SigningTime?.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") ?? "");
        // A timestamp without a readable time still shows "yes"; no timestamp shows "no".
        row(L.T("sig.timestamp"), c.HasTimestamp ? c.TimestampTime?.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") ?? L.T("ui.yes") : L.T("ui.no"));
        row(L.T("sig.reason"), c.Reason);
        row(L.T("sig.format"), c.SubFilter);
        row(L.T("sig.integrity"), c.IntegrityOk ? L.T("sig.integrity.ok") : L.T("sig.integrity.bad"));
        row(L.T("sig.coverage"), c.CoversWholeFile ? L.T("sig.coverage.all") : L.T("sig.coverage.later"));
        row(L.T("sig.trust"), c.Trusted ? L.T("sig.trust.ok") : L.T("sig.trust.no"));
        if (c.Detail.Length > 0) row(L.T("sig.detail"), c.Detail);
        if (c.Certificate is { } cert)
        {
            row(L.T("sig.valid"), cert.NotBefore.ToString("dd.MM.yyyy") + " – " + cert.NotAfter.ToString("dd.MM.yyyy"));
            row(L.T("sig.serial"), cert.SerialNumber);
            // The fingerprint is the SHA-256 of the certificate's raw bytes, written as uppercase
            // hex.
            row("SHA-256", Convert.ToHexString(SHA256.HashData(cert.RawData)));
        }
        col.Children.Add(Ui.Text(L.T("sig.legal"), 11.5, "TextMuted"));
        var dlg = Dialogs.Make(L.T("sig.details"), new ScrollViewer { Content = col, MaxHeight = 560, MaxWidth = 640 },
            L.T("ui.close"), c.Certificate != null ? L.T("sig.exportcert") : null);
        if (await Dialogs.ShowAsync(dlg) == ContentDialogResult.Secondary && c.Certificate != null)
        {
            // The suggested file name is the signer plus ".cer"; a cancelled save dialog returns
            // null and writes nothing, otherwise the certificate is exported in
            // X509ContentType.Cert form.
            if (await Dialogs.SaveFile(c.Signer + ".cer", L.T("sig.certfile"), [".cer"]) is { } p)
                await File.WriteAllBytesAsync(p, c.Certificate.Export(X509ContentType.Cert));
        }
    }
}
