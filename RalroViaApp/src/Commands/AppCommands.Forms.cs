/*
 * Registers the form-field tools and commands, finds the field under a pointer, draws field
 * highlights, and fills fields by toggling, running a button action, picking an image, signing, or
 * typing into an inline editor laid over the page. Field lists are parsed off the UI thread and
 * cached per session against its Version, so FieldsOf, FieldsNow, FieldAt and UpdateFieldHighlight
 * all share _fieldCache. A click runs FieldClicked, then FillField, which first commits any open
 * editor and then either writes through SetFieldValues or calls OpenEditor. The open editor lives
 * in _editor and _editing, and CommitEditor and CommitEditorValue validate its text, close it, and
 * write only a changed value.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using ColorNs = Windows.UI.Color;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost {
    // --- Formulare -------------------------------------------------------
    private void RegisterForm() {
        Tool("tool.selectfields", "select-fields", () => new FieldSelectTool(this));
        // Feld-ERSTELLEN-Tools (ziehen das Feld auf)
        FieldTool("field.text", "field-text", FieldKind.Text);
        FieldTool("field.check", "field-check", FieldKind.Checkbox);
        FieldTool("field.radio", "field-radio", FieldKind.RadioButton);
        FieldTool("field.list", "field-list", FieldKind.ListBox);
        FieldTool("field.dropdown", "field-dropdown", FieldKind.ComboBox);
        FieldTool("field.button", "field-button", FieldKind.PushButton);
        FieldTool("field.date", "field-date", FieldKind.DateField);
        FieldTool("field.signature", "field-signature", FieldKind.Signature);
        FieldTool("field.image", "field-image", FieldKind.Image);
        FieldTool("field.barcode", "field-barcode", FieldKind.Barcode);
        // The toggle saves the setting at once and reruns highlighting for every open tab, so
        // views in all tabs are cleared or redrawn.
        Add("form.highlight", "highlight-fields",
            () => { Settings.Current.HighlightFields = !Settings.Current.HighlightFields; Settings.Save();
                foreach (var dt in _w.Docs) UpdateFieldHighlight(dt); },
            isOn: () => Settings.Current.HighlightFields);
        Add("form.identify", "identify-forms", () => IdentifyFields(), enabled: () => CanModify);
        Add("form.reset", "reset-form", () => ResetForm(), enabled: () => CanModify);
        Add("form.import", "form-import", () => ImportFormData(), enabled: () => CanModify);
        Add("form.export", "form-export", () => ExportFormData());
        Add("form.calculate", "calculate", () => CalculateForm(), enabled: () => CanModify);
        Add("form.taborder", "tab-order", () => TabOrderDialog(), enabled: () => CanModify);
        // Properties needs a selected field, and deleting also needs a modifiable document.
        Add("form.properties", "properties", () => SelectedFieldProperties(), enabled: () => _selectedField != null);
        Add("form.deletefield", "delete", () => DeleteSelectedField(), enabled: () => _selectedField != null && CanModify);
    }

    // Feld-Erstell-Werkzeug: Feld auf der Seite aufziehen
    private void FieldTool(string id, string icon, FieldKind kind) => Tool(id, icon,
        () => new RectTool(id, (v, page, rect, _) => CreateFieldAt(v, kind, page, rect), through: true),
        enabled: () => CanModify);

    // --- Felderkennung ---------------------------------------------------
    /// <summary>Felder des Dokuments – gecacht je Version, im Worker gelesen (Dokumentzustand gewinnt).</summary>
    public async Task<List<FieldEntry>> FieldsOf(DocTab tab) {
        // A cache hit needs BuiltAtRevision equal to the current Version; ver, Bytes and Doc are
        // captured before any await so the parsed list belongs to one snapshot.
        var s = tab.Session;
        if (_fieldCache.TryGetValue(s, out var cached) && cached.BuiltAtRevision == s.Version) return cached.Fields;
        var ver = s.Version; var data = s.Bytes; var doc = s.Doc;
        // HasForm is asked on the Pdfium thread, and only then are the bytes parsed on the thread
        // pool; a parse error other than out-of-memory is logged and yields an empty list, which
        // is cached like a real result.
        var fields = await PdfiumThread.Run(() => doc.HasForm, WorkPriority.Interactive)
            ? await Task.Run(() => { try { return FormFields.List(data); } catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Error($"fields: {ex.Message}"); return new List<FieldEntry>(); } })
            : new List<FieldEntry>();
        // If an edit bumped Version during the awaits, this caller still gets the list but it is
        // not cached, so the next call parses again.
        if (s.Version == ver) _fieldCache[s] = (ver, fields);
        return fields;
    }

    /// <summary>Synchron lesen, was schon berechnet ist (für Klick-Trefferprüfung); löst sonst eine Berechnung aus.</summary>
    private List<FieldEntry>? FieldsNow(DocTab tab) {
        var s = tab.Session;
        if (_fieldCache.TryGetValue(s, out var cached) && cached.BuiltAtRevision == s.Version) return cached.Fields;
        // _fieldLoading keeps a second load for the same session from starting; the continuation
        // runs on the UI context and removes the mark whether the load succeeded or failed, and
        // the null result makes FieldAt report no field until the cache is filled.
        if (_fieldLoading.Add(s)) FieldsOf(tab).ContinueWith(_ => _fieldLoading.Remove(s), TaskScheduler.FromCurrentSynchronizationContext());
        return null;
    }

    /// <summary>
    /// Null when no open tab holds this view.
    /// </summary>
    private DocTab? TabOf(DocumentView v) => _w.Docs.FirstOrDefault(t => t.Views.Contains(v));

    /// <summary>Das Feld (und Widget) unter <paramref name="p"/>.</summary>
    public (FieldEntry, int)? FieldAt(DocumentView v, PagePointer p) {
        var tab = TabOf(v);
        // A negative page means the pointer is not over a page.
        if (tab is null || p.Page < 0) return null;
        var fields = FieldsNow(tab);
        if (fields is null) return null;
        // Fields are scanned back to front so the last-listed of overlapping fields wins; the
        // returned widget index later selects the radio on-state or the signature rectangle.
        for (int i = fields.Count - 1; i >= 0; i--)             // spätere liegen oben
            for (int w = 0; w < fields[i].Widgets.Count; w++) {
                var wd = fields[i].Widgets[w];
                if (wd.Page == p.Page && wd.Rect.Contains(p.Pdf.X, p.Pdf.Y) && !fields[i].Spec.Hidden) return (fields[i], w);
            }
        return null;
    }

    /// <summary>Hover ohne Aktion: liegt der Zeiger über einem ausfüllbaren Feld (Zeigerform).</summary>
    public bool IsFieldAt(DocumentView v, PagePointer p) => FieldAt(v, p) is { Item1.Spec.ReadOnly: false } t && t.Item1.Kind != FieldKind.Barcode;

    /// <summary>Inhalte/Formular geändert → Markierungen neu.</summary>
    public void OnDocumentChanged(DocTab tab, ChangeInfo change) {
        // Highlights are rebuilt only for structure, field or annotation changes; the fields pane
        // refreshes only for the active tab, while autosave hears of every change.
        if (change.Structure || change.Fields || change.Annotations) UpdateFieldHighlight(tab);
        if (tab == Tab) _w.Left.Pane<FieldsPane>()?.Refresh();
        Features.Autosave.OnChanged(tab);
    }

    public async Task UpdateFieldHighlight(DocTab tab) {
        // With highlighting off, the "fields" decoration group is removed from every view and no
        // fields are read.
        if (!Settings.Current.HighlightFields) { foreach (var v in tab.Views) v.ClearDecorations("fields"); return; }
        var fields = await FieldsOf(tab);
        var brush = Theme.Brush("FieldFill");
        // Required fields get a red outline over the theme fill; all others have no stroke.
        var required = new Microsoft.UI.Xaml.Media.SolidColorBrush(ColorNs.FromArgb(255, 220, 40, 40));
        // One decoration per widget on a real page, skipping hidden and barcode fields; the same
        // list replaces the group on every view of the tab.
        var decos = fields.Where(f => !f.Spec.Hidden && f.Kind != FieldKind.Barcode)
            .SelectMany(f => f.Widgets.Where(w => w.Page >= 0).Select(w =>
                new Decoration { Group = "fields", Page = w.Page, Rects = [w.Rect], Fill = brush,
                    Stroke = f.Spec.Required ? required : null, StrokeWidth = 1.2 })).ToList();
        foreach (var v in tab.Views) v.SetDecorations("fields", decos);
    }

    /// <summary>Klick auf ein Feld: ausfüllen (Textfeld-Editor / Ankreuzen / Aktion / Unterschrift / Bild).</summary>
    public bool FieldClicked(DocumentView v, PagePointer p) {
        // False only when no field is under the point, so the caller can handle the click
        // otherwise; every other path consumes the click, even when nothing gets filled.
        if (FieldAt(v, p) is not (var f, var widget) || TabOf(v) is not { } tab) return false;
        // Read-only fields swallow the click, except push buttons, which still run their action.
        if (f.Spec.ReadOnly && f.Kind != FieldKind.PushButton) return true;
        // A read-only session still allows filling when its security settings permit form filling;
        // otherwise a warning is shown.
        if (tab.Session.ReadOnly && !tab.Session.Security.MayFillForms) { _w.Toast(L.T("form.readonly"), InfoBarSeverity.Warning); return true; }
        // Not awaited, so the click handler returns before filling finishes.
        _ = FillField(tab, v, f, widget);
        return true;
    }

    // --- Ausfüllen -------------------------------------------------------
    private async Task FillField(DocTab tab, DocumentView v, FieldEntry f, int widget) {
        // If the open editor's value fails validation, that editor stays and the clicked field is
        // not filled.
        if (!await CommitEditor()) return;
        switch (f.Kind) {
            case FieldKind.Checkbox:
                // A checkbox toggles: any non-empty value becomes "", an empty one becomes the
                // clicked widget's on-state.
                await SetFieldValues(tab, new() { [f.Name] = f.Value.Length > 0 ? "" : f.Widgets[widget].OnState });
                break;
            case FieldKind.RadioButton: {
                // Clicking the radio that is already on writes nothing, so a radio group is never
                // cleared by a click.
                var on = f.Widgets[widget].OnState;
                if (f.Value != on) await SetFieldValues(tab, new() { [f.Name] = on });
                break;
            }
            case FieldKind.PushButton:
                // "reset" resets without asking, "print" runs the print command, and "url:X" opens
                // X; any other action goes to FieldButtonAction.
                switch (f.Spec.Action) {
                    case "reset": await ResetForm(ask: false); break;
                    case "print": await _reg.Execute("file.print"); break;
                    case { } a when a.StartsWith("url:"): await OpenUri(a[4..]); break;
                    default: await FieldButtonAction(tab, f); break;
                }
                break;
            case FieldKind.Image: {
                // Cancelling leaves the field as it was; otherwise the file's bytes go to SetImage
                // inside an Edit whose change covers only f.Page.
                var file = await Dialogs.PickFile([".png", ".jpg", ".jpeg", ".bmp", ".gif"]);
                if (file is null) return;
                var data = await File.ReadAllBytesAsync(file);
                await Edit(L.T("form.fill"), b => FormFields.SetImage(b, f.Name, data),
                    new ChangeInfo { Pages = [f.Page], Fields = true, Annotations = true }, tab);
                break;
            }
            case FieldKind.Signature:
                // Signing stops when CheckSignable returns false, else it signs at the clicked
                // widget's page and rectangle under the field name.
                if (!await CheckSignable(tab)) break;
                await SignAt(tab, f.Widgets[widget].Page, f.Widgets[widget].Rect, f.Name);
                break;
            case FieldKind.Barcode: break;   // nur Anzeige
            default:
                // Text, date, list and dropdown fields, and any other kind not handled above, use
                // the inline editor.
                OpenEditor(tab, v, f, widget);
                break;
        }
    }

    /// <summary>
    /// Every action not handled in FillField only shows a notice and completes at once.
    /// </summary>
    private Task FieldButtonAction(DocTab tab, FieldEntry f) {
        _w.Toast(L.T("form.button.noscript"), InfoBarSeverity.Informational);   // kein JS in unserer Engine
        return Task.CompletedTask;
    }

    // --- Inline-Editor ----------------------------------------------------
    private void OpenEditor(DocTab tab, DocumentView v, FieldEntry f, int widget) {
        // The widget rectangle is converted from PDF coordinates to the view's layout coordinates
        // for the overlay.
        var r = v.PdfRectToLayout(f.Widgets[widget].Page, f.Widgets[widget].Rect);
        // Automatische Schriftgröße (0): aus der Feldhöhe, 6–12 pt.
        double fs = f.Spec.FontSize > 0 ? f.Spec.FontSize : Math.Clamp(f.Widgets[widget].Rect.H * .62, 6, 12);
        // Automatic size is height times 0.62 clamped to 6–12 pt, e.g. a 14 pt tall widget gives
        // 8.68 pt and a 30 pt one gives 12; multiline fields with automatic size use 10 pt
        // instead.
        if (f.Spec.Multiline && f.Spec.FontSize <= 0) fs = 10;
        // For example 12 pt becomes 16 DIP.
        double sz = fs * 4.0 / 3.0;                            // pt → DIP
        Microsoft.UI.Xaml.FrameworkElement editor;
        // Lists and dropdowns both edit in a ComboBox at least 60 wide and 20 high, whatever the
        // widget size.
        if (f.Kind is FieldKind.ComboBox or FieldKind.ListBox) {
            var cb = new Microsoft.UI.Xaml.Controls.ComboBox {
                ItemsSource = f.Spec.Options.ToList(),
                SelectedItem = f.Spec.Options.Contains(f.Value) ? f.Value : null,
                IsEditable = f.Spec.Editable, Width = Math.Max(r.Width, 60), MinHeight = 0, Height = Math.Max(r.Height, 20),
                FontSize = sz, Padding = new(2, 0, 2, 0),
            };
            // An editable combo starts with the current value as text even when it is not one of
            // the options, where SelectedItem stays null.
            if (f.Spec.Editable) cb.Text = f.Value;
            // Picking an option commits it immediately.
            cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is string s) _ = CommitEditorValue(s); };
            // A non-editable combo opens its list as soon as it loads.
            cb.Loaded += (_, _) => { cb.Focus(FocusState.Programmatic); if (!f.Spec.Editable) cb.IsDropDownOpen = true; };
            cb.KeyDown += async (_, e) => {
                // Tab commits and moves to the next field, or the previous one with Shift held;
                // this path moves on whatever the commit returned.
                if (e.Key == Windows.System.VirtualKey.Tab) { e.Handled = true; await CommitEditor(); await MoveToNextField(tab, v, f, !IsShift()); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; CloseEditor(); }
            };
            // On focus loss an editable combo commits its text; a non-editable one closes only if
            // its list is not open, so the list opened on load keeps the editor alive.
            cb.LostFocus += (_, _) => { if (f.Spec.Editable) _ = CommitEditorValue(cb.Text); else if (!cb.IsDropDownOpen) CloseEditor(); };
            editor = cb;
        } else {
            // Datumsfeld: Rohwert editieren, Datumsmuster als Platzhalter (tt/mm/jjjj).
            var tb = new Microsoft.UI.Xaml.Controls.TextBox {
                Text = f.Kind == FieldKind.DateField || f.Spec.Format == FieldFormat.None ? f.Value
                    : FormFields.Display(f.Spec with { Format = f.Spec.Format == FieldFormat.Phone ? FieldFormat.Plain : f.Spec.Format }, f.Value),
                AcceptsReturn = f.Spec.Multiline, TextWrapping = f.Spec.Multiline ? Microsoft.UI.Xaml.TextWrapping.Wrap : Microsoft.UI.Xaml.TextWrapping.NoWrap,
                Width = r.Width, Height = r.Height, MinHeight = 0, MinWidth = 0,
                FontSize = sz, Padding = new(2.0 / 0.75, 0, 2.0 / 0.75, 0),
                MaxLength = f.Spec.MaxLength > 0 ? f.Spec.MaxLength : 0,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Arial"),
                VerticalContentAlignment = f.Spec.Multiline ? Microsoft.UI.Xaml.VerticalAlignment.Top : Microsoft.UI.Xaml.VerticalAlignment.Center,
                PlaceholderText = f.Kind == FieldKind.DateField ? f.Spec.DateFormat.ToLowerInvariant().Replace("yyyy", "jjjj").Replace("dd", "tt") : "",
                TextAlignment = f.Spec.Align switch { 1 => Microsoft.UI.Xaml.TextAlignment.Center, 2 => Microsoft.UI.Xaml.TextAlignment.Right, _ => Microsoft.UI.Xaml.TextAlignment.Left },
                IsSpellCheckEnabled = !f.Spec.Password && f.Spec.Format == FieldFormat.None,
            };
            // Dates and unformatted fields start from the raw value, other formats from
            // FormFields.Display with Phone shown as Plain; a password field then starts empty.
            if (f.Spec.Password) tb.Text = "";
            tb.Loaded += (_, _) => { tb.Focus(FocusState.Programmatic); tb.SelectAll(); };
            tb.KeyDown += async (_, e) => {
                // Tab moves on only after a successful commit; Enter in a single-line box commits
                // without moving, and Escape discards the typed text.
                if (e.Key == Windows.System.VirtualKey.Tab) { e.Handled = true; if (await CommitEditor()) await MoveToNextField(tab, v, f, !IsShift()); }
                else if (e.Key == Windows.System.VirtualKey.Enter && !f.Spec.Multiline) { e.Handled = true; await CommitEditorValue(tb.Text); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; CloseEditor(); }
            };
            // Focus loss commits; invalid text keeps the editor open with a warning.
            tb.LostFocus += (_, _) => _ = CommitEditor();
            editor = tb;
        }
        // The editor is placed on the overlay canvas at the widget's layout position, and _editor
        // and _editing are set only after it is added.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(editor, r.X);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(editor, r.Y);
        v.Overlay.Children.Add(editor);
        _editor = editor; _editing = (tab, f);
    }

    private static bool IsShift() => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void CloseEditor() {
        var e = _editor;
        // State is cleared before removal, so a commit triggered while removing finds no editor
        // and returns true.
        _editor = null; _editing = null;
        if (e is { Parent: Microsoft.UI.Xaml.Controls.Panel p }) p.Children.Remove(e);
    }

    /// <summary>Liest den Editor, validiert, stellt das Feld-Wertobjekt auf den roh gespeicherten Wert um, abschließen.</summary>
    private async Task<bool> CommitEditor() {
        // No open editor counts as success so callers such as FillField proceed.
        if (_editor is null || _editing is null) return true;
        // A password box starts empty, so leaving it untouched keeps the stored password; Enter
        // commits what was typed, even nothing.
        if (_editing.Value.Item2.Spec.Password && _editor is Microsoft.UI.Xaml.Controls.TextBox { Text.Length: 0 }) { CloseEditor(); return true; }
        // A text box gives its text, an editable combo its typed text, and any other combo its
        // selected string or else the unchanged current value.
        string text = _editor is Microsoft.UI.Xaml.Controls.TextBox tb ? tb.Text
            : _editor is Microsoft.UI.Xaml.Controls.ComboBox cb
              ? (cb.IsEditable ? cb.Text : cb.SelectedItem as string ?? _editing.Value.Item2.Value) : "";
        return await CommitEditorValue(text);
    }

    private async Task<bool> CommitEditorValue(string text) {
        // Null when the editor was already closed, e.g. a selection commit followed by a
        // focus-loss commit.
        if (_editing is null) return true;
        var (tab, f) = _editing.Value;
        // Normalize gives the stored form or an error key; an error shows the localized
        // "form.invalid." message, keeps the editor open and returns false.
        var (norm, error) = FormFields.Normalize(f.Spec, text);
        if (error is not null) { _w.Toast(L.T("form.invalid." + error), InfoBarSeverity.Warning); return false; }
        CloseEditor();
        // An unchanged value creates no edit.
        if (norm == f.Value) return true;
        await SetFieldValues(tab, new() { [f.Name] = norm });
        return true;
    }

    // --- Feldwerte schreiben ----------------------------------------------
    private async Task SetFieldValues(DocTab tab, Dictionary<string, string> values) {
        // Betroffene Seiten für gezielte Aktualisierung der Overlays.
        var pages = (await FieldsOf(tab)).SelectMany(x => x.Widgets.Select(w => w.Page)).Where(p => p >= 0).Distinct().ToArray();
        // The page list covers every page holding any field widget, not just the changed fields,
        // and is passed in the ChangeInfo together with the field and annotation flags.
        await Edit(L.T("form.fill"), b => FormFields.SetValues(b, values, true),
            new ChangeInfo { Pages = pages, Fields = true, Annotations = true }, tab);
    }
}
