/*
 * Builds WinUI controls from short calls so layouts can be written in code: text, chips, cards,
 * buttons, rows, columns, grids and menu items, plus two entry animations. Colors come from Theme
 * tokens by name, so the brushes are shared and follow later Theme.Apply switches. Grid takes
 * comma-separated size strings that Len turns into GridLength values, and PlaceInGrid returns its
 * element so a cell can be set inline while adding children.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace RalroVia.App;

public static partial class Ui
{
    public static TextBlock Text(string s, double size = 12, string brush = "Text", FontWeight? weight = null, TextWrapping wrap = TextWrapping.NoWrap,
        string? color = null, bool bold = false, TextWrapping? textWrapping = null)
    {
        // color and textWrapping are other names for brush and wrap; bold is a bold weight.
        brush = color ?? brush;
        wrap = textWrapping ?? wrap;
        // bold only fills a missing weight, so an explicitly passed weight wins.
        if (bold) weight ??= FontWeights.Bold;
        // Text that can't wrap is cut with an ellipsis; wrapping text is never trimmed.
        var t = new TextBlock { Text = s, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = wrap,
            TextTrimming = wrap == TextWrapping.NoWrap ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center };
        // "TextMuted" keeps the default foreground at reduced opacity instead of its token brush,
        // and "Text" sets no brush at all, so both follow the root element's theme.
        if (brush == "TextMuted") t.Opacity = .74; else if (brush != "Text") t.Foreground = Theme.Brush(brush);
        return t;
    }

    /// <summary>
    /// The SVG is rasterized at twice the display size, e.g. size 48 gives a 96 by 96 pixel image
    /// shown in 48 by 48.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Image Mascot(string variant, int size) => new()
    {
        Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(Path.Combine(AppPaths.AppDir, "Assets", "Mascot", $"{variant}.svg")))
        { RasterizePixelWidth = size * 2, RasterizePixelHeight = size * 2 },
        Width = size, Height = size };

    /// <summary>
    /// A corner radius of 999 exceeds any chip height, which gives fully rounded ends.
    /// </summary>
    public static Border Chip(string text, string bg, string fg) => new()
    {
        Background = Theme.Brush(bg), CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 3, 10, 4), HorizontalAlignment = HorizontalAlignment.Left,
        Child = Text(text, 12, fg, FontWeights.SemiBold) };

    /// <summary>
    /// Only the default "Card" background gets a one-pixel border; any other background is drawn
    /// without one.
    /// </summary>
    public static Border Card(UIElement child, string bg = "Card", double padding = 16) => new()
    {
        Background = Theme.Brush(bg), BorderBrush = Theme.Brush("CardBorder"), BorderThickness = new Thickness(bg == "Card" ? 1 : 0),
        CornerRadius = new CornerRadius(12), Padding = new Thickness(padding), Child = child };
    public static Microsoft.UI.Xaml.FrameworkElement Check(string text, double size = 13, string brush = "Text")
    {
        // The auto column fits the check mark and the star column takes the remaining width, which
        // the wrapping label fills.
        var g = Grid("auto,*", "auto");
        g.ColumnSpacing = 8;
        var mark = Text("✓", size, "Success", FontWeights.Bold);
        // Top alignment keeps the mark beside the first line when the label wraps onto several.
        mark.VerticalAlignment = VerticalAlignment.Top;
        var label = Text(text, size, brush, null, TextWrapping.Wrap);
        g.Children.Add(mark.PlaceInGrid(0, 0));
        g.Children.Add(label.PlaceInGrid(1, 0));
        return g;
    }

    public static TextBlock Title(string s, double size = 18) =>
        Text(s, size, "Text", FontWeights.SemiBold);

    public static StackPanel Row(double spacing = 6, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static StackPanel Col(double spacing = 6, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <param name="primary">The same accent look as <paramref name="accent"/>.</param>
    /// <param name="pill">Rounded ends; false gives the standard control corners.</param>
    public static Button Button(string label, Action onClick, bool accent = false, string? icon = null, bool pill = true, bool primary = false)
    {
        // With an icon the content is a 16-pixel image and the label in a row; without one the
        // plain label string is the content.
        var content = icon == null ? (object)label
            : Row(6, Icons.Image(icon, 16), Text(label));
        var b = new Button { Content = content, Padding = new Thickness(14, 6, 14, 7), CornerRadius = new CornerRadius(pill ? 8 : 4) };
        // The style is looked up by key in the application resources, so that resource must exist
        // when the button is built.
        if (accent || primary) b.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Ribbon-style flat button with a visible hover and pressed fill
    /// (states carried via Background+BorderBrush resources).</summary>
    public static Button Flat(object content, Action onClick, string? tip = null, Thickness? padding = null)
    {
        var b = new Button { Content = content, Background = Theme.Brush("Transparent"),
            BorderThickness = new Thickness(0), Padding = padding ?? new Thickness(6, 3, 6, 3),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(8) };
        // These keys override the visual-state brushes for this button only, giving visible hover
        // and pressed fills over a transparent base.
        b.Resources["ButtonBackgroundPointerOver"] = Theme.Brush("ButtonHover");
        b.Resources["ButtonBackgroundPressed"] = Theme.Brush("ButtonPressed");
        b.Resources["ButtonBorderBrushPointerOver"] = Theme.Brush("ButtonCheckedBorder");
        b.Resources["ButtonBackgroundDisabled"] = Theme.Brush("Transparent");
        if (tip != null) ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Border Separator(bool vertical = true) => new()
    {
        Width = vertical ? 1 : double.NaN, Height = vertical ? double.NaN : 1,
        Background = Theme.Brush("RibbonBorder"), Margin = vertical ? new Thickness(4, 4, 4, 4) : new Thickness(0, 4, 0, 4)
    };

    /// <summary>
    /// Opacity runs from 0 to 1 with ease-out, so the element starts invisible even if it was
    /// visible before the call.
    /// </summary>
    public static void FadeIn(UIElement e, double ms = 160)
    {
        var sb = new Storyboard();
        var a = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(a, e); Storyboard.SetTargetProperty(a, "Opacity");
        sb.Children.Add(a); sb.Begin();
    }

    /// <summary>Entry animation: slides the element in from an offset while fading it in.</summary>
    public static void SlideIn(UIElement e, double fromX = -40, double fromY = 0, double ms = 200)
    {
        // Replaces any RenderTransform the element already has.
        var t = new TranslateTransform { X = fromX, Y = fromY };
        e.RenderTransform = t;
        var sb = new Storyboard();
        var ax = new DoubleAnimation { From = fromX, To = 0, Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(ax, t); Storyboard.SetTargetProperty(ax, "X");
        var ay = new DoubleAnimation { From = fromY, To = 0, Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(ay, t); Storyboard.SetTargetProperty(ay, "Y");
        // Opacity runs linearly while both offsets ease out, all over the same duration.
        var op = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(ms) };
        Storyboard.SetTarget(op, e); Storyboard.SetTargetProperty(op, "Opacity");
        sb.Children.Add(ax); sb.Children.Add(ay); sb.Children.Add(op);
        sb.Begin();
    }

    public static Grid Grid(string cols = "*", string rows = "*")
    {
        var g = new Grid();
        // Each comma-separated entry adds one definition, so "auto,*" gives an auto column and a
        // star column and the default "*" gives a single star cell.
        foreach (var c in cols.Split(',')) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Len(c) });
        foreach (var r in rows.Split(',')) g.RowDefinitions.Add(new RowDefinition { Height = Len(r) });
        return g;
    }

    public static GridLength Len(string s)
    {
        s = s.Trim();
        // Only these two spellings match; other casings such as "AUTO" fall through to number
        // parsing and throw.
        if (s == "auto" || s == "Auto") return GridLength.Auto;
        // A bare "*" is weight 1 and "2*" is weight 2; invariant culture makes "1.5*" parse the
        // same under every locale.
        if (s.EndsWith('*')) return new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        // Anything else is a fixed pixel size such as "24"; text that isn't a number throws
        // FormatException.
        return new GridLength(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
    }

    public static T PlaceInGrid<T>(this T e, int col, int row, int colSpan = 1, int rowSpan = 1) where T : FrameworkElement
    {
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(e, col); Microsoft.UI.Xaml.Controls.Grid.SetRow(e, row);
        // Spans of 1 are the default, so they are left unset.
        if (colSpan > 1) Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(e, colSpan);
        if (rowSpan > 1) Microsoft.UI.Xaml.Controls.Grid.SetRowSpan(e, rowSpan);
        return e;
    }

    /// <param name="keys">Another name for <paramref name="shortcut"/>.</param>
    public static MenuFlyoutItem MenuItem(string label, Action a, string? icon = null, string? shortcut = null, bool enabled = true, string? keys = null)
    {
        // An explicit shortcut wins over keys.
        shortcut ??= keys;
        var m = new MenuFlyoutItem { Text = label, IsEnabled = enabled };
        if (icon != null) m.Icon = new ImageIcon { Source = Icons.Source(icon, 16) };
        // This only sets the shortcut text shown in the menu; the method registers no keyboard
        // accelerator.
        if (shortcut != null) m.KeyboardAcceleratorTextOverride = shortcut;
        m.Click += (_, _) => a();
        return m;
    }
}
