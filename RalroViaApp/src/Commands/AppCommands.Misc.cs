using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Account;
using RalroVia.App.Shell;
using RalroVia.Core.Account;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;

namespace RalroVia.App.Commands;

/// <summary>Signing and saving, the account's sign-in step, the signature sheet preview, field
/// properties and small helpers the dialogs share.</summary>
public sealed partial class AppCommands
{
    /// <summary>Signs the document as it would be saved and writes the result to a new file,
    /// which then opens (and its signatures are shown).</summary>
    private async Task SignAndSave(DocTab tab, Func<byte[], Task<byte[]>> sign, string suffix)
    {
        // The suffix goes between the display name's stem and the extension. For example,
        // "Report.pdf" with "_signed" gives "Report_signed.pdf".
        var name = Path.GetFileNameWithoutExtension(tab.Session.DisplayName) + suffix + ".pdf";
        var path = await Dialogs.SaveFile(name, "PDF", ".pdf");
        // Cancelling the save dialog returns before any signing.
        if (path == null) return;
        byte[] signed;
        try
        {
            var bytes = tab.Session.BytesForSaving();
            signed = await _w.Busy(L.T("sign.busy"), () => sign(bytes));
            // The file is written only after signing returns, so a failed sign writes nothing.
            await File.WriteAllBytesAsync(path, signed);
        }
        catch (Exception e) when (e is CryptographicException or HttpRequestException or TaskCanceledException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only the listed exception types are caught here. Any other exception propagates to
            // the caller.
            Log.Error("sign: " + e);
            await Dialogs.Message(L.T("cmd.sign.document"), L.F("sign.fail", e.Message));
            return;
        }
        // The signatures pane opens only when the new file opened. The toast shows either way.
        if (await _w.OpenFileAsync(path) != null) _w.ShowLeftPane("signatures");
        _w.Toast(L.F("sign.saved", Path.GetFileName(path)), InfoBarSeverity.Success);
    }

    /// <summary>After a password sign-in: the company the server made active is loaded; with several
    /// and none active the user picks one.</summary>
    private async Task PickCompanyStep(SignInResponse r)
    {
        // The picker shows only when no company is active and there is at least one. It defaults
        // to the first company.
        if (!r.CompanyActive && r.Companies.Count > 0)
        {
            var v = await new FormDialog("signin-company", L.T("account.company.pick"))
                .Note(L.F("account.company.text", r.Email))
                .Radio("company", L.T("account.company"), r.Companies.Select(c => (c.Id, c.Name)), r.Companies[0].Id)
                .ShowAsync();
            // Cancelling the picker skips the server call, but sign-in still completes below.
            if (v != null)
            {
                try
                {
                    await _w.Busy(L.T("account.signingin"), async () =>
                    {
                        await Account.Call(HttpMethod.Put, "/company/active", new { id = v.S("company") });
                        // The stored company ETag is emptied between switching the active company
                        // and refreshing.
                        Settings.Current.CompanyEtag = "";
                        await Account.RefreshCompany();
                    });
                }
                catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
                {
                    // A failed switch only shows the message. The email is still saved and the
                    // toast still shows.
                    await Dialogs.Message(L.T("account.company.pick"), e.Message);
                }
            }
        }
        Settings.Current.AccountEmail = r.Email;
        Settings.Save();
        _w.RefreshState();
        // An empty name falls back to the email. CompanyMode is taken to mean Company is set.
        _w.Toast(Account.CompanyMode ? L.F("account.signedin.company", r.Name, Account.Company!.Company.Name)
            : L.F("account.signedin", r.Name.Length > 0 ? r.Name : r.Email), InfoBarSeverity.Success);
    }

    /// <summary>The company's signature block for <paramref name="emp"/>, as the template draws it.</summary>
    private async Task RenderSignatureSheet(Image target, Employee emp, SignatureTemplate template)
    {
        if (Account.Company is not { } d) return;
        var logo = Account.Logo;
        // The preview is rendered off the UI thread with no signature image and no date.
        // RenderCompanyBlock instead uses the approved signature and today.
        var png = await Task.Run(() => CompanyBlockImage.RenderTemplate(d, template, emp, null,
            CompanyBlockImage.DateLine(d.Company.City, null), logo));
        target.Source = await Previews.Png(png);
    }

    /// <summary>The company block of the signed-in employee (letterhead, approved signature, city and
    /// date) as the company's template draws it; null without a company or template.</summary>
    private byte[]? RenderCompanyBlock()
    {
        // This returns null outside company mode, or when there is no company data or no template.
        if (!Account.CompanyMode || Account.Company is not { Template: { } t } d) return null;
        return CompanyBlockImage.RenderTemplate(d, t, d.Employee, Account.ApprovedSignature,
            CompanyBlockImage.DateLine(d.Company.City, DateTime.Today), Account.Logo);
    }

    /// <summary>A large icon above its label (a placeholder tile for something not yet rendered).</summary>
    static FrameworkElement IconPreview(string icon, string label)
    {
        var col = Ui.Col(6, Icons.Image(icon, 48), Ui.Text(label, 12, "TextMuted", wrap: TextWrapping.Wrap));
        col.HorizontalAlignment = HorizontalAlignment.Center;
        return col;
    }

    /// <summary>The output file name for <paramref name="file"/> from the dialog's name pattern.</summary>
    static string ValuesStem(FormValues v, string key, string file)
        => OutName(v, key, file, 1, 1, 1, Path.GetFileNameWithoutExtension(file)) + ".pdf";

