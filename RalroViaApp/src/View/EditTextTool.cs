using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalroVia.Core.Editing;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

/// <summary>Edit an existing text object in place, or add text with a click in empty space.</summary>
public sealed class EditTextTool(IObjectHost host) : ViewTool
{
    /// <summary>
    /// Points to DIPs: at 96/72, a 12 pt font becomes 16 px.
    /// </summary>

    private Rectangle? _hover;
    private TextBox? _box;
    private (int page, PageObject obj)? _editing;   // null for add-new
    private PointD _newAt;
    private int _newPage = -1;

    public override string Id => "edit-text";
    public override InputSystemCursorShape Cursor => InputSystemCursorShape.IBeam;

    public override void Detach() { Commit(); RemoveHover(); }

    private void RemoveHover() { if (_hover is not null) View.Overlay.Children.Remove(_hover); _hover = null; }

    public override async void Hover(PagePointer p)
    {
        // No hover affordances while a box is open (a new box appearing under the
        // pointer would otherwise show a second dashed hover rect).
        if (p.Page < 0 || _box is not null) { RemoveHover(); return; }
        var objs = (await host.ObjectsOf(View, p.Page)).Where(o => o.Kind == PageObjectKind.Text).ToList();
        // The 1.5 tolerance is in PDF units, matching PressedAsync so the hover rect predicts what
        // a click will open.
        var hit = PageEditor.HitTest(objs, p.Pdf.X, p.Pdf.Y, 1.5);
        if (hit is null) { RemoveHover(); return; }
        var r = View.PdfRectToLayout(p.Page, hit.Bounds.Inflate(1));
        // One rectangle is created and reused; its stroke width is set from the zoom at creation
        // only.
        _hover ??= new Rectangle
        {
            Stroke = Theme.Brush("Accent"), StrokeThickness = 1 / View.Zoom,
            StrokeDashArray = [3, 2],
            IsHitTestVisible = false,
        };
        _hover.Width = r.Width; _hover.Height = r.Height;
        Canvas.SetLeft(_hover, r.X); Canvas.SetTop(_hover, r.Y);
        if (!View.Overlay.Children.Contains(_hover)) View.Overlay.Children.Add(_hover);
    }

    /// <summary>
    /// Environment.TickCount64 of the last commit, in milliseconds, used to debounce reopening.
    /// </summary>
    private long _lastCommit;

    public override bool Pressed(PagePointer p)
    {
        // Returns false without waiting for the async lookup, so the press result never depends on
        // a hit.
        _ = PressedAsync(p);
        return false;
    }

    private async Task PressedAsync(PagePointer p)
    {
        // A click on an empty-text page while a box is open commits instead of
        // opening another one (the new empty box rendered under the click would
        // otherwise be hit again).
        if (_box is not null) { await Commit(); return; }
        // Ignore activations right after a commit (they'd reopen a fresh box).
        if (Environment.TickCount64 - _lastCommit < 500) return;

        if (p.Page < 0) return;
        var objs = (await host.ObjectsOf(View, p.Page)).Where(o => o.Kind == PageObjectKind.Text).ToList();
        var hit = PageEditor.HitTest(objs, p.Pdf.X, p.Pdf.Y, 1.5);
        RemoveHover();
        if (hit is not null)
        {
            _editing = (p.Page, hit);
            var box = View.PdfRectToLayout(p.Page, hit.Bounds.Inflate(2));
            // Font size is floored at 6 pt so a tiny or zero-size run still gets a typable box.
            OpenBox(box, hit.Text, Math.Max(6, hit.FontSize));
        }
        else
        {
            _editing = null;
            _newPage = p.Page;
            _newAt = p.Pdf;
            // Gives a 220×18 pt strip whose baseline sits about at the click, since the box top is
            // 14 pt above it.
            var box = View.PdfRectToLayout(p.Page, new RectD(p.Pdf.X, p.Pdf.Y - 14, 220, 18));
            OpenBox(box, "", 12);
        }
    }

    private void OpenBox(Windows.Foundation.Rect r, string text, double sizePt)
    {
        _box = new TextBox
        {
            RequestedTheme = ElementTheme.Light,   // black text regardless of window theme
            Text = text,
            MinWidth = Math.Max(60, r.Width + 40),
            MinHeight = 0,
            Height = Math.Max(r.Height, sizePt * 1.5 * RalroVia.Core.Model.PageLayout.DipPerPoint),
            FontSize = sizePt * RalroVia.Core.Model.PageLayout.DipPerPoint,
            FontFamily = new FontFamily("Arial"),
            Padding = new Thickness(1, 0, 1, 0),
            BorderBrush = Theme.Brush("Accent"),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 255, 255, 255)),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _box.KeyDown += async (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; await Commit(); }
            else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; Close(); }
        };
        // The TextBox template keys its colours by visual state, so swap the
        // state brushes (not the private TextControl* keys) to force black in
        // every state — otherwise focus/hover snap the colour back mid-typing.
        foreach (var state in new[] { "", "PointerOver", "Focused" })
        {
            _box.Resources["TextControlForeground" + state] = new SolidColorBrush(Microsoft.UI.Colors.Black);
            _box.Resources["TextControlBackground" + state] = _box.Background;
            _box.Resources["TextControlBorderBrush" + state] = _box.BorderBrush;
        }
        var box = _box;
        // Defer: focus is often momentarily off the canvas right after opening.
        _box.LostFocus += (_, _) => App.UiQueue?.TryEnqueue(() =>
        { if (_box == box && FocusManager.GetFocusedElement(box.XamlRoot) != (object)box) _ = Commit(); });
        _box.Loaded += (_, _) => { _box?.Focus(FocusState.Programmatic); _box?.SelectAll(); };
        Canvas.SetLeft(_box, r.X);
        Canvas.SetTop(_box, r.Y);
        View.Overlay.Children.Add(_box);
    }

    private void Close()
    {
        if (_box is not null) View.Overlay.Children.Remove(_box);
        _box = null;
    }

    public override void CommitPending() => _ = Commit();

    private async Task Commit()
    {
        var box = _box;
        if (box is null) return;
        // Stamped before any await so a click arriving while the save runs is already debounced.
        _lastCommit = Environment.TickCount64;
        var text = box.Text;
        var editing = _editing;
        // The box is detached first, so a second Commit from LostFocus or Enter finds null and
        // returns.
        Close();
        if (editing is { } ed)
        {
            // Unchanged text is not written back, so closing without edits leaves the object as it
            // was.
            if (text != ed.obj.Text)
                await host.ReplaceText(View, ed.page, ed.obj, text);
        }
        else if (text.Trim().Length > 0 && _newPage >= 0)
        {
            await host.AddText(View, _newPage, _newAt, text, 12);
        }
        if (_box is null) _editing = null;
        // Runs even when nothing was saved, so the tool still finishes after an empty or unchanged
        // box.
        host.ToolDone("tool.edittext");
    }

    public override bool Key(Windows.System.VirtualKey key, bool ctrl, bool shift)
        => _box is not null;   // all keys belong to the open text box
}
