using System.Collections.Generic;

namespace RalroVia.Core.Conversion;

/// <summary>Итог оптимизации.</summary>
/// <param name="Before">Размер до.</param>
/// <param name="After">Размер после.</param>
/// <param name="ImagesResampled">Уменьшено картинок.</param>
/// <param name="ImagesRecompressed">Перекомпрессировано.</param>
/// <param name="Duplicates">Дубликатов устранено.</param>
/// <param name="Removed">Удалённые объекты.</param>
public sealed record OptimizeReport(
    long Before,
    long After,
    int ImagesResampled,
    int ImagesRecompressed,
    int Duplicates,
    List<string> Removed)
{
    /// <summary>Доля уменьшения относительно исходного размера.</summary>
    public double Saved => Before != 0 ? (1.0 - (double)After / Before) : 0;
}
