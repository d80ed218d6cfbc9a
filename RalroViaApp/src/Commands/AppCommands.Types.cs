/*
 * Holds the private record types that describe choices shown by the commands, a scanner-format
 * helper, a fixed-width text box factory, and read-only view-state flags. Each flag reads the
 * current View's layout, cover setting or render flags and yields false when there is no view.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using Windows.Devices.Scanners;
using RalroVia.App.View;
using RalroVia.Core.Annotations;
using RalroVia.Core.Model;
using RalroVia.Core.Pdfium;
using RalroVia.Core.Signatures;
namespace RalroVia.App.Commands;
/// <summary>
/// Toutes les commandes de l'interface, groupées par onglet et par groupe.
/// </summary>
public sealed partial class AppCommands : IAnnotHost, ISelectionHost, IEraserHost, IObjectHost
{
    private sealed record IdChoice(string Key, string Label, DigitalId Store, string Pfx);
    internal static void PreferPngFormat(IImageScannerFormatConfiguration cfg)
    {
        // PNG is preferred and JPEG is the fallback; if neither is supported, the configuration's
        // format is left unchanged.
        if (cfg.IsFormatSupported(ImageScannerFormat.Png)) cfg.Format = ImageScannerFormat.Png;
        else if (cfg.IsFormatSupported(ImageScannerFormat.Jpeg)) cfg.Format = ImageScannerFormat.Jpeg;
    }

    // ----------------------------------------------------------------- helpers privés

    /// <summary>Zone de saisie monoligne standard (largeur 420).</summary>
    internal static TextBox Line(string v) => new() { Text = v, Width = 420 };
    private sealed record SpellItem(string Kind, string Label, string Text, Func<string, Func<byte[], byte[]>> Apply);


    /// <summary>
    /// Own defaults to null, so gallery entries can be built without a StampDef.
    /// </summary>
    private sealed record GalleryItem(string Key, string Label, string Search,
                                       Func<FrameworkElement> Preview,
                                       Func<Task> Use,
                                       StampDef Own = null);
    // ---------------------------------------------------------------- états d'affichage

    private bool IsContinuous => View?.Layout == LayoutMode.Continuous;
    private bool IsTwoPage => View?.Layout == LayoutMode.TwoPages;
    /// <summary>
    /// The pattern binds tighter than &amp;&amp;, so a null View fails the pattern and
    /// short-circuits before CoverPage is read; TwoPagesContinuous with CoverPage false yields
    /// true.
    /// </summary>
    private bool IsTwoPagesWithoutCover => View?.Layout is LayoutMode.TwoPages or LayoutMode.TwoPagesContinuous && !View.CoverPage;
    private bool IsCover => View?.CoverPage ?? false;
    /// <summary>
    /// HasFlag tests only the DarkPaper bit, so other render flags may also be set.
    /// </summary>
    private bool IsDark => View != null && View.RenderFlags.HasFlag(RenderOptions.DarkPaper);
    private bool IsGray => View != null && View.RenderFlags.HasFlag(RenderOptions.Grayscale);
    private bool LcdTextOn => View != null && View.RenderFlags.HasFlag(RenderOptions.LcdText);
    /// <summary>
    /// Not the negation of LcdTextOn: with no view both LcdTextOn and LcdTextOff are false.
    /// </summary>
    private bool LcdTextOff => View != null && !View.RenderFlags.HasFlag(RenderOptions.LcdText);
}
