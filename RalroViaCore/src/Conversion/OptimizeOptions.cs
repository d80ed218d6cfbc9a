namespace RalroVia.Core.Conversion;

/// <summary>Параметры оптимизации.</summary>
public sealed record OptimizeOptions
{
    /// <summary>DPI, выше которого изображения понижаются.</summary>
    public double DownsampleAboveDpi { get; init; } = 225;

    /// <summary>Целевой DPI.</summary>
    public double TargetDpi { get; init; } = 150;

    /// <summary>Качество JPEG при перекомпрессии.</summary>
    public int JpegQuality { get; init; } = 75;

    /// <summary>Удалить информацию (метаданные).</summary>
    public bool RemoveMetadata { get; init; } = false;

    /// <summary>Удалить миниатюры страниц.</summary>
    public bool RemoveThumbnails { get; init; } = true;

    /// <summary>Удалить персональные данные.</summary>
    public bool RemovePrivateData { get; init; } = true;

    /// <summary>Удалить JavaScript.</summary>
    public bool RemoveJavaScript { get; init; } = false;

    /// <summary>Удалить прикрепления.</summary>
    public bool RemoveAttachments { get; init; } = false;

    /// <summary>Удалить встроенное оглавление (документ).</summary>
    public bool RemoveBookmarks { get; init; } = false;

    /// <summary>Удаление форм (документ).</summary>
    public bool RemoveForms { get; init; } = false;

    /// <summary>Сведение комментариев (документ).</summary>
    public bool FlattenComments { get; init; } = false;

    /// <summary>Дедупликация повторных картинок.</summary>
    public bool Deduplicate { get; init; } = true;
}
