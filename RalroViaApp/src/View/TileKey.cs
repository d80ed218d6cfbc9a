/*
 * Record-struct key whose value equality matches tiles by version, page, level, position, rotation
 * and options.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalroVia.Core.Pdfium;

namespace RalroVia.App.View;

public readonly record struct TileKey(int Version, int Page, int Level,
    int Tx, int Ty, int Rotation, RenderOptions Options);
