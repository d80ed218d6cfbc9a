using System.Drawing.Printing;
using RalroVia.Core.Ops;

namespace RalroVia.App.Features;

/// <summary>How a page is sized on its sheet: fitted to the printable area, at its actual size, or at a custom percentage.</summary>
public enum PrintScale { Fit, ActualSize, Custom }

/// <summary>The settings of one print run, built by <see cref="PrintDialog"/> and carried out by <see cref="PrintService"/>.</summary>
public sealed class PrintJob
{
    public string Printer { get; set; } = "";
    public string PaperName { get; set; } = "";
    public string DocumentName { get; set; } = "";
    public short Copies { get; set; } = 1;
    public bool Collate { get; set; } = true;
    /// <summary>The imposed sheets; each cell holds a page index, or -1 for a blank cell.</summary>
    public List<Sheet> Sheets { get; set; } = [];
    public PrintScale Scale { get; set; }
    public double CustomPercent { get; set; } = 100;
    /// <summary>Turns a page by a quarter when its orientation differs from the cell's.</summary>
    public bool AutoRotate { get; set; } = true;
    /// <summary>"portrait", "landscape" or "auto" (each sheet after its content).</summary>
    public string Orientation { get; set; } = "auto";
    public Duplex Duplex { get; set; } = Duplex.Simplex;
    public bool Grayscale { get; set; }
    /// <summary>Prints comments and form fields with the pages.</summary>
    public bool Annotations { get; set; } = true;
    /// <summary>Draws a thin frame around each cell of an n-up sheet.</summary>
    public bool CellBorders { get; set; }

    /// <summary>Sheets printed in all, counting every copy.</summary>
    public int TotalCopies => Copies * Sheets.Count;
}
