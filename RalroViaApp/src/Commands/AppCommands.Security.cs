/*
 * Adds the security commands to AppCommands. It registers commands for passwords, saved security
 * policies, redaction, signatures and placed hand signatures. UnlockOwner checks an owner password
 * against the file on disk before any restricted document's security is edited. SecurityDialog and
 * RemoveSecurity only record the pending change (Changed, NewOptions) on the tab's session and
 * mark it dirty; nothing is written to disk here. Redaction turns either the current text
 * selection or the results of a document search into Redact annotation specs, which Create adds to
 * the active view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.App;
using RalroVia.App.Shell;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Pdfium;
using Windows.ApplicationModel.DataTransfer;

using RalroVia.App.Commands;
using RalroVia.App.View;
using RalroVia.Core.Ops;
using RalroVia.Core.Security;

namespace RalroVia.App.Commands
{
  public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
  {
    // Seguridad ---------------------------------------------------

    void RegisterProtect()
    {
      // Passing null opens the dialog blank, with no saved policy applied.
      Add("security.password", "lock", () => SecurityDialog(null), enabled: () => HasDoc);
      // Removal is offered for an encrypted file and also for a pending protection that has not
      // been saved yet.
      Add("security.remove", "unlock", () => RemoveSecurity(),
        enabled: () => HasDoc && (Doc.Security.Encrypted || Doc.Security.NewOptions != null));
      Add("security.policies", "policy", () => PoliciesDialog(), null, null, null, false, null, false, false);

      // Redacción
      Add("redact.text", "redact", () => RedactSelectedText(), enabled: () => CanModify);
      // Every redaction command depends on CanModify rather than HasDoc, so it stays disabled
      // whenever the document cannot be edited.
      Add("redact.apply", "apply-redaction", () => ApplyRedactions(), enabled: () => CanModify);
      Add("redact.find", "find-redact", () => FindAndRedact(), enabled: () => CanModify);
      Add("redact.sanitize", "sanitize", () => SanitizeDialog(), enabled: () => CanModify);

      // Firmas
      Add("sign.document", "sign", () => StartSigning(), enabled: () => HasDoc);
      Add("sign.timestamp", "timestamp", () => TimestampDocument(), enabled: () => HasDoc);
      // Unlike its neighbours, validation is registered without an enabled predicate.
      Add("sign.validate", "validate", () => ValidateSignatures());
      Add("sign.clear", "clear-signatures", () => ClearSignature(null), enabled: () => HasDoc);
      Add("sign.ids", "digital-id", () => DigitalIdManager(), null, null, null, false, null, false, false);

      // Firma a mano alzada · Firma/Visto colocados
      Add("freesign.place", "signatures-initials",
        () => PlaceFreeSign(), enabled: () => CanModify);
      Add("freesign.manage", "place-signature", () => ManageFreeSign(), null, null, null, false, null, false, false);
      // Register receives a factory, so a ClickTool bound to this host is built when needed, with
      // NextFreeSign as its action.
      Tools.Register("tool.freesign", () => new ClickTool("tool.freesign", this, "stamp",
        () => NextFreeSign()), true);
    }

    /// <summary>
    /// Returns true when the caller may go on editing security, and false on a missing file, a
    /// cancelled dialog or a wrong password.
    /// </summary>
    public async Task<bool> UnlockOwner(DocTab tab)
    {
      var sec = tab.Session.Security;
      // uint.MaxValue marks full permissions, so an unencrypted file or one that is already
      // unlocked passes with no prompt.
      if (!sec.Encrypted || sec.Permissions == uint.MaxValue) return true;
      // The password can only be checked against the original bytes, so a document that was never
      // saved or whose file has been deleted cannot be unlocked.
      if (tab.Session.FilePath == null || !File.Exists(tab.Session.FilePath))
      {
        await Dialogs.Message(L.T("sec.unlock"), L.T("sec.unlock.nofile"));
        return false;
      }
      var dlg = new FormDialog("unlock", L.T("sec.unlock")).Note(L.T("sec.unlock.text")).Password("pw", L.T("sec.ownerpw"));
      dlg.PrimaryText = L.T("sec.unlock.button");
      var v = await dlg.ShowAsync();
      // A null result means the user cancelled the dialog.
      if (v == null) return false;
      var pw = v.S("pw");
      try
      {
        var original = await File.ReadAllBytesAsync(tab.Session.FilePath);
        // The decrypted output is thrown away; the call only proves the password is correct, and
        // it runs off the UI thread because it handles the whole file.
        await Task.Run(() => PdfSecurity.Decrypt(original, pw));
      }
      catch (Exception ex) when (ex is PdfPasswordException || ex is UnauthorizedAccessException)
      {
        await Dialogs.Message(L.T("sec.unlock"), L.T("sec.unlock.wrong"));
        return false;
      }
      // These fields are set only after decryption succeeds, so a wrong password leaves the
      // session's permissions as they were.
      sec.OwnerPassword = pw;
      sec.Permissions = uint.MaxValue;
      tab.UpdateHeader();
      _w.RefreshState();
      _w.Toast(L.T("sec.unlock.done"), InfoBarSeverity.Success);
      return true;
    }

    async Task SecurityDialog(SecurityPolicy? policy)
    {
      var tab = Tab; if (tab == null) return;
      // A restricted document must be unlocked with its owner password before its protection can
      // be replaced.
      if (tab.Session.Security.Encrypted && tab.Session.Security.Permissions != uint.MaxValue
          && !await UnlockOwner(tab)) return;
      // Passwords are never part of a policy. Only the require-open flag and the permission
      // choices come from it, and a missing policy gives the SecurityPolicy defaults.
      var src = policy ?? new SecurityPolicy();
      var dlg = new FormDialog("security", L.T("cmd.security.password"))
        .Note(L.T("sec.aes"))
        .Heading(L.T("sec.open"))
        .Check("useropen", L.T("sec.requireopen"), policy?.OpenPassword == true)
        .Password("user", L.T("sec.userpw"))
        .Password("user2", L.T("sec.confirm"))
        .Heading(L.T("sec.perms"))
        .Check("restrict", L.T("sec.restrict"), src.Restrict)
        .Password("owner", L.T("sec.ownerpw"))
        .Password("owner2", L.T("sec.confirm"))
        .Choice("print", L.T("sec.print"),
          new[] { ("none", L.T("sec.print.none")), ("low", L.T("sec.print.low")), ("high", L.T("sec.print.high")) }, src.Print)
        .Choice("changes", L.T("sec.changes"),
          new[] { ("none", L.T("sec.changes.none")), ("assemble", L.T("sec.changes.assemble")), ("forms", L.T("sec.changes.forms")), ("comments", L.T("sec.changes.comments")), ("all", L.T("sec.changes.all")) }, src.Changes)
        .Check("copy", L.T("sec.copy"), src.Copy)
        .Check("access", L.T("sec.access"), src.Accessibility)
        .Text("policyname", L.T("sec.savepolicy"), "", false, L.T("sec.savepolicy.placeholder"));
      dlg.PrimaryText = L.T("ui.apply");
      // The rules are checked in order and the first failure's message is returned; null means
      // valid. For example, useropen ticked with user "a" and user2 "b" gives the user-mismatch
      // error before any owner check.
      dlg.Validate = v =>
        !v.B("useropen") && !v.B("restrict") ? L.T("sec.err.nothing") :
        v.B("useropen") && v.S("user").Length == 0 ? L.T("sec.err.userempty") :
        v.B("useropen") && v.S("user") != v.S("user2") ? L.T("sec.err.usermatch") :
        v.B("restrict") && v.S("owner").Length == 0 ? L.T("sec.err.ownerempty") :
        v.B("restrict") && v.S("owner") != v.S("owner2") ? L.T("sec.err.ownermatch") :
        v.B("restrict") && v.B("useropen") && v.S("owner") == v.S("user") ? L.T("sec.err.same") : null;
      var values = await dlg.ShowAsync();
      if (values == null) return;
      var changes = values.S("changes");
      var print = values.S("print");
      var restrict = values.B("restrict");
      // An empty open password leaves the file openable without a prompt.
      var openPwd = values.B("useropen") ? values.S("user") : "";
      // Sin contraseña de propietario, los permisos quedan FIJADOS a una clave
      // aleatoria descartada: abrir con la clave vacía no sirve para levantarlos.
      var ownerPwd = restrict ? values.S("owner") : Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
      // Any unrestricted document gets every permission. Each change level also grants the levels
      // below it, except that "assemble" stands alone. For example, restrict with print "low" and
      // changes "forms" gives Print, FillForms, and ExtractText only if copy is ticked;
      // PrintHighRes, ModifyContent, ModifyAnnotations and Assemble stay false.
      var opts = new PdfSecurityOptions(openPwd, ownerPwd,
        Print: !restrict || print != "none",
        PrintHighRes: !restrict || print == "high",
        ModifyContent: !restrict || changes == "all",
        ExtractText: !restrict || values.B("copy"),
        ModifyAnnotations: !restrict || changes == "comments" || changes == "all",
        FillForms: !restrict || changes == "forms" || changes == "comments" || changes == "all",
        Assemble: !restrict || changes == "assemble" || changes == "all",
        ExtractForAccessibility: !restrict || values.B("access"));
      // Changed together with NewOptions holds the requested protection until the session is
      // saved.
      tab.Session.Security.Changed = true;
      tab.Session.Security.NewOptions = opts;
      tab.Session.MarkDirty(); tab.UpdateHeader();
      // RemoveAll means a new policy with an existing name replaces the old one, not a duplicate;
      // only the flags and choices are stored, never the passwords.
      if (values.S("policyname").Trim().Length > 0)
      {
        var name = values.S("policyname").Trim();
        Settings.Current.SecurityPolicies.RemoveAll(x => x.Name == name);
        Settings.Current.SecurityPolicies.Add(new SecurityPolicy
        {
          Name = name, OpenPassword = values.B("useropen"), Restrict = restrict, Print = print,
          Changes = changes, Copy = values.B("copy"), Accessibility = values.B("access")
        });
        Settings.Save();
      }
      _w.RefreshState();
      _w.Toast(L.T("sec.applied"), InfoBarSeverity.Success);
    }

    /// <summary>
    /// A null NewOptions with Changed set asks for the document to be saved without protection.
    /// </summary>
    async Task RemoveSecurity()
    {
      var tab = Tab; if (tab == null) return;
      var sec = tab.Session.Security;
      if (sec.Encrypted && sec.Permissions != uint.MaxValue && !await UnlockOwner(tab)) return;
      if (!await Dialogs.Confirm(L.T("cmd.security.remove"), L.T("sec.remove.text"), L.T("cmd.security.remove"))) return;
      sec.Changed = true;
      // Any pending protection is dropped as well as the existing one.
      sec.NewOptions = null;
      tab.Session.MarkDirty(); tab.UpdateHeader();
      _w.RefreshState();
      _w.Toast(L.T("sec.removed"), InfoBarSeverity.Success);
    }

    /// <summary>
    /// The list holds SecurityPolicy objects in each item's Tag. Delete removes a policy and saves
    /// settings at once, before the dialog closes.
    /// </summary>
    async Task PoliciesDialog()
    {
      var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 240, Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
      // Fill rebuilds the items from settings, so the list matches storage after every deletion.
      void Fill()
      {
        list.Items.Clear();
        foreach (var p in Settings.Current.SecurityPolicies)
          list.Items.Add(new ListViewItem { Content = Ui.Text(p.Name + " — " + (p.OpenPassword ? L.T("sec.policies.open") : L.T("sec.policies.perms")), 13), Tag = p });
      }
      Fill();
      var empty = Ui.Text(L.T("sec.policies.empty"), 12, "TextMuted");
      empty.Visibility = Settings.Current.SecurityPolicies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      var del = Ui.Button(L.T("ui.delete"), () =>
      {
        if (list.SelectedItem is ListViewItem it && it.Tag is SecurityPolicy p)
        {
          Settings.Current.SecurityPolicies.Remove(p);
          Settings.Save(); Fill();
          // The empty-state label is recomputed here because deleting the last policy makes the
          // list empty.
          empty.Visibility = Settings.Current.SecurityPolicies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
      });
      var r = await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.security.policies"), Ui.Col(8,
        Ui.Text(L.T("sec.policies.text"), 12.5),
        empty, list, del),
        L.T("sec.policies.apply"), L.T("sec.policies.new"), L.T("ui.close")));
      // Apply needs both a selected policy and an open document, and otherwise does nothing. New
      // opens the blank security dialog.
      if (r == ContentDialogResult.Primary && list.SelectedItem is ListViewItem sel && sel.Tag is SecurityPolicy ap && HasDoc)
        await SecurityDialog(ap);
      else if (r == ContentDialogResult.Secondary && HasDoc)
        await SecurityDialog(null);
    }

    // Redacción ---------------------------------------------

    async Task RedactSelectedText()
    {
      var tab = Tab; if (tab == null) return;
      // Without an active text selection, the command switches to the text selection tool and
      // shows a hint instead of redacting.
      if (Tools.Current(tab) is not SelectTextTool sel || !sel.HasSelection)
      {
        Tools.Select("tool.selecttext");
        _w.Toast(L.T("redact.selecthint"), InfoBarSeverity.Informational);
        return;
      }
      // Entries with no quads are dropped, because RedactSpec needs at least one rect to compute
      // its bounds.
      var specs = sel.SelectedQuads().Where(q => q.Quads.Count > 0)
        .Select(q => RedactSpec(q.Page, q.Quads, q.Text)).ToList();
      // The selection is cleared before the annotations are created, so the highlight does not
      // stay over the new redaction marks.
      sel.Clear();
      if (specs.Count > 0) await Create(tab.ActiveView, "tool.redact", specs, false);
    }

    /// <summary>
    /// Builds one Redact annotation whose Rect is the bounding box of all rects. For example, rects
    /// with X 10, Y 20, Right 40, MaxY 25 and X 15, Y 30, Right 55, MaxY 36 give Rect(10, 20, 45,
    /// 16).
    /// </summary>
    AnnotSpec RedactSpec(int page, IReadOnlyList<RectD> rects, string text)
    {
      // The fill colour comes from the redact tool's style and falls back to black; the outline is
      // always red.
      var s = Style("tool.redact");
      double x0 = rects.Min(r => r.X), y0 = rects.Min(r => r.Y), x1 = rects.Max(r => r.Right), y1 = rects.Max(r => r.MaxY);
      return new AnnotSpec
      {
        Subtype = AnnotSubtype.Redact, Page = page,
        Rect = new RectD(x0, y0, x1 - x0, y1 - y0), Quads = rects.ToList(),
        Color = Rgb.Red, Interior = Rgb.FromHex(s.Fill ?? "#000000"),
        Contents = text, Author = Author, Subject = L.T("cmd.tool.redact")
      };
    }

    async Task FindAndRedact()
    {
      var tab = Tab; if (tab == null) return;
      var dlg = new FormDialog("redactfind", L.T("cmd.redact.find"))
        .Radio("mode", L.T("redact.find.mode"),
          new[] { ("text", L.T("redact.find.text")), ("list", L.T("redact.find.list")), ("pattern", L.T("redact.find.pattern")), ("regex", L.T("redact.find.regex")) }, "text")
        .Text("text", L.T("redact.find.search"), "", true, L.T("redact.find.placeholder"), true)
        .Choice("pattern", L.T("redact.find.pattern"),
          Redaction.Patterns.Select(p => (p.Id, L.T("redact.pattern." + p.Id))).ToList(), "iban")
        .Check("case", L.T("find.matchcase"), false)
        .Check("whole", L.T("find.wholeword"), false)
        .Pages("pages", tab.Session.Doc.PageCount, tab.ActiveView.CurrentPage, false);
      dlg.PrimaryText = L.T("redact.find.go");
      // Every mode except pattern needs search text, since pattern mode takes its regex from the
      // chosen preset.
      dlg.Validate = v => v.S("mode") != "pattern" && v.S("text").Trim().Length <= 0 ? L.T("redact.find.empty") : null;
      var r = await dlg.ShowAsync();
      if (r == null) return;
      var mode = r.S("mode");
      var term = r.S("text").Trim();
      // Only plain "text" mode searches literally; the other modes pass a regular expression.
      bool regex = mode is "regex" or "pattern" or "list";
      string pattern = mode switch
      {
        "pattern" => Redaction.Patterns.First(p => p.Id == r.S("pattern")).Regex,
        "list" => string.Join("|", term.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .Select(w => (r.B("whole") ? "\\b" : "") + System.Text.RegularExpressions.Regex.Escape(w) + (r.B("whole") ? "\\b" : ""))),
        _ => term
      };
      // The cast depends on the Pages field returning a List<int> of page indexes.
      var pages = ((List<int>)r["pages"]).ToHashSet();
      List<Redaction.Match> matches;
      try
      {
        var doc = tab.Session.Doc;
        // The whole document is searched in the background, and the results are then filtered to
        // the chosen pages.
        matches = await _w.Busy(L.T("redact.find.busy"), () =>
          Task.Run(() => Redaction.Find(doc, pattern, regex, r.B("case"), r.B("whole"))));
      }
      catch (ArgumentException ex)
      {
        await Dialogs.Message(L.T("cmd.redact.find"), L.F("redact.find.badregex", ex.Message));
        return;
      }
      matches = matches.Where(m => pages.Contains(m.Page)).ToList();
      if (matches.Count == 0)
      {
        await Dialogs.Message(L.T("cmd.redact.find"), L.T("redact.find.none"));
        return;
      }
      // Lista de coincidencias, para que el usuario decida cuáles se marcan.
      var list = new ListView { SelectionMode = ListViewSelectionMode.Multiple, Height = 320, Width = 460, HorizontalAlignment = HorizontalAlignment.Left };
      foreach (var m in matches)
        list.Items.Add(new ListViewItem
        {
          Content = Ui.Text(L.F("redact.find.item", m.Page + 1, m.Text), 12.5, "Text", null, TextWrapping.NoWrap),
          Tag = m
        });
      list.SelectAll();
      var pick = await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.redact.find"), Ui.Col(8,
        Ui.Text(L.F("redact.find.found", matches.Count), 13), list),
        L.T("redact.find.mark"), null, L.T("ui.cancel")));
      if (pick != ContentDialogResult.Primary) return;
      // Each item's Tag holds its Redaction.Match, which supplies the page, rects and text for the
      // spec.
      var chosen = list.SelectedItems.OfType<ListViewItem>().Select(i => (Redaction.Match)i.Tag!).ToList();
      if (chosen.Count == 0) return;
      await Create(tab.ActiveView, "tool.redact", chosen.Select(m => RedactSpec(m.Page, m.Rects, m.Text)).ToList(), false);
      _w.Toast(L.F("redact.marked", chosen.Count), InfoBarSeverity.Success);
    }
  }
}
