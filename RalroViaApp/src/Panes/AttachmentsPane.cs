/*
 * Shows the attachments embedded in the current document and lets the user add, open, save and
 * delete them. Load rebuilds the list from the session's bytes on a background thread and tags
 * each row with its attachment item. Files come in through the picker, the Insert key or drag and
 * drop. Adding and deleting run as edits through the window's command object and then reload the
 * list. Opening writes the attachment to a fresh temp folder and refuses script and executable
 * extensions. PDFs open inside the app, and other types launch with the system handler after the
 * user confirms.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalroVia.App.Shell;
using RalroVia.Core.Engine;

namespace RalroVia.App.Panes;

public sealed class AttachmentsPane : IPane
{
    private readonly MainWindow _w;
    private readonly Grid _root = new();
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBlock _empty = Ui.Text("", 12.5, "TextMuted", null, TextWrapping.Wrap);
    private DocTab? _doc;
    /// <summary>
    /// Each Load takes the next number from this counter. A listing that finishes after a newer
    /// Load has started sees a mismatch and drops its result, so rapid document switches can't show
    /// stale items.
    /// </summary>
    private int _loadGen;
    public string Id => "attachments";
    public string Icon => "attach-file";
    public FrameworkElement View => _root;

    public AttachmentsPane(MainWindow w)
    {
        _w = w;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The toolbar sits in row 0 and the list fills the star-sized row 1.
        var toolbar = Ui.Row(2, Ui.Flat(Icons.Image("attach-file", 16), () => Add(), L.T("att.add") + " (Ins)"),
            Ui.Flat(Icons.Image("open", 16), () => OpenSelected(), L.T("att.open")),
            Ui.Flat(Icons.Image("save", 16), () => SaveSelected(), L.T("att.save")),
            Ui.Flat(Icons.Image("delete", 16), () => DeleteSelected(), L.T("att.delete")));
        toolbar.Margin = new Thickness(6, 0, 6, 4);
        _root.Children.Add(Ui.At(toolbar, 0, 0));

        var body = new Grid();
        body.Children.Add(_list);
        _empty.Margin = new Thickness(12);
        // The hint text lies over the list in the same cell and is non-empty only when the
        // document has no attachments.
        body.Children.Add(_empty);
        _root.Children.Add(Ui.At(body, 0, 1));

        _list.DoubleTapped += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            // The returned tasks are discarded. Setting Handled keeps the key from being processed
            // further by the list.
            if (e.Key == Windows.System.VirtualKey.Insert) { _ = Add();e.Handled = true; }
            if (e.Key == Windows.System.VirtualKey.Delete) { _ = DeleteSelected();e.Handled = true; }
        };
        // 拖放附件到窗格即加入附件
        _list.AllowDrop = true;
        _list.DragOver += (_, e) =>
        {
            // Copy is offered only when the drag carries storage items. Otherwise the operation
            // stays at its default and the drop is refused.
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            }
            e.Handled = true;
        };
        _list.Drop += async (_, e) =>
        {
            e.Handled = true;
            var items = await e.DataView.GetStorageItemsAsync();
            // Folders and other non-file items are skipped. Each file becomes its own edit and
            // reload, one after another.
            foreach (var item in items)
            {
                if (item is not Windows.Storage.StorageFile f)
                {
                    continue;
                }
                await AddFile(f.Path);
            }
        };
    }

    public void SetDocument(DocTab? tab)
    {
        _doc = tab;
        _ = Load();
    }

    private async Task Load()
    {
        // The list is cleared before the await, so it stays empty while the listing runs.
        var gen = ++_loadGen;
        _list.Items.Clear();
        var tab = _doc;
        if (tab == null)
        {
            _empty.Text = "";
            return;
        }
        var items = await Task.Run(() => Attachments.List(tab.Session.Bytes));
        if (gen != _loadGen)
        {
            return;
        }
        foreach (var it in items)
        {
            var panel = Ui.Row(8,
                Icons.Image(it.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "xrechnung" : "attach-file", 16),
                Ui.Col(0, Ui.Text(it.Name, 12.5, "Text", null, TextWrapping.NoWrap), Ui.Text((it.Size / 1024.0).ToString("N1") + " KB" + (it.Description.Length > 0 ? " · " + it.Description : ""), 11, "TextMuted", null, TextWrapping.NoWrap)));
            _list.Items.Add(new ListViewItem { Content = panel, Tag = it });
        }
        _empty.Text = items.Count == 0 ? L.T("att.empty") : "";
    }

    private Attachments.Item? Selected => (_list.SelectedItem as ListViewItem)?.Tag as Attachments.Item;

    private async Task Add()
    {
        var path = await Dialogs.PickFile("*");
        if (path == null)
        {
            return;
        }
        await AddFile(path);
    }

    /// <summary>把一个本地文件作为附件加入当前文档。</summary>
    private async Task AddFile(string path)
    {
        var tab = _doc;
        if (tab == null)
        {
            return;
        }
        // The whole file is read into memory. Its name without the directory becomes the
        // attachment name.
        var data = await File.ReadAllBytesAsync(path);
        var name = Path.GetFileName(path);
        // Edit applies the lambda to the document bytes under the given label, and the list is
        // then rebuilt.
        await _w.Cmds.Edit(L.T("att.add"), b => Attachments.Add(b, name, data), new ChangeInfo(), tab);
        await Load();
    }

    private async Task<string?> Extract(Attachments.Item it)
    {
        var tab = _doc;
        if (tab == null)
        {
            return null;
        }
        // A null result, meaning no data came back for that name, ends the extraction quietly.
        var data = await Task.Run(() => Attachments.Data(tab.Session.Bytes, it.Name));
        if (data == null)
        {
            return null;
        }
        // Each extraction gets its own folder named from eight hex digits of a new GUID, so
        // repeated opens or equal names don't overwrite each other.
        var dir = Path.Combine(AppPaths.Temp, "attachments", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var name = DiskName(it.Name);
        var path = Path.Combine(dir, name);
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    /// <summary>附件名在磁盘上的实际文件名(去掉非法字符及 Windows 会忽略的结尾点和空格)。</summary>
    private static string DiskName(string name)
    {
        // Splitting on invalid characters and concatenating removes them, e.g. "a:b.txt. " becomes
        // "ab.txt".
        return string.Concat(name.Split(Path.GetInvalidFileNameChars())).TrimEnd('.', ' ');
    }

    private async Task OpenSelected()
    {
        var it = Selected;
        if (it == null)
        {
            return;
        }
        // The extension is taken from the disk name, so the block list checks the name that would
        // actually be written.
        var ext = Path.GetExtension(DiskName(it.Name)).ToLowerInvariant();
        if (new[] { ".exe", ".bat", ".cmd", ".com", ".js", ".vbs", ".ps1", ".msi", ".scr", ".lnk", ".hta", ".jar", ".wsf", ".reg", ".dll", ".pif", ".cpl" }.Contains(ext))
        {
            await Dialogs.Message(L.T("att.open"), L.F("att.blocked", it.Name));
            return;
        }
        var path = await Extract(it);
        if (path == null)
        {
            return;
        }
        // PDFs open in the app without a confirmation prompt.
        if (ext == ".pdf")
        {
            await _w.OpenFileAsync(path);
            return;
        }
        if (!await Dialogs.Confirm(L.T("att.open"), L.F("att.confirm", it.Name), L.T("ui.open")))
        {
            return;
        }
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        await Windows.System.Launcher.LaunchFileAsync(file);
    }

    private async Task SaveSelected()
    {
        var it = Selected;
        if (it == null || _doc == null)
        {
            return;
        }
        var data = await Task.Run(() => Attachments.Data(_doc.Session.Bytes, it.Name));
        if (data == null)
        {
            return;
        }
        var ext = Path.GetExtension(it.Name);
        // Names without an extension fall back to ".bin" as the save type.
        var path = await Dialogs.SaveFile(it.Name, L.T("pane.attachments"), ext.Length > 0 ? ext : ".bin");
        if (path != null)
        {
            await File.WriteAllBytesAsync(path, data);
        }
    }

    private async Task DeleteSelected()
    {
        var it = Selected;
        if (it == null || _doc == null)
        {
            return;
        }
        if (!await Dialogs.Confirm(L.T("att.delete"), L.F("att.deleteconfirm", it.Name), L.T("cmd.edit.delete")))
        {
            return;
        }
        // The attachment is removed by name, then the list reloads.
        await _w.Cmds.Edit(L.T("att.delete"), b => Attachments.Remove(b, it.Name), new ChangeInfo(), _doc);
        await Load();
    }

    public void OnDocumentChanged(ChangeInfo change)
    {
        // Any document change triggers a full reload. Page changes do nothing in this pane.
        _ = Load();
    }

    public void OnPageChanged()
    {
    }

    public void OnShown()
    {
        _ = Load();
    }
}
