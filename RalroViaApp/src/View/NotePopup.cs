/*
 * Shows one yellow note card beside a PDF annotation, letting the user read and edit its contents.
 * The static _open slot holds at most one popup: Show awaits the previous popup's Close (and so
 * its commit) before building a new one. Escape, the close button, the reply button, focus leaving
 * the card and the static CommitOpen/CloseOpen all end in the same Close. That Close removes the
 * card and hands the textbox text to the caller's commit callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalroVia.Core.Pdfium;
using Microsoft.UI;

namespace RalroVia.App.View;

/// <summary>Reader note: click a Text annotation to read/edit its note; Escape closes and saves.</summary>
public sealed class NotePopup
{
    private readonly DocumentView _view;
    private readonly Border _card;
    private readonly TextBox _box;
    private readonly Func<string, Task> _commit;
    private bool _closed;
    /// <summary>
    /// The one popup on screen, or null; cleared only by that popup's own Close.
    /// </summary>
    private static NotePopup? _open;

    /// <summary>True while some note popup is showing (gates the global Escape shortcuts).</summary>
    public static bool IsOpen => _open is not null;

    /// <summary>Commit and close any open popup (its textbox may hold unsaved text).</summary>
    public static void CommitOpen() { if (_open is not null) _ = _open.Close(); }

    private NotePopup(DocumentView view, AnnotInfo a, string header,
                      Func<string, Task> commit, Action reply)
    {
        _view = view;
        _commit = commit;

        _box = new TextBox
        {
            Text = a.Contents, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 90, MaxHeight = 260, IsSpellCheckEnabled = Settings.Current.SpellCheckComments,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 251, 214)),
            BorderThickness = new Thickness(0), FontSize = 13,
        };
        _box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; _ = Close(); } };

        var close = Ui.Flat(new FontIcon { Glyph = "\uE711", FontSize = 10 }, () => _ = Close(), L.T("ui.close"));
        var head = Ui.Grid("*,auto", "auto");
        head.Children.Add(Ui.At(Ui.Text(header, 11.5, weight: Microsoft.UI.Text.FontWeights.SemiBold), 0, 0));
        head.Children.Add(Ui.At(close, 1, 0));

        // Close runs first, so the note's text is committed before reply is invoked, but reply
        // does not wait for that commit to finish.
        var reply_ = Ui.Button(L.T("cmd.comments.reply"), () => { _ = Close(); reply(); });
        reply_.Padding = new Thickness(8, 2, 8, 3);

        _card = new Border
        {
            Width = 250, Padding = new Thickness(8), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 238, 88)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 175, 40)),
            BorderThickness = new Thickness(1),
            Child = Ui.Col(6, head, _box, reply_),
        };
        // Constant on-screen size regardless of zoom.
        _card.RenderTransform = new ScaleTransform
        {
            ScaleX = 1.0 / Math.Max(0.1, view.Zoom), ScaleY = 1.0 / Math.Max(0.1, view.Zoom),
        };

        var pos = view.PdfRectToLayout(a.Page, a.Rect);
        // The 6-unit gap is divided by zoom to stay 6 screen units wide, e.g. zoom 2 gives 3
        // layout units.
        Canvas.SetLeft(_card, pos.Right + 6f / view.Zoom);
        Canvas.SetTop(_card, pos.Top);
        view.Overlay.Children.Add(_card);

        _box.Loaded += (_, _) =>
        {
            _box.Focus(FocusState.Programmatic);
            // A caret at the end rather than a selection, so typing appends instead of replacing
            // the note.
            _box.SelectionStart = _box.Text.Length;
        };
        // Click away (model convention): commit and close — focus left any child.
        _box.LostFocus += (_, _) => App.UiQueue?.TryEnqueue(() =>
        {
            // Runs deferred on the UI queue so focus has settled; a card already closed or out of
            // the tree is left alone.
            if (_closed || _card.XamlRoot is null) return;
            // Walks up the visual tree from the newly focused element, so focus moving to the
            // close or reply button keeps the card open.
            for (DependencyObject? d = FocusManager.GetFocusedElement(_card.XamlRoot) as DependencyObject;
                 d is not null; d = VisualTreeHelper.GetParent(d))
                if (ReferenceEquals(d, _card)) return;
            _ = Close();
        });
        _box.RequestedTheme = ElementTheme.Light;
        _card.RequestedTheme = ElementTheme.Light;
    }

    public static async Task Show(DocumentView view, AnnotInfo a, string header,
                                  Func<string, Task> commit, Action reply)
    {
        // Awaiting here makes the old note save before the new card appears.
        if (_open is not null) await _open.Close();
        _open = new NotePopup(view, a, header, commit, reply);
    }

    /// <summary>Close and save any open popup; false if none was open.</summary>
    public static async Task<bool> CloseOpen()
    {
        if (_open is null) return false;
        await _open.Close();
        return true;
    }

    private async Task Close()
    {
        // Close is reachable from several paths at once, and this flag makes the commit run only
        // once.
        if (_closed) return;
        _closed = true;
        // The identity check keeps an older popup from clearing a newer one out of the slot.
        if (ReferenceEquals(_open, this)) _open = null;
        _view.Overlay.Children.Remove(_card);
        // The callback receives the text even when it is unchanged.
        await _commit(_box.Text);
    }
}