    static string Hex(Rgb c) => c.Hex;

    /// <summary>The server's error code from a JSON error body, else the HTTP status.</summary>
    static string ApiErrorCode(string body, System.Net.HttpStatusCode status)
    {
        try
        {
            // "error" wins over "code", and empty strings fall through. For example,
            // {"error":"","code":"quota"} gives "quota".
            if (JsonNode.Parse(body) is JsonObject o && ((string?)o["error"] ?? (string?)o["code"]) is { Length: > 0 } e) return e;
        }
        catch (System.Text.Json.JsonException) { }
        // Bodies that are not JSON or carry no code give the status, e.g. 404 becomes "404
        // NotFound".
        return $"{(int)status} {status}";
    }

    /// <summary>Name, tooltip, flags, format, calculation and look of one field.</summary>
    public async Task FieldProperties(DocTab tab, FieldEntry f)
    {
        // The field list is loaded once and feeds both the calc placeholder and name validation.
        var fields = await FieldsOf(tab);
        var s = f.Spec;
        var d = new FormDialog("fieldprops", L.F("field.properties", f.Name))
            .Text("name", L.T("field.name"), f.Name, required: true)
            .Text("tooltip", L.T("field.tooltip"), s.Tooltip)
            .Check("required", L.T("field.required"), s.Required)
            .Check("readonly", L.T("form.readonly"), s.ReadOnly)
            .Check("hidden", L.T("field.hidden"), s.Hidden);
        if (f.Kind == FieldKind.Text)
        {
            // Max length is limited to 0..10000 and decimals to 0..10. CalcOp is lowercased to
            // match the choice keys, so "Sum" selects "sum".
            d.Check("multiline", L.T("field.multiline"), s.Multiline)
             .Number("maxlength", L.T("field.maxlength"), s.MaxLength, 0, 10000)
             .Choice("format", L.T("field.format"), Enum.GetValues<FieldFormat>().Select(FormatChoice), s.Format.ToString())
             .Number("decimals", L.T("field.decimals"), s.Decimals, 0, 10)
             .Choice("calc", L.T("form.calculated"), [("", L.T("field.calc.none")), ("sum", L.T("field.calc.sum")),
                 ("product", L.T("field.calc.product")), ("average", L.T("field.calc.average")), ("minima", L.T("field.calc.min")), ("maxima", L.T("field.calc.max"))],
                 s.CalcOp.ToLowerInvariant())
             .Text("calcfields", L.T("field.calcfields"), string.Join(", ", s.CalcFields), placeholder:
                 string.Join(", ", fields.Where(x => IsOtherTextField(f, x)).Take(4).Select(FieldName)), secondary: true);
        }
        if (f.Kind is FieldKind.ComboBox or FieldKind.ListBox)
            d.Text("options", L.T("field.options"), string.Join("\n", s.Options), multi: true);
        if (f.Kind == FieldKind.PushButton)
            d.Text("caption", L.T("field.caption"), s.Caption);
        // Border and fill show black and white defaults when unset, but a color is saved only when
        // its checkbox is on.
        d.Heading(L.T("field.look"))
         .Number("fontsize", L.T("fmt.fontsize") + " (0 = auto)", s.FontSize, 0, 72)
         .Color("textcolor", L.T("fmt.fontcolor"), s.TextColor.Hex)
         .Check("border", L.T("field.border"), s.BorderColor != null)
         .Color("bordercolor", L.T("fmt.color"), (s.BorderColor ?? Rgb.Black).Hex)
         .Check("fill", L.T("field.fill"), s.FillColor != null)
         .Color("fillcolor", L.T("fmt.fill"), (s.FillColor ?? new Rgb(1, 1, 1)).Hex);
        d.Validate = v => ValidateFieldName(v, f, fields);
        var r = await d.ShowAsync();
        if (r == null) return;
        // Only the name is trimmed. The tooltip and caption are kept as typed.
        var ns = s with
        {
            Name = r.S("name").Trim(), Tooltip = r.S("tooltip"), Required = r.B("required"), ReadOnly = r.B("readonly"),
            Hidden = r.B("hidden"), FontSize = r.D("fontsize"), TextColor = Rgb.FromHex(r.S("textcolor")),
            BorderColor = r.B("border") ? Rgb.FromHex(r.S("bordercolor")) : null,
            FillColor = r.B("fill") ? Rgb.FromHex(r.S("fillcolor")) : null,
        };
        // Kind-specific properties are overwritten only for that kind. The rest keep their values
        // from the existing spec.
        if (f.Kind == FieldKind.Text)
            ns = ns with
            {
                Multiline = r.B("multiline"), MaxLength = r.I("maxlength"),
                Format = Enum.Parse<FieldFormat>(r.S("format")), Decimals = r.I("decimals"), CalcOp = r.S("calc"),
                CalcFields = r.S("calcfields").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            };
        if (f.Kind is FieldKind.ComboBox or FieldKind.ListBox)
            ns = ns with { Options = r.S("options").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() };
        if (f.Kind == FieldKind.PushButton)
            ns = ns with { Caption = r.S("caption") };
        // The change covers each page holding one of the field's widgets, listed once.
        await Edit(L.T("field.properties.undo"), UpdateField(f, ns),
            new ChangeInfo { Pages = f.Widgets.Select(w => w.Page).Distinct().ToArray(), Fields = true, Annotations = true }, tab);
    }
}
