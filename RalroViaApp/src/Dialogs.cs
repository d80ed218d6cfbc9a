using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RalroVia.App;

/// <summary>
/// The program's dialogs: messages, questions, a line of input, custom content, and the file and
/// folder pickers, all bound to the main window. WinUI shows one ContentDialog at a time, so
/// a dialog opened while another is up takes its place until it closes (see <see cref="DialogService"/>).
/// </summary>
public static class Dialogs
{
    private static XamlRoot Root => App.Main.Content.XamlRoot;

    /// <summary>A dialog around custom content; empty or null button texts leave that button out.</summary>
    public static ContentDialog Make(string title, object content, string? primary = null, string? secondary = null, string? close = null)
        => new()
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary ?? "",
            SecondaryButtonText = secondary ?? "",
            CloseButtonText = close ?? "",
            DefaultButton = string.IsNullOrEmpty(primary) ? ContentDialogButton.None : ContentDialogButton.Primary,
        };

    public static Task<ContentDialogResult> ShowAsync(ContentDialog d)
    {
        d.XamlRoot ??= Root;
        d.RequestedTheme = Theme.IsDark ? ElementTheme.Dark : ElementTheme.Light;
        return DialogService.Current.Run(d);
    }

    public static async Task Message(string title, string text)
        => await ShowAsync(Make(title, Body(text), null, null, L.T("ui.ok")));

    /// <summary>A message without a title.</summary>
    public static Task Plain(string text) => Message("", text);

    /// <summary>True for the confirm button, false for cancel or Esc.</summary>
    public static async Task<bool> Confirm(string title, string text, string? ok = null, string? cancel = null)
        => await ShowAsync(Make(title, Body(text), ok ?? L.T("ui.ok"), null, cancel ?? L.T("ui.cancel")))
           == ContentDialogResult.Primary;

    /// <summary>One line of input; null when cancelled.</summary>
    public static async Task<string?> Input(string title, string label, string value = "", string? placeholder = null)
    {
        var box = new TextBox { Header = label, Text = value, PlaceholderText = placeholder ?? "", MinWidth = 320, AcceptsReturn = false };
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        var d = Make(title, box, L.T("ui.ok"), null, L.T("ui.cancel"));
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            DialogService.Current.Close(ContentDialogResult.Primary);
        };
        return await ShowAsync(d) == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>A text as a file-type label: one line.</summary>
    public static string OneLine(string text) => string.Join(" ", text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static TextBlock Body(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, IsTextSelectionEnabled = true };

    // ---------- pickers ----------

    private static IEnumerable<string> Filter(string[] exts)
    {
        var list = exts.Select(e => e == "*" || e.StartsWith('.') ? e : "." + e).ToList();
        return list.Count == 0 ? ["*"] : list;
    }

    public static async Task<string?> PickFile(params string[] exts)
    {
        var p = new FileOpenPicker();
        InitializeWithWindow.Initialize(p, App.Main.Hwnd);
        foreach (var e in Filter(exts)) p.FileTypeFilter.Add(e);
        var f = await p.PickSingleFileAsync();
        return f?.Path;
    }

    /// <summary>The picked files; empty when cancelled.</summary>
    public static async Task<List<string>> PickFiles(bool multiple, params string[] exts)
    {
        if (!multiple) return await PickFile(exts) is { } one ? [one] : [];
        var p = new FileOpenPicker();
        InitializeWithWindow.Initialize(p, App.Main.Hwnd);
        foreach (var e in Filter(exts)) p.FileTypeFilter.Add(e);
        var files = await p.PickMultipleFilesAsync();
        return files.Select(f => f.Path).ToList();
    }

    public static async Task<string?> PickFolder()
    {
        var p = new FolderPicker();
        InitializeWithWindow.Initialize(p, App.Main.Hwnd);
        p.FileTypeFilter.Add("*");
        var f = await p.PickSingleFolderAsync();
        return f?.Path;
    }

    /// <summary>Asks where to save <paramref name="name"/>; null when cancelled.</summary>
    public static async Task<string?> SaveFile(string name, string typeLabel, params string[] exts)
    {
        var p = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(name) };
        InitializeWithWindow.Initialize(p, App.Main.Hwnd);
        var types = Filter(exts).Where(e => e != "*").ToList();
        if (types.Count == 0 && Path.GetExtension(name) is { Length: > 0 } own) types.Add(own);
        p.FileTypeChoices.Add(typeLabel.Length > 0 ? typeLabel : string.Join(", ", types), types);
        var f = await p.PickSaveFileAsync();
        return f?.Path;
    }

    /// <summary>A plain dialog with a caller-made content and one confirm button (print).</summary>
    public sealed class FormDialog(XamlRoot root, string title, UIElement content, string primary)
    {
        private readonly ContentDialog _d = new()
        {
            XamlRoot = root, Title = title, Content = content,
            PrimaryButtonText = primary, CloseButtonText = L.T("ui.cancel"), DefaultButton = ContentDialogButton.Primary,
        };

        public Task<ContentDialogResult> ShowAsync() => Dialogs.ShowAsync(_d);
    }
}

/// <summary>
/// The dialogs on screen. WinUI shows one ContentDialog at a time, so a dialog opened while another
/// is up hides that one for as long as it is open; the one below then comes back as it was and its
/// caller never sees the interruption. A dialog its own code already hid stays closed. Code inside
/// a dialog can close it with a result.
/// </summary>
public sealed class DialogService
{
    public static DialogService Current { get; } = new();

    private sealed class Shown(ContentDialog dialog)
    {
        public ContentDialog Dialog { get; } = dialog;
        public ContentDialogResult? Forced;
        public bool Suspended;
        public bool Closing;
        public TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Stack<Shown> _stack = new();

    internal async Task<ContentDialogResult> Run(ContentDialog d)
    {
        Shown? below = _stack.Count > 0 ? _stack.Peek() : null;
        if (below != null)
        {
            below.Suspended = !below.Closing;
            below.Resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
            below.Dialog.Hide();
            await below.Closed.Task;
        }
        var me = new Shown(d);
        d.Closing += (_, _) => me.Closing = !me.Suspended;
        _stack.Push(me);
        try
        {
            while (true)
            {
                me.Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                var r = await d.ShowAsync();
                me.Closed.TrySetResult();
                if (!me.Suspended) return me.Forced ?? r;
                // Hidden for a dialog opened on top: wait until that one is done, then show again.
                await me.Resume.Task;
                me.Suspended = false;
            }
        }
        finally
        {
            _stack.Pop();
            below?.Resume.TrySetResult();
        }
    }

    /// <summary>Closes the dialog on screen as if <paramref name="r"/> had been pressed.</summary>
    public void Close(ContentDialogResult r)
    {
        if (_stack.Count == 0) return;
        var top = _stack.Peek();
        top.Forced = r;
        top.Dialog.Hide();
    }
}
