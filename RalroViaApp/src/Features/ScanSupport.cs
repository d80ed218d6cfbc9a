using Windows.Devices.Scanners;

namespace RalroVia.App.Commands;

/// <summary>One scan run: the folder the scanner writes into, the pages asked for and the pages got.</summary>
public sealed class ScanSession : IDisposable
{
    internal ScanSession(string folder, int requestedPages, CancellationToken token)
    {
        Folder = folder;
        RequestedPages = requestedPages;
        Token = token;
    }

    public string Folder { get; }
    /// <summary>Pages asked for from the feeder; 0 means all it holds.</summary>
    public int RequestedPages { get; }
    public CancellationToken Token { get; }
    /// <summary>The scanned page images, in scan order.</summary>
    public List<byte[]> Pages { get; } = [];
    public int RecoveredPages => Pages.Count;
    internal List<string> Files { get; } = [];

    /// <summary>Removes the files the scanner wrote; the pages stay in memory.</summary>
    public void Dispose()
    {
        foreach (var f in Files)
            try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Files.Clear();
    }
}

/// <summary>Scanning through Windows' scanner service (Windows.Devices.Scanners, which drives WIA devices).</summary>
public static class ScanSupport
{
    public static ScanSession CreateSession(string folder, int pages, CancellationToken ct) => new(folder, Math.Max(0, pages), ct);

    /// <summary>
    /// Scans from the device (a DeviceInformation id) with the source ("flatbed", "feeder" or automatic),
    /// colour mode ("color", "gray", "bw") and resolution; reports progress in percent of the pages asked
    /// for. True when as many pages came as were asked for (or any, when all were asked for).
    /// </summary>
    public static async Task<bool> Scan(ScanSession s, string device, string source, string color, int dpi, IProgress<int> progress)
    {
        var scanner = await ImageScanner.FromIdAsync(device);
        var src = source switch
        {
            "flatbed" when scanner.IsScanSourceSupported(ImageScannerScanSource.Flatbed) => ImageScannerScanSource.Flatbed,
            "feeder" when scanner.IsScanSourceSupported(ImageScannerScanSource.Feeder) => ImageScannerScanSource.Feeder,
            _ => scanner.IsScanSourceSupported(ImageScannerScanSource.AutoConfigured) ? ImageScannerScanSource.AutoConfigured : ImageScannerScanSource.Default,
        };
        var mode = color switch { "bw" => ImageScannerColorMode.Monochrome, "gray" => ImageScannerColorMode.Grayscale, _ => ImageScannerColorMode.Color };
        var resolution = new ImageScannerResolution { DpiX = dpi, DpiY = dpi };
        if (src == ImageScannerScanSource.Flatbed)
        {
            var cfg = scanner.FlatbedConfiguration;
            AppCommands.PreferPngFormat(cfg);
            if (cfg.IsColorModeSupported(mode)) cfg.ColorMode = mode;
            cfg.DesiredResolution = resolution;
        }
        else if (src == ImageScannerScanSource.Feeder)
        {
            var cfg = scanner.FeederConfiguration;
            AppCommands.PreferPngFormat(cfg);
            if (cfg.IsColorModeSupported(mode)) cfg.ColorMode = mode;
            cfg.DesiredResolution = resolution;
            cfg.MaxNumberOfPages = (uint)s.RequestedPages;
        }

        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(s.Folder);
        var pages = new Progress<uint>(n => progress.Report(s.RequestedPages > 0 ? (int)Math.Min(100, n * 100 / (uint)s.RequestedPages) : (int)n));
        var result = await scanner.ScanFilesToFolderAsync(src, folder).AsTask(s.Token, pages);
        foreach (var file in result.ScannedFiles)
        {
            s.Files.Add(file.Path);
            s.Pages.Add(await File.ReadAllBytesAsync(file.Path, s.Token));
        }
        progress.Report(100);
        return s.RecoveredPages > 0 && (s.RequestedPages == 0 || s.RecoveredPages >= s.RequestedPages);
    }
}
