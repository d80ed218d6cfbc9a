/*
 * Registers the context-menu, read-aloud and company-mode commands, turns lists of command ids
 * into WinUI menus, and runs the dialogs for cloud share links and the company signature template.
 * Commands are stored in _reg through Add and Later. BuildMenu looks each id up there and renders
 * it as a submenu, toggle or plain item. PageContextMenu first updates the selection so that
 * enablement is computed against the clicked object, then picks an id list and builds special
 * entries through a callback. Account calls run inside _w.Busy, and HTTP, cancellation and API
 * failures are shown as message dialogs instead of being rethrown.
 */
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using RalroVia.App.Account;
using RalroVia.Core.Account;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Forms;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

/// <summary>
/// Alle Befehle der App – Menüband und Kontextmenüs zeigen genau diese
/// Liste, nichts wird nachgebaut. Späteres steht als Platzhalter drin
/// („später“), damit Menüs von Anfang an vollständig sind.
/// </summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
	async Task ShareLinkDialog()
	{
		// Without an active tab the command does nothing.
		var tab = Tab; if (tab is null) return;
		// The share period is one of five fixed values, "1" through "30", with "7" preselected. A
		// null result from ShowAsync means the dialog was cancelled.
		var form = new FormDialog("sharelink", L.T("cmd.share.link")).Note(L.T("share.text"))
			.Choice("days", L.T("share.days"), [("1", L.F("share.day.n", 1)), ("3", L.F("share.day.n", 3)), ("7", L.F("share.day.n", 7)),
				("14", L.F("share.day.n", 14)), ("30", L.F("share.day.n", 30))], defaultValue: "7");
		form.PrimaryText = L.T("share.create");
		var result = await form.ShowAsync(); if (result is null) return;

		// A temporary copy is uploaded rather than the tab's file itself, and a null path ends the
		// command.
		var path = await TempCopy(tab); if (path is null) return;
		var bytes = await File.ReadAllBytesAsync(path);
		// The limit is 100 MiB (104,857,600 bytes). The L suffix makes the multiplication use
		// long, and the check runs after the whole file is already in memory.
		if (bytes.Length > 100L * 1024 * 1024)
		{
			await Dialogs.Message(L.T("cmd.share.link"), L.T("share.toolarge"));
			return;
		}
		ShareLink link;
		try
		{
			// int.Parse cannot fail here because "days" only ever holds one of the numeric strings
			// offered in the choice list. The upload runs under the busy indicator.
			link = await _w.Busy(L.T("share.uploading"),
				() => Account.CreateShare(bytes, Path.GetFileName(path), int.Parse(result.S("days"))));
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
		{
			// Only HTTP, cancellation and API errors are handled here; any other exception
			// propagates to the caller.
			await Dialogs.Message(L.T("cmd.share.link"), L.F("account.offline", ex.Message));
			return;
		}
		await ShowLink(link);
	}

	async Task ShowLink(ShareLink link)
	{
		// The read-only text box still lets the user select the URL by hand, as an alternative to
		// the copy button.
		var box = new TextBox { Text = link.Url, IsReadOnly = true, Width = 520, TextWrapping = TextWrapping.Wrap };
		// The copy button places only the URL as plain text on the clipboard. The toast is skipped
		// when App.Main is null.
		var copy = Ui.Button(L.T("share.copy"),
			() => { var p = new DataPackage(); p.SetText(link.Url); Clipboard.SetContent(p); App.Main?.Toast(L.T("share.copied")); }, true, "copy");
		// The expiry is converted to local time before formatting; for example, a share expiring
		// at 14:30 on 5 March shows as "05.03.… 14:30".
		var panel = Ui.Col(8,
			Ui.Text(L.F("share.ready", link.Name, link.ExpiresAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm")), wrap: TextWrapping.Wrap),
			box, copy,
			Ui.Text(L.T("share.e2e"), 11.5, "TextMuted", wrap: TextWrapping.Wrap));
		await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.share.link"), panel, L.T("ui.close")));
	}

	/// <summary>„Meine Links“ – die eigenen Cloud-Freigaben mit Ablauf und Abrufen;
	/// der Klick auf den Link holt die Datei und öffnet sie.</summary>
	async Task MyLinksDialog()
	{
		IReadOnlyList<ShareLink> links;
		// Fetching the list happens before any UI is built, so an offline failure shows only the
		// message and no dialog.
		try { links = await Account.MyShares(); }
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
		{
			await Dialogs.Message(L.T("share.mylinks.title"), L.F("account.offline", ex.Message));
			return;
		}
		var list = Ui.Col(8);
		// With an empty list only the hint is added, because the loop below adds no rows.
		if (links.Count == 0)
			list.Children.Add(Ui.Text(L.T("share.mylinks.empty"), 12.5, "TextMuted"));
		foreach (var link in links)
		{
			// The size is divided by 1024 to show kilobytes; for example, a Size of 2048 is shown
			// as 2.
			var info = Ui.Text(L.F("share.mylinks.item", link.ExpiresAt.LocalDateTime.ToString("dd.MM.yyyy"),
				link.Downloads, link.Size / 1024), 11.5, "TextMuted");
			// Clicking a link downloads the shared file with its stored key under the busy
			// indicator, then opens it in the main window. Failures show the raw exception
			// message.
			var open = Ui.Link(link.Url, async () =>
			{
				try
				{
					var path = await _w.Busy(L.T("account.download"),
						() => Account.DownloadShared(link.Url, link.Key, link.Name));
					App.Main?.OpenPath(path);
				}
				catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
				{ await Dialogs.Message(L.T("share.mylinks.title"), ex.Message); }
			});
			list.Children.Add(Ui.Row(6, open, info));
		}
		// The list scrolls once it grows past 420 pixels.
		var panel = new ScrollViewer { Content = list, Width = 560, MaxHeight = 420 };
		await Dialogs.ShowAsync(Dialogs.Make(L.T("share.mylinks.title"), panel, L.T("ui.close")));
	}

	/// <summary>
	/// Firmenvorlage der persönlichen Signatur und E-Mail-Signatur – nur im Firmenmodus.
	/// </summary>
	void RegisterCompanyTemplate()
	{
		// Each of the three company commands is enabled only while Account.CompanyMode is true.
		Add("company.template", "comment-styles", () => SignatureTemplateDialog(), null, () => Account.CompanyMode, null, false, null, false, false);
		Add("company.emailsig", "email", () => CopyEmailSignature(), null, () => Account.CompanyMode, null, false, null, false, false);
		Add("company.emailsig.save", "save", () => SaveEmailSignature(), null, () => Account.CompanyMode, null, false, null, false, false);
	}

	async Task SignatureTemplateDialog()
	{
		// Without loaded company data the dialog is not shown at all.
		var data = Account.Company;
		if (data is null) return;
		var emp = data.Employee;
		// A missing template counts as unlocked, so every field stays editable.
		var locked = data.Template?.Locked == true;
		var col = new StackPanel { Spacing = 8, Width = 560 };
		col.Children.Add(Ui.Text(L.T(locked ? "sigtpl.locked" : "sigtpl.text"), 12.5, "TextMuted", wrap: TextWrapping.Wrap));
		// Vorschau der Vorlage.
		var preview = new Image { Stretch = Stretch.Uniform, MaxHeight = 220, HorizontalAlignment = HorizontalAlignment.Left };
		if (data.Template is not null)
		{
			col.Children.Add(new Border
			{
				Background = new SolidColorBrush(Microsoft.UI.Colors.White), Padding = new Thickness(10),
				CornerRadius = new CornerRadius(4), Child = preview,
			});
			// The preview image is rendered before the dialog opens, so ShowAsync is reached only
			// after rendering finishes.
			await RenderSignatureSheet(preview, emp, data.Template);
		}
		else col.Children.Add(Ui.Text(L.T("sigtpl.none"), 12.5, wrap: TextWrapping.Wrap));

		// Bei gesperrter Vorlage bleibt nur die Telefonnummer änderbar.
		var name = col.LabeledBox(L.T("sigtpl.name"), emp.Name, enabled: !locked);
		// The name, academic title and department boxes are disabled when the template is locked.
		// The phone box has no such flag.
		var acad = col.LabeledBox(L.T("sigtpl.academic"), emp.AcademicTitle, enabled: !locked);
		// The company template may rename the department field; an empty or missing label falls
		// back to the default text.
		var dep = col.LabeledBox(data.Template?.DepartmentLabel is { Length: > 0 } amt ? amt : L.T("sigtpl.department"),
			emp.Department, enabled: !locked);
		var phone = col.LabeledBox(L.T("sigtpl.phone"), emp.Phone);

		// The dialog has three buttons: the primary button saves, the secondary one copies the
		// e-mail signature, and close discards the edits.
		var result = await Dialogs.ShowAsync(Dialogs.Make(L.T("cmd.company.template"), new ScrollViewer { Content = col, MaxHeight = 600 },
			L.T("ui.save"), L.T("cmd.company.emailsig"), L.T("ui.close")));
		// The secondary button copies the signature and returns without saving the edited fields.
		if (result == ContentDialogResult.Secondary) { await CopyEmailSignature(); return; }
		if (result != ContentDialogResult.Primary) return;
		try
		{
			await _w.Busy(L.T("account.sending"), async () =>
			{
				// The template is rebuilt from the four text boxes, including the disabled ones,
				// which still hold their original values.
				await Account.SaveOwnTemplate(new EmployeeTemplate(new Employee
				{
					Name = name.Text, AcademicTitle = acad.Text, Department = dep.Text, Phone = phone.Text,
				}));
			});
			_w.Toast(L.T("sigtpl.saved"));
		}
		catch (ApiException ex)
		{
			// The server error text "template locked" is replaced by a localized message; any
			// other API error is shown verbatim.
			await Dialogs.Message(L.T("cmd.company.template"), ex.Error == "template locked" ? L.T("sigtpl.lockederror") : ex.Error);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			await Dialogs.Message(L.T("cmd.company.template"), L.F("account.offline", ex.Message));
		}
	}

	/// <summary>E-Mail-Signatur als HTML und Klartext in die Zwischenablage.</summary>
	async Task CopyEmailSignature()
	{
		try
		{
			// The signature HTML is fetched from the account service each time and is not cached.
			var html = await _w.Busy(L.T("cmd.company.emailsig"), () => Account.EmailSignatureHtml());
			var data = new DataPackage();
			// CreateHtmlFormat wraps the fragment in the Windows clipboard HTML header, and the
			// plain-text version lets targets without HTML support paste something readable.
			data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(html));
			data.SetText(PlainText(html));
			Clipboard.SetContent(data);
			_w.Toast(L.T("emailsig.copied"));
		}
		catch (ApiException ex) { await Dialogs.Message(L.T("cmd.company.emailsig"), ex.Error); }
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{ await Dialogs.Message(L.T("cmd.company.emailsig"), L.F("account.offline", ex.Message)); }
	}

	/// <summary>
	/// Dieselbe Signatur als vollständiges HTML-Dokument zum Ablegen.
	/// </summary>
	async Task SaveEmailSignature()
	{
		try
		{
			var html = await _w.Busy(L.T("cmd.company.emailsig.save"), () => Account.EmailSignatureHtml());
			// Characters that are invalid in file names are removed by splitting on them and
			// rejoining the pieces; for example, "A:B GmbH" becomes "TALMERIO AB GmbH.htm".
			// Without a company name the default stem is used.
			var path = await Dialogs.SaveFile("TALMERIO " + (Account.Company?.Company.Name is { Length: > 0 } n
				? string.Concat(n.Split(Path.GetInvalidFileNameChars()))
				: "Signatur") + ".htm", "HTML", [".htm"]);
			if (path is null) return;
			// A fragment that contains no "<html" tag (in any case) is wrapped in a minimal
			// document that declares UTF-8.
			var doc = html.Contains("<html", StringComparison.OrdinalIgnoreCase) ? html
				: "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + html + "</body></html>";
			// UTF8Encoding(true) writes a byte order mark at the start of the file.
			await File.WriteAllTextAsync(path, doc, new UTF8Encoding(true));
			_w.Toast(L.F("info.saved", Path.GetFileName(path)));
			// After a successful save a follow-up message is shown in addition to the toast.
			await Dialogs.Message(L.T("cmd.company.emailsig.save"), L.T("emailsig.outlook"));
		}
		catch (ApiException ex) { await Dialogs.Message(L.T("cmd.company.emailsig.save"), ex.Error); }
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
		{ await Dialogs.Message(L.T("cmd.company.emailsig.save"), ex.Message); }
	}

	/// <summary>HTML rudimentär als Klartext für die Zwischenablage (Fallback).</summary>
	static string PlainText(string html)
	{
		// Line-ending tags become newlines before all tags are stripped. Tracing
		// "<p>Max</p><br>Tel" gives "<p>Max\n\nTel" after this step, "Max\n\nTel" after the next,
		// and "Max\nTel" at the end.
		var t = System.Text.RegularExpressions.Regex.Replace(html, "<(br|/p|/div|/tr)[^>]*>", "\n",
			System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		t = System.Text.RegularExpressions.Regex.Replace(t, "<[^>]+>", "");
		// Entities are decoded only after tags are removed, so a decoded "&lt;" cannot be taken as
		// the start of a tag.
		t = System.Net.WebUtility.HtmlDecode(t);
		// Each line is trimmed and blank lines are dropped, so repeated breaks collapse into one.
		return string.Join("\n", t.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
	}

	void RegisterContext()
	{
		// Submenus refer to other command ids by string, and "-" marks a separator, which
		// BuildMenu resolves when the menu is built.
		Add("ctx.select", "select-object",
			submenu: ["edit.selectall", "editobj.text", "editobj.images", "editobj.shapes"]);
		Add("ctx.goto", "forward",
			submenu: ["nav.first", "nav.prev", "nav.next", "nav.last", "nav.goto", "-", "view.back", "view.forward", "-", "tabs.prev", "tabs.next"]);
		// Switching tabs is disabled with a single open document. The argument −1 selects the
		// previous tab and 1 the next.
		Add("tabs.prev", "back",
			() => _w.SelectNextTab(-1),
			shortcut: "Ctrl+Shift+F6", canExecute: () => _w.Docs.Count > 1);
		Add("tabs.next", "forward",
			() => _w.SelectNextTab(1),
			shortcut: "Ctrl+F6", canExecute: () => _w.Docs.Count > 1);
		Add("ctx.arrange", "transform",
			submenu: ["arr.left", "arr.center", "arr.right", "arr.top", "arr.middle", "arr.bottom", "arr.toselection", "-", "arr.rotateccw", "arr.rotatecw", "arr.rotate180", "arr.fliph", "arr.flipv", "-", "arr.forward", "arr.front", "arr.backward", "arr.back", "-", "arr.transform", "arr.duplicate"]);
		Add("ctx.styletools", "comment-styles",
			submenu: ["fmt.copystyle", "fmt.applystyle", "-", "fmt.makedefault", "fmt.applydefault"]);
		// Later registers a placeholder command that menus show with a "(later)" suffix.
		Later("ctx.exportsel", "to-word");
		Add("ctx.morepages", "pane", submenu: ContextMenus.MorePages);
		Add("ctx.exportpages", "export-images",
			submenu: ["export.images", "export.word", "export.excel", "export.ppt"]);
		// Copying a style needs exactly one selected annotation, while applying one needs a copied
		// style and at least one selected annotation.
		Add("fmt.copystyle", "copy",
			() => CopyStyle(), canExecute: () => Tab?.SelectedAnnots.Count == 1);
		Add("fmt.applystyle", "paste",
			() => ApplyCopiedStyle(), canExecute: () => _copiedStyle is not null && Tab?.SelectedAnnots.Count > 0);
		Add("fmt.applydefault", "comment-styles",
			() => ApplyDefaultStyle(), canExecute: () => Tab?.SelectedAnnots.Count > 0);
		Later("comments.locked", "lock");
		Later("comments.marked", "check");
		Later("comments.printable", "print");
		Later("comments.history", "audit");
		// Each id in ShapeConversions becomes its own placeholder command.
		foreach (var form in ContextMenus.ShapeConversions) Later(form, "distance");
		Add("comments.type", "convert", () => ChangeTypeDialog(), canExecute: () => CanModify && Tab?.SelectedAnnots.Count > 0);
		Add("comments.copytext", "copy",
			() => CopyCommentText(), canExecute: () => Tab?.SelectedAnnots.Count > 0);
		Later("edit.copyrich", "copy");
		Later("textsel.replace", "replace-text");
		Later("textsel.insert", "insert-text");
		Later("doc.move", "save-as");
		Later("doc.duplicatetab", "copy");
		Later("doc.titlestyle", "rename");
		Later("doc.trash", "trash");
		Add("doc.copypath", "copy", () => CopyToClipboard(Tab?.Session.FilePath),
			canExecute: () => !string.IsNullOrEmpty(Tab?.Session.FilePath));
		// File.Exists returns false for a null path, so these commands are disabled when no tab is
		// open or the document has no file on disk.
		Add("doc.copyfile", "copy", () => CopyFileAsync(),
			canExecute: () => File.Exists(Tab?.Session.FilePath));
		Add("doc.openfolder", "browse", () => OpenFolderOf(Tab?.Session.FilePath ?? ""),
			canExecute: () => File.Exists(Tab?.Session.FilePath));
		Add("ui.collapseribbon.cmd", "pane", () => _w.Ribbon.ToggleCollapsed(), null, null, () => _w.Ribbon.Collapsed, false, false);
		// Vorlesefunktion: liest den Textinhalt laut vor.
		Add("read.start", "read-aloud", () => { if (!ReadAloud.Speaking) ReadAloud.Toggle(_w); }, shortcut: "Ctrl+Shift+Y",
			canExecute: () => !ReadAloud.Speaking);
		// RefreshState is called after stopping so that the enabled states of the read commands,
		// which depend on ReadAloud.Speaking, update.
		Add("read.stop", "read-aloud", () => { ReadAloud.Stop(); _w.RefreshState(); }, canExecute: () => ReadAloud.Speaking);
		Add("read.toend", "read-aloud", () => { if (!ReadAloud.Speaking) ReadAloud.Toggle(_w); }, shortcut: "Ctrl+Shift+B, Ctrl+Shift+E",
			canExecute: () => !ReadAloud.Speaking);
		// „Seite vorlesen“ = die aktuell angezeigte Seite.
		Add("read.page", "read-aloud", () => { ReadAloud.SpeakPage(_w); }, shortcut: "Ctrl+Shift+V",
			canExecute: () => !ReadAloud.Speaking);
		// Reading the selection is enabled only while the text tool has a selection and nothing is
		// being read.
		Add("read.selection", "read-aloud", () => { ReadAloud.SpeakText(_w, SelectedText()); },
			canExecute: () => HasTextSelection() && !ReadAloud.Speaking);
	}

	/// <summary>Der ausgewählte Text des Textwerkzeugs.</summary>
	string SelectedText()
	{
		// An empty string is returned when there is no tab, the current tool is not the
		// text-selection tool, or nothing is selected.
		if (Tab is null || Tools.Current(Tab) is not SelectTextTool text || !text.HasSelection) return "";
		// The selected quads' texts are joined with single spaces, so line breaks in the selection
		// become spaces.
		return string.Join(" ", text.SelectedQuads().Select(q => q.Text));
	}

	/// <summary>
	/// Baut ein Menü aus Ids. Ids mit <c>@</c> reihen stattdessen die <paramref name="special"/>-Einträge
	/// ein – für dynamische Listen wie die Werkzeugpalette.
	/// </summary>
	public MenuFlyout BuildMenu(IEnumerable<string> ids,
		Func<string, IEnumerable<MenuFlyoutItemBase>>? special = null)
	{
		var menu = new MenuFlyout();
		foreach (var id in ids)
		{
			if (id == "-")
			{
				// A separator is added only after a non-separator item. For example, ["-", "a",
				// "-", "-", "b"] yields a, separator, b.
				if (menu.Items.Count > 0 && menu.Items[^1] is not MenuFlyoutSeparator)
					menu.Items.Add(new MenuFlyoutSeparator());
				continue;
			}
			if (id.StartsWith('@'))
			{
				// A missing callback, or a callback returning null, adds nothing for that id.
				foreach (var item in special?.Invoke(id) ?? [])
					menu.Items.Add(item);
				continue;
			}
			// Ids that are not registered are skipped silently, which can leave separators next to
			// each other; the check above still collapses them.
			if (!_reg.TryGet(id, out var cmd)) continue;
			// A command with a submenu becomes a submenu unless it is marked Split. Placeholder
			// groups stay visible but disabled.
			if (cmd.Menu is not null && !cmd.Split)
			{
				// Befehlsgruppe mit Untermenü.
				var sub = new MenuFlyoutSubItem { Text = cmd.Label, Icon = new ImageIcon { Source = Icons.Source(cmd.Icon) }, IsEnabled = !cmd.Later };
				foreach (var sid in _reg.MenuItems(cmd)) sub.Items.Add(sid);
				menu.Items.Add(sub);
			}
			else if (cmd.IsChecked is not null)
			{
				// The checked state and enablement are read once, when the menu is built, and are
				// not updated while it is open.
				var toggle = new ToggleMenuFlyoutItem { Text = cmd.Label, IsChecked = cmd.IsChecked(), IsEnabled = _reg.CanExecute(cmd), Icon = new ImageIcon { Source = Icons.Source(cmd.Icon) } };
				if (cmd.Shortcut is not null) toggle.KeyboardAcceleratorTextOverride = cmd.Shortcut;
				// Clicks go through _reg.Execute by id, not by calling the command directly.
				toggle.Click += (_, _) => _reg.Execute(cmd.Id);
				menu.Items.Add(toggle);
			}
			else
			{
				// Später verfügbare Befehle erhalten die Kennzeichnung „(später)“.
				var text = cmd.Label + (cmd.Later ? $" ({L.T("ui.later")})" : "");
				// A placeholder command keeps its normal item but gets a localized "(later)"
				// suffix. Its enabled state comes from _reg.CanExecute.
				menu.Items.Add(Ui.MenuItem(text, () => _reg.Execute(cmd.Id), cmd.Icon, cmd.Shortcut,
					_reg.CanExecute(cmd)));
			}
		}
		// Am Ende darf kein Trennstrich hängenbleiben.
		while (menu.Items.Count > 0 && menu.Items[^1] is MenuFlyoutSeparator)
			menu.Items.RemoveAt(menu.Items.Count - 1);
		return menu;
	}

	public void ShowMenu(FrameworkElement at, Point pos, IEnumerable<string> ids,
		Func<string, IEnumerable<MenuFlyoutItemBase>>? special = null)
	{
		var menu = BuildMenu(ids, special);
		// An empty menu is not shown at all, so a right-click with no applicable commands does
		// nothing.
		if (menu.Items.Count > 0) menu.ShowAt(at, pos);
	}

	/// <summary>Kontextmenü an einer Klickstelle: Kommentar, Textauswahl,
	/// Formularfeld oder Seite.</summary>
	public void PageContextMenu(DocTab tab, DocumentView view, PagePointer p)
	{
		// An annotation hit takes priority over both a text selection and a form field.
		var annot = view.AnnotAt(p);
		var fieldAt = FieldAt(view, p);
		string[] ids;
		if (annot is not null)
		{
			// Selection is compared by page and index, not by reference, because the hit-tested
			// annotation may be a different object from the one already held in the selection.
			if (!tab.SelectedAnnots.Any(s => s.Page == annot.Page && s.Index == annot.Index))
				SetSelection(view, [annot], false); // Rechtsklick wählt, sonst wirken die Befehle nicht
			// Once the clicked annotation has been ensured in the selection, the comment menu is
			// used.
			ids = ContextMenus.Comment;
		}
		else
		{
			// A form field gets its own menu only while the field-selection tool is active;
			// otherwise the page menu is used.
			if (Tools.Current(tab) is SelectTextTool text && text.HasSelection)
				ids = ContextMenus.TextSelection;
			else if (fieldAt is not null && Tools.Current(tab) is FieldSelectTool)
			{
				SelectField(view, fieldAt.Value.Item1); // wie beim Klick: Feld wird ausgewählt
				// The form-field menu is a fixed list rather than one of the shared context-menu
				// lists.
				ids = ["form.properties", "form.deletefield", "-", "edit.cut", "edit.copy", "edit.delete", "-", "form.taborder", "pane.fields"];
			}
			else ids = ContextMenus.Page;
		}
		// State is refreshed after the selection changes, because BuildMenu evaluates CanExecute
		// while it builds the items.
		_w.RefreshState();

		// The state object captures the click, the view, the tab and the hit annotation, so that
		// ExtraItems can build entries for that exact spot.
		var state = new ContextMenuState { pointer = p, owner = this, view = view, tab = tab, annot = annot };
		// The menu opens at the view's last recorded context position, not at the page pointer.
		ShowMenu(view, view.LastContextPosition, ids, id =>
		{
			// Item wraps a registered command as a single menu entry without an enabled flag.
			IEnumerable<MenuFlyoutItemBase> Item(Command c)
			{
				yield return Ui.MenuItem(c.Label, () => _reg.Execute(c.Id), c.Icon, c.Shortcut);
			}
			// Notiz an der Klickstelle.
			if (id == "#notehere")
			{
				// The note is created at the original click point p, which the closure captures.
				return [Ui.MenuItem(L.T("cmd.dropnote"), async () =>
				{
					await AddNoteAt(view, p);
				}, "add-comment", null, true)];
			}
			// "@note" (note at the click point) and "@convert" (shape conversions) come from the menu state.
			if (id.StartsWith('@')) return state.ExtraItems(id);
			// A registered id yields exactly one item for its command.
			if (_reg.TryGet(id, out _)) return [.. Item(_reg.Get(id))];
			// „Stile verwenden“: aktiver Stil je Kommentarart.
			if (id == "#usestyles")
			{
				// Each supported markup type gets an item that applies that type's current style
				// (colour, optional fill, border width and opacity) to the selection. The item is
				// disabled when nothing is selected.
				return [.. MarkupTypes.Supported.Select(t => Ui.MenuItem(t.GermanLabel, () => _ = ApplyStyle(
						s => s with { Color = Core.Content.Rgb.FromHex(Style(t.Key).Color), Interior = Style(t.Key).Fill is { } f ? Core.Content.Rgb.FromHex(f) : null,
							BorderWidth = Style(t.Key).Width, Opacity = Style(t.Key).Opacity },
						st => st), MarkupTypes.Icon(t.Key), enabled: tab.SelectedAnnots.Count > 0))];
			}
			// Vorhandene Kommentarart ändern: nur andere unterstützte Arten.
			if (id == "#converttype")
			{
				// The item list leaves out the subtype of the first selected annotation and the
				// caret and file-attachment types. Enablement follows the "comments.type" command.
				return [.. MarkupTypes.Supported.Where(t => t.Subtype != tab.SelectedAnnots[0].Subtype
						&& t.Key != MarkupTypes.Caret && t.Key != MarkupTypes.FileAttachment)
					.Select(t => Ui.MenuItem(t.GermanLabel, () => _ = ChangeType(t.Subtype),
						MarkupTypes.Icon(t.Key), enabled: _reg.CanExecute(_reg.Get("comments.type"))))];
			}
			// Any other id contributes no items.
			return [];
		});
	}

	/// <summary>
	/// Legt an einer Klickstelle eine Notiz an.
	/// </summary>
	async Task AddNoteAt(DocumentView view, PagePointer p)
	{
		// A negative page in the pointer means the click did not land on a page.
		var tab = Tab; if (tab is null || p.Page < 0) return;
		var style = Style("tool.note");
		// The clicked page's mapping converts view coordinates into page coordinates.
		var dependentPage = view.Map(p.Page);
		// The note's rectangle is a 20×20 view-unit square centred on the click; for example, a
		// click at (100, 50) gives the view rectangle (90, 40, 20, 20) before conversion. The page
		// rotation is stored with the spec.
		var spec = new AnnotSpec
		{
			Subtype = AnnotSubtype.Text,
			Page = p.Page,
			Rect = dependentPage.ToPage(new RectD(p.View.X - 10, p.View.Y - 10, 20, 20)),
			Color = style.Rgb, Opacity = style.Opacity, Author = Author,
			Contents = "", Icon = "Comment", Subject = L.T("cmd.tool.note"),
			PageRotation = tab.Session.Doc.Geometry[p.Page].Rotation,
		};
		// The new note is passed to Create under the "tool.note" id, so it is created like a note
		// placed with the note tool.
		await Create(view, "tool.note", [spec], true);
	}
}
