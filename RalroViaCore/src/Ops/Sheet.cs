/*
 * Record pairing an int cell array with column and row counts.
 */
namespace RalroVia.Core.Ops;

public sealed record Sheet(int[] Cells, int Cols, int Rows);
