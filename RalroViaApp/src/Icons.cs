using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RalroVia.App;

/// <summary>
/// Named icons, read from Assets/Icons/&lt;name&gt;.png in the install folder. The program ships no
/// icon art yet, so a name without a file gets a blank (transparent) image of the asked size.
/// </summary>
public static class Icons
{
    private static readonly Dictionary<(string, int), ImageSource> Cache = new();

    public static Image Image(string name, double size = 16) =>
        new() { Source = Source(name, (int)Math.Ceiling(size)), Width = size, Height = size };

    /// <param name="size">Pixel size to decode at; 0 means 16.</param>
    public static ImageSource Source(string name, int size = 0)
    {
        if (size <= 0) size = 16;
        if (Cache.TryGetValue((name, size), out var s)) return s;
        var file = Path.Combine(AppPaths.AppDir, "Assets", "Icons", name + ".png");
        s = File.Exists(file)
            ? new BitmapImage(new Uri(file)) { DecodePixelWidth = size, DecodePixelHeight = size }
            : new WriteableBitmap(size, size);
        Cache[(name, size)] = s;
        return s;
    }
}
