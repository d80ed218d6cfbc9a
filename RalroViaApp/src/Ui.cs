using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalroVia.App;

/// <summary>What the callers of <see cref="Ui"/> use beyond the factory in UiFactory.cs.</summary>
public static partial class Ui
{
    /// <summary>Places an element in a grid cell; the call form of <see cref="PlaceInGrid"/>.</summary>
    public static T At<T>(T el, int col, int row = 0, int colSpan = 1, int rowSpan = 1) where T : FrameworkElement
        => el.PlaceInGrid(col, row, colSpan, rowSpan);

    public static StackPanel Stack(double spacing, HorizontalAlignment? align = null)
    {
        var s = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        if (align is { } a) s.HorizontalAlignment = a;
        return s;
    }

    public static HyperlinkButton Link(string text, Func<Task> click)
    {
        var b = new HyperlinkButton { Content = text, Padding = new Thickness(0) };
        b.Click += async (_, _) => await click();
        return b;
    }

    /// <summary>One file of a multipart upload.</summary>
    public sealed class Upload
    {
        public string ContentType { get; set; } = "application/octet-stream";
        public byte[] Bytes { get; set; } = [];
        public string FileName { get; set; } = "";
    }
}

public static class UiExtensions
{
    /// <summary>Adds a text box with a header to the column and returns it.</summary>
    public static TextBox LabeledBox(this StackPanel col, string label, string value, bool enabled = true)
    {
        var box = new TextBox { Header = label, Text = value, IsEnabled = enabled };
        col.Children.Add(box);
        return box;
    }
}
