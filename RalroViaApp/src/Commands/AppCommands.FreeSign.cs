/*
 * Lets the user create, pick and place a stored handwritten-style signature or initials image as a
 * stamp annotation, and registers the review and bookmark commands, including a spell check over
 * comments and form fields. PlaceFreeSign shows the picker, keeps the chosen image and initials
 * flag in _freeSign and _freeSignInitials, and switches to the Free Sign tool. NextFreeSign then
 * reads those two fields to build each stamp spec. CreateFreeSign makes a new image by drawing,
 * typing or importing and writes it to the secure store. SpellCheckDialog walks every issue
 * interactively and applies all corrections as one document edit.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Documents;
using RalroVia.App.Features;
using RalroVia.App.Panes;
using RalroVia.App.Shell;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Content;
using RalroVia.Core.Engine;
using RalroVia.Core.Forms;
using RalroVia.Core.Pdfium;
using Windows.UI;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;

namespace RalroVia.App.Commands;

public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    /// <summary>Builds the stamp spec for the stored Free Sign, scaled to signature or initials size.</summary>
    private Task<AnnotSpec?> NextFreeSign()
    {
        // With no image chosen yet there is nothing to stamp, so the caller gets null rather than
        // a spec.
        if (_freeSign is null)
            return Task.FromResult<AnnotSpec?>(null);
        var (w, h) = SignatureImages.Size(_freeSign);
        // Width starts at 150 for a signature or 54 for initials, and height follows the image's
        // aspect ratio with a floor of 12. For example, a 300×100 signature gives 150×50, which is
        // under the 60 cap and stays as is.
        double width = _freeSignInitials ? 54 : 150;
        double height = Math.Max(12, width * h / Math.Max(1, w));
        // Tall images are capped at 60 (signature) or 40 (initials) and the width is then rescaled
        // to keep the ratio. For example, 100×200 initials first give 54×108, which becomes 20×40.
        if (height > (_freeSignInitials ? 40 : 60))
        {
            height = _freeSignInitials ? 40 : 60;
            width = height * w / Math.Max(1, h);
        }
        return Task.FromResult<AnnotSpec?>(new AnnotSpec
        {
            Subtype = AnnotSubtype.Stamp,
            Rect = new RectD(0, 0, width, height),
            Image = _freeSign,
            Color = Rgb.Black,
            Contents = L.T(_freeSignInitials ? "freesign.initials.contents" : "freesign.signature.contents"),
            Subject = L.T(_freeSignInitials ? "freesign.initials" : "freesign.signature"),
            Author = Author,
            Name = "TALMERIO-FreeSign",
        });
    }

    private async Task PlaceFreeSign()
    {
        // A null result means the picker closed without a choice, so the current selection and
        // tool are left unchanged.
        var picked = await PickFreeSign();
        if (picked is not { } p)
            return;
        _freeSign = p.Image;
        _freeSignInitials = p.Initials;
        // Selecting the tool comes after the fields are set, so the first stamp the tool requests
        // already uses the new image.
        Tools.Select("tool.freesign");
        _w.Toast(L.T("freesign.placehint"), InfoBarSeverity.Informational);
    }

    private async Task<(byte[] Image, bool Initials)?> PickFreeSign()
    {
        (byte[] Image, bool Initials)? result = null;
        // The picker gets a getter for dlg rather than its value. The dialog is built only after
        // the panel is filled, and the closure reads the variable once it has been assigned.
        ContentDialog? dlg = null;
        var panel = Ui.Col(10);
        // The callback records the user's choice in result, which stays null if the dialog is
        // simply closed.
        await FillFreeSignPicker(panel, () => dlg, r => result = r);
        dlg = Dialogs.Make(L.T("cmd.freesign.place"), panel, L.T("ui.close"));
        // With no default button, pressing Enter does not close the picker before a choice is
        // made.
        dlg.DefaultButton = ContentDialogButton.None;
        await Dialogs.ShowAsync(dlg);
        return result;
    }

    /// <summary>Manage Free Sign: add image, scan, type, use, rename, delete.</summary>
    private async Task ManageFreeSign()
    {
        ContentDialog? dlg = null;
        bool again = false;
        // The manager is rebuilt and shown again after each create request. The loop ends only
        // when the dialog closes without the again callback having fired.
        while (true)
        {
            again = false;
            var panel = Ui.Col(10);
            await FillFreeSignManager(panel, () => dlg, () => again = true);
            dlg = Dialogs.Make(L.T("cmd.freesign.manage"), panel, L.T("ui.close"));
            await Dialogs.ShowAsync(dlg);
            if (!again)
                break;
            // _pendingKind equal to "ini" chooses initials, and any other value chooses a
            // signature.
            await CreateFreeSign(_pendingKind == "ini");
        }
    }

    private async Task<byte[]?> CreateFreeSign(bool initials)
    {
        // Each pointer press starts a new inner list, so strokes stays in step with the Polyline
        // shapes that show the same ink on the canvas.
        var strokes = new List<List<PointD>>();
        var canvas = new Canvas
        {
            Width = 520,
            Height = 170,
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
        };
        // The baseline is a guide only. It is a canvas child but is not in strokes, so it never
        // reaches the rendered image.
        var baseLine = new Line
        {
            X1 = 20, X2 = 500, Y1 = 130, Y2 = 130,
            Stroke = new SolidColorBrush(Color.FromArgb(255, 200, 205, 215)),
            StrokeThickness = 1,
        };
        canvas.Children.Add(baseLine);
        Polyline? current = null;
        var inkBrush = new SolidColorBrush(Color.FromArgb(255, 20, 35, 90));
        canvas.PointerPressed += (_, e) =>
        {
            var pt = e.GetCurrentPoint(canvas).Position;
            current = new Polyline { Stroke = inkBrush, StrokeThickness = 2.4 };
            current.Points.Add(pt);
            canvas.Children.Add(current);
            strokes.Add(new List<PointD> { new PointD(pt.X, pt.Y) });
            // Capturing the pointer keeps move and release events coming while the pen or mouse is
            // outside the canvas, so a stroke does not break off at the edge.
            canvas.CapturePointer(e.Pointer);
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Moves without a pressed pointer, or after Clear, are ignored so no points are added
            // to a finished stroke.
            if (current is null || strokes.Count == 0)
                return;
            var pt = e.GetCurrentPoint(canvas).Position;
            current.Points.Add(pt);
            strokes[^1].Add(new PointD(pt.X, pt.Y));
        };
        canvas.PointerReleased += (_, e) =>
        {
            // Releasing ends the current stroke. The next press opens a separate list instead of
            // joining the two strokes.
            current = null;
            canvas.ReleasePointerCapture(e.Pointer);
        };
        var clear = Ui.Button(L.T("freesign.clear"), () =>
        {
            strokes.Clear();
            // Clearing removes every child, so the baseline has to be added back by hand.
            canvas.Children.Clear();
            canvas.Children.Add(baseLine);
            current = null;
        });
        var drawPanel = Ui.Col(6, new Border { Child = canvas, BorderBrush = Theme.Brush("PaneBorder"), BorderThickness = new Thickness(1) }, clear);

        var fonts = SignatureImages.InstalledHandwritingFonts().ToList();
        // If no handwriting fonts are installed, Segoe UI is used, so fonts[0] and the combo box
        // always have an entry.
        if (fonts.Count == 0)
            fonts.Add("Segoe UI");
        var typed = new TextBox
        {
            Width = 380,
            Text = initials ? Initials(Author) : Author,
            PlaceholderText = L.T("freesign.typeplaceholder"),
        };
        var fontBox = new ComboBox { Width = 220, ItemsSource = fonts, SelectedIndex = 0 };
        var preview = new TextBlock
        {
            FontSize = 40,
            Text = typed.Text,
            FontFamily = new FontFamily(fonts[0]),
            Foreground = inkBrush,
        };
        typed.TextChanged += (_, _) => preview.Text = typed.Text;
        fontBox.SelectionChanged += (_, _) =>
        {
            if (fontBox.SelectedItem is string font)
                preview.FontFamily = new FontFamily(font);
        };
        var typePanel = Ui.Col(8, typed, fontBox,
            new Border { Child = preview, Background = new SolidColorBrush(Microsoft.UI.Colors.White), Padding = new Thickness(12), MinHeight = 90 });

        byte[]? imageBytes = null;
        var imgPreview = new Image { Height = 110, MaxWidth = 500, Stretch = Stretch.Uniform };
        var whiteBox = new CheckBox { Content = L.T("freesign.whitetransparent"), IsChecked = true };
        var pick = Ui.Button(L.T("freesign.pickimage"), async () =>
        {
            byte[]? img = await PickImageBytes(L.T("freesign.pickimage"), L.T("freesign.imagefilter"));
            if (img is null)
                return;
            imageBytes = img;
            var bmp = new BitmapImage();
            // The picked bytes are copied into a memory stream and rewound to the start so the
            // bitmap decoder reads them from the beginning for the preview.
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(img.AsBuffer());
            stream.Seek(0);
            await bmp.SetSourceAsync(stream);
            imgPreview.Source = bmp;
        });
        var imagePanel = Ui.Col(8, pick, whiteBox,
            new Border { Child = imgPreview, Background = new SolidColorBrush(Microsoft.UI.Colors.White), Padding = new Thickness(8), MinHeight = 120 });

        var modes = new RadioButtons { MaxColumns = 3 };
        modes.Items.Add(L.T("freesign.draw"));
        modes.Items.Add(L.T("freesign.type"));
        modes.Items.Add(L.T("freesign.image"));
        modes.SelectedIndex = 0;
        var host = new ContentControl { Content = drawPanel, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Index 1 shows the type panel, index 2 the image panel, and anything else the drawing
        // canvas. Only the panel for the selected mode is used when saving.
        modes.SelectionChanged += (_, _) => host.Content = modes.SelectedIndex switch
        {
            1 => typePanel,
            2 => imagePanel,
            _ => drawPanel,
        };

        var color = new ComboBox
        {
            Width = 160,
            ItemsSource = new[] { L.T("freesign.color.blue"), L.T("freesign.color.black") },
            SelectedIndex = 0,
        };
        var content = Ui.Col(10, modes, host,
            Ui.Row(8, Ui.Text(L.T("freesign.color"), 12.5, "Text", null, TextWrapping.NoWrap), color),
            Ui.Text(L.T("freesign.legal"), 11.5, "TextMuted", null, TextWrapping.Wrap));
        // Any result other than Save, including Cancel or closing the dialog, returns null and
        // stores nothing.
        if (await Dialogs.ShowAsync(Dialogs.Make(L.T(initials ? "freesign.addini" : "freesign.addsig"), content, L.T("ui.save"), null, L.T("ui.cancel"))) != ContentDialogResult.Primary)
            return null;

        // Index 1 is black. Index 0, the default, is a dark blue.
        var ink = color.SelectedIndex == 1 ? Rgb.Black : new Rgb(0.08, 0.14, 0.45);
        byte[]? png;
        try
        {
            // Each mode yields null when it has no input: blank text after trimming, no picked
            // image, or no strokes. The transparency checkbox only affects the image mode.
            png = modes.SelectedIndex switch
            {
                1 => typed.Text.Trim().Length == 0 ? null
                    : SignatureImages.FromText(typed.Text.Trim(), (string)fontBox.SelectedItem, ink, 64),
                2 => imageBytes is null ? null
                    : SignatureImages.FromImage(imageBytes, whiteBox.IsChecked == true, 200),
                _ => strokes.Count == 0 ? null
                    : SignatureImages.FromStrokes(strokes.Select(s => (IReadOnlyList<PointD>)s).ToList(), ink, 2.4),
            };
        }
        catch (ArgumentException)
        {
            // An ArgumentException from the renderers is treated the same as empty input, so the
            // user sees the warning toast instead of an unhandled error.
            png = null;
        }
        if (png is null)
        {
            _w.Toast(L.T("freesign.empty"), InfoBarSeverity.Warning);
            return null;
        }
        // The storage key combines sig or ini with the local time to the second, so each saved
        // image gets its own entry.
        Secure.Store.Write("freesign-" + (initials ? "ini" : "sig") + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"), png);
        _w.Toast(L.T("freesign.saved"), InfoBarSeverity.Success);
        return png;
    }

    /// <summary>
    /// Takes the uppercased first letter of each space-separated word and adds a dot after it, so
    /// "ab cd" gives "A.C.". Repeated spaces are skipped, and an empty name gives an empty string.
    /// </summary>
    private static string Initials(string name) => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + "."));

    private void RegisterReview()
    {
        // Spell check is bound to F7 and enabled only while a document is open.
        Add("review.spellcheck", "spell-check", () => SpellCheckDialog(), "F7", () => HasDoc);
        Add("review.wordcount", "word-count", () => WordCount());
        // The trailing string holds extra German and English search terms for the compare command.
        Add("review.compare", "compare", () => CompareDialog(), null, null, null, false, null, false, false, KeyScope.Document, "vergleichen unterschiede compare diff");
        Add("access.check", "accessibility", null, null, null, null, false, null, true);
        Add("access.readingorder", "reading-order", null, null, null, null, false, null, true);
        Add("access.alttext", "add-image", null, null, null, null, false, null, true);
    }

    private void RegisterBookmarks()
    {
        // Every bookmark command except text export is enabled only when CanModify is true. The
        // pane-level actions run through BookmarkPane on the bookmark pane.
        Add("bm.add", "add-bookmark", () => AddBookmarkFromView(), "Ctrl+Shift+B", () => CanModify);
        Add("bm.fromtext", "bookmark-text", () => BookmarksFromText(), null, () => CanModify);
        Add("bm.everyn", "bookmark-nth", () => BookmarksEveryN(), null, () => CanModify);
        Add("bm.fromhighlights", "bookmark-highlights", () => BookmarksFromHighlights(), null, () => CanModify);
        Add("bm.rename", "rename", () => BookmarkPane(p => p.Rename()), null, () => CanModify);
        Add("bm.delete", "delete", () => BookmarkPane(p => p.Delete()), null, () => CanModify);
        Add("bm.promote", "back", () => BookmarkPane(p => p.Promote()), null, () => CanModify);
        Add("bm.demote", "forward", () => BookmarkPane(p => p.Demote()), null, () => CanModify);
        Add("bm.sort", "reverse", () => BookmarkPane(p => p.Sort()), null, () => CanModify);
        Add("bm.buildtoc", "toc", () => BuildTocAsync(), null, () => CanModify);
        Add("bm.exporttext", "export-text", () => ExportBookmarks());
        Add("bm.importtext", "import", () => ImportBookmarks(), null, () => CanModify);
    }

    /// <summary>Spell-checks markup comments and plain text fields, then writes all corrections in one edit.</summary>
    private async Task SpellCheckDialog()
    {
        if (Tab is not { } tab)
            return;
        // The checker language is en-US when the UI language is "en" and de-DE otherwise. A null
        // checker means no dictionary is available, and the user is told so.
        using var sc = SpellCheck.Create(L.Language == "en" ? "en-US" : "de-DE");
        if (sc is null)
        {
            await Dialogs.Message(L.T("cmd.review.spellcheck"), L.T("spell.none"));
            return;
        }
        var doc = tab.Session.Doc;
        // Annotations are read on the Pdfium thread. Only markup annotations with non-blank
        // contents are collected, across every page.
        var annots = await PdfiumThread.Run(() =>
        {
            var list = new List<AnnotInfo>();
            for (int page = 0; page < doc.PageCount; page++)
                list.AddRange(doc.Annotations(page).Where(a => a.IsMarkup && a.Contents.Trim().Length > 0));
            return list;
        });
        var fields = (await FieldsOf(tab))
            .Where(f => f.Kind == FieldKind.Text && f.Spec.Format == FieldFormat.None && !f.Spec.Password && f.Value.Length > 0)
            .ToList();

        var items = new List<SpellItem>();
        foreach (var a in annots)
        {
            int page = a.Page, index = a.Index;
            // Apply is curried. Given the corrected text, it returns a byte-to-byte edit that
            // rewrites that one annotation, using the page and index copied into locals here.
            items.Add(new SpellItem("comment", L.F("spell.comment", a.Page + 1), a.Contents, text => b =>
                a.Subtype == AnnotSubtype.FreeText
                    ? AnnotWriter.Update(b, [(page, index)], s => s with { Contents = text })
                    : AnnotWriter.SetContents(b, page, index, text)));
        }
        foreach (var f in fields)
        {
            string name = f.Name;
            items.Add(new SpellItem("field", L.F("spell.field", f.Name), f.Value, text => b =>
                FormFields.SetValues(b, new Dictionary<string, string> { [name] = text }, true)));
        }
        if (items.Count == 0)
        {
            await Dialogs.Message(L.T("cmd.review.spellcheck"), L.T("spell.nothing"));
            return;
        }

        var ignoredAll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changes = new List<Func<byte[], byte[]>>();
        int fixedCount = 0;
        bool cancelled = false;
        foreach (var item in items)
        {
            string text = item.Text;
            int from = 0;
            while (true)
            {
                // The checker runs on the current text each pass, so positions stay correct after
                // earlier replacements. Issues before from and words ignored with Ignore All are
                // dropped.
                var issues = sc.Check(text).Where(i => i.Start >= from && !ignoredAll.Contains(i.Word)).ToList();
                if (issues.Count == 0)
                    break;
                var issue = issues[0];
                var answer = await AskSpelling(sc, item, text, issue);
                // A null answer cancels the whole run. Edits for items already finished are still
                // applied below.
                if (answer is not { } ans)
                {
                    cancelled = true;
                    break;
                }
                var (action, replacement) = ans;
                switch (action)
                {
                    case "change":
                        // A change splices in the replacement and moves from past it. For example,
                        // "teh cat" with the issue at 0, length 3, and replacement "the" becomes
                        // "the cat" with from set to 3.
                        text = text.Substring(0, issue.Start) + replacement + text.Substring(issue.Start + issue.Length);
                        from = issue.Start + replacement.Length;
                        fixedCount++;
                        continue;
                    case "ignoreall":
                        ignoredAll.Add(issue.Word);
                        sc.Ignore(issue.Word);
                        continue;
                    // Add leaves from unchanged and re-checks from the same point once the word is
                    // in the checker's dictionary.
                    case "add":
                        sc.Add(issue.Word);
                        continue;
                }
                // Any other action skips just this occurrence by moving from past the word.
                from = issue.Start + issue.Length;
            }
            if (cancelled)
                break;
            // An edit is queued only when the item's text actually changed.
            if (text != item.Text)
                changes.Add(item.Apply(text));
        }

        if (changes.Count > 0)
        {
            // All queued edits run in item order inside a single Edit, each taking the previous
            // bytes, so the spell check is one change. Every page is marked as affected.
            await Edit(L.T("cmd.review.spellcheck"), b => changes.Aggregate(b, (acc, f) => f(acc)), new ChangeInfo
            {
                Structure = false,
                Annotations = true,
                Fields = true,
                Pages = Enumerable.Range(0, tab.Session.Doc.PageCount).ToArray(),
            }, null);
        }
        _w.Toast(fixedCount > 0 ? L.F("spell.done", fixedCount) : L.T("spell.clean"), InfoBarSeverity.Success);
    }
}
