/*
 * Holds the stamp in use and builds the stamp gallery. UseStampDef sets _stamp, moves the key to
 * the front of _recentStamps and trims that list to RecentStampMax. ShowStampGallery makes items
 * from built-in stamps ("b:" keys), user stamps ("o:" keys) and, when the account has one, the
 * company stamp ("c:company"). It shows them in a searchable flyout with recent ones first.
 * Clicking a tile calls UseStampDef. Deleting an own stamp removes its settings entry, its image
 * file when the file lies in StampFolder, and its recent key.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RalroVia.Core.Annotations;

namespace RalroVia.App.Commands;

/// <summary>The stamp in use and the stamp gallery.</summary>
public sealed partial class AppCommands
{
    /// <summary>Where stamps made from images are kept.</summary>
    private static string StampFolder => AppPaths.File("stamps");

    /// <summary>Gallery keys of the stamps used last, most recent first.</summary>
    private readonly List<string> _recentStamps = [];

    /// <summary>The stamp the custom-stamp dialog describes.</summary>
    private StampDef MakeDef(FormValues v, string id)
    {
        // The sub-line is the chosen "line" value itself, unless that value is "custom"; then it
        // is the free text from "sub".
        var sub = v.S("line") == "custom" ? v.S("sub") : v.S("line");
        var text = v.S("text").Trim();
        // A blank or whitespace-only text falls back to the default stamp text.
        return new StampDef(id, text.Length > 0 ? text : L.T("stamp.text.default"), sub, v.S("color"), "custom", null, 0, 0, v.S("shape"));
    }

    /// <summary>Makes <paramref name="d"/> the stamp the Stamp tool drops next, remembers it under
    /// <paramref name="key"/> for the gallery and switches to the Stamp tool.</summary>
    private void UseStampDef(StampDef d, string key)
    {
        _stamp = d;
        // Removing the key before inserting it keeps each key at most once: with recent A, B, C,
        // using B gives B, A, C. Anything beyond RecentStampMax is cut from the end.
        _recentStamps.Remove(key);
        _recentStamps.Insert(0, key);
        if (_recentStamps.Count > RecentStampMax) _recentStamps.RemoveRange(RecentStampMax, _recentStamps.Count - RecentStampMax);
        if (HasDoc) Tools.Select("tool.stamp");
    }

    /// <summary>The gallery: recent, built-in and own stamps with previews, a search box, and
    /// the entries that make new stamps.</summary>
    private void ShowStampGallery()
    {
        var items = new List<GalleryItem>();
        // The search text joins the text, the sub-text and the id. Own stamps carry their
        // definition for the delete menu; built-in stamps pass null.
        GalleryItem Of(StampDef d, string key, bool own) => new(key, d.Text, d.Text + " " + d.SubText + " " + d.Id,
            () => StampPreview(d), () => { UseStampDef(d, key); _gallery?.Hide(); return Task.CompletedTask; }, own ? d : null!);
        var builtIn = Stamps.BuiltIn.Select(d => Of(d, "b:" + d.Id, false)).ToList();
        var own = UserStamps().Select(d => Of(d, "o:" + d.Id, true)).ToList();
        // Recent keys come first, in recent order; a key that matches no current item is dropped
        // by OfType.
        items.AddRange(_recentStamps.Select(k => builtIn.Concat(own).FirstOrDefault(i => i.Key == k)).OfType<GalleryItem>());
        // The remaining items follow, with built-in stamps before own stamps, skipping any already
        // listed as recent.
        items.AddRange(builtIn.Concat(own).Where(i => !_recentStamps.Contains(i.Key)));
        // The company stamp, for employees allowed to stamp: its image comes from the account.
        if (Account.Stamp is { } companyStamp)
        {
            var def = new StampDef("company", L.T("stamp.company"), "", "#000000", "company", null, 0, 0);
            items.Insert(0, new GalleryItem("c:company", def.Text, def.Text + " company firma",
                () => { var img = new Image { Height = 60 }; img.Loaded += async (_, _) => img.Source = await Previews.Png(companyStamp); return img; },
                () => { _stampBytes = companyStamp; UseStampDef(def, "c:company"); _gallery?.Hide(); return Task.CompletedTask; }));
        }

        var grid = new GridView { MaxHeight = 420, Width = 520, SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        var search = new TextBox { PlaceholderText = L.T("stamp.search") };
        void Fill()
        {
            grid.Items.Clear();
            var q = search.Text.Trim();
            // The filter is a case-insensitive match in the current culture against the search
            // text; an empty query shows every item.
            foreach (var it in items.Where(i => q.Length == 0 || i.Search.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            {
                var cell = Ui.Col(4, it.Preview(), Ui.Text(it.Label, 11.5, "TextMuted"));
                cell.Width = 150;
                var tile = new GridViewItem { Content = cell, Tag = it };
                if (it.Own != null)
                    tile.ContextFlyout = new MenuFlyout { Items = { Ui.MenuItem(L.T("ui.delete"), () => { DeleteUserStamp(it.Own); items.Remove(it); Fill(); }, "delete") } };
                grid.Items.Add(tile);
            }
        }
        // The tile's Tag holds the item, so a click runs that item's action.
        grid.ItemClick += async (_, e) => { if (e.ClickedItem is GridViewItem { Tag: GalleryItem it }) await it.Use(); };
        search.TextChanged += (_, _) => Fill();
        Fill();
        var more = Ui.Row(8,
            Ui.Button(L.T("stamp.create.title"), () => { _gallery?.Hide(); _ = _reg.Execute("stamp.custom"); }),
            Ui.Button(L.T("stamp.fromimage"), () => { _gallery?.Hide(); _ = _reg.Execute("stamp.image"); }));
        _gallery = new Flyout { Content = Ui.Col(8, search, grid, more), Placement = FlyoutPlacementMode.Bottom };
        // The flyout is anchored to View, or to _w.Content when View is null.
        _gallery.ShowAt((FrameworkElement?)View ?? (FrameworkElement)_w.Content);
    }

    private FrameworkElement StampPreview(StampDef d)
    {
        var img = new Image { Height = 60, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        // Image bytes are read only for image stamps whose file exists; otherwise null is passed
        // to Spec.
        var bytes = d.IsImage && File.Exists(d.ImagePath) ? File.ReadAllBytes(d.ImagePath!) : null;
        var spec = Stamps.Spec(d, new Core.Engine.MacroContext { User = Author }, 0, Author, bytes);
        // Rendering waits until the image is loaded; a failure is logged and leaves the preview
        // empty.
        img.Loaded += async (_, _) =>
        {
            try { img.Source = await Previews.Annotation(spec); }
            catch (Exception e) { Log.Error("stamp preview: " + e.Message); }
        };
        return img;
    }

    private void DeleteUserStamp(StampDef d)
    {
        // Each settings entry is a JSON string; an entry that fails to parse is kept, not removed.
        Settings.Current.CustomStamps.RemoveAll(j =>
        {
            try { return JsonSerializer.Deserialize<StampDef>(j)?.Id == d.Id; }
            catch (JsonException) { return false; }
        });
        Settings.Save();
        // The image file is deleted only when its path starts with StampFolder (ignoring case) and
        // the file exists.
        if (d.IsImage && d.ImagePath!.StartsWith(StampFolder, StringComparison.OrdinalIgnoreCase) && File.Exists(d.ImagePath))
            File.Delete(d.ImagePath);
        _recentStamps.Remove("o:" + d.Id);
    }
}
